// Stand-in for the Unity engine (UnityEngine.dll): Collision and ContactPoint, the data of a contact
// event. Not the real engine.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;

        public Vector3 point { get { return m_Point; } }
        // Points from the other collider toward this one.
        public Vector3 normal { get { return m_Normal; } }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        // The other collider, seen from the receiver.
        public Collider collider { get { return m_Collider; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint GetContact(int index) { return m_Contacts[index]; }
    }
}
