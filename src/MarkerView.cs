/*
 * Draws a ground marker made of two line renderers: a looped ring and a straight beam. Both are
 * children of one object parented under PreviewAssets.Root. Show builds the objects on first use
 * through Ensure, then places the root at the hit point and turns its local up onto the surface
 * normal. It also scales both line widths by camera distance and sets their colours. Tick pulses
 * the ring's scale, Hide deactivates the root, and Dispose destroys the object tree and the line
 * material so a later Show rebuilds them.
 */
using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Ground-marker glyph: a flat ring on the impact surface + a narrow beam rising
    /// (by default 0.9 m) above the hit point, owned by the UP preview root.
    /// </summary>
    internal sealed class MarkerView
    {
        /// <summary>
        /// Root object; it stays null until the first Ensure and again after Dispose, and it serves
        /// as the "already built" flag.
        /// </summary>
        private GameObject _go;
        private Transform _ringTransform;
        private LineRenderer _ring;
        private LineRenderer _beam;
        private Material _mat;
        /// <summary>
        /// Pulse angle in radians; Tick adds to it without wrapping.
        /// </summary>
        private float _phase;

        private const float DefaultBeamLength = 0.9f;
        private const float RingWidth = 0.05f;
        private const float SurfaceLift = 0.03f;
        /// <summary>
        /// Beam length last written to the renderer, so Show only calls SetPosition when the
        /// requested length differs from it by more than 0.0001.
        /// </summary>
        private float _beamLength = DefaultBeamLength;

        internal void Show(Vector3 position, Vector3 normal, Color color, float beamLength = DefaultBeamLength)
        {
            Ensure();
            if (_go == null) return;
            // A non-finite position or normal hides the marker instead of placing it at a bad
            // pose.
            if (!PreviewClone.IsFinite(position) || !PreviewClone.IsFinite(normal))
            {
                Hide();
                return;
            }

            _go.SetActive(true);
            // A normal with squared length at or below 0.00001 falls back to world up, so
            // FromToRotation always gets a usable direction.
            Vector3 n = normal.sqrMagnitude > 0.00001f ? normal.normalized : Vector3.up;
            // The beam runs along local Y, so after this rotation it points along the surface
            // normal.
            Quaternion toUp = Quaternion.FromToRotation(Vector3.up, n);
            _go.transform.SetPositionAndRotation(position, toUp);
            float distanceWidth = PreviewAssets.WidthAtDistance(
                RingWidth, PreviewAssets.CameraDistance(position));
            // The ring is raised along the normal by SurfaceLift or by 0.6 of the current line
            // width, whichever is larger; for example, a width of 0.1 gives a lift of 0.06.
            if (_ringTransform != null) _ringTransform.localPosition = new Vector3(
                0f, Mathf.Max(SurfaceLift, distanceWidth * 0.6f), 0f);
            if (Mathf.Abs(beamLength - _beamLength) > 0.0001f)
            {
                _beamLength = beamLength;
                _beam.SetPosition(1, new Vector3(0f, beamLength, 0f));
            }

            // Both lines get the same distance-scaled width, recomputed on every Show.
            SetWidth(_ring, distanceWidth);
            SetWidth(_beam, distanceWidth);
            _ring.startColor = color;
            // The end colour is the same colour at 35% of its alpha, so an alpha of 1 fades to
            // 0.35, across the ring's points and toward the beam's tip.
            Color halo = color;
            halo.a *= 0.35f;
            _ring.endColor = halo;
            _beam.startColor = color;
            _beam.endColor = halo;
        }

        internal void Hide()
        {
            if (_go != null) _go.SetActive(false);
        }

        /// <summary>Gentle ring scale pulse driven each Update while shown.</summary>
        internal void Tick(float dt)
        {
            // A missing or negative configured speed gives no pulse. Phase grows by speed·π per
            // second, so a speed of 1 completes one sine cycle every 2 seconds and scales the ring
            // between 0.88 and 1.12.
            float speed = Cfg.PulseSpeed != null ? Mathf.Max(0f, Cfg.PulseSpeed.Value) : 0f;
            _phase += dt * speed * Mathf.PI;
            if (_ringTransform != null)
                _ringTransform.localScale = Vector3.one * (1f + 0.12f * Mathf.Sin(_phase));
        }

        internal void Dispose()
        {
            // PreviewClone.Destroy releases materials through PreviewAssets before destroying the
            // tree. Clearing the references lets Ensure rebuild on the next Show.
            if (_go != null)
            {
                PreviewClone.Destroy(_go);
                _go = null;
                _ringTransform = null;
                _ring = null;
                _beam = null;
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
            // The material is created before either renderer, so Setup can assign it to both.
            _mat = PreviewAssets.CreateLine(Color.white);
            _go = new GameObject("UP_Marker");
            _go.transform.SetParent(PreviewAssets.Root, false);

            GameObject ringObj = new GameObject("Ring");
            ringObj.transform.SetParent(_go.transform, false);
            _ringTransform = ringObj.transform;
            _ring = ringObj.AddComponent<LineRenderer>();
            Setup(_ring);
            Vector3[] circle = PreviewAssets.CirclePoints(48);
            _ring.loop = true;
            _ring.positionCount = circle.Length - 1; // drop the duplicate closing vertex
            for (int i = 0; i < circle.Length - 1; i++)
                _ring.SetPosition(i, circle[i] * 0.45f);   // ring radius 0.45 m

            GameObject beamObj = new GameObject("Beam");
            beamObj.transform.SetParent(_go.transform, false);
            _beam = beamObj.AddComponent<LineRenderer>();
            Setup(_beam);
            _beam.positionCount = 2;
            _beam.SetPosition(0, Vector3.zero);
            _beam.SetPosition(1, new Vector3(0f, DefaultBeamLength, 0f));
            // This resets the cached length to match what was just written, keeping Show's change
            // check correct after a rebuild.
            _beamLength = DefaultBeamLength;

            // The marker starts hidden; Show activates it.
            _go.SetActive(false);
        }

        private void Setup(LineRenderer lr)
        {
            // Local-space points let the ring and beam follow the root's position and rotation.
            lr.useWorldSpace = false;
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.generateLightingData = false;
            // This is only an initial width; Show overrides it through SetWidth.
            lr.startWidth = RingWidth;
            lr.endWidth = RingWidth;
            if (_mat != null) lr.material = _mat;
        }

        private static void SetWidth(LineRenderer lr, float width)
        {
            if (lr == null) return;
            lr.startWidth = width;
            lr.endWidth = width;
        }
    }
}
