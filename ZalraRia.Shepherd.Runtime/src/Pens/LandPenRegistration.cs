/*
 * Component on each land-pen instance that keeps one pen lease in LivestockPens matching the
 * current capacity, session generation, network instance and scale. Update checks every half
 * second and replaces the lease when any of these changed. It releases the lease whenever the
 * feature is inactive, herding is off or the view is invalid. Disabling or destroying the
 * component also releases the lease.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Integration;
using ZalraRia.Shepherd.Runtime.Breeding;
using UnityEngine;
namespace ZalraRia.Shepherd.Runtime.Pens
{
    internal sealed class LandPenRegistration : MonoBehaviour
    {
        private static readonly HashSet<LandPenRegistration> instances = new HashSet<LandPenRegistration>();
        [SerializeField] internal Bounds LocalBox;
        private ZNetView view;
        private IDisposable lease;
        private long generation = -1;
        private ZNet network;
        private int capacity = -1;
        private Vector3 scale;
        private double next;
        private bool warned;
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            instances.Add(this);
        }
        private void Update()
        {
            // This check runs every frame before the throttle, so a lease is dropped as soon as
            // the feature turns inactive, herding stops or the view becomes invalid.
            if (!LandPenPieces.Active || !NativeBreeding.HerdOn || view == null || !view.IsValid())
            {
                Release();
                return;
            }
            if (Time.realtimeSinceStartupAsDouble < next)
                return;
            next = Time.realtimeSinceStartupAsDouble + .5D;
            int desired = LandPenPieces.Capacity;
            long currentGeneration = Cyribex.Crucible.Plugin.Session.Generation;
            // The existing lease is kept only when every recorded input still matches; any
            // difference drops it and registers anew.
            if (lease != null && capacity == desired && generation == currentGeneration && ReferenceEquals(network, ZNet.instance) && scale == transform.lossyScale)
                return;
            Release();
            try
            {
                lease = LivestockPens.RegisterPen(view, LocalBox, desired);
                capacity = desired;
                generation = currentGeneration;
                network = ZNet.instance;
                scale = transform.lossyScale;
            }
            catch (Exception error)
            {
                if (!warned)
                    LandPenPieces.Warn("land pen registration", error);
                // A failed registration leaves lease null, so it is retried at the next
                // half-second check, and only the first failure is logged.
                warned = true;
            }
        }
        private void Release()
        {
            try { lease?.Dispose(); }
            catch (Exception error)
            {
                if (!warned)
                    LandPenPieces.Warn("land pen disposal", error);
                warned = true;
            }
            lease = null;
            network = null;
        }
        private void OnDisable() { Release(); }
        private void OnDestroy()
        {
            Release();
            instances.Remove(this);
        }
        /// <summary>
        /// Releases every instance's lease but keeps the instances in the set, so their Update can
        /// register again once the feature is active; the loop runs over a copy of the set.
        /// </summary>
        internal static void Clear()
        {
            foreach (LandPenRegistration instance in new List<LandPenRegistration>(instances))
            {
                if (instance != null)
                    instance.Release();
            }
        }
    }
}
