// Stand-in for the Unity engine (UnityEngine.dll): the physics step (Physics.Simulate) that moves
// rigidbodies, resolves their contacts and sends OnCollisionEnter. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        // Gap left to a surface after a sweep stops at it.
        private const double Skin = 0.002;
        // Gap up to which a pair counts as touching.
        private const double ContactRange = 0.012;
        // Seconds a body must stay below its sleep threshold before it sleeps.
        private const double SleepDelay = 0.5;

        private static HashSet<Pair> s_Touching = new HashSet<Pair>();

        internal struct Contact
        {
            public Collider self, other;
            public Vec3d point, normal;   // point on the other collider, normal from other toward self
            public double gap;
            public Vec3d relVel;          // self body velocity minus other velocity
        }

        private sealed class SimCollider
        {
            public Collider c;
            public Rigidbody body;
            public PhysicsShape s;
            public Vec3d min, max;

            public void Refresh()
            {
                c.TryGetShape(out s);
                s.Aabb(out min, out max);
            }
        }

        // Moves every awake, non-kinematic body one fixed step; a body sleeps after its energy
        // 0.5 * (|v|^2 + |w|^2) (unit mass and inertia) stays below sleepThreshold for 0.5 s.
        public static void Simulate(float step)
        {
            if (!(step > 0f)) return;
            var world = new List<SimCollider>();
            foreach (Collider c in s_Colliders.ToArray())
            {
                if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && !rb.detectCollisions) continue;
                if (!c.TryGetShape(out PhysicsShape s)) continue;
                var sc = new SimCollider { c = c, body = rb, s = s };
                s.Aabb(out sc.min, out sc.max);
                world.Add(sc);
            }
            var touching = new Dictionary<Pair, Contact>();
            foreach (Rigidbody rb in s_Bodies.ToArray())
            {
                if (rb == null || !rb.gameObject.activeInHierarchy || rb.isKinematic || !rb.detectCollisions) continue;
                if (rb.m_Sleeping) KeepAsleep(rb, world, touching);
                else StepBody(rb, step, world, touching);
            }
            // Only OnCollisionEnter is sent, on the step a pair starts touching. Unity also sends
            // OnCollisionStay and OnCollisionExit, and it sends trigger messages, but trigger
            // colliders are left out of this step entirely.
            var started = new List<Contact>();
            foreach (var kv in touching) if (!s_Touching.Contains(kv.Key)) started.Add(kv.Value);
            s_Touching = new HashSet<Pair>(touching.Keys);
            foreach (Contact ct in started) Notify(ct);
        }

        /// <summary>
        /// Each body is stepped alone, and only its own velocity changes at a contact. The step
        /// never reads mass, centerOfMass or inertiaTensor, while Unity solves contacts between
        /// bodies using their masses and inertia.
        /// </summary>
        private static void StepBody(Rigidbody rb, float step, List<SimCollider> world, Dictionary<Pair, Contact> touching)
        {
            double dt = step;
            var own = new List<SimCollider>();
            foreach (SimCollider sc in world) if (ReferenceEquals(sc.body, rb)) own.Add(sc);
            Vec3d v = new Vec3d(rb.m_Velocity), w = new Vec3d(rb.m_AngularVelocity);
            if (rb.useGravity) v = v + new Vec3d(gravity) * dt;
            v = v * Math.Max(0, 1 - rb.linearDamping * dt);
            w = w * Math.Max(0, 1 - rb.angularDamping * dt);
            if (w.Len > rb.maxAngularVelocity) w = w * (Math.Max(0, rb.maxAngularVelocity) / w.Len);
            if (v.Len > rb.maxLinearVelocity) v = v * (Math.Max(0, rb.maxLinearVelocity) / v.Len);
            Constrain(rb, ref v, ref w);

            // Resting contacts of the last step first take out the push into their surfaces.
            if (rb.m_Contacts != null)
                foreach (Contact ct in rb.m_Contacts)
                    if (ct.gap <= 2 * Skin && ct.other != null && ct.other.enabled) Respond(rb, ct.self, ct.other, ct.normal, ref v, ref w);
            Constrain(rb, ref v, ref w);

            double wl = w.Len;
            if (wl > 1e-9)
            {
                double half = wl * dt * 0.5, k = Math.Sin(half) / wl;
                Quaternion dq = new Quaternion((float)(w.x * k), (float)(w.y * k), (float)(w.z * k), (float)Math.Cos(half));
                Quaternion q = dq * rb.transform.rotation;
                double ql = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
                if (ql > 1e-9) rb.transform.rotation = new Quaternion((float)(q.x / ql), (float)(q.y / ql), (float)(q.z / ql), (float)(q.w / ql));
                foreach (SimCollider sc in own) sc.Refresh();
            }
            Separate(rb, own, world, dt, ref v, ref w, null);

            // Swept translation: stop a skin short of the first hit, respond, go on with the rest
            // of the step along the new velocity.
            double tau = dt;
            for (int iter = 0; iter < 4 && tau > 1e-9; iter++)
            {
                Vec3d motion = v * tau;
                double len = motion.Len;
                if (len < 1e-9) break;
                Vec3d dir = motion * (1.0 / len);
                double best = double.MaxValue;
                Vec3d bn = new Vec3d(), bp = new Vec3d();
                SimCollider bs = null, bo = null;
                foreach (SimCollider a in own)
                {
                    Vec3d smin = Vec3d.Min(a.min, a.min + motion), smax = Vec3d.Max(a.max, a.max + motion);
                    foreach (SimCollider b in world)
                    {
                        if (!CanCollide(a, b) || !Overlaps(smin, smax, b.min, b.max, 0)) continue;
                        if (PhysicsGeometry.Cast(a.s, dir, len, b.s, out double t, out Vec3d n, out Vec3d p) == 1 && t < best)
                        {
                            best = t; bn = n; bp = p; bs = a; bo = b;
                        }
                    }
                }
                if (bs == null) { Translate(rb, own, motion); break; }
                double closing = -Vec3d.Dot(dir, bn);
                double travel = Math.Max(0, Math.Min(len, best - Skin / Math.Max(closing, 1e-3)));
                Translate(rb, own, dir * travel);
                tau *= 1 - travel / len;
                var key = new Pair(bs.c, bo.c);
                if (!touching.ContainsKey(key))
                    touching[key] = new Contact { self = bs.c, other = bo.c, point = bp, normal = bn, gap = Skin, relVel = v - OtherVelocity(rb, bo.c) };
                if (bo.body != null && bo.body.m_Sleeping) bo.body.WakeUp();
                Respond(rb, bs.c, bo.c, bn, ref v, ref w);
                Constrain(rb, ref v, ref w);
            }

            var contacts = new List<Contact>();
            Separate(rb, own, world, dt, ref v, ref w, contacts);
            rb.m_Contacts = contacts;
            foreach (Contact ct in contacts)
            {
                var key = new Pair(ct.self, ct.other);
                if (!touching.ContainsKey(key)) touching[key] = ct;
            }

            if (0.5 * (v.Sq + w.Sq) < rb.sleepThreshold)
            {
                rb.m_StillTime += step;
                if (rb.m_StillTime >= SleepDelay) { rb.m_Sleeping = true; v = new Vec3d(); w = new Vec3d(); }
            }
            else rb.m_StillTime = 0f;
            rb.m_Velocity = v.ToVector3();
            rb.m_AngularVelocity = w.ToVector3();
        }

        // A sleeping body keeps its contacts; it wakes when something it touched is gone.
        private static void KeepAsleep(Rigidbody rb, List<SimCollider> world, Dictionary<Pair, Contact> touching)
        {
            if (rb.m_Contacts == null) return;
            foreach (Contact ct in rb.m_Contacts)
            {
                bool present = false;
                foreach (SimCollider sc in world) if (ReferenceEquals(sc.c, ct.other)) { present = true; break; }
                if (!present || ct.self == null) { rb.WakeUp(); return; }
            }
            foreach (Contact ct in rb.m_Contacts)
            {
                var key = new Pair(ct.self, ct.other);
                if (!touching.ContainsKey(key)) touching[key] = ct;
            }
        }

        // Pushes the body out of overlaps (at most maxDepenetrationVelocity * dt per push) and,
        // when asked, lists every pair within ContactRange.
        private static void Separate(Rigidbody rb, List<SimCollider> own, List<SimCollider> world, double dt, ref Vec3d v, ref Vec3d w, List<Contact> contacts)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                bool moved = false;
                foreach (SimCollider a in own)
                    foreach (SimCollider b in world)
                    {
                        if (!CanCollide(a, b) || !Overlaps(a.min, a.max, b.min, b.max, ContactRange)) continue;
                        double gap = PhysicsGeometry.Gap(a.s, b.s, out Vec3d n);
                        if (gap >= 0) continue;
                        double push = Math.Min(-gap + Skin, Math.Max(0, rb.maxDepenetrationVelocity) * dt);
                        Translate(rb, own, n * push);
                        Respond(rb, a.c, b.c, n, ref v, ref w);
                        moved = true;
                    }
                if (!moved) break;
            }
            if (contacts == null) return;
            foreach (SimCollider a in own)
                foreach (SimCollider b in world)
                {
                    if (!CanCollide(a, b) || !Overlaps(a.min, a.max, b.min, b.max, ContactRange)) continue;
                    double gap = PhysicsGeometry.Gap(a.s, b.s, out Vec3d n, out Vec3d p);
                    if (gap <= ContactRange)
                        contacts.Add(new Contact { self = a.c, other = b.c, point = p, normal = n, gap = gap, relVel = v - OtherVelocity(rb, b.c) });
                }
        }

        private static void Translate(Rigidbody rb, List<SimCollider> own, Vec3d delta)
        {
            Transform t = rb.transform;
            t.position = (new Vec3d(t.position) + delta).ToVector3();
            foreach (SimCollider sc in own) sc.Refresh();
        }

        private static bool Overlaps(Vec3d amin, Vec3d amax, Vec3d bmin, Vec3d bmax, double margin)
        {
            return amin.x <= bmax.x + margin && amin.y <= bmax.y + margin && amin.z <= bmax.z + margin
                && bmin.x <= amax.x + margin && bmin.y <= amax.y + margin && bmin.z <= amax.z + margin;
        }

        // Whether the moving collider a may touch b: not its own body, not an ignored pair, and
        // allowed by the layer matrix and the include/exclude layer overrides (exclude wins).
        private static bool CanCollide(SimCollider a, SimCollider b)
        {
            if (ReferenceEquals(a.body, b.body) || ReferenceEquals(a.c, b.c)) return false;
            if (s_IgnoredPairs.Contains(new Pair(a.c, b.c))) return false;
            int la = a.c.gameObject.layer, lb = b.c.gameObject.layer;
            int excA = (int)a.c.excludeLayers | (a.body != null ? (int)a.body.excludeLayers : 0);
            int incA = (int)a.c.includeLayers | (a.body != null ? (int)a.body.includeLayers : 0);
            int excB = (int)b.c.excludeLayers | (b.body != null ? (int)b.body.excludeLayers : 0);
            int incB = (int)b.c.includeLayers | (b.body != null ? (int)b.body.includeLayers : 0);
            if ((excA & (1 << lb)) != 0 || (excB & (1 << la)) != 0) return false;
            return !GetIgnoreLayerCollision(la, lb) || (incA & (1 << lb)) != 0 || (incB & (1 << la)) != 0;
        }

        private static Vec3d OtherVelocity(Rigidbody self, Collider other)
        {
            Rigidbody ob = other.attachedRigidbody;
            return ob != null && !ReferenceEquals(ob, self) ? new Vec3d(ob.m_Velocity) : new Vec3d();
        }

        // Velocity response at a contact with normal n (from other toward self): the approach is
        // removed, rebounding by the combined bounciness when faster than bounceThreshold, and
        // the sliding is slowed by the combined friction; spin drops with the sliding.
        private static void Respond(Rigidbody rb, Collider self, Collider other, Vec3d n, ref Vec3d v, ref Vec3d w)
        {
            Vec3d vo = OtherVelocity(rb, other);
            Vec3d vr = v - vo;
            double vn = Vec3d.Dot(vr, n);
            if (vn >= 0) return;
            PhysicsMaterial ma = self != null ? self.sharedMaterial : null, mb = other.sharedMaterial;
            double e = Combine(ma != null ? ma.bounciness : 0f, ma != null ? ma.bounceCombine : PhysicsMaterialCombine.Average, mb != null ? mb.bounciness : 0f, mb != null ? mb.bounceCombine : PhysicsMaterialCombine.Average);
            if (-vn <= bounceThreshold) e = 0;
            PhysicsMaterialCombine fa = ma != null ? ma.frictionCombine : PhysicsMaterialCombine.Average;
            PhysicsMaterialCombine fb = mb != null ? mb.frictionCombine : PhysicsMaterialCombine.Average;
            double mud = Combine(ma != null ? ma.dynamicFriction : 0.6f, fa, mb != null ? mb.dynamicFriction : 0.6f, fb);
            double mus = Math.Max(mud, Combine(ma != null ? ma.staticFriction : 0.6f, fa, mb != null ? mb.staticFriction : 0.6f, fb));
            double jn = -(1 + e) * vn;
            Vec3d vt = vr - n * vn;
            double ts = vt.Len, k = 0;
            if (ts > 1e-9)
            {
                vt = ts <= mus * jn ? new Vec3d() : vt * (1 - Math.Max(0, mud) * jn / ts);
                k = vt.Len / ts;
            }
            // Contacts only scale spin down here and never add any. A hit off the centre of mass
            // does not start a body turning, as it would in Unity.
            w = w * k;
            v = vt - n * (e * vn) + vo;
        }

        // Combine mode by priority Average < Minimum < Multiply < Maximum.
        private static double Combine(float a, PhysicsMaterialCombine ma, float b, PhysicsMaterialCombine mb)
        {
            PhysicsMaterialCombine m = Priority(ma) >= Priority(mb) ? ma : mb;
            switch (m)
            {
                case PhysicsMaterialCombine.Minimum: return Math.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return (double)a * b;
                case PhysicsMaterialCombine.Maximum: return Math.Max(a, b);
                default: return ((double)a + b) * 0.5;
            }
        }

        private static int Priority(PhysicsMaterialCombine m)
        {
            return m == PhysicsMaterialCombine.Minimum ? 1 : m == PhysicsMaterialCombine.Multiply ? 2 : m == PhysicsMaterialCombine.Maximum ? 3 : 0;
        }

        private static void Constrain(Rigidbody rb, ref Vec3d v, ref Vec3d w)
        {
            RigidbodyConstraints c = rb.constraints;
            if (c == RigidbodyConstraints.None) return;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
        }

        // Sends OnCollisionEnter to both sides (the rigidbody's object, else the collider's).
        private static void Notify(Contact ct)
        {
            if (ct.self == null || ct.other == null) return;
            Send(ct.self, ct.other, ct.point, ct.normal, ct.relVel);
            if (ct.self == null || ct.other == null) return;
            Send(ct.other, ct.self, ct.point, -ct.normal, -ct.relVel);
        }

        private static void Send(Collider self, Collider other, Vec3d point, Vec3d normal, Vec3d relVel)
        {
            Rigidbody rb = self.attachedRigidbody;
            GameObject receiver = rb != null ? rb.gameObject : self.gameObject;
            if (receiver == null) return;
            var cp = new ContactPoint { m_Point = point.ToVector3(), m_Normal = normal.ToVector3() };
            // Each Collision carries a single contact point, where Unity reports every point of
            // the contact.
            var col = new Collision { m_Collider = other, m_RelativeVelocity = relVel.ToVector3(), m_Contacts = new[] { cp } };
            receiver.SendMessage("OnCollisionEnter", col, SendMessageOptions.DontRequireReceiver);
        }
    }
}
