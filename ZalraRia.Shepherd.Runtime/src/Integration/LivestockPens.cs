/*
 * Keeps a main-thread registry of livestock pens and answers which pen holds a world position.
 * Each pen is a networked view with a local box and a herd limit. External callers reach
 * RegisterPen and PenOf through a capability tuple; breeding code asks Maximum, HoldsMoving and
 * Count for pen-scoped limits and headcounts. EnterCount marks the parent being counted, so
 * TryNativeCount can replace a native range count with a pen count for that parent's own query
 * only. Stale pens are pruned on each lookup, and disposing a pen handle unregisters the pen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Pens;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Breeding;
using HarmonyLib;
using UnityEngine;
namespace ZalraRia.Shepherd.Runtime.Integration
{
    public static class LivestockPens
    {
        public const string Id = "cyribex.livestock.pens";
        /// <summary>
        /// Captured by the type initializer, so the thread that first touches this class is the
        /// only one MainThread accepts.
        /// </summary>
        private static readonly int thread = Thread.CurrentThread.ManagedThreadId;
        private static readonly List<Pen> pens = new List<Pen>();
/// <summary>
/// Per-thread parent whose count is being redirected; CountScope sets and restores it, and null
/// means no redirection.
/// </summary>
[ThreadStatic] private static Procreation counting;
        public static void Register(ProductRegistration registration)
        {
            // The capability value pairs a registration function that returns a disposable handle
            // with a lookup that returns view, limit and moving flag, or null when no pen covers
            // the point.
            registration.AddCapability(Id, new Version(1, 0), Tuple.Create<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>>(RegisterPen, PenOf));
        }
        private static void MainThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != thread)
                throw new InvalidOperationException("Pens require the native main thread.");
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        private static void Prune() => pens.RemoveAll(p => p.Disposed || !p.Valid);
        public static IDisposable RegisterPen(ZNetView view, Bounds box, int herdLimit)
        {
            MainThread(); Prune();
            // Rejects non-finite or non-positive sizes and boxes whose squared size exceeds 16384
            // (a diagonal over 128). It also rejects herd limits outside 0 to 1000, a registry
            // already holding 256 pens, and a view that is already registered.
            if (!Plugin.Ready || view == null || !view.IsValid() || ZNet.instance == null ||
                !Finite(box.center) || !Finite(box.size) || box.size.x <= 0f || box.size.y <= 0f || box.size.z <= 0f ||
                box.size.sqrMagnitude > 16384f || herdLimit < 0 || herdLimit > 1000 || pens.Count >= 256 ||
                pens.Any(p => p.View == view))
                throw new ArgumentException("Invalid or duplicate pen registration.");
            Pen pen = new Pen(view, box, herdLimit, ZNet.instance);
            pens.Add(pen);
            return pen;
        }
        private static Pen Find(Vector3 position)
        {
            MainThread(); Prune();
            if (!Plugin.Ready || !NativeBreeding.HerdOn || !Finite(position))
                return null;
            // Where pens overlap, the smallest volume wins, and ties are ordered by the ZDO id
            // text so the result does not depend on registration order. Example: a 4x3x4 pen
            // (volume 48) inside a 10x3x10 pen (volume 300) owns the points it covers.
            return pens.Where(p => p.Contains(position)).OrderBy(p => p.Box.size.x * p.Box.size.y * p.Box.size.z)
                .ThenBy(p => p.View.GetZDO().m_uid.ToString(), StringComparer.Ordinal).FirstOrDefault();
        }
        public static Tuple<ZNetView, int, bool> PenOf(Vector3 position) { Pen pen = Find(position); return pen == null ? null : Tuple.Create(pen.View, pen.Limit, pen.Moving); }
        internal static int Maximum(Procreation parent, int fallback)
        {
            // With pen mode off the caller's fallback stands; otherwise PenCapacity combines the
            // fallback with the containing pen's limit, or with null outside any pen.
            if (!ShepherdSettings.PenMode.Value)
                return fallback;
            Pen pen = Find(parent.transform.position);
            return PenCapacity.Maximum(fallback, pen?.Limit);
        }
        internal static bool HoldsMoving(Procreation parent) => NativeBreeding.HerdOn && ShepherdSettings.PauseMovingShips.Value && Find(parent.transform.position)?.Moving == true;
        internal static int? Count(GameObject prefab, Vector3 position)
        {
            if (!ShepherdSettings.PenMode.Value || prefab == null)
                return null;
            Pen pen = Find(position);
            if (pen == null)
                return null;
            string name = Utils.GetPrefabName(prefab);
            // Creatures are counted among live AI instances and other prefabs among objects tagged
            // spawned; both are matched by prefab name and by position inside this pen.
            if (prefab.GetComponent<BaseAI>() != null)
                return BaseAI.BaseAIInstances.Count(ai => ai != null && Utils.GetPrefabName(ai.gameObject) == name && pen.Contains(ai.transform.position));
            return GameObject.FindGameObjectsWithTag("spawned").Count(item => item != null && Utils.GetPrefabName(item) == name && pen.Contains(item.transform.position));
        }
        internal static IDisposable EnterCount(Procreation parent) => new CountScope(parent);
        internal static bool TryNativeCount(GameObject prefab, Vector3 position, float range, bool eventOnly, bool procreationOnly, out int count)
        {
            count = 0;
            Procreation current = counting;
            // Answers only for the parent in the innermost CountScope. The query must be that
            // parent's own total-range check at its own position (within 0.01 units) for its own
            // or its offspring prefab. Returning false lets the native count run.
            if (current == null || !NativeBreeding.HerdOn || eventOnly || procreationOnly || range != current.m_totalCheckRange ||
                (position - current.transform.position).sqrMagnitude > .0001f ||
                (prefab != current.m_myPrefab && prefab != current.m_offspringPrefab))
                return false;
            int? result = Count(prefab, position);
            if (!result.HasValue)
                return false;
            count = result.Value;
            return true;
        }
        public static void Clear() { foreach (Pen pen in pens) pen.Disposed = true; pens.Clear(); counting = null; }

        private sealed class CountScope : IDisposable
        {
            private readonly Procreation parent, previous;
            private bool disposed;
            internal CountScope(Procreation parent)
            {
                this.parent = parent;
                previous = counting;
                counting = parent;
            }
            public void Dispose()
            {
                if (disposed)
                    return;
                disposed = true;
                // Restores the previous parent only while this scope is still current, so
                // disposing scopes out of order does not overwrite a newer scope.
                if (counting == parent)
                    counting = previous;
            }
        }

        private sealed class Pen : IDisposable
        {
            internal readonly ZNetView View;
            internal readonly Bounds Box;
            internal readonly int Limit;
            private readonly ZNet network;
            internal bool Disposed;
            internal Pen(ZNetView view, Bounds box, int limit, ZNet network)
            {
                View = view; Box = box; Limit = limit; this.network = network;
            }
            /// <summary>
            /// A pen becomes invalid once its view is gone or the network instance has been
            /// replaced since it was registered.
            /// </summary>
            internal bool Valid => View != null && View.IsValid() && ReferenceEquals(ZNet.instance, network);
            /// <summary>
            /// The point is tested in the view's local space, so the box follows the view's
            /// position, rotation and scale.
            /// </summary>
            internal bool Contains(Vector3 position) => Valid && Box.Contains(View.transform.InverseTransformPoint(position));
            /// <summary>
            /// A ship pen counts as moving when its speed exceeds 1 unit per second (squared
            /// velocity over 1).
            /// </summary>
            internal bool Moving => View.GetComponent<Ship>() is Ship ship && ship.m_body != null && ship.m_body.linearVelocity.sqrMagnitude > 1f;
            public void Dispose()
            {
                MainThread();
                if (Disposed)
                    return;
                Disposed = true;
                pens.Remove(this);
            }
        }
    }
}
