// Stand-in for Unity's physics engine: collider geometry (box, capsule, heightmap) and the simulation step.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    // A collider's world geometry at the time of a query.
    internal abstract class Shape
    {
        internal Collider col;
        internal abstract Bounds Aabb { get; }
        // Signed distance from segment a-b to the surface (negative inside); sa on the segment, sb on the surface, n outward at sb.
        internal abstract float Seg(Vector3 a, Vector3 b, float reach, out Vector3 sa, out Vector3 sb, out Vector3 n);
        internal abstract bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);
        internal abstract bool OverlapBox(BoxShape q);
    }

    internal static class Geo
    {
        // Golden-section search for the minimum of a convex f over [0, 1].
        internal static float Min01(Func<float, float> f)
        {
            const float g = 0.618034f;
            float lo = 0, hi = 1, x1 = hi - g, x2 = g, f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            float m = (lo + hi) * 0.5f, f0 = f(0), fe = f(1), fm = f(m);
            return f0 <= fm && f0 <= fe ? 0 : fe < fm ? 1 : m;
        }
        internal static Vector3 ClosestOnSeg(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            t = l < 1e-12f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
            return a + ab * t;
        }
        internal static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        // Ray against an axis-aligned box: entry and exit distances and the entry face normal.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, out float t0, out float t1, out Vector3 n)
        {
            t0 = float.NegativeInfinity; t1 = float.PositiveInfinity; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float a = (mn[i] - o[i]) / d[i], b = (mx[i] - o[i]) / d[i];
                var ni = Vector3.zero; ni[i] = d[i] > 0 ? -1 : 1;
                if (a > b) { var x = a; a = b; b = x; }
                if (a > t0) { t0 = a; n = ni; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }
        internal static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
        // Front-face ray/triangle intersection.
        internal static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (det < 1e-12f) return false;
            float inv = 1f / det; var s = o - a;
            float u = Vector3.Dot(s, p) * inv; if (u < -1e-6f || u > 1 + 1e-6f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv; if (v < -1e-6f || u + v > 1 + 1e-6f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0;
        }
        internal static Vector3 AnyPerp(Vector3 v) => Vector3.Cross(v, Math.Abs(v.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
    }

    internal sealed class BoxShape : Shape
    {
        internal readonly Vector3 c, e; internal readonly Quaternion r, inv;
        internal BoxShape(Vector3 c, Quaternion r, Vector3 e) { this.c = c; this.r = r.normalized; inv = Quaternion.Inverse(this.r); this.e = e; }
        internal Vector3 Axis(int i) { var v = Vector3.zero; v[i] = 1; return r * v; }
        internal override Bounds Aabb
        {
            get
            {
                var h = Vector3.zero;
                for (int i = 0; i < 3; i++) { var a = Axis(i) * e[i]; h += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)); }
                return new Bounds(c, h * 2);
            }
        }
        internal float Point(Vector3 p, out Vector3 sb, out Vector3 n)
        {
            var q = inv * (p - c);
            var cl = new Vector3(Mathf.Clamp(q.x, -e.x, e.x), Mathf.Clamp(q.y, -e.y, e.y), Mathf.Clamp(q.z, -e.z, e.z));
            var dv = q - cl; float d = dv.magnitude;
            if (d > 1e-7f) { sb = c + r * cl; n = r * (dv / d); return d; }
            int ax = 0; float best = float.MaxValue;
            for (int i = 0; i < 3; i++) { float m = e[i] - Math.Abs(q[i]); if (m < best) { best = m; ax = i; } }
            float sg = q[ax] >= 0 ? 1 : -1;
            cl[ax] = sg * e[ax]; var nl = Vector3.zero; nl[ax] = sg;
            sb = c + r * cl; n = r * nl; return -best;
        }
        internal override float Seg(Vector3 a, Vector3 b, float reach, out Vector3 sa, out Vector3 sb, out Vector3 n)
        {
            float t = (a - b).sqrMagnitude < 1e-12f ? 0 : Geo.Min01(x => Point((a + (b - a) * x), out _, out _));
            sa = (a + (b - a) * t);
            return Point(sa, out sb, out n);
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            n = Vector3.zero;
            if (!Geo.Slab(inv * (o - c), inv * d, -e, e, out t, out _, out var nl) || t < 0 || t > max) return false;
            n = r * nl; return true;
        }
        internal override bool OverlapBox(BoxShape q)
        {
            var axes = new List<Vector3>();
            for (int i = 0; i < 3; i++) { axes.Add(Axis(i)); axes.Add(q.Axis(i)); }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) { var x = Vector3.Cross(Axis(i), q.Axis(j)); if (x.sqrMagnitude > 1e-10f) axes.Add(x.normalized); }
            var dc = q.c - c;
            foreach (var l in axes)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(Axis(i), l)) * e[i]; rb += Math.Abs(Vector3.Dot(q.Axis(i), l)) * q.e[i]; }
                if (Math.Abs(Vector3.Dot(dc, l)) > ra + rb) return false;
            }
            return true;
        }
    }

    internal sealed class CapsuleShape : Shape
    {
        internal readonly Vector3 A, B; internal readonly float R;
        internal CapsuleShape(Vector3 a, Vector3 b, float r) { A = a; B = b; R = r; }
        internal override Bounds Aabb { get { var bb = new Bounds(A, Vector3.zero); bb.Encapsulate(B); bb.Expand(2 * R); return bb; } }
        internal override float Seg(Vector3 a, Vector3 b, float reach, out Vector3 sa, out Vector3 sb, out Vector3 n)
        {
            Geo.SegSeg(a, b, A, B, out sa, out var c);
            var v = sa - c; float l = v.magnitude;
            n = l > 1e-7f ? v / l : Geo.AnyPerp(B - A);
            sb = c + n * R;
            return l - R;
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            if (Seg(o, o, 0, out _, out _, out _) < 0) return false;
            var bb = Aabb;
            if (!Geo.Slab(o, d, bb.min, bb.max, out float t0, out float t1, out _) || t1 < 0 || t0 > max) return false;
            t = Math.Max(0, t0);
            for (int i = 0; i < 200 && t <= Math.Min(max, t1); i++)
            {
                float g = Seg(o + d * t, o + d * t, 0, out _, out _, out n);
                if (g < 1e-5f) return t <= max;
                t += g;
            }
            return false;
        }
        internal override bool OverlapBox(BoxShape q) => q.Seg(A, B, R, out _, out _, out _) <= R;
    }

    // Heightmap surface: cells split along the (x, z)-(x+1, z+1) diagonal, solid below.
    internal sealed class TerrainShape : Shape
    {
        readonly TerrainData d; readonly Vector3 o; readonly float sx, sz; readonly int res;
        internal TerrainShape(TerrainData d, Vector3 o) { this.d = d; this.o = o; var s = d.heightmapScale; sx = s.x; sz = s.z; res = d.heightmapResolution; }
        Vector3 V(int i, int j) => o + new Vector3(i * sx, d.GetHeight(i, j), j * sz);
        internal override Bounds Aabb
        {
            get { var (lo, hi) = d.Range(); var bb = new Bounds(); bb.SetMinMax(o + new Vector3(0, lo, 0), o + new Vector3(d.size.x, hi, d.size.z)); return bb; }
        }
        // World height at world x, z (and the triangle normal), or NaN off the terrain.
        internal float HeightAt(float x, float z, out Vector3 n)
        {
            n = Vector3.up;
            float u = (x - o.x) / sx, w = (z - o.z) / sz;
            if (u < 0 || w < 0 || u > res - 1 || w > res - 1) return float.NaN;
            int i = Math.Min((int)u, res - 2), j = Math.Min((int)w, res - 2);
            u -= i; w -= j;
            float h00 = d.GetHeight(i, j), h10 = d.GetHeight(i + 1, j), h01 = d.GetHeight(i, j + 1), h11 = d.GetHeight(i + 1, j + 1), h;
            if (w >= u) { h = h00 + u * (h11 - h01) + w * (h01 - h00); n = new Vector3(-(h11 - h01) / sx, 1, -(h01 - h00) / sz).normalized; }
            else { h = h00 + u * (h10 - h00) + w * (h11 - h10); n = new Vector3(-(h10 - h00) / sx, 1, -(h11 - h10) / sz).normalized; }
            return o.y + h;
        }
        void Cells(float x0, float x1, float z0, float z1, Action<int, int> f)
        {
            int i0 = Math.Max(0, (int)Math.Floor((x0 - o.x) / sx)), i1 = Math.Min(res - 2, (int)Math.Floor((x1 - o.x) / sx));
            int j0 = Math.Max(0, (int)Math.Floor((z0 - o.z) / sz)), j1 = Math.Min(res - 2, (int)Math.Floor((z1 - o.z) / sz));
            for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++) f(i, j);
        }
        internal override float Seg(Vector3 a, Vector3 b, float reach, out Vector3 sa, out Vector3 sb, out Vector3 n)
        {
            // A segment end under the surface: depth straight down to it.
            float best = float.MaxValue; Vector3 bsa = a, bsb = a - Vector3.up * reach, bn = Vector3.up;
            foreach (var p in new[] { a, b })
            {
                float h = HeightAt(p.x, p.z, out var tn);
                if (!float.IsNaN(h) && h > p.y && -(h - p.y) * tn.y < best) { best = -(h - p.y) * tn.y; bsa = p; bsb = new Vector3(p.x, h, p.z); bn = tn; }
            }
            if (best < 0) { sa = bsa; sb = bsb; n = bn; return best; }
            var mn = Vector3.Min(a, b) - Vector3.one * reach; var mx = Vector3.Max(a, b) + Vector3.one * reach;
            Cells(mn.x, mx.x, mn.z, mx.z, (i, j) =>
            {
                Vector3 v00 = V(i, j), v10 = V(i + 1, j), v01 = V(i, j + 1), v11 = V(i + 1, j + 1);
                Tri(a, b, v00, v01, v11, ref best, ref bsa, ref bsb, ref bn);
                Tri(a, b, v00, v11, v10, ref best, ref bsa, ref bsb, ref bn);
            });
            if (best == float.MaxValue) { sa = a; sb = a - Vector3.up * reach; n = Vector3.up; return reach; }
            // Triangles outside the window are farther than reach, so reach is a safe bound.
            sa = bsa; sb = bsb; n = bn; return Math.Min(best, reach);
        }
        static void Tri(Vector3 a, Vector3 b, Vector3 p, Vector3 q, Vector3 r, ref float best, ref Vector3 sa, ref Vector3 sb, ref Vector3 n)
        {
            // Skip a triangle whose bounds are farther than the best distance so far.
            var tmn = Vector3.Min(p, Vector3.Min(q, r)); var tmx = Vector3.Max(p, Vector3.Max(q, r));
            var smn = Vector3.Min(a, b); var smx = Vector3.Max(a, b);
            var gap = Vector3.Max(Vector3.zero, Vector3.Max(tmn - smx, smn - tmx));
            if (gap.sqrMagnitude >= best * best) return;
            var tn = Vector3.Cross(q - p, r - p).normalized;
            Vector3 pa = a, pb = Geo.ClosestOnTri(a, p, q, r);
            float dist = (pa - pb).sqrMagnitude;
            void Try(Vector3 x, Vector3 y) { float dd = (x - y).sqrMagnitude; if (dd < dist) { dist = dd; pa = x; pb = y; } }
            float da = Vector3.Dot(a - p, tn), db = Vector3.Dot(b - p, tn);
            if (da * db <= 0 && da != db)
            {
                var x = a + (b - a) * (da / (da - db));
                if ((Geo.ClosestOnTri(x, p, q, r) - x).sqrMagnitude < 1e-12f) { dist = 0; pa = pb = x; }
            }
            if (dist > 0)
            {
                Try(b, Geo.ClosestOnTri(b, p, q, r));
                Geo.SegSeg(a, b, p, q, out var c1, out var c2); Try(c1, c2);
                Geo.SegSeg(a, b, q, r, out c1, out c2); Try(c1, c2);
                Geo.SegSeg(a, b, r, p, out c1, out c2); Try(c1, c2);
            }
            dist = (float)Math.Sqrt(dist);
            if (dist >= best) return;
            best = dist; sa = pa; sb = pb;
            n = dist > 1e-6f ? (pa - pb) / dist : tn;
            if (Vector3.Dot(n, tn) < 0) n = tn;
        }
        internal override bool Ray(Vector3 ro, Vector3 dir, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            var bb = Aabb; bb.Expand(0.002f);
            if (!Geo.Slab(ro, dir, bb.min, bb.max, out float t0, out float t1, out _) || t1 < 0 || t0 > max) return false;
            t0 = Math.Max(0, t0); t1 = Math.Min(t1, max);
            Vector3 p0 = ro + dir * t0, p1 = ro + dir * t1;
            float best = float.MaxValue; var bn = Vector3.up;
            Cells(Math.Min(p0.x, p1.x), Math.Max(p0.x, p1.x), Math.Min(p0.z, p1.z), Math.Max(p0.z, p1.z), (i, j) =>
            {
                Vector3 v00 = V(i, j), v10 = V(i + 1, j), v01 = V(i, j + 1), v11 = V(i + 1, j + 1);
                if (Geo.RayTri(ro, dir, v00, v01, v11, out float a) && a < best) { best = a; bn = Vector3.Cross(v01 - v00, v11 - v00).normalized; }
                if (Geo.RayTri(ro, dir, v00, v11, v10, out float b) && b < best) { best = b; bn = Vector3.Cross(v11 - v00, v10 - v00).normalized; }
            });
            if (best == float.MaxValue || best > max) return false;
            t = best; n = bn; return true;
        }
        internal override bool OverlapBox(BoxShape q)
        {
            var bb = q.Aabb; Vector3 mn = bb.min, mx = bb.max;
            float top = float.NegativeInfinity;
            void Sample(float x, float z) { float h = HeightAt(x, z, out _); if (!float.IsNaN(h) && h > top) top = h; }
            Sample(mn.x, mn.z); Sample(mn.x, mx.z); Sample(mx.x, mn.z); Sample(mx.x, mx.z);
            Cells(mn.x, mx.x, mn.z, mx.z, (i, j) =>
            {
                float x = o.x + i * sx, z = o.z + j * sz;
                foreach (var (vx, vz) in new[] { (x, z), (x + sx, z), (x, z + sz), (x + sx, z + sz) })
                    if (vx >= mn.x && vx <= mx.x && vz >= mn.z && vz <= mx.z) Sample(vx, vz);
                // Where the box edges cross grid lines and diagonals.
                foreach (var ez in new[] { mn.z, mx.z }) if (ez >= z && ez <= z + sz) { Sample(Mathf.Clamp(x, mn.x, mx.x), ez); Sample(Mathf.Clamp(x + (ez - z) * sx / sz, mn.x, mx.x), ez); }
                foreach (var ex in new[] { mn.x, mx.x }) if (ex >= x && ex <= x + sx) { Sample(ex, Mathf.Clamp(z, mn.z, mx.z)); Sample(ex, Mathf.Clamp(z + (ex - x) * sz / sx, mn.z, mx.z)); }
            });
            return mn.y <= top;
        }
    }

    public static partial class Physics
    {
        sealed class Contact { internal PairData pair; internal int i; internal Rigidbody other; internal bool ccd; internal float impulse; }

        // One physics step of dt seconds: forces and gravity, contacts (offered to the ContactModifyEvent handlers), solver, integration.
        public static void Simulate(float dt)
        {
            if (dt <= 0) return;
            bodies.RemoveAll(b => b.destroyed);
            var world = World(-1, QueryTriggerInteraction.Ignore);
            var regular = new List<ModifiableContactPair>(); var ccd = new List<ModifiableContactPair>();
            var perBody = new List<(Rigidbody, List<Contact>)>();
            foreach (var rb in bodies.ToArray())
            {
                if (!rb || !rb.gameObject.activeInHierarchy) continue;
                if (rb.moveRot.HasValue) { rb.rotation = rb.moveRot.Value; rb.moveRot = null; }
                if (rb.isKinematic) continue;
                var v = rb.linearVelocity + (rb.useGravity ? gravity : Vector3.zero) * dt;
                v *= 1f / (1f + dt * rb.linearDamping);
                var w = rb.angularVelocity * (1f / (1f + dt * rb.angularDamping));
                var c = rb.constraints;
                if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
                if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
                if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
                if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
                if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
                if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
                rb.linearVelocity = v; rb.angularVelocity = Vector3.ClampMagnitude(w, 50f);
                var contacts = new List<Contact>();
                Gather(rb, world, v.magnitude * dt, contacts, regular, ccd);
                perBody.Add((rb, contacts));
            }
            var scene = default(PhysicsScene);
            if (regular.Count > 0) ContactModifyEvent?.Invoke(scene, new NativeArray<ModifiableContactPair>(regular.ToArray(), Allocator.Temp));
            if (ccd.Count > 0) ContactModifyEventCCD?.Invoke(scene, new NativeArray<ModifiableContactPair>(ccd.ToArray(), Allocator.Temp));
            foreach (var (rb, contacts) in perBody) Solve(rb, contacts, dt);
        }

        static void Gather(Rigidbody rb, List<Shape> world, float travel, List<Contact> contacts, List<ModifiableContactPair> regular, List<ModifiableContactPair> ccd)
        {
            bool continuous = rb.collisionDetectionMode == CollisionDetectionMode.Continuous || rb.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic;
            foreach (var mine in rb.Colliders())
            {
                var segs = new List<(Vector3, Vector3, float)>();
                var own = mine.Shape();
                if (own is CapsuleShape cs) segs.Add((cs.A, cs.B, cs.R));
                else if (own is BoxShape bs)
                    for (int k = 0; k < 12; k++)
                    {
                        int ax = k / 4, s1 = (k & 1) == 0 ? -1 : 1, s2 = (k & 2) == 0 ? -1 : 1;
                        Vector3 u = bs.Axis((ax + 1) % 3) * bs.e[(ax + 1) % 3] * s1, w = bs.Axis((ax + 2) % 3) * bs.e[(ax + 2) % 3] * s2, a = bs.Axis(ax) * bs.e[ax];
                        segs.Add((bs.c + u + w - a, bs.c + u + w + a, 0));
                    }
                else continue;
                foreach (var s in world)
                {
                    var oc = s.col;
                    var orb = oc.attachedRigidbody;
                    if (orb == rb || !Collides(mine, oc)) continue;
                    if ((((rb.excludeLayers.value >> oc.gameObject.layer) & 1) != 0)) continue;
                    float offset = mine.contactOffset + oc.contactOffset, margin = offset + travel;
                    var pts = new List<(Vector3 p, Vector3 n, float sep)>();
                    foreach (var (a, b, r) in segs)
                    {
                        void Add(Vector3 pa, Vector3 pb)
                        {
                            float g = s.Seg(pa, pb, r + margin, out var sa, out _, out var n) - r;
                            if (g >= margin) return;
                            var pt = sa - n * r;
                            foreach (var x in pts) if ((x.p - pt).sqrMagnitude < Math.Max(r * r * 0.25f, 1e-4f)) return;
                            if (pts.Count < 8) pts.Add((pt, n, g));
                        }
                        Add(a, b); Add(a, a); Add(b, b);
                    }
                    if (pts.Count == 0) continue;
                    // A continuous body hands the contacts it only reaches through its motion to the CCD handlers.
                    bool isCcd = continuous && travel > offset && pts.TrueForAll(x => x.sep > offset);
                    var pd = new PairData(pts.Count)
                    {
                        col = mine.GetInstanceID(), other = oc.GetInstanceID(),
                        pos = rb.position, rot = rb.rotation, otherPos = orb ? orb.position : oc.transform.position, otherRot = orb ? orb.rotation : oc.transform.rotation
                    };
                    var m1 = mine.sharedMaterial ?? defaultMaterial; var m2 = oc.sharedMaterial ?? defaultMaterial;
                    var comb = (PhysicsMaterialCombine)Math.Max((int)m1.frictionCombine, (int)m2.frictionCombine);
                    for (int i = 0; i < pts.Count; i++)
                    {
                        pd.points[i] = pts[i].p; pd.normals[i] = isCcd ? -pts[i].n : pts[i].n; pd.seps[i] = pts[i].sep;
                        pd.sFric[i] = PhysicsMaterial.Combine(m1.staticFriction, m2.staticFriction, comb);
                        pd.dFric[i] = PhysicsMaterial.Combine(m1.dynamicFriction, m2.dynamicFriction, comb);
                        pd.bounce[i] = PhysicsMaterial.Combine(m1.bounciness, m2.bounciness, (PhysicsMaterialCombine)Math.Max((int)m1.bounceCombine, (int)m2.bounceCombine));
                        contacts.Add(new Contact { pair = pd, i = i, other = orb, ccd = isCcd });
                    }
                    // Only pairs with a collider that asks for contact modification reach the handlers.
                    if (mine.hasModifiableContacts || oc.hasModifiableContacts) (isCcd ? ccd : regular).Add(new ModifiableContactPair(pd));
                }
            }
        }
        static readonly PhysicsMaterial defaultMaterial = new PhysicsMaterial("Default");

        /// <summary>
        /// Only this body's position, velocity and rotation change. The other collider's body gets
        /// no reaction, contacts add no spin, and the combined bounciness is never read, so
        /// approaching speed is simply cancelled. In Unity, two dynamic bodies push each other
        /// apart and bouncy materials rebound.
        /// </summary>
        static void Solve(Rigidbody rb, List<Contact> contacts, float dt)
        {
            var v = rb.linearVelocity; var push = Vector3.zero;
            contacts.RemoveAll(c => c.pair.ignored[c.i] || c.pair.maxImpulse[c.i] <= 0);
            Vector3 N(Contact c) => c.ccd ? -c.pair.normals[c.i] : c.pair.normals[c.i];
            // Position: push out of penetration along the (possibly modified) normals.
            for (int it = 0; it < 8; it++)
                foreach (var c in contacts)
                {
                    var n = N(c); float s = c.pair.seps[c.i] + Vector3.Dot(push, n);
                    if (s < 0) push -= n * s;
                }
            // Velocity: do not close more than the remaining gap this step; friction from the normal impulse.
            for (int it = 0; it < 8; it++)
                foreach (var c in contacts)
                {
                    var n = N(c); var surf = (c.other ? c.other.GetPointVelocity(c.pair.points[c.i]) : Vector3.zero) + c.pair.targetVel[c.i];
                    float gap = Math.Max(0, c.pair.seps[c.i] + Vector3.Dot(push, n));
                    float vn = Vector3.Dot(v - surf, n), bound = -gap / dt;
                    if (vn < bound)
                    {
                        float j = Math.Min(bound - vn, c.pair.maxImpulse[c.i] / Math.Max(rb.mass, 1e-6f) - c.impulse);
                        if (j > 0) { v += n * j; c.impulse += j; }
                    }
                }
            foreach (var c in contacts)
            {
                if (c.impulse <= 0) continue;
                var n = N(c); var surf = c.other ? c.other.GetPointVelocity(c.pair.points[c.i]) : Vector3.zero;
                var rel = v - surf; var vt = rel - n * Vector3.Dot(rel, n); float m = vt.magnitude;
                if (m < 1e-9f) continue;
                if (m <= c.pair.sFric[c.i] * c.impulse) v -= vt;
                else v -= vt / m * Math.Min(m, c.pair.dFric[c.i] * c.impulse);
            }
            rb.position = rb.position + push + v * dt;
            // A body that closed its gap this step arrives at rest against the surface.
            foreach (var c in contacts)
            {
                if (c.impulse <= 0) continue;
                var n = N(c); var surf = c.other ? c.other.GetPointVelocity(c.pair.points[c.i]) : Vector3.zero;
                float vn = Vector3.Dot(v - surf, n);
                if (vn < 0) v -= n * vn;
            }
            rb.linearVelocity = v;
            var w = rb.angularVelocity;
            if (w.sqrMagnitude > 1e-12f) rb.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rb.rotation;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] items;
        /// <summary>
        /// This wraps the given array without copying it and ignores the allocator. Writes through
        /// the indexer therefore change the caller's array. Unity instead copies the elements into
        /// newly allocated native memory.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) { items = array; }
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// A longer source array is cut down to this array's length here, whereas Unity throws when
        /// the lengths differ.
        /// </summary>
        public void CopyFrom(T[] a) => Array.Copy(a, items, items.Length);
        public void Dispose() => items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? new T[0])).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
