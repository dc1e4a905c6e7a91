/*
 * Publishes a container-role capability with contract version 1.0. Its provider maps a container
 * object to a trough role by looking up the object's prefab name. Anything that is not a Container
 * yields null, and so does any exception raised during the lookup.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Troughs;
namespace ZalraRia.Shepherd.Runtime.Integration
{
    public static class ContainerRoleCapability
    {
        public const string Id = "cyribex.containers.role";
        public static readonly Version ContractVersion = new Version(1, 0);
        public static readonly Func<object, string> Provider = RoleOf;
        public static void Register(ProductRegistration registration)
        {
            if (registration == null)
                throw new ArgumentNullException(nameof(registration));
            registration.AddCapability(Id, ContractVersion, Provider);
        }
        private static string RoleOf(object container)
        {
            // The extra null test after the type pattern uses the component's own equality, so a
            // destroyed container also yields null.
            try { return container is Container source && source != null ? TroughPrefabs.RoleOf(Utils.GetPrefabName(source.gameObject)) : null; }
            catch (Exception) { return null; }
        }
    }
}
