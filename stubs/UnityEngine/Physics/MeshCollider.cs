// Stand-in for the Unity engine (UnityEngine.dll): MeshCollider, treated as the oriented box of its
// mesh bounds. Not the real engine.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private bool m_Convex;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
        public bool convex { get { return m_Convex; } set { m_Convex = value; } }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            if (m_Mesh == null) return false;
            Bounds b = m_Mesh.bounds;
            Vector3 s = transform.lossyScale;
            shape = PhysicsShape.Box(PointAt(position, rotation, b.center, s), rotation, Scaled(b.extents, s));
            return true;
        }
    }
}
