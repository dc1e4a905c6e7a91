/*
 * Paces meals for young, untamed creatures that will grow up. Track hooks one consume callback per
 * creature. That callback stamps the shared herd time into the creature's network data, and only
 * the owner writes it. Due compares the stamp with an interval taken from the grown form's fed
 * duration. Release unhooks every callback and starts the table afresh.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZalraRia.Shepherd.Feeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding
{
    // Paces meals for young animals: a meal is due once the interval, taken from the grown form's
    // fed duration, has passed since the last stamped meal.
    public static class YoungFeeding
    {
        /// <summary>
        /// Stored as ticks in the ZDO; a creature with no stamp reads 0, and YoungMealPacing
        /// decides what that means.
        /// </summary>
        public const string LastMealKey = "shepherd.young_last_meal";

        // Untamed creatures with a Growup that have something to eat.
        public static bool Supports(MonsterAI ai)
        {
            return ai != null
                && ai.m_tamable == null
                && ai.GetComponent<Tameable>() == null
                && ai.GetComponent<Growup>() != null
                && ai.m_consumeItems != null
                && ai.m_consumeItems.Exists(food => food != null);
        }

        /// <summary>
        /// With no Growup, no grown prefab or no Tameable on it, the fed duration passed on is 0.
        /// </summary>
        public static double Interval(MonsterAI ai)
        {
            Growup growup = ai != null ? ai.GetComponent<Growup>() : null;
            Tameable grown = growup != null && growup.m_grownPrefab != null ? growup.m_grownPrefab.GetComponent<Tameable>() : null;
            return YoungMealPacing.Interval(grown != null ? grown.m_fedDuration : 0);
        }

        public static bool Due(MonsterAI ai)
        {
            // Creatures that are unsupported or not networked are never due.
            return Supports(ai) && ai.m_nview != null && ai.m_nview.IsValid()
                && YoungMealPacing.Due(Herd.Now.Ticks, ai.m_nview.GetZDO().GetLong(LastMealKey, 0), Interval(ai));
        }

        public static void Stamp(MonsterAI ai)
        {
            // Only the owner writes, so peers do not send competing stamps; writing the same tick
            // again is skipped to avoid a redundant ZDO change.
            if (!Supports(ai) || ai.m_nview == null || !ai.m_nview.IsValid() || !ai.m_nview.IsOwner())
            {
                return;
            }

            long ticks = Herd.Now.Ticks;
            if (ai.m_nview.GetZDO().GetLong(LastMealKey, 0) != ticks)
            {
                ai.m_nview.GetZDO().Set(LastMealKey, ticks);
            }
        }

        /// <summary>
        /// Release replaces this table, so it is not readonly. Its keys are weak, so an entry
        /// disappears along with its creature. The list holds weak references so Release can find
        /// the creatures it must unhook.
        /// </summary>
        private static ConditionalWeakTable<MonsterAI, Action<ItemDrop>> callbacks = new ConditionalWeakTable<MonsterAI, Action<ItemDrop>>();
        private static readonly List<WeakReference<MonsterAI>> tracked = new List<WeakReference<MonsterAI>>();

        // Each young animal gets one callback that stamps its meal when it eats.
        internal static void Track(MonsterAI ai)
        {
            // An existing entry means a callback is already attached, so a second Track adds no
            // second handler.
            if (!Supports(ai) || callbacks.TryGetValue(ai, out _))
            {
                return;
            }

            Action<ItemDrop> callback = food =>
            {
                if (food != null)
                {
                    NativeFeeding.Run("young meal stamp", () => Stamp(ai));
                }
            };
            callbacks.Add(ai, callback);
            ai.m_onConsumedItem += callback;
            // Prunes references to collected or destroyed creatures on each call so the list does
            // not keep growing.
            tracked.RemoveAll(reference => !reference.TryGetTarget(out MonsterAI alive) || alive == null);
            tracked.Add(new WeakReference<MonsterAI>(ai));
        }

        internal static void Release()
        {
            foreach (WeakReference<MonsterAI> reference in tracked)
            {
                if (reference.TryGetTarget(out MonsterAI ai) && ai != null && callbacks.TryGetValue(ai, out Action<ItemDrop> callback))
                {
                    ai.m_onConsumedItem -= callback;
                }
            }

            tracked.Clear();
            // A fresh table lets a later Track hook the same creatures again.
            callbacks = new ConditionalWeakTable<MonsterAI, Action<ItemDrop>>();
        }
    }
}
