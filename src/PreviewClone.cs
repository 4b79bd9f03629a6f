/*
 * Makes inert visual copies of prefabs for previews. Create clones a prefab inactive through
 * InstantiateInactive, which also removes collider-free hand nodes. It then runs Strip, records
 * local bounds in a PreviewBoundsTag, disables colliders and physics, and applies transparency
 * through PreviewAssets. Bounds are measured before DisableColliders because TryGetLocalBounds
 * skips disabled colliders. Destroy is the matching teardown: it releases materials first and then
 * destroys the object. The static RequiredTypeCache is shared by every Strip call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// Guarded clone used by the preview system.
    ///
    /// The inventory item prefabs run arbitrary MonoBehaviours in Awake/Start.
    /// InstantiateInactive() avoids running them by instantiating the clone under an inactive holder,
    /// then moving the still inactive clone to the UP root and removing its hand nodes.
    /// </summary>
    internal static class PreviewClone
    {
        /// <summary>
        /// TryGetLocalBounds rejects any result whose largest axis exceeds this value.
        /// </summary>
        internal const float MaxSolidSize = 12f;

        /// <summary>
        /// Maps a behaviour type to the component types its RequireComponent attributes name;
        /// entries are added on first lookup and only ever added.
        /// </summary>
        private static readonly Dictionary<System.Type, System.Type[]> RequiredTypeCache =
            new Dictionary<System.Type, System.Type[]>();

        internal static GameObject InstantiateInactive(GameObject prefab)
        {
            // Instantiating under an inactive holder gives a clone that is inactive in the
            // hierarchy from the start, so Unity does not run its Awake.
            GameObject holder = new GameObject("UP_Holder");
            holder.transform.SetParent(PreviewAssets.Root, false);
            holder.SetActive(false);
            GameObject go = Object.Instantiate(prefab, holder.transform);
            go.name = "UP_Preview_" + prefab.name;
            // The clone is deactivated itself before it leaves the holder, so it stays inactive
            // once reparented; passing true keeps its world pose.
            go.SetActive(false);
            go.transform.SetParent(PreviewAssets.Root, true);
            // Object.Destroy is deferred, but the clone has already been moved out, so only the
            // empty holder goes.
            Object.Destroy(holder);
            RemoveHands(go);
            return go;
        }

        /// <summary>
        /// Nodes are first collected and then destroyed with DestroyImmediate, so the walk over the
        /// array is not disturbed. A match nested inside another removed match reads as null by
        /// then and is skipped. The root itself is never removed.
        /// </summary>
        internal static void RemoveHands(GameObject go)
        {
            if (go == null) return;
            Transform root = go.transform;
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            List<Transform> toRemove = null;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null || t == root) continue;
                if (!IsHandNodeName(t.name)) continue;
                // A hand node is kept when it or any descendant, active or not, holds a collider.
                if (t.GetComponentInChildren<Collider>(true) != null) continue;
                if (toRemove == null) toRemove = new List<Transform>();
                toRemove.Add(t);
            }
            if (toRemove == null) return;
            for (int i = 0; i < toRemove.Count; i++)
            {
                if (toRemove[i] != null) Object.DestroyImmediate(toRemove[i].gameObject);
            }
        }

        private static bool IsHandNodeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Underscores, hyphens and spaces are removed before comparing, so "Hand_L" becomes
            // "handl" and matches, while "LeftHand" becomes "lefthand" and does not.
            string normalized = name
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .ToLowerInvariant();
            return normalized == "hand" || normalized == "handl" || normalized == "handr";
        }

        // ---- clone create / strip / bounds / colliders -------------------------

        /// <summary>
        /// Instantiate a guarded clone and apply transparency. Returns null if prefab is null.
        /// Caller owns lifetime; destroy via <see cref="Destroy"/>.
        /// </summary>
        internal static GameObject Create(GameObject prefab, float alpha, Color? tint = null, params string[] keepTypes)
        {
            // This overload never preserves the shader.
            return Create(prefab, alpha, tint, false, keepTypes);
        }

        internal static GameObject Create(GameObject prefab, float alpha, Color? tint, bool preserveShader, params string[] keepTypes)
        {
            if (prefab == null) return null;
            GameObject go = InstantiateInactive(prefab);
            Strip(go, keepTypes);

            Bounds localBounds;
            // The tag is added only when valid bounds are found; otherwise TryGetCachedBounds
            // later returns false for this clone. The tag is added after Strip, so Strip cannot
            // remove it.
            if (TryGetLocalBounds(go, out localBounds))
                go.AddComponent<PreviewBoundsTag>().Local = localBounds;

            DisableColliders(go);
            PreviewAssets.ApplyTransparency(go, alpha, tint, preserveShader);
            return go;
        }

        internal static void Destroy(GameObject go)
        {
            if (go == null) return;
            // Materials are released before the object is destroyed.
            PreviewAssets.ReleaseMaterials(go);
            Object.Destroy(go);
        }

        /// <summary>
        /// Remove MonoBehaviours whose type name is not in keepTypes. Behaviours that another
        /// behaviour requires are deferred until nothing depends on them. Particles are stopped and
        /// audio, lights, cameras, projectors, reflection probes and animators are disabled.
        /// </summary>
        internal static void Strip(GameObject go, params string[] keepTypes)
        {
            // A null or empty keepTypes makes every behaviour eligible for removal. Matching uses
            // the short type Name without a namespace.
            HashSet<string> keep = keepTypes != null && keepTypes.Length > 0
                ? new HashSet<string>(keepTypes)
                : null;

            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            List<MonoBehaviour> pending = new List<MonoBehaviour>(behaviours.Length);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb == null) continue;
                if (keep != null && keep.Contains(mb.GetType().Name)) continue;
                pending.Add(mb);
            }

            // At most 64 passes run. Each pass rebuilds the required set from every behaviour
            // still alive, kept ones included, and destroys pending ones that no survivor
            // requires. For example, if A requires B and both are pending, the first pass destroys
            // A and skips B, and the second pass destroys B.
            int guard = 0;
            while (pending.Count > 0 && guard++ < 64)
            {
                HashSet<System.Type> required = new HashSet<System.Type>();
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour mb = behaviours[i];
                    if (mb == null) continue;
                    System.Type[] rs = RequiredTypesOf(mb.GetType());
                    for (int r = 0; r < rs.Length; r++) required.Add(rs[r]);
                }

                bool removedAny = false;
                // Iterating backward keeps the unvisited indices valid across RemoveAt.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    MonoBehaviour mb = pending[i];
                    if (mb == null)
                    {
                        pending.RemoveAt(i);
                        continue;
                    }
                    if (required.Contains(mb.GetType())) continue;
                    try
                    {
                        Object.DestroyImmediate(mb);
                        removedAny = true;
                        pending.RemoveAt(i);
                    }
                    catch (System.Exception e)
                    {
                        UltimatePredictionPlugin.Log?.LogWarning(
                            "[UP] 预览体剥离组件失败：" + mb.GetType().Name + " -> " + e.Message);
                    }
                }
                // When a pass removes nothing (for example, B is required by a kept behaviour),
                // every remaining pending behaviour is destroyed regardless of dependencies,
                // failures are logged one by one, and the loop ends.
                if (!removedAny)
                {
                    for (int i = pending.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            if (pending[i] != null) Object.DestroyImmediate(pending[i]);
                        }
                        catch (System.Exception e)
                        {
                            UltimatePredictionPlugin.Log?.LogWarning(
                                "[UP] 预览体兜底剥离组件失败：" + e.Message);
                        }
                    }
                    break;
                }
            }

            // Particle systems are stopped and cleared, and their objects deactivated, which also
            // hides any children of those objects.
            ParticleSystem[] ps = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] == null) continue;
                ps[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps[i].gameObject.SetActive(false);
            }

            // These component kinds are only disabled, not destroyed, so they stay on the clone.
            AudioSource[] audio = go.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audio.Length; i++) if (audio[i] != null) audio[i].enabled = false;

            Light[] lights = go.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++) if (lights[i] != null) lights[i].enabled = false;

            Camera[] cameras = go.GetComponentsInChildren<Camera>(true);
            for (int i = 0; i < cameras.Length; i++) if (cameras[i] != null) cameras[i].enabled = false;

            Projector[] projectors = go.GetComponentsInChildren<Projector>(true);
            for (int i = 0; i < projectors.Length; i++) if (projectors[i] != null) projectors[i].enabled = false;

            ReflectionProbe[] probes = go.GetComponentsInChildren<ReflectionProbe>(true);
            for (int i = 0; i < probes.Length; i++) if (probes[i] != null) probes[i].enabled = false;

            Animator[] animators = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++) if (animators[i] != null) animators[i].enabled = false;
        }

        /// <summary>
        /// Inherited attributes are included. Each RequireComponent contributes up to three
        /// non-null types, and the result is cached even when it is empty.
        /// </summary>
        private static System.Type[] RequiredTypesOf(System.Type type)
        {
            System.Type[] cached;
            if (RequiredTypeCache.TryGetValue(type, out cached)) return cached;
            object[] attrs = type.GetCustomAttributes(typeof(RequireComponent), true);
            var list = new List<System.Type>(attrs.Length * 3);
            for (int a = 0; a < attrs.Length; a++)
            {
                RequireComponent rc = attrs[a] as RequireComponent;
                if (rc == null) continue;
                if (rc.m_Type0 != null) list.Add(rc.m_Type0);
                if (rc.m_Type1 != null) list.Add(rc.m_Type1);
                if (rc.m_Type2 != null) list.Add(rc.m_Type2);
            }
            System.Type[] result = list.ToArray();
            RequiredTypeCache[type] = result;
            return result;
        }

        /// <summary>
        /// Colliders are switched off, including inactive ones, and each Rigidbody is made
        /// kinematic with collision detection off.
        /// </summary>
        internal static void DisableColliders(GameObject go)
        {
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) if (cols[i] != null) cols[i].enabled = false;
            Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
                if (rbs[i] != null) { rbs[i].isKinematic = true; rbs[i].detectCollisions = false; }
        }

        /// <summary>
        /// Returns false if any axis is NaN or positive or negative infinity.
        /// </summary>
        internal static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
                   !float.IsNaN(v.y) && !float.IsInfinity(v.y) &&
                   !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Builds an axis-aligned box in the root's local space. It uses enabled, non-trigger
        /// colliders that are active under the root. Only if none contributes does it fall back to
        /// renderers, skipping particle, line and trail renderers. The result is rejected when any
        /// axis is zero, as with a flat plane, or when the largest axis exceeds MaxSolidSize.
        /// </summary>
        internal static bool TryGetLocalBounds(GameObject go, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (go == null) return false;
            Transform root = go.transform;
            bool any = false;

            var cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c == null || !c.enabled || c.isTrigger) continue;
                if (!IsActiveUnder(root, c.transform)) continue;

                Bounds wb = c.bounds;
                // A world bound of zero size or with non-finite values falls back to computing
                // from the collider's own shape data.
                if (wb.size.sqrMagnitude < 1e-8f || !IsFinite(wb.center) || !IsFinite(wb.size))
                {
                    TryEncapsulateColliderShape(c, root, ref bounds, ref any);
                    continue;
                }
                EncapsulateWorldBounds(root, wb, ref bounds, ref any);
            }

            if (!any)
            {
                var rends = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r = rends[i];
                    if (r == null || !r.enabled) continue;
                    if (!IsActiveUnder(root, r.transform)) continue;
                    if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    Bounds wb = r.bounds;
                    if (wb.size.sqrMagnitude < 1e-8f || !IsFinite(wb.center) || !IsFinite(wb.size)) continue;
                    EncapsulateWorldBounds(root, wb, ref bounds, ref any);
                }
            }

            if (!any) return false;
            Vector3 size = bounds.size;
            if (!IsFinite(size) || size.x <= 0f || size.y <= 0f || size.z <= 0f) return false;
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > MaxSolidSize) return false;
            return true;
        }

        /// <summary>
        /// Reads the tag from the root object only, not from children.
        /// </summary>
        internal static bool TryGetCachedBounds(GameObject go, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (go == null) return false;
            PreviewBoundsTag tag = go.GetComponent<PreviewBoundsTag>();
            if (tag == null) return false;
            bounds = tag.Local;
            return true;
        }

        /// <summary>
        /// Checks activeSelf on t and each ancestor up to, but not including, root. The root's own
        /// state is ignored because the preview clone root is itself inactive.
        /// </summary>
        private static bool IsActiveUnder(Transform root, Transform t)
        {
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// The eight corners of the world box are mapped into root space and enclosed, so rotation
        /// relative to the root enlarges the result. A cube rotated 45 degrees about Y grows by
        /// about √2 on X and Z.
        /// </summary>
        private static void EncapsulateWorldBounds(Transform root, Bounds world, ref Bounds local, ref bool initialized)
        {
            Vector3 c = world.center;
            Vector3 e = world.extents;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 w = c + new Vector3(e.x * sx, e.y * sy, e.z * sz);
                        EncapsulateLocal(root.InverseTransformPoint(w), ref local, ref initialized);
                    }
        }

        /// <summary>
        /// The first point starts a zero-size box at itself; encapsulating into the default Bounds
        /// would also pull in the origin.
        /// </summary>
        private static void EncapsulateLocal(Vector3 point, ref Bounds local, ref bool initialized)
        {
            if (!initialized)
            {
                local = new Bounds(point, Vector3.zero);
                initialized = true;
                return;
            }
            local.Encapsulate(point);
        }

        /// <summary>
        /// Box and mesh colliders enclose their local box through the collider's transform. A
        /// sphere's radius is scaled by the largest absolute axis scale. For a capsule, half =
        /// height/2 − radius, clamped at 0, so height 2 with radius 0.5 places the sphere centres
        /// 0.5 either side of the centre. Any other collider type adds nothing.
        /// </summary>
        private static void TryEncapsulateColliderShape(Collider c, Transform root, ref Bounds local, ref bool any)
        {
            BoxCollider box = c as BoxCollider;
            if (box != null)
            {
                EncapsulateBox(box.transform, box.center, box.size * 0.5f, root, ref local, ref any);
                return;
            }
            SphereCollider sphere = c as SphereCollider;
            if (sphere != null)
            {
                float r = sphere.radius * MaxAbsScale(sphere.transform.lossyScale);
                EncapsulateWorldBounds(root,
                    new Bounds(sphere.transform.TransformPoint(sphere.center), Vector3.one * (r * 2f)),
                    ref local, ref any);
                return;
            }
            CapsuleCollider cap = c as CapsuleCollider;
            if (cap != null)
            {
                float r = cap.radius * MaxAbsScale(cap.transform.lossyScale);
                // A direction of 0, 1 or 2 selects the local X, Y or Z axis.
                Vector3 dir = cap.direction == 0 ? Vector3.right : (cap.direction == 1 ? Vector3.up : Vector3.forward);
                float half = Mathf.Max(0f, cap.height * 0.5f - cap.radius);
                Transform t = cap.transform;
                Vector3 a = t.TransformPoint(cap.center - dir * half);
                Vector3 b = t.TransformPoint(cap.center + dir * half);
                Vector3 min = Vector3.Min(a, b) - Vector3.one * r;
                Vector3 max = Vector3.Max(a, b) + Vector3.one * r;
                EncapsulateWorldBounds(root, new Bounds((min + max) * 0.5f, max - min), ref local, ref any);
                return;
            }
            MeshCollider mesh = c as MeshCollider;
            if (mesh != null && mesh.sharedMesh != null)
            {
                Bounds mb = mesh.sharedMesh.bounds;
                EncapsulateBox(mesh.transform, mb.center, mb.extents, root, ref local, ref any);
            }
        }

        /// <summary>
        /// Corners pass through the source transform, so its position, rotation and scale apply
        /// before conversion into root space.
        /// </summary>
        private static void EncapsulateBox(Transform source, Vector3 center, Vector3 extents, Transform root, ref Bounds local, ref bool any)
        {
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 w = source.TransformPoint(center + new Vector3(extents.x * sx, extents.y * sy, extents.z * sz));
                        EncapsulateLocal(root.InverseTransformPoint(w), ref local, ref any);
                    }
        }

        private static float MaxAbsScale(Vector3 s)
        {
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }

    /// <summary>
    /// Holds the root-space bounds that Create records on the clone root.
    /// </summary>
    internal sealed class PreviewBoundsTag : MonoBehaviour
    {
        internal Bounds Local;
    }
}
