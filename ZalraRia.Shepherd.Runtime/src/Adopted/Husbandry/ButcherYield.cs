using System.Collections.Generic;
using ZalraRia.Shepherd.Yield;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Scales the drop counts of a butchered tame by the killer's husbandry share
/// (see <see cref="YieldMath.Butchered"/>).
/// </summary>
public static class ButcherYield
{
    static void Scale(List<KeyValuePair<GameObject, int>> drops, ButcherContext butcher)
    {
        float share = HusbandrySkill.Share(HusbandryYieldSettings.ButcherYield.Value, butcher.KillerLevel);
        // A share of zero or less leaves every drop as rolled.
        if (share <= 0f) return;

        for (int i = 0; i < drops.Count; i++)
        {
            var (prefab, roll) = drops[i];
            // Zero rolls stay zero, and trophies keep their rolled count.
            if (roll > 0 && Scales(prefab))
                drops[i] = new KeyValuePair<GameObject, int>(
                    prefab, YieldMath.Butchered(roll, share, YieldDice.Instance));
        }
    }

    // Asks what the item is rather than naming it: every item except a trophy is scaled.
    static bool Scales(GameObject prefab)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // A prefab without an ItemDrop or without shared item data is not scaled.
        return drop != null && drop.m_itemData?.m_shared != null
            && drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class Generate
    {
        // GenerateDropList runs inside OnDeath, while Butchering.Open is set.
        [HarmonyPostfix]
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            var butcher = Butchering.Open;
            // Matching the creature keeps a drop list built for another character during the same
            // OnDeath from being scaled.
            if (butcher != null && butcher.Killer != null && __result != null
                && __instance.m_character == butcher.Creature)
                NativeHusbandry.Run("butcher yield", () => Scale(__result, butcher));
        }
    }
}
