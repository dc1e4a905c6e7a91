using System;

namespace ZalraRia.Shepherd.Breeding;

/// <summary>A real engine birth's read model — no RNG yet.</summary>
public sealed class BirthInput
{
    public BirthInput(
        string token, LineageRecord? mother, string? motherName, int motherLevel,
        SireRecord? sire, int minOffspringLevel, double keeperLevel, int day,
        string? breeder, bool recordLineage, string? traits)
    {
        // Null strings become empty, so the lineage and egg builders never receive null.
        Token = token ?? "";
        Mother = mother;
        MotherName = motherName ?? "";
        MotherLevel = motherLevel;
        Sire = sire;
        MinOffspringLevel = minOffspringLevel;
        KeeperLevel = keeperLevel;
        Day = day;
        Breeder = breeder ?? "";
        RecordLineage = recordLineage;
        Traits = traits ?? "";
    }

    public string Token { get; }
    public LineageRecord? Mother { get; }
    public string MotherName { get; }
    public int MotherLevel { get; }
    public SireRecord? Sire { get; }
    public int MinOffspringLevel { get; }
    public double KeeperLevel { get; }
    public int Day { get; }
    public string Breeder { get; }
    /// <summary>Without it the offspring still inherits but no lineage is recorded.</summary>
    public bool RecordLineage { get; }
    public string Traits { get; }
}

/// <summary>Everything one birth engraves — inheritance and the record built to match it.</summary>
public sealed class BirthPlan
{
    public BirthPlan(InheritanceResult inheritance, LineageRecord? lineage, EggRecord egg)
    {
        Inheritance = inheritance;
        Lineage = lineage;
        Egg = egg;
    }

    public InheritanceResult Inheritance { get; }

    /// <summary>The offspring's level from inheritance.</summary>
    public int Level => Inheritance.Level;
    public LineageRecord? Lineage { get; }
    public EggRecord Egg { get; }
    /// <summary>The egg's quality, taken from the inherited level.</summary>
    public int EggQuality => Inheritance.Level;
}

public static class BirthPlanner
{
    public static BirthPlan Plan(
        BirthInput input, InheritanceSettings settings, IBreedingRandom random)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        // A missing sire enters inheritance as level 0.
        InheritanceResult inheritance = StarInheritance.Compute(
            new InheritanceInput(input.MotherLevel, input.Sire?.Level ?? 0,
                input.MinOffspringLevel, input.KeeperLevel), settings, random);
        // With RecordLineage off no lineage is built, but inheritance above still runs.
        LineageRecord? lineage = input.RecordLineage
            ? Lineage.Newborn(input.Token, input.Mother, input.MotherName, input.Sire,
                input.Day, input.Breeder)
            : null;
        // Without lineage the egg carries only the traits, with empty identity fields and zero
        // numbers.
        EggRecord egg = lineage != null
            ? EggRecord.FromNewborn(lineage, input.Traits)
            : new EggRecord("", "", "", "", 0, 0, "", input.Traits);
        return new BirthPlan(inheritance, lineage, egg);
    }
}

/// <summary>What one typed subcommand means — parsing only.</summary>
public readonly struct BreedingCommandLine
{
    public BreedingVerb Verb { get; }
    public int Level { get; }
    private BreedingCommandLine(BreedingVerb verb, int level = 0) { Verb = verb; Level = level; }

    public static BreedingCommandLine Parse(System.Collections.Generic.IReadOnlyList<string> args,
        int maxLevel)
    {
        // The breed verb must be the sole argument; case is ignored.
        if (args.Count == 1 && args[0].Equals("breed", StringComparison.OrdinalIgnoreCase))
            return new BreedingCommandLine(BreedingVerb.Breed);
        // "stars N" asks for N stars, kept as level N + 1; N must be below
        // the maximum level, otherwise help is shown.
        if (args.Count == 2 && args[0].Equals("stars", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(args[1],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int stars) &&
            stars < maxLevel)
            return new BreedingCommandLine(BreedingVerb.Stars, stars + 1);
        // Help covers every other case: a wrong argument count, an unknown verb, or a star count
        // with a sign, spaces or non-digits (NumberStyles.None). It also covers one that overflows
        // int or is not below maxLevel. With maxLevel 5, "stars 4" gives level 5 and "stars 5"
        // gives help.
        return new BreedingCommandLine(BreedingVerb.Help);
    }
}

/// <summary>
/// The engine breeding fields the pacing call rewrites: pregnancy duration,
/// pregnancy chance and the creature cap.
/// </summary>
public readonly struct PaceFields : IEquatable<PaceFields>
{
    public PaceFields(double pregnancyDuration, double pregnancyChance, int maxCreatures)
    {
        PregnancyDuration = pregnancyDuration;
        PregnancyChance = pregnancyChance;
        MaxCreatures = maxCreatures;
    }

    public double PregnancyDuration { get; }
    public double PregnancyChance { get; }
    public int MaxCreatures { get; }

    public bool Equals(PaceFields other) =>
        PregnancyDuration.Equals(other.PregnancyDuration) &&
        PregnancyChance.Equals(other.PregnancyChance) &&
        MaxCreatures == other.MaxCreatures;
    public override bool Equals(object? obj) => obj is PaceFields other && Equals(other);
    /// <summary>
    /// Double.Equals treats NaN as equal to NaN, and the hash is built from the same three fields,
    /// so equal values hash alike.
    /// </summary>
    public override int GetHashCode() => (PregnancyDuration.GetHashCode() * 397 ^ PregnancyChance.GetHashCode()) * 397 ^ MaxCreatures;
    public override string ToString() => $"{PregnancyDuration}/{PregnancyChance}/{MaxCreatures}";
}

/// <summary>
/// The pacing result: Paced false means the original values stand.
/// </summary>
public sealed class PacedCall
{
    public PacedCall(bool paced, PaceFields fields, PaceFields original)
    {
        Paced = paced;
        Fields = fields;
        Original = original;
    }

    public bool Paced { get; }
    public PaceFields Fields { get; }
    public PaceFields Original { get; }
}

/// <summary>
/// How Shepherd paces the engine's own breeding and growth: every factor
/// here is a multiplier on a rate or an interval.
/// </summary>
public static class BreedingPace
{
    /// <summary>
    /// The factor the keeper's husbandry share and, for a content animal,
    /// the content bonus combine into.
    /// </summary>
    public static double SpeedFactor(double breedingSpeedAt100, double keeperLevel,
        bool content, double contentBonusPercent)
    {
        double factor = 1d + HusbandryShare.Share(breedingSpeedAt100, keeperLevel);
        // A negative bonus is ignored. A bonus of 25 adds 0.25 to the factor.
        if (content) factor += Math.Max(0d, contentBonusPercent) / 100d;
        return factor;
    }

    /// <summary>
    /// The pregnancy values with their numbers rewritten, or untouched: no
    /// growth room and no speedup leaves the original values.
    /// </summary>
    public static PacedCall Apply(PaceFields original, double factor, int room)
    {
        // A factor of one or below, including NaN, with no room leaves the call unpaced and both
        // field sets identical.
        if (!(factor > 1d || room > 0))
            return new PacedCall(false, original, original);
        // A divisor of at least one means a factor below one never lengthens anything. With factor
        // 2, a duration of 60 becomes 30, and the chance is divided the same way.
        double divisor = Math.Max(1d, factor);
        // Clamp at int.MaxValue rather than overflow when room is added.
        int growth = room > 0 && original.MaxCreatures > int.MaxValue - room
            ? int.MaxValue
            : original.MaxCreatures + Math.Max(0, room);
        return new PacedCall(true,
            new PaceFields(original.PregnancyDuration / divisor,
                original.PregnancyChance / divisor, growth),
            original);
    }

    /// <summary>The growth factor from the keeper's husbandry share.</summary>
    public static double GrowthFactor(double growthSpeedAt100, double keeperLevel) =>
        1d + HusbandryShare.Share(growthSpeedAt100, keeperLevel);

    /// <summary>A duration shortened by the factor; unchanged when the factor is not above one.</summary>
    public static double ScaledTime(double time, double factor) =>
        factor > 1d ? time / factor : time;

    /// <summary>
    /// The twin's start offset: minus the pregnancy time left after the twin
    /// delay, and zero when the delay covers the whole pregnancy.
    /// </summary>
    public static double TwinStartOffset(double pregnancyDuration, double twinDelay) =>
        -Math.Max(0d, pregnancyDuration - twinDelay);
}

/// <summary>
/// A seeded random source for breeding.
/// </summary>
public sealed class SeededRandom : IBreedingRandom
{
    private readonly System.Random random;

    /// <summary>
    /// The same seed yields the same sequence of draws on the same runtime.
    /// </summary>
    public SeededRandom(int seed) { random = new System.Random(seed); }
    public double Value() => random.NextDouble();
    public int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
}

/// <summary>The creature-data keys Breeding & Herd writes.</summary>
public static class BreedingKeys
{
    public const string Instance = "shepherd.instance";
    public const string Mother = "shepherd.mother";
    public const string Sire = "shepherd.sire";
    public const string MotherName = "shepherd.mother_name";
    public const string SireName = "shepherd.sire_name";
    public const string Generation = "shepherd.gen";
    public const string Born = "shepherd.born";
    public const string Breeder = "shepherd.breeder";
    public const string PendingSire = "shepherd.pending_sire";
    public const string PendingSireName = "shepherd.pending_sire_name";
    public const string PendingSireLevel = "shepherd.pending_sire_level";
    public const string PendingSireGeneration = "shepherd.pending_sire_gen";
    public const string PendingSireTraits = "shepherd.pending_sire_traits";
    public const string TwinDue = "shepherd.twin_due";
    public const string IsTwin = "shepherd.is_twin";
    public const string ContentUntil = "shepherd.content_until";
    public const string ProduceNext = "shepherd.produce_next";
    public const string Traits = "shepherd.traits";
    public const string Births = "shepherd.births";
    public const string Egg = "shepherd.egg";

    public static System.Collections.Generic.IReadOnlyList<string> All => Keys;

    /// <summary>
    /// A key must be added here as well as above, or All will not list it.
    /// </summary>
    private static readonly string[] Keys =
    {
        Instance, Mother, Sire, MotherName, SireName, Generation, Born, Breeder,
        PendingSire, PendingSireName, PendingSireLevel, PendingSireGeneration,
        PendingSireTraits, TwinDue, IsTwin, ContentUntil, ProduceNext, Traits,
        Births, Egg
    };
}
