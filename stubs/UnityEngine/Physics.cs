// Stand-in for the engine's physics (UnityEngine Physics queries, Collider, BoxCollider, SphereCollider, Rigidbody): axis-aligned shapes, no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract Bounds bounds { get; }

        internal abstract Vector3 ClosestPoint(Vector3 point);

        /// <summary>
        /// Sweeps the segment from start to start + segment, grown by radius, along direction (a
        /// unit vector). A sweep that starts inside gives distance 0.
        /// </summary>
        internal abstract bool Sweep(Vector3 start, Vector3 segment, float radius, Vector3 direction,
            out float distance, out Vector3 normal);

        /// <summary>
        /// Distance from the segment a..b to the shape; 0 or less when they overlap.
        /// </summary>
        internal abstract float Distance(Vector3 a, Vector3 b);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                // These bounds ignore the transform's rotation, so a rotated box keeps its
                // unrotated extent, while the engine's bounds enclose the rotated box.
                Vector3 scale = transform.lossyScale;
                Vector3 extent = Vector3.Scale(size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
                return new Bounds(transform.position + Vector3.Scale(scale, center), extent);
            }
        }

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Bounds b = bounds;
            return Vector3.Min(Vector3.Max(p, b.min), b.max);
        }

        internal override bool Sweep(Vector3 start, Vector3 segment, float radius, Vector3 direction,
            out float distance, out Vector3 normal)
        {
            // The box grown by the swept shape (its segment and radius), met by the start point.
            Bounds b = bounds;
            Vector3 grow = Vector3.one * radius;
            Vector3 min = b.min - Vector3.Max(Vector3.zero, segment) - grow;
            Vector3 max = b.max - Vector3.Min(Vector3.zero, segment) + grow;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            distance = 0f;
            normal = -direction;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (start[i] < min[i] || start[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - start[i]) / direction[i], t2 = (max[i] - start[i]) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || exit < 0f) return false;
            if (enter < 0f || axis < 0) return true;
            distance = enter;
            normal = Vector3.zero;
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            return true;
        }

        internal override float Distance(Vector3 a, Vector3 b)
        {
            // The distance to a box is convex along the segment, so a ternary search finds its least.
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Gap(Vector3.Lerp(a, b, m1)) <= Gap(Vector3.Lerp(a, b, m2))) hi = m2; else lo = m1;
            }
            return Gap(Vector3.Lerp(a, b, lo));
        }

        private float Gap(Vector3 p) => (ClosestPoint(p) - p).magnitude;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        private Vector3 WorldCenter => transform.position + Vector3.Scale(transform.lossyScale, center);

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 offset = p - WorldCenter;
            return offset.magnitude <= WorldRadius ? p : WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool Sweep(Vector3 start, Vector3 segment, float radius, Vector3 direction,
            out float distance, out Vector3 normal)
        {
            Vector3 from = Physics.ClosestOnSegment(start, start + segment, WorldCenter);
            Vector3 offset = from - WorldCenter;
            float reach = WorldRadius + radius;
            distance = 0f;
            normal = -direction;
            float c = offset.sqrMagnitude - reach * reach;
            if (c <= 0f) return true;
            float half = Vector3.Dot(offset, direction), disc = half * half - c;
            if (half > 0f || disc < 0f) return false;
            distance = -half - (float)Math.Sqrt(disc);
            normal = (from + direction * distance - WorldCenter).normalized;
            return true;
        }

        internal override float Distance(Vector3 a, Vector3 b) =>
            (Physics.ClosestOnSegment(a, b, WorldCenter) - WorldCenter).magnitude - WorldRadius;
    }

    public sealed class Rigidbody : Component
    {
        private Vector3 impulse;
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float step = Time.fixedDeltaTime;
            switch (mode)
            {
                case ForceMode.Force: impulse += force * (step / mass); break;
                case ForceMode.Acceleration: impulse += force * step; break;
                case ForceMode.Impulse: impulse += force / mass; break;
                default: impulse += force; break;
            }
        }

        internal void Step(float seconds)
        {
            if (!isKinematic)
            {
                // No gravity is applied here, while an engine Rigidbody with its default
                // useGravity also gains Physics.gravity each step.
                velocity = (velocity + impulse) * Mathf.Clamp01(1f - drag * seconds);
                position += velocity * seconds;
            }
            impulse = Vector3.zero;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) =>
            ignoredLayers[layer1, layer2] = ignoredLayers[layer2, layer1] = ignore;

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float length = ab.sqrMagnitude;
            return length < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length);
        }

        /// <summary>
        /// UseGlobal always lets triggers through here and only Ignore drops them, while the engine
        /// decides UseGlobal from Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers) =>
            colliders.ToArray().Where(c => c.enabled && !c.destroyed && c.gameObject.activeInHierarchy &&
                (layerMask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));

        /// <summary>
        /// Every collider the swept segment meets within maxDistance. A ray (no segment, no radius)
        /// does not report a collider it starts inside; a sweep reports it at distance 0.
        /// </summary>
        private static RaycastHit[] Cast(Vector3 start, Vector3 segment, float radius, Vector3 direction,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            bool ray = radius <= 0f && segment.sqrMagnitude <= 0f;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, triggers))
            {
                if (!c.Sweep(start, segment, radius, direction, out float distance, out Vector3 normal) ||
                    distance > maxDistance || (ray && distance <= 0f))
                    continue;
                Vector3 moved = start + direction * distance;
                Vector3 near = ClosestOnSegment(moved, moved + segment, c.ClosestPoint(moved + segment * 0.5f));
                hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = c.ClosestPoint(near) });
            }
            return hits.ToArray();
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, Vector3.zero, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, Vector3.zero, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, Vector3.zero, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(point1, point2 - point1, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(point0, point1) <= radius).ToArray(), results);

        /// <summary>
        /// Integrates each moving body's velocity into its position, with its linear drag.
        /// </summary>
        internal static void Step(float seconds)
        {
            foreach (Rigidbody body in bodies.ToArray())
                if (!body.destroyed && body.gameObject.activeInHierarchy) body.Step(seconds);
        }
    }
}
