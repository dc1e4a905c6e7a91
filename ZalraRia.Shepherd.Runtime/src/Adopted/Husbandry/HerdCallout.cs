/*
 * Shows floating text over a creature when a birth was strong (kind 1) or twins (kind 2). A
 * Harmony postfix on Tameable.Awake calls Register, which adds an int RPC to each valid creature
 * view and records the handler it added in the shared static lease list. Send runs only on the
 * owner of the parent's view and broadcasts one RPC per flag to everybody. Receive runs on each
 * client and checks the settings, the sender and the kind before placing the text. Clear removes
 * only the handlers that the leases still match, then empties the list.
 */
using System;
using System.Collections.Generic;
using Crucible;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Runtime.Integration;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>Client-side cosmetic callouts for newborn offspring.</summary>
    public static class HerdCallout
    {
        public const string RpcName = "shepherd.herd_callout";
        public const float Range = 40f;

        /// <summary>
        /// Each lease pairs a weak view reference with the exact handler object stored on it. This
        /// is what lets Clear tell its own registration apart from one added later.
        /// </summary>
        private static readonly List<Lease> leases = new List<Lease>();
        /// <summary>
        /// m_functions is keyed by this hash of RpcName, so the duplicate check, the handler
        /// read-back and the removal must all use it.
        /// </summary>
        private static readonly int hash = RpcName.GetStableHashCode();

        private sealed class Lease
        {
            internal readonly WeakReference<ZNetView> View;
            internal readonly object Handler;

            internal Lease(ZNetView view, object handler)
            {
                View = new WeakReference<ZNetView>(view);
                Handler = handler;
            }
        }

        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Awake
        {
            [HarmonyPostfix]
            private static void Postfix(Tameable __instance)
            {
                NativeHusbandry.Run("herd callout registration", () =>
                {
                    Register(__instance);
                });
            }
        }

        public static void Register(Tameable tameable)
        {
            ZNetView view = tameable != null ? tameable.m_nview : null;
            if (!NativeHusbandry.Active || view == null || !view.IsValid())
            {
                return;
            }

            // Prunes leases whose view was collected or destroyed, so the list does not grow as
            // creatures unload. The Unity == null test also catches destroyed views that a weak
            // reference still holds.
            leases.RemoveAll(p => !p.View.TryGetTarget(out ZNetView x) || x == null);
            if (view.m_functions.ContainsKey(hash))
            {
                return; // An existing registration stays authoritative; never steal its contract.
            }

            view.Register<int>(RpcName, (sender, kind) => NativeHusbandry.Run("herd callout", () => Receive(tameable, sender, kind)));
            // Reads back the handler object that Register just stored, so Clear can later compare
            // it by reference.
            leases.Add(new Lease(view, view.m_functions[hash]));
        }


        public static void Send(Procreation parent, bool strong, bool twins)
        {
            // Only the owner broadcasts, so each event produces one callout per client. Receive
            // also rejects RPCs that do not come from the ZDO owner.
            if (!NativeHusbandry.Active || parent.m_nview == null || !parent.m_nview.IsValid() || !parent.m_nview.IsOwner())
            {
                return;
            }

            // When both flags are true, two RPCs go out and both texts appear, one at each height.
            if (strong)
            {
                parent.m_nview.InvokeRPC(ZNetView.Everybody, RpcName, 1);
            }

            if (twins)
            {
                parent.m_nview.InvokeRPC(ZNetView.Everybody, RpcName, 2);
            }
        }

        private static void Receive(Tameable tameable, long sender, int kind)
        {
            ZNetView view = tameable != null ? tameable.m_nview : null;
            if (!Plugin.AllowsUi || !NativeHusbandry.Active || !HusbandrySettings.ShowCallouts.Value ||
                view == null || !view.IsValid() || sender != view.GetZDO().GetOwner() || (kind != 1 && kind != 2))
            {
                return;
            }

            Camera camera = Utils.GetMainCamera();
            if (camera == null || DamageText.instance == null || Hud.IsUserHidden())
            {
                return; // Loading screen or hidden HUD — never seed transient text.
            }

            Character character = tameable.m_character;
            // Stacks the texts so they do not overlap. With a top point at y=2, the strong text
            // sits at 2.3 and the twins text at 2.9. Without a character, the base is the
            // transform position plus 1.
            Vector3 worldPoint = (character != null ? character.GetTopPoint()
                : tameable.transform.position + Vector3.up) + Vector3.up * (kind == 2 ? 0.9f : 0.3f);
            float distance = Vector3.Distance(camera.transform.position, worldPoint);
            if (distance <= Range)
            {
                DamageText.instance.AddInworldText(DamageText.TextType.Bonus, worldPoint, distance,
                    ShepherdLocalization.Text(kind == 1 ? "callout_strong" : "callout_twins"), false);
            }
        }

        public static void Clear()
        {
            foreach (Lease lease in leases)
            {
                // Removes the entry only if the same handler object is still installed. A
                // registration that replaced it is left alone.
                if (lease.View.TryGetTarget(out ZNetView view) && view != null &&
                    view.m_functions.TryGetValue(hash, out RoutedMethodBase current) && ReferenceEquals(current, lease.Handler))
                {
                    view.m_functions.Remove(hash);
                }
            }
            // Every lease is dropped, including those whose views are gone or whose handlers were
            // replaced.
            leases.Clear();
        }
    }
}
