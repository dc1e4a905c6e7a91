/*
 * Holds the mod's identity strings as compile-time constants; because they are const, other
 * assemblies copy the values in when they are built, so changing one here needs those assemblies
 * rebuilt to see it.
 */
using System;
using ZalraRia.Shepherd.Conversion;
using ZalraRia.Shepherd.Husbandry;

namespace ZalraRia.Shepherd
{
    /// <summary>Identity constants for the husbandry mod.</summary>
    public static class ShepherdCore
    {
        public const string ProductId = "com.cyribex.shepherd";
        public const string Name = "Shepherd";
        public const string Version = "0.1.18";
        public const string Family = "Hearth";
        public const string SupportedGameVersion = "1.0.17";
        public const string KeyPrefix = "shepherd.";
    }
}
