using System;
using System.Collections.Generic;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Take;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding
{
    /// <summary>
    /// The take protocol's Jotunn transport: its RPC registration and the glue around the
    /// transport-free requester, server and codec. It stays transport-bound while the decisions
    /// live in <c>ZalraRia.Shepherd.Take</c>.
    /// </summary>
    public static class TakeTransport
    {
        private static readonly int TakeHash = "shepherd.take".GetStableHashCode();
        private static readonly int MealHash = "shepherd.meal".GetStableHashCode();

        /// <summary>
        /// One ZNetView's functions table entry for a method this plugin registered. If another
        /// owner already holds the hash, registration is skipped rather than overwritten.
        /// </summary>
        private sealed class Lease
        {
            internal readonly WeakReference<ZNetView> View;
            internal readonly int Hash;
            internal readonly object Handler;

            internal Lease(ZNetView view, int hash, object handler)
            {
                View = new WeakReference<ZNetView>(view);
                Hash = hash;
                Handler = handler;
            }
        }

        private static readonly List<Lease> Leases = new List<Lease>();
        private static readonly Dictionary<TakeRequestId, WeakReference<Container>> Sources = new Dictionary<TakeRequestId, WeakReference<Container>>();
        private static readonly TakeServer Server = new TakeServer(null);
        private static TakeRequester requester;
        private static long requesterSession;

        private static double Now
        {
            get { return UnityEngine.Time.realtimeSinceStartup; }
        }

        private static long LocalPeer
        {
            get { return ZDOMan.GetSessionID(); }
        }

        private static TakeRequester Requester
        {
            get
            {
                // The requester is rebuilt whenever the session id changes, so request state from
                // an earlier session never answers in a new one.
                long session = LocalPeer;
                if (requester == null || requesterSession != session)
                {
                    requester = new TakeRequester(session, TakeProtocol.ReplyTimeoutSeconds);
                    requesterSession = session;
                }

                return requester;
            }
        }

        /// <summary>
        /// Identified by the ZDO's persistent uid. A local instance id would not survive being
        /// sent to another peer.
        /// </summary>
        public static NetObjectId IdOf(ZNetView view)
        {
            ZDOID uid = view.GetZDO().m_uid;
            return new NetObjectId(uid.UserID, uid.ID);
        }

        /// <summary>The shepherd's pending request, for the speech gate.</summary>
        public static bool HasPending(ZNetView animal)
        {
            return animal != null && animal.IsValid() && Requester.IsBlocking(IdOf(animal), Now);
        }

        /// <summary>
        /// Registers the source side on a container's view. The view's owner is whichever peer runs
        /// its update, so a remote trough's container is authoritative here and the local one is
        /// not; <see cref="Request"/> routes to it.
        /// </summary>
        public static void RegisterSource(Container container)
        {
            RegisterOn(container.m_nview, "shepherd.take", TakeHash, delegate(long sender, string payload)
            {
                NativeFeeding.Run("shepherd.take", delegate { ReceiveTake(container, payload); });
            });
        }

        /// <summary>
        /// Registers the grant side and the young's feeding state. A rejoining client's animals
        /// arrive through a fresh instantiation, so this is how they recognise their stage.
        /// </summary>
        public static void RegisterAnimal(MonsterAI ai)
        {
            RegisterOn(ai.m_nview, "shepherd.meal", MealHash, delegate(long sender, string payload)
            {
                NativeFeeding.Run("shepherd.meal", delegate { ReceiveMeal(ai, payload); });
            });

            YoungFeeding.Track(ai);
        }

        /// <summary>
        /// Registers a method on a view, idempotently, and keeps a lease on it so it can be
        /// removed again. Leases of dead views are pruned first.
        /// </summary>
        private static void RegisterOn(ZNetView view, string name, int hash, Action<long, string> handler)
        {
            // An existing entry for the hash, whether ours or someone else's, is left alone, so
            // calling this twice on one view registers once and no other owner's handler is
            // replaced.
            if (view == null || !view.IsValid() || view.m_functions.ContainsKey(hash))
            {
                return;
            }

            // Pruning before adding keeps the lease list from growing with views that were
            // destroyed without a release.
            Leases.RemoveAll(delegate(Lease lease)
            {
                ZNetView live;
                return !lease.View.TryGetTarget(out live) || live == null;
            });

            view.Register(name, handler);
            // The stored handler is the exact object put into the table, so release can later
            // remove only an entry that is still this one.
            Leases.Add(new Lease(view, hash, view.m_functions[hash]));
        }

        /// <summary>
        /// Feeds one young from a native container, on the main thread, and only when the attempt
        /// has a chance: a usable source whose own view is known. An owner-less container waits
        /// rather than being sent to. When no request can begin, false is returned without
        /// going near the network.
        /// </summary>
        public static bool Request(MonsterAI ai, Container source, ItemDrop food)
        {
            ZNetView aiView = ai.m_nview;
            if (aiView == null || !aiView.IsValid() || !aiView.IsOwner() || !FeedSources.IsUsable(source))
            {
                return false;
            }

            TakeRequest request = Requester.TryBegin(IdOf(aiView), food.gameObject.name, Now);
            if (request == null)
            {
                return false;
            }

            Container owner = source;
            WeakReference<Container> known;
            Container live;
            // A repeated request id keeps the container its first attempt was sent to, so a retry
            // goes to the same source even if a nearer candidate came up meanwhile.
            if (Sources.TryGetValue(request.Id, out known) && known != null && known.TryGetTarget(out live) && live != null)
            {
                owner = live;
            }
            else
            {
                Sources[request.Id] = new WeakReference<Container>(source);
            }

            ZNetView view = owner.m_nview;
            if (view == null)
            {
                // A native container whose view vanished between candidates; nothing should be
                // sent to a gone trough.
                NativeFeeding.Verbose("take not sent: source has no view");
                // True is still returned because the requester already began the request; it
                // expires through the per-tick expiry instead of being retried at once.
                return true;
            }

            bool valid = view.IsValid();
            // An invalid view counts as owner 0, which routing treats as having no owner rather
            // than as this peer.
            switch (TakeRouting.ForTake(valid, valid ? view.GetZDO().GetOwner() : 0L, LocalPeer))
            {
                case TakeRoute.Local:
                    Serve(owner, request);
                    break;
                case TakeRoute.Remote:
                    view.InvokeRPC("shepherd.take", TakeCodec.Encode(request));
                    break;
                default:
                    NativeFeeding.Verbose("take not sent: source has no owner");
                    break;
            }

            return true;
        }

        /// <summary>Source side. The target is validated again: a request in flight may be stale.</summary>
        private static void ReceiveTake(Container source, string payload)
        {
            TakeRequest request;
            if (!TakeCodec.TryDecodeTake(payload, out request) || request == null)
            {
                return;
            }

            Serve(source, request);
        }

        private static void Serve(Container source, TakeRequest request)
        {
            ItemDrop food = FoodPrefab(request.ItemName);
            string shared = food != null ? food.m_itemData.m_shared.m_name : "";
            bool usable = FeedSources.IsUsable(source);
            // Only the container view's owner may change its inventory; every fact is false for an
            // unusable source, so later terms never read its view.
            bool owned = usable && source.m_nview.IsOwner();
            bool feedable = usable && NativeFeeding.FeedingActive && (TroughPieces.IsTrough(source)
                || (ShepherdSettings.ContainerFeeding.Value && FeedSources.IsFeedContainer(source)));
            bool holds = usable && FeedSources.Holds(source, shared);
            // Food disallowed by the control setting is passed to the server as a fact, and the
            // verdict decides.
            bool controlDisallows = NativeFeeding.FoodDisallowed(request.ItemName);

            TakeVerdict verdict = Server.Decide(request, new TroughFacts(usable, owned, feedable, holds, controlDisallows), Now);
            // A resend re-delivers a grant for this request id without touching the inventory
            // again, so a lost meal message does not take a second item.
            if (verdict == TakeVerdict.Resend)
            {
                if (!Dispatch(request))
                {
                    NativeFeeding.Verbose("meal " + request.Id + " resend waiting: animal not reachable");
                }
                return;
            }

            if (!TakeVerdicts.RemovesItem(verdict))
            {
                NativeFeeding.Verbose("take " + request.Id + " refused: " + verdict.ToString());
                return;
            }

            // Reachability is checked before anything is removed, so an unreachable animal costs
            // no food.
            if (!Reachable(request))
            {
                Server.Release(request.Id);
                NativeFeeding.Verbose("take " + request.Id + " kept: animal not reachable");
                return;
            }

            Inventory inventory = source.GetInventory();
            int counted = Stacks(inventory, shared);
            if (inventory == null || counted < 1)
            {
                Server.Release(request.Id);
                NativeFeeding.Verbose("take " + request.Id + " kept: food was not removed");
                return;
            }

            // The item is removed by its shared name, so any stack of that food may shrink;
            // success is judged afterwards by the stack total, not by this call.
            inventory.RemoveItem(shared, 1, -1, false);
            // If the total did not drop, nothing was removed and the reservation is released
            // instead of committed, so no meal is granted for food that is still in the container.
            if (Stacks(inventory, shared) >= counted)
            {
                Server.Release(request.Id);
                NativeFeeding.Verbose("take " + request.Id + " kept: food was not removed");
                return;
            }

            // Commit comes only after the food has verifiably left the inventory; every earlier
            // exit releases the reservation so the request can be tried again.
            Server.Commit(request.Id);
            NativeFeeding.Verbose("take " + request.Id + " granted: one " + request.ItemName + " from " + Utils.GetPrefabName(source.gameObject));

            if (!Dispatch(request))
            {
                // Dispatch failed after the removal was committed, so the reservation is released
                // and the one item is put back when its prefab is known.
                Server.Release(request.Id);
                if (food != null)
                {
                    // The request cannot be served, and the food goes back rather than vanishing.
                    // A full inventory loses it, which is logged.
                    Refund(source, food, request);
                }
                else
                {
                    NativeFeeding.Warn("take " + request.Id + " refund failed; one " + request.ItemName + " was removed");
                }
            }
            else
            {
                try
                {
                    // The timestamp only serves a display, so a failure here is logged and never
                    // undoes the meal already sent.
                    source.m_nview.GetZDO().Set("shepherd.last_feed_sent", Herd.Now.Ticks);
                }
                catch (Exception e)
                {
                    NativeFeeding.Warn("feed display timestamp: " + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Whether the meal can reach its animal at all. A remote ZDO is left to its owner; a
        /// local one must have a live instance with its AI, otherwise the food is kept.
        /// </summary>
        private static bool Reachable(TakeRequest request)
        {
            ZDOID id = new ZDOID(request.Animal.User, request.Animal.Id);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            TakeRoute route = TakeRouting.ForMeal(zdo != null, zdo != null ? zdo.GetOwner() : 0L, LocalPeer);
            // A remote animal is trusted to its owner; a local one needs a live instance with a
            // MonsterAI, because the meal is applied to that component directly.
            if (route == TakeRoute.Remote)
            {
                return true;
            }

            if (route != TakeRoute.Local || zdo == null || ZNetScene.instance == null)
            {
                return false;
            }

            ZNetView local = ZNetScene.instance.FindInstance(zdo);
            return local != null && local.GetComponent<MonsterAI>() != null;
        }

        /// <summary>
        /// Counted by stack rather than by slot so removal failure cannot be masked by another
        /// slot of the same prefab already holding the item.
        /// </summary>
        private static int Stacks(Inventory inventory, string shared)
        {
            if (inventory == null || string.IsNullOrEmpty(shared))
            {
                return 0;
            }

            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name == shared)
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        /// <summary>
        /// Delivers a grant to the animal's owner, locally or over ZRoutedRpc. False means the
        /// animal could not be reached.
        /// </summary>
        private static bool Dispatch(TakeRequest request)
        {
            MealMessage meal = new MealMessage(request.Id, request.ItemName);
            ZDOID animal = new ZDOID(request.Animal.User, request.Animal.Id);
            ZDO animalZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(animal) : null;
            switch (TakeRouting.ForMeal(animalZdo != null, animalZdo != null ? animalZdo.GetOwner() : 0L, LocalPeer))
            {
                case TakeRoute.Local:
                    ZNetView local = animalZdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(animalZdo) : null;
                    MonsterAI ai = local != null ? local.GetComponent<MonsterAI>() : null;
                    if (ai == null)
                    {
                        return false;
                    }
                    Apply(ai, meal);
                    return true;
                case TakeRoute.Remote:
                    // Routed to the animal's owner peer, addressed by the animal's ZDO id, so the
                    // handler registered on that view receives it.
                    ZRoutedRpc.instance.InvokeRoutedRPC(animalZdo.GetOwner(), animal, "shepherd.meal", TakeCodec.Encode(meal));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Puts a food back when the animal could not be fed.</summary>
        private static void Refund(Container source, ItemDrop food, TakeRequest request)
        {
            Inventory inventory = source != null ? source.GetInventory() : null;
            if (inventory == null || food == null || food.m_itemData == null)
            {
                return;
            }

            // A clone with a stack of 1 returns exactly one item without changing the shared
            // prefab data.
            ItemDrop.ItemData data = food.m_itemData.Clone();
            data.m_dropPrefab = food.gameObject;
            data.m_stack = 1;
            // A full inventory refuses the item, and the loss is logged as a warning.
            if (inventory.AddItem(data))
            {
                NativeFeeding.Verbose("take " + request.Id + " refunded: animal was not reachable");
            }
            else
            {
                NativeFeeding.Warn("take " + request.Id + " refund failed; one " + request.ItemName + " was removed");
            }
        }

        private static void ReceiveMeal(MonsterAI ai, string payload)
        {
            MealMessage meal;
            if (!TakeCodec.TryDecodeMeal(payload, out meal) || meal == null)
            {
                return;
            }

            Apply(ai, meal);
        }

        /// <summary>Consume on the animal's owner. Give-up and transient outcomes act on nothing.</summary>
        private static void Apply(MonsterAI ai, MealMessage meal)
        {
            if (ai == null)
            {
                return;
            }

            ZNetView netView = ai.m_nview;
            if (netView == null || !netView.IsValid())
            {
                return;
            }

            // Only an Apply decision feeds the animal; the requester also checks this peer owns
            // the view, so a duplicate or stale meal is ignored.
            if (Requester.OnMeal(meal, IdOf(netView), netView.IsOwner(), Now) != MealDecision.Apply)
            {
                return;
            }

            // The source mapping ends with the request, so a later request with the same id does
            // not reuse this container.
            Sources.Remove(meal.Id);

            ItemDrop food = FoodPrefab(meal.ItemName);
            // An unknown prefab name still counts as a finished request but produces no effects.
            if (food == null)
            {
                return;
            }

            // The marker before the handler orders the refresh about it, whether the callback or
            // the catch-up finds the material.
            YoungFeeding.Stamp(ai);

            // The native path: the animal's own consume subscription.
            ai.m_onConsumedItem?.Invoke(food);

            Humanoid humanoid = ai.m_character as Humanoid;
            if (humanoid != null)
            {
                humanoid.m_consumeItemEffects.Create(ai.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }

            if (ai.m_animator != null)
            {
                ai.m_animator.SetTrigger("consume");
            }

            NativeFeeding.Verbose(Utils.GetPrefabName(ai.gameObject) + " ate one " + meal.ItemName);
        }

        public static ItemDrop FoodPrefab(string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>Called per tick so a cancelled or vanished request still expires.</summary>
        public static void Expire()
        {
            // No requester yet means nothing is pending; the Requester property is not used here
            // so a tick does not create one.
            if (requester == null)
            {
                return;
            }

            requester.Expire(Now);
        }

        /// <summary>
        /// End of a world. The registrations go back so a reload cannot find them occupied by a
        /// dead plugin's delegate.
        /// </summary>
        public static void Release()
        {
            YoungFeeding.Release();

            foreach (Lease lease in Leases)
            {
                ZNetView view;
                if (lease.View.TryGetTarget(out view) && view != null)
                {
                    RoutedMethodBase current;
                    // The entry is removed only when it is still the handler this lease added; a
                    // handler another party put there after us is kept.
                    if (view.m_functions.TryGetValue(lease.Hash, out current) && current == lease.Handler)
                    {
                        view.m_functions.Remove(lease.Hash);
                    }
                }
            }

            Leases.Clear();
            Sources.Clear();
            // Cleared here and rebuilt on the next use, so a new world starts with no pending
            // requests.
            requester = null;
        }
    }
}
