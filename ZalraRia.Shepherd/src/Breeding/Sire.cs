using System;
using System.Collections.Generic;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// One partner as a sire: its token, name, level, generation and traits.
    /// Records are immutable.
    /// </summary>
    public sealed class SireRecord
    {
        /// <exception cref="ArgumentOutOfRangeException">Levels start at 1.</exception>
        public SireRecord(string token, string name, int level, int generation,
            string traits)
        {
            if (level < 1)
                throw new ArgumentOutOfRangeException("level", "levels start at 1");
            Token = token ?? "";
            Name = name ?? "";
            Level = level;
            Generation = Math.Max(0, generation);
            Traits = traits ?? "";
        }

        /// <summary>The partner's own instance token, empty when unknown.</summary>
        public string Token { get; }
        public string Name { get; }
        public int Level { get; }
        /// <summary>The sire's generation; 0 when it has none.</summary>
        public int Generation { get; }
        public string Traits { get; }
    }

    /// <summary>
    /// A partner as the game-side scan sees it, with every fact already read
    /// and measured by the caller.
    /// </summary>
    public sealed class PartnerCandidate
    {
        public PartnerCandidate(string token, string name, string prefabName,
            int level, int generation, string traits, double distance,
            bool isSelf, bool isTamed, bool isReady)
        {
            Token = token ?? "";
            Name = name ?? "";
            PrefabName = prefabName ?? "";
            Level = level;
            Generation = generation;
            Traits = traits ?? "";
            Distance = distance;
            IsSelf = isSelf;
            IsTamed = isTamed;
            IsReady = isReady;
        }

        public string Token { get; }
        public string Name { get; }
        public string PrefabName { get; }
        public int Level { get; }
        public int Generation { get; }
        /// <summary>The traits passed through to the offspring.</summary>
        public string Traits { get; }
        /// <summary>Distance from the mating animal, measured by the caller.</summary>
        public double Distance { get; }
        /// <summary>The receiving animal itself: never its own partner.</summary>
        public bool IsSelf { get; }
        public bool IsTamed { get; }
        public bool IsReady { get; }
    }

    /// <summary>
    /// Pure selection of breeding partners.
    /// </summary>
    public static class SireCapture
    {
        /// <summary>
        /// The nearest ready tamed partner of the given prefab within
        /// <paramref name="partnerRange"/> (inclusive); ties keep the first in
        /// enumeration order. Null entries, self, other prefabs, untamed, unready
        /// and out-of-range candidates never win.
        /// </summary>
        /// <returns>The captured sire, or null when no candidate qualifies or the prefab is empty.</returns>
        /// <exception cref="ArgumentNullException">A null candidate list.</exception>
        public static SireRecord Choose(string partnerPrefab, double partnerRange,
            IEnumerable<PartnerCandidate> candidates)
        {
            if (candidates == null) throw new ArgumentNullException("candidates");
            if (string.IsNullOrEmpty(partnerPrefab)) return null;
            PartnerCandidate best = null;
            foreach (PartnerCandidate candidate in candidates)
            {
                if (candidate == null) continue;
                if (candidate.IsSelf || !candidate.IsTamed || !candidate.IsReady) continue;
                if (!string.Equals(candidate.PrefabName, partnerPrefab, StringComparison.Ordinal)) continue;
                // The range is inclusive: a candidate at exactly the partner range qualifies.
                if (candidate.Distance > partnerRange) continue;
                // Strictly less keeps the first of equal distances in enumeration order.
                if (best == null || candidate.Distance < best.Distance) best = candidate;
            }
            return best == null ? null : new SireRecord(best.Token, best.Name,
                Math.Max(1, best.Level), best.Generation, best.Traits);
        }
    }

    /// <summary>
    /// Inheritance settings, validated once when the caller builds the record.
    /// </summary>
    public sealed class InheritanceSettings
    {
        /// <exception cref="ArgumentOutOfRangeException">An undefined mode, an offset outside 0..2, an offspring level outside 1..10, or a chance outside 0..100.</exception>
        public InheritanceSettings(InheritanceMode mode, int maxAboveBestParent,
            int maxOffspringLevel, double betterOffspringAt100, double birthStarChance,
            bool tamedStars = true)
        {
            if (!Enum.IsDefined(typeof(InheritanceMode), mode))
                throw new ArgumentOutOfRangeException("mode");
            if (maxAboveBestParent < 0 || maxAboveBestParent > 2)
                throw new ArgumentOutOfRangeException("maxAboveBestParent", "0 to 2");
            if (maxOffspringLevel < 1 || maxOffspringLevel > 10)
                throw new ArgumentOutOfRangeException("maxOffspringLevel", "1 to 10");
            // Written as negated comparisons so NaN fails both and is rejected.
            if (!(betterOffspringAt100 >= 0.0) || !(betterOffspringAt100 <= 100.0))
                throw new ArgumentOutOfRangeException("betterOffspringAt100", "0 to 100");
            if (!(birthStarChance >= 0.0) || !(birthStarChance <= 100.0))
                throw new ArgumentOutOfRangeException("birthStarChance", "0 to 100");
            Mode = mode;
            MaxAboveBestParent = maxAboveBestParent;
            MaxOffspringLevel = maxOffspringLevel;
            BetterOffspringAt100 = betterOffspringAt100;
            BirthStarChance = birthStarChance;
            TamedStars = tamedStars;
        }

        public InheritanceMode Mode { get; }
        /// <summary>Offspring ceiling above the higher parent, 0 to 2.</summary>
        public int MaxAboveBestParent { get; }
        /// <summary>Hard global ceiling for offspring stars, 1 to 10.</summary>
        public int MaxOffspringLevel { get; }
        public double BetterOffspringAt100 { get; }
        public double BirthStarChance { get; }

        /// <summary>False skips the family pick and the husbandry stars.</summary>
        public bool TamedStars { get; }

        /// <summary>
        /// Mean of parent levels, +1 above the best parent, a ceiling of 3,
        /// 25% better-offspring chance and no birth-star chance.
        /// </summary>
        public static InheritanceSettings Default { get; } = new InheritanceSettings(
            InheritanceMode.ParentMean, 1, 3, 25.0, 0.0, true);
    }

    /// <summary>Everything the caller resolves before the computation: parent levels, the offspring floor and the keeper level.</summary>
    public readonly struct InheritanceInput
    {
        public InheritanceInput(int motherLevel, int sireLevel, int minOffspringLevel,
            double keeperLevel)
        {
            if (motherLevel < 1)
                throw new ArgumentOutOfRangeException("motherLevel", "levels start at 1");
            // Zero is allowed and means sireless; the mother must be at least 1.
            if (sireLevel < 0)
                throw new ArgumentOutOfRangeException("sireLevel", "0 means no sire");
            MotherLevel = motherLevel;
            SireLevel = sireLevel;
            MinOffspringLevel = Math.Max(0, minOffspringLevel);
            KeeperLevel = keeperLevel;
        }

        /// <summary>The mother's level, at least 1.</summary>
        public int MotherLevel { get; }
        /// <summary>The captured partner's level; 0 when there is no sire.</summary>
        public int SireLevel { get; }
        /// <summary>The lowest level the offspring may have.</summary>
        public int MinOffspringLevel { get; }
        /// <summary>The husbandry keeper's level, 0..100.</summary>
        public double KeeperLevel { get; }
        public bool HasSire { get { return SireLevel > 0; } }
    }

    /// <summary>
    /// The resolved birth stars and what bounded them: <see cref="Base"/> is the
    /// mode's own pick, then the two husbandry star chances each add one while
    /// <see cref="Cap"/> allows.
    /// </summary>
    public sealed class InheritanceResult
    {
        internal InheritanceResult(int inheritanceBase, int best, int cap, int level,
            bool betterOffspring, bool birthStar)
        {
            Base = inheritanceBase;
            Best = best;
            Cap = cap;
            Level = level;
            BetterOffspring = betterOffspring;
            BirthStar = birthStar;
        }

        public int Base { get; }
        /// <summary>The higher of the mother and sire levels.</summary>
        public int Best { get; }
        /// <summary>The ceiling the husbandry stars respect.</summary>
        public int Cap { get; }
        /// <summary>The resolved birth stars.</summary>
        public int Level { get; }
        /// <summary>The better-offspring chance fired, rolled first.</summary>
        public bool BetterOffspring { get; }
        /// <summary>The birth-star chance fired.</summary>
        public bool BirthStar { get; }
        /// <summary>True when husbandry raised the stars above the higher parent.</summary>
        public bool StrongOffspring { get { return Level > Best; } }
    }

    /// <summary>
    /// Pure star inheritance.
    /// </summary>
    public static class StarInheritance
    {
        /// <summary>
        /// The whole computation. Mode pick first, raised to the floor, then the
        /// better-offspring roll (scaled by keeper level) and the flat birth-star
        /// roll each add one star while the cap allows. The floor takes part
        /// before the cap, so the cap is never below it.
        /// </summary>
        public static InheritanceResult Compute(InheritanceInput input,
            InheritanceSettings settings, IBreedingRandom random)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (random == null) throw new ArgumentNullException("random");
            int mother = input.MotherLevel;
            // Without a sire the mother stands in, so ParentMean reduces to the mother's level.
            int sire = input.HasSire ? input.SireLevel : mother; // no partner: sireless
            if (!settings.TamedStars)
            {
                // The offspring takes the mother's level, at least 1 and the minimum offspring
                // level, with no husbandry stars.
                int wildLevel = Math.Max(Math.Max(1, mother), input.MinOffspringLevel);
                return new InheritanceResult(wildLevel,
                    Math.Max(mother, sire), wildLevel,
                    wildLevel, false, false);
            }
            int best = Math.Max(mother, sire);
            // The floor is at least 1 even when the caller's minimum is zero.
            int floor = Math.Max(1, input.MinOffspringLevel);
            // Example: best 2, offset 1, ceiling 3 gives cap 3; a floor of 5 raises the cap to 5.
            int cap = Math.Max(floor, Math.Min(best + settings.MaxAboveBestParent,
                settings.MaxOffspringLevel));
            // Raising the base to the floor can put it above the cap computed from best and
            // settings only if the floor exceeds them, and then the cap equals the floor.
            int inheritanceBase = Math.Max(floor, BaseLevel(settings.Mode, mother, sire, best, random));
            int level = inheritanceBase;
            // The roll happens before the cap check, so it consumes a random value even at the
            // cap.
            bool betterOffspring = HusbandryShare.Rolls(settings.BetterOffspringAt100,
                input.KeeperLevel, random) && level < cap;
            if (betterOffspring) level += 1;
            // Order matters: the better-offspring roll runs first, so with the cap one above base
            // only it can add a star.
            bool birthStar = HusbandryShare.RollsFlat(settings.BirthStarChance, random)
                && level < cap;
            if (birthStar) level += 1;
            return new InheritanceResult(inheritanceBase, best, cap, level,
                betterOffspring, birthStar);
        }

        private static int BaseLevel(InheritanceMode mode, int mother, int sire, int best,
            IBreedingRandom random)
        {
            switch (mode)
            {
                case InheritanceMode.Vanilla: return mother;
                // Range(0, best) is assumed exclusive at the top, giving 1..best.
                case InheritanceMode.BestParentUniform: return 1 + random.Range(0, best);
                // Rounded half up: mother 2 and sire 3 give (2 + 3 + 1) / 2 = 3.
                default: return (mother + sire + 1) / 2;
            }
        }

    }
}
