/*
 * Checks the feed search order, which containers may feed, which animals and foods qualify, and
 * the wall and reach arithmetic, each against small hand-built inputs.
 */
using System.Linq;
using Xunit;
using ZalraRia.Shepherd.Feeding;

namespace ZalraRia.Shepherd.Tests.Core;

public class FeedRuleTests
{
    [Fact]
    public void SearchPrefersTroughsThenDistanceAndStopsAfterThreeFailedPaths()
    {
        // A trough at distance 100 beats a container at 1; the nearer one wins only when the
        // trough's path check fails.
        var near = new FeedCandidate("chest", FeederKind.Container, 1, "Carrot");
        var far = new FeedCandidate("trough", FeederKind.Trough, 100, "Carrot");
        Assert.Same(far, FeedSearch.Choose(new[] { near, far }, _ => true));
        Assert.Same(near, FeedSearch.Choose(new[] { near, far }, c => c != far));

        // Only c3, the fourth candidate, passes its path check, but the search gives up after
        // three failures and returns null.
        var blocked = Enumerable.Range(0, 4)
            .Select(i => new FeedCandidate("c" + i, FeederKind.Container, i, "Carrot")).ToArray();
        Assert.Null(FeedSearch.Choose(blocked, c => c.Id == "c3"));
    }

    [Fact]
    public void ContainersFeedByModeAndNeverWhenExcluded()
    {
        // The sixth flag denies a container under AllExceptDenied, and MarkedOnly needs the fifth
        // flag without a false fourth; a true first or second flag or a false third always
        // excludes.
        var plain = new ContainerFacts(false, false, true, null, false, false);
        var marked = new ContainerFacts(false, false, true, null, true, false);
        var denied = new ContainerFacts(false, false, true, null, false, true);
        var burrowNo = new ContainerFacts(false, false, true, false, true, false);
        Assert.True(ContainerEligibility.IsFeedSource(plain, ContainerSelectionMode.AllExceptDenied));
        Assert.False(ContainerEligibility.IsFeedSource(denied, ContainerSelectionMode.AllExceptDenied));
        Assert.False(ContainerEligibility.IsFeedSource(plain, ContainerSelectionMode.MarkedOnly));
        Assert.True(ContainerEligibility.IsFeedSource(marked, ContainerSelectionMode.MarkedOnly));
        Assert.False(ContainerEligibility.IsFeedSource(burrowNo, ContainerSelectionMode.MarkedOnly));
        foreach (var excluded in new[] {
                     new ContainerFacts(true, false, true, true, true, false),
                     new ContainerFacts(false, true, true, true, true, false),
                     new ContainerFacts(false, false, false, true, true, false) })
            Assert.False(ContainerEligibility.IsFeedSource(excluded, ContainerSelectionMode.MarkedOnly));
    }

    [Fact]
    public void AnimalsAndFoodsFollowTheFeedingRules()
    {
        // The wild animal qualifies only when the second argument allows it; a false fourth flag
        // or a true sixth flag rules an animal out.
        var wild = new AnimalFacts(false, false, true, true, false, false);
        Assert.False(FeedingRules.Eligible(wild, false));
        Assert.True(FeedingRules.Eligible(wild, true));
        Assert.False(FeedingRules.Eligible(new AnimalFacts(true, false, true, false, false, false), true));
        Assert.False(FeedingRules.Eligible(new AnimalFacts(true, false, true, true, false, true), true));
        Assert.True(FeedingRules.EligibleYoung(new AnimalFacts(true, false, false, true, false, false), false, true, true));

        // Entries are trimmed and blanks skipped, and matching ignores case, so Carrot and CARROT
        // are refused while the empty name is passed over.
        var disallowed = NameList.Parse(" carrot , ,Turnip");
        Assert.Equal(2, disallowed.Count);
        Assert.Equal("Blueberries", FeedingRules.FirstFood(new[] { "Carrot", "", "Blueberries", "Turnip" },
            _ => true, disallowed));
        Assert.Null(FeedingRules.FirstFood(new[] { "CARROT" }, _ => true, disallowed));
    }

    [Fact]
    public void WallsMergeAndBlockBeyondTheReach()
    {
        // (0,1) and (0.5,2) merge into a length of 2, (3,4) adds 1 and (5,5) adds 0, giving 3; a
        // reversed span counts as infinite.
        double thickness = FeedMath.SolidThickness(new[]
        {
            new FeedSolidSpan(3, 4), new FeedSolidSpan(0, 1), new FeedSolidSpan(0.5, 2), new FeedSolidSpan(5, 5)
        });
        Assert.Equal(3, thickness);
        Assert.Equal(double.PositiveInfinity, FeedMath.SolidThickness(new[] { new FeedSolidSpan(2, 1) }));
        Assert.True(FeedMath.WallWithinReach(0, 0));
        // Equal values still count as within reach and NaN never does; 2.5 is out even against 10.
        Assert.True(FeedMath.WallWithinReach(0.5, 0.5));
        Assert.False(FeedMath.WallWithinReach(0.5, double.NaN));
        Assert.False(FeedMath.WallWithinReach(2.5, 10));
        // Starting at 0, the order alternates one step forward and one back, widening each time,
        // and ends at 4, the opposite slot.
        Assert.Equal(new[] { 0, 1, 7, 2, 6, 3, 5, 4 }, FeedMath.RingOrder(8));
        // Only the fifth argument differs, and true forbids eating here.
        Assert.False(FeedMath.MayEatFrom(3, 0.6, 0.5, 1, true, 10));
        Assert.True(FeedMath.MayEatFrom(3, 0.6, 0.5, 1, false, 10));
    }
}
