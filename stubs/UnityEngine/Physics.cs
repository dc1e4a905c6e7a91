// Stand-in for Unity's UnityEngine assembly: colliders and queries tested against world-space bounds; no physics engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // World-space box the queries test against; a plain collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !Physics.RayBox(ray.origin, ray.direction, bounds, out float distance, out Vector3 normal)
                || distance > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = distance, normal = normal, point = ray.GetPoint(distance) };
            return true;
        }

        // World bounds of a local box under this collider's transform (position, rotation, lossy scale).
        protected Bounds WorldBox(Vector3 localCenter, Vector3 localSize)
        {
            var half = localSize * 0.5f;
            var result = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                result.Encapsulate(transform.TransformPoint(localCenter + corner));
            }
            return result;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    /// <summary>
    /// Nothing in this stub moves bodies or integrates linearVelocity. It is only a stored value,
    /// unlike Unity's simulated Rigidbody.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal is treated as Collide every time. Unity instead reads
            // Physics.queriesHitTriggers for UseGlobal.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled
                && (layerMask & (1 << c.gameObject.layer)) != 0 && (hitTriggers || !c.isTrigger));
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
            // Hits are sorted nearest first here. Unity's RaycastAll does not guarantee any order
            // for its hits.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SegmentBoxDistance(point0, point1, c.bounds) <= radius).ToArray();

        // Slab test; a ray starting inside the box does not hit it (as in Unity).
        internal static bool RayBox(Vector3 origin, Vector3 direction, Bounds box, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            if (direction.sqrMagnitude < 1e-12f || box.Contains(origin)) return false;
            Vector3 lo = box.min, hi = box.max;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axisNear = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis], d = direction[axis];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo[axis] || o > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - o) / d, t2 = (hi[axis] - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; axisNear = axis; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar || tFar < 0f) return false;
            }
            if (axisNear < 0 || tNear < 0f) return false;
            distance = tNear;
            var n = Vector3.zero;
            n[axisNear] = direction[axisNear] > 0f ? -1f : 1f;
            normal = n;
            return true;
        }

        // Distance from a segment to a box; convex in t, so a ternary search finds the minimum.
        private static float SegmentBoxDistance(Vector3 a, Vector3 b, Bounds box)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.SqrDistance(Vector3.Lerp(a, b, m1)) <= box.SqrDistance(Vector3.Lerp(a, b, m2))) hi = m2;
                else lo = m1;
            }
            return (float)Math.Sqrt(box.SqrDistance(Vector3.Lerp(a, b, (lo + hi) * 0.5f)));
        }
    }
}
