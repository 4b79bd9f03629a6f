/*
 * Draws an oriented box outline from twelve two-point lines that sit in local space under one root
 * object, so moving and rotating the root poses the whole box. Show builds the objects on first
 * use through Ensure, places the root at the center with the rotation, writes each edge's two
 * corners from the half size and sets width and colour. Hide deactivates the root and zeroes
 * LastSize. Dispose destroys the objects and the line material, after which the next Show builds
 * everything again.
 */
using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Wireframe collider box: the twelve edges of an oriented box as lines, owned by the UP preview root.
    /// </summary>
    internal sealed class ColliderBoxView
    {
        private GameObject _go;
        private readonly LineRenderer[] _edges = new LineRenderer[12];
        private Material _mat;

        private const float EdgeWidth = 0.02f;

        // Corner index bits: 1 = +x, 2 = +y, 4 = +z. Each pair is one edge.
        private static readonly int[] EdgeCorners = { 0, 1, 2, 3, 4, 5, 6, 7, 0, 2, 1, 3, 4, 6, 5, 7, 0, 4, 1, 5, 2, 6, 3, 7 };

        /// <summary>
        /// Size passed to the last Show that drew the box; zero after Hide.
        /// </summary>
        internal Vector3 LastSize;

        internal void Show(Vector3 center, Vector3 size, Quaternion rotation, Color color)
        {
            Ensure();
            if (_go == null) return;
            // A non-finite center or size hides the box instead of placing lines at NaN or
            // infinity.
            if (!PreviewClone.IsFinite(center) || !PreviewClone.IsFinite(size))
            {
                Hide();
                return;
            }

            _go.SetActive(true);
            _go.transform.SetPositionAndRotation(center, rotation);
            Vector3 h = size * 0.5f;
            // The width comes from the center's camera distance, is computed once per call and is
            // shared by all twelve edges.
            float width = PreviewAssets.WidthAtDistance(EdgeWidth, PreviewAssets.CameraDistance(center));
            for (int i = 0; i < 12; i++)
            {
                LineRenderer lr = _edges[i];
                lr.SetPosition(0, Corner(EdgeCorners[i * 2], h));
                lr.SetPosition(1, Corner(EdgeCorners[i * 2 + 1], h));
                lr.startWidth = width;
                lr.endWidth = width;
                lr.startColor = color;
                lr.endColor = color;
            }
            LastSize = size;
        }

        /// <summary>
        /// Each set bit picks the positive half extent on its axis; bits 6 (+y, +z) with h = (1, 2,
        /// 3) gives (-1, 2, 3).
        /// </summary>
        private static Vector3 Corner(int bits, Vector3 h)
        {
            return new Vector3((bits & 1) != 0 ? h.x : -h.x, (bits & 2) != 0 ? h.y : -h.y, (bits & 4) != 0 ? h.z : -h.z);
        }

        internal void Hide()
        {
            if (_go != null) _go.SetActive(false);
            LastSize = Vector3.zero;
        }

        internal void Dispose()
        {
            if (_go != null)
            {
                // Destroying the root takes the edge children with it, and clearing _go makes the
                // next Show rebuild the root and refill _edges.
                Object.Destroy(_go);
                _go = null;
            }
            if (_mat != null)
            {
                Object.Destroy(_mat);
                _mat = null;
            }
        }

        private void Ensure()
        {
            if (_go != null) return;
            // One white material is shared by all edges; the per-edge colour is set on the lines
            // in Show.
            _mat = PreviewAssets.CreateLine(Color.white);
            _go = new GameObject("UP_ColliderBox");
            _go.transform.SetParent(PreviewAssets.Root, false);
            for (int i = 0; i < 12; i++)
            {
                GameObject edge = new GameObject("Edge");
                edge.transform.SetParent(_go.transform, false);
                LineRenderer lr = edge.AddComponent<LineRenderer>();
                // Local space, so the box root carries the pose and rotation.
                lr.useWorldSpace = false;
                lr.alignment = LineAlignment.View;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.positionCount = 2;
                if (_mat != null) lr.material = _mat;
                _edges[i] = lr;
            }
            // Built inactive, so nothing shows until Show has written corner positions.
            _go.SetActive(false);
        }
    }
}
