namespace ZalraRia.Shepherd.Husbandry
{
    /// <summary>The follow command's guard rules, kept away from the pet type so they are
    /// unit tested without a game. Only a follow that Shepherd turned on is withdrawn again.</summary>
    public static class FollowRules
    {
        /// <summary>
        /// All four conditions must hold. A summon or a natively commandable tame is never switched
        /// to follow.
        /// </summary>
        public static bool Enables(bool active, bool nativelyCommandable, bool summon,
            bool supportsFollow) =>
            active && !nativelyCommandable && !summon && supportsFollow;

        /// <summary>
        /// True only for a follow that Shepherd turned on and whose condition has lapsed, so a
        /// follow the game set itself is left alone.
        /// </summary>
        public static bool Restores(bool flippedByShepherd, bool active) =>
            flippedByShepherd && !active;

        /// <summary>Whether a tame with nothing to do keeps following. Suppressed for natively
        /// commandable tames.</summary>
        public static bool PetsForContent(bool nativelyCommandable) => !nativelyCommandable;
    }

}
