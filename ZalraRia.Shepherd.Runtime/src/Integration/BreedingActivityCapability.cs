/*
 * Publishes a breeding-activity capability under a fixed id and contract version 1.0. Its provider
 * reports NativeBreeding.Active and answers false when that native query throws. Register rejects
 * a null registration.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Breeding;
namespace ZalraRia.Shepherd.Runtime.Integration
{
    public static class BreedingActivityCapability
    {
        public const string Id = "cyribex.husbandry.breeding";
        public static readonly Version ContractVersion = new Version(1, 0);
        public static readonly Func<bool> Provider = Active;
        public static void Register(ProductRegistration registration)
        {
            if (registration == null)
                throw new ArgumentNullException(nameof(registration));
            registration.AddCapability(Id, ContractVersion, Provider);
        }
        private static bool Active()
        {
            try { return NativeBreeding.Active; }
            catch (Exception) { return false; }
        }
    }
}
