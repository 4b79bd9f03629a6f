// Stand-in for the Unity engine (UnityEngine.dll): shape geometry behind the physics queries and the
// physics step (rays, shape casts, distances, penetration). Not the real engine.
using System;

namespace UnityEngine
{
    // Double-precision vector used inside the geometry routines.
    internal struct D3
    {
        public double x, y, z;

        public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public D3(Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public Vector3 ToVector3() { return new Vector3((float)x, (float)y, (float)z); }
        public static D3 operator +(D3 a, D3 b) { return new D3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static D3 operator -(D3 a, D3 b) { return new D3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static D3 operator -(D3 a) { return new D3(-a.x, -a.y, -a.z); }
        public static D3 operator *(D3 a, double s) { return new D3(a.x * s, a.y * s, a.z * s); }
        public static double Dot(D3 a, D3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static D3 Cross(D3 a, D3 b) { return new D3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static D3 Min(D3 a, D3 b) { return new D3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static D3 Max(D3 a, D3 b) { return new D3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public double Sq { get { return x * x + y * y + z * z; } }
        public double Len { get { return Math.Sqrt(Sq); } }

        public D3 Unit(D3 fallback)
        {
            double l = Len;
            return l > 1e-12 ? this * (1.0 / l) : fallback;
        }

        public static D3 Rotate(Quaternion q, double x, double y, double z)
        {
            return new D3(q * new Vector3((float)x, (float)y, (float)z));
        }
    }

    // A collider in world space: a core (point, segment or oriented box) grown by a radius.
    // Spheres are a point core, capsules a segment core, boxes and mesh boxes a box core.
    internal struct Shape
    {
        public bool box;
        public D3 a, b;              // segment core (a == b for a sphere)
        public D3 c, ax, ay, az, h;  // box core: center, unit axes, half extents
        public double r;

        public static Shape Segment(D3 a, D3 b, double r)
        {
            var s = new Shape();
            s.a = a; s.b = b; s.r = r;
            return s;
        }

        public static Shape Box(D3 c, Quaternion rot, D3 h)
        {
            var s = new Shape();
            s.box = true; s.c = c; s.h = new D3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            s.ax = D3.Rotate(rot, 1, 0, 0).Unit(new D3(1, 0, 0));
            s.ay = D3.Rotate(rot, 0, 1, 0).Unit(new D3(0, 1, 0));
            s.az = D3.Rotate(rot, 0, 0, 1).Unit(new D3(0, 0, 1));
            return s;
        }

        public D3 Center { get { return box ? c : (a + b) * 0.5; } }
        public D3 Axis(int i) { return i == 0 ? ax : i == 1 ? ay : az; }
        public double Half(int i) { return i == 0 ? h.x : i == 1 ? h.y : h.z; }

        // Farthest point of the core along d.
        public D3 Support(D3 d)
        {
            if (!box) return D3.Dot(a, d) >= D3.Dot(b, d) ? a : b;
            return c + ax * (D3.Dot(ax, d) >= 0 ? h.x : -h.x) + ay * (D3.Dot(ay, d) >= 0 ? h.y : -h.y) + az * (D3.Dot(az, d) >= 0 ? h.z : -h.z);
        }

        // Largest projection of the whole shape onto the unit direction u.
        public double Reach(D3 u) { return D3.Dot(Support(u), u) + r; }

        public Shape Moved(D3 off)
        {
            Shape s = this;
            s.a = a + off; s.b = b + off; s.c = c + off;
            return s;
        }

        public void Aabb(out D3 min, out D3 max)
        {
            D3 e;
            D3 center;
            if (box)
            {
                center = c;
                e = new D3(Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                           Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                           Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
                min = center - e; max = center + e;
            }
            else
            {
                min = D3.Min(a, b); max = D3.Max(a, b);
            }
            min = min - new D3(r, r, r);
            max = max + new D3(r, r, r);
        }
    }

    internal static class Geometry
    {
        private struct Vert { public D3 w, pa, pb; }

        // Each face of a tetrahedron followed by the opposite vertex.
        private static readonly int[][] TetraFaces = { new[] { 0, 1, 2, 3 }, new[] { 0, 1, 3, 2 }, new[] { 0, 2, 3, 1 }, new[] { 1, 2, 3, 0 } };

        // GJK distance between the cores of A and B (radii ignored). Returns 0 when they overlap.
        public static double CoreDistance(in Shape A, in Shape B, out D3 pa, out D3 pb)
        {
            var s = new Vert[4];
            var lam = new double[4];
            int n = 0;
            D3 v = A.Center - B.Center;
            D3 dir = (-v).Unit(new D3(1, 0, 0));
            pa = A.Center; pb = B.Center;
            for (int iter = 0; iter < 64; iter++)
            {
                Vert p;
                p.pa = A.Support(dir);
                p.pb = B.Support(-dir);
                p.w = p.pa - p.pb;
                if (n > 0)
                {
                    double vv = v.Sq;
                    if (vv - D3.Dot(v, p.w) <= 1e-12 * Math.Max(vv, 1e-6)) break;
                    bool dup = false;
                    for (int i = 0; i < n; i++) if ((s[i].w - p.w).Sq < 1e-24) dup = true;
                    if (dup) break;
                }
                s[n++] = p;
                n = Solve(s, lam, n, out v);
                if (n == 4 || v.Sq < 1e-20) { Combine(s, lam, n, out pa, out pb); return 0; }
                dir = (-v).Unit(new D3(1, 0, 0));
            }
            Combine(s, lam, n, out pa, out pb);
            return (pa - pb).Len;
        }

        private static void Combine(Vert[] s, double[] lam, int n, out D3 pa, out D3 pb)
        {
            pa = new D3(); pb = new D3();
            for (int i = 0; i < n; i++) { pa = pa + s[i].pa * lam[i]; pb = pb + s[i].pb * lam[i]; }
        }

        // Closest point of the simplex to the origin; keeps only the vertices that support it.
        private static int Solve(Vert[] s, double[] lam, int n, out D3 v)
        {
            if (n == 1) { lam[0] = 1; v = s[0].w; return 1; }
            if (n == 2) return SolveSegment(s, lam, 0, 1, out v);
            if (n == 3) return SolveTriangle(s, lam, 0, 1, 2, out v);
            // Tetrahedron: the origin is inside unless it lies outside one of the faces.
            double best = double.MaxValue;
            Vert[] bestS = null; double[] bestL = null; int bestN = 0;
            v = new D3();
            for (int f = 0; f < 4; f++)
            {
                var F = TetraFaces[f];
                D3 a = s[F[0]].w, b = s[F[1]].w, c = s[F[2]].w, d = s[F[3]].w;
                D3 nrm = D3.Cross(b - a, c - a);
                double sp = D3.Dot(-a, nrm), sd = D3.Dot(d - a, nrm);
                if (sp * sd > 0 && Math.Abs(sd) > 1e-18) continue;
                var ts = new[] { s[F[0]], s[F[1]], s[F[2]], default(Vert) };
                var tl = new double[4];
                int tn = SolveTriangle(ts, tl, 0, 1, 2, out D3 tv);
                if (tv.Sq < best) { best = tv.Sq; bestS = ts; bestL = tl; bestN = tn; v = tv; }
            }
            if (bestS == null) { for (int i = 0; i < 4; i++) lam[i] = 0.25; v = new D3(); return 4; }
            for (int i = 0; i < bestN; i++) { s[i] = bestS[i]; lam[i] = bestL[i]; }
            return bestN;
        }

        private static int SolveSegment(Vert[] s, double[] lam, int i0, int i1, out D3 v)
        {
            D3 a = s[i0].w, b = s[i1].w, ab = b - a;
            double den = ab.Sq;
            double t = den > 1e-30 ? -D3.Dot(a, ab) / den : 0;
            Vert va = s[i0], vb = s[i1];
            if (t <= 0) { s[0] = va; lam[0] = 1; v = a; return 1; }
            if (t >= 1) { s[0] = vb; lam[0] = 1; v = b; return 1; }
            s[0] = va; s[1] = vb; lam[0] = 1 - t; lam[1] = t; v = a + ab * t;
            return 2;
        }

        // Closest point on triangle to the origin by Voronoi regions.
        private static int SolveTriangle(Vert[] s, double[] lam, int i0, int i1, int i2, out D3 v)
        {
            Vert A = s[i0], B = s[i1], C = s[i2];
            D3 a = A.w, b = B.w, c = C.w;
            D3 ab = b - a, ac = c - a, ap = -a;
            double d1 = D3.Dot(ab, ap), d2 = D3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) { s[0] = A; lam[0] = 1; v = a; return 1; }
            D3 bp = -b;
            double d3 = D3.Dot(ab, bp), d4 = D3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) { s[0] = B; lam[0] = 1; v = b; return 1; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double t = d1 / (d1 - d3);
                s[0] = A; s[1] = B; lam[0] = 1 - t; lam[1] = t; v = a + ab * t; return 2;
            }
            D3 cp = -c;
            double d5 = D3.Dot(ab, cp), d6 = D3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) { s[0] = C; lam[0] = 1; v = c; return 1; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double t = d2 / (d2 - d6);
                s[0] = A; s[1] = C; lam[0] = 1 - t; lam[1] = t; v = a + ac * t; return 2;
            }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                s[0] = B; s[1] = C; lam[0] = 1 - t; lam[1] = t; v = b + (c - b) * t; return 2;
            }
            double sum = va + vb + vc;
            if (Math.Abs(sum) < 1e-30)
            {
                // Degenerate triangle: fall back to its longest edge.
                s[0] = A; s[1] = (c - a).Sq > (b - a).Sq ? C : B;
                return SolveSegment(s, lam, 0, 1, out v);
            }
            double vv = vb / sum, ww = vc / sum;
            s[0] = A; s[1] = B; s[2] = C; lam[0] = 1 - vv - ww; lam[1] = vv; lam[2] = ww;
            v = a + ab * vv + ac * ww;
            return 3;
        }

        // Signed gap between the shapes (negative = penetration depth), the unit normal pointing
        // from B toward A, and a point on B's surface.
        public static double Gap(in Shape A, in Shape B, out D3 n, out D3 pointOnB)
        {
            double d = CoreDistance(A, B, out D3 pa, out D3 pb);
            if (d > 1e-9)
            {
                n = (pa - pb) * (1.0 / d);
                pointOnB = ContactPoint(A, B, n, pb) + n * B.r;
                return d - A.r - B.r;
            }
            double depth = Penetration(A, B, out n);
            pointOnB = ContactPoint(A, B, n, null) + n * B.r;
            return -depth;
        }

        // A point of B's core in the contact region: alternating projections between the
        // features of A and B that face each other along n, started at the centroid of the
        // smaller one, so face-to-face contacts report a central point rather than a corner.
        // When the projections have not met (e.g. nearly parallel crossing edges), the exact
        // closest point from GJK is used if there is one.
        private static D3 ContactPoint(in Shape A, in Shape B, D3 n, D3? closest)
        {
            D3 p = FeatureSize(A, -n) <= FeatureSize(B, n) ? Feature(A, -n, A.Center, false) : Feature(B, n, B.Center, false);
            for (int i = 0; i < 32; i++) p = Feature(A, -n, Feature(B, n, p, true), true);
            D3 q = Feature(B, n, p, true), off = Feature(A, -n, q, true) - q;
            if (closest.HasValue && (off - n * D3.Dot(off, n)).Len > 1e-6) return closest.Value;
            return q;
        }

        private static double FeatureSize(in Shape S, D3 u)
        {
            const double tol = 1e-5;
            if (!S.box)
            {
                D3 ab = S.b - S.a;
                return Math.Abs(D3.Dot(ab, u)) <= tol * ab.Len ? ab.Len : 0;
            }
            double size = 0;
            for (int i = 0; i < 3; i++) if (Math.Abs(D3.Dot(S.Axis(i), u)) <= tol) size += S.Half(i);
            return size;
        }

        // The part of S's core farthest along u (vertex, edge or face of a box; end or whole of a
        // segment): with project set, the point of it nearest p, otherwise its centroid.
        private static D3 Feature(in Shape S, D3 u, D3 p, bool project)
        {
            const double tol = 1e-5;
            if (!S.box)
            {
                D3 ab = S.b - S.a;
                double len = ab.Len, du = D3.Dot(ab, u);
                if (len < 1e-12) return S.a;
                if (du > tol * len) return S.b;
                if (du < -tol * len) return S.a;
                if (!project) return (S.a + S.b) * 0.5;
                double t = Math.Max(0, Math.Min(1, D3.Dot(p - S.a, ab) / (len * len)));
                return S.a + ab * t;
            }
            D3 res = S.c;
            for (int i = 0; i < 3; i++)
            {
                D3 axis = S.Axis(i);
                double hi = S.Half(i), du = D3.Dot(axis, u), l;
                if (du > tol) l = hi;
                else if (du < -tol) l = -hi;
                else l = project ? Math.Max(-hi, Math.Min(hi, D3.Dot(p - S.c, axis))) : 0;
                res = res + axis * l;
            }
            return res;
        }

        // Minimum translation that moves A out of B when their cores overlap: the least overlap
        // over the candidate separating axes (face normals, edge cross products, fallbacks).
        private static double Penetration(in Shape A, in Shape B, out D3 dir)
        {
            var axes = new System.Collections.Generic.List<D3>(32);
            var edgesA = Edges(A);
            var edgesB = Edges(B);
            if (A.box) { axes.Add(A.ax); axes.Add(A.ay); axes.Add(A.az); }
            if (B.box) { axes.Add(B.ax); axes.Add(B.ay); axes.Add(B.az); }
            foreach (var ea in edgesA) foreach (var eb in edgesB) axes.Add(D3.Cross(ea, eb));
            var world = new[] { new D3(1, 0, 0), new D3(0, 1, 0), new D3(0, 0, 1) };
            foreach (var e in edgesA) foreach (var w in world) axes.Add(D3.Cross(e, w));
            foreach (var e in edgesB) foreach (var w in world) axes.Add(D3.Cross(e, w));
            axes.Add(A.Center - B.Center);
            axes.AddRange(world);
            double best = double.MaxValue;
            dir = new D3(0, 1, 0);
            foreach (var raw in axes)
            {
                if (raw.Sq < 1e-18) continue;
                D3 u = raw.Unit(new D3(0, 1, 0));
                for (int sgn = 0; sgn < 2; sgn++)
                {
                    D3 uu = sgn == 0 ? u : -u;
                    double depth = B.Reach(uu) + A.Reach(-uu);
                    if (depth < best) { best = depth; dir = uu; }
                }
            }
            return best;
        }

        private static D3[] Edges(in Shape S)
        {
            if (S.box) return new[] { S.ax, S.ay, S.az };
            D3 e = S.b - S.a;
            return e.Sq > 1e-18 ? new[] { e.Unit(new D3(0, 1, 0)) } : new D3[0];
        }

        // Ray o + t*d (d unit) against shape S grown by 'grow': the entry and exit of the line
        // through the convex shape, with the outward normals there. False when the line misses.
        public static bool RayShape(D3 o, D3 d, in Shape S, double grow, out double tin, out D3 nin, out double tout, out D3 nout)
        {
            var acc = new Interval { tin = double.MaxValue, tout = double.MinValue };
            double R = S.r + grow;
            if (!S.box) RaySegment(o, d, S.a, S.b, R, ref acc);
            else if (R <= 0) RayBox(o, d, S.c, S.ax, S.ay, S.az, S.h, ref acc);
            else
            {
                // A grown box is the union of three boxes grown along one axis each and twelve
                // edge capsules.
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new D3(S.h.x + R, S.h.y, S.h.z), ref acc);
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new D3(S.h.x, S.h.y + R, S.h.z), ref acc);
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new D3(S.h.x, S.h.y, S.h.z + R), ref acc);
                for (int i = 0; i < 3; i++)
                {
                    D3 ai = S.Axis(i) * S.Half(i), aj = S.Axis((i + 1) % 3) * S.Half((i + 1) % 3), ak = S.Axis((i + 2) % 3) * S.Half((i + 2) % 3);
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            D3 m = S.c + aj * sj + ak * sk;
                            RaySegment(o, d, m - ai, m + ai, R, ref acc);
                        }
                }
            }
            tin = acc.tin; nin = acc.nin; tout = acc.tout; nout = acc.nout;
            return tin <= tout;
        }

        private struct Interval
        {
            public double tin, tout;
            public D3 nin, nout;

            public void Add(double t0, D3 n0, double t1, D3 n1)
            {
                if (t0 > t1) return;
                if (t0 < tin) { tin = t0; nin = n0; }
                if (t1 > tout) { tout = t1; nout = n1; }
            }
        }

        private static void RaySphere(D3 o, D3 d, D3 c, double R, ref Interval acc)
        {
            if (R <= 0) return;
            D3 m = o - c;
            double b = D3.Dot(m, d), cc = m.Sq - R * R, disc = b * b - cc;
            if (disc < 0) return;
            double sq = Math.Sqrt(disc), t0 = -b - sq, t1 = -b + sq;
            acc.Add(t0, (o + d * t0 - c) * (1.0 / R), t1, (o + d * t1 - c) * (1.0 / R));
        }

        private static void RaySegment(D3 o, D3 d, D3 a, D3 b, double R, ref Interval acc)
        {
            RaySphere(o, d, a, R, ref acc);
            D3 ab = b - a;
            double L = ab.Len;
            if (L < 1e-12 || R <= 0) return;
            RaySphere(o, d, b, R, ref acc);
            D3 u = ab * (1.0 / L);
            D3 m = o - a;
            double du = D3.Dot(d, u), mu = D3.Dot(m, u);
            D3 dp = d - u * du, mp = m - u * mu;
            double A = dp.Sq;
            // A ray parallel to the axis enters and leaves through the end spheres.
            if (A < 1e-18) return;
            double B = D3.Dot(mp, dp), C = mp.Sq - R * R, disc = B * B - A * C;
            if (disc < 0) return;
            double sq = Math.Sqrt(disc), t0 = (-B - sq) / A, t1 = (-B + sq) / A;
            if (Math.Abs(du) > 1e-15)
            {
                double s0 = -mu / du, s1 = (L - mu) / du;
                if (s0 > s1) { double tmp = s0; s0 = s1; s1 = tmp; }
                t0 = Math.Max(t0, s0); t1 = Math.Min(t1, s1);
            }
            else if (mu < 0 || mu > L) return;
            if (t0 > t1) return;
            acc.Add(t0, Radial(o + d * t0, a, u, d), t1, Radial(o + d * t1, a, u, -d));
        }

        private static D3 Radial(D3 p, D3 a, D3 u, D3 fallback)
        {
            D3 q = p - a;
            return (q - u * D3.Dot(q, u)).Unit(-fallback);
        }

        private static void RayBox(D3 o, D3 d, D3 c, D3 ax, D3 ay, D3 az, D3 h, ref Interval acc)
        {
            double tn = double.MinValue, tf = double.MaxValue;
            D3 nn = -d, nf = d;
            D3 m = o - c;
            for (int i = 0; i < 3; i++)
            {
                D3 axis = i == 0 ? ax : i == 1 ? ay : az;
                double hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                double lo = D3.Dot(m, axis), ld = D3.Dot(d, axis);
                if (Math.Abs(ld) < 1e-15)
                {
                    if (Math.Abs(lo) > hi) return;
                    continue;
                }
                double t1 = (-hi - lo) / ld, t2 = (hi - lo) / ld;
                // Entering through the -h face when moving along +axis, and leaving through +h.
                D3 n1 = ld > 0 ? -axis : axis;
                if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tn) { tn = t1; nn = n1; }
                if (t2 < tf) { tf = t2; nf = -n1; }
            }
            if (tn > tf) return;
            acc.Add(tn, nn, tf, nf);
        }

        // Sweeps shape M along unit dir up to maxDist against T. Returns 0 for no hit, 1 for a hit
        // (distance t, normal n pointing from T toward M, contact point on T), 2 when M already
        // overlaps T at the start.
        public static int Cast(in Shape M, D3 dir, double maxDist, in Shape T, out double t, out D3 n, out D3 point)
        {
            t = 0; n = -dir; point = new D3();
            if (!M.box && (M.b - M.a).Sq < 1e-24)
            {
                // A sphere sweep is exact: a ray against T grown by the sphere radius.
                if (!RayShape(M.a, dir, T, M.r, out double tin, out D3 nin, out double tout, out _)) return 0;
                if (tout < 0) return 0;
                if (tin <= 0) return 2;
                if (tin > maxDist) return 0;
                t = tin; n = nin; point = M.a + dir * tin - nin * M.r;
                return 1;
            }
            // Conservative advancement: the separating plane at the closest points cannot be
            // crossed before gap / closing speed, so stepping by that never passes the contact.
            // It aims a hair short of touching so the closest points stay well defined.
            for (int iter = 0; iter < 100; iter++)
            {
                Shape Mt = M.Moved(dir * t);
                double gap = Gap(Mt, T, out D3 nn, out D3 pt);
                if (gap <= 0 && iter == 0) return 2;
                double closing = -D3.Dot(dir, nn);
                if (gap <= 1e-6 || (closing > 1e-12 && gap / closing < 1e-5))
                {
                    n = nn; point = pt;
                    return t <= maxDist ? 1 : 0;
                }
                if (closing <= 1e-12) return 0;
                t += (gap - 5e-7) / closing;
                if (t > maxDist) return 0;
                if (iter == 99) { n = nn; point = pt; return 1; }
            }
            return 0;
        }

        // Point of S nearest to p, or p itself when p is inside S.
        public static D3 ClosestPoint(in Shape S, D3 p)
        {
            if (!S.box)
            {
                D3 ab = S.b - S.a;
                double den = ab.Sq;
                double t = den > 1e-24 ? Math.Max(0, Math.Min(1, D3.Dot(p - S.a, ab) / den)) : 0;
                D3 q = S.a + ab * t, dv = p - q;
                double l = dv.Len;
                if (l <= S.r) return p;
                return q + dv * (S.r / l);
            }
            D3 m = p - S.c;
            D3 res = S.c;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                double lo = D3.Dot(m, S.Axis(i)), hi = S.Half(i);
                if (lo > hi) { lo = hi; inside = false; }
                else if (lo < -hi) { lo = -hi; inside = false; }
                res = res + S.Axis(i) * lo;
            }
            return inside ? p : res;
        }
    }
}
