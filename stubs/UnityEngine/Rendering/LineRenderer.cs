// Stand-in for the Unity engine (UnityEngine.dll): LineRenderer and its enums. Holds the points, widths and
// colours the plugin writes; nothing is drawn. Not the real engine.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's LineAlignment also has TransformZ, which this stub leaves out, so only view-facing
    /// alignment can be set here.
    /// </summary>
    public enum LineAlignment
    {
        View = 0
    }

    /// <summary>
    /// Unity's LineTextureMode has more modes than Stretch, such as Tile; this stub defines only
    /// Stretch.
    /// </summary>
    public enum LineTextureMode
    {
        Stretch = 0
    }

    public class LineRenderer : Renderer
    {
        // A new LineRenderer in Unity has two points, a unit line along +Z, in world space.
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        private bool m_UseWorldSpace = true;
        private bool m_Loop;
        private Keyframe[] m_WidthKeys = { new Keyframe(0f, 1f, 0f, 0f), new Keyframe(1f, 1f, 0f, 0f) };
        private float m_WidthMultiplier = 1f;
        private Color m_StartColor = Color.white;
        private Color m_EndColor = Color.white;
        private LineAlignment m_Alignment = LineAlignment.View;
        private LineTextureMode m_TextureMode = LineTextureMode.Stretch;
        private int m_NumCapVertices;
        private int m_NumCornerVertices;
        private bool m_GenerateLightingData;

        public int positionCount
        {
            get { return m_Positions.Length; }
            set
            {
                if (value < 0) value = 0;
                Array.Resize(ref m_Positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            // Unity reports an out-of-range index and leaves the line unchanged.
            if (index < 0 || index >= m_Positions.Length) return;
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) return Vector3.zero;
            return m_Positions[index];
        }

        /// <summary>Writes the first min(positionCount, positions.Length) points.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }

        /// <summary>Copies up to positions.Length points and returns how many were copied.</summary>
        public int GetPositions(Vector3[] positions)
        {
            if (positions == null) return 0;
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        public bool useWorldSpace
        {
            get { return m_UseWorldSpace; }
            set { m_UseWorldSpace = value; }
        }

        public bool loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        // Widths live in the width curve; start/end read and write its first and last key.
        public float startWidth
        {
            get { return m_WidthKeys[0].value * m_WidthMultiplier; }
            set { SetWidthKey(0, value); }
        }

        public float endWidth
        {
            get { return m_WidthKeys[m_WidthKeys.Length - 1].value * m_WidthMultiplier; }
            set { SetWidthKey(m_WidthKeys.Length - 1, value); }
        }

        private void SetWidthKey(int index, float width)
        {
            if (m_WidthKeys.Length < 2)
                m_WidthKeys = new[] { new Keyframe(0f, m_WidthKeys[0].value, 0f, 0f), new Keyframe(1f, m_WidthKeys[0].value, 0f, 0f) };
            Keyframe k = m_WidthKeys[index == 0 ? 0 : m_WidthKeys.Length - 1];
            k.value = m_WidthMultiplier != 0f ? width / m_WidthMultiplier : width;
            m_WidthKeys[index == 0 ? 0 : m_WidthKeys.Length - 1] = k;
        }

        /// <summary>Copy semantics both ways, as in Unity.</summary>
        public AnimationCurve widthCurve
        {
            get
            {
                AnimationCurve curve = new AnimationCurve();
                curve.keys = (Keyframe[])m_WidthKeys.Clone();
                return curve;
            }
            set
            {
                Keyframe[] keys = value != null ? value.keys : null;
                m_WidthKeys = keys != null && keys.Length > 0 ? (Keyframe[])keys.Clone() : new[] { new Keyframe(0f, 1f, 0f, 0f) };
            }
        }

        public Color startColor
        {
            get { return m_StartColor; }
            set { m_StartColor = value; }
        }

        public Color endColor
        {
            get { return m_EndColor; }
            set { m_EndColor = value; }
        }

        public LineAlignment alignment
        {
            get { return m_Alignment; }
            set { m_Alignment = value; }
        }

        public LineTextureMode textureMode
        {
            get { return m_TextureMode; }
            set { m_TextureMode = value; }
        }

        public int numCapVertices
        {
            get { return m_NumCapVertices; }
            set { m_NumCapVertices = Math.Max(0, value); }
        }

        public int numCornerVertices
        {
            get { return m_NumCornerVertices; }
            set { m_NumCornerVertices = Math.Max(0, value); }
        }

        public bool generateLightingData
        {
            get { return m_GenerateLightingData; }
            set { m_GenerateLightingData = value; }
        }

        // Box of the points (through the transform unless in world space), grown by half the widest width.
        internal override Bounds WorldBounds()
        {
            if (m_Positions.Length == 0) return base.WorldBounds();
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < m_Positions.Length; i++)
            {
                Vector3 p = m_UseWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                min = i == 0 ? p : Vector3.Min(min, p);
                max = i == 0 ? p : Vector3.Max(max, p);
            }
            float widest = 0f;
            for (int i = 0; i < m_WidthKeys.Length; i++) widest = Math.Max(widest, Math.Abs(m_WidthKeys[i].value));
            Vector3 grow = Vector3.one * (widest * Math.Abs(m_WidthMultiplier) * 0.5f);
            return FromMinMax(min - grow, max + grow);
        }
    }
}
