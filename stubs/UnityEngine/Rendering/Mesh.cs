// Stand-in for the Unity engine (UnityEngine.dll): Mesh (CPU-side vertex data) and MeshFilter. Not the real engine.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_Uv = new Vector2[0];
        private int[] m_Triangles = new int[0];
        private Bounds m_Bounds;

        // Arrays go in and out as copies, as in Unity.
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_Uv.Clone(); }
            set { m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        /// <summary>Setting the triangles also recalculates the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get { return (int[])m_Triangles.Clone(); }
            set
            {
                int[] t = value != null ? (int[])value.Clone() : new int[0];
                // Unity reports bad index data and keeps the old triangles.
                bool bad = t.Length % 3 != 0;
                for (int i = 0; i < t.Length && !bad; i++) bad = t[i] < 0 || t[i] >= m_Vertices.Length;
                if (bad)
                {
                    Console.Error.WriteLine("[Engine] Failed setting triangles on mesh '" + name + "': bad index count or out-of-range index.");
                    return;
                }
                m_Triangles = t;
                RecalculateBounds();
            }
        }

        // All stand-in meshes keep their CPU data.
        public bool isReadable { get { return true; } }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }
    }
}
