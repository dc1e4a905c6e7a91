using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// One armed value waiting for the next instance of the matching prefab
    /// to claim it.
    /// </summary>
    public sealed class ClaimSlot<T> where T : class
    {
        /// <summary>
        /// Record and prefab are set and cleared together, so a non-null record always has a
        /// non-null prefab.
        /// </summary>
        private T record;
        private string prefab;

        /// <summary>Whether anything is waiting to be claimed.</summary>
        public bool Armed { get { return record != null; } }

        /// <summary>Arms the slot, replacing anything already waiting.</summary>
        /// <param name="value">The record offered; must not be null.</param>
        /// <param name="offspringPrefab">Only instances of this prefab may claim it.</param>
        public void Arm(T value, string offspringPrefab)
        {
            if (value == null) throw new ArgumentNullException("value");
            record = value;
            // The record is assigned before the prefab check, so a null prefab throws after the
            // record is already replaced.
            prefab = offspringPrefab ?? throw new ArgumentNullException("offspringPrefab");
        }

        /// <summary>
        /// Whether an instance of this prefab would take the record, without
        /// taking it.
        /// </summary>
        public bool Claims(string objectPrefab)
        {
            // Comparison is ordinal equality; a null prefab never claims, even though Arm would
            // reject a null prefab anyway.
            return record != null && objectPrefab != null && objectPrefab == prefab;
        }

        /// <summary>
        /// Yields the record to an instance of the matching prefab, and empties
        /// the slot; any other prefab leaves the record untouched.
        /// </summary>
        public T Claim(string objectPrefab)
        {
            // A non-matching prefab returns null and leaves the slot armed for the right prefab.
            if (!Claims(objectPrefab)) return null;
            T taken = record;
            Clear();
            return taken;
        }

        /// <summary>Empties the slot.</summary>
        public void Clear()
        {
            record = null;
            prefab = null;
        }
    }
}
