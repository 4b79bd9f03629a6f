/*
 * Shows an effect area as three parts under one root that is placed at the center and turned so
 * its up axis follows the surface normal: a unit disc scaled to the radius, a unit sphere scaled
 * to the diameter and a looping rim line. Show builds the parts on first use through Ensure, then
 * sets pose, scales, width and colours on every call. Tick, called separately with the frame time,
 * makes the disc pulse around the last shown radius. Hide deactivates the root and zeroes
 * LastRadius; Dispose destroys the objects and all three materials.
 */
using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Effect radius: a filled translucent disc on the landing surface, its rim line and the blast volume as a
    /// translucent sphere, owned by the UP preview root.
    /// </summary>
    internal sealed class RadiusView
    {
        private GameObject _go;
        private Transform _disc;
        private Transform _sphere;
        private LineRenderer _rim;
        private Vector3[] _circle;
        private Material _discMat;
        private Material _sphereMat;
        private Material _lineMat;
        /// <summary>
        /// Pulse angle in radians; it keeps growing and is only ever read through Sin.
        /// </summary>
        private float _phase;

        private const int RimSegments = 64;
        private const float RimWidth = 0.05f;
        // The sphere is fainter than the disc so the ground stays readable through it.
        private const float SphereAlphaScale = 0.25f;

        /// <summary>
        /// Radius of the last Show, or 0 when hidden or just built; it decides whether the rim is
        /// rewritten and whether Tick pulses the disc.
        /// </summary>
        internal float LastRadius;

        internal void Show(Vector3 center, float radius, Color color, Vector3 normal)
        {
            Ensure();
            if (_go == null) return;
            // A zero or negative radius, or a non-finite center or normal, hides the view.
            if (!PreviewClone.IsFinite(center) || !PreviewClone.IsFinite(normal) || radius <= 0f)
            {
                Hide();
                return;
            }

            _go.SetActive(true);
            // A near-zero normal falls back to straight up, so the disc lies flat instead of
            // taking an undefined rotation.
            Vector3 n = normal.sqrMagnitude > 0.00001f ? normal.normalized : Vector3.up;
            _go.transform.SetPositionAndRotation(center, Quaternion.FromToRotation(Vector3.up, n));
            // The disc and the sphere meshes are unit sized (disc radius 1, sphere diameter 1).
            _disc.localScale = new Vector3(radius, 1f, radius);
            // Radius 3 gives disc scale (3, 1, 3) and sphere scale 6, so the sphere's radius
            // matches the disc's.
            _sphere.localScale = Vector3.one * (radius * 2f);
            // The rim points are rewritten only when the radius changes.
            if (Mathf.Abs(radius - LastRadius) > 0.0001f)
                for (int i = 0; i < _circle.Length - 1; i++) _rim.SetPosition(i, _circle[i] * radius);
            float width = PreviewAssets.WidthAtDistance(RimWidth, PreviewAssets.CameraDistance(center));
            _rim.startWidth = width;
            _rim.endWidth = width;
            _rim.startColor = color;
            _rim.endColor = color;
            PreviewAssets.SetColor(_discMat, color);
            Color faint = color;
            // A colour with alpha 0.4 gives the sphere alpha 0.1.
            faint.a *= SphereAlphaScale;
            PreviewAssets.SetColor(_sphereMat, faint);
            LastRadius = radius;
        }

        internal void Hide()
        {
            if (_go != null) _go.SetActive(false);
            LastRadius = 0f;
        }

        /// <summary>Breathes the filled disc between 94% and 100% of the radius; the rim stays on the radius.</summary>
        internal void Tick(float dt)
        {
            // A missing PulseSpeed setting or a negative value gives speed 0, which freezes the
            // phase.
            float speed = Cfg.PulseSpeed != null ? Mathf.Max(0f, Cfg.PulseSpeed.Value) : 0f;
            // At speed 1 the phase grows by π each second, so one full cycle of 2π takes 2 s.
            _phase += dt * speed * Mathf.PI;
            if (_disc != null && LastRadius > 0f)
                _disc.localScale = new Vector3(LastRadius, 1f, LastRadius) * (0.97f + 0.03f * Mathf.Sin(_phase));
        }

        internal void Dispose()
        {
            if (_go != null)
            {
                Object.Destroy(_go);
                _go = null;
                _disc = null;
                _sphere = null;
                _rim = null;
            }
            // The materials are created here rather than taken from the meshes, so they are
            // destroyed along with the view.
            if (_discMat != null) { Object.Destroy(_discMat); _discMat = null; }
            if (_sphereMat != null) { Object.Destroy(_sphereMat); _sphereMat = null; }
            if (_lineMat != null) { Object.Destroy(_lineMat); _lineMat = null; }
        }

        private void Ensure()
        {
            if (_go != null) return;
            // The disc and the sphere get separate materials so each can carry its own alpha in
            // Show.
            _discMat = PreviewAssets.CreateTransparent(Color.white, null, true);
            _sphereMat = PreviewAssets.CreateTransparent(Color.white, null, true);
            _lineMat = PreviewAssets.CreateLine(Color.white);
            // A rebuilt rim has no positions yet, and Dispose leaves LastRadius as it was; without
            // this reset, a Show after Dispose with the same radius would skip writing the rim.
            LastRadius = 0f;
            _go = new GameObject("UP_Radius");
            _go.transform.SetParent(PreviewAssets.Root, false);

            _disc = AddMesh("Disc", PreviewAssets.DiscMesh, _discMat);
            _sphere = AddMesh("Sphere", PreviewAssets.SphereMesh, _sphereMat);

            GameObject rimObj = new GameObject("Rim");
            rimObj.transform.SetParent(_go.transform, false);
            _rim = rimObj.AddComponent<LineRenderer>();
            _rim.useWorldSpace = false;
            _rim.alignment = LineAlignment.View;
            _rim.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _rim.receiveShadows = false;
            _rim.loop = true;
            _circle = PreviewAssets.CirclePoints(RimSegments);
            _rim.positionCount = _circle.Length - 1; // the loop closes itself
            if (_lineMat != null) _rim.material = _lineMat;

            _go.SetActive(false);
        }

        private Transform AddMesh(string name, Mesh mesh, Material mat)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(_go.transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = obj.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The material is assigned through sharedMaterial, so no per-renderer copy of it is
            // made.
            if (mat != null) r.sharedMaterial = mat;
            return obj.transform;
        }
    }
}
