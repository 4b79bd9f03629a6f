using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction;

/// <summary>
/// Hides a held item's own rendered model while its preview is shown, and restores it afterwards.
/// </summary>
internal static class HeldItemHider
{
    private static readonly List<Renderer> Hidden = new();

    internal static void Hide(GameObject itemRoot)
    {
        // Only one item is hidden at a time: any previously hidden renderers are shown again
        // first.
        Restore();
        if (itemRoot == null) return;
        Renderer[] rs = itemRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            Hidden.Add(rs[i]);
            // forceRenderingOff hides the model without disabling the renderer or GameObject, so
            // the item's own logic keeps running.
            rs[i].forceRenderingOff = true;
        }
    }

    internal static void Restore()
    {
        for (int i = 0; i < Hidden.Count; i++)
            if (Hidden[i] != null) Hidden[i].forceRenderingOff = false;

        Hidden.Clear();
    }
}
