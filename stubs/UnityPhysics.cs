// Stand-in for Unity's physics: layer masks, rays, bounds, colliders, terrain data, rigidbodies, contact pairs and queries.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using QTI = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public override string ToString() => value.ToString();
    }

    public struct Ray
    {
        Vector3 dir;
        public Vector3 origin;
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + dir * d;
    }

    public struct RaycastHit
    {
        internal Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => col;
        public int colliderInstanceID => col ? col.GetInstanceID() : 0;
        public Rigidbody rigidbody => col ? col.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb ? rb.transform : col ? col.transform : null; } }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { extents = (mx - mn) * 0.5f; center = mn + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float a) => extents += Vector3.one * (a * 0.5f);
        public void Expand(Vector3 a) => extents += a * 0.5f;
        public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public bool Intersects(Bounds o) { Vector3 a = min, b = max, c = o.min, d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        internal static float Combine(float a, float b, PhysicsMaterialCombine m) =>
            m == PhysicsMaterialCombine.Minimum ? Math.Min(a, b) : m == PhysicsMaterialCombine.Maximum ? Math.Max(a, b) : m == PhysicsMaterialCombine.Multiply ? a * b : (a + b) * 0.5f;
    }

    public abstract class Collider : Component
    {
        bool enabledFlag = true;
        PhysicsMaterial mat;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public bool hasModifiableContacts { get; set; }
        public PhysicsMaterial sharedMaterial { get => mat; set => mat = value; }
        /// <summary>
        /// Unlike Unity, which gives each collider its own copy of the shared material on first
        /// access, this getter returns the shared material itself. Edits made through it therefore
        /// reach every collider that shares that material. Only when no material is set does it
        /// create and keep a new default one.
        /// </summary>
        public PhysicsMaterial material { get => mat ?? (mat = new PhysicsMaterial("Default")); set => mat = value; }
        public Rigidbody attachedRigidbody { get { for (var t = transform; t != null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb) return rb; } return null; } }
        public Bounds bounds => InWorld ? Shape().Aabb : new Bounds(transform.position, Vector3.zero);

        protected Collider() { Physics.colliders.Add(this); }
        internal override void ResetClone() { base.ResetClone(); Physics.colliders.Add(this); }
        internal bool InWorld => this && enabledFlag && gameObject != null && gameObject.activeInHierarchy;
        internal abstract Shape Shape();

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!InWorld || !Shape().Ray(ray.origin, ray.direction, maxDistance, out float t, out var n)) return false;
            hit = new RaycastHit { col = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape Shape()
        {
            var t = transform; var s = t.lossyScale;
            return new BoxShape(t.TransformPoint(center), t.rotation, Vector3.Scale(size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))) * 0.5f) { col = this };
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Shape Shape()
        {
            var t = transform; var s = t.lossyScale; var c = t.TransformPoint(center);
            return new CapsuleShape(c, c, radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)))) { col = this };
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Shape Shape()
        {
            var t = transform; var s = t.lossyScale;
            float a = Math.Abs(s[direction]), o = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float r = radius * o, half = Math.Max(0, height * a * 0.5f - r);
            var axis = Vector3.zero; axis[direction] = 1;
            var c = t.TransformPoint(center); var w = t.rotation * axis * half;
            return new CapsuleShape(c - w, c + w, r) { col = this };
        }
    }

    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override Shape Shape() => new TerrainShape(terrainData, transform.position) { col = this };
    }

    // Heightmap: heights[z, x] normalised to 0..1 over size.y, vertices spaced size / (resolution - 1).
    public class TerrainData : Object
    {
        int res = 33;
        float[,] heights = new float[33, 33];
        Vector3 sz = new Vector3(1000, 600, 1000);
        internal int version;
        public int heightmapResolution
        {
            get => res;
            // This stub accepts any value of 2 or more as it is and replaces the heights with a
            // flat, all-zero grid. Unity instead rounds the resolution to a power of two plus one
            // within 33 to 4097.
            set { res = Math.Max(2, value); heights = new float[res, res]; version++; }
        }
        public Vector3 size { get => sz; set { sz = value; version++; } }
        public Vector3 heightmapScale => new Vector3(sz.x / (res - 1), sz.y, sz.z / (res - 1));
        public float GetHeight(int x, int y) => heights[Mathf.Clamp(y, 0, res - 1), Mathf.Clamp(x, 0, res - 1)] * sz.y;
        public void SetHeights(int x, int y, float[,] h)
        {
            for (int j = 0; j < h.GetLength(0); j++) for (int i = 0; i < h.GetLength(1); i++) heights[y + j, x + i] = Mathf.Clamp01(h[j, i]);
            version++;
        }
        // This heightmap has no holes.
        public bool IsHole(int x, int y) => false;
        (int v, float lo, float hi) range = (-1, 0, 0);
        internal (float, float) Range()
        {
            if (range.v != version)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var v in heights) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                range = (version, lo * sz.y, hi * sz.y);
            }
            return (range.lo, range.hi);
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public class Rigidbody : Component
    {
        internal Quaternion? moveRot;
        Vector3? com;
        public Rigidbody() { Physics.bodies.Add(this); }
        internal override void ResetClone() { base.ResetClone(); Physics.bodies.Add(this); }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public LayerMask excludeLayers { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 centerOfMass
        {
            get
            {
                if (com.HasValue) return com.Value;
                // With no value set, this averages the centres of the colliders' bounds with equal
                // weight. Unity instead derives the centre of mass from the colliders' shapes at
                // uniform density, so bigger colliders count for more.
                var cs = Colliders(); if (cs.Count == 0) return Vector3.zero;
                var sum = Vector3.zero; foreach (var c in cs) sum += transform.InverseTransformPoint(c.bounds.center);
                return sum / cs.Count;
            }
            set => com = value;
        }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 GetPointVelocity(Vector3 p) => (isKinematic ? Vector3.zero : linearVelocity) + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        public void MoveRotation(Quaternion r) => moveRot = r.normalized;
        internal List<Collider> Colliders()
        {
            var list = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.InWorld && !c.isTrigger && c.attachedRigidbody == this) list.Add(c);
            return list;
        }
    }

    public struct PhysicsScene
    {
        public void Simulate(float step) => Physics.Simulate(step);
    }

    // Shared state of one contact pair; the struct below only refers to it, so copies write through.
    internal sealed class PairData
    {
        internal int col, other, count;
        internal Vector3 pos, otherPos; internal Quaternion rot, otherRot;
        internal Vector3[] points, normals, targetVel;
        internal float[] seps, sFric, dFric, bounce, maxImpulse;
        internal bool[] ignored;
        internal PairData(int n)
        {
            count = n; points = new Vector3[n]; normals = new Vector3[n]; targetVel = new Vector3[n];
            seps = new float[n]; sFric = new float[n]; dFric = new float[n]; bounce = new float[n]; maxImpulse = new float[n]; ignored = new bool[n];
            for (int i = 0; i < n; i++) maxImpulse[i] = float.PositiveInfinity;
        }
    }

    public struct ModifiableContactPair
    {
        readonly PairData d;
        internal ModifiableContactPair(PairData d) { this.d = d; }
        public int colliderInstanceID => d.col;
        public int otherColliderInstanceID => d.other;
        public int contactCount => d.count;
        public Vector3 GetPoint(int i) => d.points[i];
        public void SetPoint(int i, Vector3 p) => d.points[i] = p;
        public Vector3 GetNormal(int i) => d.normals[i];
        public void SetNormal(int i, Vector3 n) => d.normals[i] = n.normalized;
        public float GetSeparation(int i) => d.seps[i];
        public void SetSeparation(int i, float s) => d.seps[i] = s;
        public void SetStaticFriction(int i, float f) => d.sFric[i] = f;
        public float GetDynamicFriction(int i) => d.dFric[i];
        public void SetDynamicFriction(int i, float f) => d.dFric[i] = f;
        public void IgnoreContact(int i) => d.ignored[i] = true;
    }

    public static partial class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static readonly bool[,] ignoredLayers = new bool[32, 32];
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool queriesHitTriggers { get; set; } = true;

        // Contact pairs of one step, before the solver uses them (normals point from the other collider to the first).
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEvent;
        // Contact pairs found ahead of a fast continuous body (normals point from the first collider to the other).
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEventCCD;

        static (int, int) Key(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && ignoredPairs.Contains(Key(a, b));
        public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers[a, b];
        internal static bool Collides(Collider a, Collider b)
        {
            int la = a.gameObject.layer, lb = b.gameObject.layer;
            if (ignoredLayers[la, lb] || GetIgnoreCollision(a, b)) return false;
            if (((a.excludeLayers.value >> lb) & 1) != 0 && ((a.includeLayers.value >> lb) & 1) == 0) return false;
            if (((b.excludeLayers.value >> la) & 1) != 0 && ((b.includeLayers.value >> la) & 1) == 0) return false;
            return true;
        }
        // Removes every collider, body, ignore setting and contact handler (between tests).
        public static void ResetWorld()
        {
            colliders.Clear(); bodies.Clear(); ignoredPairs.Clear(); Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
            ContactModifyEvent = null; ContactModifyEventCCD = null; gravity = new Vector3(0, -9.81f, 0);
        }

        internal static List<Shape> World(int mask, QTI q)
        {
            bool triggers = q == QTI.Collide || (q == QTI.UseGlobal && queriesHitTriggers);
            colliders.RemoveAll(c => c.destroyed);
            var list = new List<Shape>();
            foreach (var c in colliders)
                if (c.InWorld && ((mask >> c.gameObject.layer) & 1) != 0 && (triggers || !c.isTrigger))
                {
                    if (c is TerrainCollider tc && !tc.terrainData) continue;
                    list.Add(c.Shape());
                }
            return list;
        }

        // Queries (defaults as Unity's: rays and sweeps skip the Ignore Raycast layer, overlaps test all layers)
        const float Inf = float.PositiveInfinity; const int Rays = -5, All = -1;
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = Rays, QTI q = QTI.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Inf, int layerMask = Rays, QTI q = QTI.UseGlobal) => First(RayAll(origin, direction, maxDistance, layerMask, q), out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Inf, int layerMask = Rays, QTI q = QTI.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = Rays, QTI q = QTI.UseGlobal) => Fill(RayAll(origin, direction, maxDistance, layerMask, q), results);
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = Rays, QTI q = QTI.UseGlobal) => Fill(SweepAll(p1, p2, radius, direction, maxDistance, layerMask, q), results);
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = All, QTI q = QTI.UseGlobal) => Fill(OverlapSeg(p0, p1, radius, layerMask, q), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = All, QTI q = QTI.UseGlobal) => Fill(OverlapBoxList(center, halfExtents, orientation, layerMask, q), results);
        static bool First(List<RaycastHit> all, out RaycastHit hit) { hit = all.Count > 0 ? all[0] : default; return all.Count > 0; }

        static List<RaycastHit> RayAll(Vector3 o, Vector3 dir, float max, int mask, QTI q)
        {
            var list = new List<RaycastHit>();
            var d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return list;
            foreach (var s in World(mask, q))
                if (s.Ray(o, d, max, out float t, out var n)) list.Add(new RaycastHit { col = s.col, point = o + d * t, normal = n, distance = t });
            // Hits are sorted nearest first, and RaycastNonAlloc and CapsuleCastNonAlloc copy them
            // out in that order. Unity leaves the order of non-alloc results undefined.
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            return list;
        }
        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }

        static List<RaycastHit> SweepAll(Vector3 a, Vector3 b, float r, Vector3 dir, float max, int mask, QTI q)
        {
            var list = new List<RaycastHit>();
            var d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return list;
            foreach (var s in World(mask, q))
                if (Sweep(s, a, b, r, d, max, out var hit)) list.Add(hit);
            list.Sort((x, y) => x.distance.CompareTo(y.distance));
            return list;
        }

        // Conservative advancement of a capsule along d; a start that already overlaps gives distance 0, point zero and normal -d.
        internal static bool Sweep(Shape s, Vector3 a, Vector3 b, float r, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            const float tol = 1e-4f;
            float minStep = Math.Max(1e-3f, r * 0.02f), reach = r + 0.1f;
            float G(float at) => s.Seg(a + d * at, b + d * at, reach, out _, out _, out _) - r;
            float g0 = G(0);
            if (g0 < -1e-5f) { hit = new RaycastHit { col = s.col, point = Vector3.zero, normal = -d, distance = 0 }; return true; }
            // Skip ahead to where the capsule's bounds reach the shape's bounds.
            var bb = s.Aabb; bb.Expand(2 * r + 0.01f);
            var bmin = Vector3.Min(a, b); var bmax = Vector3.Max(a, b);
            bb.extents += (bmax - bmin) * 0.5f;
            if (!Geo.Slab((bmin + bmax) * 0.5f, d, bb.min, bb.max, out float tEnter, out float tExit, out _) || tEnter > max || tExit < 0) return false;
            float t = Math.Max(0, tEnter), prev = t, g = t > 0 ? G(t) : g0;
            // Touching at the start counts only when the motion closes in.
            if (t == 0 && g <= tol && G(1e-3f) >= g - 1e-7f) { t = prev = minStep; g = G(t); }
            for (int i = 0; i < 4000 && t <= max; i++)
            {
                if (g <= tol)
                {
                    if (g < 0)
                    {
                        float lo = prev, hi = t;
                        for (int k = 0; k < 24; k++) { float m = (lo + hi) * 0.5f; if (G(m) > 0) lo = m; else hi = m; }
                        t = lo;
                    }
                    reach = r + 0.1f;
                    s.Seg(a + d * t, b + d * t, reach, out _, out var sp, out var sn);
                    hit = new RaycastHit { col = s.col, point = sp, normal = sn, distance = t };
                    return true;
                }
                prev = t;
                t += Math.Max(g, minStep);
                if (t > max) { if (prev >= max) break; t = max; }
                reach = r + Math.Min(Math.Max(2 * g, 0.1f), 4f);
                g = G(t);
            }
            return false;
        }

        static List<Collider> OverlapSeg(Vector3 a, Vector3 b, float r, int mask, QTI q)
        {
            var list = new List<Collider>();
            var qb = new Bounds(a, Vector3.zero); qb.Encapsulate(b); qb.Expand(2 * r + 1e-3f);
            foreach (var s in World(mask, q)) if (s.Aabb.Intersects(qb) && s.Seg(a, b, r + 0.1f, out _, out _, out _) - r <= 1e-5f) list.Add(s.col);
            return list;
        }
        static List<Collider> OverlapBoxList(Vector3 c, Vector3 e, Quaternion rot, int mask, QTI q)
        {
            if (rot.x == 0 && rot.y == 0 && rot.z == 0 && rot.w == 0) rot = Quaternion.identity;
            var box = new BoxShape(c, rot, e);
            var list = new List<Collider>();
            var qb = box.Aabb;
            foreach (var s in World(mask, q)) if (s.Aabb.Intersects(qb) && s.OverlapBox(box)) list.Add(s.col);
            return list;
        }
    }
}
