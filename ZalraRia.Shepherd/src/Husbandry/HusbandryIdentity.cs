using System.Linq;

namespace ZalraRia.Shepherd.Husbandry
{
    /// <summary>Publish / import identity for the husbandry skill: its level is published
    /// under <see cref="PublishKey"/> and imported from <see cref="ImportFrom"/>.</summary>
    public static class HusbandryIdentity
    {
        /// <summary>
        /// Renaming these keys detaches levels already published or imported under them.
        /// </summary>
        public const string Identity = "cyribex_husbandry";
        public const string PublishKey = "cyribex_husbandry_level";
        public const string ImportFrom = "grindstone_husbandry";
        public const string Name = "Husbandry";
        public const string Description = "Tending animals: taming, feeding, breeding and herd care.";

        /// <summary>The default keeper range, in tiles.</summary>
        public const double DefaultKeeperRange = 30.0;
    }
}
