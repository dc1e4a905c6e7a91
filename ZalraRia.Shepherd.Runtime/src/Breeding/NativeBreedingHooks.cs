/*
 * Manages breeding-related game patches: a one-shot birth flag, herd-size limits and counts, the
 * import of legacy sire and egg data, and the switch that applies or removes the Harmony patches.
 * NativeBreeding.Tick compares the current settings with what is installed and patches or
 * unpatches the BreedingHooks and HerdHooks trees to match. Its gate properties (Installed,
 * Active, HerdOn and the rest) are read by the hook code on every call. HerdHooks turns settings,
 * keeper level and nearby counts into a HerdInput for HerdLimit. LegacyBreeding rewrites old sire
 * and egg fields into this mod's records, once per object, only on the owning client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Integration;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Breeding;

namespace ZalraRia.Shepherd.Runtime.Breeding
{
    internal static class EcrOffspringStar
    {
        /// <summary>
        /// ZDO flag: Begin sets it to 1 and End sets it back to 0.
        /// </summary>
        private const string Key = "grindstone_star_up";

        /// <summary>
        /// Succeeds only for the owner while the flag reads 0, and claims it by setting 1. A second
        /// Begin before End returns false. Added and End do nothing unless their armed argument is
        /// true, so a false result here keeps them inert.
        /// </summary>
        internal static bool Begin(Procreation parent)
        {
            ZNetView view = parent.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetInt(Key, 0) != 0)
                return false;
            view.GetZDO().Set(Key, 1);
            return true;
        }

        /// <summary>
        /// Unlike Begin and End this does not require ownership; it only needs armed and a flag
        /// still at 1.
        /// </summary>
        internal static bool Added(Procreation parent, bool armed)
        {
            return armed && parent.m_nview != null && parent.m_nview.IsValid() &&
                   parent.m_nview.GetZDO().GetInt(Key, 0) == 1;
        }

        /// <summary>
        /// If ownership has moved away since Begin, the flag is left at 1. Begin on this parent
        /// then keeps returning false until an owner clears it.
        /// </summary>
        internal static void End(Procreation parent, bool armed)
        {
            if (!armed || parent.m_nview == null || !parent.m_nview.IsValid() || !parent.m_nview.IsOwner())
                return;
            parent.m_nview.GetZDO().Set(Key, 0);
        }
    }

    public static class HerdHooks
    {
        public static void Clear()
        {
            LoreHover.Clear();
        }

        private static bool Unlimited
        {
            get { return ShepherdSettings.UnlimitedHerd.Value; }
        }

        /// <summary>
        /// Herd size stays 0 unless the limit is on and husbandry is active. Strict mode applies
        /// only when the limit is on. With counted false, nearby is 0, so ExtraMax and Maximum
        /// ignore how many creatures are present.
        /// </summary>
        private static HerdVerdict Evaluate(Procreation parent, float level, bool counted)
        {
            var limited = NativeBreeding.HerdOn;
            var size = limited && NativeHusbandry.Active ? HusbandryBreedingSettings.HerdSize.Value : 0.0;
            int nearby = counted ? Count(parent) : 0;
            int baseMax = LivestockPens.Maximum(parent, parent.m_maxCreatures);
            return HerdLimit.Evaluate(new HerdInput(baseMax, nearby, size, level, Unlimited, limited && ShepherdSettings.StrictHerd.Value));
        }

        public static int ExtraMax(Procreation parent, float level)
        {
            return Evaluate(parent, level, false).ExtraMax;
        }

        public static int Maximum(Procreation parent, float level)
        {
            return Evaluate(parent, level, false).Limit;
        }

        public static bool Holds(Procreation parent)
        {
            // Births are held only under a strict, capped herd and only for a pregnant parent; not
            // yet paced here, so due or not, the birth waits. Unlimited always lets the birth through.
            if (!NativeBreeding.HerdOn || !ShepherdSettings.StrictHerd.Value || Unlimited ||
                !parent.IsPregnant())
                return false;
            // Keeper level counts only under active husbandry; otherwise level 0 is passed.
            float level = NativeHusbandry.Active ? Keeper.BestLevel(parent.transform.position) : 0f;
            bool hold = HerdLimit.HoldsBirth(Evaluate(parent, level, true), true, true);
            if (hold) NativeBreeding.Verbose("strict herd limit: birth waits for room at " + Utils.GetPrefabName(parent.gameObject));
            return hold;
        }

        /// <summary>
        /// Sums the parent's own prefab and its offspring prefab inside m_totalCheckRange, so
        /// adults and young share one herd count. The parent prefab is resolved from the ZDO prefab
        /// hash. It is null when the scene or view is missing, which makes that term 0.
        /// </summary>
        private static int Count(Procreation parent)
        {
            var center = parent.transform.position;
            float range = parent.m_totalCheckRange;
            GameObject prefab = ZNetScene.instance != null && parent.m_nview != null && parent.m_nview.IsValid()
                ? ZNetScene.instance.GetPrefab(parent.m_nview.GetZDO().GetPrefab()) : null;
            return Count(prefab, center, range) + Count(parent.m_offspring, center, range);
        }

        /// <summary>
        /// The prefab is looked up again by name, so an instance resolves to the registered scene
        /// prefab. A pen count wins when LivestockPens returns one. Otherwise vanilla
        /// GetNrOfInstances runs, and the PenCount prefix may still redirect it.
        /// </summary>
        private static int Count(GameObject prefab, Vector3 position, float range)
        {
            var authored = prefab != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(prefab)) : null;
            if (authored == null) return 0;
            int? native = LivestockPens.Count(authored, position);
            return native ?? SpawnSystem.GetNrOfInstances(authored, position, range, false, false);
        }

        /// <summary>
        /// Returns an empty string for a creature that is untamed, has no Procreation, or has an
        /// invalid view. It is also empty when lore text is hidden or when neither the herd limit
        /// nor unlimited mode is on. Unlike Holds, the keeper level is read even when husbandry is
        /// inactive.
        /// </summary>
        public static string Line(Tameable tameable)
        {
            var parent = tameable.GetComponent<Procreation>();
            if (parent == null || !tameable.IsTamed() || tameable.m_nview == null || !tameable.m_nview.IsValid())
                return "";
            if (!LoreText.Visible || (!NativeBreeding.HerdOn && !Unlimited))
                return "";
            float level = Keeper.BestLevel(tameable.transform.position);
            HerdLine line = HerdLimit.Describe(Evaluate(parent, level, true), parent.IsPregnant(), parent.IsDue());
            var text = ShepherdLocalization.Format(line.Key, line.Room, line.Limit);
            return "<color=#c0a060>" + text + "</color>";
        }

        /// <summary>
        /// Returning false skips vanilla and uses the pen count as the result. Returning true lets
        /// vanilla run whenever LivestockPens declines the query.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "GetNrOfInstances", new Type[] { typeof(GameObject), typeof(Vector3), typeof(float), typeof(bool), typeof(bool) })]
        private static class PenCount
        {
            [HarmonyPrefix]
            private static bool Prefix(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly, ref int __result)
            {
                if (!LivestockPens.TryNativeCount(prefab, center, maxRange, eventCreaturesOnly, procreationOnly, out int count))
                    return true;
                __result = count;
                return false;
            }
        }
    }

    internal static class LegacyBreeding
    {
        /// <summary>
        /// Marker written after an egg has been processed, so Egg handles each item only once.
        /// </summary>
        private const string EggImported = "shepherd.imported.ecr_egg";
        /// <summary>
        /// Imports run only with inheritance active, without ECR loaded, and on the client that
        /// owns the object.
        /// </summary>
        private static bool Allowed(ZNetView view)
        {
            return NativeBreeding.InheritanceActive && !ShepherdSources.EcrPresent &&
                   view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Joined with invariant culture, so 2, 5, 3 becomes "2,5,3" whatever the locale.
        /// </summary>
        private static string EggText(int stars, int mask, int biome)
        {
            return stars.ToString(CultureInfo.InvariantCulture) + "," +
                   mask.ToString(CultureInfo.InvariantCulture) + "," +
                   biome.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Skipped if the sire was already imported or a pending sire already exists. Only the mask
        /// is decoded, with stars and biome passed as 0. Allowed, the view and the ZDO are checked
        /// again after decoding so nothing is written to an object that changed hands. If
        /// ImportPendingSire fails, nothing more is written. With an empty decode, no SireRecord is
        /// added.
        /// </summary>
        internal static void Sire(Procreation parent)
        {
            var view = parent.m_nview;
            if (!Allowed(view)) return;
            var zdo = view.GetZDO();
            var store = new ZdoKeyStore(zdo);
            if (store.GetInt("shepherd.imported.ecr_sire") != 0 ||
                BreedingStore.ReadPendingSire(store) != null) return;
            var sire = EcrImport.ReadSire(store.GetInt("ecr_sire_stars"), store.GetInt("ecr_sire_mask"));
            if (sire == null) return;
            var traits = WildbloodTraitsCapability.Current;
            string decoded = sire.Mask == 0 ? ""
                : traits.DecodeLegacyEgg(EggText(0, sire.Mask, 0));
            if (!Allowed(view) || parent.m_nview != view || view.GetZDO() != zdo) return;
            if (!EcrImport.ImportPendingSire(store, out int _)) return;
            if (decoded.Length != 0)
            {
                BreedingStore.WritePendingSire(store, new SireRecord("", "", sire.Level, 0, decoded));
                return;
            }
            if (sire.Mask != 0)
                NativeBreeding.Verbose("legacy ECR sire level imported; trait mask omitted because no usable provider decoded it");
        }

        /// <summary>
        /// Handles only a one-item stack whose item view is the egg's own view. Items that are
        /// already marked, or that already carry a shepherd.egg record, are skipped.
        /// </summary>
        internal static void Egg(EggGrow egg)
        {
            var view = egg.m_nview;
            var item = egg.m_item;
            if (!Allowed(view) || item == null || item.m_nview != view || item.m_itemData.m_stack != 1) return;
            var data = item.m_itemData;
            if (data.m_customData.ContainsKey(EggImported) ||
                data.m_customData.ContainsKey("shepherd.egg") ||
                !data.m_customData.TryGetValue("ecr_egg", out var legacy) ||
                !EcrImport.TryParseEgg(legacy, out var legacyEgg)) return;
            var zdo = view.GetZDO();
            var decoded = WildbloodTraitsCapability.Current.DecodeLegacyEgg(EggText(legacyEgg.Stars, legacyEgg.Mask, legacyEgg.Biome));
            if (!Allowed(view) || egg.m_nview != view || item.m_nview != view || view.GetZDO() != zdo) return;
            if (decoded.Length != 0)
                data.m_customData["shepherd.egg"] = EggCodec.Encode(new EggRecord("", "", "", "", 0, 0, "", decoded));
            else if (legacyEgg.Mask != 0)
                NativeBreeding.Verbose("legacy ECR egg metadata imported; trait mask omitted because no usable provider decoded it");
            // The marker is set even when decoding produced nothing, so an undecodable egg is not
            // retried. Save persists the custom data.
            data.m_customData[EggImported] = "1";
            item.Save();
        }
    }

    public static class NativeBreeding
    {
        public const string HarmonyId = "com.cyribex.shepherd.breeding";
        private static Harmony harmony;
        private static bool installed;
        private static CyribexLog log;

        /// <summary>
        /// Installed also requires Wanted, so turning a setting off makes these gates false at
        /// once, before Tick unpatches.
        /// </summary>
        public static bool Active
        {
            get { return Installed && ShepherdSettings.BreedingEnabled.Value; }
        }

        public static bool InheritanceActive
        {
            get { return Active && !ShepherdSources.InheritanceOwnedElsewhere; }
        }

        /// <summary>
        /// Instant growth alone keeps growth active even with breeding disabled.
        /// </summary>
        public static bool GrowthActive
        {
            get { return Installed && (ShepherdSettings.BreedingEnabled.Value || ShepherdSettings.InstantGrowth.Value); }
        }

        public static bool HerdOn
        {
            get { return Installed && ShepherdSettings.HerdEnabled.Value; }
        }

        public static bool Installed
        {
            get { return installed && Wanted; }
        }

        private static bool Wanted
        {
            get
            {
                ConfigBlockReason reason;
                // Patches are wanted if any one of the four features is on.
                return harmony != null && Plugin.Ready &&
                       CyribexAuthority.ProductActive("com.cyribex.shepherd", out reason) &&
                       ShepherdSettings.Enabled.Value &&
                       (ShepherdSettings.BreedingEnabled.Value || ShepherdSettings.HerdEnabled.Value ||
                        ShepherdSettings.UnlimitedHerd.Value || ShepherdSettings.InstantGrowth.Value);
            }
        }

        public static bool PaceActive
        {
            get { return Active && NativeHusbandry.Active; }
        }

        public static InheritanceSettings Inheritance(bool stars)
        {
            return new InheritanceSettings(
                ShepherdSettings.Inheritance.Value,
                ShepherdSettings.MaxAboveBestParent.Value,
                HusbandryBreedingSettings.MaxOffspringLevel.Value,
                NativeHusbandry.Active ? HusbandryBreedingSettings.BetterOffspring.Value : 0f,
                ShepherdSettings.BirthStarChance.Value,
                stars);
        }

        /// <summary>
        /// Shutdown runs first, so initializing again drops earlier patches. Nothing is patched
        /// until Tick.
        /// </summary>
        public static void Initialize(CyribexLog logger)
        {
            Shutdown();
            log = logger;
            harmony = new Harmony(HarmonyId);
        }

        /// <summary>
        /// Does nothing while Wanted already matches installed. If applying any patch throws, every
        /// patch under this Harmony id is removed before rethrowing. Partial patches therefore
        /// never remain, and the next Tick tries again.
        /// </summary>
        public static void Tick()
        {
            if (harmony == null) return;
            bool wanted = Wanted;
            if (wanted == installed) return;
            if (!wanted)
            {
                harmony.UnpatchSelf();
                installed = false;
                BreedingHooks.Clear();
                HerdHooks.Clear();
                return;
            }

            try
            {
                foreach (var root in new[] { typeof(BreedingHooks), typeof(HerdHooks) })
                    foreach (var type in PatchTypes(root))
                        harmony.CreateClassProcessor(type).Patch();
                installed = true;
            }
            catch
            {
                harmony.UnpatchSelf();
                installed = false;
                throw;
            }
        }

        /// <summary>
        /// Walks nested types depth-first, public and private, yielding a type before its children.
        /// Only types that carry HarmonyPatch directly are returned.
        /// </summary>
        private static IEnumerable<Type> PatchTypes(Type root)
        {
            if (root.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                yield return root;
            foreach (var child in root.GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                foreach (var type in PatchTypes(child))
                    yield return type;
        }

        public static void Shutdown()
        {
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            installed = false;
            BreedingHooks.Clear();
            HerdHooks.Clear();
            log = null;
        }

        public static void Verbose(string message)
        {
            if (log != null) log.Verbose(message);
        }

        /// <summary>
        /// These overloads report the exception instead of letting it escape. Value-returning forms
        /// give false or the supplied fallback on failure.
        /// </summary>
        public static void Run(string context, Action action)
        {
            try { action(); } catch (Exception error) { Report(error, context); }
        }

        public static bool Run<T>(string context, Func<T, bool> action, T argument)
        {
            try { return action(argument); }
            catch (Exception error) { Report(error, context); return false; }
        }

        public static void Run<T>(string context, Action<T> action, T argument)
        {
            try { action(argument); } catch (Exception error) { Report(error, context); }
        }

        public static TResult Run<T, TResult>(string context, Func<T, TResult> action, T argument, TResult fallback)
        {
            try { return action(argument); }
            catch (Exception error) { Report(error, context); return fallback; }
        }

        /// <summary>
        /// Logs the context, exception type name and message without a stack trace, and logs
        /// nothing before Initialize or after Shutdown.
        /// </summary>
        public static void Report(Exception error, string context)
        {
            if (log == null) return;
            log.Error(context + ": " + error.GetType().Name + ": " + error.Message);
        }
    }
}
