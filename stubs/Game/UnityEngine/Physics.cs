// Stands in for the engine's physics (UnityEngine): colliders, Rigidbody, Collision and the Physics queries, answered from the live colliders.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Has no Force member, unlike Unity's ForceMode, which also offers Force: the force over one
    /// fixed step, divided by the mass.
    /// </summary>
    public enum ForceMode { Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    /// <summary>A collider; the shapes below give it a surface. Queries see it while it is enabled and its object is active.</summary>
    public class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();
        private static readonly Dictionary<int, Collider> byId = new Dictionary<int, Collider>();

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest one above it.</summary>
        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);

        /// <summary>The world-aligned box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The point of the collider nearest to `position` (the position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        /// <summary>Signed distance from p to the surface (negative inside); no shape is never reached.</summary>
        internal virtual float Distance(Vector3 p) => float.PositiveInfinity;

        internal virtual Vector3 Closest(Vector3 p) => transform.position;

        /// <summary>The outward normal at a point on the surface.</summary>
        internal virtual Vector3 Normal(Vector3 surfacePoint) => (surfacePoint - bounds.center).normalized;

        private protected override void Enlist()
        {
            base.Enlist();
            all.Add(this);
            byId[GetInstanceID()] = this;
        }

        private protected override void Delist()
        {
            base.Delist();
            all.Remove(this);
            byId.Remove(GetInstanceID());
        }

        internal static Collider WithId(int id) => byId.TryGetValue(id, out Collider c) ? c : null;

        /// <summary>The colliders a query with this mask and trigger rule sees.</summary>
        internal static List<Collider> Seen(int layerMask, QueryTriggerInteraction triggers)
        {
            var seen = new List<Collider>();
            // UseGlobal lets triggers through just as Collide does, as if
            // Physics.queriesHitTriggers were always true; Unity reads that setting for UseGlobal.
            foreach (Collider c in all)
                if (c.enabled && !(c.gameObject is null) && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & layerMask) != 0
                    && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore)) seen.Add(c);
            return seen;
        }

        /// <summary>Sweeps a sphere of `radius` (0: a ray) from origin along the unit direction; a collider the sweep starts in is not hit.</summary>
        internal bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds b = bounds;
            b.Expand(radius * 2f);
            if (!Enters(origin, direction, b, maxDistance, out float t, out float leaves) || Distance(origin) - radius <= 0f) return false;
            for (int i = 0; i < 256 && t <= leaves; i++)
            {
                Vector3 at = origin + direction * t;
                float d = Distance(at) - radius;
                if (d < 1e-4f)
                {
                    Vector3 point = Closest(at);
                    Vector3 normal = radius > 0f ? (at - point).normalized : Normal(point);
                    if (normal.sqrMagnitude == 0f) normal = -direction;
                    hit = new RaycastHit(point, normal, t, this);
                    return true;
                }
                t += d;
            }
            return false;
        }

        /// <summary>Where a ray enters a box (0 when it starts inside) and leaves it (at most maxDistance), if it meets it.</summary>
        private static bool Enters(Vector3 o, Vector3 d, Bounds b, float maxDistance, out float t, out float leaves)
        {
            leaves = 0f;
            float near = 0f, far = maxDistance;
            Vector3 lo = b.min, hi = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z, da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float la = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z, ha = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Math.Abs(da) < 1e-12f)
                {
                    if (oa < la || oa > ha) { t = 0f; return false; }
                    continue;
                }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Math.Max(near, t1);
                far = Math.Min(far, t2);
                if (near > far) { t = 0f; return false; }
            }
            t = near;
            leaves = far;
            return true;
        }

        /// <summary>True when some point of the segment a–b lies within `radius` of the collider.</summary>
        internal bool NearSegment(Vector3 a, Vector3 b, float radius)
        {
            Bounds box = bounds;
            box.Expand(radius * 2f);
            Vector3 lo = box.min, hi = box.max;
            if (Math.Max(a.x, b.x) < lo.x || Math.Min(a.x, b.x) > hi.x || Math.Max(a.y, b.y) < lo.y || Math.Min(a.y, b.y) > hi.y
                || Math.Max(a.z, b.z) < lo.z || Math.Min(a.z, b.z) > hi.z) return false;
            Vector3 p = OnSegment(a, b, bounds.center);
            for (int i = 0; i < 16; i++)
            {
                Vector3 next = OnSegment(a, b, Closest(p));
                if ((next - p).sqrMagnitude < 1e-10f) break;
                p = next;
            }
            return Distance(p) <= radius;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        private protected static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * MaxAbs(MaxAbs(s.x, s.y), s.z); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override float Distance(Vector3 p) => (p - WorldCenter).magnitude - WorldRadius;

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal override Vector3 Normal(Vector3 surfacePoint) => (surfacePoint - WorldCenter).normalized;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half
        {
            get { Vector3 s = transform.lossyScale; return new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f; }
        }

        /// <summary>p in the box's own frame (origin at its center, axes along its sides).</summary>
        private Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));

        public override Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 h = Half, x = r * Vector3.right * h.x, y = r * Vector3.up * h.y, z = r * Vector3.forward * h.z;
                Vector3 e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y),
                                        Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(transform.TransformPoint(center), e * 2f);
            }
        }

        internal override float Distance(Vector3 p)
        {
            Vector3 q = Local(p), h = Half;
            Vector3 d = new Vector3(Math.Abs(q.x) - h.x, Math.Abs(q.y) - h.y, Math.Abs(q.z) - h.z);
            Vector3 outside = new Vector3(Math.Max(d.x, 0f), Math.Max(d.y, 0f), Math.Max(d.z, 0f));
            return outside.magnitude + Math.Min(Math.Max(d.x, Math.Max(d.y, d.z)), 0f);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 q = Local(p), h = Half;
            if (Math.Abs(q.x) <= h.x && Math.Abs(q.y) <= h.y && Math.Abs(q.z) <= h.z) return p;
            var c = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return transform.TransformPoint(center) + transform.rotation * c;
        }

        internal override Vector3 Normal(Vector3 surfacePoint)
        {
            Vector3 q = Local(surfacePoint), h = Half;
            float dx = Math.Abs(q.x) - h.x, dy = Math.Abs(q.y) - h.y, dz = Math.Abs(q.z) - h.z;
            Vector3 n = dx >= dy && dx >= dz ? new Vector3(Math.Sign(q.x), 0f, 0f)
                      : dy >= dz ? new Vector3(0f, Math.Sign(q.y), 0f) : new Vector3(0f, 0f, Math.Sign(q.z));
            return transform.rotation * n;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule lies along: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The world segment at the capsule's core and its world radius.</summary>
        private void Core(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? Math.Abs(s.x) : direction == 2 ? Math.Abs(s.z) : Math.Abs(s.y);
            float across = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            r = radius * across;
            float half = Math.Max(height * along * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis * half;
            a = c - w;
            b = c + w;
        }

        public override Bounds bounds
        {
            get
            {
                Core(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override float Distance(Vector3 p)
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            return (p - OnSegment(a, b, p)).magnitude - r;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            Vector3 c = OnSegment(a, b, p), d = p - c;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        internal override Vector3 Normal(Vector3 surfacePoint)
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            return (surfacePoint - OnSegment(a, b, surfacePoint)).normalized;
        }
    }

    /// <summary>A mesh collider; the stand-in holds no meshes, so queries never hit it.</summary>
    public class MeshCollider : Collider
    {
        /// <summary>
        /// Only stored: queries never hit a MeshCollider here, convex or not, whereas Unity tests
        /// them against their mesh.
        /// </summary>
        public bool convex { get; set; }
    }

    public struct RaycastHit
    {
        private readonly int colliderId;

        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            colliderId = collider.GetInstanceID();
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider => Collider.WithId(colliderId);

        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public bool isKinematic { get; set; }

        public float mass { get; set; } = 1f;

        /// <summary>
        /// These setters write the transform at once; in Unity, setting Rigidbody.position or
        /// rotation moves the body, and the Transform follows after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>The volume-weighted middle of the colliders that belong to this body (its position when it has none).</summary>
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                float weight = 0f;
                foreach (Collider c in gameObject.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger || !ReferenceEquals(c.attachedRigidbody, this)) continue;
                    Bounds b = c.bounds;
                    float v = Math.Max(b.size.x * b.size.y * b.size.z, 1e-6f);
                    sum += b.center * v;
                    weight += v;
                }
                return weight > 0f ? sum / weight : transform.position;
            }
        }

        /// <summary>Changes the velocity as the force would over one fixed step (or at once, for Impulse/VelocityChange).</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) velocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic) angularVelocity += Change(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>
        /// For torque, Impulse divides by the mass just as it does for force, where Unity divides
        /// torque by the body's inertia tensor; Acceleration and VelocityChange ignore the mass, as
        /// in Unity.
        /// </summary>
        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Impulse: return f / Math.Max(mass, 1e-6f);
                case ForceMode.VelocityChange: return f;
                default: return f * Time.fixedDeltaTime;
            }
        }
    }

    /// <summary>A contact report, filled in by the stand-in game loop.</summary>
    public class Collision : Il2CppSystem.Object
    {
        public Vector3 impulse { get; internal set; }

        public Vector3 relativeVelocity { get; internal set; }

        public Rigidbody rigidbody { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Contacts are not simulated; the pair is only kept, so GetIgnoreCollision can answer for it.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else ignored.Remove((collider1, collider2));
            ignored.Remove((collider2, collider1));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
                                                               QueryTriggerInteraction queryTriggerInteraction)
            => SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit of the swept sphere.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                      QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            foreach (Collider c in Collider.Seen(layerMask, queryTriggerInteraction))
                if (c.Cast(origin, dir, radius, any ? hitInfo.distance : maxDistance, out RaycastHit hit) && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            return any;
        }

        /// <summary>Every hit of the swept sphere, nearest first.</summary>
        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
                                                                  QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude > 0f)
                foreach (Collider c in Collider.Seen(layerMask, queryTriggerInteraction))
                    if (c.Cast(origin, dir, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            // The hits come sorted nearest first here, while Unity's RaycastAll and SphereCastAll
            // give their hits in no set order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return new Il2CppStructArray<RaycastHit>(hits.ToArray());
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius)
            => OverlapSphere(position, radius, ~0, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (Collider c in Collider.Seen(layerMask, queryTriggerInteraction))
                if (c.Distance(position) <= radius) found.Add(c);
            return new Il2CppReferenceArray<Collider>(found.ToArray());
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Collider.Seen(layerMask, queryTriggerInteraction))
                if (c.Distance(position) <= radius) return true;
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Collider.Seen(layerMask, queryTriggerInteraction))
                if (c.NearSegment(start, end, radius)) return true;
            return false;
        }
    }
}
