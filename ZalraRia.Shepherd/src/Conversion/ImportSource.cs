namespace ZalraRia.Shepherd.Conversion
{
    /// <summary>Source mods Husbandry can import levels from.</summary>
    public enum ImportSource
    {
        /// <summary>
        /// Appending keeps existing numeric values stable.
        /// </summary>
        AutoFeedRedux,
        GrindstoneSkills,
        EliteCreaturesReborn,
    }
}
