using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// What an egg remembers between the two parents and the hatchling.
    /// </summary>
    public sealed class EggRecord
    {
        /// <exception cref="ArgumentOutOfRangeException">A negative generation or birth day is not a lineage.</exception>
        public EggRecord(string motherToken, string sireToken,
            string motherName, string sireName, int generation, int bornDay,
            string breeder, string traits)
        {
            // Both numbers are rejected, never clamped, so a decoded egg cannot carry negatives.
            if (generation < 0) throw new ArgumentOutOfRangeException("generation");
            if (bornDay < 0) throw new ArgumentOutOfRangeException("bornDay");
            MotherToken = motherToken ?? "";
            SireToken = sireToken ?? "";
            MotherName = motherName ?? "";
            SireName = sireName ?? "";
            Generation = generation;
            BornDay = bornDay;
            Breeder = breeder ?? "";
            Traits = traits ?? "";
        }

        /// <returns>The egg that carries a newborn's lineage.</returns>
        /// <exception cref="ArgumentNullException">A null lineage has no egg to remember.</exception>
        public static EggRecord FromNewborn(LineageRecord newborn, string traits)
        {
            if (newborn == null) throw new ArgumentNullException("newborn");
            // The newborn's own token is not carried; the hatchling gets a new one in
            // Lineage.Hatch.
            return new EggRecord(newborn.MotherToken, newborn.SireToken,
                newborn.MotherName, newborn.SireName, newborn.Generation,
                newborn.BornDay, newborn.Breeder, traits);
        }

        public string MotherToken { get; }
        public string SireToken { get; }
        public string MotherName { get; }
        public string SireName { get; }
        public int Generation { get; }
        public int BornDay { get; }
        public string Breeder { get; }
        /// <summary>The traits the hatchling receives.</summary>
        public string Traits { get; }
    }
}
