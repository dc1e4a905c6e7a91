/*
 * Holds the localization keys as bare words, with named constants for the few that code refers to
 * directly and one flat list of every key, and turns a key into the token it is looked up under.
 * The constants and the list are separate: a constant only shows up in Keys because its text is
 * also written into the array.
 */
using System.Collections.Generic;

namespace ZalraRia.Shepherd
{
    /// <summary>Localization keys and the token form they are looked up under.</summary>
    public static class ShepherdText
    {
        public const string Namespace = "shepherd";
        public const string HerdRoom = "herd_room";
        public const string HerdWaiting = "herd_waiting";
        public const string HerdUnlimited = "herd_unlimited";
        /// <summary>
        /// These three name keys are the ones TroughCatalog gives its pieces as NameKey, and all
        /// three pieces share PieceTroughDescription as their description key.
        /// </summary>
        public const string PieceFeedBarrel = "piece_feed_barrel";
        public const string PiecePlankTrough = "piece_plank_trough";
        public const string PieceStoneTrough = "piece_stone_trough";
        public const string PieceTroughDescription = "piece_trough_description";

        /// <summary>
        /// Each entry is a bare key without the token prefix, and each constant above appears here
        /// with the same text. Nothing here checks for a repeated entry, and the land pen keys
        /// match the ones LandPenDefinition declares.
        /// </summary>
        private static readonly string[] keys =
        {
            "herd_room", "herd_waiting", "herd_unlimited", "piece_feed_barrel", "piece_plank_trough",
            "piece_stone_trough", "piece_trough_description", "time_seconds", "time_minutes",
            "time_hours_minutes", "lore_taming_gate", "lore_taming", "lore_fed", "lore_content",
            "lore_love", "lore_pregnant", "lore_due", "lore_generation", "lore_parents", "lore_unknown",
            "lore_growing", "lore_grown_due", "lore_hatching", "lore_hatched_due", "callout_strong",
            "callout_twins", "book_title", "book_count", "book_close", "book_hungry", "book_fed",
            "book_pregnant", "book_summary", "book_previous", "book_next", "book_rename",
            "book_rename_reach", "book_empty", "book_empty_title", "book_empty_hint", "book_species",
            "book_stars", "book_variant", "book_state", "book_lineage", "book_generation", "book_born",
            "book_breeder", "book_mother", "book_sire", "book_grandparents", "book_traits",
            "trough_stock", "trough_last", "trough_no_meal", "trough_foods", "trough_food_only",
            "piece_land_pen", "piece_land_pen_description", "land_pen_capacity", "book_help_previous",
            "book_help_next", "book_help_close", "book_help_animal", "step_aside_feeding",
            "step_aside_husbandry", "step_aside_inheritance", "step_aside_containers", "import_done",
            "command_help", "command_off", "command_busy", "command_target", "command_sent",
            "command_unknown", "command_done", "command_refused", "feed_mark_hint", "feed_mark_on",
            "feed_mark_off", "feed_mark_busy", "feed_mark_refused", "feed_mark_unknown"
        };

        /// <summary>
        /// Every read returns the same array typed as a read-only list, so reading Keys allocates
        /// nothing and always yields the keys in the order written above.
        /// </summary>
        public static IReadOnlyList<string> Keys => keys;

        /// <summary>
        /// The lookup form of a key, for example "herd_room" becomes
        /// "$cyribex_shepherd_herd_room".
        /// </summary>
        public static string Token(string key) => "$cyribex_shepherd_" + key;
    }
}
