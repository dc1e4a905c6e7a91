using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// Readers and writers for every breeding field an instance carries.
    ///
    /// Keys hold numbers and strings only. This class is the one place that
    /// knows the <c>shepherd.</c> key names, treats empty strings as "absent",
    /// and turns world times into millisecond integers for keys.
    /// </summary>
    public static class BreedingStore
    {
        // --- lineage -------------------------------------------------------

        /// <summary>Writes every lineage field, blanking the ones the record leaves empty.</summary>
        public static void WriteLineage(IKeyStore store, LineageRecord record)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (record == null) throw new ArgumentNullException("record");
            // The instance token is written first, but ReadLineage treats it as the presence
            // marker, so a record with an empty token reads back as null.
            store.Set("shepherd.instance", record.Token);
            store.Set("shepherd.mother", record.MotherToken);
            store.Set("shepherd.sire", record.SireToken);
            store.Set("shepherd.mother_name", record.MotherName);
            store.Set("shepherd.sire_name", record.SireName);
            // Generation is clamped to zero on read, so a negative stored value never reaches the
            // LineageRecord constructor, which would throw.
            store.Set("shepherd.gen", record.Generation);
            // Born day is read back through LineageRecord, which clamps a negative day to zero.
            store.Set("shepherd.born", record.BornDay);
            store.Set("shepherd.breeder", record.Breeder);
        }

        /// <summary>
        /// The record an instance carries, or null when it has none. The
        /// instance token is the presence marker: without it there is no
        /// lineage at all.
        /// </summary>
        public static LineageRecord ReadLineage(IKeyStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            string token = store.GetString("shepherd.instance");
            if (string.IsNullOrEmpty(token)) return null;
            return new LineageRecord(
                token,
                store.GetString("shepherd.mother"),
                store.GetString("shepherd.sire"),
                store.GetString("shepherd.mother_name"),
                store.GetString("shepherd.sire_name"),
                Math.Max(0, store.GetInt("shepherd.gen")),
                store.GetInt("shepherd.born"),
                store.GetString("shepherd.breeder"));
        }

        // --- the claim -----------------------------------------------------

        /// <summary>
        /// Writes the offer the nearest partner left for whoever next conceives.
        /// A null sire clears it.
        /// </summary>
        public static void WritePendingSire(IKeyStore store, SireRecord sire)
        {
            if (store == null) throw new ArgumentNullException("store");
            // Clearing writes empty strings and zeros rather than removing keys, because this
            // store treats empty and zero as absent.
            store.Set("shepherd.pending_sire", sire == null ? "" : sire.Token);
            store.Set("shepherd.pending_sire_name", sire == null ? "" : sire.Name);
            store.Set("shepherd.pending_sire_level", sire == null ? 0 : sire.Level);
            store.Set("shepherd.pending_sire_gen", sire == null ? 0 : sire.Generation);
            store.Set("shepherd.pending_sire_traits", sire == null ? "" : sire.Traits);
        }

        /// <summary>The pending offer, or null when there is none.</summary>
        public static SireRecord ReadPendingSire(IKeyStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            // Level is the presence marker here: a SireRecord needs level at least 1, so a cleared
            // or never-written level of zero reads as no offer.
            int level = store.GetInt("shepherd.pending_sire_level");
            if (level < 1) return null;
            return new SireRecord(
                store.GetString("shepherd.pending_sire"),
                store.GetString("shepherd.pending_sire_name"),
                level,
                store.GetInt("shepherd.pending_sire_gen"),
                store.GetString("shepherd.pending_sire_traits"));
        }

        // --- timers --------------------------------------------------------

        /// <summary>When the sibling buddy next spawns, in shared world seconds. Zero clears it.</summary>
        public static void SetTwinDue(IKeyStore store, double worldSeconds)
        {
            SetTime(store, "shepherd.twin_due", worldSeconds);
        }

        /// <summary>When the sibling buddy next spawns, or zero when none is pending.</summary>
        public static double GetTwinDue(IKeyStore store)
        {
            return GetTime(store, "shepherd.twin_due");
        }

        /// <summary>When the content run lapses, or zero when there is none.</summary>
        public static void SetContentUntil(IKeyStore store, double worldSeconds)
        {
            SetTime(store, "shepherd.content_until", worldSeconds);
        }

        /// <summary>When the content run lapses, or zero.</summary>
        public static double GetContentUntil(IKeyStore store)
        {
            return GetTime(store, "shepherd.content_until");
        }

        /// <summary>When the instance next yields, or zero when there is none.</summary>
        public static void SetProduceNext(IKeyStore store, double worldSeconds)
        {
            SetTime(store, "shepherd.produce_next", worldSeconds);
        }

        /// <summary>When the instance next yields, or zero.</summary>
        public static double GetProduceNext(IKeyStore store)
        {
            return GetTime(store, "shepherd.produce_next");
        }

        // --- flags and traits ----------------------------------------------

        /// <summary>True on a sibling buddy.</summary>
        public static bool IsTwin(IKeyStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            return store.GetBool("shepherd.is_twin");
        }

        /// <summary>Marks, or clears, an instance as the sibling buddy.</summary>
        public static void SetIsTwin(IKeyStore store, bool value)
        {
            if (store == null) throw new ArgumentNullException("store");
            store.Set("shepherd.is_twin", value);
        }

        /// <summary>The traits text an instance inherited, empty when it has none.</summary>
        public static string GetTraits(IKeyStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            return store.GetString("shepherd.traits");
        }

        /// <summary>Records the traits an instance inherited.</summary>
        public static void SetTraits(IKeyStore store, string traits)
        {
            if (store == null) throw new ArgumentNullException("store");
            store.Set("shepherd.traits", traits ?? "");
        }

        /// <summary>Keys hold integers, so times are stored in milliseconds. Zero clears.</summary>
        private static void SetTime(IKeyStore store, string key, double worldSeconds)
        {
            if (store == null) throw new ArgumentNullException("store");
            bool clear = double.IsNaN(worldSeconds) || double.IsInfinity(worldSeconds)
                || worldSeconds <= 0 || worldSeconds >= 9.223372036854776e15;
            // Rounding to milliseconds means 12.3456 seconds is stored as 12346 and reads back as
            // 12.346.
            store.Set(key, clear ? 0L : (long)Math.Round(worldSeconds * 1000));
        }

        private static double GetTime(IKeyStore store, string key)
        {
            if (store == null) throw new ArgumentNullException("store");
            // A negative stored value reads as zero, the same as cleared.
            return Math.Max(0L, store.GetLong(key)) / 1000.0;
        }
    }
}
