// Stand-in for the Unity engine (UnityEngine.dll): shape geometry behind the physics queries and the
// physics step (rays, shape casts, distances, penetration). Not the real engine.
using System;

namespace UnityEngine
{
    // Double-precision vector used inside the geometry routines.
    internal struct Vec3d
    {
        public double x, y, z;

        public Vec3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Vec3d(Vector3 v) { x = v.x; y = v.y; z = v.z; }

        public Vector3 ToVector3() { return new Vector3((float)x, (float)y, (float)z); }
        public static Vec3d operator +(Vec3d a, Vec3d b) { return new Vec3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec3d operator -(Vec3d a, Vec3d b) { return new Vec3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vec3d operator -(Vec3d a) { return new Vec3d(-a.x, -a.y, -a.z); }
        public static Vec3d operator *(Vec3d a, double s) { return new Vec3d(a.x * s, a.y * s, a.z * s); }
        public static double Dot(Vec3d a, Vec3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vec3d Cross(Vec3d a, Vec3d b) { return new Vec3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vec3d Min(Vec3d a, Vec3d b) { return new Vec3d(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vec3d Max(Vec3d a, Vec3d b) { return new Vec3d(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public double Sq { get { return x * x + y * y + z * z; } }
        public double Len { get { return Math.Sqrt(Sq); } }

        public Vec3d Unit(Vec3d fallback)
        {
            double l = Len;
            return l > 1e-12 ? this * (1.0 / l) : fallback;
        }

        // Columns of the rotation matrix of q (normalised; a zero quaternion counts as identity).
        public static void Axes(Quaternion q, out Vec3d ax, out Vec3d ay, out Vec3d az)
        {
            double x = q.x, y = q.y, z = q.z, w = q.w, l = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (l < 1e-12) { x = 0; y = 0; z = 0; w = 1; } else { x /= l; y /= l; z /= l; w /= l; }
            ax = new Vec3d(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            ay = new Vec3d(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            az = new Vec3d(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
        }

        public static Vec3d Rotate(Quaternion q, double x, double y, double z)
        {
            Axes(q, out Vec3d ax, out Vec3d ay, out Vec3d az);
            return ax * x + ay * y + az * z;
        }
    }

    // A collider in world space: a core (point, segment or oriented box) grown by a radius.
    // Spheres are a point core, capsules a segment core, boxes and mesh boxes a box core.
    internal struct PhysicsShape
    {
        public bool box;
        public Vec3d a, b;              // segment core (a == b for a sphere)
        public Vec3d c, ax, ay, az, h;  // box core: center, unit axes, half extents
        public double r;

        public static PhysicsShape Segment(Vec3d a, Vec3d b, double r)
        {
            var s = new PhysicsShape();
            s.a = a; s.b = b; s.r = r;
            return s;
        }

        public static PhysicsShape Box(Vec3d c, Quaternion rot, Vec3d h)
        {
            var s = new PhysicsShape();
            s.box = true; s.c = c; s.h = new Vec3d(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z));
            Vec3d.Axes(rot, out s.ax, out s.ay, out s.az);
            return s;
        }

        public Vec3d Center { get { return box ? c : (a + b) * 0.5; } }
        public Vec3d Axis(int i) { return i == 0 ? ax : i == 1 ? ay : az; }
        public double Half(int i) { return i == 0 ? h.x : i == 1 ? h.y : h.z; }

        // Farthest point of the core along d.
        public Vec3d Support(Vec3d d)
        {
            if (!box) return Vec3d.Dot(a, d) >= Vec3d.Dot(b, d) ? a : b;
            return c + ax * (Vec3d.Dot(ax, d) >= 0 ? h.x : -h.x) + ay * (Vec3d.Dot(ay, d) >= 0 ? h.y : -h.y) + az * (Vec3d.Dot(az, d) >= 0 ? h.z : -h.z);
        }

        // Largest projection of the whole shape onto the unit direction u.
        public double Reach(Vec3d u) { return Vec3d.Dot(Support(u), u) + r; }

        public PhysicsShape Moved(Vec3d off)
        {
            PhysicsShape s = this;
            s.a = a + off; s.b = b + off; s.c = c + off;
            return s;
        }

        public void Aabb(out Vec3d min, out Vec3d max)
        {
            Vec3d e;
            Vec3d center;
            if (box)
            {
                center = c;
                e = new Vec3d(Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                           Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                           Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
                min = center - e; max = center + e;
            }
            else
            {
                min = Vec3d.Min(a, b); max = Vec3d.Max(a, b);
            }
            min = min - new Vec3d(r, r, r);
            max = max + new Vec3d(r, r, r);
        }
    }

    internal static class PhysicsGeometry
    {
        private struct Vert { public Vec3d w, pa, pb; }

        // Scratch simplex buffers of CoreDistance.
        [ThreadStatic] private static Vert[] t_s, t_keep;
        [ThreadStatic] private static double[] t_lam, t_keepLam;
        [ThreadStatic] private static Vert[] t_face, t_best;
        [ThreadStatic] private static double[] t_faceLam, t_bestLam;

        // Each face of a tetrahedron followed by the opposite vertex.
        private static readonly int[][] TetraFaces = { new[] { 0, 1, 2, 3 }, new[] { 0, 1, 3, 2 }, new[] { 0, 2, 3, 1 }, new[] { 1, 2, 3, 0 } };

        // GJK distance between the cores of A and B (radii ignored). Returns 0 when they overlap.
        public static double CoreDistance(in PhysicsShape A, in PhysicsShape B, out Vec3d pa, out Vec3d pb)
        {
            if (t_s == null) { t_s = new Vert[4]; t_lam = new double[4]; t_keep = new Vert[4]; t_keepLam = new double[4]; }
            Vert[] s = t_s, keep = t_keep;
            double[] lam = t_lam, keepLam = t_keepLam;
            int n = 0, keepN = 0;
            double keepVV = double.MaxValue;
            Vec3d v = A.Center - B.Center;
            Vec3d dir = (-v).Unit(new Vec3d(1, 0, 0));
            for (int iter = 0; iter < 64; iter++)
            {
                Vert p;
                p.pa = A.Support(dir);
                p.pb = B.Support(-dir);
                p.w = p.pa - p.pb;
                if (n > 0)
                {
                    // Stop once the distance cannot shrink by more than a nanometre.
                    double vl = v.Len;
                    if (vl - Vec3d.Dot(v, p.w) / vl <= 1e-9) break;
                    bool dup = false;
                    for (int i = 0; i < n; i++) if ((s[i].w - p.w).Sq < 1e-24) dup = true;
                    if (dup) break;
                }
                s[n++] = p;
                n = Solve(s, lam, n, out v);
                if (n == 4 || v.Sq < 1e-20) { Combine(s, lam, n, out pa, out pb); return 0; }
                // No progress (round-off on a degenerate simplex): keep the best simplex so far.
                if (v.Sq >= keepVV) break;
                keepVV = v.Sq; keepN = n;
                Array.Copy(s, keep, n); Array.Copy(lam, keepLam, n);
                dir = (-v).Unit(new Vec3d(1, 0, 0));
            }
            Combine(keep, keepLam, keepN, out pa, out pb);
            return (pa - pb).Len;
        }

        private static void Combine(Vert[] s, double[] lam, int n, out Vec3d pa, out Vec3d pb)
        {
            pa = new Vec3d(); pb = new Vec3d();
            for (int i = 0; i < n; i++) { pa = pa + s[i].pa * lam[i]; pb = pb + s[i].pb * lam[i]; }
        }

        // Closest point of the simplex to the origin; keeps only the vertices that support it.
        private static int Solve(Vert[] s, double[] lam, int n, out Vec3d v)
        {
            if (n == 1) { lam[0] = 1; v = s[0].w; return 1; }
            if (n == 2) return SolveSegment(s, lam, 0, 1, out v);
            if (n == 3) return SolveTriangle(s, lam, 0, 1, 2, out v);
            // Tetrahedron: the origin is inside unless it lies outside one of the faces.
            if (t_face == null) { t_face = new Vert[4]; t_faceLam = new double[4]; t_best = new Vert[4]; t_bestLam = new double[4]; }
            Vert[] fs = t_face, bs = t_best;
            double[] fl = t_faceLam, bl = t_bestLam;
            double best = double.MaxValue;
            int bestN = 0;
            v = new Vec3d();
            for (int f = 0; f < 4; f++)
            {
                var F = TetraFaces[f];
                Vec3d a = s[F[0]].w, b = s[F[1]].w, c = s[F[2]].w, d = s[F[3]].w;
                Vec3d nrm = Vec3d.Cross(b - a, c - a);
                double sp = Vec3d.Dot(-a, nrm), sd = Vec3d.Dot(d - a, nrm);
                if (sp * sd > 0 && Math.Abs(sd) > 1e-18) continue;
                fs[0] = s[F[0]]; fs[1] = s[F[1]]; fs[2] = s[F[2]];
                int fn = SolveTriangle(fs, fl, 0, 1, 2, out Vec3d fv);
                if (fv.Sq < best)
                {
                    best = fv.Sq; bestN = fn; v = fv;
                    for (int i = 0; i < fn; i++) { bs[i] = fs[i]; bl[i] = fl[i]; }
                }
            }
            if (bestN == 0) { for (int i = 0; i < 4; i++) lam[i] = 0.25; v = new Vec3d(); return 4; }
            for (int i = 0; i < bestN; i++) { s[i] = bs[i]; lam[i] = bl[i]; }
            return bestN;
        }

        private static int SolveSegment(Vert[] s, double[] lam, int i0, int i1, out Vec3d v)
        {
            Vec3d a = s[i0].w, b = s[i1].w, ab = b - a;
            double den = ab.Sq;
            double t = den > 1e-30 ? -Vec3d.Dot(a, ab) / den : 0;
            Vert va = s[i0], vb = s[i1];
            if (t <= 0) { s[0] = va; lam[0] = 1; v = a; return 1; }
            if (t >= 1) { s[0] = vb; lam[0] = 1; v = b; return 1; }
            s[0] = va; s[1] = vb; lam[0] = 1 - t; lam[1] = t; v = a + ab * t;
            return 2;
        }

        // Closest point on triangle to the origin by Voronoi regions.
        private static int SolveTriangle(Vert[] s, double[] lam, int i0, int i1, int i2, out Vec3d v)
        {
            Vert A = s[i0], B = s[i1], C = s[i2];
            Vec3d a = A.w, b = B.w, c = C.w;
            Vec3d ab = b - a, ac = c - a, ap = -a;
            double d1 = Vec3d.Dot(ab, ap), d2 = Vec3d.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) { s[0] = A; lam[0] = 1; v = a; return 1; }
            Vec3d bp = -b;
            double d3 = Vec3d.Dot(ab, bp), d4 = Vec3d.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) { s[0] = B; lam[0] = 1; v = b; return 1; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double t = d1 / (d1 - d3);
                s[0] = A; s[1] = B; lam[0] = 1 - t; lam[1] = t; v = a + ab * t; return 2;
            }
            Vec3d cp = -c;
            double d5 = Vec3d.Dot(ab, cp), d6 = Vec3d.Dot(ac, cp);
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

        // Signed gap between the shapes (negative = penetration depth) and the unit normal
        // pointing from B toward A.
        public static double Gap(in PhysicsShape A, in PhysicsShape B, out Vec3d n)
        {
            return Gap(A, B, out n, out Vec3d? _);
        }

        // The same, plus a point on B's surface in the contact region.
        public static double Gap(in PhysicsShape A, in PhysicsShape B, out Vec3d n, out Vec3d pointOnB)
        {
            double gap = Gap(A, B, out n, out Vec3d? closest);
            pointOnB = ContactPoint(A, B, n, closest) + n * B.r;
            return gap;
        }

        private static double Gap(in PhysicsShape A, in PhysicsShape B, out Vec3d n, out Vec3d? closestOnB)
        {
            double d = CoreDistance(A, B, out Vec3d pa, out Vec3d pb);
            if (d > 1e-9)
            {
                n = (pa - pb) * (1.0 / d);
                closestOnB = pb;
                return d - A.r - B.r;
            }
            closestOnB = null;
            return -Penetration(A, B, out n);
        }

        // A point of B's core in the contact region: alternating projections between the
        // features of A and B that face each other along n, started at the centroid of the
        // smaller one, so face-to-face contacts report a central point rather than a corner.
        // When the projections have not met (e.g. nearly parallel crossing edges), the exact
        // closest point from GJK is used if there is one.
        private static Vec3d ContactPoint(in PhysicsShape A, in PhysicsShape B, Vec3d n, Vec3d? closest)
        {
            Vec3d p = FeatureSize(A, -n) <= FeatureSize(B, n) ? Feature(A, -n, A.Center, false) : Feature(B, n, B.Center, false);
            for (int i = 0; i < 32; i++)
            {
                Vec3d next = Feature(A, -n, Feature(B, n, p, true), true);
                bool still = (next - p).Sq < 1e-20;
                p = next;
                if (still) break;
            }
            Vec3d q = Feature(B, n, p, true), off = Feature(A, -n, q, true) - q;
            if (closest.HasValue && (off - n * Vec3d.Dot(off, n)).Len > 1e-6) return closest.Value;
            return q;
        }

        private static double FeatureSize(in PhysicsShape S, Vec3d u)
        {
            const double tol = 1e-5;
            if (!S.box)
            {
                Vec3d ab = S.b - S.a;
                return Math.Abs(Vec3d.Dot(ab, u)) <= tol * ab.Len ? ab.Len : 0;
            }
            double size = 0;
            for (int i = 0; i < 3; i++) if (Math.Abs(Vec3d.Dot(S.Axis(i), u)) <= tol) size += S.Half(i);
            return size;
        }

        // The part of S's core farthest along u (vertex, edge or face of a box; end or whole of a
        // segment): with project set, the point of it nearest p, otherwise its centroid.
        private static Vec3d Feature(in PhysicsShape S, Vec3d u, Vec3d p, bool project)
        {
            const double tol = 1e-5;
            if (!S.box)
            {
                Vec3d ab = S.b - S.a;
                double len = ab.Len, du = Vec3d.Dot(ab, u);
                if (len < 1e-12) return S.a;
                if (du > tol * len) return S.b;
                if (du < -tol * len) return S.a;
                if (!project) return (S.a + S.b) * 0.5;
                double t = Math.Max(0, Math.Min(1, Vec3d.Dot(p - S.a, ab) / (len * len)));
                return S.a + ab * t;
            }
            Vec3d res = S.c;
            for (int i = 0; i < 3; i++)
            {
                Vec3d axis = S.Axis(i);
                double hi = S.Half(i), du = Vec3d.Dot(axis, u), l;
                if (du > tol) l = hi;
                else if (du < -tol) l = -hi;
                else l = project ? Math.Max(-hi, Math.Min(hi, Vec3d.Dot(p - S.c, axis))) : 0;
                res = res + axis * l;
            }
            return res;
        }

        // Minimum translation that moves A out of B when their cores overlap: the least overlap
        // over the candidate separating axes (face normals, edge cross products, fallbacks).
        private static double Penetration(in PhysicsShape A, in PhysicsShape B, out Vec3d dir)
        {
            var axes = new System.Collections.Generic.List<Vec3d>(32);
            var edgesA = Edges(A);
            var edgesB = Edges(B);
            if (A.box) { axes.Add(A.ax); axes.Add(A.ay); axes.Add(A.az); }
            if (B.box) { axes.Add(B.ax); axes.Add(B.ay); axes.Add(B.az); }
            foreach (var ea in edgesA) foreach (var eb in edgesB) axes.Add(Vec3d.Cross(ea, eb));
            var world = new[] { new Vec3d(1, 0, 0), new Vec3d(0, 1, 0), new Vec3d(0, 0, 1) };
            foreach (var e in edgesA) foreach (var w in world) axes.Add(Vec3d.Cross(e, w));
            foreach (var e in edgesB) foreach (var w in world) axes.Add(Vec3d.Cross(e, w));
            axes.Add(A.Center - B.Center);
            axes.AddRange(world);
            double best = double.MaxValue;
            dir = new Vec3d(0, 1, 0);
            foreach (var raw in axes)
            {
                if (raw.Sq < 1e-18) continue;
                Vec3d u = raw.Unit(new Vec3d(0, 1, 0));
                for (int sgn = 0; sgn < 2; sgn++)
                {
                    Vec3d uu = sgn == 0 ? u : -u;
                    double depth = B.Reach(uu) + A.Reach(-uu);
                    if (depth < best) { best = depth; dir = uu; }
                }
            }
            return best;
        }

        private static Vec3d[] Edges(in PhysicsShape S)
        {
            if (S.box) return new[] { S.ax, S.ay, S.az };
            Vec3d e = S.b - S.a;
            return e.Sq > 1e-18 ? new[] { e.Unit(new Vec3d(0, 1, 0)) } : new Vec3d[0];
        }

        // Ray o + t*d (d unit) against shape S grown by 'grow': the entry and exit of the line
        // through the convex shape, with the outward normals there. False when the line misses.
        public static bool RayShape(Vec3d o, Vec3d d, in PhysicsShape S, double grow, out double tin, out Vec3d nin, out double tout, out Vec3d nout)
        {
            var acc = new Interval { tin = double.MaxValue, tout = double.MinValue };
            tin = acc.tin; nin = d; tout = acc.tout; nout = d;
            double R = S.r + grow;
            // Quick reject: the line misses the bounding sphere.
            Vec3d toCenter = S.Center - o;
            double bound = (S.box ? S.h.Len : (S.b - S.a).Len * 0.5) + R, along = Vec3d.Dot(toCenter, d);
            if ((toCenter - d * along).Sq > bound * bound * 1.0001 + 1e-12) return false;
            if (!S.box) RaySegment(o, d, S.a, S.b, R, ref acc);
            else if (R <= 0) RayBox(o, d, S.c, S.ax, S.ay, S.az, S.h, ref acc);
            else
            {
                // A grown box is the union of three boxes grown along one axis each and twelve
                // edge capsules.
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new Vec3d(S.h.x + R, S.h.y, S.h.z), ref acc);
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new Vec3d(S.h.x, S.h.y + R, S.h.z), ref acc);
                RayBox(o, d, S.c, S.ax, S.ay, S.az, new Vec3d(S.h.x, S.h.y, S.h.z + R), ref acc);
                for (int i = 0; i < 3; i++)
                {
                    Vec3d ai = S.Axis(i) * S.Half(i), aj = S.Axis((i + 1) % 3) * S.Half((i + 1) % 3), ak = S.Axis((i + 2) % 3) * S.Half((i + 2) % 3);
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            Vec3d m = S.c + aj * sj + ak * sk;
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
            public Vec3d nin, nout;

            public void Add(double t0, Vec3d n0, double t1, Vec3d n1)
            {
                if (t0 > t1) return;
                if (t0 < tin) { tin = t0; nin = n0; }
                if (t1 > tout) { tout = t1; nout = n1; }
            }
        }

        private static void RaySphere(Vec3d o, Vec3d d, Vec3d c, double R, ref Interval acc)
        {
            if (R <= 0) return;
            Vec3d m = o - c;
            double b = Vec3d.Dot(m, d), cc = m.Sq - R * R, disc = b * b - cc;
            if (disc < 0) return;
            double sq = Math.Sqrt(disc), t0 = -b - sq, t1 = -b + sq;
            acc.Add(t0, (o + d * t0 - c) * (1.0 / R), t1, (o + d * t1 - c) * (1.0 / R));
        }

        private static void RaySegment(Vec3d o, Vec3d d, Vec3d a, Vec3d b, double R, ref Interval acc)
        {
            RaySphere(o, d, a, R, ref acc);
            Vec3d ab = b - a;
            double L = ab.Len;
            if (L < 1e-12 || R <= 0) return;
            RaySphere(o, d, b, R, ref acc);
            Vec3d u = ab * (1.0 / L);
            Vec3d m = o - a;
            double du = Vec3d.Dot(d, u), mu = Vec3d.Dot(m, u);
            Vec3d dp = d - u * du, mp = m - u * mu;
            double A = dp.Sq;
            // A ray parallel to the axis enters and leaves through the end spheres.
            if (A < 1e-18) return;
            double B = Vec3d.Dot(mp, dp), C = mp.Sq - R * R, disc = B * B - A * C;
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

        private static Vec3d Radial(Vec3d p, Vec3d a, Vec3d u, Vec3d fallback)
        {
            Vec3d q = p - a;
            return (q - u * Vec3d.Dot(q, u)).Unit(-fallback);
        }

        private static void RayBox(Vec3d o, Vec3d d, Vec3d c, Vec3d ax, Vec3d ay, Vec3d az, Vec3d h, ref Interval acc)
        {
            double tn = double.MinValue, tf = double.MaxValue;
            Vec3d nn = -d, nf = d;
            Vec3d m = o - c;
            for (int i = 0; i < 3; i++)
            {
                Vec3d axis = i == 0 ? ax : i == 1 ? ay : az;
                double hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                double lo = Vec3d.Dot(m, axis), ld = Vec3d.Dot(d, axis);
                if (Math.Abs(ld) < 1e-15)
                {
                    if (Math.Abs(lo) > hi) return;
                    continue;
                }
                double t1 = (-hi - lo) / ld, t2 = (hi - lo) / ld;
                // Entering through the -h face when moving along +axis, and leaving through +h.
                Vec3d n1 = ld > 0 ? -axis : axis;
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
        public static int Cast(in PhysicsShape M, Vec3d dir, double maxDist, in PhysicsShape T, out double t, out Vec3d n, out Vec3d point)
        {
            t = 0; n = -dir; point = new Vec3d();
            if (!M.box && (M.b - M.a).Sq < 1e-24)
            {
                // A sphere sweep is exact: a ray against T grown by the sphere radius.
                if (!RayShape(M.a, dir, T, M.r, out double tin, out Vec3d nin, out double tout, out _)) return 0;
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
                PhysicsShape Mt = M.Moved(dir * t);
                double gap = Gap(Mt, T, out Vec3d nn);
                if (gap <= 0 && iter == 0) return 2;
                double closing = -Vec3d.Dot(dir, nn);
                if (gap <= 1e-6 || (closing > 1e-12 && gap / closing < 1e-5) || iter == 99)
                {
                    if (t > maxDist) return 0;
                    Gap(Mt, T, out n, out point);
                    return 1;
                }
                if (closing <= 1e-12) return 0;
                t += (gap - 5e-7) / closing;
                if (t > maxDist) return 0;
            }
            return 0;
        }

        // Point of S nearest to p, or p itself when p is inside S.
        public static Vec3d ClosestPoint(in PhysicsShape S, Vec3d p)
        {
            if (!S.box)
            {
                Vec3d ab = S.b - S.a;
                double den = ab.Sq;
                double t = den > 1e-24 ? Math.Max(0, Math.Min(1, Vec3d.Dot(p - S.a, ab) / den)) : 0;
                Vec3d q = S.a + ab * t, dv = p - q;
                double l = dv.Len;
                if (l <= S.r) return p;
                return q + dv * (S.r / l);
            }
            Vec3d m = p - S.c;
            Vec3d res = S.c;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                double lo = Vec3d.Dot(m, S.Axis(i)), hi = S.Half(i);
                if (lo > hi) { lo = hi; inside = false; }
                else if (lo < -hi) { lo = -hi; inside = false; }
                res = res + S.Axis(i) * lo;
            }
            return inside ? p : res;
        }
    }
}
