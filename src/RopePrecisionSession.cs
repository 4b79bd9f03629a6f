/*
 * Builds and drives a local preview of a fired rope. An anchor clone flies from the shooter's
 * spawn point to the hit point, then a rope clone is spawned at the anchor and its segment count
 * spools up over the rig's spool-out time. Create clones and strips the anchor, sets its layer and
 * transparency, and returns null on any failure. Tick advances the flight and the spooling each
 * frame, and LateTick reapplies segment collision filtering. Both roots are registered with
 * PreviewRegistry when created, and Destroy unregisters them and resets the session's state.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace UltimatePrediction
{
    internal sealed class RopePrecisionSession
    {
        internal GameObject AnchorRoot;
        internal GameObject RopeRoot;
        internal RopeAnchor Anchor;
        internal Rope Rope;
        internal Vector3 AnchorPoint;
        internal Vector3 AnchorNormal = Vector3.up;
        internal float SegmentLength;
        internal bool RopeSpawned;
        /// <summary>
        /// Seconds the anchor takes to fly, set from distance in Create.
        /// </summary>
        internal float TravelDuration;

        private GameObject _ropePrefab;
        private Vector3 _fromPos, _toPos;
        private Quaternion _finalRotation, _flightRotation;
        private float _elapsed;
        private float _spoolElapsed;
        /// <summary>
        /// Default only; Create replaces it with the rig's value, clamped to at least 0.05.
        /// </summary>
        private float _spoolOutTime = 5f;

        private int _worldMask;
        private int _segmentLayer;

        /// <summary>
        /// Segments whose colliders were already paired against dynamic colliders; Destroy clears
        /// it.
        /// </summary>
        private readonly HashSet<Transform> _ignoredSegments = new HashSet<Transform>();
        private static readonly string[] ExtraWorldLayers = { "InvisWall", "Vines", "SDF", "Post" };
        private Collider[] _othersCache;
        private float _othersNextRefresh;

        /// <summary>
        /// Component names handed to PreviewClone.Strip for the anchor and rope clones.
        /// </summary>
        private static readonly string[] AnchorKeep = { "PhotonView", "RopeAnchor" };
        private static readonly string[] RopeKeep = { "PhotonView", "Rope", "RopeSegment", "RopeBoneVisualizer", "RopeClimbingAPI" };

        internal static RopePrecisionSession Create(RopeShooter shooter, Vector3 hitPoint, Vector3 hitNormal)
        {
            if (shooter == null || shooter.ropeAnchorWithRopePref == null) return null;
            var s = new RopePrecisionSession();
            try
            {
                Quaternion anchorRot = ComputeAnchorRotation(shooter, hitNormal);
                Transform spawn = shooter.spawnPoint != null ? shooter.spawnPoint : shooter.transform;
                s._fromPos = spawn.position;
                s._toPos = hitPoint;
                s._finalRotation = anchorRot;
                s.AnchorPoint = hitPoint;
                // A near-zero normal falls back to world up instead of normalizing a degenerate
                // vector.
                s.AnchorNormal = hitNormal.sqrMagnitude > 1e-6f ? hitNormal.normalized : Vector3.up;
                s.SegmentLength = shooter.length;

                // Uses the reverse of the main camera's forward, or -Z when there is no main
                // camera.
                Vector3 away = Camera.main != null ? -Camera.main.transform.forward : -Vector3.forward;
                s._flightRotation = GameUtil.FromUpAndRightPrioUp(Vector3.down, away);

                // Flight takes 0.01 s per unit, so a 30-unit shot lasts 0.3 s.
                s.TravelDuration = Vector3.Distance(s._fromPos, s._toPos) * 0.01f;
                s.AnchorRoot = Object.Instantiate(shooter.ropeAnchorWithRopePref, s._fromPos, anchorRot, PreviewAssets.Root);
                s.AnchorRoot.name = "UP_RopeAnchor";
                var rig = s.AnchorRoot.GetComponent<RopeAnchorWithRope>();
                s.Anchor = s.AnchorRoot.GetComponent<RopeAnchor>();
                // A prefab without the rig, the anchor or a rope prefab is destroyed and yields
                // null.
                if (rig == null || s.Anchor == null || rig.ropePrefab == null)
                {
                    s.Destroy();
                    return null;
                }
                s._ropePrefab = rig.ropePrefab;
                // The minimum keeps Tick's spool ratio from dividing by zero.
                s._spoolOutTime = Mathf.Max(0.05f, rig.spoolOutTime);

                PreviewClone.Strip(s.AnchorRoot, AnchorKeep);
                PreviewRegistry.RegisterRoot(s.AnchorRoot);

                s._segmentLayer = PreviewAssets.IsolatedLayer;
                s._worldMask = StaticWorldMask(s._segmentLayer);
                GameUtil.SetLayerRecursively(s.AnchorRoot, s._segmentLayer);
                // Opacity is clamped to 0.2–1, so a setting of 0.1 renders at 0.2.
                float alpha = Mathf.Clamp(Cfg.RopePreviewOpacity.Value, 0.2f, 1f);
                PreviewAssets.ApplyTransparency(s.AnchorRoot, alpha, null, false);
                return s;
            }
            catch (System.Exception ex)
            {
                UltimatePredictionPlugin.Log?.LogWarning("[UP] 绳索精确预览创建异常：" + ex.Message);
                // Destroy removes whatever was already instantiated before the exception.
                s.Destroy();
                return null;
            }
        }

        // 该层的静态世界碰撞掩码，再补上与该层未被忽略碰撞的额外层。
        private static int StaticWorldMask(int layer)
        {
            int mask = GameUtil.WorldMaskForLayer(layer);
            for (int i = 0; i < ExtraWorldLayers.Length; i++)
            {
                int l = LayerMask.NameToLayer(ExtraWorldLayers[i]);
                // NameToLayer returns -1 for a missing layer, so only existing layers that still
                // collide with the given layer add a bit.
                if (l >= 0 && !Physics.GetIgnoreLayerCollision(layer, l)) mask |= 1 << l;
            }
            return mask;
        }

        internal static Quaternion ComputeAnchorRotation(RopeShooter shooter, Vector3 normal)
        {
            Quaternion rot = GameUtil.FromUpAndRightPrioUp(shooter.transform.forward, normal);
            // When the normal's upward part is below 0.5 (surface tilted more than 60° from flat),
            // the anchor is turned 180° about its local Y.
            if (Vector3.Dot(normal, Vector3.up) < 0.5f) rot *= Quaternion.Euler(0f, 180f, 0f);
            return rot;
        }

        internal void Tick()
        {
            if (AnchorRoot == null) return;
            _elapsed += Time.deltaTime;
            if (!RopeSpawned)
            {
                // With a 0.3 s flight, 0.15 s elapsed gives t = 0.5, halfway; a near-zero duration
                // jumps straight to arrival.
                float t = TravelDuration > 1e-4f ? Mathf.Clamp01(_elapsed / TravelDuration) : 1f;
                AnchorRoot.transform.rotation = _flightRotation;
                AnchorRoot.transform.position = Vector3.Lerp(_fromPos, _toPos, t);
                // On arrival the anchor snaps to the exact hit pose, and the rope is spawned once
                // because SpawnRope sets RopeSpawned.
                if (t >= 1f)
                {
                    AnchorRoot.transform.position = _toPos;
                    AnchorRoot.transform.rotation = _finalRotation;
                    SpawnRope();
                }
                return;
            }
            // A failed rope spawn leaves Rope null, so the session just keeps the anchor.
            if (Rope == null) return;
            if (_spoolElapsed < _spoolOutTime)
            {
                _spoolElapsed += Time.deltaTime;
                // Segments grow linearly; with length 20 and a 5 s spool, 2.5 s in gives 10.
                Rope.Segments = Mathf.Lerp(0f, SegmentLength, Mathf.Clamp01(_spoolElapsed / _spoolOutTime));
            }
            FilterSegments();
        }

        private void FilterSegments()
        {
            if (Rope == null) return;
            var segs = Rope.GetRopeSegments();
            for (int i = 0; i < segs.Count; i++)
            {
                Transform b = segs[i];
                if (b == null) continue;

                Rigidbody rb = b.GetComponent<Rigidbody>();
                // The rigidbody ignores every layer except the world mask and the segment layer
                // itself.
                if (rb != null) { rb.excludeLayers = ~(_worldMask | (1 << _segmentLayer)); rb.includeLayers = 0; }
                if (b.gameObject.layer != _segmentLayer) GameUtil.SetLayerRecursively(b.gameObject, _segmentLayer);

                Collider c = b.GetComponent<Collider>();
                // HashSet.Add returns false for a segment already handled, so each segment's
                // colliders are paired only once.
                if (c != null && c.enabled && _ignoredSegments.Add(b))
                {
                    // 缓存动态碰撞体，每 0.5 秒刷新一次。
                    if (_othersCache == null || Time.unscaledTime >= _othersNextRefresh)
                    {
                        _othersNextRefresh = Time.unscaledTime + 0.5f;
                        // The dynamic collider list is rebuilt at most every 0.5 s of unscaled
                        // time and reused for segments appearing in between.
                        _othersCache = PrecisionProbe.CollectDynamicColliders(null, RopeRoot != null ? RopeRoot.transform : null);
                    }
                    PrecisionProbe.IgnoreAgainst(b.GetComponentsInChildren<Collider>(true), _othersCache);
                }
            }
        }

        /// <summary>
        /// Repeating the filter late in the frame catches segments the rope created after Tick ran.
        /// </summary>
        internal void LateTick() { FilterSegments(); }

        private void SpawnRope()
        {
            // Set before anything can throw, so a failing spawn is not retried on every Tick.
            RopeSpawned = true;
            try
            {
                RopeRoot = Object.Instantiate(_ropePrefab, Anchor.anchorPoint.position, Anchor.anchorPoint.rotation, PreviewAssets.Root);
                RopeRoot.name = "UP_Rope";
                PreviewClone.Strip(RopeRoot, RopeKeep);
                Rope = RopeRoot.GetComponent<Rope>();
                if (Rope == null)
                {
                    UltimatePredictionPlugin.Log?.LogWarning("[UP] 绳索精确预览：预制体上没有 Rope 组件");
                    return;
                }
                PreviewRegistry.RegisterRoot(RopeRoot);
                GameUtil.SetLayerRecursively(RopeRoot, _segmentLayer);

                // Any exception from removing the callback target is swallowed so setup continues.
                try { PhotonNetwork.RemoveCallbackTarget(Rope); } catch (System.Exception) { }

                Rope.Segments = SegmentLength;
                // Resetting the spool means the next Tick overrides the full length with a
                // near-zero value and grows it from there.
                _spoolElapsed = 0f;
                if (Anchor.photonView != null)
                    Rope.AttachToAnchor_Rpc(Anchor.photonView, SegmentLength);
                Rope.attachmenState = Rope.ATTACHMENT.None;

                float alpha = Mathf.Clamp(Cfg.RopePreviewOpacity.Value, 0.2f, 1f);
                var viz = RopeRoot.GetComponentInChildren<RopeBoneVisualizer>(true);
                if (viz != null)
                {
                    // The visualizer's own rope and ghost materials get the alpha; without a
                    // visualizer, the whole rope hierarchy is made transparent instead.
                    PreviewAssets.MakeTransparent(viz.ropeMaterial);
                    PreviewAssets.SetAlpha(viz.ropeMaterial, alpha);
                    PreviewAssets.MakeTransparent(viz.ghostMaterial);
                    PreviewAssets.SetAlpha(viz.ghostMaterial, alpha);
                }
                else
                {
                    PreviewAssets.ApplyTransparency(RopeRoot, alpha, null, false);
                }
            }
            catch (System.Exception ex)
            {
                UltimatePredictionPlugin.Log?.LogWarning("[UP] 绳索精确预览生成绳索异常：" + ex.Message);
            }
        }

        internal void Destroy()
        {
            // The null checks let Destroy run repeatedly, and clearing AnchorRoot makes Tick
            // return early afterwards.
            if (AnchorRoot != null) { PreviewRegistry.UnregisterRoot(AnchorRoot); Object.Destroy(AnchorRoot); AnchorRoot = null; }
            if (RopeRoot != null) { PreviewRegistry.UnregisterRoot(RopeRoot); Object.Destroy(RopeRoot); RopeRoot = null; }
            Anchor = null; Rope = null; RopeSpawned = false; _elapsed = 0f; _spoolElapsed = 0f; _ignoredSegments.Clear();
        }
    }
}
