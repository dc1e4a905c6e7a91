using System;
using System.Collections.Generic;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Integration;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// The whole of this, in one place so the module and everything it owns can be switched off
/// together and switched back on in any order. A problem inside a patch is reported and stepped
/// over.
public static class NativeFeeding
{
    public const string PiecesHarmonyId = "com.cyribex.shepherd.troughs";
    public const string FeedingHarmonyId = "com.cyribex.shepherd.feeding";

    private static Harmony? pieces;
    private static Harmony? feeding;

    /// Whether the feeding harmony is actually patched right now.
    private static bool installed;
    private static CyribexLog? log;
    private static float nextRecipeCheck;

    public static bool ProductActive =>
        feeding is not null && Plugin.Ready &&
        CyribexAuthority.ProductActive("com.cyribex.shepherd", out _) &&
        ShepherdSettings.Enabled.Value;

    public static bool FeedingActive =>
        installed && ProductActive && ShepherdSettings.FeedingEnabled.Value &&
        !ShepherdSources.FeedingOwnedElsewhere;

    // Parsed once per change of text, not once per food item ever considered for a box.
    private static string disallowFeedText = "\0";
    private static string disallowAnimalsText = "\0";
    private static IReadOnlyCollection<string> disallowFeed = Array.Empty<string>();
    private static IReadOnlyCollection<string> disallowAnimals = Array.Empty<string>();

    public static IReadOnlyCollection<string> DisallowedFeed
    {
        get
        {
            var text = ShepherdSettings.DisallowFeed.Value ?? "";
            if (text != disallowFeedText)
            {
                disallowFeed = NameList.Parse(text);
                disallowFeedText = text;
            }
            return disallowFeed;
        }
    }

    public static bool FoodDisallowed(string itemPrefab) =>
        FeedingRules.IsListed(DisallowedFeed, itemPrefab);

    public static bool AnimalDisallowed(string creaturePrefab)
    {
        var text = ShepherdSettings.DisallowAnimals.Value ?? "";
        if (text != disallowAnimalsText)
        {
            disallowAnimals = NameList.Parse(text);
            disallowAnimalsText = text;
        }
        return FeedingRules.IsListed(disallowAnimals, creaturePrefab);
    }

    public static void Initialize(CyribexLog logger)
    {
        // Re-initializing first tears down any previous instances. This keeps two Harmony ids from
        // patching twice.
        Shutdown();
        log = logger;
        pieces = new Harmony(PiecesHarmonyId);
        feeding = new Harmony(FeedingHarmonyId);

        Patch(pieces, typeof(TroughPieces));
        // Trough pieces stay patched even while feeding is off. Only Shutdown removes them.
        TroughPieces.Install();
    }

    /// Called from Update. Recipes are applied again every two seconds; the feeding patches
    /// follow whether the product is active.
    public static void Tick()
    {
        if (feeding is null) return;

        // This uses real time, so the recipe check keeps running while the game is paused or
        // time-scaled.
        if (Time.realtimeSinceStartup >= nextRecipeCheck)
        {
            nextRecipeCheck = Time.realtimeSinceStartup + 2f;
            TroughPieces.ApplyRecipes();
        }

        var active = ProductActive;
        // Patching happens only on a change of state, so Tick costs nothing steady once the state
        // is settled.
        if (active != installed)
        {
            if (!active)
            {
                feeding.UnpatchSelf();
                installed = false;
                TakeTransport.Release();
                TroughFoodVisuals.Clear();
                return;
            }

            // If any patch fails, everything feeding has patched so far is taken off again.
            try
            {
                Patch(feeding, typeof(FeedSources));
                Patch(feeding, typeof(TroughEating));
                Patch(feeding, typeof(FeedProtection));
                Patch(feeding, typeof(TroughFoodVisuals));
                // The flag is set before the TrackLoaded calls, because those rely on
                // FeedingActive, which requires installed.
                installed = true;
                FeedSources.TrackLoaded();
                TroughFoodVisuals.TrackLoaded();
                TroughEating.TrackLoaded();
            }
            catch
            {
                feeding.UnpatchSelf();
                installed = false;
                TakeTransport.Release();
                TroughFoodVisuals.Clear();
                // This rethrows after the cleanup, so the failure reaches the caller. The next
                // Tick sees installed false and tries again.
                throw;
            }
        }

        if (installed) TakeTransport.Expire();
    }

    /// The whole of a type including everything nested inside it, and nothing outside it,
    /// so feeding can be patched or not patched as a unit.
    private static void Patch(Harmony harmony, Type root)
    {
        foreach (var type in PatchTypes(root))
        {
            // Each class is processed separately. Types without a HarmonyPatch attribute are
            // skipped, but their nested types are still searched.
            harmony.CreateClassProcessor(type).Patch();
        }
    }

    private static IEnumerable<Type> PatchTypes(Type root)
    {
        if (root.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0) yield return root;
        foreach (var nested in root.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            foreach (var inner in PatchTypes(nested)) yield return inner;
        }
    }

    public static void Shutdown()
    {
        // The feeding patches are removed before the trough pieces, since feeding is patched after
        // pieces. Nulling the fields makes Tick a no-op until Initialize runs.
        feeding?.UnpatchSelf();
        pieces?.UnpatchSelf();
        pieces = null;
        feeding = null;
        installed = false;
        TakeTransport.Release();
        TroughFoodVisuals.Clear();
        log = null;
    }

    public static void Warn(string message) => log?.Warning(message);

    public static void Verbose(string message) => log?.Verbose(message);

    /// One patch's own work, contained - the overload with no return value.
    public static void Run(string context, Action action)
    {
        try { action(); } catch (Exception error) { Report(error, context); }
    }

    /// One argument, for the hooks that only need this thing done to one call.
    public static void Run<T>(string context, Action<T> action, T argument)
    {
        try { action(argument); } catch (Exception error) { Report(error, context); }
    }

    /// With a result, returning the fallback when the work fails.
    public static TResult Run<T, TResult>(string context, Func<T, TResult> action, T argument, TResult fallback)
    {
        try { return action(argument); } catch (Exception error) { Report(error, context); return fallback; }
    }

    /// <summary>
    /// Only the exception's type and message are logged, not the stack.
    /// </summary>
    public static void Report(Exception error, string context) =>
        log?.Error($"{context}: {error.GetType().Name}: {error.Message}");
}
