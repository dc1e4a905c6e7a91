using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Integration;
using ZalraRia.Shepherd.Troughs;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// Containers animals may feed from, and the filter that keeps anything but food out of troughs.
public static class FeedSources
{
    public const string BurrowFeedSource = "cyribex.containers.feed_source";

    /// How far out from a source an animal may stand and still eat from it.
    public const float SourceRadius = 0.6f;

    /// Every usable container, as they load and unload. Feeding looks through this rather than
    /// scanning the world, and gives it back once the source goes away.
    public static IReadOnlyList<Container> All
    {
        get
        {
            // Destroyed Unity objects compare equal to null. Pruning them here keeps callers from
            // ever seeing a dead container.
            Loaded.RemoveAll(static container => container == null);
            return Loaded;
        }
    }

    private static void Track(Container container)
    {
        var view = container.m_nview;
        if (view == null || view.GetZDO() is null) return;

        // Only trough inventories go into the weak table. That table is what the add filter
        // checks, so ordinary boxes are never filtered.
        if (TroughPieces.IsTroughHash(view.GetZDO().GetPrefab()) && container.GetInventory() is not null)
        {
            TroughInventories.AddOrUpdate(container.GetInventory(), container);
        }
        TakeTransport.RegisterSource(container);
        // The lifetime component is added once. A second Awake, or a repeated TrackLoaded, then
        // leaves a single OnDestroy hook.
        if (container.gameObject.GetComponent<FeedSourceLife>() == null)
        {
            container.gameObject.AddComponent<FeedSourceLife>().Source = container;
        }
        if (!Loaded.Contains(container)) Loaded.Add(container);
    }

    public static void Forget(Container container) => Loaded.Remove(container);

    /// Containers that woke before feeding was switched on are picked up here rather than
    /// waited for.
    public static void TrackLoaded()
    {
        // This can run after many containers already woke. Track skips duplicates, so running it
        // twice is harmless.
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            Track(container);
        }
    }

    /// Every container that has woken, usable or not.
    private static readonly List<Container> Loaded = [];

    // Trough inventories and the container each belongs to, held weakly.
    private static readonly ConditionalWeakTable<Inventory, Container> TroughInventories = new();
    private static readonly HashSet<string> EdibleShared = new(StringComparer.Ordinal);
    private static ZNetScene? edibleScene;

    private static readonly Version ContractVersion = new(1, 0);

    public static bool IsUsable(Container container) =>
        container != null && container.m_nview != null && container.m_nview.IsValid() &&
        container.GetInventory() is not null;

    public static bool Holds(Container container, string sharedName) =>
        IsUsable(container) && !string.IsNullOrEmpty(sharedName) &&
        container.GetInventory().HaveItem(sharedName);

    /// A box animals may feed from. Whether it counts is decided from what is known about it
    /// and the configured selection mode; troughs are never ordinary feed containers.
    public static bool IsFeedContainer(Container container)
    {
        // When something else owns containers as feed sources, the ordinary rule yields.
        if (!IsUsable(container) || TroughPieces.IsTrough(container) ||
            ShepherdSources.ContainersOwnedElsewhere)
        {
            return false;
        }

        var zdo = container.m_nview.GetZDO();
        var piece = container.GetComponentInParent<Piece>();

        return ContainerEligibility.IsFeedSource(new ContainerFacts(
            isTrough: false,
            isPrivate: container.m_privacy == Container.PrivacySetting.Private,
            // A player-built piece, and nobody's tomb.
            playerBuilt: piece != null && piece.IsPlacedByPlayer() &&
                         container.GetComponentInParent<TombStone>() == null,
            burrowFeedSource: BurrowSays(container),
            shepherdMarked: zdo.GetBool("shepherd.feed"),
            shepherdDenied: zdo.GetBool("shepherd.feed_deny")),
            Selection());
    }

    private static ContainerSelectionMode Selection() =>
        ShepherdSettings.Selection.Value == ContainerSelection.MarkedOnly
            ? ContainerSelectionMode.MarkedOnly
            : ContainerSelectionMode.AllExceptDenied;

    /// What the capability registered under BurrowFeedSource says about this container, or null
    /// when nothing answers.
    private static bool? BurrowSays(Container container)
    {
        try
        {
            // When no capability is registered, or it returns no delegate, the answer is null
            // rather than false. A missing integration therefore never counts as a refusal.
            return Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<object, bool>>(
                       BurrowFeedSource, ContractVersion, out var query)
                   && query is not null
                ? query(container)
                : null;
        }
        catch (Exception)
        {
            // Unanswered, not "no".
            return null;
        }
    }

    // Food for whatever this scene's animals eat, sorted out once per scene rather than every time
    // an inventory is asked whether this item may be added.
    public static ISet<string> Edible()
    {
        var scene = ZNetScene.instance;
        if (scene == null) return EdibleShared;
        // The set is rebuilt when the scene changes, or when the last build found nothing. An
        // empty set therefore retries on the next call instead of sticking.
        if (ReferenceEquals(edibleScene, scene) && EdibleShared.Count > 0) return EdibleShared;

        EdibleShared.Clear();
        edibleScene = scene;

        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null || prefab.GetComponent<MonsterAI>() is not { m_consumeItems: not null } monster)
                continue;
            foreach (var item in monster.m_consumeItems)
            {
                // Names are the shared display names, compared ordinally. These are the same
                // strings that Refuses passes to the filter.
                if (item != null) EdibleShared.Add(item.m_itemData.m_shared.m_name);
            }
        }
        return EdibleShared;
    }

    // Nothing is refused while an inventory is being read back from its save data: it holds
    // whatever it held when it was saved.
    [ThreadStatic] private static int loading;

    private static bool Refuses(Inventory? inventory, ItemDrop.ItemData? item)
    {
        // The counter is per thread, and Load can nest, so a depth counter is used rather than a
        // flag.
        if (loading > 0 || inventory is null || item is null) return false;
        if (!TroughInventories.TryGetValue(inventory, out _)) return false;

        return !TroughFilter.Accepts(item.m_shared.m_name, Edible());
    }

    private static void Tell()
    {
        // This is skipped on headless or non-UI instances, where there is no local player to show
        // a message to.
        if (Player.m_localPlayer != null && Plugin.AllowsUi)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                ShepherdLocalization.Text("trough_food_only"));
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class Register
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance) =>
            NativeFeeding.Run("feed source", FeedSources.Track, __instance);
    }

    /// Everything tracked belongs to the world being left.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    private static class WorldExit
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // All three are cleared together. Otherwise, entering the next world could pass a
            // stale scene reference check or reuse containers from the previous one.
            FeedSources.Loaded.Clear();
            FeedSources.EdibleShared.Clear();
            FeedSources.edibleScene = null;
        }
    }

    [HarmonyPatch]
    private static class Loading
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), [typeof(ZPackage)]);
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), [typeof(ZPackage), typeof(bool)]);
        }

        [HarmonyPrefix] private static void Prefix() => loading++;
        /// <summary>
        /// This is a finalizer rather than a postfix, so the counter is lowered even when Load
        /// throws. A missed decrement would turn the filter off for good on this thread.
        /// </summary>
        [HarmonyFinalizer] private static void Finalizer() => loading--;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), [typeof(ItemDrop.ItemData), typeof(int)])]
    private static class CanAdd
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // A failing filter check falls back to not refusing. In that case the item goes in,
            // and nothing is lost.
            if (!NativeFeeding.Run("trough filter", call => Refuses(call.Item1, call.Item2),
                    (__instance, item), false))
            {
                return true;
            }
            // This overload stays silent. Only the AddItem paths show the player the reason.
            __result = false;
            return false;
        }
    }

    // AddItem(ItemData) is filtered on its own as well, and tells the player why.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), [typeof(ItemDrop.ItemData)])]
    private static class Add
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!NativeFeeding.Run("trough filter", call => Refuses(call.Item1, call.Item2),
                    (__instance, item), false))
            {
                return true;
            }
            __result = false;
            Tell();
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), [typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)])]
    private static class AddAt
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!NativeFeeding.Run("trough filter", call => Refuses(call.Item1, call.Item2),
                    (__instance, item), false))
            {
                return true;
            }
            __result = false;
            Tell();
            return false;
        }
    }
}

/// Rides on every tracked container and takes it off the list when the container goes away.
public class FeedSourceLife : MonoBehaviour
{
    public Container? Source;

    private void OnDestroy()
    {
        if (Source != null) FeedSources.Forget(Source);
    }
}
