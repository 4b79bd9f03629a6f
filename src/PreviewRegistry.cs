using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace UltimatePrediction;

/// <summary>
/// Tracks the root transforms of preview GameObjects. A PhotonView is treated as part of a preview when any of its
/// ancestors is a registered root (see <see cref="IsPreview"/>, which walks the whole parent chain).
/// </summary>
internal static class PreviewRegistry
{
    private static readonly HashSet<Transform> Roots = new();
    private static float _nextPurge;

    /// <summary>
    /// Lets the IsMine patch skip the ancestor walk entirely while no preview exists.
    /// </summary>
    internal static bool Any => Roots.Count > 0;
    internal static void RegisterRoot(GameObject root)
    {
        if (root == null) return;
        Roots.Add(root.transform);
    }

    internal static void UnregisterRoot(GameObject root)
    {
        if (root == null) return;
        Roots.Remove(root.transform);
    }

    /// <summary>True if any ancestor of <paramref name="view"/> is a registered preview root.</summary>
    internal static bool IsPreview(PhotonView view)
    {
        if (view == null) return false;
        // Walks up to the scene root, so cost grows with hierarchy depth on every IsMine call
        // while previews exist.
        for (Transform t = view.transform; t != null; t = t.parent)
            if (Roots.Contains(t))
                return true;

        return false;
    }

    internal static void Purge()
    {
        // Destroyed roots are swept at most once per real-time second; until then they stay in the
        // set as Unity-null entries.
        if (Time.unscaledTime < _nextPurge) return;
        _nextPurge = Time.unscaledTime + 1f;
        Roots.RemoveWhere(t => t == null);
    }

    internal static void Clear()
    {
        Roots.Clear();
    }
}

/// <summary>PhotonViews that belong to a preview report themselves as locally owned, so the game's local logic
/// runs on the ghost.</summary>
[HarmonyPatch(typeof(PhotonView), nameof(PhotonView.IsMine), MethodType.Getter)]
internal static class PhotonViewIsMinePatch
{
    private static bool Prefix(PhotonView __instance, ref bool __result)
    {
        // Returning true lets the original getter run; returning false with __result set overrides
        // it.
        if (!PreviewRegistry.Any) return true;
        if (PreviewRegistry.IsPreview(__instance))
        {
            __result = true;
            return false;
        }

        return true;
    }
}
