/*
 * Feeds the herd limit, the season breeding reading and the twin rules fixed inputs and checks
 * each result; the fixed random source returns one set value and counts its draws, so a test can
 * show that no roll was taken.
 */
using Xunit;
using ZalraRia.Shepherd.Breeding;

namespace ZalraRia.Shepherd.Tests.Core;

public class BreedingRuleTests
{
    private sealed class Fixed : IBreedingRandom
    {
        private readonly double value;
        public int Draws;
        public Fixed(double value) { this.value = value; }
        public double Value() { Draws++; return value; }
        public int Range(int minInclusive, int maxExclusive) => minInclusive;
    }

    [Fact]
    public void HerdLimitAddsRoomByLevelAndHoldsBirthsOnlyWhenStrict()
    {
        // Limit 7 is the first argument 4 plus Bonus 3, and Room 1 is that limit less the second
        // argument 6; with 9 there, Room stays at 0 rather than going negative.
        HerdVerdict verdict = HerdLimit.Evaluate(new HerdInput(4, 6, 5, 50, false, true));
        Assert.Equal(3, verdict.Bonus);
        Assert.Equal(7, verdict.Limit);
        Assert.True(verdict.CanConceive);
        Assert.Equal(1, verdict.Room);

        HerdVerdict full = HerdLimit.Evaluate(new HerdInput(4, 9, 5, 50, false, true));
        Assert.False(full.CanConceive);
        Assert.Equal(0, full.Room);
        Assert.True(HerdLimit.HoldsBirth(full, true, true));
        Assert.Equal("herd_waiting", HerdLimit.Describe(full, true, true).Key);

        // Only the last flag differs from the full case above, and with it false the full herd no
        // longer holds the birth.
        HerdVerdict lenient = HerdLimit.Evaluate(new HerdInput(4, 9, 5, 50, false, false));
        Assert.False(HerdLimit.HoldsBirth(lenient, true, true));
        Assert.Equal("herd_room", HerdLimit.Describe(lenient, true, true).Key);

        HerdVerdict unlimited = HerdLimit.Evaluate(new HerdInput(-1, 99, 0, 0, true, true));
        Assert.True(unlimited.CanConceive && unlimited.BirthMayProceed);
        Assert.Equal("herd_unlimited", HerdLimit.Describe(unlimited, false, false).Key);
    }

    [Fact]
    public void SeasonReadingsParseClampAndStop()
    {
        // breed=5 reads back as a rate of 3, and breed=0 reads as stop, which Edit passes on.
        Assert.True(SeasonBreeding.TryParse("effects=1;season=2;day=3;length=10;breed=5", out SeasonBreedRate fast));
        Assert.Equal(3f, fast.Rate);
        Assert.True(SeasonBreeding.TryParse("x;effects=1;season=0;day=0;length=1;breed=0", out SeasonBreedRate stop));
        Assert.True(stop.Stop);
        Assert.True(SeasonBreeding.Edit(60, 0.5, 1, 1, stop).Stop);

        // Refused: season 4, day 2 in a length of 1, a repeated key and a negative breed; a source
        // that throws reads as inactive.
        Assert.False(SeasonBreeding.TryParse("effects=1;season=4;day=0;length=1;breed=1", out _));
        Assert.False(SeasonBreeding.TryParse("effects=1;season=1;day=2;length=1;breed=1", out _));
        Assert.False(SeasonBreeding.TryParse("effects=1;effects=1;season=1;day=0;length=1;breed=1", out _));
        Assert.False(SeasonBreeding.TryParse("effects=1;season=1;day=0;length=1;breed=-1", out SeasonBreedRate none));
        Assert.False(none.Active);
        Assert.False(SeasonBreeding.Read(() => throw new System.InvalidOperationException()).Active);

        // At rate 2 the duration 60 halves to 30, range 2 doubles to 4, range 10 halves to 5 and
        // chance 0.8 drops to 0.6.
        SeasonEdit edit = SeasonBreeding.Edit(60, 0.8, 2, 10, new SeasonBreedRate(true, 2f));
        Assert.Equal((30.0, 0.6, 4.0, 5.0), (edit.Duration, System.Math.Round(edit.Chance, 6), edit.PartnerRange, edit.TotalRange));
        Assert.False(SeasonBreeding.Edit(60, 0.8, 2, 10, new SeasonBreedRate(true, 1f)).Changed);

        string carrier = SeasonBreeding.Wrap(7, "session", "breed=1");
        Assert.True(SeasonBreeding.TryUnwrap(carrier, 7, "session", out string facts));
        Assert.Equal("breed=1", facts);
        Assert.False(SeasonBreeding.TryUnwrap(carrier, 8, "session", out _));
    }

    [Fact]
    public void TwinsRollByLevelNeverTwiceAndComeAfterAClampedDelay()
    {
        Assert.True(TwinRules.RollTwin(false, 50, 100, new Fixed(0.4)));
        Assert.False(TwinRules.RollTwin(false, 50, 50, new Fixed(0.4)));
        // A true first flag or a zero second argument returns false without a draw, yet a null
        // source still throws.
        var untouched = new Fixed(0);
        Assert.False(TwinRules.RollTwin(true, 100, 100, untouched));
        Assert.False(TwinRules.RollTwin(false, 0, 100, untouched));
        Assert.Equal(0, untouched.Draws);
        Assert.Throws<System.ArgumentNullException>(() => TwinRules.RollTwin(true, 100, 100, null));

        // A delay of 1 is due 5 later, infinity 300 later and NaN 30 later; a due time of 0 is
        // never due, while an equal time is.
        Assert.Equal(105, TwinRules.DueAt(100, 1));
        Assert.Equal(400, TwinRules.DueAt(100, double.PositiveInfinity));
        Assert.Equal(130, TwinRules.DueAt(100, double.NaN));
        Assert.False(TwinRules.IsDue(0, 1000));
        Assert.True(TwinRules.IsDue(130, 130));
    }
}
