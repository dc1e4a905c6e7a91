using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Shepherd.Feeding;

/// <summary>One animal's answers to the fact sheet the caller gathered.</summary>
public readonly struct AnimalFacts
{
    public AnimalFacts(bool tamed, bool beingTamed, bool tameable, bool hungry, bool dead, bool disallowed)
    {
        Tamed = tamed;
        BeingTamed = beingTamed;
        Tameable = tameable;
        Hungry = hungry;
        Dead = dead;
        Disallowed = disallowed;
    }

    public bool Tamed { get; }
    public bool BeingTamed { get; }
    public bool Tameable { get; }
    public bool Hungry { get; }
    public bool Dead { get; }
    public bool Disallowed { get; }
}

/// <summary>The comma-separated name lists config stores feeds in.</summary>
public static class NameList
{
    public static IReadOnlyCollection<string> Parse(string? text)
    {
        // The set compares case-insensitively, so names that differ only in case collapse to one
        // entry. Null or blank text gives an empty set.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (text ?? "").Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.Length > 0) names.Add(trimmed);
        }

        return names;
    }
}

/// <summary>Who the feeding tick is allowed to feed, and from what.</summary>
public static class FeedingRules
{
    /// <summary>
    /// A wild animal is eligible only when feedWild is on. One being tamed counts as tamed, so its
    /// taming meals are never held back.
    /// </summary>
    public static bool Eligible(AnimalFacts animal, bool feedWild) =>
        animal.Tameable && animal.Hungry && !animal.Dead && !animal.Disallowed &&
        (animal.Tamed || animal.BeingTamed || feedWild);

    /// <summary>
    /// A young animal that is not tameable itself. Only an animal that is
    /// still growing and eats its own kind's food qualifies, and it must be
    /// tamed unless wild animals are fed too.
    /// </summary>
    public static bool EligibleYoung(AnimalFacts animal, bool feedWild,
        bool growing, bool nativeEater) =>
        growing && nativeEater &&
        !animal.Tameable && animal.Hungry && !animal.Dead && !animal.Disallowed &&
        (animal.Tamed || feedWild);

    /// <summary>The first allowed feed an animal will take that the feeder holds.</summary>
    public static string? FirstFood(
        IEnumerable<string> consumeItems,
        Func<string, bool> holds,
        IReadOnlyCollection<string> disallowed)
    {
        if (consumeItems is null) throw new ArgumentNullException(nameof(consumeItems));
        if (holds is null) throw new ArgumentNullException(nameof(holds));
        foreach (string item in consumeItems)
        {
            // Items are tried in the animal's own order, and the first match wins. The disallow
            // check runs before holds, so holds is never asked about a disallowed item. A null
            // disallowed list disallows nothing.
            if (!string.IsNullOrEmpty(item) && !IsListed(disallowed, item) && holds(item))
                return item;
        }

        return null;
    }

    /// <summary>
    /// A collection that is also ICollection&lt;string&gt; answers through its own Contains, so its
    /// comparer decides case. The set from NameList.Parse ignores case. Any other collection is
    /// scanned ignoring case.
    /// </summary>
    public static bool IsListed(IReadOnlyCollection<string>? names, string? name) =>
        names is not null && !string.IsNullOrEmpty(name) && names.Count != 0 &&
        ((names is ICollection<string> set) ? set.Contains(name!)
         : names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
}

/// <summary>A container's answers to the fact sheet the caller gathered.</summary>
public readonly struct ContainerFacts
{
    public ContainerFacts(bool isTrough, bool isPrivate, bool playerBuilt,
        bool? burrowFeedSource, bool shepherdMarked, bool shepherdDenied)
    {
        IsTrough = isTrough;
        IsPrivate = isPrivate;
        PlayerBuilt = playerBuilt;
        BurrowFeedSource = burrowFeedSource;
        ShepherdMarked = shepherdMarked;
        ShepherdDenied = shepherdDenied;
    }

    public bool IsTrough { get; }
    public bool IsPrivate { get; }
    public bool PlayerBuilt { get; }
    /// <summary>Null when Burrowing is absent or the answer has not come back yet.</summary>
    public bool? BurrowFeedSource { get; }
    public bool ShepherdMarked { get; }
    public bool ShepherdDenied { get; }
}

/// <summary>What may be a feed source.</summary>
public static class ContainerEligibility
{
    /// <summary>The persisted key that marks a container as a feed source.</summary>
    public const string MarkKey = "shepherd.feed";

    public const string DenyKey = "shepherd.feed_deny";

    /// <summary>Troughs, private and non-player-built containers are never a source; everything else follows the mode.</summary>
    public static bool IsFeedSource(ContainerFacts facts, ContainerSelectionMode selection)
    {
        // These exclusions come before the mode, so neither a mark nor Burrowing's answer can make
        // such a container a source.
        if (facts.IsTrough || facts.IsPrivate || !facts.PlayerBuilt) return false;
        // Once Burrowing has answered, its answer replaces Shepherd's own mark. Only while it is
        // null does the mark decide.
        if (selection == ContainerSelectionMode.MarkedOnly)
            return facts.BurrowFeedSource ?? facts.ShepherdMarked;
        // In any other mode every remaining container counts unless it carries the deny key.
        return !facts.ShepherdDenied;
    }
}

/// <summary>One stretch a feed source's silhouette occupies, as gap offsets.</summary>
public readonly struct FeedSolidSpan
{
    public FeedSolidSpan(double start, double end) { Start = start; End = end; }
    public double Start { get; }
    public double End { get; }
}

/// <summary>What eating from a feed source checks.</summary>
public static class FeedMath
{
    /// <summary>How far up an animal may step to eat — one metre.</summary>
    public const double EatRiseMetres = 1d;
    /// <summary>How many bearings the approach ring steps through.</summary>
    public const int RingBearings = 8;
    /// <summary>How often a walking animal re-reads the spot it named.</summary>
    public const double SpotRecheckSeconds = 2d;
    /// <summary>How far the hand-rolled step may cover — beyond it: pathfinding.</summary>
    public const double DirectWalkMetres = 6d;
    /// <summary>How high the hand-rolled step may climb — beyond it: pathfinding.</summary>
    public const double DirectWalkRise = 1d;

    /// <summary>
    /// How thick the solid a line crosses along it is: spans that overlap or
    /// touch count once, and an empty span counts as nothing. A non-finite,
    /// negative or inverted span gives infinity.
    /// </summary>
    public static double SolidThickness(IEnumerable<FeedSolidSpan> solids)
    {
        List<FeedSolidSpan> spans = new();
        foreach (FeedSolidSpan solid in solids)
        {
            // One unusable span makes the whole line count as impassable. WallWithinReach then
            // rejects it, because infinity exceeds any clamped reach.
            if (double.IsNaN(solid.Start) || double.IsNaN(solid.End) ||
                double.IsInfinity(solid.Start) || double.IsInfinity(solid.End) ||
                solid.Start < 0d || solid.End < solid.Start) return double.PositiveInfinity;
            // Zero-length spans are dropped here, so they never affect the merge below.
            if (solid.End > solid.Start) spans.Add(solid);
        }

        // Sorting by start lets a single pass merge overlaps. For example, [0,1], [0.5,2] and
        // [3,4] give 1 + 1 + 1 = 3, and touching spans [0,1] and [1,2] give 2.
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        double thickness = 0d, reached = 0d;
        foreach (FeedSolidSpan solid in spans)
        {
            // A span lying wholly inside what is already counted adds nothing. A partly covered
            // one adds only its part beyond reached.
            if (solid.End <= reached) continue;
            thickness += solid.End - Math.Max(reached, solid.Start);
            reached = solid.End;
        }

        return thickness;
    }

    /// <summary>
    /// Whether solid of this thickness is still within reach: no solid always
    /// is; otherwise the configured reach, clamped to 0–2 metres, must cover it.
    /// </summary>
    public static bool WallWithinReach(double thickness, double configuredMetres) =>
        thickness == 0d || (thickness > 0d &&
            (double.IsNaN(configuredMetres)
                ? 0d
                : Math.Max(0d, Math.Min(2d, configuredMetres))) is var reach &&
            reach > 0d && thickness <= reach + 0.0001d);

    /// <summary>The centre-to-centre distance at which the animal touches the source.</summary>
    public static double StandOff(double sourceRadius, double animalRadius) =>
        sourceRadius + animalRadius;

    /// <summary>Whether the animal is close enough to eat at the source's height.</summary>
    public static bool InReach(double distance, double sourceRadius, double animalRadius,
        double proximity) => InReach(distance, sourceRadius, animalRadius, proximity, 0d);

    /// <summary>
    /// Whether the animal is close enough to eat: within the outside-edge
    /// distance and within a metre of the source's height.
    /// </summary>
    public static bool InReach(double distance, double sourceRadius, double animalRadius,
        double proximity, double rise) =>
        Math.Abs(rise) <= EatRiseMetres && distance <= StandOff(sourceRadius, animalRadius) + proximity;

    /// <summary>
    /// Whether the animal may eat: a source that does not demand the animal
    /// walk up to it is usable within range; one that does works only once
    /// the animal is within outside-edge distance plus Proximity.
    /// </summary>
    public static bool MayEatFrom(double distance, double sourceRadius, double animalRadius,
        double proximity, bool requireMove, double range) =>
        MayEatFrom(distance, sourceRadius, animalRadius, proximity, requireMove, range, 0d);

    public static bool MayEatFrom(double distance, double sourceRadius, double animalRadius,
        double proximity, bool requireMove, double range, double rise)
    {
        // Without a walk-up demand only the plain range counts, and the radii, proximity and rise
        // are ignored.
        if (!requireMove) return distance <= range;
        return InReach(distance, sourceRadius, animalRadius, proximity, rise);
    }

    /// <summary>Whether an animal has walked fruitlessly too long to give up on.</summary>
    public static bool GaveUp(double since, double now, double giveUpSeconds) =>
        now - since > giveUpSeconds;

    /// <summary>
    /// Whether the animal may keep closing a straight line to its chosen
    /// spot instead of pathfinding: close, and near ground level.
    /// </summary>
    public static bool MayWalkDirect(double toSpot, double rise) =>
        toSpot >= 0d && toSpot <= DirectWalkMetres && Math.Abs(rise) <= DirectWalkRise;

    /// <summary>
    /// The walk ring's bearing indices, starting with the first and
    /// alternating side to side.
    /// </summary>
    public static IEnumerable<int> RingOrder(int bearings)
    {
        // For 8 bearings the order is 0, 1, 7, 2, 6, 3, 5, 4, and for 5 it is 0, 1, 4, 2, 3. Each
        // index appears once.
        if (bearings <= 0) yield break;
        yield return 0;
        for (int step = 1; step <= bearings / 2; step++)
        {
            yield return step;
            // With an even count the bearing directly opposite 0 is met from both sides, so it is
            // yielded only once.
            if (bearings - step != step) yield return bearings - step;
        }
    }
}

/// <summary>A feed source the feeding tick could walk to.</summary>
public sealed class FeedCandidate
{
    public FeedCandidate(string id, FeederKind kind, double distanceSquared, string food)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Kind = kind;
        DistanceSquared = distanceSquared;
        Food = food ?? throw new ArgumentNullException(nameof(food));
    }

    public string Id { get; }
    public FeederKind Kind { get; }
    public double DistanceSquared { get; }
    public string Food { get; }
}

/// <summary>
/// How the feeding tick chooses what it walks to: troughs before other
/// sources, nearer ones before farther ones — and only the first few
/// candidates get a path check each sweep.
/// </summary>
public static class FeedSearch
{
    /// <summary>How many candidates get a path check per sweep.</summary>
    public const int PathTries = 3;

    public static FeedCandidate? Choose(IEnumerable<FeedCandidate> candidates,
        Func<FeedCandidate, bool> havePath)
    {
        if (candidates is null) throw new ArgumentNullException(nameof(candidates));
        if (havePath is null) throw new ArgumentNullException(nameof(havePath));
        int tried = 0;
        // Troughs sort before every other kind. Within a kind, distance squared keeps the
        // same order as distance.
        foreach (FeedCandidate candidate in candidates
                     .OrderBy(c => c.Kind == FeederKind.Trough ? 0 : 1)
                     .ThenBy(c => c.DistanceSquared))
        {
            if (havePath(candidate)) return candidate;
            // Each candidate whose path check fails counts as a try. After PathTries failures the
            // sweep ends with null even if candidates remain, which caps path checks at three per
            // sweep.
            if (++tried >= PathTries) return null;
        }

        return null;
    }
}

/// <summary>
/// How often a still-growing animal may be fed, measured against the adult
/// feeding interval.
/// </summary>
public static class YoungMealPacing
{
    /// <summary>The interval used when no usable adult interval is given: ten minutes.</summary>
    public const double FallbackSeconds = 600d;

    /// <summary>
    /// The adult interval in use, or the fallback when it is not a positive
    /// finite number.
    /// </summary>
    public static double Interval(double adultSeconds) =>
        adultSeconds > 0d && !double.IsInfinity(adultSeconds) && !double.IsNaN(adultSeconds)
            ? adultSeconds
            : FallbackSeconds;

    /// <summary>
    /// Whether the animal may be fed again, in DateTime ticks. Never having
    /// fed counts as due, so the first meal comes promptly; a last meal
    /// later than now does not.
    /// </summary>
    public static bool Due(long nowTicks, long lastMealTicks, double adultSeconds)
    {
        // Without a clock there is no telling how long the animal waited.
        if (nowTicks <= 0L) return false;
        // A zero or negative last meal means the animal has never been fed.
        if (lastMealTicks <= 0L) return true;
        // A last meal later than now, for example after the clock moved back, holds feeding off
        // until now passes it.
        if (lastMealTicks > nowTicks) return false;
        // Ticks are converted to seconds before comparing. With an adult interval of 300, a gap of
        // 3,000,000,000 ticks (300 s) is due. An interval of 0 or NaN falls back to 600 s.
        return (nowTicks - lastMealTicks) / (double)TimeSpan.TicksPerSecond >= Interval(adultSeconds);
    }
}
