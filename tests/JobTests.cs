/*
 * Drives the whole plugin through Host, one scenario per item kind or feature. Each test starts
 * the plugin and puts an item in the player's hand with Host.Hold, giving the item name and a yaw
 * and pitch. It then sets a charge or presses keys, advances with Host.Frames, and reads back what
 * was drawn by object name through Host.Shown, Host.Points, Host.Trajectory and Host.MarkerPoint.
 * Settings change through the shared static Cfg, and GameWorld.SetTeammate puts a teammate in the
 * way. The numbers rest on a floor at y 0 and a wall at z 15 facing back toward the player.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static UltimatePrediction.Tests.RuleTests;

namespace UltimatePrediction.Tests
{
    /// <summary>One test a job, through the plugin as the loader and the game join it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Expected preview colour for c: the palette entry brightened by PreviewAssets.Boost with
        /// the current ColorBoost setting, so the expectation follows any change to that setting.
        /// </summary>
        private static Color Shade(PreviewColor c) => PreviewAssets.Boost(Palette.Of(c), Cfg.ColorBoost.Value);

        /// <summary>
        /// Compares red, green and blue within 0.01 each and ignores alpha, so a colour drawn with
        /// a faded or pulsing alpha still matches.
        /// </summary>
        private static void SameHue(Color expected, Color actual)
        {
            Assert.True(Mathf.Abs(expected.r - actual.r) < 0.01f && Mathf.Abs(expected.g - actual.g) < 0.01f && Mathf.Abs(expected.b - actual.b) < 0.01f,
                "expected " + expected + " got " + actual);
        }

        /// <summary>
        /// First LineRenderer child with the given name under the preview Host.Shown finds; First
        /// throws when no such child exists, and a null preview throws before that, so a missing
        /// part fails loudly.
        /// </summary>
        private static LineRenderer Line(string preview, string child) =>
            Host.Shown(preview).GetComponentsInChildren<LineRenderer>().First(l => l.name == child);

        /// <summary>
        /// True when some recorded GUI draw covers exactly the full screen rect from (0, 0); this
        /// is how the in-radius tint is detected.
        /// </summary>
        private static bool ScreenTinted => GUI.Draws.Any(d => d.rect == new Rect(0f, 0f, Screen.width, Screen.height));

        [Fact]
        public void Start_binds_every_section_and_patches_IsMine_and_stop_undoes_both()
        {
            Host.Start();
            string cfg = File.ReadAllText(Host.ConfigFile);
            foreach (string section in new[] { "[1 - General]", "[2 - Visuals]", "[3 - Items]", "[4 - Rope and Chain]", "[5 - Advanced]", "[6 - Landing Observer]" })
                Assert.Contains(section, cfg);
            MethodBase isMine = AccessTools.PropertyGetter(typeof(PhotonView), nameof(PhotonView.IsMine));
            Assert.Contains("com.mimemex.peak.ultimateprediction", Harmony.GetPatchInfo(isMine).Owners);
            Host.Hold("Dynamite", 0f, 15f);
            Host.Charge(0.5f);
            Host.Frames(2);
            Assert.NotNull(Host.Shown("UP_Trajectory"));

            Host.Stop();
            // Harmony.GetPatchInfo gives null once no patch is left, so that case is turned into
            // an empty collection for Assert.Empty.
            Assert.Empty(Harmony.GetPatchInfo(isMine)?.Owners ?? new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]));
            Assert.Null(Host.Root);
        }

        [Fact]
        public void Dynamite_rests_on_the_ground_with_its_blast_radius_and_tints_the_screen_inside_it()
        {
            Host.Start();
            Host.Hold("Dynamite", 0f, 15f);
            Host.Charge(0.5f);
            Host.Frames(2);
            Vector3[] path = Host.Trajectory();
            Assert.True(path.Length > 10);
            // The marker sits on the floor (y 0) and more than 6 ahead along z.
            Assert.Equal(0f, Host.MarkerPoint.y, 2);
            Assert.True(Host.MarkerPoint.z > 6f);
            GameObject radius = Host.Shown("UP_Radius");
            Vector3[] rim = Host.Points(Line("UP_Radius", "Rim"));
            // Every rim point lies 6 from the radius object's centre, the dynamite's blast radius
            // here.
            Assert.All(rim, p => Assert.Equal(6f, Vector3.Distance(p, radius.transform.position), 2));
            // The blast centres on the stick at rest, which lies on the ground below the end of its path.
            Assert.InRange(radius.transform.position.y, 0.02f, 0.2f);
            SameHue(Shade(PreviewColor.Orange), Line("UP_Radius", "Rim").startColor);
            // Dynamite also shows its collider box; at this distance the player is outside the 6
            // radius, so there is no tint yet.
            Assert.NotNull(Host.Shown("UP_ColliderBox"));
            Assert.False(ScreenTinted);

            // A short lob lands beside the player, who then stands inside the radius.
            Host.Charge(0.02f);
            Host.Frames(2);
            // A landing under z 5 leaves the player, who throws from near z 0, within 6 of the
            // blast centre, and the full-screen tint appears.
            Assert.True(Host.MarkerPoint.z < 5f);
            Assert.True(ScreenTinted);
        }

        [Fact]
        public void Magic_bean_grows_along_the_surface_normal_in_the_walkable_colour()
        {
            Host.Start();
            Host.Hold("MagicBean", 0f, 10f);
            Host.Charge(0.4f);
            Host.Frames(2);
            GameObject vine = Host.Shown("UP_Preview_MagicBeanVine");
            // A floor landing: the vine's up matches world up and its _BaseColor is the green
            // walkable shade.
            Near(Vector3.up, vine.transform.up);
            SameHue(new Color(0.4f, 1f, 0.45f), vine.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));

            // Thrown at the wall it grows out of the wall, where nobody can walk.
            Host.Charge(1f);
            Host.Frames(2);
            vine = Host.Shown("UP_Preview_MagicBeanVine");
            // On the wall at z 15 the surface normal faces back toward the player (Vector3.back),
            // and the colour switches to the red shade.
            Near(Vector3.back, vine.transform.up);
            SameHue(new Color(1f, 0.35f, 0.35f), vine.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));
        }

        [Fact]
        public void Cloud_fungus_breaks_in_the_air_once_it_falls_fast_enough()
        {
            Host.Start();
            Host.Hold("CloudFungus", 0f, 60f);
            Host.Charge(1f);
            Host.Frames(2);
            // Pitch 60 at full charge makes the fungus break while still more than 3 above the
            // floor, and the cloud ghost sits exactly on the marker, with no tolerance.
            Assert.True(Host.MarkerPoint.y > 3f);
            Assert.Equal(Host.MarkerPoint, Host.Shown("UP_Preview_CloudFungusCloud").transform.position);
        }

        [Fact]
        public void Shelf_fungi_break_into_their_platform_and_the_healing_one_shows_its_radius()
        {
            Host.Start();
            Host.Hold("ShelfShroom", 0f, 10f);
            Host.Charge(0.4f);
            Host.Frames(2);
            GameObject platform = Host.Shown("UP_Preview_ShelfShroomPlatform");
            // The plain shelf fungus plants a flat platform on the floor with a collider box and,
            // unlike the healing one, no effect radius.
            Assert.Equal(0f, platform.transform.position.y, 2);
            Near(Vector3.up, platform.transform.up);
            Assert.NotNull(Host.Shown("UP_ColliderBox"));
            Assert.Null(Host.Shown("UP_Radius"));
            Assert.All(platform.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));
            // With the ghost switched off the platform's box stays and its model goes.
            Cfg.ShowResultGhost.Value = false;
            Host.Frames(1);
            Assert.All(platform.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
            Assert.NotNull(Host.Shown("UP_ColliderBox"));

            // No new Charge call is made here; the healing fungus still shows its platform two
            // frames after being held.
            Host.Hold("HealingShroom", 0f, 10f);
            Host.Frames(2);
            Assert.NotNull(Host.Shown("UP_Preview_HealingShroomPlatform"));
            GameObject radius = Host.Shown("UP_Radius");
            // The healing fungus's rim is 5 from its centre and drawn in the boosted green.
            Assert.Equal(5f, Vector3.Distance(Host.Points(Line("UP_Radius", "Rim"))[0], radius.transform.position), 2);
            SameHue(Shade(PreviewColor.Green), Line("UP_Radius", "Rim").startColor);
        }

        [Fact]
        public void Warp_fungus_marks_its_destination_only()
        {
            Host.Start();
            Host.Hold("WarpShroom", 0f, 10f);
            Host.Charge(0.4f);
            Host.Frames(2);
            Assert.Equal(0f, Host.MarkerPoint.y, 2);
            Vector3[] beam = Host.Points(Line("UP_Marker", "Beam"));
            Assert.Equal(0.5f, Vector3.Distance(beam[0], beam[1]), 3);
            Assert.Null(Host.Shown("UP_ColliderBox"));
            Assert.Null(Host.Shown("UP_Radius"));
        }

        [Fact]
        public void A_basketball_is_marked_where_it_first_bounces()
        {
            Host.Start();
            Host.Hold("Basketball", 0f, 10f);
            Host.Charge(0.4f);
            Host.Frames(2);
            Vector3[] path = Host.Trajectory();
            // The trajectory stops at the first bounce: its last point matches the marker's z
            // within 0.1 and hangs 0.1 to 0.2 above the floor rather than going on.
            Assert.Equal(0f, Host.MarkerPoint.y, 2);
            Assert.Equal(Host.MarkerPoint.z, path[path.Length - 1].z, 1);
            Assert.InRange(path[path.Length - 1].y, 0.1f, 0.2f);
        }

        [Fact]
        public void A_switched_off_kind_and_a_plain_stone_show_nothing()
        {
            Host.Start();
            // With the dynamite kind switched off, the same hold and charge as the dynamite test
            // draws no trajectory; a stone then gets neither trajectory nor marker.
            Cfg.EnableDynamite.Value = false;
            Host.Hold("Dynamite", 0f, 15f);
            Host.Charge(0.5f);
            Host.Frames(2);
            Assert.Null(Host.Shown("UP_Trajectory"));
            Host.Hold("Stone", 0f, 15f);
            Host.Frames(2);
            Assert.Null(Host.Shown("UP_Trajectory"));
            Assert.Null(Host.Shown("UP_Marker"));
        }

        [Fact]
        public void Precision_key_flies_a_probe_clone_until_it_rests_and_the_observer_follows_it()
        {
            Host.Start();
            Item ball = Host.Hold("Basketball", 0f, 30f);
            Host.Charge(0.5f);
            // Holding Mouse1 starts the precision probe; after 20 frames the clone is still in
            // flight above 1.5.
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(20);
            GameObject probe = Host.Shown("UP_Preview_Basketball");
            Assert.True(probe.transform.position.y > 1.5f);
            // Another probe stopping leaves this probe's colliders excluded.
            var other = new PrecisionProbe();
            other.Start(ball, Host.Player, Vector3.forward, 10f);
            other.Stop();
            Assert.True(PrecisionProbe.IsProbeCollider(probe.GetComponentInChildren<Collider>()));
            // The observer camera is found by its object name and must point within 10° of the
            // probe.
            Camera observer = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name == "UltimatePrediction.ObserverCamera");
            Assert.True(Vector3.Angle(observer.transform.forward, probe.transform.position - observer.transform.position) < 10f);

            // 600 more frames let the probe come to rest: marker on the floor, the ball 0.1 to
            // 0.15 up, and the trajectory ending exactly at the probe.
            Host.Frames(600);
            Assert.Equal(0f, Host.MarkerPoint.y, 2);
            Assert.InRange(probe.transform.position.y, 0.1f, 0.15f);
            Assert.Equal(probe.transform.position, Host.Trajectory().Last());

            Host.Key(KeyCode.Mouse1, false);
            Host.Frames(1);
            // One frame after Mouse1 is released the probe clone is gone.
            Assert.Null(Host.Shown("UP_Preview_Basketball"));

            // A probe that comes to lie in a teammate stays there and does not jump to the origin.
            Host.Start();
            GameWorld.SetTeammate(true);
            Host.Hold("Backpack", 0f, 10f);
            Host.Charge(0.1f);
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(200);
            // A z above 0.5 shows the backpack stayed where it came to lie on the teammate instead
            // of jumping back to the origin.
            Assert.True(Host.Shown("UP_Preview_Backpack").transform.position.z > 0.5f);
        }

        [Fact]
        public void Rope_cannon_anchor_flies_to_the_wall_and_the_rope_spools_out_only_when_grounded_with_ammo()
        {
            Host.Start();
            Host.Hold("RopeCannon", 0f, 5f);
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(4);
            // After 4 frames the anchor is still in flight between 1 and 14.9; after 120 more it
            // sits on the wall at z 15 and the rope preview has 10 segments.
            float early = Host.Shown("UP_RopeAnchor").transform.position.z;
            Assert.InRange(early, 1f, 14.9f);
            Host.Frames(120);
            Assert.Equal(15f, Host.Shown("UP_RopeAnchor").transform.position.z, 2);
            Rope rope = Host.Shown("UP_Rope").GetComponent<Rope>();
            Assert.Equal(10, rope.GetRopeSegments().Count);

            // The key is released for a frame so the next press is a new one; then, off the ground
            // and later grounded without ammo, no anchor appears.
            Host.Key(KeyCode.Mouse1, false);
            Host.Frames(1);
            Host.Player.data.isGrounded = false;
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(10);
            Assert.Null(Host.Shown("UP_RopeAnchor"));
            Host.Player.data.isGrounded = true;
            Host.Player.data.currentItem.GetComponent<RopeShooter>().HasAmmo = false;
            Host.Frames(10);
            Assert.Null(Host.Shown("UP_RopeAnchor"));
        }

        [Fact]
        public void Chain_launcher_hangs_a_chain_from_the_player_to_the_aim_and_follows_the_aim()
        {
            Host.Start();
            Host.Hold("ChainShooter", 0f, -20f);
            // The chain launcher previews while primary use is held, not on Mouse1.
            Host.Player.input.usePrimaryIsPressed = true;
            Host.Frames(3);
            GameObject chain = Host.Shown("UP_ChainPreview");
            Renderer[] pieces = chain.GetComponentsInChildren<Renderer>();
            Assert.True(pieces.Length > 4);
            Vector3 hit = Host.MarkerPoint;
            // Looking 20° down from 1.6 up, the aim ray meets the floor at 1.6 / tan 20° ≈ 4.40
            // along z; the last chain piece must hang within 0.5 of that hit.
            Assert.Equal(1.6f / Mathf.Tan(20f * Mathf.Deg2Rad), hit.z, 1);
            Assert.True(Vector3.Distance(pieces.Last().bounds.center, hit) < 0.5f);
            // The middle piece lies below the midpoint height of the straight line from the
            // chain's root to the hit, so the chain sags.
            Assert.True(pieces[pieces.Length / 2].bounds.center.y < Mathf.Lerp(chain.transform.position.y, hit.y, 0.5f));

            // If the aim pivots above the origin, turning the yaw to 10° swings a hit 4.40 out by
            // 2 × 4.40 × sin 5° ≈ 0.77, over the 0.3 asked. The chain's end must follow within
            // 0.5.
            Host.Player.data.lookValues = new Vector2(10f, -20f);
            Host.Frames(10);
            Vector3 moved = Host.MarkerPoint;
            Assert.True(Vector3.Distance(moved, hit) > 0.3f);
            Assert.True(Vector3.Distance(Host.Shown("UP_ChainPreview").GetComponentsInChildren<Renderer>().Last().bounds.center, moved) < 0.5f);
        }

        [Fact]
        public void Raycast_launchers_place_the_spawned_ghost_short_of_the_hit_and_the_dart_on_a_teammate()
        {
            Host.Start();
            Host.Hold("AntiGravityCannon", 0f, -20f);
            Host.Player.input.usePrimaryIsPressed = true;
            Host.Frames(3);
            // The field ghost must sit 0.5 back from the floor hit along the aim direction, short
            // of the surface.
            Vector3 dir = GameUtil.LookDirection(new Vector2(0f, -20f));
            Vector3 hit = new Vector3(0f, 0f, 1.6f / Mathf.Tan(20f * Mathf.Deg2Rad));
            Near(hit, Host.MarkerPoint);
            Near(hit - dir * 0.5f, Host.Shown("UP_Preview_AntiGravityField").transform.position);

            Host.Hold("HealingDart", 0f, 0f);
            Host.Frames(2);
            // Looking level, the dart's marker is on the wall at z 15; with a teammate in the
            // line, it moves to between 0.8 and 1.5, on the teammate.
            Assert.Equal(15f, Host.MarkerPoint.z, 2);
            GameWorld.SetTeammate(true);
            Host.Frames(2);
            Assert.InRange(Host.MarkerPoint.z, 0.8f, 1.5f);
        }

        [Fact]
        public void Observer_window_moves_with_arrows_resizes_with_plus_and_drags_with_the_modifier()
        {
            Host.Start();
            Host.Hold("Dynamite", 0f, 15f);
            Host.Charge(0.5f);
            Host.Frames(2);
            // At 1920 × 1080 the default window is 360 wide and 360 × 9/16 = 202.5 high. It sits
            // 175 from the right and 177.5 from the bottom: x = 1920 − 360 − 175 = 1385, y = 1080
            // − 202.5 − 177.5 = 700.
            Assert.Equal(new Rect(1920f - 360f - 175f, 1080f - 202.5f - 177.5f, 360f, 202.5f), ObserverWindow());

            // Right Alt stays held through the rest of the test; 30 frames of Right Arrow move the
            // window 130 to x 1515, and the value is written to the config file in invariant
            // culture.
            Host.Key(KeyCode.RightAlt, true);
            Host.Key(KeyCode.RightArrow, true);
            Host.Frames(30);
            Host.Key(KeyCode.RightArrow, false);
            Host.Frames(1);
            Assert.Equal(1385f + 130f, Cfg.ObserverX.Value, 0);
            Assert.Contains("Observer X (px) = " + Cfg.ObserverX.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(Host.ConfigFile));

            // 30 frames of the Equals (plus) key widen the window by 160 to 520.
            Host.Key(KeyCode.Equals, true);
            Host.Frames(30);
            Host.Key(KeyCode.Equals, false);
            Host.Frames(1);
            Assert.Equal(360f + 160f, Cfg.ObserverWidth.Value, 0);

            Rect window = ObserverWindow();
            // Grabbing at (10, 10) inside the window and dragging to (110, 60) keeps that offset,
            // so the window lands at (100, 50) and ObserverX is saved as 100; Mouse0 is held in
            // Input alongside the queued events.
            Engine.QueueMouseEvent(EventType.MouseDown, 0, window.position + new Vector2(10f, 10f));
            Input.SetKey(KeyCode.Mouse0, true);
            Host.Frames(1);
            Engine.QueueMouseEvent(EventType.MouseDrag, 0, new Vector2(110f, 60f));
            Host.Frames(1);
            Engine.QueueMouseEvent(EventType.MouseUp, 0, new Vector2(110f, 60f));
            Input.SetKey(KeyCode.Mouse0, false);
            Host.Frames(1);
            Assert.Equal(new Vector2(100f, 50f), ObserverWindow().position);
            Assert.Equal(100f, Cfg.ObserverX.Value);
        }

        [Fact]
        public void An_outside_config_edit_is_reloaded_within_a_second_and_the_observers_own_save_is_not()
        {
            Host.Start();
            Host.Hold("Dynamite", 0f, 15f);
            Host.Charge(0.5f);
            // The revision is read after 70 frames; Right Alt with Left Arrow then moves the
            // observer, which saves the config, and 70 frames later the revision must be
            // unchanged, so that save is not taken as an outside edit.
            Host.Frames(70);
            int revision = Cfg.Revision;
            Host.Key(KeyCode.RightAlt, true);
            Host.Key(KeyCode.LeftArrow, true);
            Host.Frames(5);
            Host.Key(KeyCode.LeftArrow, false);
            Host.Frames(70);
            Assert.Equal(revision, Cfg.Revision);
            Host.Key(KeyCode.RightAlt, false);

            // string.Replace changes every line containing that text, not only the main switch;
            // within 61 frames the edit must be read back once, turning Cfg.Enabled off and
            // removing the trajectory.
            File.WriteAllText(Host.ConfigFile, File.ReadAllText(Host.ConfigFile).Replace("Enabled = true", "Enabled = false"));
            Host.Frames(61);
            Assert.Equal(revision + 1, Cfg.Revision);
            Assert.False(Cfg.Enabled.Value);
            Assert.Null(Host.Shown("UP_Trajectory"));
        }

        [Fact]
        public void Hide_held_item_hides_the_launcher_model_while_its_preview_runs()
        {
            Host.Start();
            // With HideHeldItem on, the cannon's renderers are forced off only while Mouse1 keeps
            // its preview running, and come back after release.
            Cfg.HideHeldItem.Value = true;
            Item cannon = Host.Hold("RopeCannon", 0f, 5f);
            Host.Frames(2);
            Assert.All(cannon.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(2);
            Assert.All(cannon.GetComponentsInChildren<Renderer>(), r => Assert.True(r.forceRenderingOff));
            Host.Key(KeyCode.Mouse1, false);
            Host.Frames(2);
            Assert.All(cannon.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
        }

        [Fact]
        public void Precision_key_yields_to_a_secondary_use_and_to_a_feedable_teammate()
        {
            Host.Start();
            // The lantern gets no probe while Mouse1 is held.
            Host.Hold("Lantern", 0f, 20f);
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(3);
            Assert.Null(Host.Shown("UP_Preview_Lantern"));

            Host.Key(KeyCode.Mouse1, false);
            // An apple held looking down gets a probe; once a teammate is set, the same key press
            // gets none.
            Host.Hold("Apple", 0f, -10f);
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(3);
            Assert.NotNull(Host.Shown("UP_Preview_Apple"));
            Host.Key(KeyCode.Mouse1, false);
            Host.Frames(1);
            GameWorld.SetTeammate(true);
            Host.Key(KeyCode.Mouse1, true);
            Host.Frames(3);
            Assert.Null(Host.Shown("UP_Preview_Apple"));
        }
    }
}
