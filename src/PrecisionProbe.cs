/*
 * Predicts a throw by cloning the item into a stripped, semi-transparent physics copy, launching
 * it from the throw origin with the computed throw velocities, and letting the engine fly it.
 * Start builds the copy and resets all recorded state, Tick then advances the bookkeeping each
 * frame using Time.deltaTime, and Stop tears everything down. In the engine the copy does not
 * collide with items, other characters and rope segments, so SweepDynamics recreates contact with
 * those using sphere casts and hand-computed bounce and friction. Engine collisions reach
 * RecordImpact through a recorder component. A static collider set lets other code tell probe
 * colliders apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction;

// 精确探针：克隆被抛物体，在真实物理里逐帧飞行并记录轨迹、速度与冲击点。
internal sealed class PrecisionProbe
{
    /// <summary>
    /// Caps the samples kept in Path, Velocities and Times. Ticks past the cap still advance the
    /// flight but append nothing.
    /// </summary>
    private const int MaxTrailPoints = 12000;
    /// <summary>
    /// Seconds of flight after which Tick gives up, setting TimedOut and finishing at the current
    /// position.
    /// </summary>
    private const float MaxFlightTime = 60f;

    /// <summary>
    /// Path, Velocities and Times are parallel lists with one entry per sample. Index 0 is the
    /// launch state at time 0.
    /// </summary>
    internal readonly List<Vector3> Path = new List<Vector3>(256);
    internal readonly List<Vector3> Velocities = new List<Vector3>(256);
    internal readonly List<float> Times = new List<float>(256);
    internal readonly List<SimImpact> Impacts = new List<SimImpact>(8);
    /// <summary>
    /// Set by Finish. For impact-driven stops it is the contact point rather than the body
    /// position.
    /// </summary>
    internal Vector3 RestPoint;
    internal bool Rested;
    internal bool Finished;
    internal bool TimedOut;
    internal bool Destroyed;
    internal float FlightTime;

    /// <summary>
    /// The probe object exists from a successful Start until Stop, and that includes the frozen
    /// state after Finish.
    /// </summary>
    internal bool IsActive { get { return _probe != null; } }

    // 探针当前位置
    internal bool TryGetCurrentPosition(out Vector3 position)
    {
        // The transform is checked first, and the rigidbody position is a fallback.
        if (_probe != null) { position = _probe.transform.position; return true; }
        if (_rig != null) { position = _rig.position; return true; }
        position = default;
        return false;
    }
    // 碰撞体是否属于某个探针（求解器排除探针自身）
    internal static bool IsProbeCollider(Collider col) { return col != null && ProbeColliders.Contains(col); }

    // 用抛这一瞬的真实变换 + 引擎公式填初速。碰撞体与 item 相同。
    internal bool Start(Item item, Character owner, Vector3 lookDir, float chargeForce, StopRule stopRule = default, float stopTime = 0f)
    {
        // Stop runs first so a failed Start leaves no previous probe, ignore pairs or samples
        // behind.
        Stop();
        if (item == null || lookDir.sqrMagnitude < 1e-6f) { return false; }
        int itemId = item.GetInstanceID();
        // This is a static back-off. After CreateProbe fails for an item, the same item is refused
        // for 2 s of unscaled time by every probe instance.
        if (itemId == _failedItemId && Time.unscaledTime < _retryAt) { return false; }
        if (!CreateProbe(item)) { _failedItemId = itemId; _retryAt = Time.unscaledTime + 2f; return false; }
        _stopRule = stopRule;
        // 单目标模式：到该时刻就停
        _stopTime = stopTime > 0.01f ? stopTime : float.PositiveInfinity;
        _owner = owner;
        _ignoreRefreshTimer = 0f;
        _basketball = item.GetComponentInChildren<Basketball>(true);
        if (_basketball != null)
        {
            // The bounce parameters are copied now because Stop clears the reference and
            // RecordImpact needs them on every wall hit.
            _basketballXzLoss = _basketball.xzBounceLoss;
            _basketballYFall = _basketball.yFall;
        }
        Vector3 linear = GameUtil.ComputeThrowVelocity(item, lookDir, chargeForce);
        Vector3 angular = GameUtil.ComputeThrowAngularVelocity(item, lookDir, chargeForce);
        _destroyTimer = 0f;
        _slowTimer = 0f;
        Vector3 position = GameUtil.ThrowOrigin(item);
        Quaternion rotation = item.transform.rotation;
        // The pose is set before activation so that ComputeSweepShape measures collider bounds at
        // the throw position and orientation.
        _probe.transform.SetPositionAndRotation(position, rotation);
        _probe.SetActive(true);
        ComputeSweepShape();
        // This registers every current item, character and rope segment in _ignoreCtx, building
        // the sweep mask and collider set that SweepDynamics casts against.
        IgnoreExistingDynamics(_probe.GetComponentsInChildren<Collider>(true), owner, null, _ignoreCtx);
        // The thrown item's own colliders leave the sweep set, so the probe is never swept against
        // the object it copies.
        ExcludeHeldItem(item);
        _rig.position = position;
        _rig.rotation = rotation;
        _prevPos = position;
        // Pushes the transform changes into the physics scene before the body is woken and given
        // velocity.
        Physics.SyncTransforms();
        _rig.detectCollisions = true;
        // 解除 kinematic 并显式 WakeUp，防止探针一开始就处于睡眠
        _rig.isKinematic = false;
        _rig.WakeUp();
        _rig.linearVelocity = linear;
        _rig.angularVelocity = angular;
        if (Cfg.DebugLog != null && Cfg.DebugLog.Value)
        {
            UltimatePredictionPlugin.Log?.LogInfo($"[UP] 精确探针启动 位置={position.ToString("F2")} 睡眠阈值={_rig.sleepThreshold.ToString("F4")} 碰撞体={_probeColliderCount}");
        }
        // Runs after IgnoreExistingDynamics. That call skips the owner entirely, so the owner is
        // handled only by this temporary, reversible ignore.
        BeginOwnerIgnore(owner);
        Path.Clear();
        Velocities.Clear();
        Times.Clear();
        Impacts.Clear();
        Path.Add(position);
        Velocities.Add(linear);
        Times.Add(0f);
        // Counts samples toward MaxTrailPoints. It starts at 1 for the launch sample.
        _trailPoints = 1;
        FlightTime = 0f;
        Rested = false;
        Finished = false;
        TimedOut = false;
        Destroyed = false;
        return true;
    }

    // 投掷体起于玩家躯干：临时忽略探针与抛掷者的碰撞，满 0.5s 或探针停下就恢复。
    private readonly List<KeyValuePair<Collider, Collider>> _ownerIgnores = new List<KeyValuePair<Collider, Collider>>();
    private float _ownerIgnoreTimer;
    /// <summary>
    /// Ignores every probe/owner collider pair for 0.5 s, so a probe spawned inside the thrower's
    /// body is not pushed out. Pairs that were already ignored are not recorded, so restoring them
    /// later cannot undo an ignore the game set up.
    /// </summary>
    private void BeginOwnerIgnore(Character owner)
    {
        _ownerIgnores.Clear();
        _ownerIgnoreTimer = 0f;
        if (owner == null || _probe == null) { return; }
        Collider[] mine = _probe.GetComponentsInChildren<Collider>(true);
        // Unlike the probe side, this search includes only active children.
        Collider[] theirs = owner.GetComponentsInChildren<Collider>();
        for (int i = 0; i < mine.Length; i++)
        {
            if (mine[i] == null) { continue; }
            for (int j = 0; j < theirs.Length; j++)
            {
                if (theirs[j] == null || mine[i] == theirs[j]) { continue; }
                // 保留原本就不碰撞的配对，Stop 时不会把游戏原有忽略关系清掉
                if (Physics.GetIgnoreCollision(mine[i], theirs[j])) { continue; }
                Physics.IgnoreCollision(mine[i], theirs[j], true);
                _ownerIgnores.Add(new KeyValuePair<Collider, Collider>(mine[i], theirs[j]));
            }
        }
        _ownerIgnoreTimer = 0.5f;
    }
    /// <summary>
    /// Counts the 0.5 s window down with frame time. When it expires, it re-enables engine
    /// collision for every recorded pair that still exists.
    /// </summary>
    private void UpdateOwnerIgnore()
    {
        if (_ownerIgnoreTimer <= 0f) { return; }
        _ownerIgnoreTimer -= Time.deltaTime;
        if (_ownerIgnoreTimer > 0f) { return; }
        for (int i = 0; i < _ownerIgnores.Count; i++)
        {
            Collider a = _ownerIgnores[i].Key;
            Collider b = _ownerIgnores[i].Value;
            if (a != null && b != null) { Physics.IgnoreCollision(a, b, false); }
        }
        _ownerIgnores.Clear();
    }

    internal void Tick()
    {
        // Runs before the Finished check, so the owner ignores still expire on schedule after the
        // probe has stopped.
        UpdateOwnerIgnore();
        if (_probe == null || _rig == null || Finished) { return; }
        _ignoreRefreshTimer += Time.deltaTime;
        // Every 0.5 s, dynamic objects that appeared since launch are picked up. The handled set
        // in _ignoreCtx skips objects already processed.
        if (_ignoreRefreshTimer >= 0.5f)
        {
            _ignoreRefreshTimer = 0f;
            IgnoreExistingDynamics(_probe.GetComponentsInChildren<Collider>(true), _owner, null, _ignoreCtx);
        }
        FlightTime += Time.deltaTime;
        Vector3 pos = _rig.position;
        Vector3 vel = _rig.linearVelocity;
        // 动态物体（玩家/道具/绳索）与探针互相忽略碰撞，必须单独扫掠。
        SweepDynamics(ref pos, ref vel);

        if (_trailPoints < MaxTrailPoints)
        {
            Path.Add(pos);
            Velocities.Add(vel);
            Times.Add(FlightTime);
            _trailPoints++;
        }
        // The stored position becomes the start of the next tick's sweep.
        _prevPos = pos;

        // Catches a Finish triggered inside SweepDynamics, so no further stop rules run on a
        // frozen probe.
        if (Finished) { return; }

        // 事件停：到达目标时刻时把探针停在那一刻
        if (FlightTime >= _stopTime) { Finish(pos, false); return; }

        if (FlightTime >= MaxFlightTime)
        {
            TimedOut = true;
            Finish(pos, false);
            return;
        }

        // 速度规则：过了最短时间后竖直速度低于阈值就停在该处
        if (_stopRule.Mode == SimMode.FirstVelocityBreak
            && _stopRule.HasBreakVy
            && FlightTime - Time.deltaTime > _stopRule.MinTime
            && vel.y < _stopRule.BreakVy)
        {
            Finish(pos, false);
            return;
        }

        // 静止判定：
        //   1) rb.IsSleeping()——引擎已判定睡眠：立刻停
        //   2) 速度很低持续 1.2s
        if (FlightTime > 0.15f)
        {
            if (_rig.IsSleeping())
            {
                Finish(pos, true);
                return;
            }
            // The threshold 1e-2 on squared speed means below 0.1 m/s. Any faster tick resets the
            // 1.2 s counter.
            if (vel.sqrMagnitude < 1e-2f)
            {
                _slowTimer += Time.deltaTime;
                if (_slowTimer > 1.2f)
                {
                    Finish(pos, true);
                    return;
                }
            }
            else
            {
                _slowTimer = 0f;
            }
        }

        // 高度越界持续 2s 视为已销毁
        float y = pos.y;
        // The bounds are -2000 and 4000. Returning inside them resets the 2 s counter, so only a
        // continuous stay outside sets Destroyed.
        if (y < -2000f || y > 4000f)
        {
            _destroyTimer += Time.deltaTime;
            if (_destroyTimer > 2f)
            {
                Destroyed = true;
                Finish(pos, false);
                return;
            }
        }
        else
        {
            _destroyTimer = 0f;
        }
    }

    internal void Stop()
    {
        // Restores engine collision for the owner pairs immediately, in case the 0.5 s window has
        // not yet run out.
        for (int i = 0; i < _ownerIgnores.Count; i++)
        {
            Collider a = _ownerIgnores[i].Key;
            Collider b = _ownerIgnores[i].Value;
            if (a != null && b != null) { Physics.IgnoreCollision(a, b, false); }
        }
        _ownerIgnores.Clear();
        _ownerIgnoreTimer = 0f;
        // This static set is shared by every probe, so only this probe's colliders, and any
        // already destroyed, leave it.
        ProbeColliders.RemoveWhere(c => c == null || (_probe != null && c.transform.IsChildOf(_probe.transform)));
        if (_probe != null)
        {
            // Deactivating first takes the probe out of the physics scene at once. Destroy only
            // takes effect later in the frame.
            _probe.SetActive(false);
            UnityEngine.Object.Destroy(_probe);
            _probe = null;
        }
        _rig = null;
        _stopRule = default(StopRule);
        _stopTime = float.PositiveInfinity;
        _owner = null;
        _basketball = null;
        _ignoreRefreshTimer = 0f;
        // Clears the dynamic ignore context, so the next Start rebuilds the sweep mask and
        // collider set from scratch.
        _ignoreCtx.Reset();
        _prevPos = default(Vector3);
        _sweepCollider = null;
        _lastDynamicHit = null;
        _lastDynamicHitTime = 0f;
        Path.Clear();
        Velocities.Clear();
        Times.Clear();
        Impacts.Clear();
        Finished = false;
        Rested = false;
        TimedOut = false;
        Destroyed = false;
        FlightTime = 0f;
        _trailPoints = 0;
        _destroyTimer = 0f;
        _slowTimer = 0f;
    }

    /// <summary>
    /// Freezes the probe where the flight ended. Zeroing velocity, turning off gravity and making
    /// the body kinematic keeps it still, and turning off detection stops further engine contacts.
    /// </summary>
    private void Finish(Vector3 p, bool rested)
    {
        RestPoint = p;
        Rested = rested;
        Finished = true;
        if (_rig != null)
        {
            _rig.linearVelocity = Vector3.zero;
            _rig.angularVelocity = Vector3.zero;
            _rig.useGravity = false;
            _rig.isKinematic = true;
            _rig.detectCollisions = false;
        }
        // 停住后关闭碰撞体，避免停下的探针妨碍其他物体
        if (_probe != null)
        {
            Collider[] cols = _probe.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) { if (cols[i] != null) { cols[i].enabled = false; } }
        }
    }

    // PrecisionCollisionRecorder 在碰撞时调用
    internal void RecordImpact(Vector3 point, Vector3 normal, Collider col, Vector3 relVel, float t)
    {
        // Contacts after Finish are dropped, so Impacts ends with the impact that stopped the
        // flight.
        if (Finished) { return; }
        SimImpact impact = new SimImpact();
        impact.Point = point;
        impact.Normal = normal;
        impact.Layer = col != null ? col.gameObject.layer : 0;
        impact.Speed = relVel.magnitude;
        impact.Time = t;
        Impacts.Add(impact);

        // 篮球：游戏脚本每帧改速度（水平损失、竖直下落），探针不运行该脚本，
        // 碰到静态竖直面时在这里补上。
        if (_basketball != null && col != null && col.attachedRigidbody == null && Mathf.Abs(Vector3.Dot(normal, Vector3.up)) < 0.2f && _rig != null)
        {
            Vector3 v = _rig.linearVelocity;
            _rig.linearVelocity = new Vector3(v.x * _basketballXzLoss, v.y - _basketballYFall, v.z * _basketballXzLoss);
        }

        // In the default mode, impacts are only recorded. The flight then ends only through time,
        // velocity, rest, timeout or the out-of-range check.
        if (_stopRule.Mode == default(SimMode)) { return; }

        bool terrain = col != null && GameUtil.IsTerrainLayer(col.gameObject.layer);
        bool hit;
        switch (_stopRule.Mode)
        {
            // The speed tests are strict. An impact exactly at MinSpeed does not stop the flight.
            case SimMode.FirstAnyImpact: hit = relVel.magnitude > _stopRule.MinSpeed; break;
            case SimMode.FirstTerrainImpact: hit = terrain; break;
            case SimMode.FirstWarpImpact:
                hit = terrain
                    && relVel.magnitude > _stopRule.MinSpeed
                    && t > _stopRule.MinTime && t < _stopRule.MaxTime;
                break;
            default: hit = false; break;
        }
        // The flight stops at the contact point itself, not at the body's position.
        if (hit) { Finish(point, false); }
    }

    // 用物品预制体（找不到就用场景里的物体本身）克隆出探针：去掉脚本，碰撞体全开，刚体参数照抄原物体
    private bool CreateProbe(Item item)
    {
        // The item's loaded prefab is preferred. The live scene object is cloned only when no
        // prefab is found.
        GameObject prefab = GameUtil.LoadItemPrefab(GameUtil.PrefabNameOf(item));
        GameObject clone = prefab != null
            ? PreviewClone.InstantiateInactive(prefab)
            : PreviewClone.InstantiateInactive(item.gameObject);
        if (clone == null) { return false; }
        // An empty array is passed as the second argument, and the clone is then checked for
        // leftover MonoBehaviours when debug logging is on.
        PreviewClone.Strip(clone, Array.Empty<string>());
        Collider[] cols = clone.GetComponentsInChildren<Collider>(true);
        _probeColliderCount = cols.Length;
        if (Cfg.DebugLog != null && Cfg.DebugLog.Value)
        {
            int left = clone.GetComponentsInChildren<MonoBehaviour>(true).Length;
            if (left > 0)
            {
                UltimatePredictionPlugin.Log?.LogWarning($"[UP] 精确探针：克隆 {clone.name} 残留 MonoBehaviour={left}");
            }
        }
        bool any = false;
        for (int i = 0; i < cols.Length; i++)
        {
            Collider c = cols[i];
            if (c == null) { continue; }
            c.enabled = true;
            c.isTrigger = false;
            // Clearing per-collider layer overrides makes the probe collide according to the
            // project's layer matrix alone.
            c.excludeLayers = 0;
            c.includeLayers = 0;
            ProbeColliders.Add(c);
            any = true;
        }
        // A probe without colliders could neither hit nor rest, so the clone is discarded and
        // Start's retry back-off applies.
        if (!any)
        {
            UnityEngine.Object.Destroy(clone);
            return false;
        }
        Rigidbody rig = clone.GetComponentInChildren<Rigidbody>(true);
        if (rig == null) { rig = clone.AddComponent<Rigidbody>(); }
        rig.detectCollisions = true;
        // Mass comes from the item's rigidbody when there is one. Otherwise the item's mass field
        // is used, with a floor of 0.01.
        rig.mass = item.rig != null ? item.rig.mass : Mathf.Max(0.01f, item.mass);
        rig.useGravity = true;
        rig.isKinematic = false;
        rig.interpolation = RigidbodyInterpolation.Interpolate;
        rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        if (item.rig != null)
        {
            rig.linearDamping = item.rig.linearDamping;
            rig.angularDamping = item.rig.angularDamping;
            rig.constraints = item.rig.constraints;
            rig.automaticCenterOfMass = item.rig.automaticCenterOfMass;
            // The center of mass and inertia are copied only when the source overrides them.
            // Otherwise the engine recomputes them from the probe's colliders.
            if (!item.rig.automaticCenterOfMass) { rig.centerOfMass = item.rig.centerOfMass; }
            rig.automaticInertiaTensor = item.rig.automaticInertiaTensor;
            if (!item.rig.automaticInertiaTensor)
            {
                rig.inertiaTensor = item.rig.inertiaTensor;
                rig.inertiaTensorRotation = item.rig.inertiaTensorRotation;
            }
            rig.maxAngularVelocity = item.rig.maxAngularVelocity;
            rig.sleepThreshold = item.rig.sleepThreshold;
            rig.maxDepenetrationVelocity = item.rig.maxDepenetrationVelocity;
            rig.maxLinearVelocity = item.rig.maxLinearVelocity;
        }
        else
        {
            rig.sleepThreshold = Physics.sleepThreshold;
        }
        // Uses the item's world scale, so a clone of an item scaled through its parents matches
        // the item's real size.
        clone.transform.localScale = item.transform.lossyScale;
        rig.excludeLayers = 0;
        rig.includeLayers = 0;
        PreviewAssets.ApplyTransparency(clone, Mathf.Clamp(Cfg.PreviewOpacity.Value, 0.05f, 1f), null, false);
        // Stays inactive until Start has positioned it.
        clone.SetActive(false);
        PrecisionCollisionRecorder recorder = rig.gameObject.GetComponent<PrecisionCollisionRecorder>();
        if (recorder == null) { recorder = rig.gameObject.AddComponent<PrecisionCollisionRecorder>(); }
        // The recorder on the rigidbody's object forwards engine contacts to this probe.
        recorder.Probe = this;
        _probe = clone;
        _rig = rig;
        return true;
    }

    /// <summary>
    /// Makes the given colliders ignore every item, every character except the owner, and rope
    /// segments outside the excluded rope root. When a context is given, each object is handled
    /// once across calls, and the colliders and layers met are recorded for sweeping. Failures are
    /// logged, and the pass stops at that point.
    /// </summary>
    internal static void IgnoreExistingDynamics(Collider[] mine, Character excludeOwner, Transform excludeRopeRoot = null, DynamicIgnoreContext ctx = null)
    {
        try
        {
            Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
            for (int i = 0; i < items.Length; i++)
            {
                Item item = items[i];
                if (item == null) { continue; }
                if (ctx != null && !ctx.Handled.Add(item)) { continue; }
                // The owner's current item is ignored without the context, so its colliders never
                // enter the sweep set or mask.
                if (excludeOwner != null && excludeOwner.data != null && item == excludeOwner.data.currentItem)
                {
                    Ignore(mine, item.GetComponentsInChildren<Collider>(true), null);
                    continue;
                }
                Ignore(mine, item.GetComponentsInChildren<Collider>(true), ctx);
            }
            Character[] chars = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            for (int i = 0; i < chars.Length; i++)
            {
                Character ch = chars[i];
                if (ch == null || ch == excludeOwner) { continue; }
                if (ctx != null && !ctx.Handled.Add(ch)) { continue; }
                Ignore(mine, ch.GetComponentsInChildren<Collider>(true), ctx);
            }
            RopeSegment[] segments = UnityEngine.Object.FindObjectsByType<RopeSegment>(FindObjectsSortMode.None);
            for (int i = 0; i < segments.Length; i++)
            {
                RopeSegment seg = segments[i];
                if (seg == null) { continue; }
                if (ctx != null && !ctx.Handled.Add(seg)) { continue; }
                Transform segRoot = seg.transform;
                // Skips both the excluded root and anything beneath it. For example, segments of
                // the rope the caller is simulating stay solid to the caller.
                if (excludeRopeRoot != null && segRoot == excludeRopeRoot) { continue; }
                if (excludeRopeRoot != null && segRoot.IsChildOf(excludeRopeRoot)) { continue; }
                Ignore(mine, seg.GetComponentsInChildren<Collider>(true), ctx);
            }
        }
        catch (Exception e)
        {
            UltimatePredictionPlugin.Log?.LogWarning($"[UP] 精确探针忽略已有动态物体失败：{e.Message}");
        }
    }

    /// <summary>
    /// Collects the same families of colliders as IgnoreExistingDynamics, but without deduplication
    /// and including the owner's held item. Callers can compute the list once and apply it to many
    /// collider arrays through IgnoreAgainst. If an exception is thrown, whatever was gathered so
    /// far is returned.
    /// </summary>
    internal static Collider[] CollectDynamicColliders(Character excludeOwner, Transform excludeRopeRoot)
    {
        List<Collider> list = new List<Collider>(256);
        try
        {
            Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null) { continue; }
                list.AddRange(items[i].GetComponentsInChildren<Collider>(true));
            }
            Character[] chars = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            for (int i = 0; i < chars.Length; i++)
            {
                Character ch = chars[i];
                if (ch == null || ch == excludeOwner) { continue; }
                list.AddRange(ch.GetComponentsInChildren<Collider>(true));
            }
            RopeSegment[] segments = UnityEngine.Object.FindObjectsByType<RopeSegment>(FindObjectsSortMode.None);
            for (int i = 0; i < segments.Length; i++)
            {
                RopeSegment seg = segments[i];
                if (seg == null) { continue; }
                Transform segRoot = seg.transform;
                if (excludeRopeRoot != null && segRoot == excludeRopeRoot) { continue; }
                if (excludeRopeRoot != null && segRoot.IsChildOf(excludeRopeRoot)) { continue; }
                list.AddRange(seg.GetComponentsInChildren<Collider>(true));
            }
        }
        catch (Exception e)
        {
            UltimatePredictionPlugin.Log?.LogWarning($"[UP] 收集动态物体碰撞体失败：{e.Message}");
        }
        return list.ToArray();
    }

    // 用 CollectDynamicColliders 的结果套到探针上
    internal static void IgnoreAgainst(Collider[] mine, Collider[] others)
    {
        if (mine == null || others == null) { return; }
        Ignore(mine, others, null);
    }

    /// <summary>
    /// Pairs every collider in mine with every collider in others. Pairs that are already ignored
    /// are not set again.
    /// </summary>
    private static void Ignore(Collider[] mine, Collider[] others, DynamicIgnoreContext ctx)
    {
        for (int i = 0; i < mine.Length; i++)
        {
            Collider a = mine[i];
            if (a == null) { continue; }
            for (int j = 0; j < others.Length; j++)
            {
                Collider b = others[j];
                if (b == null || a == b) { continue; }
                // Only the first sighting of a collider adds its layer bit. For example, colliders
                // on layers 3 and 8 give a mask of 0b100001000.
                if (ctx != null && ctx.Colliders.Add(b)) { ctx.Mask |= 1 << b.gameObject.layer; }
                if (!Physics.GetIgnoreCollision(a, b))
                {
                    Physics.IgnoreCollision(a, b, true);
                }
            }
        }
    }

    private void ExcludeHeldItem(Item item)
    {
        Collider[] held = item.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < held.Length; i++)
        {
            if (held[i] != null) { _ignoreCtx.Colliders.Remove(held[i]); }
        }
    }

    // 扫掠形状：用所有碰撞体包围盒的平均半径近似成球，并取第一个碰撞体的物理材质参数
    private void ComputeSweepShape()
    {
        // Disabled colliders are skipped. After CreateProbe enables them all, that mostly matters
        // for colliders destroyed in between.
        Collider[] cols = _probe.GetComponentsInChildren<Collider>(true);
        bool have = false;
        Bounds bounds = default(Bounds);
        _sweepCollider = null;
        _probeBounce = 0f;
        _probeBounceCombine = PhysicsMaterialCombine.Average;
        // These are the defaults used when the first collider has no shared material: no bounce,
        // friction 0.6, and the Average combine.
        _probeFriction = 0.6f;
        _probeStaticFriction = 0.6f;
        _probeFrictionCombine = PhysicsMaterialCombine.Average;
        for (int i = 0; i < cols.Length; i++)
        {
            Collider c = cols[i];
            if (c == null || !c.enabled) { continue; }
            if (_sweepCollider == null) { _sweepCollider = c; }
            if (have) { bounds.Encapsulate(c.bounds); } else { bounds = c.bounds; have = true; }
        }
        if (!have)
        {
            _sweepRadius = 0.12f;
            return;
        }
        Vector3 e = bounds.extents;
        // Bounds extents of (0.2, 0.1, 0.3) average to 0.2. The result is clamped to the range
        // 0.05 to 0.6, and 0.12 is used when no collider is found.
        _sweepRadius = Mathf.Clamp((e.x + e.y + e.z) / 3f, 0.05f, 0.6f);
        PhysicsMaterial mat = _sweepCollider.sharedMaterial;
        if (mat == null) { return; }
        _probeBounce = Mathf.Clamp01(mat.bounciness);
        _probeBounceCombine = mat.bounceCombine;
        _probeFriction = Mathf.Max(0f, mat.dynamicFriction);
        _probeStaticFriction = Mathf.Max(0f, mat.staticFriction);
        _probeFrictionCombine = mat.frictionCombine;
    }

    private void SweepDynamics(ref Vector3 p, ref Vector3 v)
    {
        // 没有动态碰撞体，或刚发射（前 0.02s 不扫）
        if (_ignoreCtx.Mask == 0 || _ignoreCtx.Colliders.Count == 0 || _rig == null) { return; }
        if (FlightTime < 0.02f) { return; }
        Vector3 step = p - _prevPos;
        float dist = step.magnitude;
        if (dist < 1e-5f) { UnstickDynamics(ref p, ref v); return; }
        Vector3 dir = step / dist;
        // Casts from the last recorded position to the current one, limited to the layers
        // collected in the ignore context. Hits beyond the 64-entry buffer are dropped.
        int n = Physics.SphereCastNonAlloc(_prevPos, _sweepRadius, dir, _castHits, dist, _ignoreCtx.Mask, QueryTriggerInteraction.Ignore);
        Collider hitCol = null;
        Vector3 hitPoint = default;
        Vector3 hitNormal = default;
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = _castHits[i];
            Collider hc = h.collider;
            // The layer mask can also match static geometry, which the engine already handles, so
            // only colliders in the sweep set count.
            if (hc == null || !_ignoreCtx.Colliders.Contains(hc)) { continue; }
            if (h.distance >= best) { continue; }
            // A sweep that starts inside a collider reports it at distance 0 with no contact
            // point, so UnstickDynamics handles it instead.
            if (h.distance <= 0f || h.normal.sqrMagnitude < 1e-6f) { continue; }
            best = h.distance;
            hitCol = hc;
            hitPoint = h.point;
            hitNormal = h.normal;
        }
        if (hitCol == null) { UnstickDynamics(ref p, ref v); return; }
        // 同一遮挡体延续帧不重复反弹（多点接触下法线会抖，重复反弹会把速度打碎）
        if (hitCol == _lastDynamicHit && FlightTime - _lastDynamicHitTime < 0.1f) { return; }
        _lastDynamicHit = hitCol;
        _lastDynamicHitTime = FlightTime;

        Rigidbody otherBody = hitCol.attachedRigidbody;
        Vector3 otherVel = otherBody != null ? otherBody.linearVelocity : Vector3.zero;
        Vector3 relVel = v - otherVel;
        float vn = Vector3.Dot(relVel, hitNormal);
        // Places the sphere just outside the contact, 5 mm beyond the sweep radius along the
        // normal.
        p = hitPoint + hitNormal * (_sweepRadius + 0.005f);
        _rig.position = p;
        if (vn < 0f)
        {
            float bounce = CombineMaterial(_probeBounce, _probeBounceCombine,
                GameUtil.GetHitBounciness(hitCol), GameUtil.GetHitBounceCombine(hitCol));
            // Slow approaches do not bounce. If the normal speed is within the engine's bounce
            // threshold, restitution is dropped to zero.
            if (bounce > 0f && vn >= -Physics.bounceThreshold) { bounce = 0f; }
            Vector3 vN = vn * hitNormal;
            Vector3 vT = relVel - vN;
            float dyn = CombineMaterial(_probeFriction, _probeFrictionCombine,
                GameUtil.GetHitFriction(hitCol), GameUtil.GetHitFrictionCombine(hitCol));
            float stat = CombineMaterial(_probeStaticFriction, _probeFrictionCombine,
                GameUtil.GetHitStaticFriction(hitCol), GameUtil.GetHitFrictionCombine(hitCol));
            // Static friction is never allowed below dynamic friction, so the stick test below
            // cannot pick a weaker coefficient than the slip case.
            if (stat < dyn) { stat = dyn; }
            float jn = (1f + bounce) * -vn;
            float tSpeed = vT.magnitude;
            if (tSpeed > 1e-4f)
            {
                // Example: with normal speed -4 and bounce 0.5, jn is 6. With static friction 0.6
                // the stick limit is 3.6, so a tangential speed of 2 is removed completely. With a
                // tangential speed of 5, dynamic friction of 0.4 removes 2.4 and leaves 2.6.
                float mu = tSpeed <= stat * jn ? stat : dyn;
                vT -= vT / tSpeed * Mathf.Min(mu * jn, tSpeed);
            }
            // The normal part is reversed and scaled by the bounce. For example, a normal part of
            // -4 along the normal becomes +2 with bounce 0.5. Adding back the other body's
            // velocity returns the result to world space.
            v = vT - bounce * vN + otherVel;
            _rig.linearVelocity = v;
            _rig.angularVelocity *= 0.6f;
        }
        // Recorded even when the probe was not approaching, so that resting contacts still produce
        // impacts and can trigger stop rules.
        RecordImpact(hitPoint, hitNormal, hitCol, relVel, FlightTime);
    }

    // ≈ PhysicMaterial.CombineMaterials（combine 优先级 Average<Min<Multiply<Max）
    private static float CombineMaterial(float a, PhysicsMaterialCombine modeA, float b, PhysicsMaterialCombine modeB)
    {
        // The mode with the higher priority wins. For example, Average against Maximum uses
        // Maximum, so 0.2 and 0.6 give 0.6. A tie keeps the probe's own mode.
        PhysicsMaterialCombine mode = CombinePriority(modeA) >= CombinePriority(modeB) ? modeA : modeB;
        switch (mode)
        {
            case PhysicsMaterialCombine.Minimum: return Mathf.Min(a, b);
            case PhysicsMaterialCombine.Multiply: return a * b;
            case PhysicsMaterialCombine.Maximum: return Mathf.Max(a, b);
            default: return (a + b) * 0.5f;
        }
    }
    private static int CombinePriority(PhysicsMaterialCombine mode)
    {
        switch (mode)
        {
            case PhysicsMaterialCombine.Minimum: return 1;
            case PhysicsMaterialCombine.Multiply: return 2;
            case PhysicsMaterialCombine.Maximum: return 3;
            default: return 0;
        }
    }

    // 几何分离兜底：与动态碰撞体重叠时沿穿透方向推出去，并去掉冲向遮挡体的速度分量。
    // 速度低（<0.5 m/s）不做。
    private void UnstickDynamics(ref Vector3 p, ref Vector3 v)
    {
        // The squared-speed threshold of 0.25 corresponds to 0.5 m/s. A sweep collider is required
        // because penetration is measured with it.
        if (_sweepCollider == null || v.sqrMagnitude < 0.25f) { return; }
        int n = Physics.OverlapSphereNonAlloc(p, _sweepRadius, _overlapBuffer, _ignoreCtx.Mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider other = _overlapBuffer[i];
            if (other == null || !_ignoreCtx.Colliders.Contains(other)) { continue; }
            Transform ot = other.transform;
            Vector3 dir;
            float dist;
            // Penetration is measured at the collider's current transform, not at the position
            // passed in.
            if (!Physics.ComputePenetration(_sweepCollider, _sweepCollider.transform.position, _sweepCollider.transform.rotation,
                other, ot.position, ot.rotation, out dir, out dist)) { continue; }
            // Overlaps shallower than 0.05 are tolerated and left alone.
            if (dist < 0.05f || dir.sqrMagnitude < 1e-6f) { continue; }
            // Example: a penetration of 0.1 pushes the probe out by 0.105. The push never exceeds
            // 0.5 in one tick, and only the first qualifying overlap is resolved per call.
            float shove = Mathf.Min(dist + 0.005f, 0.5f);
            p += dir * shove;
            float into = Vector3.Dot(v, dir);
            // Only the velocity component pointing into the obstacle is removed. Velocity moving
            // away from it is kept.
            if (into < 0f) { v -= into * dir; }
            _rig.position = p;
            _rig.linearVelocity = v;
            return;
        }
    }

    private GameObject _probe;
    private Rigidbody _rig;
    private int _probeColliderCount;
    private float _destroyTimer;
    private float _slowTimer;
    private int _trailPoints;
    private StopRule _stopRule;
    private Basketball _basketball;
    private float _basketballXzLoss;
    private float _basketballYFall;
    private Character _owner;
    private float _ignoreRefreshTimer;
    /// <summary>
    /// Position at the previous tick, used as the start of the dynamic sweep.
    /// </summary>
    private Vector3 _prevPos;
    private Collider _sweepCollider;
    private float _probeBounce;
    private PhysicsMaterialCombine _probeBounceCombine;
    private PhysicsMaterialCombine _probeFrictionCombine;
    /// <summary>
    /// The dynamic collider last bounced off and the flight time of that bounce. SweepDynamics uses
    /// these to skip repeat hits within 0.1 s.
    /// </summary>
    private Collider _lastDynamicHit;
    private float _lastDynamicHitTime;
    /// <summary>
    /// Static, so the retry back-off in Start is shared by every probe instance.
    /// </summary>
    private static int _failedItemId;
    private static float _retryAt;

    /// <summary>
    /// Infinity means there is no time-based stop. Start replaces it when a positive stop time is
    /// supplied.
    /// </summary>
    private float _stopTime = float.PositiveInfinity;

    // 动态碰撞体忽略表，每 0.5s 刷新一次
    private readonly DynamicIgnoreContext _ignoreCtx = new DynamicIgnoreContext();

    private readonly RaycastHit[] _castHits = new RaycastHit[64];
    private readonly Collider[] _overlapBuffer = new Collider[32];
    private float _sweepRadius = 0.12f;
    private float _probeFriction = 0.6f;
    private float _probeStaticFriction = 0.6f;

    /// <summary>
    /// Holds the colliders of every live probe. CreateProbe adds to it, and Stop removes only its
    /// own probe's colliders.
    /// </summary>
    private static readonly HashSet<Collider> ProbeColliders = new HashSet<Collider>();
}
