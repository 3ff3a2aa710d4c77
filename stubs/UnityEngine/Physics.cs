// Stand-in of the Unity engine (UnityEngine, Physics module): colliders with real shape queries (sphere,
// capsule, box, mesh triangles), Physics ray/sphere casts and overlaps, collision ignore pairs, and a small
// Rigidbody integrator (forces, gravity, damping, swept contacts that stop motion into colliders and send
// OnCollisionStay).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum SimulationMode { FixedUpdate, Update, Script }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Normal;
        public Vector3 normal => m_Normal;
    }

    /// <summary>
    /// Collision here carries only contact normals. Unity's Collision also exposes collider,
    /// gameObject, rigidbody, relativeVelocity and impulse, and none of these exist in this stub.
    /// </summary>
    public class Collision
    {
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();
    }

    public abstract class Collider : Component
    {
        internal bool m_Enabled = true;
        internal bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;
        internal bool Usable => !m_Destroyed && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
                Vector3 we = new Vector3(
                    Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                    Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                    Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
                return new Bounds(c, we * 2f);
            }
        }
        internal abstract Bounds LocalBounds();
        /// <summary>Closest point on or in the shape (world space); the point itself when inside.</summary>
        internal abstract Vector3 Closest(Vector3 p);
        /// <summary>First hit of a ray (unit dir) against the shape grown by <paramref name="inflate"/>; rays starting inside miss.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float inflate, out float distance, out Vector3 normal);

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        internal float MaxAbsScale() { Vector3 s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }

        // Box in the collider's local frame: slab test in local space (t stays the world distance for a unit world dir).
        internal bool CastLocalBox(Vector3 center, Vector3 half, Vector3 origin, Vector3 dir, float maxDistance, float inflate, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.up;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 s = transform.lossyScale;
            Vector3 h = half + new Vector3(inflate / Math.Max(1e-6f, Math.Abs(s.x)), inflate / Math.Max(1e-6f, Math.Abs(s.y)), inflate / Math.Max(1e-6f, Math.Abs(s.z)));
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - center, d = toLocal.MultiplyVector(dir);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float sg = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || tmin > maxDistance) return false;
            distance = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            normal = toLocal.transpose.MultiplyVector(ln).normalized;
            return true;
        }
        internal Vector3 ClosestLocalBox(Vector3 center, Vector3 half, Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center;
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return transform.TransformPoint(l + center);
        }

        internal static bool CastSphere(Vector3 c, float r, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool CastCapsule(Vector3 a, Vector3 b, float r, Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.up;
            bool hit = false;
            if ((o - SegmentPoint(a, b, o)).sqrMagnitude <= r * r) return false;
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 > 1e-12f)
            {
                // infinite cylinder around the segment, then clip to the segment span
                Vector3 ao = o - a;
                Vector3 dPerp = d - ab * (Vector3.Dot(d, ab) / len2);
                Vector3 oPerp = ao - ab * (Vector3.Dot(ao, ab) / len2);
                float qa = dPerp.sqrMagnitude, qb = 2f * Vector3.Dot(dPerp, oPerp), qc = oPerp.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    if (tc >= 0f && tc <= maxDistance)
                    {
                        Vector3 p = o + d * tc;
                        float s = Vector3.Dot(p - a, ab) / len2;
                        if (s >= 0f && s <= 1f)
                        {
                            t = tc; hit = true;
                            n = (p - (a + ab * s)).normalized;
                        }
                    }
                }
            }
            if (CastSphere(a, r, o, d, maxDistance, out float ta, out Vector3 na) && ta < t) { t = ta; n = na; hit = true; }
            if (CastSphere(b, r, o, d, maxDistance, out float tb, out Vector3 nb) && tb < t) { t = tb; n = nb; hit = true; }
            return hit;
        }
        internal static Vector3 SegmentPoint(Vector3 a, Vector3 b, Vector3 p) { ClosestOnSegment(a, b, p, out Vector3 q); return q; }
        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p, out Vector3 q)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float s = len2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2) : 0f;
            q = a + ab * s;
            return p - q;
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override Bounds LocalBounds() => new Bounds(m_Center, Vector3.one * (m_Radius * 2f));
        Vector3 WorldCenter => transform.TransformPoint(m_Center);
        float WorldRadius => m_Radius * MaxAbsScale();
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n) =>
            CastSphere(WorldCenter, WorldRadius + inflate, o, d, max, out t, out n);
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }
        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (m_Radius * 2f);
            size[m_Direction] = Math.Max(m_Height, m_Radius * 2f);
            return new Bounds(m_Center, size);
        }
        internal void WorldSegment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int i = m_Direction, j = (i + 1) % 3, k = (i + 2) % 3;
            r = m_Radius * Math.Max(Math.Abs(s[j]), Math.Abs(s[k]));
            float half = Math.Max(0f, m_Height * Math.Abs(s[i]) * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[i] = 1f;
            Vector3 c = transform.TransformPoint(m_Center);
            Vector3 wa = transform.TransformDirection(axis).normalized;
            a = c - wa * half; b = c + wa * half;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = SegmentPoint(a, b, p), d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            WorldSegment(out Vector3 a, out Vector3 b, out float r);
            return CastCapsule(a, b, r + inflate, o, d, max, out t, out n);
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds() => new Bounds(m_Center, m_Size);
        internal override Vector3 Closest(Vector3 p) => ClosestLocalBox(m_Center, m_Size * 0.5f, p);
        internal override bool Cast(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n) =>
            CastLocalBox(m_Center, m_Size * 0.5f, o, d, max, inflate, out t, out n);
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// ClosestPoint here clamps to the mesh's local bounding box. Unity measures against the
        /// convex mesh surface itself.
        /// </summary>
        internal override Vector3 Closest(Vector3 p) { Bounds b = LocalBounds(); return ClosestLocalBox(b.center, b.extents, p); }
        internal override bool Cast(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            if (m_Mesh == null) return false;
            Bounds lb = LocalBounds();
            // Sphere casts, and any cast against a convex mesh, are tested against the mesh's
            // bounding box in this stub. Unity tests against the actual convex hull or triangles.
            if (inflate > 0f || convex) return CastLocalBox(lb.center, lb.extents, o, d, max, inflate, out t, out n);
            Vector3[] v = m_Mesh.vertices;
            int[] tri = m_Mesh.triangles;
            Matrix4x4 m = transform.localToWorldMatrix;
            bool hit = false; t = float.MaxValue;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tri[i]]), b = m.MultiplyPoint3x4(v[tri[i + 1]]), c = m.MultiplyPoint3x4(v[tri[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, q) * inv;
                if (tt < 0f || tt > max || tt >= t) continue;
                t = tt; hit = true;
                n = Vector3.Cross(e1, e2).normalized;
                // Triangles are hit from either face, with the normal flipped to face the ray. In
                // Unity, with the default queriesHitBackfaces of false, rays pass through back
                // faces of mesh colliders.
                if (Vector3.Dot(n, d) > 0f) n = -n;
            }
            return hit;
        }
    }

    /// <summary>
    /// In this stub a terrain collider is never hit by casts, has zero-size bounds and reports its
    /// transform position as the closest point. In Unity, terrain colliders are hit by raycasts and
    /// take the heightmap's shape.
    /// </summary>
    public class TerrainCollider : Collider
    {
        internal override Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal override Vector3 Closest(Vector3 p) => transform.position;
        internal override bool Cast(Vector3 o, Vector3 d, float max, float inflate, out float t, out Vector3 n) { t = 0; n = Vector3.up; return false; }
    }

    public class Rigidbody : Component
    {
        Vector3 m_Velocity, m_AngularVelocity, m_Force, m_Torque;
        float m_Mass = 1f, m_Drag, m_AngularDrag = 0.05f;
        bool m_UseGravity = true, m_IsKinematic;
        bool m_Sleeping;

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        /// <summary>
        /// Stored without any limit here. Unity clamps a body's angular velocity to
        /// Rigidbody.maxAngularVelocity, which defaults to 7 radians per second.
        /// </summary>
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public float mass { get => m_Mass; set => m_Mass = Math.Max(1e-7f, value); }
        public float linearDamping { get => m_Drag; set => m_Drag = value; }
        public float angularDamping { get => m_AngularDrag; set => m_AngularDrag = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// The setter moves the transform at once. In Unity, setting Rigidbody.position updates the
        /// transform only after the next physics simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_IsKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force / m_Mass; break;
                case ForceMode.Acceleration: m_Force += force; break;
                case ForceMode.Impulse: m_Velocity += force / m_Mass; break;
                case ForceMode.VelocityChange: m_Velocity += force; break;
            }
        }

        internal List<Collider> OwnColliders() =>
            gameObject.GetComponentsInChildren<Collider>().Where(c => c.Usable && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, this)).ToList();

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            float best = float.MaxValue;
            Vector3 dir = direction.normalized;
            var own = OwnColliders();
            foreach (Collider c in own)
                if (Physics.SweepCollider(c, dir, maxDistance, own, queryTriggerInteraction, out RaycastHit h) && h.distance < best)
                {
                    best = h.distance; hitInfo = h; found = true;
                }
            return found;
        }

        internal void Integrate(float dt)
        {
            if (m_IsKinematic || m_Sleeping || gameObject == null || !gameObject.activeInHierarchy) { m_Force = m_Torque = Vector3.zero; return; }
            Vector3 v = m_Velocity + m_Force * dt;
            if (m_UseGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + m_Drag * dt);
            m_AngularVelocity = (m_AngularVelocity + m_Torque * dt) * (1f / (1f + m_AngularDrag * dt));
            m_Force = m_Torque = Vector3.zero;
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if (detectCollisions) Depenetrate();
            Sweep(v * dt, ref v, true);
            m_Velocity = v;
            // Rotation is integrated unless all three rotation axes are frozen, so a single
            // FreezeRotationX, Y or Z flag has no effect here. Unity freezes each flagged rotation
            // axis on its own.
            if ((c & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation && m_AngularVelocity.sqrMagnitude > 1e-10f)
                transform.rotation = Quaternion.AngleAxis(m_AngularVelocity.magnitude * Mathf.Rad2Deg * dt, m_AngularVelocity) * transform.rotation;
        }

        /// <summary>Another body found overlapping this one's capsule or sphere (spawned into it, grown) is pushed
        /// out of it when lighter and dynamic; otherwise this body moves out.</summary>
        void Depenetrate()
        {
            foreach (Collider mine in OwnColliders())
            {
                Vector3 a, b; float r;
                if (mine is CapsuleCollider cap) cap.WorldSegment(out a, out b, out r);
                else if (mine is SphereCollider sphere) { a = b = sphere.transform.TransformPoint(sphere.center); r = sphere.radius * sphere.MaxAbsScale(); }
                else continue;
                foreach (Collider c in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore).ToList())
                {
                    Rigidbody other = c.attachedRigidbody;
                    if (!other || ReferenceEquals(other, this) || Physics.GetIgnoreCollision(mine, c) || Physics.GetIgnoreLayerCollision(mine.gameObject.layer, c.gameObject.layer)) continue;
                    Vector3 s = Collider.SegmentPoint(a, b, c.Closest(Collider.SegmentPoint(a, b, c.bounds.center)));
                    Vector3 d = s - c.Closest(s);
                    float dist = d.magnitude;
                    if (dist >= r || dist < 1e-5f) continue;
                    Vector3 push = d / dist * (r - dist), ignored = Vector3.zero;
                    if (!other.m_IsKinematic && other.m_Mass < m_Mass) other.Sweep(-push, ref ignored, false);
                    else Sweep(push, ref ignored, false);
                }
            }
        }

        /// <summary>
        /// Moves by <paramref name="motion"/>, stopping at and sliding along what it meets; a lighter dynamic body in
        /// the way is pushed aside by the blocked part of the motion (as the solver shares a contact by mass); where it
        /// cannot give way, this body passes it (the overlap is resolved next step by pushing the lighter one out).
        /// </summary>
        void Sweep(Vector3 motion, ref Vector3 v, bool push)
        {
            Vector3 remaining = motion, moved = Vector3.zero;
            var own = detectCollisions ? OwnColliders() : null;
            var exclude = own != null ? new List<Collider>(own) : null;
            for (int iter = 0; iter < 4; iter++)
            {
                float dist = remaining.magnitude;
                if (dist < 1e-7f) break;
                Vector3 dir = remaining / dist;
                RaycastHit best = default;
                bool found = false;
                if (own != null)
                    foreach (Collider col in own)
                        if (Physics.SweepCollider(col, dir, dist, exclude, QueryTriggerInteraction.Ignore, out RaycastHit h) && (!found || h.distance < best.distance))
                        {
                            best = h; found = true;
                        }
                if (!found) { moved += remaining; break; }
                float step = Math.Max(0f, best.distance - 0.001f);
                transform.position += dir * step;
                Vector3 rest = remaining - dir * step;
                float restInto = Vector3.Dot(rest, best.normal);
                Rigidbody other = best.collider.attachedRigidbody;
                Physics.ReportContact(this, own, best);
                if (push && other && !ReferenceEquals(other, this) && !other.m_IsKinematic && other.m_Mass < m_Mass && restInto < 0f)
                {
                    Vector3 otherV = other.m_Velocity;
                    other.Sweep(best.normal * restInto, ref otherV, false);
                    exclude.Add(best.collider);
                    remaining = rest;
                    continue;
                }
                float into = Vector3.Dot(v, best.normal);
                if (into < 0f) v -= best.normal * into;
                remaining = restInto < 0f ? rest - best.normal * restInto : rest;
            }
            transform.position += moved;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        static readonly HashSet<(int, int)> s_Ignored = new();
        static readonly HashSet<(int, int)> s_IgnoredLayers = new();
        static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            var p = Pair(collider1.GetInstanceID(), collider2.GetInstanceID());
            if (ignore) s_Ignored.Add(p); else s_Ignored.Remove(p);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && s_Ignored.Contains(Pair(collider1.GetInstanceID(), collider2.GetInstanceID()));
        /// <summary>
        /// Nothing in this stub adds to the layer set, so this always gives false. Unity answers
        /// from the layer collision matrix set through IgnoreLayerCollision and the project
        /// settings.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers.Contains(Pair(layer1, layer2));

        /// <summary>
        /// Empty in this stub, where queries read transforms directly. In Unity it applies pending
        /// Transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        public static void Simulate(float step) => Step(step);
        internal static void AutoSimulate(float step) { if (simulationMode == SimulationMode.FixedUpdate) Step(step); }
        static HashSet<(Collider, Collider)> s_Contacts = new(), s_NewContacts = new();
        static HashSet<(Collider, Collider)> s_Triggers = new();

        static void Step(float dt)
        {
            s_NewContacts = new HashSet<(Collider, Collider)>();
            foreach (Rigidbody rb in Object.FindImpl(typeof(Rigidbody), false).Cast<Rigidbody>().ToList())
                if (rb) rb.Integrate(dt);
            foreach (var pair in s_Contacts)
                if (!s_NewContacts.Contains(pair) && pair.Item1 && pair.Item2)
                {
                    // Exit messages get a Collision with no contacts. Unity's exit Collision still
                    // names the other collider and body.
                    Send(pair.Item1, "OnCollisionExit", new Collision());
                    Send(pair.Item2, "OnCollisionExit", new Collision());
                }
            s_Contacts = s_NewContacts;
            UpdateTriggers();
        }

        /// <summary>Sends a physics message to the behaviours on the collider's rigidbody object (or the collider's object).</summary>
        static void Send(Collider c, string message, object arg)
        {
            Rigidbody rb = c.attachedRigidbody;
            GameObject go = rb != null ? rb.gameObject : c.gameObject;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled) EngineLoop.SendMessage(mb, message, arg);
            if (rb != null && c.gameObject != go)
                foreach (MonoBehaviour mb in c.gameObject.GetComponents<MonoBehaviour>())
                    if (mb.isActiveAndEnabled) EngineLoop.SendMessage(mb, message, arg);
        }

        static void UpdateTriggers()
        {
            var triggers = Object.FindImpl(typeof(Collider), false).Cast<Collider>().Where(c => c.Usable && c.m_IsTrigger).ToList();
            var now = new HashSet<(Collider, Collider)>();
            if (triggers.Count > 0)
            {
                var others = Object.FindImpl(typeof(Collider), false).Cast<Collider>().Where(c => c.Usable).ToList();
                foreach (Collider t in triggers)
                    foreach (Collider o in others)
                    {
                        if (ReferenceEquals(o, t) || (t.attachedRigidbody == null && o.attachedRigidbody == null)) continue;
                        if (ReferenceEquals(o.attachedRigidbody, t.attachedRigidbody) && o.attachedRigidbody != null) continue;
                        if (GetIgnoreCollision(t, o) || GetIgnoreLayerCollision(t.gameObject.layer, o.gameObject.layer)) continue;
                        if (!t.bounds.Intersects(o.bounds)) continue;
                        Vector3 p = o.Closest(t.bounds.center);
                        if ((t.Closest(p) - p).sqrMagnitude > 1e-6f) continue;
                        now.Add((t, o));
                    }
            }
            foreach (var pair in now)
            {
                bool isNew = !s_Triggers.Contains(pair);
                Send(pair.Item1, isNew ? "OnTriggerEnter" : "OnTriggerStay", pair.Item2);
                Send(pair.Item2, isNew ? "OnTriggerEnter" : "OnTriggerStay", pair.Item1);
            }
            foreach (var pair in s_Triggers)
                if (!now.Contains(pair) && pair.Item1 && pair.Item2)
                {
                    Send(pair.Item1, "OnTriggerExit", pair.Item2);
                    Send(pair.Item2, "OnTriggerExit", pair.Item1);
                }
            s_Triggers = now;
        }

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Object o in Object.FindImpl(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (!c.Usable) continue;
                if (c.m_IsTrigger && !triggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f) return hits;
            Vector3 d = direction / len;
            if (float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (!c.Cast(origin, d, maxDistance, radius, out float t, out Vector3 n)) continue;
                Vector3 centre = origin + d * t;
                Vector3 point = radius > 0f ? centre - n * radius : centre;
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Normal = n, m_Point = point });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool CastOne(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var all = CastAll(origin, radius, direction, maxDistance, layerMask, q);
            hit = all.Count > 0 ? all[0] : default;
            return all.Count > 0;
        }
        static int Fill(List<RaycastHit> list, RaycastHit[] results)
        {
            int n = Math.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => CastOne(origin, 0f, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => CastAll(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        // Linecast
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return CastOne(start, 0f, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => CastOne(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // Overlaps
        static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Candidates(layerMask, q).Where(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToList();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => Overlap(position, radius, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius) => Overlap(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Overlap(position, radius, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var l = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        // ---- rigidbody support ----
        internal static bool SweepCollider(Collider own, Vector3 dir, float maxDistance, List<Collider> exclude, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            bool found = false;
            var probes = new List<(Vector3 c, float r)>();
            switch (own)
            {
                case SphereCollider s: probes.Add((s.transform.TransformPoint(s.center), s.radius * s.MaxAbsScale())); break;
                case CapsuleCollider cap:
                    cap.WorldSegment(out Vector3 a, out Vector3 b, out float r);
                    probes.Add((a, r)); probes.Add((b, r)); probes.Add(((a + b) * 0.5f, r));
                    break;
                default:
                    Bounds bb = own.bounds;
                    // Colliders that are neither sphere nor capsule are swept here as nine
                    // spheres: one at the centre and one at each of eight inner corners of the
                    // world bounds, all with radius equal to the smallest extent. Unity sweeps the
                    // real shape. For example, extents (1, 0.5, 2) give radius 0.5, and the corner
                    // spheres sit at offsets of ±0.5, 0 and ±1.5 from the centre.
                    float rr = Math.Min(bb.extents.x, Math.Min(bb.extents.y, bb.extents.z));
                    Vector3 e = bb.extents - Vector3.one * rr;
                    probes.Add((bb.center, rr));
                    for (int i = 0; i < 8; i++)
                        probes.Add((bb.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z), rr));
                    break;
            }
            int mask = AllLayers;
            foreach (Collider c in Candidates(mask, q))
            {
                if (exclude.Contains(c) || GetIgnoreCollision(own, c) || GetIgnoreLayerCollision(own.gameObject.layer, c.gameObject.layer)) continue;
                if (c.m_IsTrigger) continue;
                foreach (var (pc, pr) in probes)
                {
                    if (!c.Cast(pc, dir, maxDistance, pr, out float t, out Vector3 n)) continue;
                    if (found && t >= hit.distance) continue;
                    hit = new RaycastHit { m_Collider = c, m_Distance = t, m_Normal = n, m_Point = pc + dir * t - n * pr };
                    found = true;
                }
            }
            return found;
        }

        internal static void ReportContact(Rigidbody body, List<Collider> own, RaycastHit hit)
        {
            Collider mine = own.Count > 0 ? own[0] : null;
            var forMe = new Collision { m_Contacts = new[] { new ContactPoint { m_Normal = hit.normal } } };
            var forOther = new Collision { m_Contacts = new[] { new ContactPoint { m_Normal = -hit.normal } } };
            if (mine == null) return;
            var pair = (mine, hit.collider);
            if (!s_NewContacts.Add(pair)) return;
            bool isNew = !s_Contacts.Contains(pair);
            if (isNew) { Send(mine, "OnCollisionEnter", forMe); Send(hit.collider, "OnCollisionEnter", forOther); }
            Send(mine, "OnCollisionStay", forMe);
            Send(hit.collider, "OnCollisionStay", forOther);
        }
    }
}
