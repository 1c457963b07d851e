// Stand-in for Unity's UnityEngine (not the real engine): physics components with no simulation; queries test enabled BoxColliders' world boxes.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }
    public enum RigidbodyInterpolation { Interpolate = 1 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    // Holds its settings; position and rotation go straight to the transform.
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// This moves the transform at once, and MoveRotation does the same for rotation. In the
        /// engine, moving a kinematic body this way takes effect during the next physics step,
        /// interpolated if that is set.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // The Rigidbody on this object or its nearest ancestor.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t is not null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>
        /// MeshCollider and any other collider without an override report a zero-size box at the
        /// transform position here, where the engine's bounds enclose the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // World box of a local box (centre, size) under this transform.
        internal void WorldBox(Vector3 center, Vector3 size, out Vector3 worldCenter, out Quaternion rot, out Vector3 half)
        {
            Vector3 s = transform.lossyScale;
            worldCenter = transform.TransformPoint(center);
            rot = transform.rotation;
            half = new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f;
        }

        internal Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            WorldBox(center, size, out Vector3 c, out Quaternion rot, out Vector3 half);
            Vector3 ax = rot * new Vector3(half.x, 0f, 0f), ay = rot * new Vector3(0f, half.y, 0f), az = rot * new Vector3(0f, 0f, half.z);
            var e = new Vector3(
                MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x),
                MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y),
                MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
            return new Bounds(c, e * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldBox(center, size, out Vector3 c, out Quaternion rot, out Vector3 half);
            Vector3 p = Quaternion.Inverse(rot) * (position - c);
            p = new Vector3(Math.Clamp(p.x, -half.x, half.x), Math.Clamp(p.y, -half.y, half.y), Math.Clamp(p.z, -half.z, half.z));
            return c + rot * p;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
                size[direction] = MathF.Max(height, radius * 2f);
                return WorldBounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// This is always false here, as there is no setter, while the engine lets convex be set.
        /// </summary>
        public bool convex { get; }
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;

        // Nothing is simulated, so there are no collisions to ignore.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        // Colliders the sphere already overlaps at the start come back with distance 0, as the engine reports them.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (BoxCollider box in Candidates(layerMask, queryTriggerInteraction))
                if ((box.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(box);
            return new Il2CppReferenceArray<Collider>(found.ToArray());
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (RaycastHit h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        /// <summary>
        /// Only BoxColliders are ever returned here, so casts and overlaps never hit capsule or
        /// mesh colliders, unlike in the engine.
        /// </summary>
        private static IEnumerable<BoxCollider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // The global setting is the engine's default: queries hit triggers.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Object o in Object.Snapshot())
            {
                if (o is not BoxCollider box || box.m_Destroyed || !box.enabled || box.gameObject is null) continue;
                if (!box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && !triggers) continue;
                yield return box;
            }
        }

        // A sphere swept along the ray, tested against each box grown by the radius.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q, bool keepStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (BoxCollider box in Candidates(layerMask, q))
            {
                box.WorldBox(box.center, box.size, out Vector3 c, out Quaternion rot, out Vector3 half);
                Quaternion inv = Quaternion.Inverse(rot);
                Vector3 o = inv * (origin - c), d = inv * dir;
                // Growing the box by the radius on each axis leaves sharp corners. Near edges and
                // corners this reports hits, and shorter distances, that the engine's rounded
                // sphere sweep would miss or place further along.
                Vector3 h = half + Vector3.one * radius;
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (MathF.Abs(d[i]) < 1e-9f)
                    {
                        miss = MathF.Abs(o[i]) > h[i];
                        continue;
                    }
                    float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    tMin = MathF.Max(tMin, t1);
                    tMax = MathF.Min(tMax, t2);
                    miss = tMin > tMax;
                }
                if (miss || tMax < 0f) continue;
                if (tMin < 0f)
                {
                    if (keepStartOverlaps) hits.Add(new RaycastHit { distance = 0f, collider = box });
                    continue;
                }
                if (tMin > maxDistance) continue;
                hits.Add(new RaycastHit { distance = tMin, collider = box });
            }
            return hits;
        }
    }
}
