using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Yield;
using Object = UnityEngine.Object;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// A fed tame rolls for produce once per Produce Interval, at the nearby keeper's share of
/// Produce Chance At 100, and drops one item picked from its species' table. The owner keeps
/// the next roll time on the creature, so the clock survives reloads and owner changes.
/// </summary>
public static class Produce
{
    static void Step(Procreation parent)
    {
        var view = parent.m_nview;
        var tameable = parent.m_tameable;
        var character = parent.m_character;
        if (!HusbandrySkill.Active || view == null || !view.IsValid() || !view.IsOwner() || tameable == null
            || !tameable.IsTamed() || character == null || character.IsDead())
            return;
        ProduceTable table = ProduceTables.For(Herd.PrefabName(character));
        if (table == null || table.IsEmpty) return;
        var store = new ZdoKeyStore(view.GetZDO());
        long now = Herd.Now.Ticks / TimeSpan.TicksPerMillisecond;
        long next = (long)Math.Round(BreedingStore.GetProduceNext(store) * 1000d);
        // A hungry tame has no chance, so a due roll waits and happens at once after its meal.
        double chance = tameable.IsHungry() ? 0d : HusbandrySkill.Share(HusbandryYieldSettings.ProduceChance.Value,
            Keeper.BestLevel(parent.transform.position));
        ProduceTick tick = ProduceClock.Step(now, next, HusbandryYieldSettings.ProduceInterval.Value, chance);
        if (tick.Step == ProduceStep.Wait) return;
        BreedingStore.SetProduceNext(store, tick.NextMs / 1000d);
        if (tick.Step != ProduceStep.Roll || YieldDice.Instance.Value() >= chance) return;
        GameObject item = table.Pick();
        if (item != null) Object.Instantiate(item, parent.transform.position + Vector3.up, Quaternion.identity);
    }

    /// <summary>Rides the breeding check the game repeats on every tame that can breed.</summary>
    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    static class Check
    {
        [HarmonyPostfix]
        static void Postfix(Procreation __instance) => NativeHusbandry.Run("produce", () => Step(__instance));
    }
}

/// <summary>Produce tables by creature prefab name, built by <see cref="YieldCatalog"/>.</summary>
public static class ProduceTables
{
    static readonly Dictionary<string, ProduceTable> tables = new Dictionary<string, ProduceTable>(StringComparer.Ordinal);

    /// <summary>Null for a creature without produce.</summary>
    public static ProduceTable For(string prefab) =>
        prefab != null && tables.TryGetValue(prefab, out var table) ? table : null;

    internal static void Set(string prefab, ProduceTable table) => tables[prefab] = table;

    public static void Clear() => tables.Clear();
}

/// <summary>
/// Builds the produce tables: a tameable creature produces the drops the item database calls
/// produce (no trophies, food or cooking ingredients), weighted by their drop chance.
/// </summary>
public static class YieldCatalog
{
    public static void Discover()
    {
        ProduceTables.Clear();
        // Both databases are needed; whichever wakes second builds the tables.
        if (ZNetScene.instance == null || ObjectDB.instance == null) return;
        var cooking = CookingInputs();
        foreach (GameObject creature in ZNetScene.instance.m_prefabs)
        {
            var drops = creature != null && creature.GetComponent<Tameable>() != null
                ? creature.GetComponent<CharacterDrop>() : null;
            if (drops == null || drops.m_drops == null) continue;
            var table = new ProduceTable();
            foreach (var drop in drops.m_drops)
            {
                GameObject item = drop != null && drop.m_prefab != null
                    ? ObjectDB.instance.GetItemPrefab(drop.m_prefab.name) : null;
                var data = item != null ? item.GetComponent<ItemDrop>() : null;
                var shared = data != null && data.m_itemData != null ? data.m_itemData.m_shared : null;
                if (shared != null && YieldMath.IsProduce(shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy,
                        shared.m_food, cooking.Contains(item.name)))
                    table.Add(item, drop.m_chance);
            }
            if (table.IsEmpty) continue;
            ProduceTables.Set(creature.name, table);
            NativeHusbandry.Verbose("produce " + creature.name + ": " + string.Join(", ", table.Names));
        }
    }

    /// <summary>Item names any cooking station takes in.</summary>
    static HashSet<string> CookingInputs()
    {
        var inputs = new HashSet<string>(StringComparer.Ordinal);
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            var station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
            if (station == null || station.m_conversion == null) continue;
            foreach (var conversion in station.m_conversion)
                if (conversion != null && conversion.m_from != null) inputs.Add(conversion.m_from.gameObject.name);
        }
        return inputs;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class SceneAwake
    {
        [HarmonyPostfix]
        static void Postfix() => NativeHusbandry.Run("yield catalog", Discover);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class DatabaseAwake
    {
        [HarmonyPostfix]
        static void Postfix() => NativeHusbandry.Run("yield catalog", Discover);
    }
}
