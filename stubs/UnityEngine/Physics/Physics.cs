// Stand-in for the Unity engine (UnityEngine.dll): Physics settings, collision filters and scene
// queries (rays, shape casts, overlaps, penetration). Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static bool queriesHitTriggers { get; set; } = true;
        // When true, a ray starting inside a collider reports where it leaves it.
        public static bool queriesHitBackfaces { get; set; }

        private static readonly List<Collider> s_Colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        // Bit j of row i set: layers i and j do not collide.
        private static readonly int[] s_IgnoredLayers = new int[32];
        private static readonly HashSet<Pair> s_IgnoredPairs = new HashSet<Pair>();
        private static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();

        // Unordered collider pair.
        internal struct Pair : IEquatable<Pair>
        {
            public readonly Collider A, B;

            public Pair(Collider a, Collider b)
            {
                if (a.GetInstanceID() <= b.GetInstanceID()) { A = a; B = b; } else { A = b; B = a; }
            }

            public bool Equals(Pair o) { return ReferenceEquals(A, o.A) && ReferenceEquals(B, o.B); }
            public override bool Equals(object o) { return o is Pair p && Equals(p); }
            public override int GetHashCode() { return A.GetInstanceID() * 397 ^ B.GetInstanceID(); }
        }

        internal static void Register(Collider c) { if (!s_Colliders.Contains(c)) s_Colliders.Add(c); }
        internal static void Register(Rigidbody b) { if (!s_Bodies.Contains(b)) s_Bodies.Add(b); }
        internal static void Unregister(Rigidbody b) { s_Bodies.Remove(b); }

        internal static void Unregister(Collider c)
        {
            s_Colliders.Remove(c);
            s_IgnoredPairs.RemoveWhere(p => ReferenceEquals(p.A, c) || ReferenceEquals(p.B, c));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) return false;
            return (s_IgnoredLayers[layer1] & (1 << layer2)) != 0;
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) return;
            if (ignore) { s_IgnoredLayers[layer1] |= 1 << layer2; s_IgnoredLayers[layer2] |= 1 << layer1; }
            else { s_IgnoredLayers[layer1] &= ~(1 << layer2); s_IgnoredLayers[layer2] &= ~(1 << layer1); }
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_IgnoredPairs.Add(new Pair(collider1, collider2));
            else s_IgnoredPairs.Remove(new Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 == null || collider2 == null) return false;
            return s_IgnoredPairs.Contains(new Pair(collider1, collider2));
        }

        // Poses are read from the transforms at query time, so there is nothing to push.
        public static void SyncTransforms() { }

        // Enabled collider of an active object that the mask and trigger rule let a query see.
        private static bool QueryTarget(Collider c, int layerMask, QueryTriggerInteraction qti, out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            if (c == null || !c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (qti == QueryTriggerInteraction.Ignore || (qti == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return c.gameObject.activeInHierarchy && c.TryGetShape(out shape);
        }

        private static bool Usable(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z); }

        private static RaycastHit MakeHit(Collider c, Vec3d point, Vec3d normal, double distance)
        {
            var h = new RaycastHit();
            h.m_Collider = c;
            h.m_Point = point.ToVector3();
            h.m_Normal = normal.ToVector3();
            h.m_Distance = (float)distance;
            return h;
        }

        private static int Fill(RaycastHit[] results)
        {
            // Hits are returned sorted nearest first here, while Unity leaves the order of
            // RaycastNonAlloc and shape cast results undefined, so code that depends on this order
            // may behave differently in the engine.
            s_Hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            int n = results == null ? 0 : Math.Min(results.Length, s_Hits.Count);
            for (int i = 0; i < n; i++) results[i] = s_Hits[i];
            s_Hits.Clear();
            return n;
        }

        private static void CollectRay(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            s_Hits.Clear();
            Vec3d d = new Vec3d(direction);
            if (d.Sq < 1e-20 || !Usable(origin) || !Usable(direction) || float.IsNaN(maxDistance) || maxDistance < 0) return;
            d = d * (1.0 / d.Len);
            Vec3d o = new Vec3d(origin);
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (!QueryTarget(c, layerMask, qti, out PhysicsShape s)) continue;
                if (!PhysicsGeometry.RayShape(o, d, s, 0, out double tin, out Vec3d nin, out double tout, out Vec3d nout) || tout < 0) continue;
                if (tin >= 0)
                {
                    if (tin <= maxDistance) s_Hits.Add(MakeHit(c, o + d * tin, nin, tin));
                }
                else if (queriesHitBackfaces && tout <= maxDistance)
                {
                    // Started inside: the exit, with the outward normal of the face left through.
                    s_Hits.Add(MakeHit(c, o + d * tout, nout, tout));
                }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CollectRay(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default(RaycastHit);
            bool any = s_Hits.Count > 0;
            for (int i = 0; i < s_Hits.Count; i++) if (i == 0 || s_Hits[i].distance < hitInfo.distance) hitInfo = s_Hits[i];
            s_Hits.Clear();
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            CollectRay(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            return Fill(results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vec3d o = new Vec3d(origin);
            return ShapeCast(PhysicsShape.Segment(o, o, Math.Abs(radius)), direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return ShapeCast(PhysicsShape.Segment(new Vec3d(point1), new Vec3d(point2), Math.Abs(radius)), direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return ShapeCast(PhysicsShape.Box(new Vec3d(center), orientation, new Vec3d(halfExtents)), direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        // A shape already overlapping a collider at the start reports it at distance 0 with a zero
        // point and the normal opposite the sweep, as Unity does.
        private static int ShapeCast(PhysicsShape moving, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            s_Hits.Clear();
            Vec3d d = new Vec3d(direction);
            if (d.Sq < 1e-20 || !Usable(direction) || float.IsNaN(maxDistance) || maxDistance < 0) return 0;
            d = d * (1.0 / d.Len);
            moving.Aabb(out Vec3d min0, out Vec3d max0);
            bool bounded = maxDistance < 1e6f;
            Vec3d end = d * (bounded ? maxDistance : 0);
            Vec3d smin = Vec3d.Min(min0, min0 + end), smax = Vec3d.Max(max0, max0 + end);
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (!QueryTarget(c, layerMask, qti, out PhysicsShape s)) continue;
                if (bounded)
                {
                    s.Aabb(out Vec3d cmin, out Vec3d cmax);
                    if (cmin.x > smax.x || cmin.y > smax.y || cmin.z > smax.z || cmax.x < smin.x || cmax.y < smin.y || cmax.z < smin.z) continue;
                }
                int r = PhysicsGeometry.Cast(moving, d, maxDistance, s, out double t, out Vec3d n, out Vec3d p);
                if (r == 1) s_Hits.Add(MakeHit(c, p, n, t));
                else if (r == 2) s_Hits.Add(MakeHit(c, new Vec3d(), -d, 0));
            }
            return Fill(results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) return 0;
            Vec3d p = new Vec3d(position);
            PhysicsShape probe = PhysicsShape.Segment(p, p, Math.Abs(radius));
            int n = 0;
            for (int i = 0; i < s_Colliders.Count && n < results.Length; i++)
            {
                Collider c = s_Colliders[i];
                if (!QueryTarget(c, layerMask, queryTriggerInteraction, out PhysicsShape s)) continue;
                if (PhysicsGeometry.Gap(probe, s, out _) <= 0) results[n++] = c;
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vec3d p = new Vec3d(position);
            PhysicsShape probe = PhysicsShape.Segment(p, p, Math.Abs(radius));
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                if (!QueryTarget(s_Colliders[i], layerMask, queryTriggerInteraction, out PhysicsShape s)) continue;
                if (PhysicsGeometry.Gap(probe, s, out _) <= 0) return true;
            }
            return false;
        }

        // Direction and distance that move collider A (at the given pose) out of collider B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = new Vector3(0f, 0f, 0f);
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.TryGetShape(positionA, rotationA, out PhysicsShape a) || !colliderB.TryGetShape(positionB, rotationB, out PhysicsShape b)) return false;
            double gap = PhysicsGeometry.Gap(a, b, out Vec3d n);
            if (gap >= 0) return false;
            direction = n.ToVector3();
            distance = (float)-gap;
            return true;
        }
    }
}
