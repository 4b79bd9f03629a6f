/*
 * Drives a thrown-item and launcher prediction overlay from Unity's frame callbacks. Each Update
 * reads the local character's held item and classifies it again when the item or the config
 * revision changes. It then routes by ItemKind to one of four branches: a throwable simulation
 * (instant or live precision probe), a rope cannon session, a chain launcher preview or a
 * straight-line launcher preview. Throwable results all end up in _sim and are turned by a
 * per-kind Show*Analytic method into a marker, radius ring, ghost, collider box, vine or screen
 * tint. ShowMarker records the landing point that UpdateObserver and OnGUI read later in the same
 * frame. FixedUpdate caches the spawn raycast used by the launcher branch, and LateUpdate advances
 * the rope session.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Text; using BepInEx.Logging; using Peak; using UnityEngine;
namespace UltimatePrediction
{
    /// <summary>
    /// All view objects are created in Awake, and the rest of the class calls them without null
    /// checks. Rope and chain sessions exist only while their preview is on screen.
    /// </summary>
    internal sealed class PredictionManager : MonoBehaviour
    {
        /// <summary>
        /// _rope and _chain are null whenever no such preview exists. _ropeNextUpdate and
        /// _chainNextUpdate are unscaled-time stamps that limit session rebuilds to one every 0.1
        /// s.
        /// </summary>
        private TrajectoryView _trajectory; private MarkerView _marker; private RadiusView _radius; private ColliderBoxView _box; private GhostView _ghostView; private VinePreviewSession _vine; private RopePrecisionSession _rope; private ChainPreviewSession _chain; private float _chainNextUpdate; private float _ropeNextUpdate;
        /// <summary>
        /// _sim is the single source for display code. It holds either its own Simulate result or
        /// data copied from _precision by FeedSimFromProbe.
        /// </summary>
        private readonly LandingObserver _observer = new LandingObserver();
        private readonly InstantPredictor _sim = new InstantPredictor();
        private readonly PrecisionProbe _precision = new PrecisionProbe();
        /// <summary>
        /// A two-point list reused by HandleLauncher for its straight line, so no list is allocated
        /// per frame.
        /// </summary>
        private readonly List<Vector3> _lineBuffer = new List<Vector3>(2);
        /// <summary>
        /// _info is cached per item and per Cfg.Revision; the starting value of -1 in _infoRevision
        /// forces classification on the first frame. ShowMarker sets _landingValid, _landingPoint
        /// and _landingNormal, HideMarker clears the flag, and UpdateObserver reads them.
        /// </summary>
        private ItemInfo _info; private int _infoRevision = -1; private GameObject _hiddenItem; private Bounds _itemBounds; private bool _hasItemBounds; private Vector3 _itemScale = Vector3.one; private bool _landingValid; private Vector3 _landingPoint; private Vector3 _landingNormal = Vector3.up;
        /// <summary>
        /// SetOverlay writes these fields during Update and DrawRangeOverlay reads them in OnGUI.
        /// _overlayTex is static and built lazily by OverlayTex.
        /// </summary>
        private bool _overlayActive; private Vector3 _overlayCenter; private float _overlayRadius; private Color _overlayColor; private static Texture2D _overlayTex;
        /// <summary>
        /// A value of -1 in _secondaryYieldSince means no yield timer is running. _lastErrorHash
        /// and _errorLogged let HandleUpdateException skip repeats of the most recent error.
        /// </summary>
        private float _secondaryYieldSince = -1f; private float _diagNextTime; private int _lastErrorHash; private bool _errorLogged;
        /// <summary>
        /// Seconds that secondary use must stay available, while the precision probe is active,
        /// before precision mode gives the key back to the game.
        /// </summary>
        private const float SecondaryYieldDelay = 0.15f;
        /// <summary>
        /// Written in FixedUpdate and read in HandleLauncher. _spawnRayReady stays false until a
        /// physics step has cast with the current _spawnRayAction.
        /// </summary>
        private Action_RaycastSpawnSomething _spawnRayAction; private bool _spawnRayReady; private bool _spawnRayHit; private Vector3 _spawnRayOrigin; private Vector3 _spawnRayDirection = Vector3.forward; private Vector3 _spawnRayPoint; private Vector3 _spawnRayNormal = Vector3.up;
        /// <summary>
        /// Hysteresis for the bean vine colour. A landing becomes walkable at a slope of 40° or
        /// less and only stops being walkable above 44°. For example, a 42° slope keeps whatever
        /// state the previous frame had.
        /// </summary>
        private const float WalkableEnterAngle = 40f; private const float WalkableExitAngle = 44f; private bool _beanWalkable;
        /// <summary>
        /// Shared static buffers for the non-allocating physics queries. Each size caps how many
        /// hits its query can report.
        /// </summary>
        private static readonly RaycastHit[] VineHitBuffer = new RaycastHit[128];
        private static readonly RaycastHit[] DartHitBuffer = new RaycastHit[16];
        private static readonly RaycastHit[] _friendHitBuffer = new RaycastHit[100];
        private static readonly RaycastHit[] _friendBlockBuffer = new RaycastHit[64];
        /// <summary>
        /// Used only by the dart sphere cast, so that cast can find characters only.
        /// </summary>
        private static readonly int CharacterMask = LayerMask.GetMask("Character");
        private static readonly Color WalkableColor = new Color(0.4f, 1f, 0.45f); private static readonly Color NonWalkableColor = new Color(1f, 0.35f, 0.35f);
        private readonly StringBuilder _diagSb = new StringBuilder(512);
        /// <summary>
        /// Instance IDs of prefabs already warned about by RadiusFallback, so each prefab is
        /// reported once per process.
        /// </summary>
        private static readonly HashSet<int> _radiusFallbackReported = new HashSet<int>();
        /// <summary>
        /// Static because LogDiagThrottled is static. Its one-second clock is separate from
        /// _diagNextTime.
        /// </summary>
        private static float _diagThrottleNext;

        /// <summary>
        /// The simulator, probe and observer come from field initializers. The rope and chain
        /// sessions are created on demand.
        /// </summary>
        private void Awake() { _trajectory = new TrajectoryView(); _marker = new MarkerView(); _radius = new RadiusView(); _box = new ColliderBoxView(); _ghostView = new GhostView(); _vine = new VinePreviewSession(); }

        private void Update()
        {
            // The order matters. TickPrediction sets the landing data that UpdateObserver then
            // reads in the same frame.
            try { _observer.UpdateEditing(); TickPrediction(); UpdateObserver(); }
            catch (Exception e) { HandleUpdateException(e); }
        }

        private void FixedUpdate() { UpdateSpawnRaycast(); }

        private void HandleUpdateException(Exception e)
        {
            // The key combines the exception type name and its message. Only the last key is
            // stored, so an alternating sequence A, B, A logs three times, while A, A, A logs
            // once.
            int hash = (e.GetType().Name + e.Message).GetHashCode();
            if (!_errorLogged || hash != _lastErrorHash) { _errorLogged = true; _lastErrorHash = hash; UltimatePredictionPlugin.Log?.LogWarning("[UP] 预测更新异常（同类只报一次）：" + e); }
            // Clearing is wrapped in its own try so that a failure while tearing down previews
            // cannot escape Update.
            try { ClearEverything(); } catch (Exception) { }
        }

        /// <summary>
        /// Runs at physics rate. When the held item's spawn action changes, this step only records
        /// the new action, and the first cast happens on the next step. HandleLauncher uses the
        /// cached hit only when _spawnRayAction still matches the current action.
        /// </summary>
        private void UpdateSpawnRaycast()
        {
            Action_RaycastSpawnSomething ray = _info != null ? _info.RaycastSpawn : null;
            if (ray == null) { _spawnRayAction = null; _spawnRayReady = false; return; }
            if (ray != _spawnRayAction) { _spawnRayAction = ray; _spawnRayReady = false; return; }
            Transform aim = GetCameraTransform();
            if (aim == null) { _spawnRayReady = false; return; }
            _spawnRayDirection = aim.forward;
            // The direction is always the camera's forward. The origin is the action's own
            // rayOrigin when it is set, otherwise the camera position.
            _spawnRayOrigin = ray.rayOrigin != null ? ray.rayOrigin.position : aim.position;
            _spawnRayHit = Physics.Raycast(_spawnRayOrigin, _spawnRayDirection, out RaycastHit hit, ray.maxDistance, ray.hitLayerMask, ray.queryTriggerInteraction);
            if (_spawnRayHit) { _spawnRayPoint = hit.point; _spawnRayNormal = hit.normal; }
            _spawnRayReady = true;
        }

        /// <summary>
        /// Lets the rope session adjust after all Update work for the frame has run.
        /// </summary>
        private void LateUpdate() { if (_rope != null) _rope.LateTick(); }

        /// <summary>
        /// The marker and radius views advance their animation every frame, even when hidden. Every
        /// early exit calls ClearEverything, which also drops _info, so the next valid frame
        /// classifies the item again.
        /// </summary>
        private void TickPrediction()
        {
            float dt = Time.deltaTime;
            _marker.Tick(dt); _radius.Tick(dt); PreviewRegistry.Purge();
            if (!Cfg.Enabled.Value) { ClearEverything(); return; }
            Character ch = Character.localCharacter;
            if (ch == null || ch.data == null || ch.input == null) { ClearEverything(); return; }
            Item item = ch.data.currentItem;
            if (item == null) { ClearEverything(); return; }
            // ResetSessions runs before classifying, so no preview from the previous item survives
            // the switch. Item bounds are captured once per classification, but the scale is read
            // again every frame.
            if (_info == null || _info.Item != item || _infoRevision != Cfg.Revision)
            {
                ResetSessions();
                _info = ItemClassifier.Classify(item);
                _infoRevision = Cfg.Revision;
                _hasItemBounds = PreviewClone.TryGetLocalBounds(item.gameObject, out _itemBounds);
                if (Cfg.DebugLog.Value) UltimatePredictionPlugin.Log?.LogInfo("[UP] 手持道具 " + GameUtil.PrefabNameOf(item) + " -> " + _info.Kind);
            }
            _itemScale = item.transform.lossyScale;
            bool usePressed = ch.input.usePrimaryIsPressed;
            CharacterItems items = ch.refs != null ? ch.refs.items : null;
            // Charging needs the drop key held, a charge level above 0.01 and, for a sticky item,
            // enough charge to meet its requirement.
            bool charging = items != null && ch.input.dropIsPressed && items.throwChargeLevel > 0.01f && CanThrowSticky(ch, items);
            // ItemKind.None tears everything down. Every other kind not listed falls into the
            // throwable path.
            switch (_info.Kind)
            {
                case ItemKind.RopeCannon: HandleRopeCannon(ch, PrecisionKeyHeld()); break;
                case ItemKind.ChainLauncher: HandleChainLauncher(ch, usePressed); break;
                case ItemKind.Launcher: HandleLauncher(ch, usePressed); break;
                case ItemKind.None: ClearAnalytic(); StopRope(); StopChain(); _precision.Stop(); break;
                default: HandleThrowable(ch, item, items, charging); break;
            }
            // The held model is hidden while the precision key is down for the rope cannon, or
            // while primary use is held for the chain launcher and launcher. Throwables never hide
            // it.
            bool hideHeld = _info.Kind == ItemKind.RopeCannon ? PrecisionKeyHeld() : ((_info.Kind == ItemKind.ChainLauncher || _info.Kind == ItemKind.Launcher) && usePressed);
            UpdateHeldItemHiding(item, hideHeld);
        }

        /// <summary>
        /// The overlay texture is static, so it is destroyed here and set to null, and OverlayTex
        /// rebuilds it if another instance needs one. Restore puts back any model still hidden.
        /// </summary>
        private void OnDestroy()
        {
            ClearEverything();
            _trajectory?.Dispose(); _marker?.Dispose(); _radius?.Dispose(); _box?.Dispose(); _ghostView?.Dispose(); _vine?.Dispose();
            _observer.Release();
            if (_overlayTex != null) { UnityEngine.Object.Destroy(_overlayTex); _overlayTex = null; }
            HeldItemHider.Restore();
        }

        /// <summary>
        /// Precision mode takes priority and runs even without the drop key, using force 0 when
        /// there is no charge. Otherwise a preview appears only while charging. Force is
        /// interpolated linearly: charge 0.5 with minimum 10 and maximum 30 gives 20.
        /// </summary>
        private void HandleThrowable(Character ch, Item item, CharacterItems items, bool charging)
        {
            StopRope(); StopChain();
            if (!CanThrowSticky(ch, items)) { _precision.Stop(); ClearAnalytic(); return; }
            if (PrecisionHeld())
            {
                float level = items != null ? items.throwChargeLevel : 0f, minF = items != null ? items.minThrowForce : 0f, maxF = items != null ? items.maxThrowForce : 0f;
                float force = level > 0f ? minF + (maxF - minF) * level : 0f;
                RunPrecision(ch, item, GameUtil.LookDirection(ch.data.lookValues), force);
                return;
            }
            _precision.Stop();
            if (!charging) { ClearAnalytic(); return; }
            float charge = items != null ? items.throwChargeLevel : 0f, min = items != null ? items.minThrowForce : 0f, max = items != null ? items.maxThrowForce : 0f;
            float chargeForce = charge > 0f ? min + (max - min) * charge : 0f;
            Vector3 look = GameUtil.LookDirection(ch.data.lookValues);
            Vector3 velocity = GameUtil.ComputeThrowVelocity(item, look, chargeForce);
            Vector3 angular = GameUtil.ComputeThrowAngularVelocity(item, look, chargeForce);
            RunAnalytic(ch, item, item.transform.rotation, velocity, angular);
        }

        /// <summary>
        /// Returns true when character data or items are missing, so throwables are not blocked.
        /// With a sticky item it needs a charge at least equal to the item's
        /// throwChargeRequirement.
        /// </summary>
        private static bool CanThrowSticky(Character ch, CharacterItems items)
        {
            if (ch == null || ch.data == null || items == null) return true;
            StickyItemComponent sticky = ch.data.currentStickyItem;
            return sticky == null || items.throwChargeLevel >= sticky.throwChargeRequirement;
        }

        /// <summary>
        /// The probe is started once per activation and only ticked on later frames. A failed Start
        /// clears the visuals and leaves the probe inactive, so the next frame tries again. Fuse
        /// time is passed only for dynamite with the fuse option on, and GetRemainingFuse gives -1
        /// for an unlit stick.
        /// </summary>
        private void RunPrecision(Character ch, Item item, Vector3 look, float force)
        {
            float fuse = 0f;
            if (_info.Kind == ItemKind.Dynamite && Cfg.DynamiteUseFuseTime != null && Cfg.DynamiteUseFuseTime.Value) fuse = GetRemainingFuse(item);
            if (!_precision.IsActive)
            {
                if (!_precision.Start(item, ch, look, force, PickStopRule(true), fuse)) { ClearAnalytic(); return; }
            }
            _precision.Tick();
            FeedSimFromProbe();
            DisplayPrediction();
        }

        /// <summary>
        /// Chooses when the simulation may stop early. Breakable kinds stop at the first impact
        /// reaching their break speed, and only when they break on collision. Bouncing items stop
        /// at the first impact only in the instant path (precise false), so precision mode follows
        /// every bounce. Cloud and warp rules copy their thresholds from the item's component.
        /// </summary>
        private StopRule PickStopRule(bool precise)
        {
            switch (_info.Kind)
            {
                case ItemKind.MagicBean: return new StopRule { Mode = SimMode.FirstTerrainImpact };
                case ItemKind.BounceFungus: case ItemKind.ShelfFungus: case ItemKind.RemedyFungus:
                    return _info.ShelfShroom != null && _info.ShelfShroom.breakOnCollision ? new StopRule { Mode = SimMode.FirstAnyImpact, MinSpeed = _info.ShelfShroom.minBreakVelocity } : default(StopRule);
                case ItemKind.GenericBreakable:
                    return _info.Breakable != null && _info.Breakable.breakOnCollision ? new StopRule { Mode = SimMode.FirstAnyImpact, MinSpeed = _info.Breakable.minBreakVelocity } : default(StopRule);
                case ItemKind.GenericImpact: return new StopRule { Mode = SimMode.FirstAnyImpact };
                case ItemKind.NoImpactEffect: return default(StopRule);
                case ItemKind.Bouncing: return precise ? default(StopRule) : new StopRule { Mode = SimMode.FirstAnyImpact };
                case ItemKind.CloudFungus: return _info.CloudFungus != null ? new StopRule { Mode = SimMode.FirstVelocityBreak, MinTime = _info.CloudFungus.timeAliveNeeded, BreakVy = _info.CloudFungus.yVelocityNeeded, HasBreakVy = true } : default(StopRule);
                case ItemKind.WarpFungus: return _info.Warp != null ? new StopRule { Mode = SimMode.FirstWarpImpact, MinSpeed = _info.Warp.minVelocity, MinTime = _info.Warp.minTime, MaxTime = _info.Warp.maxTime } : default(StopRule);
                default: return default(StopRule);
            }
        }

        /// <summary>
        /// Simulates from GameUtil.ThrowOrigin. Finished is forced true afterwards, which makes the
        /// first branch of ShowBouncingAnalytic reachable. The stopwatch exists only when debug
        /// logging is on.
        /// </summary>
        private void RunAnalytic(Character ch, Item item, Quaternion rotation, Vector3 velocity, Vector3 angular)
        {
            StopRule stopRule = PickStopRule(false);
            Stopwatch sw = Cfg.DebugLog != null && Cfg.DebugLog.Value ? Stopwatch.StartNew() : null;
            _sim.Simulate(item, ch, GameUtil.ThrowOrigin(item), rotation, velocity, angular, stopRule);
            _sim.Finished = true;
            if (sw != null) { sw.Stop(); _sim.LastCostMs = (float)sw.Elapsed.TotalMilliseconds; }
            DisplayPrediction();
            if (LogDiagReady())
            {
                // Finds the largest gap between consecutive path points and the index of the later
                // point, for the diagnostic line.
                float maxSeg = 0f; int maxAt = -1;
                for (int i = 1; i < _sim.Path.Count; i++) { float d = Vector3.Distance(_sim.Path[i - 1], _sim.Path[i]); if (d > maxSeg) { maxSeg = d; maxAt = i; } }
                _diagSb.Clear();
                _diagSb.Append("即时预测 ").Append(_info.Kind).Append(" 轨迹点=").Append(_sim.Path.Count).Append(" 命中=").Append(_sim.Impacts.Count)
                    .Append(" 投射=").Append(_sim.CastCount).Append(" 嵌入=").Append(_sim.EmbedCount)
                    .Append(" 推Y=").Append(_sim.PushSumY.ToString("F3")).Append(" 推次=").Append(_sim.PushCount).Append(" 推大=").Append(_sim.PushMax.ToString("F2"))
                    .Append(" 静止=").Append(_sim.Rested).Append(" 超时=").Append(_sim.TimedOut).Append(" 停止=").Append(_sim.StopReason).Append(" 终点=").Append(_sim.RestPoint.ToString("F2"))
                    .Append(" 最大间距=").Append(maxSeg.ToString("F2")).Append("@").Append(maxAt)
                    .Append(" 规则=").Append((int)stopRule.Mode).Append("/").Append(stopRule.MinSpeed.ToString("F1"))
                    .Append(" 箱=").Append(_box.LastSize.ToString("F2")).Append(" 半径=").Append(_radius.LastRadius.ToString("F2"))
                    .Append(" 用时=").Append(_sim.LastCostMs.ToString("F2")).Append("ms");
                if (velocity.magnitude > 0.01f) _diagSb.Append(" 初速=").Append(velocity.magnitude.ToString("F2"));
                for (int i = 0; i < _sim.Impacts.Count; i++)
                {
                    SimImpact im = _sim.Impacts[i];
                    _diagSb.Append(" #").Append(i).Append("(").Append(im.Point.ToString("F1")).Append("|")
                        .Append(LayerMask.LayerToName(im.Layer)).Append("|").Append(im.Speed.ToString("F1")).Append("|").Append(im.Time.ToString("F2")).Append(")");
                }
                // LogDiag restarts the one-second diagnostic clock, so this summary is written at
                // most once per second.
                LogDiag(_diagSb.ToString());
            }
        }

        /// <summary>
        /// Hides every result visual but leaves the trajectory line alone.
        /// </summary>
        private void HideResult() { HideMarker(); _radius.Hide(); _box.Hide(); _ghostView.Hide(); _vine.Hide(); SetOverlay(false, Vector3.zero, 0f, Color.white); }

        private void DisplayPrediction()
        {
            // A destroyed projectile shows only its path. That colour keeps the boosted alpha and
            // does not take the PreviewOpacity clamp used below.
            if (_sim.Destroyed) { HideResult(); ShowTrajectory(_sim.Path, Boost(AccentColor(_info.Kind))); return; }
            Color accent = Boost(AccentColor(_info.Kind)); accent.a = Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.1f, 1f);
            _vine.Hide(); ShowTrajectory(_sim.Path, accent);
            switch (_info.Kind)
            {
                case ItemKind.MagicBean: ShowMagicBeanAnalytic(accent); break;
                case ItemKind.CloudFungus: ShowCloudAnalytic(accent); break;
                case ItemKind.BounceFungus: case ItemKind.ShelfFungus: case ItemKind.RemedyFungus: ShowShelfAnalytic(accent); break;
                case ItemKind.WarpFungus: ShowWarpAnalytic(accent); break;
                case ItemKind.Dynamite: ShowDynamiteAnalytic(_info.Item, accent); break;
                case ItemKind.Bouncing: case ItemKind.NoImpactEffect: ShowBouncingAnalytic(accent); break;
                case ItemKind.GenericBreakable: case ItemKind.GenericImpact: ShowGenericAnalytic(accent); break;
                case ItemKind.RopeCannon: case ItemKind.ChainLauncher: case ItemKind.Launcher: break;
            }
        }

        /// <summary>
        /// Copies at most 1500 path points. Velocities and times are cut to the same count and to
        /// their own lengths, while impacts are copied in full.
        /// </summary>
        private void FeedSimFromProbe()
        {
            int n = Mathf.Min(_precision.Path.Count, 1500);
            _sim.Path.Clear(); _sim.Path.AddRange(_precision.Path.GetRange(0, n));
            _sim.Velocities.Clear(); _sim.Velocities.AddRange(_precision.Velocities.GetRange(0, Mathf.Min(n, _precision.Velocities.Count)));
            _sim.Times.Clear(); _sim.Times.AddRange(_precision.Times.GetRange(0, Mathf.Min(n, _precision.Times.Count)));
            _sim.Impacts.Clear(); _sim.Impacts.AddRange(_precision.Impacts);
            _sim.RestPoint = _precision.RestPoint; _sim.Rested = _precision.Rested; _sim.TimedOut = _precision.TimedOut; _sim.Destroyed = _precision.Destroyed; _sim.Finished = _precision.Finished; _sim.TotalTime = _precision.FlightTime;
        }

        /// <summary>
        /// Needs a terrain impact, otherwise everything is hidden. The vine starts one item radius
        /// off the surface along the impact normal and grows along the averaged normal until it
        /// reaches terrain or maxLength. The snap angle falls back to 15° and the length to 20 when
        /// the bean data is missing.
        /// </summary>
        private void ShowMagicBeanAnalytic(Color accent)
        {
            if (!_sim.TryGetFirstTerrainImpact(out SimImpact im)) { HideResult(); return; }
            MagicBean bean = _info.MagicBean;
            float snap = bean != null ? bean.snapToVerticalAngle : 15f;
            float radius = GameUtil.GetItemRadius(_info.Item);
            Vector3 startPos = im.Point + im.Normal * radius;
            Vector3 avgNormal = ComputeAverageNormal(startPos, im.Normal, snap);
            float maxLength = _info.BeanVinePrefab != null ? _info.BeanVinePrefab.maxLength : 20f;
            float length = ComputeVineDistance(startPos, avgNormal, maxLength);
            // Forward is normal × right. A normal parallel to the world right axis makes this
            // zero, so the rotation falls back to identity.
            Vector3 forward = Vector3.Cross(avgNormal, Vector3.right);
            Quaternion rot = forward.sqrMagnitude < 1e-6f ? Quaternion.identity : Quaternion.LookRotation(forward, avgNormal);
            float slope = Vector3.Angle(avgNormal, Vector3.up);
            // With the thresholds above, a 41° slope stays walkable after a 39° frame, but reads
            // non-walkable after a 50° frame.
            _beanWalkable = slope <= (_beanWalkable ? WalkableExitAngle : WalkableEnterAngle);
            ShowVineLanding(startPos, im.Point, avgNormal, rot, length, _beanWalkable);
        }

        /// <summary>
        /// Tries these in order: the first velocity-based break point, then the ground under a
        /// rested or timed-out object, then the first impact, and otherwise hides everything.
        /// Without cloud data the defaults are 0.5 s and -1 vertical speed.
        /// </summary>
        private void ShowCloudAnalytic(Color accent)
        {
            CloudFungus cloud = _info.CloudFungus;
            float need = cloud != null ? cloud.timeAliveNeeded : 0.5f;
            float breakVy = cloud != null ? cloud.yVelocityNeeded : -1f;
            bool hit = _sim.TryFindBreakByVelocity(need, breakVy, out Vector3 p);
            GameObject breakPrefab = cloud != null ? cloud.instantiateOnBreak : null;
            if (hit) { ShowLanding(p, SampleGroundNormal(p), Quaternion.identity, breakPrefab, accent); return; }
            if (_sim.Rested || _sim.TimedOut) { Vector3 g = SampleGroundPoint(_sim.RestPoint, out Vector3 n); ShowLanding(g, n, Quaternion.identity, null, accent, false, 0f, Color.white, _sim.RestPoint); return; }
            if (_sim.HasImpact) { ShowLanding(_sim.FirstImpact.Point, _sim.FirstImpact.Normal, Quaternion.identity, null, accent); return; }
            HideResult();
        }

        private void ShowShelfAnalytic(Color accent)
        {
            if (!_sim.HasImpact) { HideResult(); return; }
            ShelfShroom shelf = _info.ShelfShroom;
            float need = shelf != null ? shelf.minBreakVelocity : 7.5f;
            // A break impact counts only when the shroom breaks on collision and some impact
            // reaches minBreakVelocity. Otherwise the first impact is used as the fallback.
            SimImpact hit = _sim.FirstImpact; bool found = shelf != null && shelf.breakOnCollision && _sim.TryGetFirstImpactAbove(need, out hit);
            if (!found) hit = _sim.FirstImpact;
            // LookRotation with the hit normal as the up vector stands the ghost upright on the
            // surface.
            Quaternion rotation = found && shelf.stickToNormal ? Quaternion.LookRotation(Vector3.forward, hit.Normal) : Quaternion.identity;
            if (found && shelf != null && shelf.instantiateOnBreak != null)
            {
                // Only the remedy fungus shows a ring. Its radius comes from the spawned prefab,
                // with an 8 m fallback, and it is tinted with the heal or explosion colour.
                bool healFungus = _info.Kind == ItemKind.RemedyFungus;
                float effRadius = 0f; Color effColor = Palette.Of(Cfg.HealColor.Value);
                if (healFungus)
                {
                    effRadius = ItemClassifier.GetEffectRadius(shelf.instantiateOnBreak, out bool heal);
                    if (effRadius < 0.01f) effRadius = RadiusFallback(shelf.instantiateOnBreak, 8f);
                    effColor = heal ? Palette.Of(Cfg.HealColor.Value) : Palette.Of(Cfg.ExplosionColor.Value);
                }
                ShowLanding(hit.Point, hit.Normal, rotation, shelf.instantiateOnBreak, accent, healFungus, effRadius, effColor);
                return;
            }
            // Reached when no break was found, or a break was found but nothing is spawned on
            // break. A rested or timed-out object is marked on the ground below its rest point.
            bool rested = _sim.Rested || _sim.TimedOut;
            Vector3 point; Vector3 normal;
            if (rested) { point = SampleGroundPoint(_sim.RestPoint, out normal); }
            else { point = hit.Point; normal = hit.Normal; }
            ShowLanding(point, normal, rotation, null, accent, false, 0f, Color.white, rested ? (Vector3?)_sim.RestPoint : null);
        }

        /// <summary>
        /// Missing warp data clears the trajectory too, not just the result visuals.
        /// </summary>
        private void ShowWarpAnalytic(Color accent)
        {
            WarpOnThrow warp = _info.Warp;
            if (warp == null) { ClearAnalytic(); return; }
            if (_sim.TryFindImpactInWindow(warp.minTime, warp.maxTime, warp.minVelocity, out SimImpact hit))
            {
                // A warp inside the time and speed window shows only the marker, with a beam as
                // long as moveAwayFromWallDistance and at least 0.05.
                ShowMarker(hit.Point, hit.Normal, Mathf.Max(0.05f, warp.moveAwayFromWallDistance));
                _box.Hide(); _radius.Hide(); SetOverlay(false, Vector3.zero, 0f, Color.white); _ghostView.Hide(); _vine.Hide();
                return;
            }
            if (_sim.Rested || _sim.TimedOut) { Vector3 g = SampleGroundPoint(_sim.RestPoint, out Vector3 n); ShowLanding(g, n, Quaternion.identity, null, accent, false, 0f, Color.white, _sim.RestPoint); return; }
            // When the simulation neither hit in the window nor came to rest, the last path point
            // is projected to the ground.
            if (_sim.Path.Count > 0) { Vector3 end = _sim.Path[_sim.Path.Count - 1]; Vector3 g = SampleGroundPoint(end, out Vector3 n); ShowLanding(g, n, Quaternion.identity, null, accent, false, 0f, Color.white, end); return; }
            HideResult();
        }

        /// <summary>
        /// The base point is the rest point when halted, otherwise the first impact, otherwise the
        /// last path point. With the fuse option on, a fuse shorter than the flight time moves the
        /// point to where the stick is at that moment. For example, a 2 s fuse and 3.5 s of flight
        /// samples the path at t = 2. That point counts as mid-air.
        /// </summary>
        private void ShowDynamiteAnalytic(Item item, Color accent)
        {
            if (_sim.Path.Count == 0 && !_sim.HasImpact && !_sim.Rested && !_sim.TimedOut) { HideResult(); return; }
            bool halted = _sim.Rested || _sim.TimedOut;
            Vector3 point = halted ? _sim.RestPoint : (_sim.HasImpact ? _sim.FirstImpact.Point : _sim.Path[_sim.Path.Count - 1]);
            if (Cfg.DynamiteUseFuseTime != null && Cfg.DynamiteUseFuseTime.Value)
            {
                float fuse = GetRemainingFuse(item);
                if (fuse > 0.01f && _sim.TotalTime > fuse) { point = SampleAnalyticPosition(fuse); halted = false; }
            }
            Vector3 normal;
            Vector3? obj = null;
            // When halted, the ring is centred on the object's rest position and the marker sits
            // on the ground beneath it. A mid-air point keeps its position and only takes a normal
            // from the ground below.
            if (halted) { obj = point; point = SampleGroundPoint(point, out normal); } else normal = SampleGroundNormal(point);
            // The radius comes from the dynamite's explosion prefab, with a 5 m fallback.
            float radius = GetExplosionRadius(_info.Dynamite != null ? _info.Dynamite.explosionPrefab : null);
            ShowLanding(point, normal, Quaternion.identity, null, accent, true, radius, Palette.Of(Cfg.ExplosionColor.Value), obj);
        }

        /// <summary>
        /// A generic breakable is valid only if some impact reaches minBreakVelocity. Its ghost is
        /// the first entry of instantiateOnBreak. A generic impact item is always valid at its
        /// first impact.
        /// </summary>
        private void ShowGenericAnalytic(Color accent)
        {
            if (!_sim.HasImpact) { HideResult(); return; }
            SimImpact hit = _sim.FirstImpact;
            GameObject breakPrefab = null; bool valid = true;
            if (_info.Kind == ItemKind.GenericBreakable && _info.Breakable != null)
            {
                valid = _sim.TryGetFirstImpactAbove(_info.Breakable.minBreakVelocity, out hit);
                if (!valid) hit = _sim.FirstImpact;
                else if (_info.Breakable.instantiateOnBreak != null && _info.Breakable.instantiateOnBreak.Count > 0) breakPrefab = _info.Breakable.instantiateOnBreak[0];
            }
            // With no breaking hit, the object is shown at rest, or at its first impact, with no
            // ghost and no ring.
            if (!valid)
            {
                bool halted = _sim.Rested || _sim.TimedOut;
                Vector3 point; Vector3 normal;
                if (halted) { point = SampleGroundPoint(_sim.RestPoint, out normal); } else { point = hit.Point; normal = hit.Normal; }
                ShowLanding(point, normal, Quaternion.identity, null, accent, false, 0f, Color.white, halted ? (Vector3?)_sim.RestPoint : null);
                return;
            }
            // Unlike the fungus and dynamite paths, there is no fallback radius here. The ring
            // appears only when the prefab reports more than 0.01.
            bool showRadius = false; float radius = 0f; Color radiusColor = Color.white;
            if (breakPrefab != null)
            {
                radius = ItemClassifier.GetEffectRadius(breakPrefab, out bool heal);
                if (radius > 0.01f) { showRadius = true; radiusColor = heal ? Palette.Of(Cfg.HealColor.Value) : Palette.Of(Cfg.ExplosionColor.Value); }
            }
            ShowLanding(hit.Point, hit.Normal, Quaternion.identity, breakPrefab, accent, showRadius, radius, radiusColor);
        }

        /// <summary>
        /// A finished flight that ended on an impact, without resting, marks the impact surface and
        /// puts the object box at the last path point. A rested or timed-out flight projects the
        /// rest point to the ground. An unfinished path projects its last point to the ground.
        /// </summary>
        private void ShowBouncingAnalytic(Color accent)
        {
            Vector3 point, surfaceNormal, objectPoint;
            if (_sim.Finished && !_sim.Rested && !_sim.TimedOut && _sim.HasImpact)
            {
                SimImpact hit = _sim.FirstImpact;
                point = hit.Point; surfaceNormal = hit.Normal;
                objectPoint = _sim.Path.Count > 0 ? _sim.Path[_sim.Path.Count - 1] : hit.Point;
            }
            else if (_sim.Rested || _sim.TimedOut)
            {
                objectPoint = _sim.RestPoint;
                point = SampleGroundPoint(objectPoint, out surfaceNormal);
            }
            else if (_sim.Path.Count > 0)
            {
                objectPoint = _sim.Path[_sim.Path.Count - 1];
                point = SampleGroundPoint(objectPoint, out surfaceNormal);
            }
            else { HideResult(); return; }
            ShowLanding(point, surfaceNormal, Quaternion.identity, null, accent, false, 0f, Color.white, objectPoint);
        }

        /// <summary>
        /// Gives up for any of these reasons: the key is not held, the camera is not the local
        /// player's, the player is not grounded, there is no ammo, or no terrain is hit within
        /// maxLength. The session is rebuilt at most every 0.1 s, and only when the anchor has
        /// moved or turned.
        /// </summary>
        private void HandleRopeCannon(Character ch, bool keyHeld)
        {
            StopChain(); ClearAnalytic();
            if (!keyHeld) { StopRope(); return; }
            if (!CameraAimedByLocalPlayer(ch)) { StopRope(); return; }
            if (!ch.data.isGrounded) { LogDiag("绳索炮：玩家未落地，游戏不会附着，故不显示预览"); StopRope(); return; }
            if (!_info.RopeShooter.HasAmmo) { LogDiag("绳索炮：没有弹药"); StopRope(); return; }
            if (!TryGetAimHit(_info.RopeShooter.maxLength, out RaycastHit hit)) { if (LogDiagReady()) LogDiag("绳索炮：射线未命中地形（maxLength=" + _info.RopeShooter.maxLength + "）"); StopRope(); return; }
            if (Time.unscaledTime >= _ropeNextUpdate)
            {
                _ropeNextUpdate = Time.unscaledTime + 0.1f;
                if (_rope != null && !RopeAnchorMatches(hit.point, hit.normal)) StopRope();
                // A failed creation leaves _rope null, so nothing is shown until the next 0.1 s
                // window tries again.
                if (_rope == null) { _rope = RopePrecisionSession.Create(_info.RopeShooter, hit.point, hit.normal); if (_rope == null) { LogDiag("绳索炮：精确预览创建失败（预制体缺少必要组件？）"); return; } }
            }
            if (_rope == null) return;
            _rope.Tick(); ShowMarker(_rope.AnchorPoint, _rope.AnchorNormal);
        }

        /// <summary>
        /// A match means the anchor is within 0.8 m (0.64 is 0.8²) and the normal has turned less
        /// than 18°.
        /// </summary>
        private bool RopeAnchorMatches(Vector3 point, Vector3 normal) { if (_rope == null) return false; if ((_rope.AnchorPoint - point).sqrMagnitude > 0.64f) return false; return Vector3.Dot(_rope.AnchorNormal, normal) > Mathf.Cos(18f * Mathf.Deg2Rad); }

        /// <summary>
        /// Precision needs both the feature toggle and the key, and the key check may give way to
        /// the game's secondary use.
        /// </summary>
        private bool PrecisionHeld() { return Cfg.EnablePrecision != null && Cfg.EnablePrecision.Value && PrecisionKeyHeld(); }
        private bool PrecisionKeyHeld()
        {
            if (Cfg.PrecisionKey == null) return false; KeyCode key = Cfg.PrecisionKey.Value; if (key == KeyCode.None) return false;
            // Releasing the key resets the yield timer. Any exception from Input.GetKey counts as
            // the key not being held.
            try { if (!Input.GetKey(key)) { _secondaryYieldSince = -1f; return false; } return !GameOwnsSecondaryKey(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The game owns the key when secondary use is pressed and the item can use it, or can feed
        /// a teammate in front. If the probe is not running, this yields at once. An active probe
        /// yields only after SecondaryYieldDelay of continuous use, so a press starting at t =
        /// 10.00 takes over from t = 10.15.
        /// </summary>
        private bool GameOwnsSecondaryKey()
        {
            Character ch = Character.localCharacter;
            if (ch == null || ch.input == null || !ch.input.useSecondaryIsPressed) { _secondaryYieldSince = -1f; return false; }
            Item item = ch.data != null ? ch.data.currentItem : null;
            if (item == null) { _secondaryYieldSince = -1f; return false; }
            bool usable;
            if (item.CanUseSecondary()) { usable = true; LogDiagThrottled("精确预览让位：CanUseSecondary 为真"); }
            else { usable = item.canUseOnFriend && DetectsTeammateInFront(ch); if (usable) LogDiagThrottled("精确预览让位：正前方有可喂食队友"); }
            if (!usable) { _secondaryYieldSince = -1f; return false; }
            if (!_precision.IsActive) { _secondaryYieldSince = -1f; return true; }
            if (_secondaryYieldSince < 0f) _secondaryYieldSince = Time.unscaledTime;
            return Time.unscaledTime - _secondaryYieldSince >= SecondaryYieldDelay;
        }

        /// <summary>
        /// Mirrors the interaction check. Reach and radius come from Interaction.instance, at least
        /// 0.5 and 0.05, and default to 2 and 0.5 when there is no instance. The nearest hit along
        /// the aim line, ignoring the player, the held item and probe colliders, decides first. A
        /// feedable blocker returns true, and any other interactible blocker returns false.
        /// </summary>
        private static bool DetectsTeammateInFront(Character self)
        {
            Transform aim = GetCameraTransform(); if (aim == null) return false;
            Interaction itr = Interaction.instance;
            float dist = itr != null ? Mathf.Max(0.5f, itr.distance) : 2f;
            float area = itr != null ? Mathf.Max(0.05f, itr.area) : 0.5f;
            Vector3 origin = aim.position; Vector3 dir = aim.forward;
            Item heldItem = self != null && self.data != null ? self.data.currentItem : null;
            RaycastHit firstBlock = default(RaycastHit); float firstBlockDist = float.MaxValue;
            int bn = HelperFunctions.LineCheckAll(origin, origin + dir * dist, HelperFunctions.LayerType.AllPhysical, _friendBlockBuffer, 0f, QueryTriggerInteraction.Collide);
            for (int i = 0; i < bn; i++) { RaycastHit h = _friendBlockBuffer[i]; if (h.collider == null || h.distance <= 0f || h.distance >= firstBlockDist) continue; if (IsSelfCollider(h.collider, self, heldItem) || PrecisionProbe.IsProbeCollider(h.collider)) continue; firstBlock = h; firstBlockDist = h.distance; }
            if (firstBlock.collider != null) { if (IsFeedableTarget(firstBlock.collider, self)) return true; IInteractible blockWant = firstBlock.collider.GetComponentInParent<IInteractible>(); if (blockWant != null && blockWant.IsInteractible(self)) return false; }
            // The sphere cast only reaches as far as the first blocker, so targets behind it are
            // not counted.
            float castLen = Mathf.Min(firstBlockDist, dist);
            int n = Physics.SphereCastNonAlloc(origin + dir * (area * 0.5f), area, dir, _friendHitBuffer, castLen, HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical), QueryTriggerInteraction.Collide);
            // A feedable hit counts only if no terrain lies between the camera and the hit point.
            for (int i = 0; i < n; i++) { RaycastHit h = _friendHitBuffer[i]; if (h.collider == null || PrecisionProbe.IsProbeCollider(h.collider) || !IsFeedableTarget(h.collider, self)) continue; if (HelperFunctions.LineCheck(origin, h.point, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Collide).collider != null) continue; return true; }
            return false;
        }

        private static bool IsSelfCollider(Collider col, Character self, Item heldItem)
        {
            if (self != null && col.GetComponentInParent<Character>() == self) return true;
            if (heldItem != null && Item.TryGetItemFromCollider(col, out Item it) && it == heldItem) return true;
            return false;
        }

        /// <summary>
        /// Bots, the player's own character, and characters without refs or a secondary interaction
        /// for this player are not valid targets.
        /// </summary>
        private static bool IsFeedableTarget(Collider col, Character self)
        {
            Character target = col.GetComponentInParent<Character>();
            if (target == null || target == self || target.isBot || target.refs == null) return false;
            CharacterInteractible interactible = target.refs.interactible;
            return interactible != null && interactible.IsSecondaryInteractible(self);
        }

        /// <summary>
        /// Checks in order: key held, camera owned by the local player, vine prefab present, player
        /// grounded, valid target. A rebuild is needed when either end moves more than 0.3 m (0.09
        /// is 0.3²), and it is limited to every 0.1 s.
        /// </summary>
        private void HandleChainLauncher(Character ch, bool keyHeld)
        {
            StopRope(); ClearAnalytic();
            if (!keyHeld) { StopChain(); return; }
            if (!CameraAimedByLocalPlayer(ch)) { StopChain(); return; }
            if (_info.VineShooter == null || _info.VineShooter.vinePrefab == null) { LogDiag("锁链：VineShooter 或 vinePrefab 为空"); StopChain(); return; }
            if (!ch.data.isGrounded) { LogDiag("锁链：玩家未落地，游戏不会附着，故不显示预览"); StopChain(); return; }
            if (!TryGetChainTarget(_info.VineShooter.maxLength, out RaycastHit hit)) { LogDiag("锁链：射线未命中有效目标"); StopChain(); return; }
            Vector3 from = ComputeChainFrom();
            bool needsNew = _chain == null || (hit.point - _chain.To).sqrMagnitude > 0.09f || (from - _chain.From).sqrMagnitude > 0.09f;
            if (Time.unscaledTime >= _chainNextUpdate && needsNew)
            {
                _chainNextUpdate = Time.unscaledTime + 0.1f;
                JungleVine vine = _info.VineShooter.vinePrefab.GetComponentInChildren<JungleVine>(true);
                if (vine == null) { LogDiag("锁链：vinePrefab 上没有 JungleVine 组件"); StopChain(); return; }
                if (!TryPickHang(vine, from, hit.point, out float hang, out Vector3 mid))
                {
                    LogDiag("锁链：路径被地形阻挡，无可放置形态"); StopChain(); return;
                }
                if (_chain == null) { _chain = ChainPreviewSession.Create(_info.VineShooter, from, hit.point, hang, mid); }
                else if (!_chain.Matches(from, hit.point, hang) && !ReshapeChain(_chain, from, hit.point, hang, mid)) { StopChain(); _chain = ChainPreviewSession.Create(_info.VineShooter, from, hit.point, hang, mid); }
                if (_chain == null) { LogDiag("锁链：预览创建失败"); }
            }
            // The marker is shown only while a chain preview exists.
            if (_chain != null) ShowMarker(hit.point, hit.normal);
        }

        /// <summary>
        /// Moves the root to the start point and rebuilds the vine between the two ends. Collider
        /// disabling and the isolated layer are applied again after every rebuild, and the stored
        /// ends are updated only on success.
        /// </summary>
        private static bool ReshapeChain(ChainPreviewSession chain, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            if (chain == null || chain.Root == null || chain.Vine == null) return false;
            try
            {
                chain.Root.transform.SetPositionAndRotation(from, Quaternion.identity);
                chain.Vine.ForceBuildVine(from, to, hang, mid);
            }
            catch (Exception e) { UltimatePredictionPlugin.Log?.LogWarning("[UP] 锁链预览重设形态失败：" + e.Message); return false; }
            PreviewClone.DisableColliders(chain.Root);
            GameUtil.SetLayerRecursively(chain.Root, PreviewAssets.IsolatedLayer);
            chain.From = from; chain.To = to; chain.Hang = hang;
            return true;
        }

        /// <summary>
        /// Accepts a terrain hit whose direction from the camera has an up-component between -0.7
        /// and 0.5. That is at most about 30° above horizontal and about 44° below.
        /// </summary>
        private bool TryGetChainTarget(float maxLength, out RaycastHit hit)
        {
            hit = default(RaycastHit); Transform aim = GetCameraTransform(); if (aim == null) return false;
            if (!Physics.Raycast(aim.position, aim.forward, out hit, maxLength, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.UseGlobal)) return false;
            float dot = Vector3.Dot(Vector3.up, (hit.point - aim.position).normalized);
            if (dot > 0.6f || dot < -0.7f) return false;
            return dot <= 0.5f;
        }

        /// <summary>
        /// The start point defaults to 0.2 m below the camera. If terrain lies within 4 m below a
        /// point 1 m ahead, it is placed 1.5 m above that ground. Without a camera it returns
        /// Vector3.zero.
        /// </summary>
        private Vector3 ComputeChainFrom()
        {
            Transform aim = GetCameraTransform();
            if (aim == null) return Vector3.zero;
            Vector3 from = aim.position - Vector3.up * 0.2f;
            if (Physics.Raycast(aim.position + aim.forward, Vector3.down, out RaycastHit ground, 4f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.UseGlobal))
                from = ground.point + Vector3.up * 1.5f;
            return from;
        }

        /// <summary>
        /// Tries ten scales t running from 1 down to 0 in steps of 1/9; the fourth try, for
        /// example, uses t = 0.667. Each scale tests maxDown and then minDown, and the first path
        /// the vine accepts wins. At t = 0 both values are zero, so only one check runs.
        /// </summary>
        private static bool TryPickHang(JungleVine vine, Vector3 from, Vector3 to, out float hang, out Vector3 mid)
        {
            hang = 0f; mid = Vector3.zero;
            for (int i = 0; i < 10; i++)
            {
                float t = 1f - i / 9f;
                float downA = -vine.maxDown * t;
                float downB = -vine.minDown * t;
                if (JungleVine.CheckVinePath(from, to, downA, ref mid, 0f)) { hang = downA; return true; }
                if (downB != downA && JungleVine.CheckVinePath(from, to, downB, ref mid, 0f)) { hang = downB; return true; }
            }
            return false;
        }

        private void HandleLauncher(Character ch, bool keyHeld)
        {
            StopRope(); StopChain(); ClearAnalytic();
            if (!keyHeld) return;
            if (!CameraAimedByLocalPlayer(ch)) return;
            Transform aim = GetCameraTransform();
            if (aim == null) return;
            Vector3 direction = aim.forward;
            // Without spawn or dart data, the preview is a 30 m straight line along the camera's
            // forward.
            Vector3 origin = aim.position; Vector3 endPoint = aim.position + direction * 30f; Vector3 endPointObj = endPoint; Vector3 previewNormal = Vector3.up;
            GameObject resultPrefab = null;
            if (_info.RaycastSpawn != null)
            {
                Action_RaycastSpawnSomething spawn = _info.RaycastSpawn;
                // Uses the physics-step cache only when it was made for this same action.
                // Otherwise the line simply runs to maxDistance minus the back-off.
                if (_spawnRayReady && _spawnRayAction == spawn)
                {
                    origin = _spawnRayOrigin; direction = _spawnRayDirection;
                    // The ghost is pulled back along the ray by backOffFromHitDistance, while the
                    // marker and line end at the raw hit. With no hit, the length is clamped at 0
                    // or more.
                    if (_spawnRayHit) { endPoint = _spawnRayPoint - direction * spawn.backOffFromHitDistance; endPointObj = _spawnRayPoint; previewNormal = _spawnRayNormal; }
                    else { endPoint = origin + direction * Mathf.Max(0f, spawn.maxDistance - spawn.backOffFromHitDistance); endPointObj = endPoint; }
                }
                else
                {
                    origin = spawn.rayOrigin != null ? spawn.rayOrigin.position : aim.position;
                    endPoint = origin + direction * Mathf.Max(0f, spawn.maxDistance - spawn.backOffFromHitDistance); endPointObj = endPoint;
                }
                resultPrefab = spawn.prefabToSpawn;
            }
            else if (_info.RaycastDart != null)
            {
                Action_RaycastDart dart = _info.RaycastDart;
                origin = dart.spawnTransform != null ? dart.spawnTransform.position : aim.position;
                float maxDistance = dart.maxDistance; float endDist = maxDistance;
                Vector3 terrainEnd = origin + direction * maxDistance;
                // The dart first finds terrain, then sweeps a sphere of dartCollisionSize for
                // characters up to the terrain distance. The nearest character other than the
                // player replaces the end point.
                if (Physics.Raycast(origin, direction, out RaycastHit terHit, maxDistance, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) { terrainEnd = terHit.point; previewNormal = terHit.normal; endDist = terHit.distance; }
                endPoint = terrainEnd; endPointObj = endPoint;
                int dartHitCount = Physics.SphereCastNonAlloc(origin, dart.dartCollisionSize, direction, DartHitBuffer, endDist, CharacterMask, QueryTriggerInteraction.Ignore);
                float closest = float.MaxValue; bool hitAny = false;
                for (int i = 0; i < dartHitCount; i++)
                {
                    Character character = DartHitBuffer[i].collider != null ? DartHitBuffer[i].collider.GetComponentInParent<Character>() : null;
                    if (character != null && character != ch && DartHitBuffer[i].distance < closest) { closest = DartHitBuffer[i].distance; endPoint = DartHitBuffer[i].point; previewNormal = DartHitBuffer[i].normal; hitAny = true; }
                }
                if (!hitAny) endPoint = terrainEnd;
                endPointObj = endPoint;
            }
            Color accent = Boost(AccentColor(_info.Kind)); accent.a = Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.1f, 1f);
            _lineBuffer.Clear(); _lineBuffer.Add(origin); _lineBuffer.Add(endPointObj);
            ShowTrajectory(_lineBuffer, accent); ShowMarker(endPointObj, previewNormal); _radius.Hide(); SetOverlay(false, Vector3.zero, 0f, Color.white);
            // Only spawn actions set a prefab, so dart previews never show a ghost.
            if (resultPrefab != null)
            {
                _ghostView.Show(resultPrefab, endPoint, Quaternion.identity, Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f), accent);
                GameObject clone = _ghostView.Clone;
                if (clone != null)
                {
                    _ghostView.SetRenderersVisible(Cfg.ShowResultGhost.Value);
                    if (Cfg.ShowColliderBox.Value && _ghostView.TryGetLocalBounds(out Bounds cb))
                    {
                        Vector3 sc = clone.transform.lossyScale;
                        // The box uses the ghost's local bounds scaled by the clone's lossy scale,
                        // with identity rotation to match the ghost.
                        _box.Show(endPoint + Vector3.Scale(cb.center, sc), Vector3.Scale(cb.size, sc), Quaternion.identity, ApplyAlpha(Palette.Of(Cfg.ColliderBoxColor.Value)));
                    }
                    else _box.Hide();
                }
                else _box.Hide();
            }
            else { _ghostView.Hide(); _box.Hide(); }
        }

        /// <summary>
        /// The trajectory config toggle is checked on every call, so turning it off hides an
        /// existing line.
        /// </summary>
        private void ShowTrajectory(List<Vector3> points, Color color) { if (Cfg.ShowTrajectory.Value) _trajectory.Show(points, color, Cfg.TrajectoryWidth.Value); else _trajectory.Hide(); }
        /// <summary>
        /// The landing data is recorded even when the marker toggle is off, so the observer still
        /// works. A zero normal is replaced by up.
        /// </summary>
        private void ShowMarker(Vector3 point, Vector3 normal, float beamLength = 0.9f) { _landingValid = true; _landingPoint = point; _landingNormal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up; if (Cfg.ShowLandingMarker.Value) _marker.Show(point, normal, ApplyAlpha(Palette.Of(Cfg.MarkerColor.Value)), beamLength); else _marker.Hide(); }
        private void HideMarker() { _landingValid = false; _marker.Hide(); }

        /// <summary>
        /// point is the surface spot for the marker. objectPoint, which defaults to point, centres
        /// the ring, ghost and boxes. The screen overlay is set whenever a ring is wanted,
        /// independent of the ShowRadius toggle, because DrawRangeOverlay checks its own toggle.
        /// </summary>
        private void ShowLanding(Vector3 point, Vector3 normal, Quaternion rotation, GameObject resultPrefab, Color accent, bool showRadius = false, float radius = 0f, Color radiusColor = default(Color), Vector3? objectPoint = null)
        {
            Vector3 op = objectPoint ?? point;
            _vine.Hide(); ShowMarker(point, normal);
            bool wantRadius = showRadius && radius > 0.01f;
            if (wantRadius && Cfg.ShowRadius.Value) _radius.Show(op, radius, ApplyAlpha(radiusColor), normal); else _radius.Hide();
            if (wantRadius) SetOverlay(true, op, radius, radiusColor); else SetOverlay(false, Vector3.zero, 0f, Color.white);
            if (resultPrefab != null)
            {
                _ghostView.Show(resultPrefab, op, rotation, Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f), accent);
                GameObject clone = _ghostView.Clone;
                if (clone != null)
                {
                    _ghostView.SetRenderersVisible(Cfg.ShowResultGhost.Value);
                    if (Cfg.ShowColliderBox.Value && _ghostView.TryGetLocalBounds(out Bounds lb))
                    {
                        Vector3 sc = clone.transform.lossyScale;
                        _box.Show(op + rotation * Vector3.Scale(lb.center, sc), Vector3.Scale(lb.size, sc), rotation, ApplyAlpha(Palette.Of(Cfg.ColliderBoxColor.Value)));
                    }
                    else _box.Hide();
                }
                else _box.Hide();
            }
            else
            {
                _ghostView.Hide();
                // With no result prefab, the box is the held item's own bounds, scaled by the
                // scale read this frame and rotated with the landing.
                if (Cfg.ShowColliderBox.Value && _hasItemBounds) _box.Show(op + rotation * Vector3.Scale(_itemBounds.center, _itemScale), Vector3.Scale(_itemBounds.size, _itemScale), rotation, ApplyAlpha(Palette.Of(Cfg.ColliderBoxColor.Value)));
                else _box.Hide();
            }
        }

        /// <summary>
        /// The marker goes on the surface and the vine starts at the offset point. The vine is
        /// tinted green when walkable and red when not.
        /// </summary>
        private void ShowVineLanding(Vector3 point, Vector3 surfacePoint, Vector3 normal, Quaternion rotation, float length, bool walkable)
        {
            _ghostView.Hide(); _radius.Hide(); SetOverlay(false, Vector3.zero, 0f, Color.white);
            ShowMarker(surfacePoint, normal);
            Color baseColor = walkable ? WalkableColor : NonWalkableColor; baseColor.a = Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f);
            _vine.Show(_info.BeanVinePrefab, point, rotation, length, Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f), baseColor);
            if (Cfg.ShowColliderBox.Value && _vine.TryGetBounds(out Bounds vb) && _vine.Clone != null)
            {
                Vector3 sc = _vine.Clone.transform.lossyScale;
                _box.Show(point + rotation * Vector3.Scale(vb.center, sc), Vector3.Scale(vb.size, sc), rotation, ApplyAlpha(Palette.Of(Cfg.ColliderBoxColor.Value)));
            }
            else _box.Hide();
        }

        /// <summary>
        /// Alpha is clamped to 0.1–1 here, while the ghost calls clamp opacity to 0.05–1.
        /// </summary>
        private static Color ApplyAlpha(Color c) { c = Boost(c); c.a = Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.1f, 1f); return c; }
        private static Color Boost(Color c) { return PreviewAssets.Boost(c, Cfg.ColorBoost != null ? Cfg.ColorBoost.Value : 1f); }

        /// <summary>
        /// This only checks the gate and does not advance it. Callers that log through LogDiag
        /// restart the one-second clock.
        /// </summary>
        private bool LogDiagReady() { return Cfg.DebugLog != null && Cfg.DebugLog.Value && UltimatePredictionPlugin.Log != null && Time.unscaledTime >= _diagNextTime; }

        private static void LogDiagThrottled(string message) { if (Cfg.DebugLog == null || !Cfg.DebugLog.Value || UltimatePredictionPlugin.Log == null) return; if (Time.unscaledTime < _diagThrottleNext) return; _diagThrottleNext = Time.unscaledTime + 1f; UltimatePredictionPlugin.Log.LogInfo("[UP] " + message); }

        private void LogDiag(string message) { if (!LogDiagReady()) return; _diagNextTime = Time.unscaledTime + 1f; UltimatePredictionPlugin.Log.LogInfo("[UP] " + message); }

        private void SetOverlay(bool active, Vector3 center, float radius, Color color) { _overlayActive = active; _overlayCenter = center; _overlayRadius = radius; _overlayColor = color; }

        /// <summary>
        /// A 1×1 white texture tinted through GUI.color. HideAndDontSave keeps it out of the scene
        /// and stops it being saved.
        /// </summary>
        private static Texture2D OverlayTex { get { if (_overlayTex == null) { _overlayTex = new Texture2D(1, 1, TextureFormat.RGBA32, false); _overlayTex.SetPixel(0, 0, Color.white); _overlayTex.Apply(); _overlayTex.hideFlags = HideFlags.HideAndDontSave; } return _overlayTex; } }

        private void OnGUI() { DrawRangeOverlay(); _observer.Draw(); }

        /// <summary>
        /// Draws only during the Repaint event, and only while the player's centre is inside the
        /// ring. Alpha is maxAlpha (clamped to 0.05–0.8) × (0.35 + 0.65 × proximity), then pulsed
        /// by a factor from 0.7 to 1.0. For example, radius 5, distance 2 and maxAlpha 0.4 give 0.4
        /// × 0.74 = 0.296 before pulsing.
        /// </summary>
        private void DrawRangeOverlay()
        {
            if (!_overlayActive || Cfg.RangeScreenOverlay == null || !Cfg.RangeScreenOverlay.Value) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Character ch = Character.localCharacter; if (ch == null || ch.data == null) return;
            float radius = Mathf.Max(0.01f, _overlayRadius);
            float dist = Vector3.Distance(ch.Center, _overlayCenter);
            if (dist > radius) return;
            float prox = 1f - dist / radius;
            float alpha = Mathf.Clamp(Cfg.RangeScreenOverlayMaxAlpha.Value, 0.05f, 0.8f) * (0.35f + 0.65f * prox);
            alpha *= 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * Mathf.Max(0f, Cfg.PulseSpeed.Value) * Mathf.PI);
            Color c = Boost(_overlayColor); c.a = Mathf.Clamp01(alpha);
            GUI.color = c;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), OverlayTex);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Gives fixed hues for the kinds listed. Every other kind uses the configured trajectory
        /// colour.
        /// </summary>
        private static Color AccentColor(ItemKind kind)
        {
            switch (kind)
            {
                case ItemKind.MagicBean: return new Color(0.3f, 1f, 0.3f);
                case ItemKind.CloudFungus: return new Color(0.25f, 0.85f, 1f);
                case ItemKind.BounceFungus: return new Color(0.15f, 1f, 0.8f);
                case ItemKind.ShelfFungus: return new Color(0.25f, 1f, 0.4f);
                case ItemKind.WarpFungus: return new Color(0.65f, 0.3f, 1f);
                case ItemKind.RemedyFungus: return new Color(0.25f, 1f, 0.35f);
                case ItemKind.Dynamite: return new Color(1f, 0.45f, 0.05f);
                case ItemKind.Launcher: return new Color(1f, 0.75f, 0.1f);
                default: return Palette.Of(Cfg.TrajectoryColor.Value);
            }
        }

        /// <summary>
        /// Casts from 0.5 m above to 0.7 m below the point. On a miss the point is kept and the
        /// normal comes from the longer 3 m probe, or up.
        /// </summary>
        private static Vector3 SampleGroundPoint(Vector3 point, out Vector3 normal) { RaycastHit hit = HelperFunctions.LineCheck(point + Vector3.up * 0.5f, point - Vector3.up * 0.7f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore); if (hit.collider != null) { normal = hit.normal; return hit.point; } normal = SampleGroundNormal(point); return point; }
        private static Vector3 SampleGroundNormal(Vector3 point) { RaycastHit hit = HelperFunctions.LineCheck(point + Vector3.up * 0.5f, point - Vector3.up * 3f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore); return hit.collider != null ? hit.normal : Vector3.up; }

        /// <summary>
        /// Finds the first sample whose time is at or past the request and interpolates from the
        /// previous one. For example, times 1.9 and 2.1 with a request of 2.0 give the midpoint.
        /// Later requests return the last point, and an empty path returns zero.
        /// </summary>
        private Vector3 SampleAnalyticPosition(float time)
        {
            for (int i = 1; i < _sim.Path.Count; i++)
            {
                if (i >= _sim.Times.Count || _sim.Times[i] < time) continue;
                float t0 = _sim.Times[i - 1], t1 = _sim.Times[i]; float f = t1 - t0 > 1e-5f ? Mathf.InverseLerp(t0, t1, time) : 1f; return Vector3.Lerp(_sim.Path[i - 1], _sim.Path[i], f);
            }
            return _sim.Path.Count > 0 ? _sim.Path[_sim.Path.Count - 1] : Vector3.zero;
        }

        /// <summary>
        /// Returns -1 when there is no fuse data or the stick is not lit. Callers treat 0.01 or
        /// less as no fuse.
        /// </summary>
        private static float GetRemainingFuse(Item item)
        {
            if (item == null || !item.HasData(DataEntryKey.FuseTime)) return -1f;
            if (!item.HasData(DataEntryKey.Lit) || !item.GetData<BoolItemData>(DataEntryKey.Lit).Value) return -1f;
            return item.GetData<FloatItemData>(DataEntryKey.FuseTime).Value;
        }

        private static float GetExplosionRadius(GameObject prefab)
        {
            float range = ItemClassifier.GetEffectRadius(prefab, out _); return range >= 0.01f ? range : RadiusFallback(prefab, 5f);
        }
        /// <summary>
        /// HashSet.Add returns false for a prefab already recorded, so each prefab's warning
        /// appears once. The fallback is returned either way.
        /// </summary>
        private static float RadiusFallback(GameObject prefab, float fallback) { if (prefab != null && _radiusFallbackReported.Add(prefab.GetInstanceID())) UltimatePredictionPlugin.Log?.LogWarning("[UP] " + prefab.name + " 上没有可用的范围组件，按 " + fallback + " 米显示"); return fallback; }

        /// <summary>
        /// Probes eight neighbours offset 0.2 m in the surface plane. Each cast starts 1 unit out
        /// along the normal and runs 2 units back. The central normal and every hit normal are
        /// summed and normalised, falling back to the central normal or up. A result within
        /// snapToVerticalAngle of up snaps to exactly up.
        /// </summary>
        private static Vector3 ComputeAverageNormal(Vector3 centralHit, Vector3 centralNormal, float snapToVerticalAngle)
        {
            const float dx = 0.2f; Vector3 avg = centralNormal;
            for (int i = -1; i <= 1; i++) for (int j = -1; j <= 1; j++)
            { if (i == 0 && j == 0) continue; Vector3 off = Vector3.ProjectOnPlane(new Vector3(i, 0f, j), centralNormal).normalized * dx; Vector3 sp = centralHit + off + centralNormal; RaycastHit h = HelperFunctions.LineCheck(sp, sp - centralNormal * 2f, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore); if (h.collider != null) avg += h.normal; }
            avg = avg.normalized; if (avg.sqrMagnitude < 1e-6f) avg = centralNormal.sqrMagnitude > 1e-6f ? centralNormal.normalized : Vector3.up; if (Vector3.Angle(avg, Vector3.up) < snapToVerticalAngle) avg = Vector3.up; return avg;
        }

        private static float ComputeVineDistance(Vector3 startPos, Vector3 direction, float maxLength)
        {
            int vineHitCount = HelperFunctions.LineCheckAll(startPos, startPos + direction * maxLength, HelperFunctions.LayerType.TerrainMap, VineHitBuffer, 0f, QueryTriggerInteraction.Ignore); float length = maxLength;
            // Hits closer than 0.7 m are ignored, so the surface the vine grows from does not end
            // it. The nearest remaining hit sets the length.
            for (int i = 0; i < vineHitCount; i++) { RaycastHit h = VineHitBuffer[i]; if (h.collider != null && h.distance > 0.7f && h.distance < length) length = h.distance; } return length;
        }

        private static Transform GetCameraTransform() { if (MainCamera.instance != null) return MainCamera.instance.transform; if (Camera.main != null) return Camera.main.transform; return null; }

        /// <summary>
        /// Rejects a player who is passed out, dead or spectating. An exception from the spectating
        /// check is ignored. The camera must be within 3 m of the character's centre.
        /// </summary>
        private static bool CameraAimedByLocalPlayer(Character ch)
        {
            if (ch == null || ch.data == null) return false;
            if (ch.data.fullyPassedOut || ch.data.dead) return false;
            try { if (MainCameraMovement.IsSpectating) return false; } catch (Exception) { }
            Transform aim = GetCameraTransform(); if (aim == null) return false;
            const float maxCameraDistance = 3f; return (aim.position - ch.Center).sqrMagnitude <= maxCameraDistance * maxCameraDistance;
        }

        private bool TryGetAimHit(float maxLength, out RaycastHit hit) { hit = default(RaycastHit); Transform aim = GetCameraTransform(); if (aim == null) return false; return Physics.Raycast(aim.position, aim.forward, out hit, maxLength, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.UseGlobal); }

        /// <summary>
        /// ClearAnalytic hides visuals only. ResetSessions also ends the rope, chain and probe and
        /// clears the spawn-ray cache and bean hysteresis. ClearEverything additionally drops _info
        /// and restores the held model.
        /// </summary>
        private void ClearAnalytic() { _trajectory.Hide(); HideMarker(); _radius.Hide(); _box.Hide(); _ghostView.Hide(); _vine.Hide(); SetOverlay(false, Vector3.zero, 0f, Color.white); }
        private void StopRope() { if (_rope != null) { _rope.Destroy(); _rope = null; } }
        private void StopChain() { if (_chain != null) { _chain.Destroy(); _chain = null; } }
        private void ResetSessions() { ClearAnalytic(); StopRope(); StopChain(); _precision.Stop(); _spawnRayAction = null; _spawnRayReady = false; _beanWalkable = false; }
        private void ClearEverything() { ResetSessions(); _info = null; HeldItemHider.Restore(); _hiddenItem = null; }

        /// <summary>
        /// The model is hidden once per item object. When hiding is no longer wanted, Restore runs
        /// only if something is currently hidden.
        /// </summary>
        private void UpdateHeldItemHiding(Item item, bool shouldHide)
        {
            if (Cfg.HideHeldItem.Value && shouldHide && item != null)
            { if (_hiddenItem != item.gameObject) { HideHeldItemModel(item.gameObject); _hiddenItem = item.gameObject; } }
            else if (_hiddenItem != null) { HeldItemHider.Restore(); _hiddenItem = null; }
        }

        /// <summary>
        /// After the item is hidden, renderers under a hand node are switched back on, so the
        /// character's hands stay visible.
        /// </summary>
        private static void HideHeldItemModel(GameObject itemRoot) { HeldItemHider.Hide(itemRoot); if (itemRoot == null) return; foreach (Renderer r in itemRoot.GetComponentsInChildren<Renderer>(true)) { if (r == null) continue; if (IsHandNode(r.transform)) r.forceRenderingOff = false; } }
        /// <summary>
        /// Walks up from the renderer through its ancestors. Names are compared after removing
        /// underscores, dashes and spaces and lowercasing, so "Hand_L" becomes "handl" and matches.
        /// </summary>
        private static bool IsHandNode(Transform t) { for (Transform cur = t; cur != null; cur = cur.parent) { string n = cur.name; if (string.IsNullOrEmpty(n)) continue; string norm = n.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).ToLowerInvariant(); if (norm == "hand" || norm == "handl" || norm == "handr") return true; } return false; }

        /// <summary>
        /// Shown only for throwable kinds. A live probe position takes precedence, using the last
        /// landing normal or up. Otherwise the last recorded landing is shown, or the observer is
        /// hidden when there is none.
        /// </summary>
        private void UpdateObserver()
        {
            if (Cfg.EnableObserver == null || !Cfg.EnableObserver.Value || !ObserverAllowed()) { _observer.SetVisible(false); return; }
            Camera cam = GetMainCamera(); if (cam == null) { _observer.SetVisible(false); return; }
            Vector3 camPos = cam.transform.position;
            if (_precision.IsActive && _precision.TryGetCurrentPosition(out Vector3 liveFinal)) { Vector3 n = _landingValid ? _landingNormal : Vector3.up; _observer.Tick(liveFinal, n, camPos, true); _observer.SetVisible(true); return; }
            if (!_landingValid) { _observer.SetVisible(false); return; }
            _observer.Tick(_landingPoint, _landingNormal, camPos, false); _observer.SetVisible(true);
        }
        private bool ObserverAllowed() { ItemKind k = _info != null ? _info.Kind : ItemKind.None; switch (k) { case ItemKind.Bouncing: case ItemKind.MagicBean: case ItemKind.CloudFungus: case ItemKind.BounceFungus: case ItemKind.ShelfFungus: case ItemKind.WarpFungus: case ItemKind.RemedyFungus: case ItemKind.Dynamite: case ItemKind.GenericBreakable: case ItemKind.GenericImpact: case ItemKind.NoImpactEffect: return true; } return false; }
        /// <summary>
        /// Prefers the Camera on MainCamera.instance and falls back to Camera.main.
        /// </summary>
        private static Camera GetMainCamera() { if (MainCamera.instance != null) { Camera c = MainCamera.instance.GetComponent<Camera>(); if (c != null) return c; } return Camera.main; }
    }
}
