/*
 * Declares the plugin's settings and binds them to a BepInEx config file. It maps the PreviewColor
 * choices to Unity colors, watches the config file for outside edits and reloads it, and supplies
 * stateless physics and item helpers for the predictions. Every Cfg entry stays null until
 * Cfg.Init has bound it, so Init must run before any setting is read. ConfigWatcher compares the
 * file's UTC write time against the last time it accepted, once a second, and increments
 * Cfg.Revision after each reload. GameUtil reads only the game's layer collision matrix, collider
 * materials and Resources, and keeps no state of its own.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Photon.Pun;

namespace UltimatePrediction
{
    /// <summary>
    /// Fixed lookup from PreviewColor to an RGB value; any value without its own case, such as the
    /// White default of the chain preview color, falls through to white.
    /// </summary>
    internal static class Palette
    {
        /// <summary>
        /// Every branch uses the three-argument Color constructor, so alpha is always 1; any
        /// opacity has to be applied by the caller.
        /// </summary>
        internal static Color Of(PreviewColor c)
        {
            switch (c)
            {
                case PreviewColor.Cyan: return new Color(0f, 1f, 1f);
                case PreviewColor.SkyBlue: return new Color(0.05f, 0.7f, 1f);
                case PreviewColor.Blue: return new Color(0.15f, 0.35f, 1f);
                case PreviewColor.Green: return new Color(0.1f, 1f, 0.2f);
                case PreviewColor.Lime: return new Color(0.55f, 1f, 0.15f);
                case PreviewColor.Yellow: return new Color(1f, 0.9f, 0.05f);
                case PreviewColor.Orange: return new Color(1f, 0.45f, 0.05f);
                case PreviewColor.Red: return new Color(1f, 0.15f, 0.1f);
                case PreviewColor.Magenta: return new Color(1f, 0.2f, 0.85f);
                case PreviewColor.Purple: return new Color(0.65f, 0.3f, 1f);
                default: return Color.white;
            }
        }
    }

    /// <summary>
    /// Static holders for every setting, grouped by the numbered section names that Init binds them
    /// under.
    /// </summary>
    internal static class Cfg
    {
        // 1. General
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Init limits this to 0.05..1 through an AcceptableValueRange, so BepInEx clamps
        /// out-of-range file values on load.
        /// </summary>
        internal static ConfigEntry<float> PreviewOpacity;
        internal static ConfigEntry<bool> HideHeldItem;

        // 2. Visuals
        internal static ConfigEntry<bool> ShowTrajectory;
        internal static ConfigEntry<PreviewColor> TrajectoryColor;
        internal static ConfigEntry<float> TrajectoryWidth;
        internal static ConfigEntry<bool> ShowLandingMarker;
        internal static ConfigEntry<PreviewColor> MarkerColor;
        internal static ConfigEntry<bool> ShowColliderBox;
        internal static ConfigEntry<PreviewColor> ColliderBoxColor;
        internal static ConfigEntry<bool> ShowResultGhost;
        internal static ConfigEntry<bool> ShowRadius;
        internal static ConfigEntry<PreviewColor> ExplosionColor;
        internal static ConfigEntry<PreviewColor> HealColor;
        /// <summary>
        /// A multiplier bound to 0.5..2.5, where 1 leaves colors unchanged, per its description.
        /// </summary>
        internal static ConfigEntry<float> ColorBoost;
        internal static ConfigEntry<float> PulseSpeed;
        internal static ConfigEntry<bool> RangeScreenOverlay;
        internal static ConfigEntry<float> RangeScreenOverlayMaxAlpha;

        // 3. Items
        internal static ConfigEntry<bool> EnableMagicBean;
        internal static ConfigEntry<bool> EnableCloudFungus;
        internal static ConfigEntry<bool> EnableBounceFungus;
        internal static ConfigEntry<bool> EnableShelfFungus;
        internal static ConfigEntry<bool> EnableWarpFungus;
        internal static ConfigEntry<bool> EnableRemedyFungus;
        internal static ConfigEntry<bool> EnableDynamite;
        /// <summary>
        /// Only takes effect together with EnableDynamite, since it chooses which dynamite position
        /// is sampled.
        /// </summary>
        internal static ConfigEntry<bool> DynamiteUseFuseTime;
        internal static ConfigEntry<bool> EnableRopeCannon;
        internal static ConfigEntry<bool> EnableChainLauncher;
        internal static ConfigEntry<bool> EnableLaunchers;
        internal static ConfigEntry<bool> EnableGenericThrowables;

        // 4. Rope and Chain
        internal static ConfigEntry<float> RopePreviewOpacity;
        internal static ConfigEntry<PreviewColor> ChainPreviewColor;

        // 5. Advanced
        internal static ConfigEntry<bool> EnablePrecision;
        internal static ConfigEntry<KeyCode> PrecisionKey;

        // 6. Landing Observer
        internal static ConfigEntry<bool> EnableObserver;
        internal static ConfigEntry<float> ObserverWidth;
        /// <summary>
        /// Unlike the other observer floats, X and Y have no range constraint, so a negative value
        /// such as the -1 default reaches the caller unchanged.
        /// </summary>
        internal static ConfigEntry<float> ObserverX;
        internal static ConfigEntry<float> ObserverY;
        internal static ConfigEntry<float> ObserverDistance;
        internal static ConfigEntry<float> ObserverElevation;
        internal static ConfigEntry<float> ObserverFov;
        internal static ConfigEntry<KeyCode> ObserverDragModifier;

        // Bumped whenever the config is hot-reloaded.
        internal static int Revision;

        /// <summary>
        /// Each Bind call takes a section, key, default and description. When the key already
        /// exists in the file, BepInEx returns the saved value, otherwise it writes the default.
        /// Entries given a ConfigDescription with an AcceptableValueRange are clamped to that
        /// range; plain-string descriptions accept any value of the type. Init also assigns
        /// DebugLog, which is declared after this method; static field order does not matter for
        /// the assignment.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            // ===== 1. General =====
            Enabled = config.Bind("1 - General", "Enabled", true,
                "Master switch. When off, nothing is predicted or drawn.");
            PreviewOpacity = config.Bind("1 - General", "Preview opacity", 0.72f,
                new ConfigDescription("Opacity of the trajectory, landing marker, collider box, result ghost, effect radius and vine preview.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            HideHeldItem = config.Bind("1 - General", "Hide held item", false,
                "Hide the held item model while its preview is active (raycast launchers, the rope cannon and the chain launcher).");

            // ===== 2. Visuals =====
            ShowTrajectory = config.Bind("2 - Visuals", "Show trajectory", true, "Draw the predicted flight path.");
            TrajectoryColor = config.Bind("2 - Visuals", "Trajectory color", PreviewColor.SkyBlue, "Color of the trajectory line.");
            TrajectoryWidth = config.Bind("2 - Visuals", "Trajectory width", 0.07f,
                new ConfigDescription("Line width at a reference distance of about 10 meters, in meters. It is clamped so it neither smears the screen up close nor disappears at range.",
                    new AcceptableValueRange<float>(0.01f, 0.3f)));
            ShowLandingMarker = config.Bind("2 - Visuals", "Show landing marker", true, "Draw a pulsing ring at the predicted landing point.");
            MarkerColor = config.Bind("2 - Visuals", "Marker color", PreviewColor.Yellow, "Color of the landing ring.");
            ShowColliderBox = config.Bind("2 - Visuals", "Show collider box", true, "Draw the wireframe collider box of the object at the landing point.");
            ColliderBoxColor = config.Bind("2 - Visuals", "Collider box color", PreviewColor.Green, "Color of the collider box.");
            ShowResultGhost = config.Bind("2 - Visuals", "Show result ghost", true,
                "Draw a translucent preview of the object that will exist at the landing point.");
            ShowRadius = config.Bind("2 - Visuals", "Show effect radius", true, "Draw the explosion or healing radius.");
            ExplosionColor = config.Bind("2 - Visuals", "Explosion color", PreviewColor.Orange, "Color of the explosion radius.");
            HealColor = config.Bind("2 - Visuals", "Healing color", PreviewColor.Green, "Color of the healing radius.");
            ColorBoost = config.Bind("2 - Visuals", "Color boost", 1.35f,
                new ConfigDescription("Overall color intensity multiplier (1 = raw).", new AcceptableValueRange<float>(0.5f, 2.5f)));
            PulseSpeed = config.Bind("2 - Visuals", "Pulse speed", 2.5f,
                new ConfigDescription("Animation speed of the landing ring and radius pulses.", new AcceptableValueRange<float>(0f, 10f)));
            RangeScreenOverlay = config.Bind("2 - Visuals", "Range screen overlay", true,
                "Tint the screen while you stand inside an explosion or healing radius.");
            RangeScreenOverlayMaxAlpha = config.Bind("2 - Visuals", "Overlay max alpha", 0.4f,
                new ConfigDescription("Screen tint opacity at the center of the radius.", new AcceptableValueRange<float>(0.05f, 0.8f)));

            // ===== 3. Items =====
            EnableMagicBean = config.Bind("3 - Items", "Magic bean", true, "Predict the landing point, growth direction, vine length and vine collider.");
            EnableCloudFungus = config.Bind("3 - Items", "Cloud fungus", true, "Predict where the cloud fungus breaks and where the cloud forms.");
            EnableBounceFungus = config.Bind("3 - Items", "Bounce fungus", true, "Predict where the bounce fungus breaks and where the bounce platform lands.");
            EnableShelfFungus = config.Bind("3 - Items", "Shelf fungus", true, "Predict where the shelf fungus breaks and where the shelf platform lands.");
            EnableWarpFungus = config.Bind("3 - Items", "Warp fungus", true, "Predict the flight path and the warp destination.");
            EnableRemedyFungus = config.Bind("3 - Items", "Remedy fungus", true, "Predict where the remedy fungus breaks and its healing radius.");
            EnableDynamite = config.Bind("3 - Items", "Dynamite", true, "Predict the final position and the explosion radius.");
            DynamiteUseFuseTime = config.Bind("3 - Items", "Dynamite uses fuse time", false,
                "Off shows the radius at the resting position. On samples the position at the remaining fuse time, " +
                "which can show an airborne explosion for very short fuses.");
            EnableRopeCannon = config.Bind("3 - Items", "Rope cannon", true, "Hold the precision key to preview the rope anchor, length and sag.");
            EnableChainLauncher = config.Bind("3 - Items", "Chain launcher", true, "Hold the use key to preview the chain landing point, length and sag.");
            EnableLaunchers = config.Bind("3 - Items", "Raycast launchers", true,
                "Preview the hit point of raycast launchers such as the anti-gravity cannon and the healing dart.");
            EnableGenericThrowables = config.Bind("3 - Items", "Generic throwables", true,
                "Preview basketballs, backpacks, chess pieces and any other item that either has a special throw " +
                "effect such as breaking or sticking, or simply settles where it lands.");

            // ===== 4. Rope and Chain =====
            RopePreviewOpacity = config.Bind("4 - Rope and Chain", "Rope preview opacity", 0.9f,
                new ConfigDescription("Opacity of the rope preview.", new AcceptableValueRange<float>(0.2f, 1f)));
            ChainPreviewColor = config.Bind("4 - Rope and Chain", "Chain preview color", PreviewColor.White, "Color of the chain preview.");

            // ===== 5. Advanced =====
            DebugLog = config.Bind("5 - Advanced", "Debug logging", false, "Log detailed diagnostics to the BepInEx console.");
            EnablePrecision = config.Bind("5 - Advanced", "Precision preview", true,
                "Hold the precision key to run the real physics simulation in the scene. It matches the game exactly " +
                "but takes one to two seconds of real time.");
            PrecisionKey = config.Bind("5 - Advanced", "Precision preview key", KeyCode.Mouse1,
                "Hold this key to start the precision preview. Default is the right mouse button.");

            // ===== 6. Landing Observer =====
            EnableObserver = config.Bind("6 - Landing Observer", "Enable observer", true,
                "Show a picture-in-picture window focused on the landing point for throwables. " +
                "Raycast launchers, the rope cannon and the chain launcher are excluded.");
            ObserverWidth = config.Bind("6 - Landing Observer", "Observer width (px)", 360f,
                new ConfigDescription("Window width in pixels at 1920x1080. It scales with screen height so the window keeps the same relative size on any resolution. Height follows 16:9.",
                    new AcceptableValueRange<float>(120f, 960f)));
            // The negative-means-pinned rule lives in the description only; this bind imposes no
            // limit on the value.
            ObserverX = config.Bind("6 - Landing Observer", "Observer X (px)", -1f,
                "Window left edge in pixels. A negative value pins the window to the bottom-right corner, using the 1920x1080 default margin scaled by screen height.");
            ObserverY = config.Bind("6 - Landing Observer", "Observer Y (px)", -1f,
                "Window top edge in pixels. A negative value pins the window to the bottom-right corner, using the 1920x1080 default margin scaled by screen height.");
            ObserverDistance = config.Bind("6 - Landing Observer", "Observer camera distance (m)", 4f,
                new ConfigDescription("Fixed distance from the camera to the landing point.", new AcceptableValueRange<float>(1f, 60f)));
            ObserverElevation = config.Bind("6 - Landing Observer", "Observer elevation (deg)", 25f,
                new ConfigDescription("Camera elevation above the landing surface normal.", new AcceptableValueRange<float>(-30f, 89f)));
            ObserverFov = config.Bind("6 - Landing Observer", "Observer FOV (deg)", 60f,
                new ConfigDescription("Camera field of view. Higher is wider.", new AcceptableValueRange<float>(20f, 110f)));
            ObserverDragModifier = config.Bind("6 - Landing Observer", "Observer adjust modifier key", KeyCode.RightAlt,
                "Hold this key to move the window with the arrow keys and resize it with plus and minus. " +
                "A placeholder window is shown even without a prediction, so the position can be set any time. " +
                "With the cursor unlocked (menus, item wheel) the same modifier plus the left mouse button can also drag the window.");
        }

        // Diagnostic logging toggle.
        internal static ConfigEntry<bool> DebugLog;
    }

    /// <summary>
    /// Hot reload. Polls the config file's modification time once a second and reloads
    /// it when it changes, so edits made with an external config editor take effect
    /// without restarting.
    /// </summary>
    internal sealed class ConfigWatcher : MonoBehaviour
    {
        /// <summary>
        /// The UTC write time last accepted as the current state of the file. DateTime.MinValue
        /// means unknown, which is also what ReadTimestamp returns on any failure.
        /// </summary>
        private DateTime _lastWrite = DateTime.MinValue;

        // Armed before the plugin writes the config file itself, so that write is not
        // treated as an external edit.
        private static bool _suppressArmed;

        /// <summary>
        /// The next detected file change is presumed to be the plugin's own write
        /// and does not trigger a reload.
        /// </summary>
        internal static bool SuppressNextReload
        {
            // Reading only reports the flag. The captured stamp is handled by the setter and
            // Update.
            get { return _suppressArmed; }
            // Setting true clears any previously captured stamp so that Update captures the next
            // change afresh. Setting false leaves the stamp as it is.
            set
            {
                _suppressArmed = value;
                if (value) { _suppressStamp = DateTime.MinValue; }
            }
        }

        // The timestamp of the first change seen after arming.
        private static DateTime _suppressStamp = DateTime.MinValue;

        /// <summary>
        /// Seeds _lastWrite with the current file time so the first poll does not treat the
        /// existing file as an edit. If the file cannot be read here, _lastWrite stays MinValue and
        /// the first successful poll reloads once.
        /// </summary>
        private void Start()
        {
            DateTime now = ReadTimestamp();
            if (now != DateTime.MinValue) { _lastWrite = now; }
        }

        /// <summary>
        /// Seconds accumulated since the last poll.
        /// </summary>
        private float _timer;

        /// <summary>
        /// The capture step runs every frame, while the comparison and reload run at most once per
        /// second. That way the plugin's own write is recorded as soon as its timestamp appears,
        /// before the next poll.
        /// </summary>
        private void Update()
        {
            // While armed, remember the timestamp of the first change so only that
            // one change is swallowed below.
            if (_suppressArmed && _suppressStamp == DateTime.MinValue)
            {
                // Any stamp that differs from _lastWrite while armed counts as the plugin's own
                // write landing. After the first capture, _suppressStamp is no longer MinValue and
                // this block stops running.
                DateTime landed = ReadTimestamp();
                if (landed != DateTime.MinValue && landed != _lastWrite)
                {
                    _suppressStamp = landed;
                }
            }

            // Unscaled time keeps polling going while the game's time scale is zero.
            _timer += Time.unscaledDeltaTime;
            if (_timer < 1f) { return; }
            // The timer is reset rather than reduced by one, so any overshoot is dropped. For
            // example, 1.05 s accumulated becomes 0, not 0.05.
            _timer = 0f;

            UltimatePredictionPlugin plugin = UltimatePredictionPlugin.Instance;
            // Before the plugin instance or its ConfigFile exists, the poll is skipped without
            // touching any state.
            if (plugin == null || plugin.Config == null) { return; }

            string path = plugin.Config.ConfigFilePath;
            // A missing file leaves _lastWrite untouched, so the file reappearing with a new time
            // will reload it.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { return; }

            try
            {
                DateTime stamp = System.IO.File.GetLastWriteTimeUtc(path);
                // An unchanged stamp also disarms suppression and clears the captured stamp. An
                // arming therefore lasts only until the next poll that sees no change.
                if (stamp == _lastWrite) { _suppressArmed = false; _suppressStamp = DateTime.MinValue; return; }

                // Worked case: the plugin arms, writes at time T1, and Update captures T1. The
                // poll then sees T1, which equals _suppressStamp, and returns without reloading.
                // If an outside edit had moved the stamp on to T2 before the poll, T2 differs from
                // T1, and it reloads.
                if (_suppressArmed)
                {
                    // Only the change that carries the captured timestamp is the
                    // plugin's own write. Anything else reloads.
                    bool isOwn = stamp == _suppressStamp;
                    _suppressArmed = false;
                    _suppressStamp = DateTime.MinValue;
                    // _lastWrite is updated for both outcomes so the same stamp is not judged
                    // again on the next poll.
                    _lastWrite = stamp;
                    if (isOwn) { return; }
                }

                // The stamp is accepted before Reload runs. If Reload throws, the catch logs the
                // error and the same stamp is not retried until the file changes again.
                _lastWrite = stamp;
                // BepInEx's Reload re-reads the file into the already bound entries, so existing
                // ConfigEntry references see the new values. The revision is bumped only after
                // that succeeds.
                plugin.Config.Reload();
                Cfg.Revision++;
                // Re-read the timestamp after reloading.
                DateTime afterReload = ReadTimestamp();
                // If the file's time changed while it was being reloaded, that newer stamp is
                // adopted so the next poll does not count it as another edit.
                if (afterReload != DateTime.MinValue) { _lastWrite = afterReload; }
                UltimatePredictionPlugin.Log?.LogInfo("[UP] 检测到配置文件变化，已热重载。");
            }
            catch (Exception ex)
            {
                // Any exception from the file query or the reload is logged as a warning and
                // polling carries on.
                UltimatePredictionPlugin.Log?.LogWarning("[UP] 配置热重载失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no plugin, no config or no file, or when any
        /// exception is thrown. Callers treat MinValue as "no reading".
        /// </summary>
        private static DateTime ReadTimestamp()
        {
            try
            {
                UltimatePredictionPlugin plugin = UltimatePredictionPlugin.Instance;
                if (plugin != null && plugin.Config != null && System.IO.File.Exists(plugin.Config.ConfigFilePath))
                {
                    return System.IO.File.GetLastWriteTimeUtc(plugin.Config.ConfigFilePath);
                }
            }
            catch (Exception) { }
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Stateless helpers shared by the predictions for layers, throw physics, item size, surface
    /// materials and prefabs.
    /// </summary>
    internal static class GameUtil
    {
        /// <summary>
        /// True when the layer belongs to the game's terrain/map layer mask,
        /// i.e. it is level geometry.
        /// </summary>
        internal static bool IsTerrainLayer(int layer)
        {
            // Tests the layer's bit in the game's terrain mask. For example, layer 8 checks bit
            // value 256.
            return (HelperFunctions.terrainMapMask.value & (1 << layer)) != 0;
        }

        /// <summary>Every layer that this layer is still allowed to collide with.</summary>
        internal static int CollisionMaskForLayer(int layer)
        {
            // Built from Unity's global layer collision matrix. For example, a layer that ignores
            // only layer 2 gets every bit except value 4, which as an int is -5, because bit 31 is
            // the sign bit.
            int mask = 0;
            for (int i = 0; i < 32; i++)
            {
                if (!Physics.GetIgnoreLayerCollision(layer, i)) { mask |= (1 << i); }
            }
            return mask;
        }

        /// <summary>
        /// Collision mask containing only the world layers this layer is allowed to hit,
        /// used by the preview raycasts that have to ignore characters.
        /// </summary>
        internal static int WorldMaskForLayer(int layer)
        {
            // LayerMask.GetMask skips names that are not defined layers, so a missing name simply
            // adds no bit.
            int world = LayerMask.GetMask("Terrain", "Map", "Default");
            int mask = 0;
            for (int i = 0; i < 32; i++)
            {
                // A bit survives only if it is one of the named world layers and the given layer
                // also collides with it.
                if ((world & (1 << i)) != 0 && !Physics.GetIgnoreLayerCollision(layer, i)) { mask |= (1 << i); }
            }
            return mask;
        }

        /// <summary>
        /// Treats lookValues.x as yaw and lookValues.y as pitch, both in degrees. The pitch is
        /// negated because a positive rotation about Unity's x axis tips forward downward. For
        /// example, (0, 90) gives straight up, (0, 1, 0). The length check falls back to forward if
        /// the rotated vector is near zero.
        /// </summary>
        internal static Vector3 LookDirection(Vector2 lookValues)
        {
            Quaternion q = Quaternion.Euler(-lookValues.y, lookValues.x, 0f);
            Vector3 d = q * Vector3.forward;
            if (d.sqrMagnitude < 1e-6f) { return Vector3.forward; }
            return d.normalized;
        }

        /// <summary>
        /// Velocity is lookDir × chargeForce × 0.5 × throwForceMultiplier. For example, looking
        /// forward with charge 20 and multiplier 1 gives 10 m/s forward. The item's current
        /// rigidbody velocity is added on top, except for backpacks.
        /// </summary>
        internal static Vector3 ComputeThrowVelocity(Item item, Vector3 lookDir, float chargeForce)
        {
            Vector3 add = lookDir * chargeForce * 0.5f * item.throwForceMultiplier;
            if (item.rig != null && !(item is Backpack)) { add += item.rig.linearVelocity; }
            return add;
        }

        /// <summary>
        /// Backpacks start 0.25 m above their transform position. All other items start exactly at
        /// it.
        /// </summary>
        internal static Vector3 ThrowOrigin(Item item)
        {
            Vector3 origin = item.transform.position;
            if (item is Backpack) { origin += 0.25f * Vector3.up; }
            return origin;
        }

        /// <summary>
        /// The spin axis is horizontal and perpendicular to the look direction. For example,
        /// looking forward (0, 0, 1) with charge 10 gives (-5, 0, 0). Looking straight up or down
        /// makes the cross product zero. Items tagged NoThrowSpin get no spin.
        /// </summary>
        internal static Vector3 ComputeThrowAngularVelocity(Item item, Vector3 lookDir, float chargeForce)
        {
            if (item.itemTags.HasFlag(Item.ItemTags.NoThrowSpin)) { return Vector3.zero; }
            return Vector3.Cross(lookDir, Vector3.up) * chargeForce * 0.5f;
        }

        /// <summary>
        /// Approximate radius of the item, taken from its largest enabled non-trigger
        /// collider and clamped to a plausible range.
        /// </summary>
        internal static float GetItemRadius(Item item)
        {
            // Takes the largest estimate over all enabled, non-trigger colliders. Spheres scale by
            // the largest absolute axis scale. Capsules use the larger of the two scales across
            // their direction (0 = x, 1 = y, 2 = z). Boxes use the mean of their scaled half
            // sizes: a unit-scale box of (0.2, 0.4, 0.6) gives (0.1 + 0.2 + 0.3) / 3 = 0.2. Any
            // other collider uses the mean of its world bounds extents.
            float radius = 0f;
            if (item != null && item.colliders != null)
            {
                for (int i = 0; i < item.colliders.Length; i++)
                {
                    Collider c = item.colliders[i];
                    if (c == null || c.isTrigger || !c.enabled) { continue; }
                    Vector3 s = c.transform.lossyScale;
                    float r;
                    SphereCollider sc = c as SphereCollider;
                    if (sc != null)
                    {
                        r = sc.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                    }
                    else
                    {
                        CapsuleCollider cap = c as CapsuleCollider;
                        if (cap != null)
                        {
                            float along = cap.direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                                        : cap.direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y))
                                        : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                            r = cap.radius * along;
                        }
                        else
                        {
                            BoxCollider b = c as BoxCollider;
                            if (b != null)
                            {
                                Vector3 e = Vector3.Scale(b.size * 0.5f, s);
                                r = (Mathf.Abs(e.x) + Mathf.Abs(e.y) + Mathf.Abs(e.z)) / 3f;
                            }
                            else
                            {
                                Vector3 e = c.bounds.extents;
                                r = (Mathf.Abs(e.x) + Mathf.Abs(e.y) + Mathf.Abs(e.z)) / 3f;
                            }
                        }
                    }
                    if (r > radius) { radius = r; }
                }
            }
            // A null item, no usable colliders, or a largest estimate under 0.02 falls back to
            // 0.12. The result is then clamped: 0.03 becomes 0.05, and 1.0 becomes 0.6.
            if (radius < 0.02f) { radius = 0.12f; }
            return Mathf.Clamp(radius, 0.05f, 0.6f);
        }

        /// <summary>Effective bounciness of the surface the item rebounds from.</summary>
        internal static float GetHitBounciness(Collider col)
        {
            if (col == null) { return 0f; }
            // Rigidbody-attached colliders are read through material and static ones through
            // sharedMaterial. With no material, the surface counts as having no bounce. Bounciness
            // is clamped to 0..1.
            PhysicsMaterial m = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return m != null ? Mathf.Clamp01(m.bounciness) : 0f;
        }

        /// <summary>
        /// 0.6 matches Unity's default dynamic friction and is returned when there is no collider
        /// or material. Negative values are floored at 0.
        /// </summary>
        internal static float GetHitFriction(Collider col)
        {
            if (col == null) { return 0.6f; }
            PhysicsMaterial m = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return m != null ? Mathf.Max(0f, m.dynamicFriction) : 0.6f;
        }

        /// <summary>
        /// Same lookup as the dynamic case, but reads staticFriction, again defaulting to 0.6 and
        /// floored at 0.
        /// </summary>
        internal static float GetHitStaticFriction(Collider col)
        {
            if (col == null) { return 0.6f; }
            PhysicsMaterial m = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return m != null ? Mathf.Max(0f, m.staticFriction) : 0.6f;
        }

        /// <summary>
        /// Average is Unity's default combine mode and is used whenever the collider or its
        /// material is missing.
        /// </summary>
        internal static PhysicsMaterialCombine GetHitBounceCombine(Collider col)
        {
            if (col == null) { return PhysicsMaterialCombine.Average; }
            PhysicsMaterial m = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return m != null ? m.bounceCombine : PhysicsMaterialCombine.Average;
        }

        /// <summary>
        /// Same material lookup, returning the friction combine mode, with Average as the fallback.
        /// </summary>
        internal static PhysicsMaterialCombine GetHitFrictionCombine(Collider col)
        {
            if (col == null) { return PhysicsMaterialCombine.Average; }
            PhysicsMaterial m = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return m != null ? m.frictionCombine : PhysicsMaterialCombine.Average;
        }

        /// <summary>
        /// Removes one trailing "(Clone)", the suffix Unity appends to instantiated objects.
        /// "Dynamite(Clone)" becomes "Dynamite", while "X(Clone)(Clone)" keeps one suffix.
        /// </summary>
        internal static string PrefabNameOf(Item item)
        {
            if (item == null) { return null; }
            string n = item.gameObject.name;
            if (n.EndsWith("(Clone)")) { n = n.Substring(0, n.Length - "(Clone)".Length); }
            return n;
        }

        /// <summary>
        /// Looks under the Resources path "0_Items/" first and then the bare name. It returns null
        /// for an empty name or when neither load finds a GameObject.
        /// </summary>
        internal static GameObject LoadItemPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            GameObject prefab = Resources.Load<GameObject>("0_Items/" + name);
            if (prefab == null) { prefab = Resources.Load<GameObject>(name); }
            return prefab;
        }

        /// <summary>
        /// Depth-first over the transform hierarchy. Inactive children are still reached, since
        /// Transform.GetChild lists them too.
        /// </summary>
        internal static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null) { return; }
            go.layer = layer;
            for (int i = 0; i < go.transform.childCount; i++)
            {
                SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>
        /// Keeps wantedUp exactly as the up axis and makes the rotation's right axis the part of
        /// wantedRight perpendicular to it. The local named right actually holds Cross(r, up),
        /// which is passed to LookRotation as forward; Unity's right axis, Cross(up, forward), then
        /// gives back r.
        /// </summary>
        internal static Quaternion FromUpAndRightPrioUp(Vector3 wantedRight, Vector3 wantedUp)
        {
            Vector3 up = wantedUp.normalized;
            Vector3 right = Vector3.Cross(Vector3.ProjectOnPlane(wantedRight, up).normalized, up);
            // When wantedRight is parallel to up or zero, its projection is zero, so forward is
            // tried instead, or right when up lies along forward.
            if (right.sqrMagnitude < 1e-8f) { right = Vector3.Cross(Mathf.Abs(up.z) < 0.999f ? Vector3.forward : Vector3.right, up); }
            // Still degenerate, for example with a zero wantedUp, so identity is returned.
            if (right.sqrMagnitude < 1e-8f) { return Quaternion.identity; }
            // Example: wantedRight (1, 0, 0) with wantedUp (0, 1, 0) gives forward (0, 0, 1), so
            // the result is the identity rotation.
            return Quaternion.LookRotation(right, up);
        }
    }
}
