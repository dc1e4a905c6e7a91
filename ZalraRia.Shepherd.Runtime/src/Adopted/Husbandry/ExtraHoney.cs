using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Yield;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// A hive's harvest may give extra honey: each harvested honey is one trial at the harvester's
/// share of Extra Honey At 100. The harvester is also credited Honey Experience.
/// </summary>
public static class ExtraHoney
{
    static void Harvested(Beehive hive, long caller, int honey)
    {
        var view = hive.GetComponent<ZNetView>();
        // Only the owner extracts; a level that did not drop means nothing was harvested.
        if (!HusbandrySkill.Active || honey <= 0 || view == null || !view.IsValid() || !view.IsOwner()
            || hive.GetHoneyLevel() >= honey || hive.m_honeyItem == null)
            return;
        var harvester = Petting.PlayerOf(caller);
        if (harvester == null) return;
        float share = HusbandrySkill.Share(HusbandryYieldSettings.ExtraHoney.Value, HusbandrySkill.Of(harvester));
        int extra = YieldMath.ExtraHoney(honey, share, YieldDice.Instance);
        Vector3 point = hive.m_spawnPoint != null ? hive.m_spawnPoint.position : hive.transform.position;
        for (int i = 0; i < extra; i++)
            Object.Instantiate(hive.m_honeyItem.gameObject, point, Quaternion.identity);
        HusbandryCredit.Send(harvester.GetPlayerID(), HusbandryCredit.Kind.Honey, Herd.PrefabName(hive));
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    static class Extract
    {
        [HarmonyPrefix]
        static void Prefix(Beehive __instance, out int __state) =>
            __state = NativeHusbandry.Run("extra honey", hive => hive.GetHoneyLevel(), __instance, 0);

        [HarmonyPostfix]
        static void Postfix(Beehive __instance, long caller, int __state) =>
            NativeHusbandry.Run("extra honey", () => Harvested(__instance, caller, __state));
    }
}
