/*
 * Declares the Husbandry skill's settings as static fields in topic groups and binds every one of
 * them against a single NativeConfiguration. HusbandrySettings.Initialize binds its four general
 * entries first and then calls each group's Bind in a fixed order. Those Bind methods are
 * internal, so code outside this assembly can only bind through Initialize. Until Initialize has
 * run, every field here keeps its default and holds no setting. Each entry pairs a section and key
 * with a default, a description and, for most numbers, an allowed range. The group classes do not
 * line up one to one with sections, and one class can fill several sections.
 */
using BepInEx.Configuration;
using ZalraRia.Shepherd.Husbandry;
using ZalraRia.Shepherd.Troughs;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// The Husbandry settings. Section and key names are the targets of the import map, so renaming
/// one breaks imports and loses saved values. Initialize binds every Husbandry settings class.
/// </summary>
public static class HusbandrySettings
{
    public static HusbandrySetting<bool> Enabled;
    public static HusbandrySetting<float> KeeperRange;
    public static HusbandrySetting<float> LoreLevel;
    public static HusbandrySetting<bool> ShowCallouts;

    /// <summary>
    /// Must run before any Husbandry setting is read. Each call below assigns only its own group's
    /// static fields, so a group whose call has not yet run still holds nothing.
    /// </summary>
    public static void Initialize(NativeConfiguration config)
    {
        Enabled = config.Bind("1 - General", "Husbandry Enabled", true, "Enables the Husbandry skill and everything it scales: taming, petting, lore, yield, companions and breeding pace.");
        // The default comes from HusbandryIdentity and is cast so that the default, the field and
        // the range all use float. If that constant is changed, keep it within the 5 to 100 range
        // bound here.
        KeeperRange = config.Bind("4 - Husbandry", "Keeper Range", (float)HusbandryIdentity.DefaultKeeperRange, "Meters within which the best nearby keeper's Husbandry level counts for an animal.", true, new AcceptableValueRange<float>(5f, 100f));
        // Milestones above 100 are never reached, so 101 turns the unlock off.
        LoreLevel = config.Bind("4 - Husbandry", "Animal Lore Level", 10f, "Husbandry level at which animal lore shows in hover text. 101 turns it off.", true, Settings.UpTo(101f));
        // This entry passes false in the place where every other entry that takes that argument
        // passes true. Changing it here changes how this one entry is bound, not the others.
        ShowCallouts = config.Bind("4 - Husbandry", "Show Callouts", true, "Show floating text for strong offspring and twins.", false);
        HusbandryTamingSettings.Bind(config);
        HusbandryBreedingSettings.Bind(config);
        HusbandryYieldSettings.Bind(config);
        HusbandryCompanionSettings.Bind(config);
        HusbandryExperienceSettings.Bind(config);
    }
}

public static class HusbandryTamingSettings
{
    public static HusbandrySetting<float> TamingSpeed;
    public static HusbandrySetting<float> FedDuration;
    public static HusbandrySetting<string> TamingLevels;
    public static HusbandrySetting<float> CalmLevel;
    public static HusbandrySetting<float> CalmBreakTime;

    internal static void Bind(NativeConfiguration config)
    {
        // As with every At 100 entry, the number is the full effect at Husbandry 100, and the
        // description says a lower keeper level scales it.
        TamingSpeed = config.Bind("5 - Taming", "Taming Speed At 100", 100f, "Percent faster taming at Husbandry 100, scaled by the best nearby keeper's level.", true, Settings.UpTo(300f));
        FedDuration = config.Bind("5 - Taming", "Fed Duration At 100", 50f, "Percent longer an animal being tamed stays fed at Husbandry 100.", true, Settings.UpTo(300f));
        // No acceptable-value rule is attached, so the creature:level text is bound as any string.
        // Its format is left to the code that reads the setting.
        TamingLevels = config.Bind("5 - Taming", "Taming Levels", "", "Comma-separated creature:level list, e.g. Wolf:25. Taming does not progress below the level, and each 25 levels raise the creature's experience tier by one.");
        // This uses the same 101 ceiling as Animal Lore Level and Build Level, so 101 is the off
        // value for all three.
        CalmLevel = config.Bind("5 - Taming", "Calm Level", 50f, "Husbandry level at which animals being tamed stop treating you as an enemy. 101 turns it off.", true, Settings.UpTo(101f));
        CalmBreakTime = config.Bind("5 - Taming", "Calm Break Time", 60f, "Seconds an animal being tamed stays wary of a player who hit it.", true, Settings.UpTo(600f));
    }
}

public static class HusbandryBreedingSettings
{
    public static HusbandrySetting<float> BreedingSpeed;
    public static HusbandrySetting<float> GrowthSpeed;
    public static HusbandrySetting<float> BetterOffspring;
    public static HusbandrySetting<int> MaxOffspringLevel;
    public static HusbandrySetting<float> Twins;
    public static HusbandrySetting<float> ContentDuration;
    public static HusbandrySetting<float> ContentBonus;
    public static HusbandrySetting<float> HerdSize;

    internal static void Bind(NativeConfiguration config)
    {
        BreedingSpeed = config.Bind("6 - Breeding", "Breeding Speed At 100", 50f, "Percent faster pregnancies at Husbandry 100.", true, Settings.UpTo(300f));
        GrowthSpeed = config.Bind("6 - Breeding", "Growth Speed At 100", 50f, "Percent faster growing young and hatching eggs at Husbandry 100.", true, Settings.UpTo(300f));
        BetterOffspring = config.Bind("6 - Breeding", "Better Offspring At 100", 25f, "Percent chance of an extra offspring star at Husbandry 100.", true, Settings.UpTo(100f));
        // Inheritance accepts only 1 to 10.
        MaxOffspringLevel = config.Bind("6 - Breeding", "Max Offspring Level", 3, "Highest level an offspring can reach; level 3 is two stars.", true, new AcceptableValueRange<int>(1, 10));
        Twins = config.Bind("6 - Breeding", "Twins At 100", 10f, "Percent chance of twins at Husbandry 100.", true, Settings.UpTo(100f));
        // Content Breeding Bonus applies only while an animal is content. Setting this to 0
        // therefore leaves that bonus with nothing to act on.
        ContentDuration = config.Bind("6 - Breeding", "Content Duration", 600f, "Seconds a petted animal stays content. 0 turns contentment off.", true, Settings.UpTo(3600f));
        ContentBonus = config.Bind("6 - Breeding", "Content Breeding Bonus", 25f, "Percent faster breeding while an animal is content.", true, Settings.UpTo(100f));
        // This binds into 7 - Herd although it sits in the breeding group. Saved values are found
        // by the section and key strings, not by the class that holds the field.
        HerdSize = config.Bind("7 - Herd", "Herd Size At 100", 4f, "Extra animals a herd may hold at Husbandry 100.", true, Settings.UpTo(20f));
    }
}

public static class HusbandryYieldSettings
{
    public static HusbandrySetting<float> ButcherYield;
    public static HusbandrySetting<float> ProduceChance;
    public static HusbandrySetting<float> ProduceInterval;
    public static HusbandrySetting<float> ExtraHoney;
    public static HusbandrySetting<float> HoneyPerDay;
    public static HusbandrySetting<bool> HoneyPerPlayerOnline;

    internal static void Bind(NativeConfiguration config)
    {
        ButcherYield = config.Bind("8 - Yield", "Butcher Yield At 100", 50f, "Percent more drops from a butchered tame at the killer's Husbandry 100.", true, Settings.UpTo(200f));
        // Read together with Produce Interval. At the defaults, a fed tame whose keeper is at
        // level 100 gets one 25 percent roll every 1200 seconds, which is every 20 minutes.
        ProduceChance = config.Bind("8 - Yield", "Produce Chance At 100", 25f, "Percent chance per interval that a fed tame produces an item at the keeper's Husbandry 100.", true, Settings.UpTo(100f));
        // The explicit range gives a floor of 60 seconds as well as a ceiling, so rolls stay at
        // least a minute apart.
        ProduceInterval = config.Bind("8 - Yield", "Produce Interval", 1200f, "Seconds between produce rolls.", true, new AcceptableValueRange<float>(60f, 7200f));
        ExtraHoney = config.Bind("8 - Yield", "Extra Honey At 100", 25f, "Percent chance per harvested honey of one more at the harvester's Husbandry 100.", true, Settings.UpTo(100f));
        HoneyPerDay = config.Bind("8 - Yield", "Honey Per Day", 0f, "Honey a hive makes per game day. 0 keeps the game's own rate.", true, Settings.UpTo(1000f));
        // Bound without a range. When true, its description says it replaces Honey Per Day, so
        // code that reads one of the two needs the other.
        HoneyPerPlayerOnline = config.Bind("8 - Yield", "Honey Per Player Online", false, "A hive makes one honey per day for each player online, ignoring Honey Per Day.");
    }
}

public static class HusbandryCompanionSettings
{
    public static HusbandrySetting<float> FeederRange;
    public static HusbandrySetting<float> FeederLevel;
    public static HusbandrySetting<string> FeederRecipe;
    public static HusbandrySetting<float> PackDamage;
    public static HusbandrySetting<float> PackToughness;

    internal static void Bind(NativeConfiguration config)
    {
        // This group binds into three sections: 2 - Feeding, 3 - Troughs and 9 - Companions.
        FeederRange = config.Bind("2 - Feeding", "Trough Range", 10f, "Trough search range in meters.", true, new AcceptableValueRange<float>(2f, 50f));
        FeederLevel = config.Bind("3 - Troughs", "Build Level", 0f, "Husbandry level needed to build troughs. 0 needs none; above 100 hides them.", true, Settings.UpTo(101f));
        // The default recipe is read from the catalog's feed barrel entry when this Bind runs. The
        // bound default is whatever that entry holds at that moment.
        FeederRecipe = config.Bind("3 - Troughs", "Feed Barrel Recipe", TroughCatalog.Find(TroughPrefabs.FeedBarrel).DefaultRecipe, "Comma-separated item:amount recipe. Unusable recipes fall back to Wood:10.");
        PackDamage = config.Bind("9 - Companions", "Pack Damage At 100", 20f, "Percent more damage dealt by tames following a player with Husbandry 100.", true, Settings.UpTo(100f));
        PackToughness = config.Bind("9 - Companions", "Pack Toughness At 100", 20f, "Percent less damage taken by tames following a player with Husbandry 100, at most 90.", true, Settings.UpTo(100f));
    }
}

/// <summary>Experience per event is per creature tier; the multiplier scales all of it.</summary>
public static class HusbandryExperienceSettings
{
    public static HusbandrySetting<float> Multiplier;
    public static HusbandrySetting<float> Taming;
    public static HusbandrySetting<float> Tamed;
    public static HusbandrySetting<float> Discovery;
    public static HusbandrySetting<float> Feeding;
    public static HusbandrySetting<float> Birth;
    public static HusbandrySetting<float> Petting;
    public static HusbandrySetting<float> Butchering;
    public static HusbandrySetting<float> Honey;

    internal static void Bind(NativeConfiguration config)
    {
        // This applies on top of the per-tier amounts bound below, so 0 here silences all of them
        // without changing each one.
        Multiplier = config.Bind("10 - Experience", "Experience Multiplier", 1f, "Multiplies all Husbandry experience. 0 turns it off.", true, Settings.UpTo(10f));
        Taming = config.Bind("10 - Experience", "Taming Experience", 10f, "Experience over one whole taming, shared out as it progresses near you.", true, Settings.UpTo(100f));
        Tamed = config.Bind("10 - Experience", "Tamed Experience", 10f, "Experience when an animal near you finishes taming.", true, Settings.UpTo(100f));
        // The 1 to 10 range keeps discovery from giving less than Tamed Experience. With the
        // defaults, the first tame of a species gives 10 times 2, which is 20, before tier and
        // multiplier.
        Discovery = config.Bind("10 - Experience", "Discovery Multiplier", 2f, "The first tame of a species you see gives Tamed Experience times this.", true, new AcceptableValueRange<float>(1f, 10f));
        Feeding = config.Bind("10 - Experience", "Feeding Experience", 0.5f, "Experience when an animal near you eats.", true, Settings.UpTo(100f));
        Birth = config.Bind("10 - Experience", "Birth Experience", 3f, "Experience when an animal near you gives birth.", true, Settings.UpTo(100f));
        Petting = config.Bind("10 - Experience", "Petting Experience", 0.5f, "Experience for petting an animal that was not content.", true, Settings.UpTo(100f));
        Butchering = config.Bind("10 - Experience", "Butchering Experience", 1f, "Experience for butchering a tame.", true, Settings.UpTo(100f));
        Honey = config.Bind("10 - Experience", "Honey Experience", 0.5f, "Experience for harvesting a hive.", true, Settings.UpTo(100f));
    }
}
