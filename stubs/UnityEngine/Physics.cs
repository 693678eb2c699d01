// Stand-in for Unity (UnityEngine): colliders, Rigidbody and Physics queries answered geometrically against scene colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new LayerMask { mask = i };
        internal static readonly string[] names = new string[32];
        static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
        public static void SetLayerName(int layer, string name) => names[layer] = name;
    }

    public struct RaycastHit
    {
        internal Collider col;
        internal bool overlap;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public int triangleIndex => -1;
        public Collider collider => col;
        public Transform transform => col ? col.transform : null;
        public Rigidbody rigidbody => col ? col.attachedRigidbody : null;
        public Vector2 textureCoord => Vector2.zero;
    }

    public class PhysicMaterial : Object { public float bounciness, dynamicFriction = 0.6f, staticFriction = 0.6f; }

    public abstract class Collider : Component
    {
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool isTrigger;
        public float contactOffset = 0.01f;
        public PhysicMaterial sharedMaterial, material;
        public Rigidbody attachedRigidbody => go.GetComponentInParent<Rigidbody>(true);
        internal override void EnterScene() => Physics.colliders.Add(this);
        internal override void LeaveScene() => Physics.colliders.Remove(this);
        internal bool Queryable => on && !destroyed && go.inScene && go.activeInHierarchy;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(ClosestPoint(transform.position + Vector3.one * 1e6f), Vector3.zero);
                foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    b.Encapsulate(Support(d));
                return b;
            }
        }
        // Ray (unit direction d) against the collider grown by r: 1 = hit at t, 2 = origin already inside, 0 = miss.
        internal abstract int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal);
        // Closest point of the solid collider to p (p itself when inside).
        public abstract Vector3 ClosestPoint(Vector3 p);
        internal abstract Vector3 Support(Vector3 dir);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (Cast(ray.origin, ray.direction, 0, out float t, out var n) != 1 || t > maxDistance) return false;
            hit = new RaycastHit { col = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        // Smallest distance from the segment a-b to the collider (convex: ternary search is exact up to tolerance).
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
            if (b > 0) return 0;
            float disc = b * b - cc;
            if (disc < 0) return 0;
            t = -b - (float)Math.Sqrt(disc);
            return 1;
        }
    }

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
                u[i] = len > 0 ? a / len : (t.rotation * unit); h[i] = Math.Abs(size[i]) * 0.5f * len;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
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
            if (tmin < 0) return 2;
            t = tmin; return 1;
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
        public override Vector3 ClosestPoint(Vector3 p)
        {
            World(out var c, out var R); var d = p - c;
            return d.magnitude <= R ? p : c + d.normalized * R;
        }
        internal override Vector3 Support(Vector3 dir) { World(out var c, out var R); return c + dir.normalized * R; }
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            World(out var c, out var R);
            int k = RaySphere(o, d, c, R + r, out t);
            normal = k == 1 ? (o + d * t - c).normalized : -d;
            return k;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal void World(out Vector3 a, out Vector3 b, out float R)
        {
            var s = transform.lossyScale; s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            float radial = 0; for (int i = 0; i < 3; i++) if (i != direction) radial = Math.Max(radial, s[i]);
            R = radius * radial;
            float half = Math.Max(height * s[direction] * 0.5f - R, 0);
            var axis = Vector3.zero; axis[direction] = 1; axis = transform.rotation * axis;
            var c = transform.TransformPoint(center);
            a = c - axis * half; b = c + axis * half;
        }
        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            World(out var a, out var b, out var R); var q = OnSegment(p, a, b); var d = p - q;
            return d.magnitude <= R ? p : q + d.normalized * R;
        }
        internal override Vector3 Support(Vector3 dir)
        {
            World(out var a, out var b, out var R);
            return (Vector3.Dot(dir, b - a) >= 0 ? b : a) + dir.normalized * R;
        }
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            World(out var a, out var b, out var R); R += r; t = 0; normal = -d;
            var q0 = OnSegment(o, a, b);
            if ((o - q0).sqrMagnitude <= R * R) return 2;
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

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        Bounds Box() { var b = sharedMesh ? sharedMesh.bounds : new Bounds(); return b; }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var b = Box(); var l = transform.InverseTransformPoint(p);
            return transform.TransformPoint(b.ClosestPoint(l));
        }
        internal override Vector3 Support(Vector3 dir) { var b = Box(); return transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(Math.Sign(dir.x), Math.Sign(dir.y), Math.Sign(dir.z)))); }
        internal override int Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = -d;
            if (!sharedMesh) return 0;
            var v = sharedMesh.vertices.Select(transform.TransformPoint).ToArray(); var tri = sharedMesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 p0 = v[tri[i]], p1 = v[tri[i + 1]], p2 = v[tri[i + 2]], e1 = p1 - p0, e2 = p2 - p0, pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv); if (Math.Abs(det) < 1e-9f) continue;
                var tv = o - p0; float u = Vector3.Dot(tv, pv) / det; if (u < 0 || u > 1) continue;
                var qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(d, qv) / det; if (w < 0 || u + w > 1) continue;
                float tt = Vector3.Dot(e2, qv) / det - r;
                if (tt >= 0 && tt < t) { t = tt; normal = Vector3.Cross(e1, e2).normalized; if (Vector3.Dot(normal, d) > 0) normal = -normal; }
            }
            return float.IsPositiveInfinity(t) ? 0 : 1;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity, centerOfMass, inertiaTensor = Vector3.one;
        public float mass = 1, drag, angularDrag = 0.05f, maxAngularVelocity = 7, maxDepenetrationVelocity = 1e10f, sleepThreshold = 0.005f;
        public bool isKinematic, useGravity = true, detectCollisions = true, freezeRotation;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += mode switch { ForceMode.Force => f * Time.fixedDeltaTime / mass, ForceMode.Acceleration => f * Time.fixedDeltaTime, ForceMode.Impulse => f / mass, _ => f };
        }
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? t : t * Time.fixedDeltaTime; }
        public void AddExplosionForce(float force, Vector3 pos, float radius, float upwards = 0, ForceMode mode = ForceMode.Force)
        {
            var d = position - pos; if (d.magnitude > radius) return;
            AddForce(d.normalized * force * (1 - d.magnitude / radius), mode);
        }
        public void Sleep() { velocity = angularVelocity = Vector3.zero; }
        public void WakeUp() { }
        public bool IsSleeping() => velocity == Vector3.zero && angularVelocity == Vector3.zero;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        internal static void Reset() { colliders.Clear(); ignoredLayers.Clear(); gravity = new Vector3(0, -9.81f, 0); queriesHitTriggers = true; }
        public static void SyncTransforms() { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) { ignoredLayers.Add((a, b)); ignoredLayers.Add((b, a)); } else { ignoredLayers.Remove((a, b)); ignoredLayers.Remove((b, a)); } }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers.Contains((a, b));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in colliders.ToArray())
                if (c.Queryable && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        // Sweeps a sphere of radius r (0 = ray) from o along d; starts-inside hits are kept only when `keepOverlaps`.
        static List<RaycastHit> Sweep(Vector3 o, Vector3 d, float r, float max, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = d.magnitude; if (len < 1e-9f) return hits; d /= len;
            foreach (var c in Candidates(mask, q))
            {
                int k = c.Cast(o, d, r, out float t, out var n);
                if (k == 1 && t <= max)
                {
                    var center = o + d * t;
                    hits.Add(new RaycastHit { col = c, distance = t, normal = n, point = r > 0 ? c.ClosestPoint(center) : center });
                }
                else if (k == 2 && keepOverlaps && r > 0)
                    hits.Add(new RaycastHit { col = c, distance = 0, normal = -d, point = Vector3.zero, overlap = true });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Sweeps a capsule (segment p1-p2 grown by r): sampled along the segment as sphere sweeps.
        static List<RaycastHit> CapsuleSweep(Vector3 p1, Vector3 p2, float r, Vector3 d, float max, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            int n = Math.Max(2, Math.Min(16, (int)Math.Ceiling((p2 - p1).magnitude / Math.Max(r, 0.05f)) + 1));
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i < n; i++)
                foreach (var h in Sweep(Vector3.Lerp(p1, p2, i / (float)(n - 1)), d, r, max, mask, q, true))
                    if (!best.TryGetValue(h.collider, out var b) || (h.overlap || (!b.overlap && h.distance < b.distance))) best[h.collider] = h;
            var list = best.Values.Where(h => keepOverlaps || !h.overlap).ToList();
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0, maxDistance, layerMask, q, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, direction, 0, maxDistance, layerMask, q, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(ray.origin, ray.direction, 0, maxDistance, layerMask, q, false).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, 0, maxDistance, layerMask, q, false).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(ray, maxDistance, layerMask, q), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Sweep(origin, direction, radius, maxDistance, layerMask, q, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Sweep(origin, direction, radius, maxDistance, layerMask, q, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), results);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q, false), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, q);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleSweep(point1, point2, radius, direction, maxDistance, layerMask, q, true).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => c.SegmentDistance(point0, point1) <= radius).ToArray();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
        // Box overlap: a collider overlaps when its support point toward the box lies inside the box (convex shapes).
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation == default(Quaternion) && orientation.w == 0) orientation = Quaternion.identity;
            var inv = Quaternion.Inverse(orientation);
            bool Inside(Vector3 p) { var l = inv * (p - center); return Math.Abs(l.x) <= halfExtents.x + 1e-4f && Math.Abs(l.y) <= halfExtents.y + 1e-4f && Math.Abs(l.z) <= halfExtents.z + 1e-4f; }
            return Candidates(layerMask, q).Where(c =>
            {
                var p = c.ClosestPoint(center); if (Inside(p)) return true;
                var l = inv * (p - center); var clamped = center + orientation * Vector3.Max(-halfExtents, Vector3.Min(halfExtents, l));
                return Inside(c.ClosestPoint(clamped));
            }).ToArray();
        }
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);

        static int Fill<T>(T[] src, T[] dst) { int n = Math.Min(src.Length, dst.Length); Array.Copy(src, dst, n); return n; }
    }
}
