// Stand-in for the Unity engine (UnityEngine.dll): SphereCollider. Not the real engine.
using System;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            // The radius follows the largest scale axis.
            double k = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vec3d c = PointAt(position, rotation, m_Center, s);
            shape = PhysicsShape.Segment(c, c, Math.Abs(m_Radius) * k);
            return true;
        }
    }
}
