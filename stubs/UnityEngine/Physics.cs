// Stand-in for Unity's physics: not Unity; only what the mod calls. Colliders are plain convex shapes
// (box, sphere, capsule; a mesh collider uses its bounds); queries test them geometrically.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);

        public bool Intersects(Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider Hit;

        public Collider collider => Hit;
        public Transform transform => Hit ? Hit.transform : null;
        public Rigidbody rigidbody => Hit ? Hit.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        // the game's layer table (index = layer)
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
                "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", null, "smoke", "LayerMask"
            };
            Array.Copy(table, Names, table.Length);
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0)
                    mask |= 1 << l;
            }
            return mask;
        }
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity, useGravity and mass change only through the setters and AddForce; nothing here
        /// moves the body, while Unity's physics step moves it by its velocity and by gravity.
        /// </summary>
        public Vector3 velocity { get; set; }
        // Unity 6's name for velocity
        public Vector3 linearVelocity
        {
            get => velocity;
            set => velocity = value;
        }

        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Sets the transform at once; Unity moves the body there during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // The velocity changes at once (Force adds force * fixedDeltaTime / mass, Impulse adds
            // force / mass); Unity gathers the forces and applies them at the next physics step.
            velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / Mathf.Max(mass, 1e-4f) : force * Time.fixedDeltaTime / (mode == ForceMode.Acceleration ? 1f : Mathf.Max(mass, 1e-4f));
        }
    }

    public abstract class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // the nearest point of the shape to p (p itself when inside)
        public abstract Vector3 ClosestPoint(Vector3 position);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public abstract Bounds bounds { get; }

        // world corners of a local box, as bounds
        internal Bounds BoxBounds(Vector3 center, Vector3 size)
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var c = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(c, size)));
            }
            return b;
        }

        internal bool Queryable(int mask, QueryTriggerInteraction q) =>
            !Destroyed && _enabled && gameObject.activeInHierarchy && (mask & (1 << gameObject.layer)) != 0
            && !(isTrigger && q == QueryTriggerInteraction.Ignore);

        internal bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, 0f, maxDistance, out hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => BoxBounds(center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 h = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return transform.TransformPoint(local + center);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z
        public int direction { get; set; } = 1;

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(s[direction]);
            float across = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != direction)
                    across = Mathf.Max(across, Mathf.Abs(s[i]));
            }
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.TransformDirection(axis);
            a = c - w * half;
            b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * 2f * r);
                box.Encapsulate(b + Vector3.one * r);
                box.Encapsulate(b - Vector3.one * r);
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 c = a + ab * t;
            Vector3 d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    // a mesh collider is treated as the box of its stand-in local bounds (settable: LocalBounds)
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        // stand-in-only: the local box this collider fills
        public Bounds LocalBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        public override Bounds bounds => BoxBounds(LocalBounds.center, LocalBounds.size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(LocalBounds.ClosestPoint(local));
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => c.Queryable(mask, q)).ToArray();

        // sweeps a sphere of radius r from origin along dir (normalized) against one collider, by sphere tracing
        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float r, float max, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            float t = 0f;
            for (int i = 0; i < 256 && t <= max; i++)
            {
                Vector3 p = origin + dir * t;
                Vector3 q = c.ClosestPoint(p);
                float d = (p - q).magnitude - r;
                if (d <= 1e-4f)
                {
                    if (i == 0 && r <= 0f)
                        return false;
                    hit.Hit = c;
                    hit.distance = t;
                    hit.point = i == 0 ? Vector3.zero : q;
                    Vector3 n = p - q;
                    hit.normal = i == 0 || n.sqrMagnitude < 1e-12f ? -dir : n.normalized;
                    return true;
                }
                t += Mathf.Max(d, 1e-3f);
            }
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            // Rays stop at 1e5 units and each cast takes at most 256 steps, so a far or grazing
            // hit can be missed, where Unity's ray has neither limit.
            float max = Mathf.Min(maxDistance, 1e5f);
            foreach (Collider c in All(layerMask, q))
            {
                if (Cast(c, origin, direction, 0f, max, out RaycastHit h))
                    hits.Add(h);
            }
            // Sorted nearest first, while Unity gives RaycastAll hits in no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            float max = Mathf.Min(maxDistance, 1e5f);
            foreach (Collider c in All(layerMask, q))
            {
                if (Cast(c, origin, direction, radius, max, out RaycastHit h))
                    hits.Add(h);
            }
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Unity's SphereCast does not report colliders the sphere already overlaps at its
            // start; this one can return such a collider at distance 0 with a zero point, because
            // SphereCastAll keeps those hits.
            RaycastHit[] hits = SphereCastAll(origin, radius, direction, maxDistance, layerMask, q).OrderBy(h => h.distance).ToArray();
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All(layerMask, q).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        // convex overlap by alternating projections between the box and each collider
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
                orientation = Quaternion.identity;
            Quaternion inv = Quaternion.Inverse(orientation);
            Vector3 BoxPoint(Vector3 p)
            {
                Vector3 l = inv * (p - center);
                l = new Vector3(Mathf.Clamp(l.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(l.y, -halfExtents.y, halfExtents.y),
                    Mathf.Clamp(l.z, -halfExtents.z, halfExtents.z));
                return center + orientation * l;
            }
            var found = new List<Collider>();
            foreach (Collider c in All(layerMask, q))
            {
                Vector3 a = center;
                for (int i = 0; i < 32; i++)
                {
                    Vector3 b = c.ClosestPoint(a);
                    Vector3 next = BoxPoint(b);
                    if ((next - b).sqrMagnitude < 1e-8f)
                    {
                        found.Add(c);
                        break;
                    }
                    if ((next - a).sqrMagnitude < 1e-12f)
                        break;
                    a = next;
                }
            }
            return found.ToArray();
        }
    }
}
