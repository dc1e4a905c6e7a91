/*
 * Reports breeding readiness: true when no provider is registered, the provider's answer when one
 * resolves, and false for a null delegate or any thrown exception.
 */
using System;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    internal static class WildbloodBreedingReadiness
    {
        internal const string Id = "cyribex.wildblood.breeding_ready";

        internal static readonly Version Version = new(1, 0);

        internal static bool Ready()
        {
            try
            {
                if (!Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(Id, Version, out Func<bool> ready)) return true;
                return ready is not null && ready();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
