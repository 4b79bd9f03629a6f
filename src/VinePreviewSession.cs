/*
 * Keeps one reusable see-through clone of a MagicBeanVine prefab and sets its length through
 * reflection. Show rebuilds the clone only when the prefab, alpha or tint changes; otherwise it
 * moves the existing clone and grows it again only when the length has changed. Bounds are cached
 * after each regrow and read back by TryGetBounds. Hide only deactivates the clone. Dispose
 * destroys it and resets all state, so the next Show builds a new one.
 */
using System.Reflection;
using UnityEngine;

namespace UltimatePrediction;

/// <summary>Owns the magic-bean-vine ghost: a transparent clone of the <c>MagicBeanVine</c> prefab whose length is
/// set through the game's private <c>currentLength</c> field and <c>Grow()</c> method.</summary>
internal sealed class VinePreviewSession
{
    /// <summary>
    /// Null when the field cannot be found; every use checks for this first.
    /// </summary>
    private static readonly FieldInfo CurrentLengthField =
        typeof(MagicBeanVine).GetField("currentLength", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly MethodInfo GrowMethod =
        typeof(MagicBeanVine).GetMethod("Grow", BindingFlags.Instance | BindingFlags.NonPublic);

    private GameObject _clone;
    private MagicBeanVine _prefab;
    private MagicBeanVine _vine;
    private Color _tint;
    /// <summary>
    /// -1 makes sure the first Show after a rebuild always runs the length update.
    /// </summary>
    private float _appliedLength = -1f;
    private float _alpha = -1f;
    private bool _warnedReflection;
    private Bounds _bounds;
    private bool _hasBounds;

    internal GameObject Clone => _clone;

    internal void Show(MagicBeanVine prefab, Vector3 position, Quaternion rotation, float length, float alpha, Color tint)
    {
        if (prefab == null)
        {
            Hide();
            return;
        }

        // Tint is compared exactly, channel by channel, while alpha uses Mathf.Approximately.
        if (_clone == null || _prefab != prefab || !Mathf.Approximately(_alpha, alpha)
            || _tint.r != tint.r || _tint.g != tint.g || _tint.b != tint.b || _tint.a != tint.a)
        {
            Dispose();
            _clone = PreviewClone.Create(prefab.gameObject, alpha, tint, "MagicBeanVine");
            _prefab = prefab;
            _alpha = alpha;
            _tint = tint;
            _vine = _clone != null ? _clone.GetComponentInChildren<MagicBeanVine>(true) : null;
            // A new clone starts at its prefab length, so the next block has to run again.
            _appliedLength = -1f;
        }

        // The clone can be null if PreviewClone.Create fails.
        if (_clone == null) return;
        _clone.SetActive(true);
        _clone.transform.SetPositionAndRotation(position, rotation);
        // On each change in desired length: set maxLength and currentLength to it, then run Grow() once.
        if (_vine != null && Mathf.Abs(_appliedLength - length) > 0.01f)
        {
            _vine.maxLength = length;
            // The warning is logged once per session, while maxLength is still set below.
            if (CurrentLengthField == null || GrowMethod == null)
            {
                if (!_warnedReflection)
                {
                    _warnedReflection = true;
                    UltimatePredictionPlugin.Log?.LogWarning("[UP] MagicBeanVine 结构已变化（currentLength/Grow 反射失败），藤蔓长度预览可能不生效。");
                }
            }

            if (CurrentLengthField != null) CurrentLengthField.SetValue(_vine, length);
            if (GrowMethod != null)
            {
                try
                {
                    GrowMethod.Invoke(_vine, null);
                }
                catch (System.Exception e)
                {
                    UltimatePredictionPlugin.Log?.LogWarning("[UP] 藤蔓预览 Grow 调用失败：" + e.Message);
                }
            }

            // The length is recorded even if Grow threw. Example: after 5.0 is applied, a request
            // for 5.005 does nothing, but 5.02 grows the vine again.
            _appliedLength = length;
            // Cached bounds are tried first, then local bounds; if neither works, TryGetBounds
            // reports false.
            _hasBounds = PreviewClone.TryGetCachedBounds(_clone, out _bounds) || PreviewClone.TryGetLocalBounds(_clone, out _bounds);
        }
    }

    internal bool TryGetBounds(out Bounds bounds)
    {
        bounds = _bounds;
        return _hasBounds;
    }

    /// <summary>
    /// The clone and its applied length stay in place, so the next Show reuses them without
    /// regrowing.
    /// </summary>
    internal void Hide()
    {
        if (_clone != null) _clone.SetActive(false);
    }

    internal void Dispose()
    {
        if (_clone != null)
        {
            Object.Destroy(_clone);
            _clone = null;
        }

        _prefab = null;
        _vine = null;
        _appliedLength = -1f;
        _alpha = -1f;
        _bounds = default;
        _hasBounds = false;
    }
}
