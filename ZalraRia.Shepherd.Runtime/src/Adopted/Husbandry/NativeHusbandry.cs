/*
 * Runs the native husbandry features. Initialize binds the settings and creates a Harmony instance
 * but applies no patches; Tick, called repeatedly, applies or removes them whenever Active
 * changes. Every half second of real time, Tick checks whether another plugin's husbandry section
 * is enabled and, if it is, steps aside: Active goes false, patches come off and pet RPC
 * registrations are released. When Active turns true, Tick patches every Harmony-attributed type
 * nested under a fixed list of roots and registers the pet RPC on tameables that already exist.
 * The Run overloads wrap patch bodies so that exceptions are logged rather than thrown into game
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;
namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Shared static state for the feature lifecycle. A null harmony means Initialize has not run or
/// Shutdown has run, and Tick then does nothing.
/// </summary>
public static class NativeHusbandry
{
    public const string HarmonyId = "com.cyribex.shepherd.husbandry";
    /// <summary>
    /// Identifies this feature to the step-aside service, both when declaring it and when asking
    /// for a decision.
    /// </summary>
    private const string SourceId = "com.cyribex.shepherd.husbandry";
    private static Harmony harmony;
    private static NativeConfiguration configuration;
    private static CyribexLog log;
    /// <summary>
    /// Whether patches are currently applied. Tick compares it with Active and acts only when the
    /// two differ.
    /// </summary>
    private static bool installed;
    private static bool sourceEnabled;
    /// <summary>
    /// Realtime value after which Tick next checks the other plugin. Zero makes the first Tick
    /// check at once.
    /// </summary>
    private static float nextSourceCheck;
    /// <summary>
    /// Filters step-aside decisions, so a notice is logged only when ShouldShow allows it.
    /// </summary>
    private static readonly StepAsideNotices notices = new StepAsideNotices();
    /// <summary>
    /// One lease per pet RPC handler this code added, so that ReleaseRpcs can remove exactly those
    /// handlers later.
    /// </summary>
    private static readonly List<RpcLease> rpcs = new List<RpcLease>();
    /// <summary>
    /// Every condition must hold. sourceEnabled comes from the last throttled check, so stepping
    /// aside can lag by up to half a second.
    /// </summary>
    public static bool Active => harmony != null && Plugin.Ready && CyribexAuthority.ProductActive("com.cyribex.shepherd", out _) &&
                                 ShepherdSettings.Enabled.Value && HusbandrySettings.Enabled.Value && !sourceEnabled;
    /// <summary>
    /// Empty before Initialize and after Shutdown, never null.
    /// </summary>
    public static IReadOnlyList<ConfigEntryBase> Entries => configuration?.Entries ?? Array.Empty<ConfigEntryBase>();
    public static bool SteppedAside => sourceEnabled;

    /// <summary>
    /// Calls Shutdown first, so calling Initialize again replaces all state without leaving old
    /// patches or handlers behind. Patching waits for the first Tick.
    /// </summary>
    public static void Initialize(ConfigFile file, CyribexLog logger)
    {
        Shutdown();
        log = logger;
        configuration = new NativeConfiguration(file);
        ShepherdSettings.Initialize(configuration);
        ShepherdSettings.NoteIgnoredStars(log);
        HusbandrySettings.Initialize(configuration);
        HoneyProduction.Initialize();
        // Declares this source only if nothing is declared yet under this id, so repeated
        // Initialize calls do not declare it twice.
        if (Cyribex.Crucible.Plugin.Services.StepAside.Declared(SourceId).Count == 0)
            CyribexStepAside.Declare(SourceId, "Shepherd Husbandry", new[] { new SourceMod("com.GrindstoneSkills", "GrindstoneSkills Husbandry") });
        harmony = new Harmony(HarmonyId);
        nextSourceCheck = 0f;
    }

    /// <summary>
    /// Expected every frame. Honey production ticks before the Active check, so it runs whenever
    /// Initialize has run.
    /// </summary>
    public static void Tick()
    {
        if (harmony == null) return;
        HoneyProduction.Tick();
        if (Time.realtimeSinceStartup >= nextSourceCheck)
        {
            // Uses unscaled real time, so the check keeps its half-second pace even when game time
            // is paused or scaled.
            nextSourceCheck = Time.realtimeSinceStartup + .5f;
            sourceEnabled = SourceHusbandryEnabled();
            // Passes the other plugin's id only while its husbandry is enabled, so the service can
            // tell the two states apart.
            var decision = Cyribex.Crucible.Plugin.Services.StepAside.Decide(SourceId, sourceEnabled ? new[] { "com.GrindstoneSkills" } : Array.Empty<string>());
            if (notices.ShouldShow(decision)) log?.Warning(decision.Notice);
        }
        var wanted = Active;
        // Only a change between wanted and installed does any work, so steady frames return here.
        if (wanted == installed) return;
        // Removes the patches first, then the RPC handlers and hover and callout state, so nothing
        // patched runs against cleared state.
        if (!wanted)
        {
            harmony.UnpatchSelf();
            installed = false;
            ReleaseRpcs();
            LoreHover.Clear();
            HerdCallout.Clear();
            return;
        }
        try
        {
            // Only patch classes nested at some depth under one of these roots, or carrying the
            // attribute on the root itself, are applied. A new patch class placed elsewhere is
            // never installed.
            foreach (var root in new[] { typeof(TamingSpeed), typeof(FedLonger), typeof(Calm), typeof(CalmProvocation), typeof(Petting), typeof(PetRpcAwake), typeof(HusbandryCredit), typeof(Butchering), typeof(ButcherYield), typeof(ExtraHoney), typeof(Produce), typeof(YieldCatalog), typeof(PackLeader), typeof(LoreHover), typeof(HerdCallout) })
                foreach (var patch in PatchTypes(root)) harmony.CreateClassProcessor(patch).Patch();
            installed = true;
            // Runs after installed is set, so if it throws, the catch below undoes the patches
            // that were already applied.
            HusbandryCredit.Register();
            YieldCatalog.Discover();
            // Tameables whose Awake ran before patching never reach the Awake postfix, so they are
            // registered here directly.
            foreach (var tameable in Object.FindObjectsByType<Tameable>(FindObjectsSortMode.InstanceID))
                if (tameable.m_nview != null && tameable.m_nview.IsValid())
                {
                    Petting.RegisterOn(tameable.m_nview);
                    HerdCallout.Register(tameable);
                }
        }
        catch { harmony.UnpatchSelf(); installed = false; ReleaseRpcs(); HerdCallout.Clear(); throw; }
    }

    /// <summary>
    /// Returns true when the plugin is loaded and any of the following holds: its instance is
    /// missing, it has no such config entry, or the entry is true. Only an entry that exists and is
    /// false counts as disabled.
    /// </summary>
    private static bool SourceHusbandryEnabled()
    {
        if (!Chainloader.PluginInfos.TryGetValue("com.GrindstoneSkills", out var info)) return false;
        return info.Instance == null || !info.Instance.Config.TryGetEntry("23 - Husbandry", "Husbandry Enabled", out ConfigEntry<bool> enabled) || enabled.Value;
    }

    /// <summary>
    /// Recursive. A type is yielded only if it carries HarmonyPatch itself (inherited attributes
    /// are ignored), and every depth of nested types is searched.
    /// </summary>
    private static IEnumerable<Type> PatchTypes(Type root)
    {
        if (root.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0) yield return root;
        foreach (var nested in root.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            foreach (var type in PatchTypes(nested)) yield return type;
    }

    /// <summary>
    /// Covers tameables created after patching; those that already existed are handled in Tick.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
    private static class PetRpcAwake
    {
        [HarmonyPostfix]
        private static void Postfix(Tameable __instance)
        {
            if (Active && __instance.m_nview != null && __instance.m_nview.IsValid())
                Petting.RegisterOn(__instance.m_nview);
        }
    }
    /// <summary>
    /// Holds the view through a weak reference, so the lease does not keep a destroyed view alive.
    /// The handler object is kept for a reference comparison at release time.
    /// </summary>
    private sealed class RpcLease
    {
        internal readonly WeakReference<ZNetView> View;
        internal readonly int Hash;
        internal readonly object Handler;
        internal RpcLease(ZNetView view, int hash, object handler)
        {
            View = new WeakReference<ZNetView>(view);
            Hash = hash;
            Handler = handler;
        }
    }

    /// <summary>
    /// Adds the pet RPC to a view at most once and records a lease for it. It does nothing while
    /// inactive or for an invalid view.
    /// </summary>
    internal static void RegisterPet(ZNetView view, Action<long> receive)
    {
        if (!Active || view == null || !view.IsValid()) return;
        int hash = "shepherd.pet".GetStableHashCode();
        // Drops leases whose views have been collected, so the list does not grow with destroyed
        // creatures.
        rpcs.RemoveAll(p => !p.View.TryGetTarget(out var owner) || owner == null);
        // Any handler already under this hash, whether added by this code or by something else, is
        // left as it is and gets no second lease.
        if (view.m_functions.ContainsKey(hash)) return;
        view.Register("shepherd.pet", receive);
        rpcs.Add(new RpcLease(view, hash, view.m_functions[hash]));
    }

    /// <summary>
    /// Accepts the sender only if some living player owned by that peer stands within 5 m plus the
    /// creature's radius. For example, a radius of 0.5 gives a reach of 5.5, so reach squared is
    /// 30.25; a player 5.4 m away gives 29.16, which is within reach.
    /// </summary>
    internal static bool ValidPetter(Tameable tameable, long sender)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            var nview = player.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.GetZDO().GetOwner() != sender) continue;
            float reach = 5f + (tameable.m_character != null ? tameable.m_character.GetRadius() : 0f);
            // Compares squared distances, which avoids a square root.
            if ((player.transform.position - tameable.transform.position).sqrMagnitude <= reach * reach) return true;
        }
        return false;
    }

    /// <summary>
    /// The ZDO stores a millisecond timestamp. Herd.Now ticks divided by 10,000 ticks per
    /// millisecond gives the same unit, so the animal counts as content while that stored time is
    /// still in the future. A content duration of zero turns the check off.
    /// </summary>
    public static bool IsContent(ZNetView view) =>
        Active && HusbandryBreedingSettings.ContentDuration.Value > 0f &&
        view != null && view.IsValid() &&
        view.GetZDO().GetLong("shepherd.content_until", 0L) > Herd.Now.Ticks / TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// Removes a handler only if the same object this code registered is still there, so a handler
    /// that something else put under the same hash survives.
    /// </summary>
    private static void ReleaseRpcs()
    {
        foreach (var lease in rpcs)
            if (lease.View.TryGetTarget(out var view) && view != null &&
                view.m_functions.TryGetValue(lease.Hash, out var handler) && ReferenceEquals(handler, lease.Handler))
                view.m_functions.Remove(lease.Hash);
        rpcs.Clear();
    }

    /// <summary>
    /// Initialize calls this before anything exists, so harmony and configuration are null-checked.
    /// It also clears produce tables and disposes the configuration.
    /// </summary>
    public static void Shutdown()
    {
        HoneyProduction.Shutdown();
        harmony?.UnpatchSelf();
        harmony = null;
        // Resetting sourceEnabled means a later Initialize does not start out stepped aside.
        installed = sourceEnabled = false;
        ReleaseRpcs();
        LoreHover.Clear();
        HerdCallout.Clear();
        ProduceTables.Clear();
        configuration?.Dispose();
        configuration = null;
        log = null;
    }

    /// <summary>
    /// Each Run overload logs an exception with its context instead of letting it reach the patched
    /// game method.
    /// </summary>
    public static void Run(string context, Action action)
    {
        try { action(); }
        catch (Exception error) { Report(error, context); }
    }

    public static void Run<T>(string context, Action<T> action, T argument)
    {
        try { action(argument); }
        catch (Exception error) { Report(error, context); }
    }

    /// <summary>
    /// On an exception, returns the fallback the caller supplied, which is usually the unmodified
    /// game value.
    /// </summary>
    public static TResult Run<TResult>(string context, Func<TResult> action, TResult fallback)
    {
        try { return action(); }
        catch (Exception error) { Report(error, context); return fallback; }
    }

    public static TResult Run<T, TResult>(string context, Func<T, TResult> action, T argument, TResult fallback)
    {
        try { return action(argument); }
        catch (Exception error) { Report(error, context); return fallback; }
    }

    public static void Verbose(string message) => log?.Verbose(message);
    /// <summary>
    /// Logs only the exception's type name and message, without a stack trace. Nothing is logged if
    /// no logger is set.
    /// </summary>
    public static void Report(Exception error, string context) => log?.Error($"{context}: {error.GetType().Name}: {error.Message}");
}

/// <summary>
/// All fields stay null until Initialize binds them, so reading one earlier throws.
/// </summary>
public static class ShepherdSettings
{
    public static HusbandrySetting<bool> Enabled;
    public static HusbandrySetting<bool> FeedingEnabled;
    public static HusbandrySetting<bool> BreedingEnabled;
    public static HusbandrySetting<bool> HerdEnabled;
    public static HusbandrySetting<bool> RequireMove;
    public static HusbandrySetting<bool> FeedWild;
    public static HusbandrySetting<bool> ContainerFeeding;
    public static HusbandrySetting<bool> ProtectContainers;
    public static HusbandrySetting<bool> ShowFood;
    public static HusbandrySetting<float> MoveProximity;
    public static HusbandrySetting<float> GiveUp;
    public static HusbandrySetting<float> ContainerRange;
    public static HusbandrySetting<float> ReachThroughWalls;
    public static HusbandrySetting<ContainerSelection> Selection;
    public static HusbandrySetting<string> DisallowFeed;
    public static HusbandrySetting<string> DisallowAnimals;
    public static HusbandrySetting<string> PlankRecipe;
    public static HusbandrySetting<string> StoneRecipe;
    public static HusbandrySetting<LoreDetail> Detail;
    public static HusbandrySetting<ZalraRia.Shepherd.Breeding.InheritanceMode> Inheritance;
    public static HusbandrySetting<bool> TamedStars;
    public static HusbandrySetting<int> MaxAboveBestParent;
    public static HusbandrySetting<int> LandPenCapacity;
    public static HusbandrySetting<string> LandPenRecipe;
    public static HusbandrySetting<float> BirthStarChance;
    public static HusbandrySetting<float> TwinDelay;
    public static HusbandrySetting<float> MutationChance;
    public static HusbandrySetting<bool> RecordLineage;
    public static HusbandrySetting<bool> SeasonalBreeding;
    public static HusbandrySetting<bool> StrictHerd;
    public static HusbandrySetting<bool> PenMode;
    public static HusbandrySetting<bool> PauseMovingShips;
    public static HusbandrySetting<KeyboardShortcut> BookKey;
    public static HusbandrySetting<string> BookPadChord;
    public static HusbandrySetting<float> BookRange;
    public static HusbandrySetting<bool> InstantTame;
    public static HusbandrySetting<bool> InstantGrowth;
    public static HusbandrySetting<bool> NoHunger;
    public static HusbandrySetting<bool> UnlimitedHerd;
    public static HusbandrySetting<bool> BreedingCommands;

    /// <summary>
    /// Sections are numbered and keys are fixed strings. Renaming either makes existing config
    /// files lose the stored value.
    /// </summary>
    public static void Initialize(NativeConfiguration config)
    {
        Enabled = config.Bind("1 - General", "Enabled", true, "Enables Shepherd. Saved Husbandry levels and lineage are kept when off.");
        FeedingEnabled = config.Bind("1 - General", "Feeding Enabled", true, "Enables trough and optional container feeding.");
        BreedingEnabled = config.Bind("1 - General", "Breeding Enabled", true, "Enables inheritance, twins, breeding pace and lineage.");
        HerdEnabled = config.Bind("1 - General", "Herd Enabled", true, "Enables Shepherd herd limits and pen policy.");

        RequireMove = config.Bind("2 - Feeding", "Require Move To Feed", true, "Animals must approach their food source before eating.");
        // Values outside the acceptable range, 1 to 5 m here, are limited by the range passed to
        // Bind.
        MoveProximity = config.Bind("2 - Feeding", "Move Proximity", 2.5f, "Maximum distance in meters from the source when eating.", true, new AcceptableValueRange<float>(1f, 5f));
        ReachThroughWalls = config.Bind("2 - Feeding", "Reach Through Walls", 1f, "Maximum combined solid wall thickness in meters when approaching food. 0 requires a clear feeding reach. Floors and terrain block feeding.", true, new AcceptableValueRange<float>(0f, 2f));
        GiveUp = config.Bind("2 - Feeding", "Give Up Seconds", 20f, "Seconds before abandoning an unreachable food source.", true, new AcceptableValueRange<float>(5f, 120f));
        FeedWild = config.Bind("2 - Feeding", "Feed Wild Animals", false, "Untamed tameable animals may eat from troughs to begin taming.");
        ContainerFeeding = config.Bind("2 - Feeding", "Container Feeding", false, "Allows non-private player containers as food sources. Off by default.");
        ContainerRange = config.Bind("2 - Feeding", "Container Range", 10f, "Container search range in meters.", true, new AcceptableValueRange<float>(2f, 50f));
        Selection = config.Bind("2 - Feeding", "Container Selection", ContainerSelection.AllExceptDenied, "Use eligible containers except denied ones, or only containers marked as a feed source.");
        DisallowFeed = config.Bind("2 - Feeding", "Disallow Feed", "", "Comma-separated item prefab names never fed automatically.");
        DisallowAnimals = config.Bind("2 - Feeding", "Disallow Animals", "", "Comma-separated creature prefab names never fed automatically.");
        ProtectContainers = config.Bind("2 - Feeding", "Protect Feed Containers", true, "Animals cannot damage their eligible troughs and feed containers.");
        ShowFood = config.Bind("2 - Feeding", "Show Food On Troughs", true, "Display stored food on trough straw.", false);
        PlankRecipe = config.Bind("3 - Troughs", "Plank Trough Recipe", "Wood:6, Resin:2", "Comma-separated item:amount recipe. Unusable recipes fall back to Wood:10.");
        StoneRecipe = config.Bind("3 - Troughs", "Stone Trough Recipe", "Stone:12, Wood:2", "Comma-separated item:amount recipe. Unusable recipes fall back to Wood:10.");

        Detail = config.Bind("4 - Husbandry", "Lore Detail", LoreDetail.Full, "Compact gives one lore line; Full gives every available detail.", false);

        Inheritance = config.Bind("6 - Breeding", "Star Inheritance", ZalraRia.Shepherd.Breeding.InheritanceMode.BestParentUniform, "How a newborn's base stars are chosen when Wildblood is installed and its Tamed Stars is on. Vanilla: the mother's stars, as in the game. BestParentUniform: a random number from 0 to the stronger parent's stars. ParentMean: the parents' average, rounded up. Without Wildblood, or when that setting is off, a newborn keeps its mother's level, as the game does.");
        // Bound hidden so that older config files still load. Its value is not read here.
        TamedStars = config.BindHidden("6 - Breeding", "Tamed Stars", true, "Ignored. Wildblood decides creature stars. Without Wildblood, a newborn keeps its mother's level, as the game does. Kept so an older config file still loads.", false);
        MaxAboveBestParent = config.Bind("6 - Breeding", "Max Above Best Parent", 1, "Maximum bonus levels above the stronger parent.", true, new AcceptableValueRange<int>(0, 2));
        BirthStarChance = config.Bind("6 - Breeding", "Birth Star Chance", 0f, "Flat percent chance of an additional birth star, independent of Husbandry. It adds nothing without Wildblood, or when Wildblood's Tamed Stars is off.", true, Settings.UpTo(100f));
        TwinDelay = config.Bind("6 - Breeding", "Twin Delay", 30f, "Seconds between the first birth and a twin.", true, new AcceptableValueRange<float>(5f, 300f));
        MutationChance = config.Bind("6 - Breeding", "Mutation Chance", 100f, "Percent chance to carry a Wildblood mutation. Used only when Wildblood supplies traits.", true, Settings.UpTo(100f));
        RecordLineage = config.Bind("6 - Breeding", "Record Lineage", true, "Record parent identities, generation, birth day and breeder.");
        SeasonalBreeding = config.Bind("6 - Breeding", "Seasonal Breeding", true, "Host or server: while Solstice seasons are on, tame breeding uses that season's published rate. Spring is faster, winter is slower, and a rate of zero starts no new pregnancies. The pace stays between one quarter and three times the usual pace. A pregnancy already underway still finishes. Off, missing Solstice, or seasons turned off keeps today's breeding. Feeding and troughs stay as they are. The next breeding check uses the current rate.");

        StrictHerd = config.Bind("7 - Herd", "Strict Herd Limit", false, "Delay a due birth while the herd is over its current limit.");
        PenMode = config.Bind("7 - Herd", "Pen Mode", false, "Count crowding within an assigned livestock pen. A pen capacity of 0 keeps the game's own crowding limit.");
        PauseMovingShips = config.Bind("7 - Herd", "Pause Breeding On Moving Ships", true, "Pause breeding in a moving Keel ship pen.");
        LandPenCapacity = config.Bind("7 - Herd", "Land Pen Capacity", 12, "With Pen Mode on, the most animals a land pen holds before breeding stops. 0 keeps the game's own crowding limit.", true, new AcceptableValueRange<int>(0, 100));
        LandPenRecipe = config.Bind("7 - Herd", "Land Pen Recipe", "Wood:30, Resin:4", "Comma-separated item:amount recipe for the land pen.");

        BookKey = config.Bind("11 - Interface", "Herd Book Key", new KeyboardShortcut(), "Keyboard chord to open the herd book; unbound by default.", false);
        BookPadChord = config.Bind("11 - Interface", "Herd Book Pad Chord", "", "Gamepad chord to open the herd book; unbound by default.", false);
        BookRange = config.Bind("11 - Interface", "Herd Book Range", 50f, "Herd book search range in meters.", false, new AcceptableValueRange<float>(10f, 100f));

        // Cheat bindings take only a key and a description.
        InstantTame = config.Cheat("Instant Tame", "Complete taming after the first meal.");
        InstantGrowth = config.Cheat("Instant Growth", "Young grow and warm eggs hatch on the next update.");
        NoHunger = config.Cheat("No Hunger", "Tamed animals never become hungry.");
        UnlimitedHerd = config.Cheat("Unlimited Herd", "Crowding never stops breeding.");
        BreedingCommands = config.Cheat("Breeding Commands", "Enable shepherd breed and shepherd stars console commands.");
    }
    /// <summary>
    /// Never reset, not even by Shutdown, so the message is logged once per process.
    /// </summary>
    private static bool notedIgnoredStars;
    public static void NoteIgnoredStars(CyribexLog log)
    {
        // A null logger returns before setting the flag, so a later call with a logger can still
        // log the message.
        if (notedIgnoredStars || log == null) return;
        notedIgnoredStars = true;
        log.Info("Shepherd Tamed Stars is ignored. Wildblood decides creature stars. Without Wildblood, births keep the game's level.");
    }
}

/// <summary>
/// Stops tameables being tamed from treating a skilled player as an enemy.
/// </summary>
public static class Calm
{
    /// <summary>
    /// True only while the creature is being tamed, the skill system is active, the player reaches
    /// the calm level, and the creature is not wary of that player.
    /// </summary>
    public static bool IsCalm(Character creature, Player player)
    {
        var tameable = Herd.TameableOf(creature);
        if (tameable == null || !HusbandrySkill.Active || !Herd.IsBeingTamed(tameable)) return false;
        return HusbandrySkill.Reaches(HusbandrySkill.Of(player), HusbandryTamingSettings.CalmLevel.Value) && !CalmProvocation.IsWary(tameable, player);
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    private static class Enemy
    {
        [HarmonyPostfix]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only a true result with a player target and a non-player attacker can be changed. An
            // exception leaves the game's answer unchanged.
            if (!__result || b is not Player player || a == null || a.IsPlayer()) return;
            try { if (Calm.IsCalm(a, player)) __result = false; }
            catch (Exception error) { NativeHusbandry.Report(error, "calm"); }
        }
    }
}

/// <summary>
/// After a tameable eats, adjusts its last-feeding time by a keeper-based share of its fed
/// duration.
/// </summary>
public static class FedLonger
{
    private static void Extend(Tameable tameable)
    {
        var nview = tameable.m_nview;
        // Only the owner of the ZDO writes to it, so each meal is handled once.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        // For example, a fed duration of 600 s and a share of 0.25 give 150 s. A share of zero
        // writes nothing.
        float seconds = tameable.m_fedDuration * Keeper.Share(HusbandryTamingSettings.FedDuration.Value, tameable.transform.position);
        if (seconds > 0f) nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Herd.TicksIn(seconds));
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    private static class Ate
    {
        [HarmonyPostfix]
        private static void Postfix(Tameable __instance) => NativeHusbandry.Run("fed longer", () => Extend(__instance));
    }
}

/// <summary>
/// Caches the parsed per-prefab level table and rebuilds it only when the setting's text changes.
/// </summary>
public static class TamingLevels
{
    private static Dictionary<string, float> levels = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private static string parsedFrom;

    public static float Required(string prefabName)
    {
        // A null setting is treated as empty, which parses to an empty table.
        var setting = HusbandryTamingSettings.TamingLevels.Value ?? "";
        if (setting != parsedFrom)
        {
            levels = Parse(setting);
            parsedFrom = setting;
        }
        // Prefabs that are not listed, and null names, need level 0.
        return prefabName != null && levels.TryGetValue(prefabName, out float level) ? level : 0f;
    }

    /// <summary>
    /// For example, "Wolf:20, Lox: 35.5, Boar" gives Wolf 20 and Lox 35.5. "Boar" has no colon and
    /// is skipped, and so is any part with more than one colon. Keys ignore case, and a repeated
    /// prefab keeps its last value. Invariant culture means the decimal separator is always a
    /// period.
    /// </summary>
    internal static Dictionary<string, float> Parse(string value)
    {
        var result = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in value.Split(','))
        {
            var split = part.Split(':');
            if (split.Length != 2 || !float.TryParse(split[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float level)) continue;
            string prefab = split[0].Trim();
            if (prefab.Length > 0) result[prefab] = level;
        }
        return result;
    }
}

/// <summary>
/// Scales each taming step by the best nearby keeper level.
/// </summary>
public static class TamingSpeed
{
    private static float Scaled(Tameable tameable, float step) => tameable == null ? step : step * Factor(tameable);

    /// <summary>
    /// Returns 1 when the skill system is off and 0 when the best level is below the prefab's
    /// requirement, which stops taming progress. Otherwise it returns 1 plus a share: a share of
    /// 0.5 gives 1.5, so a 2 s step counts as 3 s.
    /// </summary>
    public static float Factor(Tameable tameable)
    {
        if (!HusbandrySkill.Active) return 1f;
        float best = Keeper.BestLevel(tameable.transform.position, tameable.m_tamingSpeedMultiplierRange);
        if (best < TamingLevels.Required(Herd.PrefabName(tameable))) return 0f;
        return 1f + HusbandrySkill.Share(HusbandryTamingSettings.TamingSpeed.Value, best);
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    private static class Step
    {
        /// <summary>
        /// Passes the instance and time as a tuple through Run. If scaling throws, the original
        /// time is used.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Tameable __instance, ref float time) =>
            time = NativeHusbandry.Run("taming speed", taming => Scaled(taming.Item1, taming.Item2), (__instance, time), time);
    }
}

/// <summary>
/// Prefab starts as an empty string rather than null.
/// </summary>
public sealed class ButcherContext
{
    public Character Creature { get; set; }
    public string Prefab { get; set; } = "";
    public Player Killer { get; set; }
    public float KillerLevel { get; set; }
}
