using System;
using ZalraRia.Shepherd.Breeding;

namespace ZalraRia.Shepherd.Yield
{
    /// <summary>Yield and gear rules as pure arithmetic, independent of Unity types.</summary>
    public static class YieldMath
    {
        /// <summary>Hard cap per item instance so a butcher can never mint unbounded drops.</summary>
        public const int MaxAmount = 100;
        public const double MaxToughness = 0.9;

        /// <summary>Butchering multiplier: `amount` becomes `amount * (1 + share)` with a fraction
        /// roll for the remainder, so a bonus under one whole item can still land. Never below
        /// vanilla, never above the cap, and unchanged when the share is zero.</summary>
        public static int Butchered(int amount, double share, IBreedingRandom random)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            // A zero or negative amount or share returns the amount unchanged, without drawing a
            // random value.
            if (amount <= 0 || share <= 0) return amount;
            // For example, amount 3 with share 0.5 gives 4.5: four items, plus a 50% chance of a
            // fifth.
            double exact = amount * (1.0 + share);
            int whole = (int)Math.Floor(exact);
            double fraction = exact - whole;
            if (fraction > 0 && random.Value() < fraction) whole++;
            return Math.Min(Math.Max(whole, amount), Math.Max(amount, MaxAmount));
        }

        /// <summary>Picks the index whose share of the positive weights holds the unit roll;
        /// -1 when no weight is positive.</summary>
        public static int PickWeighted(double[] weights, double unit)
        {
            if (weights == null) return -1;
            double total = 0;
            int last = -1;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0) continue;
                total += weights[i];
                last = i;
            }
            if (last < 0) return -1;
            // The unit is clamped to 0 through 1 and scaled. For example, weights {1, 0, 3} with
            // unit 0.5 give roll 2, which lands on index 2.
            double roll = Math.Min(Math.Max(unit, 0d), 1d) * total;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0) continue;
                roll -= weights[i];
                if (roll < 0) return i;
            }
            // Reached when the unit is 1 and the roll uses up the total exactly. The last positive
            // weight is picked rather than -1.
            return last;
        }

        /// <summary>Damage dealt multiplier: one plus the share.</summary>
        public static double PackDealt(double share) => 1.0 + Math.Max(0d, share);

        /// <summary>Damage taken multiplier: the share, capped at MaxToughness, is cut off.</summary>
        public static double PackTaken(double share)
        {
            // For example, a share of 0.95 is capped at 0.9, so damage taken becomes 0.1 times the
            // original.
            double resistance = Math.Min(Math.Max(0d, share), MaxToughness);
            return 1.0 - resistance;
        }

        /// <summary>Trophies, food and cooking ingredients are never produce.</summary>
        public static bool IsProduce(bool trophy, double foodValue, bool cookingInput) =>
            !trophy && foodValue == 0 && !cookingInput;

        /// <summary>Bonus honey from the same product cycle. Each unit is one independent trial
        /// whose odds are exactly the share.</summary>
        public static int ExtraHoney(int count, double share, IBreedingRandom random)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            // One random draw per unit. For example, 4 units at share 0.25 give 1 extra on
            // average.
            if (count <= 0 || share <= 0) return 0;
            int extra = 0;
            for (int i = 0; i < count; i++) if (random.Value() < share) extra++;
            return extra;
        }
    }
}
