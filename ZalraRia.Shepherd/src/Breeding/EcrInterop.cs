using System;
using System.Globalization;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>The sire an instance asks for through the other mod's keys.</summary>
    public sealed class EcrSire
    {
        internal EcrSire(int level, int mask) { Level = level; Mask = mask; }
        public int Level { get; }
        public int Mask { get; }
    }

    /// <summary>The egg an incubator is holding, decoded.</summary>
    public readonly struct EcrEgg
    {
        public EcrEgg(int stars, int mask, int biome) { Stars = stars; Mask = mask; Biome = biome; }
        /// <summary>The stars value as written.</summary>
        public int Stars { get; }
        /// <summary>The egg's level: stars plus one.</summary>
        public int Level { get { return Stars + 1; } }
        public int Mask { get; }
        public int Biome { get; }
    }

    /// <summary>
    /// Conversions at the boundary where the two mods touch: text written onto
    /// an incubator, and the sire an instance carries.
    /// </summary>
    public static class EcrImport
    {
        /// <summary>The sire an instance asks for, and the imported marker that stops re-asking.</summary>
        public const string SireStarsKey = "ecr_sire_stars";
        public const string SireMaskKey = "ecr_sire_mask";
        public const string EggKey = "ecr_egg";
        public const string SireImportedKey = "shepherd.imported.ecr_sire";

        public const string StarUpKey = "grindstone_star_up";

        /// <summary>The sire an instance asks for, or null when it asks for none.</summary>
        public static EcrSire ReadSire(int sireStarsValue, int mask)
        {
            // Stars of zero or below mean no request; a negative mask is read as zero.
            return sireStarsValue > 0 ? new EcrSire(sireStarsValue, Math.Max(0, mask)) : null;
        }

        /// <summary>
        /// Converts a pending request into one Shepherd pending sire, once. False when
        /// there is no request, it was already imported, or a pending sire exists.
        /// </summary>
        public static bool ImportPendingSire(IKeyStore store, out int mask)
        {
            if (store == null) throw new ArgumentNullException("store");
            mask = 0;
            EcrSire request = ReadSire(store.GetInt(SireStarsKey), store.GetInt(SireMaskKey));
            if (request == null) return false;
            // The imported marker makes the import one-shot per instance even after the pending
            // sire is later cleared.
            if (store.GetInt(SireImportedKey) != 0) return false;
            // An existing Shepherd pending sire wins; the request stays unimported and may be
            // taken on a later call.
            if (BreedingStore.ReadPendingSire(store) != null) return false;
            // Only the level carries over; token, name, generation and traits are unknown and left
            // empty.
            BreedingStore.WritePendingSire(store, new SireRecord("", "", request.Level, 0, ""));
            store.Set(SireImportedKey, 1);
            mask = request.Mask;
            return true;
        }

        /// <summary>Decodes an incubator's holding key; false when it holds no readable egg.</summary>
        public static bool TryParseEgg(string text, out EcrEgg egg)
        {
            egg = default(EcrEgg);
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            int stars, mask, biome;
            // Stars at int.MaxValue are refused so Level, stars plus one, cannot overflow.
            if (parts.Length < 3 || !Int(parts[0], out stars) || stars == int.MaxValue
                || !Int(parts[1], out mask) || !Int(parts[2], out biome)) return false;
            egg = new EcrEgg(stars, mask, biome);
            return true;
        }

        /// <summary>A non-negative integer.</summary>
        private static bool Int(string text, out int value)
        {
            // NumberStyles.Integer allows surrounding spaces and a sign, but negatives are then
            // rejected.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value >= 0;
        }
    }
}
