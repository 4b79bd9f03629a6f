/*
 * Checks, one by one, the pieces the job tests build on. These are item classification, effect
 * radii, the predictor's sample and impact queries, the simulation's stop rules and collider
 * handling, material combining, throw vectors, the rotation helper, trajectory drawing,
 * preview-clone stripping and bounds, reload suppression and observer window layout. Some cases
 * call these pieces directly with hand-built data; others call Host.Start first and use the scene
 * and config it sets up. Near and ObserverWindow are internal so JobTests can import them too.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UltimatePrediction.Tests
{
    /// <summary>The rules the jobs rest on, each case catching a fault of its own.</summary>
    public class RuleTests
    {
        // Made as assets, so they stay out of the scene the plugin sees.
        private static GameObject Make(string name, params System.Type[] components)
        {
            GameObject go = new GameObject(name);
            Engine.MarkAsset(go);
            foreach (System.Type t in components) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Passes when the two vectors are less than tolerance apart, 0.001 by default, and prints
        /// both to three decimals otherwise.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude < tolerance, "expected " + expected.ToString("F3") + " got " + actual.ToString("F3"));
        }

        [Fact]
        public void Classifier_takes_the_first_matching_branch_and_reads_the_shelf_name()
        {
            Host.Start();
            // A bean that is also breakable on collision classifies as MagicBean, so the bean
            // branch comes ahead of the breakable one.
            Item both = Make("Bean", typeof(Item), typeof(Breakable), typeof(MagicBean)).GetComponent<Item>();
            both.GetComponent<Breakable>().breakOnCollision = true;
            Assert.Equal(ItemKind.MagicBean, ItemClassifier.Classify(both).Kind);
            // Shelf fungi are told apart by object name: BounceHealShroom is the remedy kind, and
            // a (Clone) suffix still reads as the bounce kind.
            Assert.Equal(ItemKind.RemedyFungus, ItemClassifier.Classify(Make("BounceHealShroom", typeof(Item), typeof(ShelfShroom)).GetComponent<Item>()).Kind);
            Assert.Equal(ItemKind.BounceFungus, ItemClassifier.Classify(Make("BounceShroom(Clone)", typeof(Item), typeof(ShelfShroom)).GetComponent<Item>()).Kind);
            // An item with only a collision event, and a breakable that does not break on
            // collision, both give ItemKind.None.
            Item berry = Make("Blueberry", typeof(Item), typeof(EventOnItemCollision)).GetComponent<Item>();
            Assert.Equal(ItemKind.None, ItemClassifier.Classify(berry).Kind);
            Item breakable = Make("Vase", typeof(Item), typeof(Breakable)).GetComponent<Item>();
            breakable.GetComponent<Breakable>().breakOnCollision = false;
            Assert.Equal(ItemKind.None, ItemClassifier.Classify(breakable).Kind);
        }

        [Fact]
        public void Effect_radius_follows_the_aoe_falloff_and_any_negative_amount_heals()
        {
            GameObject blast = Make("Blast", typeof(AOE));
            AOE aoe = blast.GetComponent<AOE>();
            // With range 10, minFactor 0.25 and factorPow 2 the expected 5 is half the range,
            // where 0.5 squared reaches 0.25; a positive statusAmount means no healing.
            aoe.range = 10f; aoe.minFactor = 0.25f; aoe.factorPow = 2f; aoe.statusAmount = 1f;
            Assert.Equal(5f, ItemClassifier.GetEffectRadius(blast, out bool heal), 3);
            Assert.False(heal);

            GameObject cloud = Make("Cloud", typeof(AOE), typeof(StatusEmitter));
            cloud.GetComponent<AOE>().range = 4f;
            cloud.GetComponent<AOE>().ignoreFactor = true;
            cloud.GetComponent<AOE>().minFactor = 0.5f;
            cloud.GetComponent<AOE>().factorPow = 1f;
            StatusEmitter emitter = cloud.GetComponent<StatusEmitter>();
            emitter.radius = 3f; emitter.outerFade = 2f; emitter.amount = -1f;
            // With ignoreFactor set, the expected 5 equals the emitter's radius 3 plus its
            // outerFade 2, not the AOE range of 4; the negative amount marks it as healing.
            Assert.Equal(5f, ItemClassifier.GetEffectRadius(cloud, out heal), 3);
            Assert.True(heal);
        }

        [Fact]
        public void Break_and_window_queries_use_the_previous_sample_time_and_strict_bounds()
        {
            Host.Start();
            var sim = new InstantPredictor();
            // Four samples at times 0, 0.1, 0.2 and 0.3, with vertical speeds 1, 0, −1 and −2 and
            // x equal to the index.
            for (int i = 0; i < 4; i++)
            {
                sim.Path.Add(new Vector3(i, 0f, 0f));
                sim.Times.Add(i * 0.1f);
                sim.Velocities.Add(new Vector3(0f, 1f - i, 0f));
            }
            // Sample 2 already falls faster than −0.5, but its previous sample's time 0.1 is not
            // strictly after 0.1; sample 3, whose previous time is 0.2, is the first to count, so
            // p.x is 3.
            Assert.True(sim.TryFindBreakByVelocity(0.1f, -0.5f, out Vector3 p));
            Assert.Equal(3f, p.x);

            int terrain = LayerMask.NameToLayer("Terrain");
            // Only terrain hits are returned, so the faster Character hit is passed over. The
            // first terrain hit's speed of 4 is not strictly above 4, so the speed-5 hit at 0.6
            // wins; a window starting at 0.6 excludes that hit too.
            sim.Impacts.Add(new SimImpact { Layer = LayerMask.NameToLayer("Character"), Speed = 9f, Time = 0.5f });
            sim.Impacts.Add(new SimImpact { Layer = terrain, Speed = 4f, Time = 0.5f, Point = Vector3.one });
            sim.Impacts.Add(new SimImpact { Layer = terrain, Speed = 5f, Time = 0.6f, Point = Vector3.up });
            Assert.True(sim.TryFindImpactInWindow(0.2f, 1f, 4f, out SimImpact hit));
            Assert.Equal(Vector3.up, hit.Point);
            Assert.False(sim.TryFindImpactInWindow(0.6f, 1f, 0f, out _));
        }

        [Fact]
        public void Simulation_runs_to_rest_or_stops_where_its_rule_says()
        {
            Host.Start();
            Item stone = Host.Hold("Stone");
            Host.Frames(1);
            var sim = new InstantPredictor();
            // The stone is thrown from its throw origin at (0, 3, 5) with no spin and must run to
            // rest 0.1 to 0.2 above the floor, its first impact on the floor at y 0.
            Vector3 start = GameUtil.ThrowOrigin(stone), v = new Vector3(0f, 3f, 5f);
            sim.Simulate(stone, Host.Player, start, Quaternion.identity, v, Vector3.zero);
            Assert.True(sim.Rested);
            Assert.InRange(sim.RestPoint.y, 0.1f, 0.2f);
            Assert.Equal(0f, sim.FirstImpact.Point.y, 2);

            // FirstAnyImpact stops at an impact fast enough for MinSpeed: no hit reaches 50, so
            // the run still rests; at 1 the first floor hit ends it and becomes the rest point.
            sim.Simulate(stone, Host.Player, start, Quaternion.identity, v, Vector3.zero, new StopRule { Mode = SimMode.FirstAnyImpact, MinSpeed = 50f });
            Assert.True(sim.Rested);
            sim.Simulate(stone, Host.Player, start, Quaternion.identity, v, Vector3.zero, new StopRule { Mode = SimMode.FirstAnyImpact, MinSpeed = 1f });
            Assert.False(sim.Rested);
            Assert.Equal(sim.FirstImpact.Point, sim.RestPoint);

            // A teammate in the way is an impact, but only the terrain plants.
            GameWorld.SetTeammate(true);
            // Thrown level at a teammate, the first impact is on the Character layer, but
            // FirstTerrainImpact stops only at the later terrain hit, which becomes the rest
            // point.
            sim.Simulate(stone, Host.Player, start, Quaternion.identity, new Vector3(0f, 0f, 6f), Vector3.zero, new StopRule { Mode = SimMode.FirstTerrainImpact });
            Assert.Equal(LayerMask.NameToLayer("Character"), sim.FirstImpact.Layer);
            Assert.True(GameUtil.IsTerrainLayer(sim.Impacts.Last().Layer));
            Assert.Equal(sim.Impacts.Last().Point, sim.RestPoint);

            // FirstVelocityBreak with MinTime 0.2 and BreakVy −3 stops in the air once the fall is
            // faster than 3: above 1 high and before any impact.
            sim.Simulate(stone, Host.Player, start, Quaternion.identity, new Vector3(0f, 8f, 2f), Vector3.zero, new StopRule { Mode = SimMode.FirstVelocityBreak, MinTime = 0.2f, BreakVy = -3f, HasBreakVy = true });
            Assert.True(sim.RestPoint.y > 1f);
            Assert.True(sim.Velocities.Last().y < -3f);
            Assert.False(sim.HasImpact);

            // A collider off the item's centre lands under its start, not carried along by each contact.
            stone.transform.GetChild(0).localPosition = new Vector3(0.2f, 0f, 0f);
            // Dropped straight down from x 0, the stone must rest at x 0 although its collider is
            // moved 0.2 along x.
            sim.Simulate(stone, Host.Player, new Vector3(0f, 1f, 3f), Quaternion.identity, Vector3.down, Vector3.zero);
            Assert.Equal(0f, sim.RestPoint.x, 2);

            // A readable mesh collider sweeps as a hull: it lands where its box does, and a spinning one
            // still rests on the floor.
            Item pack = Host.Hold("Backpack");
            sim.Simulate(pack, Host.Player, new Vector3(0f, 1f, 3f), Quaternion.identity, new Vector3(0f, 3f, 5f), Vector3.zero);
            // The box collider's rest point is the reference for the mesh runs below.
            Vector3 boxRest = sim.RestPoint;
            BoxCollider box = pack.GetComponentInChildren<BoxCollider>();
            MeshCollider mesh = box.gameObject.AddComponent<MeshCollider>();
            mesh.sharedMesh = box.GetComponent<MeshFilter>().sharedMesh;
            box.enabled = false;
            // The box is disabled and the item's collider list holds only the mesh. The next run
            // must rest within 0.01 of the box result, and a spin of −5 about x must still end 0.1
            // to 0.4 above the floor.
            pack.colliders = new Collider[] { mesh };
            sim.Simulate(pack, Host.Player, new Vector3(0f, 1f, 3f), Quaternion.identity, new Vector3(0f, 3f, 5f), Vector3.zero);
            Near(boxRest, sim.RestPoint, 0.01f);
            sim.Simulate(pack, Host.Player, new Vector3(0f, 1f, 3f), Quaternion.identity, new Vector3(0f, 3f, 5f), new Vector3(-5f, 0f, 0f));
            Assert.InRange(sim.RestPoint.y, 0.1f, 0.4f);
        }

        [Fact]
        public void Material_combine_takes_the_higher_priority_mode()
        {
            // Each pair shows the higher mode winning: Maximum over Average gives 0.8, Multiply
            // over Minimum gives 0.2 × 0.8 = 0.16, Minimum over Average gives 0.2, and two
            // Averages give 0.5.
            Assert.Equal(0.8f, InstantPredictor.CombineValue(0.2f, PhysicsMaterialCombine.Average, 0.8f, PhysicsMaterialCombine.Maximum), 4);
            Assert.Equal(0.16f, InstantPredictor.CombineValue(0.2f, PhysicsMaterialCombine.Minimum, 0.8f, PhysicsMaterialCombine.Multiply), 4);
            Assert.Equal(0.2f, InstantPredictor.CombineValue(0.2f, PhysicsMaterialCombine.Minimum, 0.8f, PhysicsMaterialCombine.Average), 4);
            Assert.Equal(0.5f, InstantPredictor.CombineValue(0.2f, PhysicsMaterialCombine.Average, 0.8f, PhysicsMaterialCombine.Average), 4);
        }

        [Fact]
        public void Throw_velocity_origin_and_spin_follow_the_item()
        {
            Host.Start();
            Item stone = Object.Instantiate(Resources.Load<GameObject>("0_Items/Stone")).GetComponent<Item>();
            stone.rig.linearVelocity = new Vector3(0f, 0f, 2f);
            // Look values are yaw then pitch: (0, 90) looks straight up and (90, 0) looks along
            // +x.
            Vector3 up = GameUtil.LookDirection(new Vector2(0f, 90f));
            Near(Vector3.up, up);
            Vector3 look = GameUtil.LookDirection(new Vector2(90f, 0f));
            Near(Vector3.right, look);
            // At force 20 along +x the stone gets 10 along the look plus its rig's existing (0, 0,
            // 2), and a spin of 10 about z; NoThrowSpin removes the spin entirely.
            Near(new Vector3(10f, 0f, 2f), GameUtil.ComputeThrowVelocity(stone, look, 20f));
            Near(new Vector3(0f, 0f, 10f), GameUtil.ComputeThrowAngularVelocity(stone, look, 20f));
            stone.itemTags = Item.ItemTags.NoThrowSpin;
            Assert.Equal(Vector3.zero, GameUtil.ComputeThrowAngularVelocity(stone, look, 20f));

            Item pack = Object.Instantiate(Resources.Load<GameObject>("0_Items/Backpack")).GetComponent<Item>();
            pack.rig.linearVelocity = new Vector3(0f, 0f, 2f);
            // The backpack gets the same 10 along the look without its rig's (0, 0, 2), and its
            // throw origin is 0.25 above its position.
            Near(new Vector3(10f, 0f, 0f), GameUtil.ComputeThrowVelocity(pack, look, 20f));
            Assert.Equal(pack.transform.position + 0.25f * Vector3.up, GameUtil.ThrowOrigin(pack));
        }

        [Fact]
        public void Up_is_kept_exactly_and_degenerate_axes_give_identity()
        {
            // The second argument is kept exactly as the up axis, so (0, 0, 2) takes up to +z, and
            // the first, already at right angles here, becomes right; parallel axes still keep up,
            // and a zero up gives identity.
            Quaternion q = GameUtil.FromUpAndRightPrioUp(new Vector3(1f, 0.5f, 0f), new Vector3(0f, 0f, 2f));
            Near(Vector3.forward, q * Vector3.up);
            Near(new Vector3(1f, 0.5f, 0f).normalized, q * Vector3.right);
            Quaternion parallel = GameUtil.FromUpAndRightPrioUp(Vector3.up, Vector3.up);
            Near(Vector3.up, parallel * Vector3.up);
            Assert.Equal(Quaternion.identity, GameUtil.FromUpAndRightPrioUp(Vector3.right, Vector3.zero));
        }

        [Fact]
        public void Trajectory_skips_non_finite_points_and_ends_at_a_gap()
        {
            Host.Start();
            var view = new TrajectoryView();
            Vector3 nan = new Vector3(float.NaN, 0f, 0f);
            // The NaN is dropped, then the jump of 8 from (1, 1, 1) to (1, 1, 9) ends the line, so
            // only the first two finite points are drawn.
            view.Show(new[] { Vector3.zero, nan, Vector3.one, new Vector3(1f, 1f, 9f), new Vector3(1f, 1f, 10f) }.ToList(), Color.red, 0.07f);
            Vector3[] shown = Host.Trajectory();
            Assert.Equal(new[] { Vector3.zero, Vector3.one }, shown);
            // A two-point list is a straight ray and keeps its length.
            view.Show(new[] { Vector3.zero, new Vector3(0f, 0f, 30f) }.ToList(), Color.red, 0.07f);
            Assert.Equal(2, Host.Trajectory().Length);
            // A single finite point between NaNs draws no trajectory at all.
            view.Show(new[] { nan, Vector3.zero, nan }.ToList(), Color.red, 0.07f);
            Assert.Null(Host.Shown("UP_Trajectory"));
            view.Dispose();
        }

        [Fact]
        public void Strip_keeps_listed_and_required_behaviours_and_hands_with_colliders()
        {
            Host.Start();
            GameObject prefab = Make("Gadget", typeof(Item), typeof(Snowball), typeof(Photon.Pun.PhotonView));
            GameObject hand = Make("Hand_L");
            hand.transform.SetParent(prefab.transform, false);
            GameObject grip = Make("hand-r", typeof(BoxCollider));
            grip.transform.SetParent(prefab.transform, false);
            // PhotonView is in the keep list and survives while Item and Snowball go; of the
            // children only the one with a collider remains, with that collider disabled.
            GameObject clone = PreviewClone.Create(prefab, 0.5f, null, "PhotonView");
            Assert.Null(clone.GetComponent<Item>());
            Assert.Null(clone.GetComponent<Snowball>());
            Assert.NotNull(clone.GetComponent<Photon.Pun.PhotonView>());
            Assert.Equal(new[] { "hand-r" }, Enumerable.Range(0, clone.transform.childCount).Select(i => clone.transform.GetChild(i).name));
            Assert.False(clone.GetComponentInChildren<BoxCollider>(true).enabled);
        }

        [Fact]
        public void Local_bounds_come_from_colliders_and_reject_flat_or_huge_shapes()
        {
            GameObject go = Make("Box", typeof(BoxCollider));
            go.transform.position = new Vector3(5f, 0f, 0f);
            go.GetComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            go.GetComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            // The bounds are local: the collider's center and size come back unchanged although
            // the object sits at x 5.
            Assert.True(PreviewClone.TryGetLocalBounds(go, out Bounds b));
            Assert.Equal(new Vector3(2f, 1f, 1f), b.size);
            Assert.Equal(new Vector3(0f, 0.5f, 0f), b.center);
            // A 13-long box is rejected as too large and a zero-height one as flat.
            go.GetComponent<BoxCollider>().size = new Vector3(13f, 1f, 1f);
            Assert.False(PreviewClone.TryGetLocalBounds(go, out _));
            go.GetComponent<BoxCollider>().size = new Vector3(2f, 0f, 1f);
            Assert.False(PreviewClone.TryGetLocalBounds(go, out _));
        }

        [Fact]
        public void A_suppressed_save_swallows_only_its_own_change()
        {
            Host.Start();
            int revision = Cfg.Revision;
            // The flag is set just before the plugin's own save, which must then not count as a
            // reload.
            ConfigWatcher.SuppressNextReload = true;
            Cfg.ObserverWidth.Value = 400f;
            UltimatePredictionPlugin.Instance.Config.Save();
            Host.Frames(2);
            // An outside edit after the plugin's own save is a change of its own and reloads.
            File.WriteAllText(Host.ConfigFile, File.ReadAllText(Host.ConfigFile).Replace("Pulse speed = 2.5", "Pulse speed = 4"));
            // The write time is pushed 5 s ahead so the outside edit's stamp differs from the
            // plugin's save; after 70 frames the revision rises by exactly one, so the own save
            // was swallowed and the edit read.
            File.SetLastWriteTimeUtc(Host.ConfigFile, System.DateTime.UtcNow.AddSeconds(5));
            Host.Frames(70);
            Assert.Equal(revision + 1, Cfg.Revision);
            Assert.Equal(4f, Cfg.PulseSpeed.Value);
        }

        [Fact]
        public void Observer_window_scales_with_the_screen_and_clamps_into_it()
        {
            Host.Start();
            Screen.SetResolution(1280, 1024, false);
            // The resolution is restored in finally because other tests' window numbers assume
            // 1920 × 1080.
            try
            {
                Host.Hold("Dynamite", 0f, 15f);
                Host.Charge(0.5f);
                Host.Frames(2);
                // 16:9 of 1280 is 720 high, so the window scales by 720 / 1080.
                float scale = 720f / 1080f, width = 360f * scale, height = width * 9f / 16f;
                Rect window = ObserverWindow();
                // At 1280 × 1024, scale 2/3 gives width 240 and height 135, so x = 1280 − 240 −
                // 116.67 = 923.33 and y = 1024 − 135 − 118.33 = 770.67.
                Assert.Equal(1280f - width - 175f * scale, window.x, 2);
                Assert.Equal(1024f - height - 177.5f * scale, window.y, 2);
                // An x of 5000 is clamped to leave an 8 px margin on the right, 1280 − 240 − 8 =
                // 1032; a y of 10 is inside the screen and kept.
                Cfg.ObserverX.Value = 5000f;
                Cfg.ObserverY.Value = 10f;
                Host.Frames(1);
                Assert.Equal(new Vector2(1280f - width - 8f, 10f), ObserverWindow().position);
            }
            finally { Screen.SetResolution(1920, 1080, false); }
        }

        /// <summary>
        /// Single throws unless exactly one render-texture draw was recorded, so callers need the
        /// observer drawn once that frame.
        /// </summary>
        internal static Rect ObserverWindow()
        {
            // The window is the draw of the render texture; its frame is drawn 2 px larger first.
            return GUI.Draws.Single(d => d.texture is RenderTexture).rect;
        }
    }
}
