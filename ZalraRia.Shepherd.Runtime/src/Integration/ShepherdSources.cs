/*
 * Detects which other loaded plugins already cover feeding, husbandry, inheritance or container
 * feeding, and tells the shared step-aside service which Shepherd modules yield to them.
 * Initialize declares the source plugins once. Tick re-evaluates every half second through
 * SourceModules.Decide and reports or withdraws each module, and Shutdown withdraws all four. The
 * public ownership properties read false until Initialize has run.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Conversion;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    public static class ShepherdSources
    {
        static bool initialized;
        static bool warned;
        static float next;

        internal static bool EcrPresent => Chainloader.PluginInfos.ContainsKey("gglasgow.elitecreaturesreborn");

        /// <summary>
        /// Each property is false before Initialize; for the config and rule checks, only an
        /// explicit false passes the != false test, so an unreadable switch (null) counts as owned
        /// elsewhere.
        /// </summary>
        public static bool FeedingOwnedElsewhere => initialized && (Chainloader.PluginInfos.ContainsKey("vapok.mods.AutoFeedRedux") || NativeHusbandry.SteppedAside);
        public static bool ContainersOwnedElsewhere => initialized && Chainloader.PluginInfos.ContainsKey("milkyteam.openkeep") && ConfigSwitch("milkyteam.openkeep", "8. Homestead", "Pets Eat From Chests") != false;
        public static bool InheritanceOwnedElsewhere => initialized && Chainloader.PluginInfos.ContainsKey("gglasgow.elitecreaturesreborn") && EcrBreeding() != false;

        /// <summary>
        /// Any ImportSource value not matched by the first two arms maps to the last source.
        /// </summary>
        internal static SourceMod Source(ImportSource source) => source switch
        {
            ImportSource.AutoFeedRedux => new SourceMod("vapok.mods.AutoFeedRedux", "AutoFeedRedux"),
            ImportSource.GrindstoneSkills => new SourceMod("com.GrindstoneSkills", "GrindstoneSkills"),
            _ => new SourceMod("gglasgow.elitecreaturesreborn", "Elite Creatures Reborn")
        };

        public static void Initialize() {
            initialized = true;
            next = 0f;
            warned = false;
            // Declares only when nothing is declared under this id yet, so a repeated Initialize
            // leaves the existing declaration in place.
            if (Cyribex.Crucible.Plugin.Services.StepAside.Declared("com.cyribex.shepherd").Count == 0)
            {
                CyribexStepAside.Declare(
                    "com.cyribex.shepherd",
                    "Shepherd",
                    Enum.GetValues(typeof(ImportSource)).Cast<ImportSource>().Select(Source)
                        .Append(new SourceMod("milkyteam.openkeep", "OpenKeep")));
            }
        }

        public static void Tick() {
            // Throttled to once per 0.5 seconds of unscaled time, so pausing or time scaling does
            // not stall it; Initialize and Shutdown reset next to zero, so the first call after
            // either runs at once.
            if (!initialized || !Plugin.Ready || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            SourceModuleDecision decision = SourceModules.Decide(
                Chainloader.PluginInfos.Keys,
                NativeHusbandry.SteppedAside,
                EcrBreeding(),
                ConfigSwitch("milkyteam.openkeep", "8. Homestead", "Pets Eat From Chests"));
            if (decision.Feeding)
            {
                if (Chainloader.PluginInfos.ContainsKey("vapok.mods.AutoFeedRedux"))
                    Notice("feeding", Source(ImportSource.AutoFeedRedux));
                // When husbandry also yields, feeding is reported against the husbandry source
                // too.
                if (decision.Husbandry) Notice("feeding", Source(ImportSource.GrindstoneSkills));
            }
            else CyribexStepAside.WithdrawModule("com.cyribex.shepherd", "feeding");
            if (decision.Husbandry) Notice("husbandry", Source(ImportSource.GrindstoneSkills));
            else CyribexStepAside.WithdrawModule("com.cyribex.shepherd", "husbandry");
            if (decision.Inheritance) Notice("inheritance", Source(ImportSource.EliteCreaturesReborn));
            else CyribexStepAside.WithdrawModule("com.cyribex.shepherd", "inheritance");
            if (decision.Containers) Notice("containers", new SourceMod("milkyteam.openkeep", "OpenKeep"));
            else CyribexStepAside.WithdrawModule("com.cyribex.shepherd", "containers");
        }

        static void Notice(string module, SourceMod source)
        {
            // Reports are skipped while no local player exists; the withdrawals in Tick are not
            // gated this way.
            if (Player.m_localPlayer != null)
                CyribexStepAside.ReportModule(
                    "com.cyribex.shepherd",
                    module,
                    source,
                    "shepherd",
                    "step_aside_" + module);
        }

        /// <summary>
        /// Returns false when the plugin is absent, null when it has no instance or no boolean
        /// entry under that section and key, and the entry's value otherwise.
        /// </summary>
        static bool? ConfigSwitch(string id, string section, string key)
        {
            if (!Chainloader.PluginInfos.TryGetValue(id, out PluginInfo info)) return false;
            return info.Instance != null && info.Instance.Config.TryGetEntry(section, key, out ConfigEntry<bool> value)
                ? value.Value
                : null;
        }

        /// <summary>
        /// Walks a static Active property and then nested Breeding and Enabled fields by
        /// reflection; a missing step yields null, and an exception is reported once per
        /// initialization and also yields null.
        /// </summary>
        static bool? EcrBreeding()
        {
            if (!Chainloader.PluginInfos.TryGetValue("gglasgow.elitecreaturesreborn", out PluginInfo info)) return false;
            try
            {
                Type state = info.Instance?.GetType().Assembly.GetType(
                    "EliteCreaturesReborn.Rules.RuleState");
                object settings = state?.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                object breeding = settings?.GetType().GetField("Breeding",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(settings);
                return breeding?.GetType().GetField("Enabled",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(breeding) as bool?;
            }
            catch (Exception exception)
            {
                if (!warned) NativeHusbandry.Report(exception, "source breeding rules unavailable; inheritance yields");
                warned = true;
                return null;
            }
        }

        /// <summary>
        /// Withdraws modules only if Initialize ran, then resets all state so a later Initialize
        /// starts fresh.
        /// </summary>
        public static void Shutdown() {
            if (initialized)
                foreach (string module in new[] { "feeding", "husbandry", "inheritance", "containers" })
                    CyribexStepAside.WithdrawModule("com.cyribex.shepherd", module);
            initialized = false;
            next = 0f;
            warned = false;
        }
    }
}
