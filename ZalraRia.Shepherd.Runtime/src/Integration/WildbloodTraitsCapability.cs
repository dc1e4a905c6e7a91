using System;
using ZalraRia.Shepherd.Breeding;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    internal static class WildbloodTraitsCapability
    {
        /// <summary>The consumer handle for Wild Blood's creature traits API, resolved at call time
        /// by its declared id and version.</summary>
        internal static TraitsConsumer Current
        {
            get
            {
                try
                {
                    // A failed or throwing resolve yields a consumer over a null handle rather
                    // than an exception.
                    return new TraitsConsumer(Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
                            "cyribex.creatures.traits", TraitsConsumer.Version,
                            out Tuple<Func<object, string>, Func<string, string, int, float, int, string>,
                                Action<object, string>, Func<string, string>, Func<string, string>> handle)
                        ? handle : null);
                }
                catch (Exception)
                {
                    return new TraitsConsumer(null);
                }
            }
        }
    }
}
