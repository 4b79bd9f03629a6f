// Stand-in for the Unity engine (UnityEngine.dll): CapsuleCollider. Not the real engine.
using System;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        // Axis of the capsule in local space: 0 = X, 1 = Y, 2 = Z.
        public int direction { get { return m_Direction; } set { m_Direction = value; } }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = transform.lossyScale;
            double sx = Math.Abs(s.x), sy = Math.Abs(s.y), sz = Math.Abs(s.z);
            // Radius scales with the larger of the two cross axes, height with the capsule axis.
            double along = m_Direction == 0 ? sx : m_Direction == 2 ? sz : sy;
            double side = m_Direction == 0 ? Math.Max(sy, sz) : m_Direction == 2 ? Math.Max(sx, sy) : Math.Max(sx, sz);
            double r = Math.Abs(m_Radius) * side;
            double half = Math.Max(0, Math.Abs(m_Height) * along * 0.5 - r);
            Vec3d axis = m_Direction == 0 ? Vec3d.Rotate(rotation, 1, 0, 0) : m_Direction == 2 ? Vec3d.Rotate(rotation, 0, 0, 1) : Vec3d.Rotate(rotation, 0, 1, 0);
            axis = axis.Unit(new Vec3d(0, 1, 0));
            Vec3d c = PointAt(position, rotation, m_Center, s);
            shape = PhysicsShape.Segment(c - axis * half, c + axis * half, r);
            return true;
        }
    }
}
