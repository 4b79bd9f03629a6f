// Stand-in for the Unity engine (UnityEngine.dll): Rigidbody and its setting enums. Not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Interpolate is declared here. Unity's enum also has None and Extrapolate.
    /// </summary>
    public enum RigidbodyInterpolation
    {
        Interpolate = 1
    }

    /// <summary>
    /// Only ContinuousDynamic is declared here. Unity's enum also has Discrete, Continuous and
    /// ContinuousSpeculative.
    /// </summary>
    public enum CollisionDetectionMode
    {
        ContinuousDynamic = 2
    }

    /// <summary>
    /// Unity also declares the combined FreezePosition, FreezeRotation and FreezeAll values, which
    /// this stub lacks.
    /// </summary>
    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64
    }

    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private float m_LinearDamping;
        private float m_AngularDamping = 0.05f;
        private bool m_UseGravity = true;
        private bool m_IsKinematic;
        private bool m_DetectCollisions = true;
        private RigidbodyConstraints m_Constraints;
        private bool m_AutomaticCenterOfMass = true;
        private Vector3 m_CenterOfMass;
        private bool m_AutomaticInertiaTensor = true;
        private Vector3 m_InertiaTensor = new Vector3(1f, 1f, 1f);
        private Quaternion m_InertiaTensorRotation = new Quaternion(0f, 0f, 0f, 1f);
        private float m_MaxAngularVelocity = 50f;
        private float m_MaxLinearVelocity = 1e16f;
        private float m_MaxDepenetrationVelocity = 1e32f;
        private float m_SleepThreshold = 0.005f;
        private RigidbodyInterpolation m_Interpolation;
        private CollisionDetectionMode m_CollisionDetectionMode;
        private LayerMask m_ExcludeLayers;
        private LayerMask m_IncludeLayers;

        // Runtime state: not copied by Instantiate.
        [System.NonSerialized] internal Vector3 m_Velocity;
        [System.NonSerialized] internal Vector3 m_AngularVelocity;
        [System.NonSerialized] internal bool m_Sleeping;
        [System.NonSerialized] internal float m_StillTime;
        [System.NonSerialized] internal List<Physics.Contact> m_Contacts;
        [System.NonSerialized] private bool m_Registered;

        // The pose is the transform's pose.
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        /// <summary>
        /// Setting position or rotation moves the transform at once here. In Unity, setting these
        /// moves the body, and the transform follows only after the next physics step.
        /// </summary>
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        // Setting a velocity wakes the body.
        public Vector3 linearVelocity { get { return m_Velocity; } set { m_Velocity = value; WakeUp(); } }
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; WakeUp(); } }
        public float mass { get { return m_Mass; } set { m_Mass = value; } }
        public float linearDamping { get { return m_LinearDamping; } set { m_LinearDamping = value; } }
        public float angularDamping { get { return m_AngularDamping; } set { m_AngularDamping = value; } }
        public bool useGravity { get { return m_UseGravity; } set { m_UseGravity = value; } }
        public bool isKinematic { get { return m_IsKinematic; } set { m_IsKinematic = value; } }
        public bool detectCollisions { get { return m_DetectCollisions; } set { m_DetectCollisions = value; } }
        public RigidbodyConstraints constraints { get { return m_Constraints; } set { m_Constraints = value; } }
        public bool automaticCenterOfMass { get { return m_AutomaticCenterOfMass; } set { m_AutomaticCenterOfMass = value; } }
        public Vector3 centerOfMass { get { return m_CenterOfMass; } set { m_CenterOfMass = value; m_AutomaticCenterOfMass = false; } }
        public bool automaticInertiaTensor { get { return m_AutomaticInertiaTensor; } set { m_AutomaticInertiaTensor = value; } }
        public Vector3 inertiaTensor { get { return m_InertiaTensor; } set { m_InertiaTensor = value; m_AutomaticInertiaTensor = false; } }
        public Quaternion inertiaTensorRotation { get { return m_InertiaTensorRotation; } set { m_InertiaTensorRotation = value; m_AutomaticInertiaTensor = false; } }
        public float maxAngularVelocity { get { return m_MaxAngularVelocity; } set { m_MaxAngularVelocity = value; } }
        public float maxLinearVelocity { get { return m_MaxLinearVelocity; } set { m_MaxLinearVelocity = value; } }
        public float maxDepenetrationVelocity { get { return m_MaxDepenetrationVelocity; } set { m_MaxDepenetrationVelocity = value; } }
        public float sleepThreshold { get { return m_SleepThreshold; } set { m_SleepThreshold = value; } }
        public RigidbodyInterpolation interpolation { get { return m_Interpolation; } set { m_Interpolation = value; } }
        public CollisionDetectionMode collisionDetectionMode { get { return m_CollisionDetectionMode; } set { m_CollisionDetectionMode = value; } }
        public LayerMask excludeLayers { get { return m_ExcludeLayers; } set { m_ExcludeLayers = value; } }
        public LayerMask includeLayers { get { return m_IncludeLayers; } set { m_IncludeLayers = value; } }

        public void WakeUp() { m_Sleeping = false; m_StillTime = 0f; }
        public bool IsSleeping() { return m_Sleeping; }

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
