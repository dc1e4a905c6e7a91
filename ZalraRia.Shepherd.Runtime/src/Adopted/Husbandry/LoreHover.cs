using System;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Integration;
using Object = UnityEngine.Object;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Animal lore in hover text once the local keeper reaches Animal Lore Level: taming progress,
/// feeding, contentment, growing, breeding and lineage for tames; hatching for warm eggs. Lore
/// Detail Compact shows the first line only. The text is rebuilt at most twice a second.
/// </summary>
public static class LoreHover
{
    const float Refresh = 0.5f;
    static Object cachedFor;
    static float cachedAt;
    static string cached = "";

    public static void Clear()
    {
        cachedFor = null;
        cached = "";
    }

    static string Lore(Object target, Func<string> build)
    {
        if (!ReferenceEquals(target, cachedFor) || Time.unscaledTime - cachedAt > Refresh)
        {
            string text = build();
            // Compact keeps the first line only.
            if (ShepherdSettings.Detail.Value == LoreDetail.Compact && text.IndexOf('\n') >= 0)
                text = text.Substring(0, text.IndexOf('\n'));
            cached = text;
            cachedFor = target;
            cachedAt = Time.unscaledTime;
        }
        return cached;
    }

    static double NowSeconds => Herd.Now.Ticks / (double)TimeSpan.TicksPerSecond;

    static string Animal(Tameable tameable)
    {
        var view = tameable.m_nview;
        if (view == null || !view.IsValid()) return "";
        string text = "";
        if (Herd.IsBeingTamed(tameable))
        {
            // A zero taming factor means no nearby keeper reaches the creature's taming level;
            // otherwise the time left is the fed time taming still needs at the current pace.
            float factor = TamingSpeed.Factor(tameable);
            text = factor <= 0f
                ? ShepherdLocalization.Format("lore_taming_gate", TamingLevels.Required(Herd.PrefabName(tameable)))
                : ShepherdLocalization.Format("lore_taming", LoreText.Duration(Herd.Snapshot(tameable).TamingLeft / factor));
        }
        else if (!tameable.IsTamed())
        {
            return "";
        }
        var zdo = view.GetZDO();
        long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        double fedLeft = tameable.m_fedDuration - Herd.SecondsSince(fed);
        if (fed != 0L && fedLeft > 0)
            text = LoreText.Add(text, ShepherdLocalization.Format("lore_fed", LoreText.Duration(fedLeft)));
        if (NativeHusbandry.IsContent(view))
            text = LoreText.Add(text, ShepherdLocalization.Format("lore_content",
                LoreText.Duration(BreedingStore.GetContentUntil(new ZdoKeyStore(zdo)) - NowSeconds)));
        var young = tameable.GetComponent<Growup>();
        if (tameable.IsTamed() && young != null && young.m_baseAI != null)
        {
            double left = BreedingPace.ScaledTime(young.m_growTime, GrowthFactor(tameable.transform.position))
                - young.m_baseAI.GetTimeSinceSpawned().TotalSeconds;
            text = LoreText.Add(text, left > 0
                ? ShepherdLocalization.Format("lore_growing", LoreText.Duration(left))
                : ShepherdLocalization.Text("lore_grown_due"));
        }
        return LoreText.Add(text, BreedingLore.Lines(tameable));
    }

    static string Egg(EggGrow egg)
    {
        var view = egg.m_nview;
        if (view == null || !view.IsValid()) return "";
        // The game stamps the start only while the egg is kept warm.
        float start = view.GetZDO().GetFloat(ZDOVars.s_growStart, 0f);
        if (start <= 0f) return "";
        double left = BreedingPace.ScaledTime(egg.m_growTime, GrowthFactor(egg.transform.position)) - (NowSeconds - start);
        return left > 0
            ? ShepherdLocalization.Format("lore_hatching", LoreText.Duration(left))
            : ShepherdLocalization.Text("lore_hatched_due");
    }

    /// <summary>The same growth pace the breeding hooks apply while a young animal or egg grows.</summary>
    static double GrowthFactor(Vector3 position) => NativeBreeding.PaceActive
        ? BreedingPace.GrowthFactor(HusbandryBreedingSettings.GrowthSpeed.Value, Keeper.BestLevel(position)) : 1d;

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    static class AnimalHover
    {
        [HarmonyPostfix]
        static void Postfix(Tameable __instance, ref string __result)
        {
            if (!LoreText.Visible) return;
            __result = LoreText.Add(__result, NativeHusbandry.Run("lore hover", () => Lore(__instance, () => Animal(__instance)), ""));
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    static class EggHover
    {
        [HarmonyPostfix]
        static void Postfix(ItemDrop __instance, ref string __result)
        {
            var egg = LoreText.Visible ? __instance.GetComponent<EggGrow>() : null;
            if (egg == null) return;
            __result = LoreText.Add(__result, NativeHusbandry.Run("lore hover", () => Lore(egg, () => Egg(egg)), ""));
        }
    }
}
