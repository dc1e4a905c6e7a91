using System;

namespace ZalraRia.Shepherd.Yield
{
    /// <summary>The honey product cadence as pure arithmetic, kept off the Unity types so it
    /// can be checked without a game.</summary>
    public static class HoneyProductionMath
    {
        /// <summary>The seconds between honey for one day length; zero when unusable. A fixed
        /// rate is capped at 1000 per day; the per-player rate is not capped.</summary>
        public static float SecondsPerHoney(float fixedPerDay, bool perPlayer, int online,
            float daySeconds)
        {
            // The !Finite test also catches NaN, which would slip past the <= 0 comparison.
            if (!Finite(daySeconds) || daySeconds <= 0) return 0;
            // In per-player mode at least one honey per day is produced even with no one online.
            // The fixed rate is clamped to 0 to 1000.
            float perDay = perPlayer ? Math.Max(1, online)
                : (Finite(fixedPerDay) ? Math.Max(0f, Math.Min(1000f, fixedPerDay)) : 0f);
            // For example, a 1800 second day with a fixed rate of 3 gives one honey every 600
            // seconds. A rate of 0 gives 0, which means unusable.
            float cadence = perDay > 0 ? daySeconds / perDay : 0;
            return Finite(cadence) && cadence > 0 ? cadence : 0;
        }

        /// <summary>Folds an accumulated product into a new cadence without resetting its age.</summary>
        public static bool TryRescale(float product, float fromSeconds, float toSeconds, out float scaled)
        {
            scaled = product;
            if (!Finite(product) || product < 0 || !Finite(fromSeconds) || fromSeconds <= 0 ||
                !Finite(toSeconds) || toSeconds <= 0) return false;
            // Scaled in double to keep the proportion of the cycle. For example, 300 of 600
            // seconds becomes 600 of 1200.
            float result = (float)((double)product * toSeconds / fromSeconds);
            if (!Finite(result)) return false;
            scaled = result;
            return true;
        }

        /// <summary>Native one-step form: `product + elapsed` then modulo `seconds`. Returns
        /// false when the value is large enough that `(int)(total/seconds)` would land
        /// outside int range.</summary>
        public static bool TryNativeRemainder(float product, float elapsed, float seconds,
            out float total, out float remainder)
        {
            total = product + elapsed;
            remainder = product;
            if (!Finite(product) || product < 0 || !Finite(elapsed) || elapsed < 0 || !Finite(seconds) ||
                seconds <= 0 || !Finite(total) || (double)total / seconds >= int.MaxValue) return false;
            // Only a total strictly above one interval is reduced. For example, 50 + 30 with
            // seconds 60 gives 20, while a total of exactly 60 stays 60.
            remainder = total > seconds ? total - (int)(total / seconds) * seconds : total;
            return Finite(remainder) && remainder >= 0;
        }

        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
