using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>The in-process seam to a Traits producer, mirroring the wire protocol
    /// exactly: the tuple is the five answering methods in order
    /// (<c>read</c>, <c>inherit</c>, <c>apply</c>, <c>encode</c>, <c>decode</c>) under
    /// contract id <c>cyribex.creatures.traits</c>. No reference to Traits types —
    /// the tuple is the whole interface, so Shepherd never names the producer.</summary>
    public sealed class TraitsConsumer
    {
        /// <summary>
        /// Consumers must ask for this exact contract id; a producer published under any other id
        /// is never bound.
        /// </summary>
        public const string Id = "cyribex.creatures.traits";
        public static readonly Version Version = new Version(1, 0);
        private readonly Tuple<Func<object, string>, Func<string, string, int, float, int, string>,
            Action<object, string>, Func<string, string>, Func<string, string>> provider;
        public TraitsConsumer(Tuple<Func<object, string>, Func<string, string, int, float, int, string>,
            Action<object, string>, Func<string, string>, Func<string, string>> provider) => this.provider = provider;
        /// <summary>
        /// A null tuple leaves every call below returning its fallback or empty value instead of
        /// throwing.
        /// </summary>
        public bool Available => provider != null;
        public string Read(object target, string fallback = "")
        {
            if (target == null) return fallback;
            // A null result and a throwing producer both fall back, so a bad producer never breaks
            // a read.
            try { return provider?.Item1(target) ?? fallback; } catch (Exception) { return fallback; }
        }
        /// <summary>Asks the producer for the offspring's traits and puts them on the
        /// plan's egg. The mutation chance is clamped to [0, 100] (a non-number reads
        /// as 0); a missing or failing producer leaves the traits empty.</summary>
        public BirthPlan Inherit(BirthPlan plan, string mother, string sire, int seed, float mutationChance = 100f)
        {
            string traits;
            // NaN fails every comparison, so it is caught before clamping; 150 becomes 100 and -5
            // becomes 0.
            float chance = float.IsNaN(mutationChance) ? 0f : Math.Max(0f, Math.Min(100f, mutationChance));
            try { traits = provider?.Item2(mother, sire, plan.Level, chance, seed) ?? ""; } catch (Exception) { traits = ""; }
            // The inheritance mode and lineage pass through unchanged; only the egg is rebuilt
            // with the new traits.
            return new BirthPlan(plan.Inheritance, plan.Lineage, WithTraits(plan.Egg, traits));
        }
        public void Apply(object target, string traits)
        {
            // Failures are swallowed, so a target may silently keep its old traits.
            try { provider?.Item3(target, traits); } catch (Exception) { }
        }
        public string EncodeEgg(EggRecord egg)
        {
            string traits;
            // On null or failure the egg keeps its stored traits rather than losing them.
            try { traits = provider?.Item4(egg.Traits) ?? egg.Traits; } catch (Exception) { traits = egg.Traits; }
            return EggCodec.Encode(WithTraits(egg, traits));
        }
        public OffspringCarry Hatch(EggRecord egg, string token)
        {
            string traits;
            try { traits = provider?.Item5(egg.Traits) ?? egg.Traits; } catch (Exception) { traits = egg.Traits; }
            // An egg with every lineage field zero or empty hatches with no lineage; one non-empty
            // field is enough to build it.
            return new OffspringCarry(egg.Generation == 0 && egg.BornDay == 0 && egg.MotherToken.Length == 0
                && egg.SireToken.Length == 0 && egg.MotherName.Length == 0 && egg.SireName.Length == 0
                && egg.Breeder.Length == 0 ? null : Lineage.Hatch(egg, token), traits);
        }
        public string DecodeLegacyEgg(string text)
        {
            // This reuses the decode slot, and any failure yields empty text.
            try { return provider?.Item5(text) ?? ""; } catch (Exception) { return ""; }
        }
        /// <summary>
        /// Records are rebuilt rather than changed; every field but the traits is copied across.
        /// </summary>
        private static EggRecord WithTraits(EggRecord egg, string traits) => new EggRecord(egg.MotherToken,
            egg.SireToken, egg.MotherName, egg.SireName, egg.Generation, egg.BornDay, egg.Breeder, traits);
    }
    /// <summary>A hatched offspring's lineage plus its inherited traits — the lineage
    /// is absent when the egg carries no lineage data.</summary>
    public sealed class OffspringCarry
    {
        public OffspringCarry(LineageRecord lineage, string traits)
        {
            Lineage = lineage;
            // Null traits are stored as empty, so readers never see null.
            Traits = traits ?? "";
        }
        public LineageRecord Lineage { get; }
        public string Traits { get; }
    }
}
