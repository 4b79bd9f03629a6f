/*
 * Draws a polyline through supplied world points using one LineRenderer under PreviewAssets.Root.
 * Show filters the points into _clean: it drops non-finite points, caps the list at 1500, and
 * stops at the first jump longer than MaxGap. Submit then copies the kept points into a reusable
 * power-of-two buffer padded with the last point. ApplyWidth builds a 12-key width curve from the
 * camera distance along the line. Ensure creates the renderer and its material once, and Dispose
 * destroys both.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Trajectory line: a white LineRenderer owned by the UP preview root.
    /// </summary>
    internal sealed class TrajectoryView
    {
        private GameObject _go;
        private LineRenderer _line;
        private Material _mat;
        private Vector3[] _positions;
        private readonly List<Vector3> _clean = new List<Vector3>(1500);
        private readonly Keyframe[] _widthKeys = new Keyframe[WidthSamples];
        private AnimationCurve _widthCurve;

        /// <summary>
        /// Compared as a squared distance, so a jump beyond 6 m between consecutive kept points
        /// ends the line.
        /// </summary>
        private const float MaxGap = 6f;
        private const int WidthSamples = 12;

        internal void Show(List<Vector3> points, Color color, float width)
        {
            Ensure();
            if (_line == null || points == null || points.Count < 2) { Hide(); return; }

            // Only lists longer than two points are gap-filtered, so a two-point line is drawn at
            // any length. A gap truncates the rest, while a non-finite point is just skipped.
            bool gapFilter = points.Count > 2;
            _clean.Clear();
            for (int i = 0; i < points.Count && _clean.Count < 1500; i++)
            {
                Vector3 p = points[i];
                if (!PreviewClone.IsFinite(p)) continue;
                if (gapFilter && _clean.Count > 0 && (p - _clean[_clean.Count - 1]).sqrMagnitude > MaxGap * MaxGap) break;
                _clean.Add(p);
            }
            if (_clean.Count < 2) { Hide(); return; }

            _go.SetActive(true);
            Submit(_clean.Count, width);
            _line.startColor = color;
            _line.endColor   = color;
        }

        private void Submit(int count, float width)
        {
            // The buffer is reallocated to NextPowerOfTwo(count) when it is too small or more than
            // twice the need. For example, a count of 300 allocates 512, which is reused for
            // counts 256 through 512.
            if (_positions == null || _positions.Length < count || _positions.Length > count * 2)
                _positions = new Vector3[Mathf.NextPowerOfTwo(count)];

            Vector3 last = _clean[count - 1];
            for (int i = 0; i < count; i++) _positions[i] = _clean[i];
            // Padding repeats the last point, so the extra segments have zero length and the
            // visible line ends at the last real point.
            for (int i = count; i < _positions.Length; i++) _positions[i] = last;
            _line.positionCount = _positions.Length;
            _line.SetPositions(_positions);
            ApplyWidth(count, width);
        }

        private void ApplyWidth(int count, float width)
        {
            int total = _positions.Length;
            for (int i = 0; i < WidthSamples; i++)
            {
                float u = i / (WidthSamples - 1f);
                // Keys span the padded length but are clamped to the last real point. With a count
                // of 300 and a total of 512, u = 0.5 samples 255.5, halfway between points 255 and
                // 256.
                float sample = Mathf.Min(u * (total - 1), count - 1);
                int left = (int)sample;
                int right = Mathf.Min(left + 1, count - 1);
                Vector3 point = Vector3.Lerp(_clean[left], _clean[right], sample - left);
                _widthKeys[i] = new Keyframe(u, PreviewAssets.WidthAtDistance(
                    width, PreviewAssets.CameraDistance(point)), 0f, 0f);
            }
            _widthCurve.keys = _widthKeys;
            _line.widthCurve = _widthCurve;
        }

        internal void Hide()
        {
            if (_go != null) _go.SetActive(false);
        }

        internal void Dispose()
        {
            if (_go != null)
            {
                Object.Destroy(_go);
                _go = null;
                _line = null;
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
            _go = new GameObject("UP_Trajectory");
            _go.transform.SetParent(PreviewAssets.Root, false);
            _line = _go.AddComponent<LineRenderer>();
            // World-space points are drawn exactly where the caller computed them.
            _line.useWorldSpace = true;
            _line.alignment = LineAlignment.View;
            _line.textureMode = LineTextureMode.Stretch;
            _line.numCapVertices = 2;
            _line.numCornerVertices = 0;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.generateLightingData = false;
            _line.positionCount = 0;
            _widthCurve = new AnimationCurve();
            _mat = PreviewAssets.CreateLine(Color.white);
            if (_mat != null) _line.material = _mat;
            _go.SetActive(false);
        }
    }
}
