// Stand-in for the Unity engine (UnityEngine.dll): Collision and ContactPoint, the data of a contact
// event. Not the real engine.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Separation;
        internal Collider m_This;
        internal Collider m_Other;

        public Vector3 point { get { return m_Point; } }
        // Points from the other collider toward this one.
        public Vector3 normal { get { return m_Normal; } }
        public float separation { get { return m_Separation; } }
        public Collider thisCollider { get { return m_This; } }
        public Collider otherCollider { get { return m_Other; } }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        // The other collider, seen from the receiver.
        public Collider collider { get { return m_Collider; } }
        public GameObject gameObject { get { return m_Collider != null ? m_Collider.gameObject : null; } }
        public Rigidbody rigidbody { get { return m_Collider != null ? m_Collider.attachedRigidbody : null; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint[] contacts { get { return (ContactPoint[])m_Contacts.Clone(); } }
        public ContactPoint GetContact(int index) { return m_Contacts[index]; }
    }
}
