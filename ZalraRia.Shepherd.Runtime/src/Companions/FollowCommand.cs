using HarmonyLib;
using System.Runtime.CompilerServices;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Husbandry;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Companions
{
    // The game only takes commands from a tameable that is commandable. While this feature is on,
    // adopted animals get that flag, and lose it again when it is off.
    public static class FollowCommand
    {
        public const string HarmonyId = "com.cyribex.shepherd.follow";

        private static Harmony harmony;
        private static bool installed;

        // The product, Shepherd and Husbandry all have to be on.
        private static bool Wanted
        {
            get
            {
                // Harmony must exist, so nothing patches before Initialize or after Shutdown.
                return harmony != null && Plugin.Ready
                    && CyribexAuthority.ProductActive(Plugin.Guid, out _)
                    && ShepherdSettings.Enabled.Value
                    && HusbandrySettings.Enabled.Value;
            }
        }

        // True when the creature is commandable without Shepherd having flipped it.
        public static bool NativelyCommandable(Tameable tameable)
        {
            // Flipped ones are excluded, so callers see only the game's own setting.
            return tameable != null && tameable.m_commandable && !flipped.TryGetValue(tameable, out _);
        }

        // Each tameable remembers whether we flipped it, so restoring only touches the ones we changed.
        private static readonly ConditionalWeakTable<Tameable, Flipped> flipped
            = new ConditionalWeakTable<Tameable, Flipped>();

        private sealed class Flipped { }

        public static void Initialize()
        {
            // Undoes any earlier patches and restores flags before a fresh instance.
            Shutdown();
            harmony = new Harmony(HarmonyId);
        }

        // Patches or unpatches when the wanted state changes, then updates every tameable.
        public static void Tick()
        {
            if (harmony == null)
            {
                return;
            }

            bool wanted = Wanted;
            // Acts only on a change, so the scan of every tameable is not run each tick.
            if (wanted == installed)
            {
                return;
            }

            if (wanted)
            {
                harmony.CreateClassProcessor(typeof(Awake)).Patch();
                installed = true;
            }
            else
            {
                harmony.UnpatchSelf();
                installed = false;
            }

            // Already woken tameables missed the Awake patch and are updated here.
            foreach (Tameable each in Object.FindObjectsOfType<Tameable>())
            {
                Apply(each);
            }
        }

        public static void Shutdown()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            // Restores only when the patch was on, since flags are flipped only then.
            if (installed)
            {
                installed = false;
                foreach (Tameable each in Object.FindObjectsOfType<Tameable>())
                {
                    Apply(each);
                }
            }
        }

        // The decision lives in FollowRules.
        private static void Apply(Tameable tameable)
        {
            if (tameable == null)
            {
                return;
            }

            // Read before the change, so Restores sees whether we had flipped it.
            bool was = flipped.TryGetValue(tameable, out _);
            if (FollowRules.Enables(installed, tameable.m_commandable, PackLeader.IsSummon(tameable),
                tameable.m_monsterAI != null))
            {
                tameable.m_commandable = true;
                // Enables only answers true for a tameable not yet commandable, so it has no
                // flipped entry and Add does not find a duplicate.
                flipped.Add(tameable, new Flipped());
            }
            else if (FollowRules.Restores(was, installed))
            {
                tameable.m_commandable = false;
                flipped.Remove(tameable);
            }
        }

        /// <summary>
        /// A tameable that wakes while the patch is on gets its commandable flag at once.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class Awake
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance)
            {
                NativeHusbandry.Run("follow command", Apply, __instance);
            }
        }
    }
}
