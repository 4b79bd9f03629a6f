// Stand-in for the Unity engine (UnityEngine.dll): BoxCollider. Not the real engine.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = new Vector3(1f, 1f, 1f);

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            shape = PhysicsShape.Box(PointAt(position, rotation, m_Center, s), rotation, Scaled(m_Size, s) * 0.5);
            return true;
        }
    }
}
