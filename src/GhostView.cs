using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Result ghost: a guarded translucent clone of the object a landing makes, owned by the UP preview root.
    /// </summary>
    internal sealed class GhostView
    {
        private GameObject _clone;
        private GameObject _prefab;
        private float _alpha = -1f;
        private Color _tint;
        private Bounds _bounds;
        private bool _hasBounds;

        internal GameObject Clone => _clone;

        internal void Show(GameObject prefab, Vector3 position, Quaternion rotation, float alpha, Color tint)
        {
            if (prefab == null)
            {
                Hide();
                return;
            }

            // Transparency is baked into the materials at creation, so a change of prefab, alpha or tint rebuilds.
            if (_clone == null || _prefab != prefab || !Mathf.Approximately(_alpha, alpha)
                || _tint.r != tint.r || _tint.g != tint.g || _tint.b != tint.b || _tint.a != tint.a)
            {
                Dispose();
                _clone = PreviewClone.Create(prefab, alpha, tint);
                _prefab = prefab;
                _alpha = alpha;
                _tint = tint;
                _hasBounds = PreviewClone.TryGetCachedBounds(_clone, out _bounds);
            }

            if (_clone == null) return;
            _clone.SetActive(true);
            _clone.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>Hides or shows the ghost's renderers while the clone itself stays.</summary>
        internal void SetRenderersVisible(bool visible)
        {
            if (_clone == null) return;
            foreach (Renderer r in _clone.GetComponentsInChildren<Renderer>(true))
                if (r != null) r.enabled = visible;
        }

        internal bool TryGetLocalBounds(out Bounds bounds)
        {
            if (_hasBounds)
            {
                bounds = _bounds;
                return true;
            }
            return PreviewClone.TryGetLocalBounds(_clone, out bounds);
        }

        internal void Hide()
        {
            if (_clone != null) _clone.SetActive(false);
        }

        internal void Dispose()
        {
            if (_clone != null)
            {
                PreviewClone.Destroy(_clone);
                _clone = null;
            }
            _prefab = null;
            // -1 is never a valid alpha, so the next Show always rebuilds.
            _alpha = -1f;
            _bounds = default(Bounds);
            _hasBounds = false;
        }
    }
}
