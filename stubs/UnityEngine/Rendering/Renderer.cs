// Stand-in for the Unity engine (UnityEngine.dll): Renderer and the mesh, trail and particle renderers.
// Holds render settings and materials only; nothing is drawn. Not the real engine.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private bool m_ForceRenderingOff;
        private ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
        private bool m_ReceiveShadows = true;
        private Material[] m_Materials = new Material[0];

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool forceRenderingOff
        {
            get { return m_ForceRenderingOff; }
            set { m_ForceRenderingOff = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_ShadowCastingMode; }
            set { m_ShadowCastingMode = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                // Replaces the first slot; other slots are kept.
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // Unity hands out a per-renderer copy here; the stand-in has no GPU state to protect, so it shares.
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        /// <summary>World-space box of what this renderer draws; empty while inactive or disabled.</summary>
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || gameObject == null || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                return WorldBounds();
            }
        }

        // Renderers without geometry of their own sit as a point at the transform.
        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal static Bounds FromMinMax(Vector3 min, Vector3 max)
        {
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = gameObject.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) return base.WorldBounds();
            Bounds local = mesh.bounds;
            Vector3 c = local.center, e = local.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            bool first = true;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 w = transform.TransformPoint(c + new Vector3(e.x * sx, e.y * sy, e.z * sz));
                        min = first ? w : Vector3.Min(min, w);
                        max = first ? w : Vector3.Max(max, w);
                        first = false;
                    }
            return FromMinMax(min, max);
        }
    }

    public sealed class TrailRenderer : Renderer
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
