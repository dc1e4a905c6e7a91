using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// The husbandry share rule: a percentage applies in proportion to the tool
    /// level, where MaxLevel grants it in full. Level above MaxLevel is treated
    /// as MaxLevel; negative level as zero.
    /// </summary>
    public static class HusbandryShare
    {
        /// <summary>The level at which a rule reads its own percentage in full.</summary>
        public const double MaxLevel = 100.0;

        /// <summary>The fraction the given level grants of the percentage value.</summary>
        public static double Share(double percentAt100, double level)
        {
            // Example: 25 percent at level 50 gives 0.25 * 0.5 = 0.125; negative percentages give
            // zero.
            return Math.Max(0.0, percentAt100) / MaxLevel * Clamp01(level / MaxLevel);
        }

        /// <summary>A share-weighted chance roll: percentAt100 percent, times level ratio.</summary>
        public static bool Rolls(double percentAt100, double level, IBreedingRandom random)
        {
            if (random == null) throw new ArgumentNullException("random");
            double share = Share(percentAt100, level);
            // A zero share never consumes a random value, so it does not shift later rolls.
            return share > 0.0 && random.Value() < share;
        }

        /// <summary>
        /// A chance roll with no level behind it, so no scaling either.
        /// </summary>
        public static bool RollsFlat(double percent, IBreedingRandom random)
        {
            if (random == null) throw new ArgumentNullException("random");
            // The percent is not capped here, so 150 gives 1.5 and always succeeds.
            double share = Math.Max(0.0, percent) / MaxLevel;
            return share > 0.0 && random.Value() < share;
        }

        /// <summary>
        /// The extra creature room: the herd size scaled by the level ratio,
        /// rounded to the nearest whole creature, half up.
        /// </summary>
        public static int ExtraRoom(double herdSizeAt100, double level)
        {
            // Example: herd size 5 at level 50 gives 2.5 + 0.5, floored to 3.
            return (int)Math.Floor(
                Math.Max(0.0, herdSizeAt100) * Clamp01(level / MaxLevel) + 0.5);
        }

        private static double Clamp01(double value)
        {
            // NaN level counts as zero, since Min and Max would otherwise pass NaN through.
            if (double.IsNaN(value)) return 0.0;
            return Math.Min(1.0, Math.Max(0.0, value));
        }
    }
}
