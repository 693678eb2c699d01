// Stand-in for Unity (UnityEngine): colliders, Rigidbody and Physics queries answered geometrically against scene colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries by testing rays and swept spheres against the exact
    /// shapes of the box, sphere and capsule colliders active in the scene, with nothing simulated.
    /// A Rigidbody here is plain data: its velocity, mass and isKinematic are never applied, while
    /// Unity moves bodies on each physics step.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        int mask;
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
    }

    public struct RaycastHit
    {
        internal Collider col;
        internal bool overlap;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
    }

    // A collider takes part in queries while enabled and its object is active in the scene.
    public abstract class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;
        internal override void EnterScene() => Physics.colliders.Add(this);
        internal override void LeaveScene() => Physics.colliders.Remove(this);
        internal bool Queryable => on && !destroyed && go.inScene && go.activeInHierarchy;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(Support(Vector3.right), Vector3.zero);
                foreach (var d in new[] { Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) b.Encapsulate(Support(d));
                return b;
            }
        }
        // Ray (unit direction d) against the collider grown by r: 1 = hit at t, 2 = origin already inside, 0 = miss.
        internal abstract int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal);
        // Closest point of the solid to p (p itself when inside).
        internal abstract Vector3 ClosestPoint(Vector3 p);
        // Farthest point of the solid along dir.
        internal abstract Vector3 Support(Vector3 dir);
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        // Distance from the segment a-b to the solid: convex in the segment parameter, so a ternary search finds it.
        internal float SegmentDistance(Vector3 a, Vector3 b)
        {
            float lo = 0, hi = 1;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return Distance(Vector3.LerpUnclamped(a, b, (lo + hi) / 2));
        }
        internal static int RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            t = 0;
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
            if (cc <= 0) return 2;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return 0;
            t = -b - (float)Math.Sqrt(disc);
            return 1;
        }
    }

    // Oriented box from center/size and the transform (rotation and scale), tested with the slab method.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        void Frame(out Vector3 c, out Vector3[] u, out float[] h)
        {
            var t = transform; c = t.TransformPoint(center); u = new Vector3[3]; h = new float[3];
            for (int i = 0; i < 3; i++)
            {
                var unit = Vector3.zero; unit[i] = 1;
                var a = t.TransformVector(unit); float len = a.magnitude;
                u[i] = len > 0 ? a / len : t.rotation * unit; h[i] = Math.Abs(size[i]) * 0.5f * len;
            }
        }
        internal override Vector3 ClosestPoint(Vector3 p)
        {
            Frame(out var c, out var u, out var h);
            var r = c; var d = p - c;
            for (int i = 0; i < 3; i++) r += u[i] * Mathf.Clamp(Vector3.Dot(d, u[i]), -h[i], h[i]);
            return r;
        }
        internal override Vector3 Support(Vector3 dir)
        {
            Frame(out var c, out var u, out var h);
            for (int i = 0; i < 3; i++) c += u[i] * (Vector3.Dot(dir, u[i]) >= 0 ? h[i] : -h[i]);
            return c;
        }
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            Frame(out var c, out var u, out var h);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; normal = Vector3.zero; t = 0;
            var rel = o - c;
            for (int i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(rel, u[i]), f = Vector3.Dot(d, u[i]), half = h[i] + r;
                if (Math.Abs(f) < 1e-9f) { if (e < -half || e > half) return 0; continue; }
                float t1 = (-half - e) / f, t2 = (half - e) / f; var n = -u[i];
                if (t1 > t2) { (t1, t2) = (t2, t1); n = u[i]; }
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return 0;
            }
            if (tmax < 0) return 0;
            if (tmin >= 0) { t = tmin; return 1; }
            // The origin is inside the grown box: inside only when it is within r of the box (rounded edges and corners);
            // else it lies off a corner or edge, and steps on by the gap until the sphere touches the box or leaves the grown box.
            if (Distance(o) <= r + 1e-4f) return 2;
            for (int i = 0; i < 64 && t <= tmax; i++)
            {
                var p = o + d * t; float gap = Distance(p) - r;
                if (gap <= 1e-4f) { normal = (p - ClosestPoint(p)).normalized; return 1; }
                t += gap;
            }
            return 0;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        void World(out Vector3 c, out float R)
        {
            var s = transform.lossyScale; c = transform.TransformPoint(center);
            R = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }
        internal override Vector3 ClosestPoint(Vector3 p) { World(out var c, out var R); var d = p - c; return d.magnitude <= R ? p : c + d.normalized * R; }
        internal override Vector3 Support(Vector3 dir) { World(out var c, out var R); return c + dir.normalized * R; }
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            World(out var c, out var R);
            int k = RaySphere(o, d, c, R + r, out t);
            normal = k == 1 ? (o + d * t - c).normalized : -d;
            return k;
        }
    }

    // Capsule along axis `direction` (0 = X, 1 = Y, 2 = Z): a segment grown by radius.
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        void World(out Vector3 a, out Vector3 b, out float R)
        {
            var s = transform.lossyScale; s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            float radial = 0; for (int i = 0; i < 3; i++) if (i != direction) radial = Math.Max(radial, s[i]);
            R = radius * radial;
            float half = Math.Max(height * s[direction] * 0.5f - R, 0);
            var axis = Vector3.zero; axis[direction] = 1; axis = transform.rotation * axis;
            var c = transform.TransformPoint(center);
            a = c - axis * half; b = c + axis * half;
        }
        static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal override Vector3 ClosestPoint(Vector3 p)
        {
            World(out var a, out var b, out var R); var q = OnSegment(p, a, b); var d = p - q;
            return d.magnitude <= R ? p : q + d.normalized * R;
        }
        internal override Vector3 Support(Vector3 dir) { World(out var a, out var b, out var R); return (Vector3.Dot(dir, b - a) >= 0 ? b : a) + dir.normalized * R; }
        // Nearest of the two end spheres and the cylinder between them.
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            World(out var a, out var b, out var R); R += r; t = 0; normal = -d;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= R * R) return 2;
            float best = float.PositiveInfinity;
            if (RaySphere(o, d, a, R, out float ta) == 1) best = ta;
            if (RaySphere(o, d, b, R, out float tb) == 1 && tb < best) best = tb;
            var ab = b - a; float len = ab.magnitude;
            if (len > 1e-6f)
            {
                var ax = ab / len; var m = o - a;
                var dp = d - ax * Vector3.Dot(d, ax); var mp = m - ax * Vector3.Dot(m, ax);
                float A = dp.sqrMagnitude, B = Vector3.Dot(mp, dp), C = mp.sqrMagnitude - R * R, disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / A, s = Vector3.Dot(m + d * tc, ax);
                    if (tc >= 0 && s >= 0 && s <= len && tc < best) best = tc;
                }
            }
            if (float.IsPositiveInfinity(best)) return 0;
            t = best; var hp = o + d * t; normal = (hp - OnSegment(hp, a, b)).normalized;
            return 1;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1;
        public bool isKinematic;
    }

    // Queries test the live colliders whose layer bit is in the mask; triggers follow QueryTriggerInteraction
    // (UseGlobal: hit). Rays starting inside a collider do not hit it. Sphere casts sweep by growing each
    // collider by the radius; capsule casts sample sphere casts along the capsule's segment.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        internal static readonly List<Collider> colliders = new List<Collider>();
        /// <summary>
        /// Empty here because every query reads transforms at the moment it runs; Unity uses it to
        /// push transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            colliders.ToArray().Where(c => c.Queryable && (mask & (1 << c.gameObject.layer)) != 0 && (q != QueryTriggerInteraction.Ignore || !c.isTrigger));

        // Hits sorted by distance; overlaps at the start are kept (distance 0, point zero, normal -d) only when asked.
        static List<RaycastHit> Sweep(Vector3 o, Vector3 d, float r, float max, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = d.magnitude; if (len < 1e-9f) return hits; d /= len;
            foreach (var c in Candidates(mask, q))
            {
                int k = c.Cast(o, d, r, out float t, out var n);
                if (k == 1 && t <= max) hits.Add(new RaycastHit { col = c, distance = t, normal = n, point = r > 0 ? c.ClosestPoint(o + d * t) : o + d * t });
                else if (k == 2 && keepOverlaps && r > 0) hits.Add(new RaycastHit { col = c, normal = -d, overlap = true });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float r, Vector3 d, float max, int mask, QueryTriggerInteraction q)
        {
            // Approximates the swept capsule with at most 16 sphere casts along its segment, so
            // thin colliders between samples can be missed; Unity sweeps the exact capsule.
            int n = Math.Max(2, Math.Min(16, (int)Math.Ceiling((p2 - p1).magnitude / Math.Max(r, 0.05f)) + 1));
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i < n; i++)
                foreach (var h in Sweep(Vector3.Lerp(p1, p2, i / (float)(n - 1)), d, r, max, mask, q, true))
                    if (!best.TryGetValue(h.collider, out var b) || h.overlap || (!b.overlap && h.distance < b.distance)) best[h.collider] = h;
            return best.Values.Where(h => !h.overlap).OrderBy(h => h.distance).ToList();
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, direction, 0, maxDistance, layerMask, q, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        /// <summary>
        /// Hits come back sorted by distance here, as they also do from SphereCastAll; Unity's
        /// RaycastAll and SphereCastAll give no order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.direction, 0, maxDistance, layerMask, q, false).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, direction, radius, maxDistance, layerMask, q, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.direction, radius, maxDistance, layerMask, q, true).ToArray();
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, q);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Any(c => c.SegmentDistance(start, end) <= radius);
    }
}
