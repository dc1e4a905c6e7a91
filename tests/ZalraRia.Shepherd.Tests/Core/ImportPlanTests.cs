/*
 * Checks that SourceImport.Plan turns another source's config text into Shepherd setting values,
 * keeping only the sections and keys that source is mapped for and writing a "Skip" note for each
 * key it leaves. The same text is planned twice so that each source ImportSource names takes its
 * own sections. SourceModules.Decide is checked on which areas installed sources take over, given
 * per-source switches that may be null.
 */
using System;
using Xunit;
using ZalraRia.Shepherd.Conversion;

namespace ZalraRia.Shepherd.Tests.Core;

public class ImportPlanTests
{
    [Fact]
    public void SectionKeyFileMapsOnlyTheSectionsOfItsSource()
    {
        // Feed Range appears twice and the plan keeps the later 8, not 5; the key named Unknown
        // has no mapping, and the Taming section belongs to the other source, so both become Skip
        // notes rather than values.
        const string text = "[Synced Settings]\nEnable Auto Feeder = true\nFeed Range in Meters = 5\n" +
                            "Feed Range in Meters = 8\nUnknown = 1\n[24 - Taming]\nTaming Speed At 100 = 50\n";

        ImportPlan feed = SourceImport.Plan(ImportSource.AutoFeedRedux, text);
        Assert.Equal("true", feed.Values["2 - Feeding.Container Feeding"]);
        Assert.Equal("8", feed.Values["2 - Feeding.Container Range"]);
        // Only two values come out: the feeder switch and the last Feed Range, because the
        // repeated key collapses into one entry.
        Assert.Equal(2, feed.Values.Count);
        Assert.Contains("Skip Synced Settings.Unknown: outside Shepherd mappings.", feed.Notes);
        Assert.Contains("Skip 24 - Taming.Taming Speed At 100: outside Shepherd mappings.", feed.Notes);

        // Run on the same text, the skills source maps only the Taming line and moves it under
        // Shepherd's own "5 - Taming" section; the report lists the Source line, then Set lines,
        // then Skip notes.
        ImportPlan skills = SourceImport.Plan(ImportSource.GrindstoneSkills, text);
        Assert.Equal("50", Assert.Single(skills.Values).Value);
        Assert.Equal("5 - Taming.Taming Speed At 100", Assert.Single(skills.Values).Key);
        Assert.StartsWith("Source: GrindstoneSkills\nSet 5 - Taming.Taming Speed At 100 = 50\nSkip", skills.Report());
    }

    [Fact]
    public void YamlSourceMapsBreedingAndRejectsAnUnreadableSwitch()
    {
        // The trailing comment after true and the quotes around 5 are stripped; the tiers list
        // raises no note of its own, since Notes holds only the skip for the top-level other key.
        const string yaml = "breeding:\n  enabled: true   # on\n  mutation chance: '5'\n  tiers:\n    - a: 1\nother: x\n";
        ImportPlan plan = SourceImport.Plan(ImportSource.EliteCreaturesReborn, yaml);
        Assert.Equal("BestParentUniform", plan.Values["6 - Breeding.Star Inheritance"]);
        Assert.Equal("5", plan.Values["6 - Breeding.Mutation Chance"]);
        Assert.Equal(new[] { "Skip other: outside Shepherd mappings." }, plan.Notes);

        // With the switch false the source maps nothing, and the plan explains that in a single
        // note.
        ImportPlan off = SourceImport.Plan(ImportSource.EliteCreaturesReborn, "breeding:\n  enabled: false\n");
        Assert.Empty(off.Values);
        Assert.Single(off.Notes);

        // A switch that is neither true nor false throws instead of turning into a skip note.
        Assert.Throws<ArgumentException>(() =>
            SourceImport.Plan(ImportSource.EliteCreaturesReborn, "breeding:\n  enabled: maybe\n"));
    }

    [Fact]
    public void InstalledSourcesOwnTheirAreasUnlessTheirSwitchIsOff()
    {
        // With every switch null, each installed source takes its area, so all four areas are
        // owned.
        SourceModuleDecision all = SourceModules.Decide(
            new[] { SourceModules.GrindstoneSkills, SourceModules.EliteCreaturesReborn, SourceModules.OpenKeep },
            null, null, null);
        Assert.True(all.Feeding && all.Husbandry && all.Inheritance && all.Containers);

        // Turning the first two switches off drops every area, and Containers is also off because
        // its source is not in the installed list.
        SourceModuleDecision off = SourceModules.Decide(
            new[] { SourceModules.GrindstoneSkills, SourceModules.EliteCreaturesReborn }, false, false, null);
        Assert.False(off.Feeding || off.Husbandry || off.Inheritance || off.Containers);
    }
}
