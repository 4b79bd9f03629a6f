// Stand-in for the Unity engine (UnityEngine.dll): GameObject.CreatePrimitive and the built-in sphere mesh.
// Not the real engine.
using System;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        // Built-in resources shared by every primitive, as in Unity; rebuilt if someone destroyed them.
        private static Mesh s_SphereMesh;
        private static Material s_DefaultMaterial;

        /// <summary>A primitive with a mesh, a renderer and a matching collider. Only Sphere is supported here.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Sphere)
                throw new ArgumentException("CreatePrimitive: the stand-in builds only PrimitiveType.Sphere, not " + type + ".");
            GameObject go = new GameObject("Sphere");
            go.AddComponent<MeshFilter>().sharedMesh = BuiltinSphere();
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial();
            go.AddComponent<SphereCollider>().radius = 0.5f;
            return go;
        }

        // The material of "Standard", else of the first registered shader; null when the build has no shaders.
        private static Material DefaultMaterial()
        {
            Shader shader = Shader.Find("Standard") ?? Shader.FirstRegistered();
            if (shader == null) return null;
            if (s_DefaultMaterial == null || s_DefaultMaterial.shader != shader)
            {
                s_DefaultMaterial = new Material(shader);
                s_DefaultMaterial.name = "Default-Material";
            }
            return s_DefaultMaterial;
        }

        // UV sphere of radius 0.5: rings of latitude from the north pole down, seam column duplicated for the UVs.
        private static Mesh BuiltinSphere()
        {
            if (s_SphereMesh != null) return s_SphereMesh;
            const int segments = 24, rings = 16;
            int columns = segments + 1;
            Vector3[] verts = new Vector3[(rings + 1) * columns];
            Vector3[] normals = new Vector3[verts.Length];
            Vector2[] uvs = new Vector2[verts.Length];
            for (int i = 0; i <= rings; i++)
            {
                float theta = Mathf.PI * i / rings;
                for (int j = 0; j <= segments; j++)
                {
                    float phi = 2f * Mathf.PI * j / segments;
                    Vector3 n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    int k = i * columns + j;
                    normals[k] = n;
                    verts[k] = n * 0.5f;
                    uvs[k] = new Vector2((float)j / segments, 1f - (float)i / rings);
                }
            }

            // Two triangles per quad, minus the degenerate ones at the poles. Winding is clockwise seen from
            // outside (Unity's front face).
            int[] tris = new int[segments * (rings - 1) * 6];
            int t = 0;
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < segments; j++)
                {
                    int a = i * columns + j, b = a + 1, c = a + columns, d = c + 1;
                    if (i > 0) { tris[t++] = a; tris[t++] = b; tris[t++] = c; }
                    if (i < rings - 1) { tris[t++] = b; tris[t++] = d; tris[t++] = c; }
                }

            Mesh m = new Mesh();
            m.name = "Sphere";
            m.vertices = verts;
            m.normals = normals;
            m.uv = uvs;
            m.triangles = tris;
            s_SphereMesh = m;
            return m;
        }
    }
}
