// Stand-in for the Unity engine (UnityEngine): box and sphere colliders, raycasts, Rigidbody, layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal, Ignore, Collide
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        [field: SerializeField]
        public bool enabled { get; set; } = true;

        [field: SerializeField]
        public bool isTrigger { get; set; }

        internal override void Register(bool add) => Track(all, this, add);

        // Distance along the (unit) ray to where it enters this collider; a ray that starts inside reports
        // a hit only when startInside is asked for (Unity's raycasts skip colliders they start in).
        internal virtual bool Intersect(Vector3 origin, Vector3 direction, bool startInside, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField]
        public Vector3 center { get; set; }

        [field: SerializeField]
        public Vector3 size { get; set; } = Vector3.one;

        // Slab test in the box's own space, where it is axis-aligned; the ray parameter is the same in both
        // spaces because the direction is carried over as a vector.
        internal override bool Intersect(Vector3 origin, Vector3 direction, bool startInside, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(direction);
            Vector3 half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -half[i] || o[i] > half[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                }
                exit = Math.Min(exit, t2);
            }
            if (enter > exit || exit < 0f || axis < 0)
            {
                return false;
            }
            if (enter < 0f)
            {
                if (!startInside)
                {
                    return false;
                }
                enter = 0f;
            }
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = d[axis] > 0f ? -1f : 1f;
            // Normals go to world space through the inverse transpose.
            normal = toLocal.transpose.MultiplyVector(localNormal).normalized;
            distance = enter;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField]
        public Vector3 center { get; set; }

        [field: SerializeField]
        public float radius { get; set; } = 0.5f;

        // A sphere stays round under scale: its radius grows with the largest scale axis.
        internal override bool Intersect(Vector3 origin, Vector3 direction, bool startInside, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 scale = transform.lossyScale;
            float r = Math.Abs(radius) * Mathf.Max(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z));
            Vector3 c = transform.TransformPoint(center), oc = origin - c;
            float b = Vector3.Dot(oc, direction), k = oc.sqrMagnitude - r * r;
            if (k <= 0f)
            {
                if (!startInside)
                {
                    return false;
                }
                normal = -direction;
                return true;
            }
            float discriminant = b * b - k;
            if (b > 0f || discriminant < 0f)
            {
                return false;
            }
            distance = -b - (float)Math.Sqrt(discriminant);
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int AllLayers = ~0;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, HitTriggers(queryTriggerInteraction), null, false, out hitInfo, null);
        }

        // Every hit along the ray, in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Cast(origin, direction, maxDistance, layerMask, HitTriggers(queryTriggerInteraction), null, false, out RaycastHit _, hits);
            return hits.ToArray();
        }

        private static bool HitTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        // Only enabled colliders on active objects; skip excludes a body's own colliders.
        internal static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, bool hitTriggers, Transform skip, bool startInside, out RaycastHit closest, List<RaycastHit> all)
        {
            closest = default(RaycastHit);
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f)
            {
                return false;
            }
            bool found = false;
            foreach (Collider collider in Collider.all)
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (collider.isTrigger && !hitTriggers) || (layerMask & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }
                if (skip != null && IsUnder(collider.transform, skip))
                {
                    continue;
                }
                if (!collider.Intersect(origin, d, startInside, out float distance, out Vector3 normal) || distance > maxDistance)
                {
                    continue;
                }
                RaycastHit hit = new RaycastHit { point = origin + d * distance, normal = normal, distance = distance, collider = collider };
                all?.Add(hit);
                if (!found || distance < closest.distance)
                {
                    closest = hit;
                    found = true;
                }
            }
            return found;
        }

        private static bool IsUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (t == root)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Rigidbody : Component
    {
        private static readonly List<Rigidbody> bodies = new List<Rigidbody>();

        public Vector3 velocity { get; set; }

        /// <summary>
        /// Step never reads mass, whereas in Unity mass sets how a body responds to forces and
        /// collisions; gravity alone accelerates every mass equally in both.
        /// </summary>
        [field: SerializeField]
        public float mass { get; set; } = 1f;

        [field: SerializeField]
        public bool useGravity { get; set; } = true;

        [field: SerializeField]
        public bool isKinematic { get; set; }

        internal override void Register(bool add) => Track(bodies, this, add);

        // One fixed step: gravity, then a move along the velocity that ends, at rest, on the first solid
        // collider of another object in the way.
        internal static void Step(float dt)
        {
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (body.destroyed || body.isKinematic || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (body.useGravity)
                {
                    body.velocity += Physics.gravity * dt;
                }
                Vector3 move = body.velocity * dt;
                float length = move.magnitude;
                if (length == 0f)
                {
                    continue;
                }
                Transform t = body.transform;
                // Only the body's pivot point is cast, with its own colliders skipped, so the
                // pivot ends on the surface and the body's own shape can sink into the other
                // collider; Unity resolves contacts against the whole collider shape.
                if (Physics.Cast(t.position, move, length, Physics.AllLayers, false, t, true, out RaycastHit hit, null))
                {
                    t.position = hit.point;
                    body.velocity = Vector3.zero;
                }
                else
                {
                    t.position += move;
                }
            }
        }
    }
}
