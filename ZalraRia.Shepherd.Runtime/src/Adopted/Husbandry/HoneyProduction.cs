/*
 * Replaces a hive's honey interval with a configured one for the span of one native UpdateBees
 * call. Tick, called repeatedly after Initialize, installs the Beehive patch only while the module
 * is active and the settings give a rate, and removes it otherwise; Shutdown unpatches and clears
 * all state. Around each UpdateBees on the owning peer, the prefix swaps in SecondsPerHoney and
 * converts the stored product to that clock, keeping both old and new values in TickState. The
 * finalizer then settles the result back to the native clock or restores the original, and puts
 * back the native interval if it is still the applied one.
 */
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Yield;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>The hive's honey clock, changed before the native product check it drives.</summary>
public static class HoneyProduction
{
    public const string HarmonyId = "com.cyribex.shepherd.honey_production";

    static Harmony harmony;
    static bool installed;
    /// <summary>
    /// Null until the first Tick, so that Tick reports or withdraws the step-aside state once at
    /// the start and afterwards only when the plugin's presence changes.
    /// </summary>
    static bool? sourceReported;

    public static bool SourcePresent =>
        Chainloader.PluginInfos.ContainsKey("milkyteam.openkeep");

    /// <summary>
    /// False while the plugin checked by SourcePresent is loaded, so the hive clock is left alone
    /// then.
    /// </summary>
    public static bool Active =>
        harmony != null && Plugin.Ready && CyribexAuthority.ProductActive(
            "com.cyribex.shepherd", out _) && ShepherdSettings.Enabled.Value
        && HusbandrySettings.Enabled.Value && !SourcePresent;

    public static void Initialize()
    {
        // Drops any earlier Harmony instance and its patches before a new one is made, so a second
        // Initialize does not leave two patches.
        Shutdown();
        harmony = new Harmony(HarmonyId);
    }

    public static void Tick()
    {
        if (harmony == null)
            return;

        bool sourcePresent = SourcePresent;
        if (sourceReported != sourcePresent)
        {
            sourceReported = sourcePresent;
            if (sourcePresent)
                CyribexStepAside.ReportModule(
                    "com.cyribex.shepherd", "honey_production",
                    new SourceMod("milkyteam.openkeep", "OpenKeep"), null, null);
            else
                CyribexStepAside.WithdrawModule(
                    "com.cyribex.shepherd", "honey_production");
        }

        float perDay = HusbandryYieldSettings.HoneyPerDay.Value;
        bool active = Active && (HusbandryYieldSettings.HoneyPerPlayerOnline.Value
            || HoneyProductionMath.Finite(perDay) && perDay > 0f);
        // Patches or unpatches only on a change; for example a HoneyPerDay of zero with per-player
        // off makes active false and removes an installed patch.
        if (active == installed)
            return;

        if (active)
            harmony.CreateClassProcessor(typeof(HoneyProductionPatch)).Patch();
        else
            harmony.UnpatchSelf();
        installed = active;
    }

    /// <summary>
    /// Current server seconds for one honey. Without a network the player count is one.
    /// </summary>
    public static float SecondsPerHoney()
    {
        if (EnvMan.instance == null)
            return 0f;

        int players = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
        return HoneyProductionMath.SecondsPerHoney(
            HusbandryYieldSettings.HoneyPerDay.Value,
            HusbandryYieldSettings.HoneyPerPlayerOnline.Value,
            players,
            EnvMan.instance.m_dayLengthSec);
    }

    public static void Shutdown()
    {
        harmony?.UnpatchSelf();
        harmony = null;
        installed = false;
        sourceReported = null;
        if (Cyribex.Crucible.Plugin.IsReady)
            CyribexStepAside.WithdrawModule(
                "com.cyribex.shepherd", "honey_production");
    }
}

[HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
public static class HoneyProductionPatch
{
    public sealed class TickState
    {
        public ZNetView View;
        public ZDO Zdo;
        public float NativeSeconds;
        public float AppliedSeconds;
        public float OriginalProduct;
        public float AppliedProduct;
        public long LastTime;
    }

    [HarmonyPrefix]
    public static void Prefix(Beehive __instance, out TickState __state)
    {
        __state = null;
        // Only a hive whose honey item prefab is named Honey, on the peer that owns its ZDO, is
        // changed.
        if (!HoneyProduction.Active || !__instance || !__instance.m_honeyItem
            || Utils.GetPrefabName(__instance.m_honeyItem.gameObject) != "Honey")
            return;

        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || !ZNetScene.instance || !ZNet.instance)
            return;

        var zdo = view.GetZDO();
        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        var beehive = prefab ? prefab.GetComponent<Beehive>() : null;
        float nativeSeconds = beehive ? beehive.m_secPerUnit : 0f;
        float seconds = HoneyProduction.SecondsPerHoney();
        // The native interval comes from the registered prefab rather than the instance; if the
        // instance's interval already differs, other code has changed it and the hive is left as
        // it is.
        if (!HoneyProductionMath.Finite(nativeSeconds) || nativeSeconds <= 0f || seconds <= 0f
            || __instance.m_secPerUnit != nativeSeconds)
            return;

        float original = zdo.GetFloat(ZDOVars.s_product, 0f);
        long lastTime = zdo.GetLong(ZDOVars.s_lastTime, 0L);
        long now = ZNet.instance.GetTime().Ticks;
        // A missing or future last time, or a failed conversion or remainder check for the elapsed
        // time, leaves the call untouched with null state, so the finalizer does nothing.
        if (lastTime <= 0L || now < lastTime
            || !HoneyProductionMath.TryRescale(original, nativeSeconds, seconds, out float converted)
            || !HoneyProductionMath.TryNativeRemainder(
                converted, (float)new System.TimeSpan(now - lastTime).TotalSeconds,
                seconds, out _, out _))
            return;

        // State is recorded before the hive is changed, because the finalizer needs it to undo
        // both the interval and the stored product.
        __state = new TickState
        {
            View = view, Zdo = zdo, NativeSeconds = nativeSeconds, AppliedSeconds = seconds,
            OriginalProduct = original, AppliedProduct = converted, LastTime = lastTime
        };
        __instance.m_secPerUnit = seconds;
        zdo.Set(ZDOVars.s_product, converted);
    }

    [HarmonyFinalizer]
    public static void Finalizer(Beehive __instance, TickState __state, System.Exception __exception)
    {
        if (__state == null || !__instance)
            return;
        try
        {
            if (!__state.View || !__state.View.IsValid() || !__state.View.IsOwner()
                || __state.View.GetZDO() != __state.Zdo)
                return;

            var zdo = __state.Zdo;
            float current = zdo.GetFloat(ZDOVars.s_product, 0f);
            long currentTime = zdo.GetLong(ZDOVars.s_lastTime, 0L);
            // Product and time both unchanged mean UpdateBees did not advance the clock, so the
            // original native value is written back as it was.
            if (current == __state.AppliedProduct && currentTime == __state.LastTime)
            {
                zdo.Set(ZDOVars.s_product, __state.OriginalProduct);
                return;
            }

            // Another writer of the interval, or time moving backwards, makes the result
            // impossible to predict, so it is left as it is.
            if (__instance.m_secPerUnit != __state.AppliedSeconds || currentTime < __state.LastTime)
                return;
            float remainingSeconds = (float)new System.TimeSpan(currentTime - __state.LastTime).TotalSeconds;
            if (!HoneyProductionMath.TryNativeRemainder(
                    __state.AppliedProduct, remainingSeconds, __state.AppliedSeconds,
                    out float nativeRemainder, out float honey))
                return;

            // A remainder longer than one honey's time is expected to have been reset to zero:
            // with AppliedSeconds 600, a remainder of 700 gives a budget of 0, while 300 stays
            // 300.
            float budget = nativeRemainder > __state.AppliedSeconds ? 0f : nativeRemainder;
            // Only when the stored value matches that prediction is the honey value rescaled from
            // the applied back to the native interval and stored.
            if (current == budget && HoneyProductionMath.TryRescale(
                    honey, __state.AppliedSeconds, __state.NativeSeconds, out float settled))
            {
                zdo.Set(ZDOVars.s_product, settled);
                return;
            }
            // After an exception that left the converted value in place, the original is restored.
            if (__exception != null && current == __state.AppliedProduct)
                zdo.Set(ZDOVars.s_product, __state.OriginalProduct);
        }
        finally
        {
            // Runs on every exit, the early returns included, but does not overwrite an interval
            // that other code has set since the prefix.
            if (__instance.m_secPerUnit == __state.AppliedSeconds)
                __instance.m_secPerUnit = __state.NativeSeconds;
        }
    }
}
