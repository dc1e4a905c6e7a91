namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>
    /// The native Husbandry skill — what a keeper is *good at*.
    /// </summary>
    public static class HusbandrySkill
    {
        public const float MaxLevel = 100f;

        /// <summary>Whether the husbandry skill is active.</summary>
        public static bool Active => NativeHusbandry.Active;

        public static global::Skills.SkillType Type => Plugin.Husbandry.Type;

        /// <summary>
        /// Returns 0 while Plugin.Husbandry is null.
        /// </summary>
        public static float Local() => Plugin.Husbandry?.Local() ?? 0f;

        public static float Of(Player player) => Plugin.Husbandry?.Of(player) ?? 0f;

        /// <summary>
        /// Delegates to the shared HusbandryShare so every consumer applies
        /// the one curve.
        /// </summary>
        public static float Share(float percentAt100, float level)
        {
            return (float)ZalraRia.Shepherd.Breeding.HusbandryShare.Share(percentAt100, level);
        }

        /// <summary>Whether a level has reached a milestone.</summary>
        public static bool Reaches(float level, float milestone)
        {
            // A milestone above MaxLevel is never reached. At level 100, a milestone of 101 stays
            // locked, so it turns off that unlock.
            return milestone <= MaxLevel && level >= milestone;
        }
    }
}
