/*
 * Describes the three buildable trough pieces and the rules around them. Every lookup by prefab
 * name goes through Canonical, which maps the retired grindstone feeder onto the feed barrel and
 * turns any name outside the catalog into null. Choosing a built-in container to copy, deciding
 * whether a piece may be built, filtering what enters a trough and parsing recipe text are
 * separate pure helpers. Callers supply the game checks as delegates or sets, such as whether an
 * item exists or a container is usable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Shepherd.Troughs
{
    public sealed class TroughPiece
    {
        /// <summary>
        /// Values are stored as given, with nothing checked or defaulted, so a null MeshPrefab, as
        /// the feed barrel has, passes straight through.
        /// </summary>
        public TroughPiece(string prefab, string nameKey, string displayName, string description, string sourcePrefab, string meshPrefab, int width, int height, string station, string defaultRecipe)
        {
            Prefab = prefab; NameKey = nameKey; DisplayName = displayName; Description = description; SourcePrefab = sourcePrefab; MeshPrefab = meshPrefab; Width = width; Height = height; Station = station; DefaultRecipe = defaultRecipe;
        }

        public string Prefab { get; }
        /// <summary>Fallback only when the runtime returns no language aware text.</summary>
        public string DisplayName { get; }
        public string Description { get; }
        public string SourcePrefab { get; }
        public string MeshPrefab { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>The only crafting station that may build this registered piece.</summary>
        public string Station { get; }
        public string DefaultRecipe { get; }
        /// <summary>Localization key of the name.</summary>
        public string NameKey { get; }
        /// <summary>
        /// The description key is the same for every piece, whatever text Description holds.
        /// </summary>
        public string DescriptionKey => ShepherdText.PieceTroughDescription;
        /// <summary>
        /// Both tokens are rebuilt from their keys on each read through ShepherdText.Token.
        /// </summary>
        public string NameToken => ShepherdText.Token(NameKey);
        public string DescriptionToken => ShepherdText.Token(DescriptionKey);
    }

    public static class TroughCatalog
    {
        public const string Workbench = "piece_workbench";
        public const string Stonecutter = "piece_stonecutter";
        private const string Feeds = "Hungry tamed animals, and animals being tamed, come to eat the food you put in it.";
        /// <summary>
        /// Each Prefab here matches a TroughPrefabs constant, and each DefaultRecipe uses the
        /// Item:Amount syntax that TroughRecipe parses.
        /// </summary>
        private static readonly TroughPiece[] All = new[]
        {
            new TroughPiece("shepherd_feed_barrel", ShepherdText.PieceFeedBarrel, "Feed Barrel",
                Feeds, "piece_chest_barrel", null, 4, 2, Workbench, "Wood:10, LeatherScraps:4"),
            new TroughPiece("shepherd_trough_plank", ShepherdText.PiecePlankTrough, "Plank Trough",
                Feeds, "piece_chest_wood", "wood_beam_1", 6, 1, Workbench, "Wood:6, Resin:2"),
            new TroughPiece("shepherd_trough_stone", ShepherdText.PieceStoneTrough, "Stone Trough",
                Feeds, "piece_chest_wood", "stone_wall_1x1", 6, 1, Stonecutter, "Stone:12, Wood:2")
        };

        /// <summary>
        /// Returns the backing array as a read-only list, so callers see the three pieces in the
        /// order declared.
        /// </summary>
        public static IReadOnlyList<TroughPiece> Pieces => All;
        public static TroughPiece Find(string prefab)
        {
            // Canonical has already turned unknown names into null, so this loop only translates a
            // catalog name into its piece.
            string id = Canonical(prefab);
            foreach (TroughPiece piece in All) if (piece.Prefab == id) return piece;
            return null;
        }

        public static string Canonical(string prefab)
        {
            // So Find("grindstone_feeder") returns the feed barrel piece.
            if (prefab == TroughPrefabs.GrindstoneFeeder) return TroughPrefabs.FeedBarrel;
            // Any other name survives only if a piece has exactly that prefab under ordinal
            // comparison; null and unknown names give null.
            foreach (TroughPiece piece in All) if (piece.Prefab == prefab) return prefab;
            return null;
        }
    }

    /// <summary>Deterministical built-in container candidates. Each is independently verified.</summary>
    public static class TroughSource
    {
        /// <summary>
        /// The order here is the try order after any preferred name.
        /// </summary>
        public static readonly IReadOnlyList<string> Fallbacks = new[]
        {
            "piece_chest_wood",
            "piece_chest_barrel",
            "piece_chest",
            "piece_chest_private",
            "piece_chest_blackmetal"
        };

        public static IEnumerable<string> Candidates(string preferred)
        {
            // The preferred name comes first and is skipped in the fallback pass, so no name
            // repeats. For example, preferring piece_chest_barrel yields barrel, wood, chest,
            // private, then blackmetal.
            if (!string.IsNullOrEmpty(preferred)) yield return preferred;
            foreach (string fallback in Fallbacks)
                if (fallback != preferred) yield return fallback;
        }

        /// <summary>First verified candidate. The caller performs the actual instance inspection.</summary>
        public static string Choose(string preferred, Func<string, bool> usable)
        {
            // Candidates is lazy, so usable is not called again once a candidate passes; the
            // result is null when none passes.
            foreach (string candidate in Candidates(preferred))
                if (usable(candidate)) return candidate;
            return null;
        }
    }

    /// <summary>Build level above which a trough piece is never buildable.</summary>
    public static class TroughGate
    {
        public const double HiddenAbove = 100;

        /// <summary>Whether the piece is craftable. Level zero is free; otherwise husbandry must
        /// be active and the keeper's level must reach the requirement.</summary>
        public static bool MayBuild(double buildLevel, double keeperLevel, bool husbandryActive)
        {
            // Above 100 the piece is hidden even for a keeper whose level is higher, so build
            // level 150 with keeper level 200 gives false.
            if (buildLevel > HiddenAbove) return false;
            // Example: at build level 20 this is false while husbandry is off and true from keeper
            // level 20 up; a level of zero or below ignores both checks.
            return buildLevel <= 0 || (husbandryActive && keeperLevel >= buildLevel);
        }
    }

    /// <summary>
    /// A null or empty item and a null set both refuse, and matching follows whatever comparer the
    /// edible set uses.
    /// </summary>
    public static class TroughFilter
    {
        /// <summary>Whether an inventory item may enter a trough: only items in the edible set.</summary>
        public static bool Accepts(string itemPrefab, ISet<string> edible) =>
            !string.IsNullOrEmpty(itemPrefab) && edible != null && edible.Contains(itemPrefab);
    }

    /// <summary>The trough prefab names, including the retired grindstone feeder that now
    /// resolves to the feed barrel.</summary>
    public static class TroughPrefabs
    {
        public const string FeedBarrel = "shepherd_feed_barrel";
        public const string PlankTrough = "shepherd_trough_plank";
        public const string StoneTrough = "shepherd_trough_stone";
        /// <summary>The retired built-in feed trough.</summary>
        public const string GrindstoneFeeder = "grindstone_feeder";
        public const string FeedRole = "feed";

        /// <summary>
        /// Ordinal comparison makes the check case-sensitive, and the retired feeder counts as a
        /// trough here even though Canonical maps it to the barrel.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal)
        {
            FeedBarrel, PlankTrough, StoneTrough, GrindstoneFeeder
        };

        public static IReadOnlyCollection<string> All => Names;
        public static bool IsTrough(string prefabName) => prefabName != null && Names.Contains(prefabName);
        /// <summary>
        /// Every trough name, the retired feeder included, has the single feed role, and any other
        /// name gets null.
        /// </summary>
        public static string RoleOf(string prefabName) => IsTrough(prefabName) ? FeedRole : null;
    }

    public readonly struct RecipeEntry
    {
        /// <summary>
        /// Amount is not checked here, but entries built by TroughRecipe always have at least one.
        /// </summary>
        public RecipeEntry(string item, int amount) { Item = item; Amount = amount; }
        public string Item { get; }
        public int Amount { get; }
    }

    /// <summary>Manual recipe syntax is `Item:Amount, Item:Amount`. A malformed token fails soft.</summary>
    public static class TroughRecipe
    {
        /// <summary>
        /// Used when the configured text yields no entry at all; it skips the known-item check.
        /// </summary>
        public const string Fallback = "Wood:10";

        public static IReadOnlyList<RecipeEntry> Parse(string text, Func<string, bool> knownItem)
        {
            if (knownItem == null) throw new ArgumentNullException(nameof(knownItem));
            List<RecipeEntry> parsed = Read(text, knownItem);
            // Only an empty result falls back, so bad tokens next to a good one are dropped
            // silently. For example, "Wood:6, Bogus:2" with Bogus unknown gives Wood:6 alone,
            // while "Wood:x" gives Wood:10.
            return parsed.Count > 0 ? parsed : Read(Fallback, _ => true);
        }

        private static List<RecipeEntry> Read(string text, Func<string, bool> knownItem)
        {
            var result = new List<RecipeEntry>();
            // Null text is read as empty, which splits into one empty token and yields nothing.
            foreach (string token in (text ?? "").Split(','))
            {
                string[] pair = token.Split(':');
                // A token needs exactly one colon and a whole amount of at least one. The integer
                // style allows surrounding spaces and a sign, so " Stone : 12" becomes Stone, 12
                // and "Stone:-2" is skipped.
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount < 1) continue;
                string item = pair[0].Trim();
                // An empty or unknown item drops only its own token, and repeated items stay as
                // separate entries.
                if (item.Length > 0 && knownItem(item)) result.Add(new RecipeEntry(item, amount));
            }
            return result;
        }
    }
}
