namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// The two small decisions about an offspring's coming of age.
    /// </summary>
    public static class Carry
    {
        /// <summary>
        /// Whether a baby should grow now: once its age exceeds its grow time.
        /// </summary>
        public static bool GrowsNow(double secondsSinceSpawn, double growTime)
        {
            // Strictly greater: at exactly growTime the baby does not grow yet.
            return secondsSinceSpawn > growTime;
        }

        /// <summary>The grown record for an offspring.</summary>
        public static LineageRecord GrowUp(LineageRecord young)
        {
            return Lineage.GrowUp(young);
        }

        /// <summary>The lineage of the creature born from an egg, or null when the text is unreadable.</summary>
        public static LineageRecord Hatch(string eggText, string token)
        {
            EggRecord egg;
            // Malformed, empty or oversized text yields null rather than throwing.
            if (!EggCodec.TryDecode(eggText, out egg) || egg == null) return null;
            return Lineage.Hatch(egg, token);
        }
    }
}
