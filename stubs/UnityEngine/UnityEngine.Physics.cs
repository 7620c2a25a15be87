// Stand-in for the Unity engine (Physics, colliders, Rigidbody): a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics queries and a simple body simulation using plain geometry over one
    /// shared list of colliders. Each query (raycasts, sphere casts, line casts and overlaps) first
    /// filters that list by destroyed and enabled state, active object, layer mask and trigger
    /// setting. It then asks each remaining collider for a cast or its closest point, and the casts
    /// sort their hits nearest first. Boxes cast against their scaled local bounds, spheres and
    /// capsules against their exact shapes, and terrain is a flat level plane. Physics.Step moves
    /// the bodies it finds by gravity and velocity, then lifts them onto the terrain or a body-less
    /// collider below, with a fixed sliding friction.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { Rigidbody rb = rigidbody; return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null; } }
    }

    public class Collider : Component
    {
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger;
        public Rigidbody attachedRigidbody => m_gameObject != null ? m_gameObject.GetComponentInParent<Rigidbody>(true) : null;

        /// <summary>World bounds of the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
                var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                return new Bounds(c, ext * 2f);
            }
        }
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The point of the collider closest to p (p itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 p)
        {
            Bounds b = LocalBox();
            Vector3 l = transform.InverseTransformPoint(p);
            return transform.TransformPoint(b.ClosestPoint(l));
        }

        /// <summary>Ray against the collider grown by radius; t is the distance along the unit direction.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Bounds b = LocalBox();
            Vector3 ls = transform.lossyScale;
            float sx = Mathf.Abs(ls.x), sy = Mathf.Abs(ls.y), sz = Mathf.Abs(ls.z);
            b.extents += new Vector3(sx > 0f ? radius / sx : 0f, sy > 0f ? radius / sy : 0f, sz > 0f ? radius / sz : 0f);
            Matrix4x4 inv = transform.worldToLocalMatrix;
            Vector3 lo = inv.MultiplyPoint3x4(o), ld = inv.MultiplyVector(d);
            t = 0f; normal = Vector3.up;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1E-12f) { if (lo[i] < mn[i] || lo[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - lo[i]) / ld[i], t2 = (mx[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin <= 0f || axis < 0) return false; // starting inside does not hit
            t = tmin;
            Vector3 n = Vector3.zero; n[axis] = sign;
            normal = transform.TransformDirection(n).normalized;
            return true;
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Cast(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
            => Physics.RaySphere(o, d, transform.TransformPoint(center), WorldRadius + radius, out t, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox()
        {
            Vector3 s = Vector3.one * radius * 2f;
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 ls = transform.lossyScale;
            float other = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) other = Mathf.Max(other, Mathf.Abs(ls[i]));
            r = radius * other;
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(ls[direction]) - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = Physics.ClosestOnSegment(a, b, p), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Physics.RayCapsule(o, d, a, b, r + radius, out t, out normal);
        }
    }

    /// <summary>The ground: in this stand-in a flat solid ground whose surface is at its transform's height.</summary>
    public class TerrainCollider : Collider
    {
        internal float Height => transform.position.y;
        internal override Bounds LocalBox() => new Bounds(new Vector3(0f, -5000f, 0f), new Vector3(1e6f, 10000f, 1e6f));
        public override Vector3 ClosestPoint(Vector3 p) => p.y <= Height ? p : new Vector3(p.x, Height, p.z);
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            normal = Vector3.up; t = 0f;
            float h = Height + radius;
            if (o.y <= h || d.y >= 0f) return false;
            t = (o.y - h) / -d.y;
            return true;
        }
    }

    /// <summary>A plain body: gravity and its velocity move it each physics step; it rests on the ground.</summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 centerOfMass;

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>
        /// Unlike Unity's solver, this step only moves the body and then lifts it straight up out
        /// of the terrain or a body-less collider under its position. It does not collide sideways
        /// or with other bodies, and it has no mass, drag or torque.
        /// </summary>
        internal void Step(float dt)
        {
            if (isKinematic || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            Vector3 move = linearVelocity * dt;
            Transform t = transform;
            float before = Lowest(t);
            t.position += move;
            if (angularVelocity.sqrMagnitude > 0f)
                t.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity) * t.rotation;
            // rest on the ground, or on a solid unmoving thing (a floor, a rock, a piece) it came down onto
            float lowest = Lowest(t);
            float ground = Physics.GroundBelow(t.position);
            if (before > ground + 0.01f) ground = Mathf.Max(ground, Physics.SupportBelow(t.position, before + 0.01f));
            if (lowest < ground)
            {
                t.position += new Vector3(0f, ground - lowest, 0f);
                if (linearVelocity.y < 0f) linearVelocity.y = 0f;
                // friction on what it rests on: sliding slows by about 6 m/s each second
                Vector3 slide = new Vector3(linearVelocity.x, 0f, linearVelocity.z);
                float speed = slide.magnitude, slowed = Mathf.Max(0f, speed - 6f * dt);
                if (speed > 0f) { linearVelocity.x *= slowed / speed; linearVelocity.z *= slowed / speed; }
            }
        }

        private float Lowest(Transform t)
        {
            float lowest = float.PositiveInfinity;
            foreach (Collider c in m_gameObject.GetComponentsInChildren<Collider>())
                if (!c.isTrigger && c.m_enabled && !(c is TerrainCollider)) lowest = Mathf.Min(lowest, c.bounds.min.y);
            return float.IsInfinity(lowest) ? t.position.y : lowest;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        /// <summary>
        /// This is empty because every query here reads the current transforms directly, whereas in
        /// Unity it pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Engine.FindAll<Rigidbody>(false)) rb.Step(dt);
        }
        internal static float GroundBelow(Vector3 p)
        {
            float best = float.NegativeInfinity;
            foreach (Collider c in s_colliders)
                if (c is TerrainCollider tc && c.m_enabled && c.m_gameObject.activeInHierarchy) best = Mathf.Max(best, tc.Height);
            return best;
        }

        // The highest top, at or under the height given, of a solid collider with no body that lies under the point.
        internal static float SupportBelow(Vector3 p, float under)
        {
            float best = float.NegativeInfinity;
            foreach (Collider c in s_colliders)
            {
                if (c is TerrainCollider || c.isTrigger || !c.m_enabled || c.m_destroyed || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy || c.attachedRigidbody != null) continue;
                Bounds b = c.bounds;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z || b.max.y > under) continue;
                best = Mathf.Max(best, b.max.y);
            }
            return best;
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in s_colliders.ToArray())
            {
                if (c.m_destroyed || !c.m_enabled || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) continue;
                if (c.isTrigger && !triggers) continue;
                if ((mask & (1 << c.m_gameObject.m_layer)) == 0) continue;
                yield return c;
            }
        }

        private static List<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return hits;
            foreach (Collider c in Candidates(mask, qti))
            {
                if (radius > 0f && (c.ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius) continue; // overlapping at start
                if (!c.Cast(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = origin + d * t - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits come back sorted nearest first and cut to the array's length, whereas Unity returns
        /// them in no set order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Quaternion inv = Quaternion.Inverse(orientation);
            Vector3 BoxClosest(Vector3 p)
            {
                Vector3 l = inv * (p - center);
                l = new Vector3(Mathf.Clamp(l.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(l.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(l.z, -halfExtents.z, halfExtents.z));
                return center + orientation * l;
            }
            var list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // alternating projections between the two convex shapes meet when they overlap
                Vector3 p = center;
                bool hit = false;
                for (int i = 0; i < 16 && !hit; i++)
                {
                    Vector3 q = c.ClosestPoint(p);
                    Vector3 r = BoxClosest(q);
                    if ((r - q).sqrMagnitude < 1E-8f) hit = true;
                    p = r;
                }
                if (hit) list.Add(c);
            }
            return list.ToArray();
        }

        // ---------- geometry ----------
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1E-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false; // inside
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0f) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false; // inside
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.up;
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < best) { best = ta; bestN = na; }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < best) { best = tb; bestN = nb; }
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1E-6f)
            {
                Vector3 w = axis / len;
                Vector3 dp = d - w * Vector3.Dot(d, w), op = (o - a) - w * Vector3.Dot(o - a, w);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1E-12f && disc >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    if (tc >= 0f && tc < best)
                    {
                        Vector3 p = o + d * tc;
                        float s = Vector3.Dot(p - a, w);
                        if (s >= 0f && s <= len) { best = tc; bestN = (p - (a + w * s)).normalized; }
                    }
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best; normal = bestN;
            return true;
        }
    }
}
