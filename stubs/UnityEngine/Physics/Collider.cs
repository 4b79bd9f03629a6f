// Stand-in for the Unity engine (UnityEngine.dll): Collider, the base of the physics shapes. Not the real engine.
namespace UnityEngine
{
    /// <summary>
    /// Keeps collider settings in fields, registers with Physics on first attach and unregisters on
    /// destroy, and builds a world shape through the overridable TryGetShape for bounds and
    /// ClosestPoint. The base version has no shape, so bounds comes back empty and ClosestPoint
    /// returns its input.
    /// </summary>
    public class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;
        private float m_ContactOffset = 0.01f;
        private PhysicsMaterial m_Material;
        private LayerMask m_ExcludeLayers;
        private LayerMask m_IncludeLayers;
        [System.NonSerialized] private bool m_Registered;

        // Unity's Collider is not a Behaviour but still has an enabled flag.
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
        public float contactOffset { get { return m_ContactOffset; } set { m_ContactOffset = value; } }
        public PhysicsMaterial sharedMaterial { get { return m_Material; } set { m_Material = value; } }
        /// <summary>
        /// This returns the shared instance, unlike Unity, where reading material makes a
        /// per-collider copy.
        /// </summary>
        public PhysicsMaterial material { get { return m_Material; } set { m_Material = value; } }
        public LayerMask excludeLayers { get { return m_ExcludeLayers; } set { m_ExcludeLayers = value; } }
        public LayerMask includeLayers { get { return m_IncludeLayers; } set { m_IncludeLayers = value; } }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        // World-space AABB; empty while the collider is disabled or its object inactive.
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || gameObject == null || !gameObject.activeInHierarchy || !TryGetShape(out PhysicsShape s)) return default(Bounds);
                s.Aabb(out Vec3d min, out Vec3d max);
                return new Bounds(((min + max) * 0.5).ToVector3(), (max - min).ToVector3());
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryGetShape(out PhysicsShape s)) return position;
            return PhysicsGeometry.ClosestPoint(s, new Vec3d(position)).ToVector3();
        }

        internal bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            return TryGetShape(t.position, t.rotation, out shape);
        }

        // World shape for the given pose of this collider's transform (scale from lossyScale).
        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            return false;
        }

        internal static Vec3d Scaled(Vector3 v, Vector3 scale)
        {
            return new Vec3d((double)v.x * scale.x, (double)v.y * scale.y, (double)v.z * scale.z);
        }

        internal static Vec3d PointAt(Vector3 position, Quaternion rotation, Vector3 localCenter, Vector3 scale)
        {
            Vec3d off = Scaled(localCenter, scale);
            return new Vec3d(position) + Vec3d.Rotate(rotation, off.x, off.y, off.z);
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            if (!m_Registered) { m_Registered = true; Physics.Register(this); }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            m_Registered = false;
            Physics.Unregister(this);
        }
    }
}
