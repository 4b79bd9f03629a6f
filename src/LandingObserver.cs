/*
 * Renders a second camera's view of a predicted landing point into a RenderTexture and draws it as
 * a 16:9 on-screen window. Each frame, Tick takes a focus point, surface normal and viewer
 * position. It recomputes a target camera direction only when those inputs move past set
 * thresholds, then smooths the camera toward that target and pulls it in if it overlaps geometry.
 * The direction prefers a side-on angle and, when blocked, searches a fixed fan of azimuth and
 * elevation offsets for an unobstructed view, throttling repeated failed searches. While a
 * modifier key is held, UpdateEditing and Draw let the window be dragged, moved with the arrow
 * keys or resized, and they write the result to config when the edit ends. SetVisible clears pose
 * state on hide, and Release destroys the camera and texture.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace UltimatePrediction
{
    // Independent observer window for the refined landing preview. It owns a hidden camera that renders
    // into a RenderTexture; the window itself can be positioned, resized, and temporarily hidden.
    internal sealed class LandingObserver
    {
        // Design-resolution default: 960x540 at 1920x1080, a pure 16:9 HD range window.
        private const float ReferenceHeight = 1080f;
        /// <summary>
        /// WindowRect uses these gaps only when the configured X or Y is negative, anchoring the
        /// window this far from the right or bottom edge after scaling.
        /// </summary>
        private const float RightGapAt1080p = 175f;
        private const float BottomGapAt1080p = 177.5f;
        /// <summary>
        /// Upper bound for the design width before scaling. Resizing clamps to 120..960, while
        /// ScaledWidth clamps to 96..960.
        /// </summary>
        private const float MaxWindowWidth = 960f;
        /// <summary>
        /// Margin kept from the right and bottom screen edges by WindowRect. The drag and nudge
        /// clamps do not subtract it, so WindowRect reapplies it when drawing.
        /// </summary>
        private const float EdgePadding = 8f;

        // Camera placement parameters.
        private const float ClearRadius = 0.25f;
        /// <summary>
        /// Limits IsViewClear calls per FindClear search. The full fan is 8 candidates unelevated
        /// plus 4 elevations times 8, so 40 covers exactly every candidate.
        /// </summary>
        private const int MaxClearChecks = 40;
        /// <summary>
        /// Seconds during which a failed search is not repeated for a desired direction within 20°
        /// of the failed one.
        /// </summary>
        private const float SearchRetryInterval = 0.25f;

        // Camera follows a real side/lookback angle rather than a low horizon shot or a top-down shot.
        // The per-landing azimuth search below preserves this angle family when possible.
        private const float SideAzimuthDeg = 25f;

        private GameObject _camObj;
        private Camera _cam;
        private RenderTexture _rt;
        private int _rtWidth;
        private int _rtHeight;
        /// <summary>
        /// Unscaled time before which EnsureRenderTexture will not try again after a failed create.
        /// </summary>
        private float _rtRetryTime;

        private bool _visible;
        /// <summary>
        /// Mirrors the modifier key each UpdateEditing. It lets Draw show a placeholder box when
        /// there is no frame, and keeps SetVisible(false) from ending a live edit.
        /// </summary>
        private bool _editMode;
        private bool _dragging;
        private bool _nudging;
        private bool _resizing;
        /// <summary>
        /// Mouse position minus the window's top-left corner at drag start, so the window keeps the
        /// point where it was grabbed.
        /// </summary>
        private Vector2 _dragOffset;
        /// <summary>
        /// Unsaved position used by WindowRect instead of config while dragging or nudging.
        /// </summary>
        private float _liveX;
        private float _liveY;
        /// <summary>
        /// Unscaled design width used while resizing. SaveSize writes it to config when the resize
        /// ends.
        /// </summary>
        private float _liveWidth;

        /// <summary>
        /// Smoothed camera pose: a focus point, a unit direction from focus to camera, and a
        /// distance. When _hasPose is false, the next Tick cuts straight to the target.
        /// </summary>
        private Vector3 _smoothFocus;
        private Vector3 _smoothDir;
        private float _smoothDistance;
        private bool _hasPose;

        /// <summary>
        /// Last accepted inputs and the direction computed from them. Tick recomputes these only
        /// when the inputs move past its thresholds.
        /// </summary>
        private Vector3 _targetFocus;
        private Vector3 _targetNormal = Vector3.up;
        private Vector3 _targetViewer;
        private Vector3 _targetDir;
        /// <summary>
        /// Horizontal side vector from ComputeDirection. It serves as the camera's up vector when
        /// the view looks almost straight up or down.
        /// </summary>
        private Vector3 _targetHoriz = Vector3.up;
        private float _targetDistance;
        /// <summary>
        /// Sentinels that make the first Tick register a geometry change: -1 never matches a
        /// distance clamped to 0.5..100, and NaN never compares equal.
        /// </summary>
        private float _lastDistance = -1f;
        private float _lastElev = float.NaN;
        private bool _hasTarget;

        /// <summary>
        /// Direction last returned by ChooseViewDirection. It is reused across frames while it
        /// stays clear and within 75° of the desired direction.
        /// </summary>
        private Vector3 _viewDir;
        private bool _hasViewDir;
        /// <summary>
        /// Starts far in the past, so the retry throttle is inactive until a search actually fails.
        /// </summary>
        private float _searchFailTime = -999f;
        private Vector3 _searchFailDir;

        private bool _rigWarned;
        private bool _rtWarned;
        /// <summary>
        /// Resolved once per process. If the type is null after resolution, URP camera data is
        /// never added.
        /// </summary>
        private static Type _urpCameraDataType;
        private static bool _urpTypeResolved;
        private static bool _urpWarned;
        /// <summary>
        /// -2 means not built yet. After the first call, the mask is kept for the life of the
        /// process.
        /// </summary>
        private static int _viewMaskCache = -2;
        /// <summary>
        /// Azimuth offsets in degrees, nearest first and alternating sides. Index 0 is the
        /// unrotated direction, which FindClear tests on its own and skips in its loops.
        /// </summary>
        private static readonly float[] ViewAzimuths = new float[] { 0f, 40f, -40f, 80f, -80f, 120f, -120f, 180f };
        /// <summary>
        /// Elevation tilts in degrees, tried only after every azimuth of the untilted direction has
        /// failed.
        /// </summary>
        private static readonly float[] ViewElevOffsets = new float[] { -25f, 25f, -45f, 45f };
        private static int _mirrorLayerCache = -2;

        private static float ScaleFactor
        {
            get
            {
                // Uses the smaller of the screen height and the height of a 16:9 area as wide as
                // the screen. Example: 3440x1440 gives min(1440, 1935) / 1080 ≈ 1.333. The result
                // is floored at 0.1.
                float referenceSide = Mathf.Min(Screen.height, Screen.width * 9f / 16f);
                return Mathf.Max(0.1f, referenceSide / ReferenceHeight);
            }
        }

        private bool Adjusting
        {
            // True while the position comes from _liveX/_liveY rather than from config.
            get { return _dragging || _nudging; }
        }

        private static float ScaledWidth(float baseWidth)
        {
            // Example: a width of 960 on a 2560x1440 screen scales by 1440/1080 to 1280 pixels.
            return Mathf.Clamp(baseWidth, 96f, MaxWindowWidth) * ScaleFactor;
        }

        private float EffectiveWidth
        {
            get
            {
                // Uses the live width during a resize, so the window previews the new size before
                // it is saved. The result never exceeds the screen width minus 16, with a floor of
                // 96.
                float width = ScaledWidth(_resizing ? _liveWidth : Cfg.ObserverWidth.Value);
                return Mathf.Min(width, Mathf.Max(96f, Screen.width - 16f));
            }
        }

        internal void UpdateEditing()
        {
            // When the plugin or observer is off, every edit state is dropped without saving.
            if (Cfg.Enabled == null || !Cfg.Enabled.Value ||
                Cfg.EnableObserver == null || !Cfg.EnableObserver.Value)
            {
                _editMode = false;
                _dragging = false;
                _nudging = false;
                _resizing = false;
                return;
            }

            // Catches a button release that HandleDrag did not receive as a MouseUp event, and
            // saves the drag.
            if (_dragging && !IsMouseButtonHeld())
            {
                _dragging = false;
                SavePosition();
            }

            if (_resizing && !IsDragModifierHeld())
            {
                _resizing = false;
                SaveSize();
            }

            _editMode = IsDragModifierHeld();
            HandleNudge();
            HandleResize();
        }

        // Tracking uses tighter thresholds and faster smoothing.
        internal void Tick(Vector3 focus, Vector3 normal, Vector3 viewerPos, bool tracking)
        {
            // Non-finite input is ignored, so the camera keeps its last pose.
            if (!IsFinite(focus) || !IsFinite(normal) || !IsFinite(viewerPos)) return;
            // The camera and texture are created lazily. If camera creation failed, the frame is
            // skipped and the next Tick tries again.
            EnsureRig();
            EnsureRenderTexture();
            if (_camObj == null || _cam == null) return;

            // A near-zero normal falls back to world up.
            Vector3 n = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            float dist = Mathf.Clamp(Cfg.ObserverDistance.Value, 0.5f, 100f);
            float elev = Cfg.ObserverElevation.Value;
            // Changing distance or elevation in config forces a recompute even when the landing
            // has not moved.
            bool geometryChanged = !Mathf.Approximately(dist, _lastDistance) || !Mathf.Approximately(elev, _lastElev);

            // While tracking, the target is recomputed on a 0.04 focus shift, a 0.05 viewer shift
            // or a 2.5° normal change. Otherwise it takes 0.5, 0.6 or 14°.
            float focusDelta = tracking ? 0.04f : 0.5f;
            float normalAngle = tracking ? 2.5f : 14f;
            float viewerDelta = tracking ? 0.05f : 0.6f;
            // This is the only place ComputeDirection runs, and that may trigger the clear-view
            // search. Below these thresholds, the previous target direction is kept.
            if (!_hasTarget || geometryChanged ||
                Vector3.Distance(focus, _targetFocus) > focusDelta ||
                Vector3.Distance(viewerPos, _targetViewer) > viewerDelta ||
                Vector3.Angle(n, _targetNormal) > normalAngle)
            {
                _lastDistance = dist;
                _lastElev = elev;
                _targetFocus = focus;
                _targetNormal = n;
                _targetViewer = viewerPos;
                _hasTarget = true;
                ComputeDirection(_targetFocus, _targetNormal, _targetViewer, dist, elev,
                                 out _targetDir, out _targetDistance, out _targetHoriz);
            }

            // Small unscaled smoothing intentionally hides low-cadence simulation steps without adding obvious lag.
            // Larger landing jumps still cut directly via the distance/angle thresholds below.
            float smoothRate = tracking ? 22f : 8f;
            // Here "far" means the focus moved more than twice the current camera distance, for
            // example beyond 10 units at a distance of 5.
            if (!_hasPose ||
                Vector3.Distance(_targetFocus, _smoothFocus) > _smoothDistance * 2f ||
                Vector3.Angle(_smoothDir, _targetDir) > 120f)
            {
                // Landing jumped far away: cut directly rather than orbiting across the map.
                _smoothFocus = _targetFocus;
                _smoothDir = _targetDir;
                _smoothDistance = _targetDistance;
                _hasPose = true;
            }
            else
            {
                // Frame-rate independent exponential smoothing. At 60 fps, a rate of 8 gives t = 1
                // - e^(-0.133) ≈ 0.125 of the remaining gap per frame, and a rate of 22 gives
                // about 0.31.
                float t = 1f - Mathf.Exp(-Time.unscaledDeltaTime * smoothRate);
                _smoothFocus = Vector3.Lerp(_smoothFocus, _targetFocus, t);
                // Renormalized so _smoothDir stays a unit vector, which the position and angle
                // checks assume.
                _smoothDir = Vector3.Slerp(_smoothDir, _targetDir, t).normalized;
                _smoothDistance = Mathf.Lerp(_smoothDistance, _targetDistance, t);
            }

            // The smoothed position can differ from the target the search verified, so it is
            // checked again and pulled in when it overlaps geometry.
            int mask = BuildViewMask();
            Vector3 position = _smoothFocus + _smoothDir * _smoothDistance;
            if (Physics.CheckSphere(position, ClearRadius, mask, QueryTriggerInteraction.Ignore))
                position = PullOutOfGeometry(mask);

            // Near-vertical shots use the stable horizontal side vector as up parent to avoid LookRotation roll.
            Vector3 forward = -_smoothDir;
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.999f ? _targetHoriz : Vector3.up;
            _camObj.transform.SetPositionAndRotation(position, Quaternion.LookRotation(forward, up));
            // Configured field of view, limited to 20..110 degrees.
            _cam.fieldOfView = Mathf.Clamp(Cfg.ObserverFov.Value, 20f, 110f);
        }

        // Side and slightly elevated lookback view (not top-down): azimuth is searched near a stable
        // horizontal camera forward; elevation is preserved while the landing is already clear.
        private void ComputeDirection(Vector3 focus, Vector3 n, Vector3 viewerPos, float distance, float elevDeg,
                                      out Vector3 dir, out float distanceOut, out Vector3 horizOut)
        {
            // The desired direction points from focus to camera. It is built from a horizontal
            // side vector, rotated 25° about world up and tilted by the configured elevation.
            Vector3 upAxis = Vector3.up;
            Vector3 horiz = Vector3.ProjectOnPlane(n, upAxis);
            // A threshold of 0.04 means the normal's horizontal part is under 0.2, so the normal
            // lies within about 11.5° of straight up or straight down.
            if (horiz.sqrMagnitude < 0.04f)
            {
                // Near-vertical landing surface: avoid a top-down camera by retaining the current horizontal
                // viewer-to-focus side direction, with camera forward as a final fallback.
                horiz = Vector3.ProjectOnPlane(viewerPos - focus, upAxis);
                if (horiz.sqrMagnitude < 0.0001f)
                {
                    Camera cam = Camera.main;
                    horiz = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, upAxis) : Vector3.zero;
                }
            }
            // Used when no earlier source had any horizontal part: world forward.
            if (horiz.sqrMagnitude < 0.0001f)
            {
                horiz = Vector3.ProjectOnPlane(Vector3.forward, upAxis);
            }
            horiz.Normalize();

            // Elevation is limited to -30..89 degrees. For example, 30° weights the horizontal
            // part by cos 0.866 and the vertical part by sin 0.5 before normalizing.
            float elev = Mathf.Clamp(elevDeg, -30f, 89f) * Mathf.Deg2Rad;
            // Vertical component flips for downward-facing surfaces.
            float verticalFactor = n.y < -0.5f ? -1f : 1f;
            Vector3 desired = (Quaternion.AngleAxis(SideAzimuthDeg, upAxis) * horiz * Mathf.Cos(elev)
                               + upAxis * (Mathf.Sin(elev) * verticalFactor)).normalized;

            // Only the direction comes from the search. Distance and the side vector pass through
            // unchanged.
            dir = ChooseViewDirection(focus, desired, distance, BuildViewMask());
            distanceOut = distance;
            horizOut = horiz;
        }

        private static int BuildViewMask()
        {
            // Built on the first call: terrain-map layers plus Default, Character and Rope where
            // those layer names exist, minus the preview's isolated layer. Both the search and
            // Tick's overlap and pull-in checks use it.
            if (_viewMaskCache != -2) return _viewMaskCache;
            int mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            int defaultLayer = LayerMask.NameToLayer("Default");
            if (defaultLayer >= 0) mask |= 1 << defaultLayer;
            int characterLayer = LayerMask.NameToLayer("Character");
            if (characterLayer >= 0) mask |= 1 << characterLayer;
            int ropeLayer = LayerMask.NameToLayer("Rope");
            if (ropeLayer >= 0) mask |= 1 << ropeLayer;
            int isolatedLayer = PreviewAssets.IsolatedLayer;
            // The range check keeps the shift inside a 32-bit mask.
            if (isolatedLayer >= 0 && isolatedLayer < 32)
                mask &= ~(1 << isolatedLayer);
            _viewMaskCache = mask;
            return mask;
        }

        private Vector3 ChooseViewDirection(Vector3 focus, Vector3 desired, float distance, int mask)
        {
            if (!_hasViewDir)
            {
                // The first call after a reset (SetVisible(false) clears _hasViewDir) always
                // searches. A failure is recorded so the following frames can be throttled.
                _hasViewDir = true;
                bool initialClear;
                _viewDir = FindClear(desired, focus, distance, mask, out initialClear);
                if (!initialClear)
                {
                    _searchFailTime = Time.unscaledTime;
                    _searchFailDir = desired;
                }
                return _viewDir;
            }

            // Stable frame-to-frame direction. After a failed search for a similar desired direction,
            // keep the last direction until the search retry interval elapses instead of re-running
            // the azimuth fan every frame.
            if (Vector3.Angle(_viewDir, desired) <= 75f && IsViewClear(focus, _viewDir, distance, mask))
                return _viewDir;

            // The stored direction is either blocked or more than 75° off the desired one. A
            // search for a nearly identical desired direction failed under 0.25 s ago, so the old
            // direction is kept for now.
            if (Time.unscaledTime - _searchFailTime < SearchRetryInterval &&
                Vector3.Angle(_searchFailDir, desired) < 20f)
            {
                return _viewDir;
            }

            bool clear;
            // When this search fails, FindClear returns the desired direction, and that becomes
            // _viewDir.
            _viewDir = FindClear(desired, focus, distance, mask, out clear);
            if (!clear)
            {
                _searchFailTime = Time.unscaledTime;
                _searchFailDir = desired;
            }
            return _viewDir;
        }

        // Search azimuths first (keeps the side view on its original elevation family), then up to ±45°
        // elevation while preserving at least a real side angle. Stops at the first fully clear candidate.
        private static Vector3 FindClear(Vector3 desired, Vector3 focus, float distance, int mask, out bool clear)
        {
            // One counter spans all three phases. Because the fan holds exactly 40 candidates,
            // each candidate is tested once before the search gives up.
            int checks = 0;
            clear = TryCandidate(focus, desired, distance, mask, ref checks);
            if (clear) return desired;

            for (int i = 1; i < ViewAzimuths.Length && checks < MaxClearChecks; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(ViewAzimuths[i], Vector3.up) * desired;
                if (TryCandidate(focus, direction, distance, mask, ref checks))
                {
                    clear = true;
                    return direction;
                }
            }

            for (int offset = 0; offset < ViewElevOffsets.Length && checks < MaxClearChecks; offset++)
            {
                // The axis is horizontal and perpendicular to the desired direction, so rotating
                // about it tilts the view up or down. A vertical desired direction has no such
                // axis, so world right is used.
                Vector3 axis = Vector3.Cross(desired, Vector3.up);
                if (axis.sqrMagnitude < 0.0001f) axis = Vector3.right;
                axis.Normalize();
                Vector3 elevated = (Quaternion.AngleAxis(ViewElevOffsets[offset], axis) * desired).normalized;
                if (TryCandidate(focus, elevated, distance, mask, ref checks))
                {
                    clear = true;
                    return elevated;
                }
                for (int i = 1; i < ViewAzimuths.Length && checks < MaxClearChecks; i++)
                {
                    // Each tilted direction then gets the same azimuth fan as the untilted one.
                    Vector3 direction = Quaternion.AngleAxis(ViewAzimuths[i], Vector3.up) * elevated;
                    if (TryCandidate(focus, direction, distance, mask, ref checks))
                    {
                        clear = true;
                        return direction;
                    }
                }
            }

            // Nothing was clear: the desired direction is returned with clear set to false, so the
            // caller can throttle retries.
            return desired;
        }

        private static bool TryCandidate(Vector3 focus, Vector3 dir, float distance, int mask, ref int checks)
        {
            // Once the budget is spent, this returns false without a physics query.
            if (checks >= MaxClearChecks) return false;
            checks++;
            return IsViewClear(focus, dir, distance, mask);
        }

        // The caller consumes the candidate iteration budget because this validates both the camera
        // position and the full focus-to-camera ray. Do not remove the ray query assuming the budget
        // still limits ray count separately.
        private static bool IsViewClear(Vector3 focus, Vector3 dir, float distance, int mask)
        {
            // A candidate passes only if a 0.25 sphere at the camera position overlaps nothing and
            // a ray toward the camera hits nothing. The ray starts 0.2 out from the focus, so the
            // landing surface at the focus is not counted as a hit.
            Vector3 position = focus + dir * distance;
            if (Physics.CheckSphere(position, ClearRadius, mask, QueryTriggerInteraction.Ignore))
                return false;
            return !Physics.Raycast(focus + dir * (ClearRadius * 0.8f), dir, distance - ClearRadius * 0.8f,
                                    mask, QueryTriggerInteraction.Ignore);
        }

        private Vector3 PullOutOfGeometry(int mask)
        {
            // Moves toward the focus in up to four 30% steps while the distance is above 0.6; from
            // 5 it tries 3.5, 2.45, 1.715 and 1.2. If none is free, the smoothed pose snaps to the
            // target pose, whose direction came from the search, and that position is returned
            // without a further check.
            float distance = _smoothDistance;
            for (int i = 0; i < 4 && distance > 0.6f; i++)
            {
                distance *= 0.7f;
                Vector3 position = _smoothFocus + _smoothDir * distance;
                if (!Physics.CheckSphere(position, ClearRadius, mask, QueryTriggerInteraction.Ignore))
                    return position;
            }

            _smoothFocus = _targetFocus;
            _smoothDir = _targetDir;
            _smoothDistance = _targetDistance;
            return _smoothFocus + _smoothDir * _smoothDistance;
        }

        internal void SetVisible(bool visible)
        {
            _visible = visible;
            // The camera renders only while shown and while a texture exists.
            if (_cam != null) _cam.enabled = visible && _rt != null;
            if (!visible)
            {
                // Dropping the pose, target and view caches makes the next Tick cut straight to a
                // newly searched view.
                _hasPose = false;
                _hasTarget = false;
                _hasViewDir = false;
                // If the modifier is still held, the edit stays live. Otherwise a pending drag,
                // nudge or resize is saved now.
                if (!_editMode)
                {
                    if (_dragging || _nudging)
                    {
                        _dragging = false;
                        _nudging = false;
                        SavePosition();
                    }
                }
                if (!_editMode && _resizing)
                {
                    _resizing = false;
                    SaveSize();
                }
            }
        }

        // Draws the render texture when visible; remains interactive for live edit mode position feedback.
        internal void Draw()
        {
            bool hasFrame = _visible && _rt != null;
            if (!hasFrame && !_editMode) return;

            float width = EffectiveWidth;
            float height = width * 9f / 16f;
            // Hides nothing in edit mode: with no frame, a white-bordered black box still shows
            // where the window will sit.
            Rect rect = WindowRect(width, height);
            HandleDrag(rect);
            // HandleDrag may move the live position or end the drag, so the rectangle is
            // recomputed before drawing.
            rect = WindowRect(width, height);
            // Every event type reaches HandleDrag above, but drawing happens only on Repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;

            int oldDepth = GUI.depth;
            // A low GUI.depth draws this over other OnGUI content. The previous depth is restored
            // afterwards.
            GUI.depth = -1100;
            if (hasFrame)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                // A frame 2 pixels wider on each side in 85% opaque black.
                GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f),
                                Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.DrawTexture(rect, _rt, ScaleMode.StretchToFill, false);
            }
            else
            {
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f),
                                Texture2D.whiteTexture);
                GUI.color = Color.black;
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
            GUI.depth = oldDepth;
        }

        internal void Release()
        {
            // Releasing the texture first also detaches it from the camera before the camera
            // object is destroyed.
            ReleaseRenderTexture();
            if (_camObj != null) UnityEngine.Object.Destroy(_camObj);
            _camObj = null;
            _cam = null;
            _visible = false;
            _dragging = false;
        }

        private Rect WindowRect(float width, float height)
        {
            float x;
            float y;
            // Example at 1920x1080 with width 960 and negative config values: height is 540, x =
            // 1920 - 960 - 175 = 785 and y = 1080 - 540 - 177.5 = 362.5.
            if (Adjusting)
            {
                x = _liveX;
                y = _liveY;
            }
            else
            {
                x = Cfg.ObserverX.Value;
                y = Cfg.ObserverY.Value;
                float scale = ScaleFactor;
                if (x < 0f) x = Screen.width - width - RightGapAt1080p * scale;
                if (y < 0f) y = Screen.height - height - BottomGapAt1080p * scale;
            }
            // Keeps EdgePadding from the right and bottom edges; if the window is larger than the
            // screen, the position is 0.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - width - EdgePadding));
            y = Mathf.Clamp(y, 0f, Mathf.Max(0f, Screen.height - height - EdgePadding));
            return new Rect(x, y, width, height);
        }

        private void HandleDrag(Rect rect)
        {
            Event e = Event.current;
            // Called with the current OnGUI event. A drag starts only on a left press inside the
            // window while the modifier is held, and events acted on are consumed so other GUI
            // code does not handle them.
            if (e == null) return;

            if (!_dragging)
            {
                if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition) && IsDragModifierHeld())
                {
                    _dragging = true;
                    _dragOffset = e.mousePosition - new Vector2(rect.x, rect.y);
                    _liveX = rect.x;
                    _liveY = rect.y;
                    e.Use();
                }
                return;
            }

            if (e.type == EventType.MouseDrag && e.button == 0)
            {
                Vector2 pos = e.mousePosition - _dragOffset;
                // Clamped to the full screen here. WindowRect reapplies the edge padding when
                // drawing.
                _liveX = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, Screen.width - rect.width));
                _liveY = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, Screen.height - rect.height));
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0)
            {
                _dragging = false;
                SavePosition();
                e.Use();
            }
        }

        private void HandleNudge()
        {
            float width = EffectiveWidth;
            float height = width * 9f / 16f;
            bool active = IsDragModifierHeld();
            bool nudgedThisFrame = false;

            if (active)
            {
                // Arrow keys move the window 260 pixels per second of unscaled time, and opposite
                // keys cancel out.
                float amount = 260f * Time.unscaledDeltaTime;
                float dx = 0f;
                float dy = 0f;
                if (Input.GetKey(KeyCode.LeftArrow)) dx -= amount;
                if (Input.GetKey(KeyCode.RightArrow)) dx += amount;
                if (Input.GetKey(KeyCode.UpArrow)) dy -= amount;
                if (Input.GetKey(KeyCode.DownArrow)) dy += amount;

                if (dx != 0f || dy != 0f)
                {
                    // Starting a nudge seeds the live position from the on-screen rectangle, so
                    // the window does not jump to a raw config value, which may be negative.
                    if (!Adjusting)
                    {
                        Rect current = WindowRect(width, height);
                        _liveX = current.x;
                        _liveY = current.y;
                    }
                    _nudging = true;
                    _liveX = Mathf.Clamp(_liveX + dx, 0f, Mathf.Max(0f, Screen.width - width));
                    _liveY = Mathf.Clamp(_liveY + dy, 0f, Mathf.Max(0f, Screen.height - height));
                    nudgedThisFrame = true;
                }
            }

            // The nudge ends and is saved on the first frame with no movement, even if the
            // modifier is still held.
            if (!nudgedThisFrame && _nudging)
            {
                _nudging = false;
                SavePosition();
            }
        }

        private void HandleResize()
        {
            float axis = IsDragModifierHeld() ? ResizeAxis() : 0f;
            if (axis == 0f)
            {
                if (_resizing)
                {
                    _resizing = false;
                    SaveSize();
                }
                return;
            }

            if (!_resizing)
            {
                _resizing = true;
                // The live width starts from the raw config width, not the screen-limited width.
                _liveWidth = Cfg.ObserverWidth.Value;
            }
            // Changes by 320 design pixels per second within 120..960; for example, holding for
            // 0.5 s grows 480 to 640.
            _liveWidth = Mathf.Clamp(_liveWidth + axis * 320f * Time.unscaledDeltaTime, 120f, MaxWindowWidth);
        }

        private static float ResizeAxis()
        {
            float axis = 0f;
            // Grow and shrink keys held together cancel to zero, which ends the resize.
            if (Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.RightBracket))
                axis += 1f;
            if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.LeftBracket))
                axis -= 1f;
            return axis;
        }

        private void SaveSize()
        {
            try
            {
                UltimatePredictionPlugin plugin = UltimatePredictionPlugin.Instance;
                if (plugin != null && plugin.Config != null)
                {
                    // The flag is raised before the value changes and the config is saved, so it
                    // is already set when that save happens.
                    ConfigWatcher.SuppressNextReload = true;
                    Cfg.ObserverWidth.Value = _liveWidth;
                    plugin.Config.Save();
                }
            }
            catch (Exception)
            {
                // Runtime resizing remains active even when a config save fails.
            }
        }

        private void SavePosition()
        {
            try
            {
                UltimatePredictionPlugin plugin = UltimatePredictionPlugin.Instance;
                if (plugin != null && plugin.Config != null)
                {
                    // As in SaveSize, the flag is raised before both coordinates change and the
                    // config is saved.
                    ConfigWatcher.SuppressNextReload = true;
                    Cfg.ObserverX.Value = _liveX;
                    Cfg.ObserverY.Value = _liveY;
                    plugin.Config.Save();
                }
            }
            catch (Exception)
            {
                // Runtime dragging remains active even when a config save fails.
            }
        }

        private static bool IsDragModifierHeld()
        {
            KeyCode modifier = Cfg.ObserverDragModifier.Value;
            // None turns off all edit interaction. An exception from the input query counts as not
            // held.
            if (modifier == KeyCode.None) return false;
            try { return Input.GetKey(modifier); }
            catch (Exception) { return false; }
        }

        private static bool IsMouseButtonHeld()
        {
            // On an input exception this reports the button as held, so UpdateEditing does not end
            // the drag itself, though a MouseUp in HandleDrag still can.
            try { return Input.GetMouseButton(0); }
            catch (Exception) { return true; }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        private void EnsureRig()
        {
            // Creates the camera once. It starts disabled, and SetVisible enables it only when a
            // texture exists.
            if (_camObj != null) return;
            try
            {
                _camObj = new GameObject("UltimatePrediction.ObserverCamera");
                _camObj.transform.SetParent(PreviewAssets.Root, false);
                // Parented under PreviewAssets.Root and flagged to be hidden and not saved.
                _camObj.hideFlags = HideFlags.HideAndDontSave;
                _cam = _camObj.AddComponent<Camera>();
                _cam.enabled = false;
                _cam.depth = -50f;
                _cam.clearFlags = CameraClearFlags.Skybox;
                _cam.nearClipPlane = 0.03f;
                _cam.farClipPlane = 1500f;
                _cam.allowHDR = false;
                _cam.allowMSAA = false;
                _cam.stereoTargetEye = StereoTargetEyeMask.None;

                // Keep world-space HUD out of the observer window.
                int uiLayer = LayerMask.NameToLayer("UI");
                // Clears that layer's bit from the culling mask when a layer named UI exists.
                if (uiLayer >= 0) _cam.cullingMask &= ~(1 << uiLayer);

                // 排除名为 "mirror" 的层。
                _cam.cullingMask &= ~MirrorLayers();

                // Attach URP camera data directly when the URP type is available.
                EnsureUrpCameraData();

                // If the texture was created before the camera, it is attached now.
                if (_rt != null) _cam.targetTexture = _rt;
            }
            catch (Exception e)
            {
                // The partial object is destroyed. Tick calls this again on every call, while the
                // warning is logged only once.
                WarnOnce(ref _rigWarned, "观察窗相机创建失败：" + e.Message);
                if (_camObj != null) UnityEngine.Object.Destroy(_camObj);
                _camObj = null;
                _cam = null;
            }
        }

        // 收集所有名为 "mirror" 的层的 mask。
        private static int MirrorLayers()
        {
            // Scanned over all 32 layers on the first call and cached after that.
            if (_mirrorLayerCache != -2) return _mirrorLayerCache;
            int mask = 0;
            for (int i = 0; i < 32; i++)
            {
                if (string.Equals(LayerMask.LayerToName(i), "mirror", StringComparison.OrdinalIgnoreCase))
                    mask |= 1 << i;
            }
            _mirrorLayerCache = mask;
            return mask;
        }

        private void EnsureUrpCameraData()
        {
            // The type lookup runs once per process. The component is added only when the camera
            // does not already have one.
            if (!_urpTypeResolved)
            {
                _urpTypeResolved = true;
                _urpCameraDataType = ResolveUrpCameraType();
                if (_urpCameraDataType == null)
                    WarnOnce(ref _urpWarned, "未找到 UniversalAdditionalCameraData，观察窗相机可能无法渲染");
            }
            if (_urpCameraDataType == null) return;
            if (_cam.GetComponent(_urpCameraDataType) != null) return;
            try
            {
                _cam.gameObject.AddComponent(_urpCameraDataType);
            }
            catch (Exception)
            {
                // The camera stays without URP camera data.
            }
        }

        private static Type ResolveUrpCameraType()
        {
            // Tries the assembly-qualified name first, then scans every loaded assembly by full
            // type name, skipping any assembly whose lookup throws.
            Type type = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
            if (type != null) return type;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try { type = assemblies[i].GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData"); }
                catch (Exception) { type = null; }
                if (type != null) return type;
            }
            return null;
        }

        private void EnsureRenderTexture()
        {
            // After a failed creation, attempts are blocked for 5 seconds.
            if (Time.unscaledTime < _rtRetryTime) return;
            // Sized from the saved config width, not the live resize width, so a resize stretches
            // the image until it is saved. For example, 960 at 1920x1080 gives 960x540.
            int width = Mathf.RoundToInt(ScaledWidth(Cfg.ObserverWidth.Value));
            int height = Mathf.RoundToInt(width * 9f / 16f);
            if (_rt != null && width == _rtWidth && height == _rtHeight)
            {
                // Reattaches the texture when the camera was recreated after the texture existed.
                if (_cam != null && _cam.targetTexture != _rt) _cam.targetTexture = _rt;
                return;
            }

            ReleaseRenderTexture();
            _rtWidth = width;
            _rtHeight = height;
            // Includes a 24-bit depth buffer.
            _rt = new RenderTexture(width, height, 24, RenderTextureFormat.Default);
            _rt.hideFlags = HideFlags.HideAndDontSave;
            _rt.Create();
            if (!_rt.IsCreated())
            {
                WarnOnce(ref _rtWarned, "观察窗 RenderTexture 创建失败（" + width + "x" + height + "）");
                ReleaseRenderTexture();
                _rtRetryTime = Time.unscaledTime + 5f;
                return;
            }
            if (_cam != null) _cam.targetTexture = _rt;
        }

        private void ReleaseRenderTexture()
        {
            // The camera is detached before the texture is released and destroyed.
            if (_cam != null) _cam.targetTexture = null;
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
        }

        private static void WarnOnce(ref bool warned, string message)
        {
            if (warned) return;
            warned = true;
            // Only the first message per flag is logged, and only when the plugin log exists.
            if (UltimatePredictionPlugin.Log != null)
                UltimatePredictionPlugin.Log.LogWarning("[UP] " + message);
        }
    }
}
