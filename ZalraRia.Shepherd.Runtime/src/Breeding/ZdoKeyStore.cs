/*
 * Adapts a network ZDO to the IKeyStore interface, toggles two Harmony patches for instant taming
 * and no hunger, and stamps a planned birth onto the spawned creature or egg item. NativeCheats
 * follows an install-on-Tick pattern: Initialize creates the Harmony instance, Tick applies or
 * removes both patches as settings change, and each postfix checks Active again on every call.
 * OffspringStamp writes through ZdoKeyStore, and only on the owning client.
 */
using System;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Integration;

namespace ZalraRia.Shepherd.Runtime.Breeding
{
    /// <summary>
    /// Missing keys read back as "", 0 or false, so an unset key cannot be told apart from a stored
    /// default.
    /// </summary>
    public sealed class ZdoKeyStore : IKeyStore
    {
        private readonly ZDO zdo;

        public ZdoKeyStore(ZDO zdo)
        {
            this.zdo = zdo ?? throw new ArgumentNullException("zdo");
        }

        public string GetString(string key) => zdo.GetString(key, "");
        public int GetInt(string key) => zdo.GetInt(key, 0);
        public long GetLong(string key) => zdo.GetLong(key, 0);
        public bool GetBool(string key) => zdo.GetBool(key, false);
        public void Set(string key, string value) => zdo.Set(key, value);
        public void Set(string key, int value) => zdo.Set(key, value);
        public void Set(string key, long value) => zdo.Set(key, value);
        public void Set(string key, bool value) => zdo.Set(key, value);
    }

    public static class NativeCheats
    {
        private static Harmony harmony;
        private static bool installed;

        /// <summary>
        /// Does not look at installed. The postfixes therefore stop acting as soon as a setting is
        /// turned off, even before Tick unpatches.
        /// </summary>
        private static bool Active
        {
            get
            {
                ConfigBlockReason reason;
                return harmony != null && Plugin.Ready &&
                       CyribexAuthority.ProductActive("com.cyribex.shepherd", out reason) &&
                       ShepherdSettings.Enabled.Value;
            }
        }

        public static void Initialize()
        {
            Shutdown();
            harmony = new Harmony("com.cyribex.shepherd.cheats");
        }

        /// <summary>
        /// Does nothing before Initialize. Both patches are applied together, and if either fails
        /// both are removed and the error is rethrown.
        /// </summary>
        public static void Tick()
        {
            bool wanted = Active;
            if (wanted == installed || harmony == null) return;
            if (!wanted) { harmony.UnpatchSelf(); installed = false; return; }
            try
            {
                harmony.CreateClassProcessor(typeof(Meal)).Patch();
                harmony.CreateClassProcessor(typeof(Hunger)).Patch();
                installed = true;
            }
            catch
            {
                harmony.UnpatchSelf();
                installed = false;
                throw;
            }
        }

        public static void Shutdown()
        {
            if (harmony != null) harmony.UnpatchSelf();
            harmony = null;
            installed = false;
        }

        [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
        private static class Meal
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance, ItemDrop item)
            {
                // Taming happens only on the owner, for a live, untamed creature that has monster
                // AI. Any consumed item counts, not just food.
                if (!Active || !ShepherdSettings.InstantTame.Value || item == null) return;
                NativeHusbandry.Run("instant tame", (Tameable tame) =>
                {
                    var view = tame.m_nview;
                    if (view != null && view.IsValid() && view.IsOwner() && tame.m_character != null &&
                        !tame.m_character.IsDead() && tame.m_monsterAI != null && !tame.IsTamed())
                        tame.Tame();
                }, __instance);
            }
        }

        [HarmonyPatch(typeof(Tameable), "IsHungry")]
        private static class Hunger
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance, ref bool __result)
            {
                // Only a live, tamed creature is forced to read as not hungry; wild creatures keep
                // the vanilla answer.
                if (Active && ShepherdSettings.NoHunger.Value && __instance.m_nview != null && __instance.m_nview.IsValid() &&
                    __instance.m_character != null && !__instance.m_character.IsDead() && __instance.IsTamed())
                    __result = false;
            }
        }
    }

    internal static class OffspringStamp
    {
        private static readonly string InstanceKey = "shepherd.instance";

        private static bool Owned(ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// A born object with a Character takes the creature branch, and only otherwise is it
        /// treated as an ItemDrop. Level or quality is set only when inheritance and stars are both
        /// on and the wildblood gate allows it. Lineage is written even without inheritance. Traits
        /// are both stored in the ZDO and applied to the creature.
        /// </summary>
        internal static void Apply(UnityEngine.GameObject born, BirthPlan plan, bool twin, bool inheritance, bool stars)
        {
            var creature = born.GetComponent<Character>();
            if (creature != null)
            {
                var view = creature.m_nview;
                if (!Owned(view)) return;
                if (inheritance && stars && WildbloodOffspringStars.Allow())
                    creature.SetLevel(plan.Level);
                var store = new ZdoKeyStore(view.GetZDO());
                if (plan.Lineage != null) { store.Set(InstanceKey, plan.Lineage.Token); BreedingStore.WriteLineage(store, plan.Lineage); }
                if (inheritance)
                {
                    BreedingStore.SetTraits(store, plan.Egg.Traits);
                    WildbloodTraitsCapability.Current.Apply(creature, plan.Egg.Traits);
                }
                if (twin) BreedingStore.SetIsTwin(store, true);
            }
            else
            {
                var item = born.GetComponent<ItemDrop>();
                if (item == null || !Owned(item.m_nview)) return;
                if (inheritance && stars && WildbloodOffspringStars.Allow()) item.SetQuality(plan.EggQuality);
                var traits = WildbloodTraitsCapability.Current;
                // The egg record is written when a lineage exists, or when inheritance is on and a
                // trait provider is available or traits are present. The provider encodes it under
                // inheritance; otherwise EggCodec does.
                if (plan.Lineage != null || inheritance && (traits.Available || plan.Egg.Traits.Length > 0))
                {
                    var custom = item.m_itemData.m_customData;
                    custom["shepherd.egg"] = inheritance
                        ? traits.EncodeEgg(plan.Egg)
                        : EggCodec.Encode(plan.Egg);
                    item.Save();
                }
            }
        }
    }
}
