using System;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    /// <summary>The optional capability that decides whether an offspring may stand in star
    /// line. False wherever the capability is absent, unreadable, or not granted.</summary>
    internal static class WildbloodOffspringStars
    {
        internal const string Id = "cyribex.wildblood.offspring_stars";

        internal static readonly Version Version = new(1, 0);

        internal static bool Allow()
        {
            try
            {
                // Unlike breeding readiness, an absent capability denies here.
                return Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(Id, Version, out Func<bool> predicate)
                    && predicate is not null
                    && predicate();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
