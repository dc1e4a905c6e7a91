using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// One living creature's ancestry: its own token, both parents' tokens and
    /// names, its generation, birth day and breeder.
    /// </summary>
    public sealed class LineageRecord
    {
        /// <exception cref="ArgumentOutOfRangeException">A negative generation is not an ancestry depth.</exception>
        public LineageRecord(string token, string motherToken, string sireToken,
            string motherName, string sireName, int generation, int bornDay,
            string breeder)
        {
            // A negative generation throws here; callers reading stored values clamp first.
            if (generation < 0)
                throw new ArgumentOutOfRangeException("generation");
            Token = token ?? "";
            MotherToken = motherToken ?? "";
            SireToken = sireToken ?? "";
            MotherName = motherName ?? "";
            SireName = sireName ?? "";
            Generation = generation;
            // Born day is clamped rather than rejected, unlike generation.
            BornDay = Math.Max(0, bornDay);
            Breeder = breeder ?? "";
        }

        /// <summary>This creature's own token.</summary>
        public string Token { get; }
        public string MotherToken { get; }
        public string SireToken { get; }
        public string MotherName { get; }
        public string SireName { get; }
        /// <summary>One more than the higher parent's generation.</summary>
        public int Generation { get; }
        /// <summary>The birth day; 0 when unknown.</summary>
        public int BornDay { get; }
        public string Breeder { get; }

        /// <summary>The same parents and origin at the given token.</summary>
        public LineageRecord WithToken(string token)
        {
            return new LineageRecord(token, MotherToken, SireToken,
                MotherName, SireName, Generation, BornDay, Breeder);
        }
    }

    /// <summary>
    /// Pure lineage construction from values the caller has already read.
    /// </summary>
    public static class Lineage
    {
        /// <summary>A wild creature: no known parents, generation 0.</summary>
        public static LineageRecord Wild(string token)
        {
            return new LineageRecord(token, "", "", "", "", 0, 0, "");
        }

        /// <returns>
        /// The new record, one generation past the higher known parent.
        /// </returns>
        public static LineageRecord Newborn(string token, LineageRecord mother,
            string motherName, SireRecord sire, int day, string breeder)
        {
            // Missing parents count as generation 0, so a wild-born offspring is generation 1.
            int generation = Math.Max(mother == null ? 0 : mother.Generation,
                sire == null ? 0 : sire.Generation) + 1;
            return new LineageRecord(token, mother == null ? "" : mother.Token,
                sire == null ? "" : sire.Token, motherName ?? "", sire == null ? "" : sire.Name,
                generation, day, breeder ?? "");
        }

        /// <summary>The same creature, unchanged except for having grown up.</summary>
        /// <exception cref="ArgumentNullException">A null record has no lineage to grow.</exception>
        public static LineageRecord GrowUp(LineageRecord young)
        {
            if (young == null) throw new ArgumentNullException("young");
            // Returns a fresh equal record; nothing in the lineage changes on growing.
            return young.WithToken(young.Token);
        }

        /// <returns>A hatchling's lineage from its egg's record.</returns>
        /// <exception cref="ArgumentNullException">A null egg has no lineage to carry.</exception>
        public static LineageRecord Hatch(EggRecord egg, string token)
        {
            if (egg == null) throw new ArgumentNullException("egg");
            // Token comes from the caller, not the egg, since an egg stores only the parents'
            // tokens.
            return new LineageRecord(token, egg.MotherToken, egg.SireToken,
                egg.MotherName, egg.SireName, egg.Generation, egg.BornDay, egg.Breeder);
        }
    }
}
