/*
 * Predicts the flight of a thrown item by running its own fixed-step rigid-body integration and
 * using Unity physics queries to detect contacts. Simulate adds gravity and damping, rotates, and
 * every few steps sweeps the item's collider shapes (built once per run by BuildProbes) along the
 * distance covered since the last sweep. On a hit, Resolve snaps the item onto the surface and
 * applies bounce and friction; start-of-sweep overlaps are pushed out by PushOutOfGeometry, with
 * Depenetrate as the fallback. Results collect in the parallel Path/Velocities/Times lists,
 * Impacts and the stop flags, which Reset clears at the start of each run and the Try* queries
 * read afterwards. The hull, mask and closest-point state is static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction
{
	internal sealed class InstantPredictor
	{
		/// <summary>
		/// Produces the 26 unit directions from the centre of a 3x3x3 grid to its faces, edges and
		/// corners, skipping the zero vector. Diagonals are normalized, so (1,1,1) becomes about
		/// (0.577,0.577,0.577). PushOutOfGeometry uses them as ray directions.
		/// </summary>
		private static Vector3[] BuildEmbedDirs()
		{
			var list = new List<Vector3>(26);
			for (int x = -1; x <= 1; x++)
			for (int y = -1; y <= 1; y++)
			for (int z = -1; z <= 1; z++)
				if (x != 0 || y != 0 || z != 0) list.Add(new Vector3(x, y, z).normalized);
			return list.ToArray();
		}
		private static readonly Vector3[] EmbedDirs = BuildEmbedDirs();

		private const float MaxTime = 6f;
		/// <summary>
		/// Lower bound on the step budget. Simulate uses the larger of this and MaxTime/dt+4, e.g.
		/// dt 0.02 gives 304, so 900 applies.
		/// </summary>
		private const int MaxSteps = 900;
		private const int MaxBounces = 20;
		/// <summary>
		/// Seconds the item must remain a rest candidate, with fresh contact, before the run ends
		/// as resting.
		/// </summary>
		private const float SleepHold = 0.4f;
		/// <summary>
		/// Floor for the sweep distance. The real _castStep is max(0.8, 3 x the largest upward
		/// support among the probes).
		/// </summary>
		private const float MinCastStep = 0.8f;
		private const int MaxCastSteps = 4;
		/// <summary>
		/// Upper clamp for the gap Resolve leaves above a surface, and the extra radius of
		/// Depenetrate's overlap sphere.
		/// </summary>
		private const float ClearanceMax = 0.02f;
		/// <summary>
		/// A hit within 3 cm of the sweep start counts as sliding, and simulated time is then not
		/// rewound to the hit.
		/// </summary>
		private const float SlidingThreshold = 0.03f;
		/// <summary>
		/// Seconds of slow, supported contact after an impact before the run ends as settled.
		/// </summary>
		private const float SettleTime = 2.5f;
		/// <summary>
		/// The item must stay outside [DestroyLowY, DestroyHighY] for DestroyHold consecutive
		/// seconds to count as destroyed.
		/// </summary>
		private const float DestroyLowY = -2000f;
		private const float DestroyHighY = 4000f;
		private const float DestroyHold = 2f;

		/// <summary>
		/// Path, Velocities and Times are parallel: index i holds the position, velocity and time
		/// of one sample. A sweep hit trims the samples recorded since the segment start.
		/// </summary>
		internal readonly List<Vector3> Path = new List<Vector3>(256);
		internal readonly List<Vector3> Velocities = new List<Vector3>(256);
		internal readonly List<float> Times = new List<float>(256);
		/// <summary>
		/// One entry per non-duplicate contact handled by Resolve, in time order.
		/// </summary>
		internal readonly List<SimImpact> Impacts = new List<SimImpact>(8);
		internal Vector3 RestPoint;
		internal bool Rested;
		internal bool TimedOut;
		internal bool Destroyed;
		internal bool Finished;
		internal float TotalTime;
		internal int BounceCount;
		/// <summary>
		/// Diagnostic counters. CastCount counts sweeps and EmbedCount counts sweeps that found
		/// only overlaps. PushCount, PushMax and PushSumY record the moves made by
		/// PushOutOfGeometry.
		/// </summary>
		internal int CastCount;
		internal int EmbedCount;
		internal float PushSumY;
		internal float LastCostMs;
		internal int PushCount;
		internal float PushMax;
		internal string StopReason = "未运行";

		private Item _item;
		private Character _owner;
		private int _mask;
		private int _itemLayer;
		private float _castStep;
		private float _drag;
		private float _angDrag;
		private float _maxAngularSpeed;
		private float _bounceThreshold;
		private StopRule _stopRule;
		private Basketball _basketball;
		private float _basketballXzLoss;
		private float _basketballYFall;
		private bool _ignoreOwner;
		/// <summary>
		/// The last contact's collider, normal and time. Resolve uses them to skip recording
		/// repeated hits from the same resting contact.
		/// </summary>
		private Collider _lastImpactCollider;
		private Vector3 _lastImpactNormal;
		/// <summary>
		/// Set by Resolve from CanHold: whether the latest contact slope could hold the item with
		/// static friction.
		/// </summary>
		private bool _contactSupports;
		private float _destroyTimer;
		/// <summary>
		/// Shared by all instances. Once any Collider.ClosestPoint call throws, the closest-point
		/// fallback is disabled for good.
		/// </summary>
		private static bool _closestPointUnsupported;

		private readonly List<ShapeProbe> _probes = new List<ShapeProbe>(4);
		/// <summary>
		/// Scratch buffer shared by Sweep, SweepHull and PickBest. SweepHull leaves its single
		/// chosen hit in index 0.
		/// </summary>
		private readonly RaycastHit[] _castHits = new RaycastHit[64];
		private readonly Collider[] _overlapHits = new Collider[32];
		private int _bounceCap = MaxBounces;
		/// <summary>
		/// Colliders a sweep found already overlapping at its start (hit distance &lt;= 0). When
		/// non-empty after a sweep, Simulate runs a push-out.
		/// </summary>
		private readonly List<Collider> _overlapColliders = new List<Collider>(4);
		/// <summary>
		/// Raw hulls are keyed by mesh instance ID and scaled hulls by (ID, lossyScale). A failed
		/// read is cached as null, so it is not retried.
		/// </summary>
		private static readonly Dictionary<int, Vector3[]> _rawHullCache = new Dictionary<int, Vector3[]>();
		private static readonly Dictionary<(int, Vector3), Vector3[]> _scaledHullCache = new Dictionary<(int, Vector3), Vector3[]>();
		private readonly RaycastHit[] _embedHits = new RaycastHit[100];
		private float _lastImpactTime = -999f;
		/// <summary>
		/// Replaced in Simulate by sqrt(Physics.sleepThreshold); a threshold of 0.005 gives the
		/// same 0.0707.
		/// </summary>
		private float _sleepSpeed = 0.0707f;
		/// <summary>
		/// Time the current rest-candidate streak began, or -1 when there is none.
		/// </summary>
		private float _restSince = -1f;
		private float _lastContactTime = -999f;
		/// <summary>
		/// How long after the last Resolve the item still counts as in contact. Simulate sets it to
		/// max(0.15, 6*dt).
		/// </summary>
		private float _contactFresh = 0.15f;
		private static readonly Dictionary<int, int> _maskCache = new Dictionary<int, int>();

		internal bool HasImpact { get { return Impacts.Count > 0; } }
		/// <summary>
		/// Throws when Impacts is empty, so check HasImpact first.
		/// </summary>
		internal SimImpact FirstImpact { get { return Impacts[0]; } }

		private static bool IsFinite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
		private static bool IsFinite(Vector3 v) { return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z); }
		private static bool IsFinite(Quaternion q) { return IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w); }

		/// <summary>
		/// Clears outputs and per-run contact state. Simulate calls it first, so each run discards
		/// the previous results.
		/// </summary>
		internal void Reset()
		{
			Path.Clear(); Velocities.Clear(); Times.Clear(); Impacts.Clear();
			RestPoint = Vector3.zero;
			Rested = false; TimedOut = false; Destroyed = false; Finished = false;
			TotalTime = 0f; BounceCount = 0; CastCount = 0; StopReason = "运行中";
			_lastImpactCollider = null; _lastImpactTime = -999f; _contactSupports = false;
			_restSince = -1f; _lastContactTime = -999f; _destroyTimer = 0f;
		}

		/// <summary>阶梯 Speculative Sweep + 同一滑动求解器。只保留首个关键停止终点。</summary>
		internal void Simulate(Item item, Character owner,
			Vector3 startPos, Quaternion startRot,
			Vector3 startVel, Vector3 startAngVel,
			StopRule stopRule = default(StopRule))
		{
			// Reset runs before input validation, so a rejected call still leaves empty results
			// and a StopReason.
			Reset();
			_item = item; _owner = owner;
			_stopRule = stopRule;
			SimMode mode = stopRule.Mode;
			// In Full and FirstWarpImpact modes the cap is 100000, which in practice means no
			// limit. Other modes end as rested after MaxBounces recorded impacts.
			_bounceCap = (mode == SimMode.Full || mode == SimMode.FirstWarpImpact) ? 100000 : MaxBounces;
			// A start speed under 0.01 (squared speed under 0.0001) is rejected along with any
			// non-finite input.
			if (item == null || !IsFinite(startPos) || !IsFinite(startRot) || !IsFinite(startVel) || !IsFinite(startAngVel) || startVel.sqrMagnitude < 0.0001f)
			{ StopReason = "初值无效"; return; }
			if (!BuildProbes(item)) { StopReason = "无可用碰撞体"; return; }
			_basketball = item.GetComponentInChildren<Basketball>(true);
			// Resolve applies these basketball factors on near-vertical static surfaces.
			if (_basketball != null) { _basketballXzLoss = _basketball.xzBounceLoss; _basketballYFall = _basketball.yFall; }
			EmbedCount = 0; PushSumY = 0f; PushCount = 0; PushMax = 0f;
			_overlapColliders.Clear();
			// The item layer's collision mask filters every query. IsLayerExcluded then applies
			// per-collider include/exclude masks.
			_mask = MaskForLayer(item.gameObject.layer);
			_itemLayer = item.gameObject.layer;
			// Damping comes from the item's rigidbody, clamped to be non-negative. Without a
			// rigidbody there is no damping, and the angular cap falls back to
			// Physics.defaultMaxAngularSpeed.
			_drag = item.rig != null ? Mathf.Max(0f, item.rig.linearDamping) : 0f;
			_angDrag = item.rig != null ? Mathf.Max(0f, item.rig.angularDamping) : 0f;
			_maxAngularSpeed = item.rig != null && item.rig.maxAngularVelocity > 0.01f ? item.rig.maxAngularVelocity : Physics.defaultMaxAngularSpeed;
			_bounceThreshold = Mathf.Max(0f, Physics.bounceThreshold);
			// maxSupport starts at 0.15. The support term raises the cast step above 0.8 only past
			// about 0.267, e.g. a support of 0.5 gives 1.5 m.
			float maxSupport = 0.15f;
			for (int i = 0; i < _probes.Count; i++)
				maxSupport = Mathf.Max(maxSupport, _probes[i].Support(Vector3.up, Quaternion.identity));
			_castStep = Mathf.Max(MinCastStep, maxSupport * 3f);
			// dt is clamped to [0.005, 0.05] so an extreme fixedDeltaTime neither explodes the
			// step count nor jumps too far per step.
			float dt = Mathf.Clamp(Time.fixedDeltaTime, 0.005f, 0.05f);
			var gravity = Physics.gravity;
			_sleepSpeed = Mathf.Sqrt(Mathf.Max(1e-06f, Physics.sleepThreshold));
			// With dt 0.02, 6*dt is 0.12, so 0.15 is used. With dt 0.05 the window is 0.3.
			_contactFresh = Mathf.Max(0.15f, dt * 6f);
			var p = startPos;
			var rot = startRot;
			var v = startVel;
			var w = startAngVel;
			float t = 0f;
			float settle = 0f;

			// The owner is ignored during the start pose depenetration and the first 0.5 s, so the
			// thrower's own colliders do not count as hits at launch.
			_ignoreOwner = true;
			// The start pose is pushed out before the first sample, so Path[0] is the corrected
			// position.
			Depenetrate(ref p, ref rot);
			Path.Add(p); Velocities.Add(v); Times.Add(0f);

			// prev/prevRot are the pose at the start of the current sweep segment. castStart is
			// the Path index of that segment's first sample, and castStartTime is its time.
			var prev = p;
			var prevRot = rot;
			int stepsSinceCast = 0;
			int castStart = Path.Count - 1;
			float castStartTime = 0f;
			int hardSteps = Mathf.Max(MaxSteps, Mathf.CeilToInt(MaxTime / dt) + 4);
			for (int step = 0; step < hardSteps; step++)
			{
				// 与 Unity 的积分顺序一致：先加力/阻尼，再移动与旋转。
				_ignoreOwner = t < 0.5f;
				v += gravity * dt;
				// Linear damping is a per-step factor 1 - drag*dt, floored at 0; drag 0.5 with dt
				// 0.02 gives 0.99.
				if (_drag > 0f) v *= Mathf.Max(0f, 1f - _drag * dt);
				if (_angDrag > 0f && w.sqrMagnitude > 1e-08f) w *= Mathf.Max(0f, 1f - _angDrag * dt);
				if (w.sqrMagnitude > 1e-08f)
				{
					float wm = w.magnitude;
					// Clamps the spin rate to the rigidbody's maxAngularVelocity before it is
					// integrated.
					if (wm > _maxAngularSpeed) w *= _maxAngularSpeed / wm;
				}
				p += v * dt;
				if (w.sqrMagnitude > 1e-08f)
				{
					float wm = w.magnitude;
					// Rotates by |w|*dt radians about w/|w| in world space (left-multiplied), then
					// normalizes to stop numeric drift.
					rot = Quaternion.Normalize(Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * rot);
				}
				t += dt;
				if (!IsFinite(p) || !IsFinite(v) || !IsFinite(w)) { StopReason = "非有限值"; RestPoint = p; TotalTime = t; return; }
				stepsSinceCast++;
				var seg = p - prev;
				// A sweep runs once the segment reaches _castStep, after MaxCastSteps (4) steps,
				// or on the final step. Several integration steps are therefore checked by one
				// sweep.
				bool shouldCast = seg.sqrMagnitude >= _castStep * _castStep || stepsSinceCast >= MaxCastSteps || step == hardSteps - 1;
				if (shouldCast)
				{
					stepsSinceCast = 0;
					float dist = seg.magnitude;
					_overlapColliders.Clear();
					RaycastHit hit;
					ShapeProbe probe;
					float travelDist;
					// The sweep uses the segment-start rotation for the whole segment; rotation
					// during the segment is not swept.
					if (dist > 0.0001f && Sweep(prev, prevRot, seg, out hit, out probe, out travelDist))
					{
						// Hit time is interpolated linearly along the segment. Example:
						// castStartTime 1.0, t 1.08, dist 2, travel 0.5 gives frac 0.25 and
						// hitTime 1.02.
						float travelFrac = Mathf.Clamp01(travelDist / dist);
						float segDt = t - castStartTime;
						float hitTime = castStartTime + travelFrac * segDt;
						// 已积分的 dv 并未发生，先回退速度；位置即将由解析点覆盖。
						float overshootTime = t - hitTime;
						bool sliding = travelDist <= SlidingThreshold;
						// Samples recorded after the segment start lie past the contact, so they
						// are removed, and the gravity added over the overshoot is taken back out
						// of v.
						if (overshootTime > 1e-06f)
						{
							int trim = castStart + 1;
							if (trim < Path.Count)
							{
								Path.RemoveRange(trim, Path.Count - trim);
								Velocities.RemoveRange(trim, Velocities.Count - trim);
								Times.RemoveRange(trim, Times.Count - trim);
							}
							v -= gravity * overshootTime;
							// If a sliding hit rewound t, a near-zero travel would put t back at
							// nearly castStartTime on every sweep, and time would stop advancing.
							if (!sliding) t = hitTime;
						}
						// Resolve returns true when the stop rule or bounce cap ends the run; the
						// final sample is then appended.
						if (Resolve(ref p, ref rot, ref v, ref w, hit, probe, prevRot, t, seg, mode))
						{
							Path.Add(p); Velocities.Add(v); Times.Add(t);
							TotalTime = t;
							return;
						}
						// The sweep can report starting overlaps as well as a hit; they are pushed
						// out after the resolved pose is set.
						if (_overlapColliders.Count > 0)
						{
							PushOutOfGeometry(ref p, rot, seg);
							_overlapColliders.Clear();
						}
						prev = p; prevRot = rot;
					}
					else
					{
						// No hit but overlaps means the item is embedded. The ray-based push runs
						// first, and the penetration solver is the fallback.
						if (_overlapColliders.Count > 0)
						{
							EmbedCount++;
							if (!PushOutOfGeometry(ref p, rot, seg)) Depenetrate(ref p, ref rot);
						}
						_overlapColliders.Clear();
						prev = p; prevRot = rot;
					}
					// The next segment starts at the next sample to be appended.
					castStart = Path.Count;
					castStartTime = t;
				}

				// The time test uses the step's start time (t - dt), the same rule
				// TryFindBreakByVelocity applies to recorded samples.
				if (mode == SimMode.FirstVelocityBreak && _stopRule.HasBreakVy && t - dt > _stopRule.MinTime && v.y < _stopRule.BreakVy)
				{
					StopReason = "云雾菇空中破碎"; Path.Add(p); Velocities.Add(v); Times.Add(t); RestPoint = p; TotalTime = t; return;
				}

				Path.Add(p); Velocities.Add(v); Times.Add(t);
				// Contact is "fresh" only if Resolve handled a hit within _contactFresh seconds.
				bool contact = t - _lastContactTime <= _contactFresh;
				// _restSince is only updated in Resolve, so a rest needs a supported slow contact
				// at least SleepHold ago and another contact within the freshness window.
				if (_restSince >= 0f && contact && (t - _restSince) >= SleepHold)
				{
					StopReason = "静止"; RestPoint = p; Rested = true; TotalTime = t; return;
				}
				if (HasImpact && contact && _contactSupports)
				{
					// Speed below Physics.bounceThreshold while supported adds up toward
					// SettleTime; any faster step or lost support resets the total. With a
					// threshold of 2, the item must stay under 2 m/s for 2.5 s.
					if (v.sqrMagnitude < _bounceThreshold * _bounceThreshold) { settle += dt; if (settle >= SettleTime) { StopReason = "撞击后滑行超时"; RestPoint = p; Rested = true; TotalTime = t; return; } }
					else settle = 0f;
				}
				else settle = 0f;

				// The out-of-range timer resets as soon as the item returns inside the band.
				if (p.y < DestroyLowY || p.y > DestroyHighY) { _destroyTimer += dt; if (_destroyTimer >= DestroyHold) { StopReason = "越界销毁"; Destroyed = true; RestPoint = p; TotalTime = t; return; } }
				else _destroyTimer = 0f;

				if (t >= MaxTime) { StopReason = "最大时间"; TimedOut = true; RestPoint = p; TotalTime = t; return; }
			}
			// Reached only when the step budget runs out before MaxTime is hit.
			StopReason = "最大步数"; RestPoint = p; TotalTime = t; TimedOut = true;
		}

		/// <summary>
		/// Casts every probe's shape from the segment-start pose and returns the nearest usable hit
		/// across all probes. Hits at distance &lt;= 0 are recorded as overlaps, not hits. travel
		/// is the hit distance plus the probe's bias (non-zero only for hulls).
		/// </summary>
		private bool Sweep(Vector3 origin, Quaternion rot, Vector3 seg, out RaycastHit hit, out ShapeProbe probe, out float travel)
		{
			// Simulate only calls this with segment length above 0.0001, so the division is safe.
			var dir = seg / seg.magnitude;
			float dist = seg.magnitude;
			travel = 0f;
			float best = float.MaxValue;
			hit = default(RaycastHit);
			probe = null;
			// Cleared here so the overlap list reflects only this sweep.
			_overlapColliders.Clear();
			CastCount++;
			for (int i = 0; i < _probes.Count; i++)
			{
				var sp = _probes[i];
				var center = sp.WorldCenter(origin, rot);
				var worldRot = sp.WorldRotation(rot);
				float bias = 0f;
				int n;
				switch (sp.Shape)
				{
					case CastShape.Sphere:
						n = Physics.SphereCastNonAlloc(center, sp.Radius, dir, _castHits, dist, _mask, QueryTriggerInteraction.Ignore);
						break;
					case CastShape.Capsule:
						var axis = worldRot * ShapeProbe.DirectionVector(sp.CapDirection);
						// The capsule's end-sphere centres sit at +/-(height/2 - radius) along the
						// axis, e.g. height 2 and radius 0.5 give +/-0.5.
						float half = Mathf.Max(0f, sp.CapHeight * 0.5f - sp.CapRadius);
						n = Physics.CapsuleCastNonAlloc(center + axis * half, center - axis * half, sp.CapRadius, dir, _castHits, dist, _mask, QueryTriggerInteraction.Ignore);
						break;
					case CastShape.Hull:
						// Writes at most one hit, in _castHits[0], and returns the offset to add
						// to its distance.
						n = SweepHull(sp, center, worldRot, dir, dist, out bias);
						break;
					default:
						n = Physics.BoxCastNonAlloc(center, sp.BoxHalf, dir, _castHits, worldRot, dist, _mask, QueryTriggerInteraction.Ignore);
						break;
				}
				for (int j = 0; j < n; j++)
				{
					var h = _castHits[j];
					if (h.collider == null || IsIgnored(h.collider)) continue;
					if (h.distance <= 0f || !IsFinite(h.distance))
					{
						if (!_overlapColliders.Contains(h.collider)) _overlapColliders.Add(h.collider);
						continue;
					}
					// Hits with a non-finite or zero point or normal are skipped as unusable.
					if (!IsFinite(h.point) || !IsFinite(h.normal) || h.point.sqrMagnitude < 1e-06f || h.normal.sqrMagnitude < 1e-06f) continue;
					float travelDist = h.distance + bias;
					if (IsFinite(travelDist) && travelDist < best) { best = travelDist; hit = h; probe = sp; }
				}
			}
			if (probe != null) travel = best;
			return probe != null;
		}


		/// <summary>
		/// 连续 Hull 支持扫射：先用方向支持点射出原始 hull 边界，再用找到的法线重算一次，收敛到沿运动方向最先接近的凸壳点。
		/// </summary>
		private int SweepHull(ShapeProbe sp, Vector3 center, Quaternion worldRot, Vector3 dir, float dist, out float travelOffset)
		{
			// Each ray starts 2 mm ahead of the hull point along the motion; travelOffset adds
			// that 2 mm back to the reported distance.
			travelOffset = 0.002f;
			var hull = sp.HullPoints;
			var inv = Quaternion.Inverse(worldRot);
			float castDist = dist + 0.002f;
			// The motion direction is taken into hull-local space to pick the hull vertex that
			// leads the motion.
			var support = SupportLocal(hull, inv * dir);
			int n = Physics.RaycastNonAlloc(center + worldRot * support + dir * 0.002f, dir, _castHits, castDist, _mask, QueryTriggerInteraction.Ignore);
			// PickBest also records any starting overlaps into _overlapColliders.
			PickBest(n, out var best, out float bestD);
			// The lowest point along gravity can reach a floor before the point that leads the motion.
			var low = SupportLocal(hull, inv * Physics.gravity.normalized);
			n = Physics.RaycastNonAlloc(center + worldRot * low + dir * 0.002f, dir, _castHits, castDist, _mask, QueryTriggerInteraction.Ignore);
			if (PickBest(n, out var bestLow, out float dLow) && dLow < bestD) { best = bestLow; bestD = dLow; support = low; }
			// Neither ray hit anything.
			if (bestD == float.MaxValue) return 0;
			// 一次法线更新。只有重算出的支持向量明显不同才再射一次。
			var motionLocal = inv * dir;
			var normalLocal = inv * -best.normal;
			// Refinement is skipped when the surface faces almost straight back at the motion
			// (within about 2.6 degrees), because the support point would not change.
			if (Vector3.Dot(normalLocal, motionLocal) < 0.999f)
			{
				var refined = SupportLocal(hull, normalLocal);
				if ((refined - support).sqrMagnitude > 1e-08f)
				{
					n = Physics.RaycastNonAlloc(center + worldRot * refined + dir * 0.002f, dir, _castHits, castDist, _mask, QueryTriggerInteraction.Ignore);
					if (PickBest(n, out var bestRefined, out float dRefined) && dRefined < bestD) { best = bestRefined; support = refined; }
				}
			}
			// Resolve reads this to place a hull probe, so it must run before the next sweep
			// overwrites it. It is the hull point whose ray gave the winning hit, so Resolve puts
			// that point on the hit.
			sp.LastSupportLocal = support;
			// Sweep reads exactly one hit from index 0.
			_castHits[0] = best;
			return 1;
		}

		/// <summary>
		/// Finds the nearest usable hit among the first count entries of _castHits, with the same
		/// filters as Sweep. Returns false with distance float.MaxValue when there is none.
		/// </summary>
		private bool PickBest(int count, out RaycastHit bestHit, out float bestDistance)
		{
			bestHit = default(RaycastHit);
			bestDistance = float.MaxValue;
			for (int j = 0; j < count; j++)
			{
				var h = _castHits[j];
				if (h.collider == null || IsIgnored(h.collider)) continue;
				if (h.distance <= 0f || !IsFinite(h.distance)) { if (!_overlapColliders.Contains(h.collider)) _overlapColliders.Add(h.collider); continue; }
				if (!IsFinite(h.point) || !IsFinite(h.normal) || h.point.sqrMagnitude < 1e-06f || h.normal.sqrMagnitude < 1e-06f) continue;
				if (h.distance < bestDistance) { bestDistance = h.distance; bestHit = h; }
			}
			return bestDistance < float.MaxValue;
		}

		/// <summary>
		/// Returns the hull point with the largest dot product along localDir; the first one wins
		/// ties. Hull {(1,0,0),(0,2,0)} with dir up gives (0,2,0). An empty hull gives the zero
		/// vector.
		/// </summary>
		private static Vector3 SupportLocal(Vector3[] hull, Vector3 localDir)
		{
			var result = Vector3.zero;
			float best = float.MinValue;
			for (int i = 0; i < hull.Length; i++)
			{
				float d = Vector3.Dot(hull[i], localDir);
				if (d > best) { best = d; result = hull[i]; }
			}
			return result;
		}

		/// <summary>
		/// For each probe in order, casts the 26 EmbedDirs from its centre with back-face hits on.
		/// A nearest hit whose normal points along the ray is an exit from inside a collider. One
		/// facing the ray (dot &lt; -0.2) is a surface whose penetration is the probe extent minus
		/// the centre's height above it. The largest front-face push wins, otherwise the shortest
		/// exit. The first probe that yields a push moves p and returns true.
		/// </summary>
		private bool PushOutOfGeometry(ref Vector3 p, Quaternion rot, Vector3 motionDir)
		{
			// queriesHitBackfaces is a global setting, so it is saved and restored in finally,
			// including when an exception occurs.
			bool hitBackup = Physics.queriesHitBackfaces;
			Physics.queriesHitBackfaces = true;
			try
			{
				for (int s = 0; s < _probes.Count; s++)
				{
					var sp = _probes[s];
					var center = sp.WorldCenter(p, rot);
					var worldRot = sp.WorldRotation(rot);
					float boundR = sp.BoundingRadius();
					// Ray length for a probe, e.g. bounding radius 0.3 gives 1.1.
					float maxRay = boundR * 2f + 0.5f;
					float bestPush = 0f;
					Vector3 bestDir = Vector3.zero;
					float nearestDist = float.MaxValue;
					float nearestExtent = 0f;
					Vector3 nearestDir = Vector3.zero;
					for (int i = 0; i < EmbedDirs.Length; i++)
					{
						var d = EmbedDirs[i];
						int n = Physics.RaycastNonAlloc(center, d, _embedHits, maxRay, _mask, QueryTriggerInteraction.Ignore);
						bool haveHit = false;
						RaycastHit nearest = default(RaycastHit);
						for (int j = 0; j < n; j++)
						{
							var h = _embedHits[j];
							if (h.collider == null || IsIgnored(h.collider) || !IsFinite(h.distance) || h.distance <= 0f) continue;
							if (!haveHit || h.distance < nearest.distance) { haveHit = true; nearest = h; }
						}
						if (haveHit)
						{
							float dot = Vector3.Dot(nearest.normal, d);
							if (dot > 0f)
							{
							// Exits pointing back against the motion count at half distance. A 0.4
							// exit backward scores 0.2 and beats a 0.3 exit forward.
							float push = Vector3.Dot(d, -motionDir) > 0f ? nearest.distance * 0.5f : nearest.distance;
							if (push < nearestDist) { nearestDist = push; nearestExtent = nearest.distance; nearestDir = d; }
						}
						else if (dot < -0.2f)
						{
							var normal = nearest.normal;
							// signed is the centre's height above the hit plane, so extent minus
							// signed is the overlap, e.g. extent 0.25 and signed 0.1 give 0.15.
							float signed = Vector3.Dot(center - nearest.point, normal);
							float extent = sp.Support(-normal, worldRot);
							float push = extent - signed;
							if (push > bestPush) { bestPush = push; bestDir = normal; }
						}
					}
					}
					if (bestPush > 0f)
					{
						// Adds a 1 cm margin and caps the move at bounding radius + 0.01.
						float push = Mathf.Min(bestPush + 0.01f, boundR + 0.01f);
						p = p + bestDir * push;
						PushCount++;
						PushMax = Mathf.Max(PushMax, push);
						PushSumY += bestDir.y * push;
						return true;
					}
					if (nearestDist < float.MaxValue)
					{
						float candExtent = sp.Support(-nearestDir, worldRot);
						// Moves past the exit plus the probe's extent, e.g. exit 0.2 and extent
						// 0.25 give 0.46.
						float push = Mathf.Min(nearestExtent, maxRay) + candExtent + 0.01f;
						p = p + nearestDir * push;
						PushCount++;
						PushMax = Mathf.Max(PushMax, push);
						PushSumY += nearestDir.y * push;
						return true;
					}
				}
				return false;
			}
			catch (Exception) { return false; }
			finally { Physics.queriesHitBackfaces = hitBackup; }
		}

		/// <summary>
		/// Moves p out of every collider overlapping each probe's bounding sphere (enlarged by
		/// ClearanceMax). It uses Physics.ComputePenetration on the probe's source collider at the
		/// item pose, and TryClosestPointPush when that finds nothing. Each push is capped at 2 x
		/// bounding radius + 0.5, and the total over all pushes at 5 m. rot is never changed.
		/// </summary>
		private bool Depenetrate(ref Vector3 p, ref Quaternion rot)
		{
			float total = 0f;
			bool changed = false;
			for (int pass = 0; pass < _probes.Count; pass++)
			{
				var sp = _probes[pass];
				if (sp.Source == null) continue;
				var probeCenter = sp.WorldCenter(p, rot);
				int count = Physics.OverlapSphereNonAlloc(probeCenter, sp.BoundingRadius() + ClearanceMax, _overlapHits, _mask, QueryTriggerInteraction.Ignore);
				for (int i = 0; i < count; i++)
				{
					var other = _overlapHits[i];
					if (other == null || IsIgnored(other)) continue;
					var center = sp.WorldCenter(p, rot);// 上一候选推离已移动探针中心，求穿透必须用当前状态
					// skin is the probe's contact offset plus the global default contact offset,
					// added so the item ends just clear of the surface.
					float skin = sp.ContactOffset + Physics.defaultContactOffset;
					// Exact-pose penetration keeps the item's local center offset. Base centers must never be used here.
					var poseP = p + rot * sp.LocalPosePosition;
					var poseRot = rot * sp.LocalPoseRotation;
					Vector3 dir;
					float push;
					if (Physics.ComputePenetration(sp.Source, poseP, poseRot, other, other.transform.position, other.transform.rotation, out Vector3 dirN, out float range)
						&& IsFinite(dirN) && IsFinite(range) && range > 0f)
					{
						float overlapExtent = 1f;
						if (sp.Shape == CastShape.Box)
						{
							var ax = rot * Vector3.right;
							var ay = rot * Vector3.up;
							var az = rot * Vector3.forward;
							// For a box the skin is scaled by the sum of |dot| with the item's
							// axes: 1 along an axis, about 1.73 along a diagonal.
							overlapExtent = Mathf.Abs(Vector3.Dot(dirN, ax)) + Mathf.Abs(Vector3.Dot(dirN, ay)) + Mathf.Abs(Vector3.Dot(dirN, az));
						}
						dir = dirN;
						push = range + skin * Mathf.Max(1f, overlapExtent) + 0.002f;
					}
					else if (!TryClosestPointPush(sp, rot, other, center, skin, out dir, out push)) continue;
					float maxPush = sp.BoundingRadius() * 2f + 0.5f;
					if (push > maxPush) push = maxPush;
					if (total + push > 5f) push = Mathf.Max(0f, 5f - total);
					if (push <= 0f) continue;
					p = p + dir * push;
					total += push;
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// Uses the closest surface point. From inside, the push is distance + extent + skin + 2 mm
		/// outward. From outside, the direction points away from the collider and the push is
		/// extent + skin + 2 mm - distance, e.g. 0.25 + 0.02 + 0.002 - 0.1 = 0.172. Returns false
		/// when no positive push results.
		/// </summary>
		private bool TryClosestPointPush(ShapeProbe sp, Quaternion rot, Collider other, Vector3 center, float skin, out Vector3 dir, out float push)
		{
			dir = Vector3.zero;
			push = 0f;
			if (!TryClosestExit(other, center, sp.BoundingRadius(), out var exit, out bool inside)) return false;
			var outward = exit - center;
			float distance = outward.magnitude;
			if (distance <= 1e-04f) return false;
			dir = outward / distance;
			if (!inside) dir = -dir;
			float extent = sp.Support(-dir, sp.WorldRotation(rot));
			push = inside ? distance + extent + skin + 0.002f : extent + skin + 0.002f - distance;
			return push > 0f;
		}

		/// <summary>
		/// Collider.ClosestPoint returns the query point itself when that point is inside, which is
		/// how inside is detected. From inside, six points one radius out along the axes are
		/// queried, and the surface point nearest the centre is kept. Any exception disables this
		/// path for all instances.
		/// </summary>
		private static bool TryClosestExit(Collider other, Vector3 center, float radius, out Vector3 exit, out bool inside)
		{
			exit = center;
			inside = true;
			if (_closestPointUnsupported || !SupportsClosestPoint(other)) return false;
			try
			{
				exit = other.ClosestPoint(center);
				inside = (exit - center).sqrMagnitude <= 1e-08f;
				if (!inside) return true;
				float best = float.MaxValue;
				for (int i = 0; i < 6; i++)
				{
					var probe = center + AxisOffset(i) * radius;
					var candidate = other.ClosestPoint(probe);
					if ((candidate - probe).sqrMagnitude <= 1e-08f) continue;
					var offset = candidate - center;
					float score = offset.sqrMagnitude;
					if (score < best) { best = score; exit = candidate; }
				}
				return best < float.MaxValue;
			}
			catch (Exception) { _closestPointUnsupported = true; return false; }
		}

		/// <summary>
		/// Limits ClosestPoint queries to the collider types Unity supports for it: box, sphere,
		/// capsule and convex mesh.
		/// </summary>
		private static bool SupportsClosestPoint(Collider c)
			=> c is BoxCollider || c is SphereCollider || c is CapsuleCollider ||
				(c is MeshCollider mesh && mesh != null && mesh.convex);

		private static Vector3 AxisOffset(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.left :
			i == 2 ? Vector3.up : i == 3 ? Vector3.down : i == 4 ? Vector3.forward : Vector3.back;
		/// <summary>
		/// Handles one sweep hit. It records the impact unless it is a duplicate, snaps the item
		/// onto the surface, applies restitution and Coulomb friction, damps spin, updates contact
		/// and rest state, and evaluates the mode's stop rule. Returns true to end the run.
		/// </summary>
		private bool Resolve(ref Vector3 p, ref Quaternion rot, ref Vector3 v, ref Vector3 w, RaycastHit hit, ShapeProbe probe, Quaternion castRot, float t, Vector3 seg, SimMode mode)
		{
			var normal = hit.normal;
			var other = hit.collider;
			var otherRb = other.attachedRigidbody;
			var otherVel = otherRb != null ? otherRb.linearVelocity : Vector3.zero;
			// Relative speed against a moving body's velocity; it is stored as the impact speed
			// and compared with the stop thresholds.
			float rbSpeed = (v - otherVel).magnitude;
			int layer = other.gameObject.layer;
			// A duplicate is the same collider within 0.15 s, normals within about 8 degrees (dot
			// > 0.99), and relative speed under 1. It is not recorded and does not count toward
			// the bounce cap, but it still refreshes the last-impact state.
			bool duplicate = other == _lastImpactCollider && t - _lastImpactTime < 0.15f
				&& Vector3.Dot(normal, _lastImpactNormal) > 0.99f && rbSpeed < 1.0f;
			_lastImpactCollider = other; _lastImpactNormal = normal; _lastImpactTime = t;
			if (!duplicate)
			{
					Impacts.Add(new SimImpact { Point = hit.point, Normal = normal, Layer = layer, Speed = rbSpeed, Time = t });
				BounceCount++;
			}

			var frame = probe.WorldRotation(castRot);
			// Clearance is twice the contact offset, clamped to [0.005, 0.02]; an offset of 0.01
			// gives 0.02.
			float clearance = Mathf.Clamp(2f * Mathf.Max(Physics.defaultContactOffset, Mathf.Max(0f, hit.collider.contactOffset)), 0.005f, ClearanceMax);
			var before = p;
			if (probe.Shape == CastShape.Hull)
			{
				// For a hull, the vertex whose ray produced the hit is put on the hit point, plus
				// clearance along the normal.
				var actualCenter = castRot * probe.LocalCenter + frame * probe.LastSupportLocal;
				p = hit.point - actualCenter + normal * clearance;
			}
			else
			{
				// For other shapes, the probe centre is placed support + clearance above the hit
				// point along the normal, e.g. 0.22 for a 0.2 sphere.
				float support = probe.Support(normal, frame);
				p = hit.point - castRot * probe.LocalCenter + normal * (support + clearance);
			}
			// A snap farther than the segment plus 2 x bounding radius + 0.5 is rejected, and the
			// integrated p is kept.
			float maxPush = seg.magnitude + probe.BoundingRadius() * 2f + 0.5f;
			if (IsFinite(p) && (p - before).sqrMagnitude <= maxPush * maxPush) before = p;
			else p = before;

			float velocityNormal = Vector3.Dot(v, normal);
			var velocityNormalComponent = velocityNormal * normal;
			var tangent = v - velocityNormalComponent;
			float bounce = CombineValue(probe.Bounciness, probe.BounceCombine,
				GameUtil.GetHitBounciness(hit.collider), GameUtil.GetHitBounceCombine(hit.collider));
			// Unity 只有在相对法向速度跨过 bounceThreshold 后才把 bounciness 纳入求解。
			if (bounce > 0f && velocityNormal >= -_bounceThreshold) bounce = 0f;
			float friction = CombineValue(probe.Friction, probe.FrictionCombine,
				GameUtil.GetHitFriction(hit.collider), GameUtil.GetHitFrictionCombine(hit.collider));
			float staticFriction = CombineValue(probe.StaticFriction, probe.FrictionCombine,
				GameUtil.GetHitStaticFriction(hit.collider), GameUtil.GetHitFrictionCombine(hit.collider));
			if (staticFriction < friction) staticFriction = friction;
			// The normal impulse is a velocity change. With vn -4 and bounce 0.5 it is 6, leaving
			// +2 along the normal.
			float normalImpulse = (1f + bounce) * Mathf.Max(0f, -velocityNormal);
			float tangentSpeed = tangent.magnitude;
			if (tangentSpeed > 1e-04f)
			{
				// Static friction applies when tangential speed is at most mu_s x impulse. The
				// applied amount is capped at the tangential speed, so friction never reverses the
				// slide. Tangent 3, impulse 6, mu_s 0.6: 3 <= 3.6, so the slide stops.
				float frictionImpulse = (tangentSpeed <= staticFriction * normalImpulse ? staticFriction : friction) * normalImpulse;
				float applied = Mathf.Min(frictionImpulse, tangentSpeed);
				tangent -= tangent / tangentSpeed * applied;
			}
			// When bounce is zero, the normal component is removed entirely, including when the
			// item is moving away from the surface.
			v = tangent - bounce * velocityNormalComponent;
			// Basketball rule: on a static surface whose normal is within about 11.5 degrees of
			// horizontal, horizontal speed is scaled and yFall is subtracted from vertical speed.
			if (_basketball != null && hit.collider != null && hit.collider.attachedRigidbody == null
				&& Mathf.Abs(Vector3.Dot(normal, Vector3.up)) < 0.2f)
			{
				v = new Vector3(v.x * _basketballXzLoss, v.y - _basketballYFall, v.z * _basketballXzLoss);
			}
			// Every resolved contact, duplicates included, keeps 60% of the spin.
			w *= 0.60f;

			_contactSupports = CanHold(normal, staticFriction);
			_lastContactTime = t;
			// A rest candidate needs a holding slope and speed below _sleepSpeed. Any other
			// contact ends the current streak.
			bool candidateRest = _contactSupports && v.sqrMagnitude < _sleepSpeed * _sleepSpeed;
			if (candidateRest) { if (_restSince < 0f) _restSince = t; }
			else _restSince = -1f;
			bool stop;
			switch (mode)
			{
				// Each mode decides whether this contact ends the run. The returned RestPoint is
				// the hit point, not the snapped position.
				case SimMode.FirstAnyImpact: stop = rbSpeed > _stopRule.MinSpeed; break;
				case SimMode.FirstTerrainImpact: stop = GameUtil.IsTerrainLayer(layer); break;
				case SimMode.FirstWarpImpact: stop = GameUtil.IsTerrainLayer(layer) && rbSpeed > _stopRule.MinSpeed && t > _stopRule.MinTime && t < _stopRule.MaxTime; break;
				default: stop = false; break;
			}
			if (stop)
			{
				StopReason = mode == SimMode.FirstTerrainImpact ? "地形种植" : "撞击消耗";
				RestPoint = hit.point; TotalTime = t; return true;
			}
			// 虚拟弹跳上限：达到上限即视为已静止。
			if (BounceCount >= _bounceCap)
			{
				StopReason = "弹跳上限"; RestPoint = p; Rested = true; TotalTime = t; return true;
			}
			return false;
		}

		/// <summary>
		/// Normals with y &lt;= 0.02 (walls and overhangs) never hold. Otherwise the slope holds
		/// when tan(angle) &lt;= mu_s. With mu_s 0.6, 30 degrees holds (0.5 &lt;= 0.52) and 35
		/// degrees does not.
		/// </summary>
		private static bool CanHold(Vector3 n, float staticFriction)
		{
			if (n.y <= 0.02f) return false;
			float tangent = Mathf.Sqrt(Mathf.Max(0f, 1f - n.y * n.y));
			return tangent <= staticFriction * n.y;
		}

		/// <summary>
		/// Uses the combine mode with higher priority, ordered Average &lt; Minimum &lt; Multiply
		/// &lt; Maximum. Example: 0.6 Average with 0.2 Minimum gives 0.2.
		/// </summary>
		internal static float CombineValue(float a, PhysicsMaterialCombine modeA, float b, PhysicsMaterialCombine modeB)
		{
			switch (HigherPriority(modeA, modeB))
			{
				case PhysicsMaterialCombine.Minimum: return Mathf.Min(a, b);
				case PhysicsMaterialCombine.Multiply: return a * b;
				case PhysicsMaterialCombine.Maximum: return Mathf.Max(a, b);
				default: return (a + b) * 0.5f;
			}
		}
		internal static PhysicsMaterialCombine HigherPriority(PhysicsMaterialCombine a, PhysicsMaterialCombine b)
		{
			return Priority(a) < Priority(b) ? b : a;
		}
		private static int Priority(PhysicsMaterialCombine m)
		{
			switch (m)
			{
				case PhysicsMaterialCombine.Minimum: return 1;
				case PhysicsMaterialCombine.Multiply: return 2;
				case PhysicsMaterialCombine.Maximum: return 3;
				default: return 0;
			}
		}

		/// <summary>
		/// Takes item.colliders, or all child colliders when that is empty. Disabled, trigger and
		/// inactive ones are dropped. Returns false when no probe remains, which Simulate treats as
		/// a failed run.
		/// </summary>
		private bool BuildProbes(Item item)
		{
			_probes.Clear();
			var cols = item.colliders;
			if (cols == null || cols.Length == 0) cols = item.GetComponentsInChildren<Collider>(true);
			if (cols == null) return false;
			var root = item.transform;
			for (int k = 0; k < cols.Length; k++)
			{
				var c = cols[k];
				if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
				var probe = BuildProbe(c, root);
				if (probe != null) _probes.Add(probe);
			}
			return _probes.Count > 0;
		}

		/// <summary>
		/// Expresses the collider relative to the item root. LocalCenter includes the collider's
		/// own centre offset. LocalPosePosition/Rotation are the bare transform, which
		/// ComputePenetration needs.
		/// </summary>
		private static ShapeProbe BuildProbe(Collider c, Transform root)
		{
			var inv = Quaternion.Inverse(root.rotation);
			var probe = new ShapeProbe
			{
				Source = c,
				LocalCenter = inv * (c.transform.TransformPoint(CenterOf(c)) - root.position),
				LocalRotation = inv * c.transform.rotation,
				LocalPosePosition = inv * (c.transform.position - root.position),
				LocalPoseRotation = inv * c.transform.rotation,
			};
			var scale = c.transform.lossyScale;
			var abs = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
			if (c is SphereCollider sphere)
			{
				probe.Shape = CastShape.Sphere;
				// A sphere's radius is scaled by the largest absolute axis scale.
				probe.Radius = sphere.radius * Mathf.Max(abs.x, Mathf.Max(abs.y, abs.z));
			}
			else if (c is CapsuleCollider capsule)
			{
				probe.Shape = CastShape.Capsule;
				probe.CapDirection = capsule.direction;
				// A capsule's radius is scaled by the larger of the two off-axis scales, and its
				// height by the axis scale but never below 2r. Direction Y, scale (2,1,1), r 0.5,
				// h 2 gives r 1, h 2.
				float side = capsule.direction == 0 ? Mathf.Max(abs.y, abs.z) : capsule.direction == 2 ? Mathf.Max(abs.x, abs.y) : Mathf.Max(abs.x, abs.z);
				probe.CapRadius = capsule.radius * side;
				probe.CapHeight = Mathf.Max(probe.CapRadius * 2f, capsule.height * abs[capsule.direction]);
			}
			else if (c is BoxCollider box)
			{
				probe.Shape = CastShape.Box;
				probe.BoxHalf = new Vector3(Mathf.Abs(box.size.x) * 0.5f * abs.x, Mathf.Abs(box.size.y) * 0.5f * abs.y, Mathf.Abs(box.size.z) * 0.5f * abs.z);
			} else {
				float rOther;
				var center = Vector3.zero;
				Vector3[] hull = null;
				if (c is MeshCollider mesh && mesh.sharedMesh != null)
				{
					var bounds = mesh.sharedMesh.bounds;
					var scaled = Vector3.Scale(bounds.extents, abs);
					// Average of the scaled extents, e.g. (0.1,0.2,0.3) gives 0.2.
					rOther = (Mathf.Abs(scaled.x) + Mathf.Abs(scaled.y) + Mathf.Abs(scaled.z)) / 3f;
					center = bounds.center;
					hull = TryReadHull(mesh.sharedMesh, scale);
				}
				else
				{
					var b = c.bounds; var e = b.extents;
					rOther = (Mathf.Abs(e.x) + Mathf.Abs(e.y) + Mathf.Abs(e.z)) / 3f;
				}
				if (hull != null && hull.Length > 0)
				{
					probe.Shape = CastShape.Hull; probe.HullPoints = hull;
				}
				else
				{
					var le = GetLocalHalfExtents(c, abs);
					float lmin = Mathf.Min(le.x, Mathf.Min(le.y, le.z));
					float lmax = Mathf.Max(le.x, Mathf.Max(le.y, le.z));
					// Without a hull, a collider whose shortest half-extent is under 0.6 of its
					// longest becomes a box; (0.1,0.5,0.5) gives 0.2, so a box. Otherwise it
					// becomes a sphere with radius clamped to [0.03, 2].
					if (lmax > 0.01f && lmin / lmax < 0.6f) { probe.Shape = CastShape.Box; probe.BoxHalf = le; }
					else
					{
						probe.Shape = CastShape.Sphere;
						probe.Radius = Mathf.Clamp(rOther, 0.03f, 2f);
					}
					// LocalCenter is recomputed from the mesh bounds centre; for non-mesh
					// colliders that centre is zero.
					probe.LocalCenter = Quaternion.Inverse(root.rotation) * (c.transform.TransformPoint(center) - root.position);
				}
			}
			var material = c.attachedRigidbody != null ? c.material : c.sharedMaterial;
			probe.ContactOffset = Mathf.Max(0f, c.contactOffset);
			if (material != null)
			{
				// Static friction is kept at least equal to dynamic friction. Without a material,
				// friction is 0.6 with no bounce, and the combine modes keep their default enum
				// value.
				probe.Bounciness = Mathf.Clamp01(material.bounciness);
					probe.Friction = Mathf.Max(0f, material.dynamicFriction);
					probe.StaticFriction = Mathf.Max(probe.Friction, Mathf.Max(0f, material.staticFriction));
				probe.BounceCombine = material.bounceCombine;
				probe.FrictionCombine = material.frictionCombine;
			}
			else
			{
				probe.Bounciness = 0f;
				probe.Friction = 0.6f;
				probe.StaticFriction = 0.6f;
			}
			return probe;
		}

		/// <summary>Collider 局部安全半范围。</summary>
		private static Vector3 GetLocalHalfExtents(Collider c, Vector3 abs)
		{
			if (c is MeshCollider mesh && mesh.sharedMesh != null)
				return Vector3.Scale(mesh.sharedMesh.bounds.extents, abs);
			return c.bounds.extents;
		}

		/// <summary>
		/// Unreadable meshes return null without a cache entry. The key holds the exact lossyScale,
		/// so each distinct scale gets its own scaled copy.
		/// </summary>
		private static Vector3[] TryReadHull(Mesh mesh, Vector3 scale)
		{
			if (mesh == null || !mesh.isReadable) return null;
			int id = mesh.GetInstanceID();
			var key = (id, scale);
			Vector3[] scaled;
			if (_scaledHullCache.TryGetValue(key, out scaled)) return scaled;
			var raw = ReadRawHull(mesh, id);
			if (raw == null) { _scaledHullCache[key] = null; return null; }
			scaled = new Vector3[raw.Length];
			for (int i = 0; i < raw.Length; i++) scaled[i] = Vector3.Scale(raw[i], scale);
			_scaledHullCache[key] = scaled;
			return scaled;
		}

		private const int MaxHullPoints = 256;
		/// <summary>
		/// Vertices are read and reduced once per mesh ID; an empty or failing read is cached as
		/// null.
		/// </summary>
		private static Vector3[] ReadRawHull(Mesh mesh, int id)
		{
			Vector3[] hull;
			if (_rawHullCache.TryGetValue(id, out hull)) return hull;
			Vector3[] raw = null;
			try { var v = mesh.vertices; if (v != null && v.Length > 0) raw = ReduceHull(v); } catch (Exception) { raw = null; }
			_rawHullCache[id] = raw;
			return raw;
		}

		/// <summary>
		/// Meshes with at most 256 vertices are returned as is, as the same array. Otherwise the
		/// extreme vertex in each of the 26 directions is kept, then every stride-th vertex until
		/// 256. 1000 vertices with 20 extremes give budget 236 and stride 4.
		/// </summary>
		private static Vector3[] ReduceHull(Vector3[] verts)
		{
			if (verts.Length <= MaxHullPoints) return verts;
			var present = new bool[verts.Length];
			int count = 0;
			for (int ax = -1; ax <= 1; ax++)
				for (int ay = -1; ay <= 1; ay++)
					for (int az = -1; az <= 1; az++)
					{
						if (ax == 0 && ay == 0 && az == 0) continue;
						var dir = new Vector3(ax, ay, az);
						int best = -1; float bestD = float.MinValue;
						for (int i = 0; i < verts.Length; i++)
						{
							float d = Vector3.Dot(verts[i], dir);
							if (d > bestD) { bestD = d; best = i; }
						}
						if (best >= 0 && !present[best]) { present[best] = true; count++; }
					}
			int budget = Mathf.Max(1, MaxHullPoints - count);
			int stride = Mathf.Max(1, (verts.Length - count) / budget);
			for (int i = 0; i < verts.Length && count < MaxHullPoints; i += stride)
				if (!present[i]) { present[i] = true; count++; }
			var reduced = new Vector3[count];
			// Kept vertices stay in their original order.
			for (int i = 0, n = 0; i < verts.Length && n < count; i++)
				if (present[i]) reduced[n++] = verts[i];
			return reduced;
		}

		/// <summary>
		/// Masks are cached per layer in a static dictionary shared by all instances.
		/// </summary>
		private static int MaskForLayer(int layer)
		{
			int cached;
			if (_maskCache.TryGetValue(layer, out cached)) return cached;
			cached = GameUtil.CollisionMaskForLayer(layer);
			_maskCache[layer] = cached;
			return cached;
		}

		private static Vector3 CenterOf(Collider c)
		{
			switch (c)
			{
				case SphereCollider sc: return sc.center;
				case CapsuleCollider cap: return cap.center;
				case BoxCollider bx: return bx.center;
				default: return Vector3.zero;
			}
		}

		/// <summary>
		/// The item and its children are always ignored; the owner is ignored only while
		/// _ignoreOwner is set.
		/// </summary>
		private bool IsIgnored(Collider col)
		{
			if (col == null) return true;
			var tr = col.transform;
			if (_item != null && (tr == _item.transform || tr.IsChildOf(_item.transform))) return true;
			if (_ignoreOwner && _owner != null && (tr == _owner.transform || tr.IsChildOf(_owner.transform))) return true;
			return IsLayerExcluded(col);
		}

		// 物体 rigidbody / 碰撞体自己的 include/exclude 层掩码。
		private bool IsLayerExcluded(Collider col)
		{
			// Tests the item's layer bit (layer 8 is bit 256) against the rigidbody's, then the
			// collider's, exclude and include masks. An include mask of zero excludes nothing.
			int layer = 1 << _itemLayer;
			var rb = col.attachedRigidbody;
			if (rb != null)
			{
				if (((int)rb.excludeLayers & layer) != 0) return true;
				if ((int)rb.includeLayers != 0 && ((int)rb.includeLayers & layer) == 0) return true;
			}
			if (((int)col.excludeLayers & layer) != 0) return true;
			if ((int)col.includeLayers != 0 && ((int)col.includeLayers & layer) == 0) return true;
			return false;
		}

		internal bool TryGetFirstTerrainImpact(out SimImpact impact)
		{
			// Returns the earliest recorded impact on a layer that GameUtil.IsTerrainLayer
			// accepts.
			for (int i = 0; i < Impacts.Count; i++) if (GameUtil.IsTerrainLayer(Impacts[i].Layer)) { impact = Impacts[i]; return true; }
			impact = default(SimImpact); return false;
		}
		internal bool TryGetFirstImpactAbove(float minSpeed, out SimImpact impact)
		{
			for (int i = 0; i < Impacts.Count; i++) if (Impacts[i].Speed > minSpeed) { impact = Impacts[i]; return true; }
			impact = default(SimImpact); return false;
		}

		internal bool TryFindBreakByVelocity(float breakTime, float breakVy, out Vector3 point)
		{
			for (int i = 0; i < Times.Count; i++)
			{
				// Tests the time of the previous sample, matching Simulate's t - dt check, so a
				// live stop and a later search agree.
				if ((i > 0 ? Times[i - 1] : 0f) > breakTime && Velocities[i].y < breakVy) { point = Path[i]; return true; }
			}
			point = default(Vector3); return false;
		}
		internal bool TryFindImpactInWindow(float minTime, float maxTime, float minVelocity, out SimImpact impact)
		{
			for (int i = 0; i < Impacts.Count; i++)
			{
				// Both time bounds and the speed bound are exclusive.
				var s = Impacts[i]; if (!GameUtil.IsTerrainLayer(s.Layer) || s.Speed <= minVelocity || s.Time <= minTime || s.Time >= maxTime) continue;
				impact = s; return true;
			}
			impact = default(SimImpact); return false;
		}
	}
}
