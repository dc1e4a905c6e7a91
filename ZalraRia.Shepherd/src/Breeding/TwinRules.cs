using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>Pure offspring-twins rules: a rolled extra child on top of a birth,
    /// delivered after a delay.</summary>
    public static class TwinRules
    {
        /// <summary>The second child's delay in seconds.</summary>
        public const double DefaultDelaySeconds = 30.0;
        /// <summary>
        /// Delays outside this range are clamped, e.g. 2 s becomes 5 s and 900 s becomes 300 s.
        /// </summary>
        public const double MinDelaySeconds = 5.0;
        public const double MaxDelaySeconds = 300.0;

        /// <summary>Rolls the extra child: never on a birth that already was twins;
        /// otherwise at the twins chance scaled by the keeper's level.</summary>
        public static bool RollTwin(bool birthWasTwin, double twinsAt100, double keeperLevel, IBreedingRandom random)
        {
            // The null check comes before the twin test, so a missing random throws even on a twin
            // birth.
            if (random == null) throw new ArgumentNullException(nameof(random));
            // A birth that already was twins never rolls, which keeps births at two at most.
            return !birthWasTwin && HusbandryShare.Rolls(twinsAt100, keeperLevel, random);
        }

        /// <summary>The twin's due time: <paramref name="now"/> plus the delay,
        /// clamped to [5 s, 300 s] (non-numbers read as the 30 s default).</summary>
        public static double DueAt(double now, double delaySeconds)
        {
            // Infinity clamps to 300 s; only NaN takes the 30 s default.
            double delay = double.IsNaN(delaySeconds) ? DefaultDelaySeconds
                : Math.Min(MaxDelaySeconds, Math.Max(MinDelaySeconds, delaySeconds));
            // Due at 100 with delay 30 gives 130.
            return now + delay;
        }

        /// <summary>True once a pending twin's timer elapses — a zero stamp is never
        /// pending.</summary>
        public static bool IsDue(double twinDue, double now) => twinDue > 0.0 && now >= twinDue;
    }
}
