/*
 * Builds a see-through copy of a shooter's vine prefab and bends it into a rope between two points
 * through JungleVine.ForceBuildVine. Create registers the clone's root with PreviewRegistry and
 * snapshots its materials before the build. After the build it hands any new materials to the
 * holder, so they are released along with the clone. If any step fails, Create releases the
 * materials, destroys the root and returns null. The stored endpoints and hang let callers reuse a
 * session through Matches until the shape moves too far.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimatePrediction;

/// <summary>
/// A transparent client-side ghost of a swung rope chain (the curve is built through
/// <see cref="JungleVine.ForceBuildVine"/>).</summary>
internal sealed class ChainPreviewSession
{
    internal GameObject Root;
    internal JungleVine Vine;
    internal Vector3 From;
    internal Vector3 To;
    internal float Hang;

    internal static ChainPreviewSession Create(VineShooter shooter, Vector3 from, Vector3 to, float hang,
        Vector3 mid)
    {
        // With no shooter or no prefab there is nothing to clone, so no session is returned.
        if (shooter == null || shooter.vinePrefab == null) return null;
        ChainPreviewSession session = new();
        session.Root = PreviewClone.Create(shooter.vinePrefab,
            Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f),
            Palette.Of(Cfg.ChainPreviewColor.Value),
            true,
            "JungleVine");

        if (session.Root == null) return null;
        session.Root.name = "UP_ChainPreview";
        // (the Chain preview is locally-owned via PreviewRegistry's PhotonViewIsMinePatch)
        PreviewRegistry.RegisterRoot(session.Root);
        session.Vine = session.Root.GetComponentInChildren<JungleVine>(true);
        // A clone without a JungleVine cannot be shaped, so its materials and root are thrown
        // away.
        if (session.Vine == null)
        {
            PreviewAssets.ReleaseMaterials(session.Root);
            Object.Destroy(session.Root);
            return null;
        }

        session.Root.transform.SetPositionAndRotation(from, Quaternion.identity);
        session.Root.SetActive(true);

        // Snapshot shared materials so anything the build adds is registered with the holder (auto-released).
        HashSet<Material> before = CollectSharedMaterials(session.Root);
        try
        {
            session.Vine.ForceBuildVine(from, to, hang, mid);
        }
        catch (Exception e)
        {
            UltimatePredictionPlugin.Log?.LogWarning("[UP] 锁链预览构建异常：" + e.Message);
            // Materials the failed build had already added are registered first, so the release on
            // the next line destroys them too.
            RegisterNewMaterials(session.Root, before);
            PreviewAssets.ReleaseMaterials(session.Root);
            Object.Destroy(session.Root);
            return null;
        }

        RegisterNewMaterials(session.Root, before);
        // The build may add colliders after the clone's own disable pass
        PreviewClone.DisableColliders(session.Root);
        GameUtil.SetLayerRecursively(session.Root, PreviewAssets.IsolatedLayer);
        session.From = from;
        session.To = to;
        session.Hang = hang;
        return session;
    }

    /// <summary>
    /// Gathers every non-null shared material on all renderers, including those on inactive
    /// children.
    /// </summary>
    private static HashSet<Material> CollectSharedMaterials(GameObject root)
    {
        HashSet<Material> set = new();
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            Material[] mats = rs[i].sharedMaterials;
            for (int j = 0; j < mats.Length; j++)
                if (mats[j] != null) set.Add(mats[j]);
        }

        return set;
    }

    /// <summary>
    /// If the root has no PreviewMaterialHolder, new materials are not tracked at all.
    /// </summary>
    private static void RegisterNewMaterials(GameObject root, HashSet<Material> before)
    {
        PreviewMaterialHolder holder = root.GetComponent<PreviewMaterialHolder>();
        if (holder == null) return;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            if (rs[i] == null) continue;
            Material[] mats = rs[i].sharedMaterials;
            for (int j = 0; j < mats.Length; j++)
                if (mats[j] != null && !before.Contains(mats[j])) holder.Add(mats[j]);
        }
    }

    /// <summary>
    /// Tolerance test for reusing the session: moving from by 0.2 and changing hang by 0.1 still
    /// matches, while a hang change of 0.2 does not.
    /// </summary>
    internal bool Matches(Vector3 from, Vector3 to, float hang) =>
        Vector3.Distance(from, From) < 0.3f && Vector3.Distance(to, To) < 0.3f && Mathf.Abs(hang - Hang) < 0.15f;

    /// <summary>
    /// Materials on the root's holder are freed by its OnDestroy; PreviewRegistry.Purge later drops
    /// the dead root.
    /// </summary>
    internal void Destroy()
    {
        if (Root != null)
        {
            Object.Destroy(Root);
            Root = null;
        }

        Vine = null;
    }
}
