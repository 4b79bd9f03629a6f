/*
 * Geometry and physics helpers for predicting where a thrown item goes. Layer masks are read from
 * Unity's layer collision matrix. Throw origin, velocity and spin come from look angles and charge
 * force. Collider and renderer data is reduced to extents, a clamped radius and hit-surface
 * material values, and items are resolved back to loadable prefabs. ShapeProbe keeps one
 * collider's shape in item-local space: WorldCenter and WorldRotation combine it with a root pose,
 * and that world rotation feeds Support, which uses the same per-shape extent formulas as
 * GetItemSupportAlong.
 */
using UnityEngine;

namespace UltimatePrediction
{
    internal static class GameUtil
    {
        /// <summary>
        /// Tests the layer's bit in the game's terrain/map mask; e.g. layer 3 checks bit 0b1000. C#
        /// masks the shift count to five bits, so only layers 0–31 are meaningful.
        /// </summary>
        internal static bool IsTerrainLayer(int layer)
        {
            return (HelperFunctions.terrainMapMask.value & (1 << layer)) != 0;
        }

        /// <summary>
        /// Collects every layer that the given layer is not set to ignore, so a query with this
        /// mask hits what a body on that layer would collide with.
        /// </summary>
        internal static int CollisionMaskForLayer(int layer)
        {
            int mask = 0;
            // Unity has 32 layers, one per bit of the int mask; setting bit 31 makes the mask
            // negative, which is still a valid mask.
            for (int i = 0; i < 32; i++)
            {
                if (!Physics.GetIgnoreLayerCollision(layer, i))
                {
                    mask |= 1 << i;
                }
            }

            return mask;
        }

        // World-blocking mask: the terrain/map/default layers, minus anything the given
        // layer ignores.
        internal static int WorldMaskForLayer(int layer)
        {
            // The result is always a subset of CollisionMaskForLayer(layer), restricted to these
            // named layers.
            int worldLayers = LayerMask.GetMask("Terrain", "Map", "Default");
            int mask = 0;
            for (int i = 0; i < 32; i++)
            {
                if ((worldLayers & (1 << i)) != 0 && !Physics.GetIgnoreLayerCollision(layer, i))
                {
                    mask |= 1 << i;
                }
            }

            return mask;
        }

        /// <summary>
        /// x is yaw and y is pitch, in degrees. Pitch is negated because a positive Euler x tilts
        /// forward downward: (0, 90) gives world up, and (90, 0) gives +X.
        /// </summary>
        internal static Vector3 LookDirection(Vector2 lookValues)
        {
            Vector3 dir = Quaternion.Euler(-lookValues.y, lookValues.x, 0f) * Vector3.forward;
            // Rotating a unit vector keeps its length, so this is only a fallback to world forward
            // for a degenerate result.
            if (dir.sqrMagnitude < 1e-6f)
            {
                return Vector3.forward;
            }

            return dir.normalized;
        }

        /// <summary>
        /// Speed is half the charge force times the item's multiplier; e.g. charge 20 and
        /// multiplier 1.5 give 15 along lookDir. Items with a rigidbody also inherit its current
        /// linear velocity, except backpacks.
        /// </summary>
        internal static Vector3 ComputeThrowVelocity(Item item, Vector3 lookDir, float chargeForce)
        {
            Vector3 velocity = lookDir * chargeForce * 0.5f * item.throwForceMultiplier;
            if (item.rig != null && !(item is Backpack))
            {
                velocity += item.rig.linearVelocity;
            }

            return velocity;
        }

        /// <summary>
        /// Backpacks start a quarter metre above the item's transform position; other items start
        /// exactly at it.
        /// </summary>
        internal static Vector3 ThrowOrigin(Item item)
        {
            Vector3 origin = item.transform.position;
            if (item is Backpack)
            {
                origin += 0.25f * Vector3.up;
            }

            return origin;
        }

        /// <summary>
        /// The spin axis is horizontal and perpendicular to the look direction. Its size is half
        /// the charge force times the sine of the angle to up; e.g. lookDir forward with charge 20
        /// gives (-10, 0, 0). Looking straight up or down gives no spin.
        /// </summary>
        internal static Vector3 ComputeThrowAngularVelocity(Item item, Vector3 lookDir, float chargeForce)
        {
            if (item.itemTags.HasFlag(Item.ItemTags.DoNotSpin))
            {
                return Vector3.zero;
            }

            return Vector3.Cross(lookDir, Vector3.up) * chargeForce * 0.5f;
        }

        // Renderer bounds in item-root local space. Particle, line and trail renderers and
        // anything under a preview hand node are skipped.
        internal static bool TryGetLocalRenderBounds(GameObject root, out Bounds bounds)
        {
            bounds = default(Bounds);
            if (root == null)
            {
                return false;
            }

            // Each renderer's bounds are a world axis-aligned box. All 8 corners are moved into
            // root-local space and enclosed, so the local box contains the renderer but is looser
            // when the root is rotated.
            Transform rootTransform = root.transform;
            // The true argument includes inactive children; disabled renderers are still dropped
            // below.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer ||
                    renderer is LineRenderer || renderer is TrailRenderer ||
                    IsUnderHandNode(rootTransform, renderer.transform))
                {
                    continue;
                }

                Bounds world = renderer.bounds;
                // Zero-size bounds are skipped so an empty point cannot stretch the box.
                if (world.size.sqrMagnitude < 1e-8f)
                {
                    continue;
                }

                Vector3 worldCenter = world.center;
                Vector3 extents = world.extents;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 corner = worldCenter + new Vector3(
                                extents.x * sx,
                                extents.y * sy,
                                extents.z * sz);
                            Vector3 local = rootTransform.InverseTransformPoint(corner);
                            // The first corner seeds a zero-size box there. Encapsulating into the
                            // default box would wrongly include the local origin.
                            if (!any)
                            {
                                bounds = new Bounds(local, Vector3.zero);
                                any = true;
                            }
                            else
                            {
                                bounds.Encapsulate(local);
                            }
                        }
                    }
                }
            }

            // False when root is null or no renderer qualified; bounds is then left at default.
            return any;
        }

        /// <summary>
        /// Checks node itself and each parent up to, but not including, root. A node outside root's
        /// hierarchy is walked up to the scene top.
        /// </summary>
        private static bool IsUnderHandNode(Transform root, Transform node)
        {
            while (node != null && node != root)
            {
                if (PreviewClone.IsHandNodeName(node.name))
                {
                    return true;
                }

                node = node.parent;
            }

            return false;
        }

        // How far the item's own collider volume extends along worldNormal, measured from its
        // body position. Child collider offsets count; non-uniform child scale is approximated
        // per-axis.
        internal static float GetItemSupportAlong(Item item, Vector3 worldNormal)
        {
            // Starting at zero clamps the result: null input, no usable colliders, or colliders
            // lying wholly on the normal side of the body all give 0.
            float support = 0f;
            if (item == null || item.colliders == null)
            {
                return support;
            }

            // A zero normal falls back to world up.
            Vector3 normal = worldNormal.sqrMagnitude > 1e-8f ? worldNormal.normalized : Vector3.up;
            Vector3 bodyPos = item.transform.position;
            for (int i = 0; i < item.colliders.Length; i++)
            {
                Collider col = item.colliders[i];
                if (col == null || col.isTrigger || !col.enabled)
                {
                    continue;
                }

                Transform colT = col.transform;
                Vector3 lossy = colT.lossyScale;
                float radius;
                Vector3 worldCenter;
                if (col is SphereCollider sphere)
                {
                    // Non-uniform scale is covered by using the largest absolute axis, which
                    // overestimates a squashed sphere.
                    radius = sphere.radius * Mathf.Max(Mathf.Abs(lossy.x),
                        Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                    worldCenter = colT.TransformPoint(sphere.center);
                }
                else if (col is CapsuleCollider capsule)
                {
                    // The cap radius uses the larger of the two scales perpendicular to the
                    // capsule axis (direction 0 = x, 2 = z, else y).
                    float perpScale = capsule.direction == 0
                        ? Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z))
                        : capsule.direction == 2
                            ? Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y))
                            : Mathf.Max(Mathf.Abs(lossy.x), Mathf.Abs(lossy.z));
                    Vector3 axis = capsule.direction == 0 ? Vector3.right
                        : capsule.direction == 1 ? Vector3.up
                        : Vector3.forward;
                    Vector3 worldAxis = colT.TransformDirection(axis);
                    float axisScale = colT.TransformVector(axis).magnitude;
                    // Half of the straight middle section is height/2 minus radius, floored at 0
                    // for sphere-like capsules, then scaled along the axis.
                    float halfSegment = Mathf.Max(0f, capsule.height * 0.5f - capsule.radius) * axisScale;
                    // For example, radius 0.1, height 1, unit scale, axis along the normal: 0.1 +
                    // 0.4 = 0.5. With the axis perpendicular it is just 0.1.
                    radius = capsule.radius * perpScale
                        + halfSegment * Mathf.Abs(Vector3.Dot(worldAxis, normal));
                    worldCenter = colT.TransformPoint(capsule.center);
                }
                else if (col is BoxCollider box)
                {
                    // Each scaled half-extent is projected onto the normal; e.g. half (0.5, 0.1,
                    // 0.2) on an unrotated box with normal up gives 0.1.
                    Vector3 half = Vector3.Scale(box.size * 0.5f, lossy);
                    radius = Mathf.Abs(half.x * Vector3.Dot(colT.right, normal))
                        + Mathf.Abs(half.y * Vector3.Dot(colT.up, normal))
                        + Mathf.Abs(half.z * Vector3.Dot(colT.forward, normal));
                    worldCenter = colT.TransformPoint(box.center);
                }
                else
                {
                    // Mesh colliders and anything else unmodeled: axis-agnostic bounds face.
                    Bounds bounds = col.bounds;
                    Vector3 ext = bounds.extents;
                    radius = Mathf.Abs(ext.x * normal.x) + Mathf.Abs(ext.y * normal.y)
                        + Mathf.Abs(ext.z * normal.z);
                    worldCenter = bounds.center;
                }

                // This is how far the collider reaches from the body position toward -normal. A
                // sphere of radius 0.2 centred 0.05 above the body with normal up gives 0.15, the
                // height the body must sit off a surface with that normal for this collider to
                // touch it.
                float distAlong = radius - Vector3.Dot(worldCenter - bodyPos, normal);
                if (distAlong > support)
                {
                    support = distAlong;
                }
            }

            return support;
        }

        /// <summary>
        /// Takes the largest per-collider size estimate. Capsules count only their scaled radius;
        /// boxes and other shapes use the mean of their half-extents, e.g. box size (1, 0.2, 0.4)
        /// gives (0.5 + 0.1 + 0.2) / 3 ≈ 0.267.
        /// </summary>
        internal static float GetItemRadius(Item item)
        {
            float radius = 0f;
            if (item != null && item.colliders != null)
            {
                for (int i = 0; i < item.colliders.Length; i++)
                {
                    Collider col = item.colliders[i];
                    if (col == null || col.isTrigger || !col.enabled)
                    {
                        continue;
                    }

                    Vector3 itemScale = col.transform.lossyScale;
                    float colliderRadius;
                    if (col is SphereCollider sphere)
                    {
                        colliderRadius = sphere.radius * Mathf.Max(Mathf.Abs(itemScale.x),
                            Mathf.Max(Mathf.Abs(itemScale.y), Mathf.Abs(itemScale.z)));
                    }
                    else if (col is CapsuleCollider capsule)
                    {
                        float max = capsule.direction == 0
                            ? Mathf.Max(Mathf.Abs(itemScale.y), Mathf.Abs(itemScale.z))
                            : capsule.direction == 2
                                ? Mathf.Max(Mathf.Abs(itemScale.x), Mathf.Abs(itemScale.y))
                                : Mathf.Max(Mathf.Abs(itemScale.x), Mathf.Abs(itemScale.z));
                        colliderRadius = capsule.radius * max;
                    }
                    else if (col is BoxCollider box)
                    {
                        Vector3 half = Vector3.Scale(box.size * 0.5f, itemScale);
                        colliderRadius = (Mathf.Abs(half.x) + Mathf.Abs(half.y) + Mathf.Abs(half.z)) / 3f;
                    }
                    else
                    {
                        Vector3 bounds = col.bounds.extents;
                        colliderRadius = (Mathf.Abs(bounds.x) + Mathf.Abs(bounds.y) + Mathf.Abs(bounds.z)) / 3f;
                    }

                    if (colliderRadius > radius)
                    {
                        radius = colliderRadius;
                    }
                }
            }

            // Below 0.02, including the no-collider case, falls back to 0.12. The clamp then keeps
            // every result in 0.05–0.6.
            if (radius < 0.02f)
            {
                radius = 0.12f;
            }

            return Mathf.Clamp(radius, 0.05f, 0.6f);
        }

        // Instance material for colliders on a rigidbody, shared material otherwise.
        internal static float GetHitBounciness(Collider col)
        {
            if (col == null)
            {
                return 0f;
            }

            PhysicsMaterial mat = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            // Bounciness is clamped to 0–1; with no material it is 0.
            return mat != null ? Mathf.Clamp01(mat.bounciness) : 0f;
        }

        /// <summary>
        /// Falls back to 0.6 for a null collider or missing material; negative friction is floored
        /// at 0.
        /// </summary>
        internal static float GetHitFriction(Collider col)
        {
            if (col == null)
            {
                return 0.6f;
            }

            PhysicsMaterial mat = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return mat != null ? Mathf.Max(0f, mat.dynamicFriction) : 0.6f;
        }

        /// <summary>
        /// Same rules as GetHitFriction, for static friction.
        /// </summary>
        internal static float GetHitStaticFriction(Collider col)
        {
            if (col == null)
            {
                return 0.6f;
            }

            PhysicsMaterial mat = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return mat != null ? Mathf.Max(0f, mat.staticFriction) : 0.6f;
        }

        /// <summary>
        /// Average is the fallback combine mode when there is no collider or material.
        /// </summary>
        internal static PhysicsMaterialCombine GetHitBounceCombine(Collider col)
        {
            if (col == null)
            {
                return PhysicsMaterialCombine.Average;
            }

            PhysicsMaterial mat = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return mat != null ? mat.bounceCombine : PhysicsMaterialCombine.Average;
        }

        internal static PhysicsMaterialCombine GetHitFrictionCombine(Collider col)
        {
            if (col == null)
            {
                return PhysicsMaterialCombine.Average;
            }

            PhysicsMaterial mat = col.attachedRigidbody != null ? col.material : col.sharedMaterial;
            return mat != null ? mat.frictionCombine : PhysicsMaterialCombine.Average;
        }

        /// <summary>
        /// Strips one trailing "(Clone)", as Unity appends to instantiated objects;
        /// "Lantern(Clone)" becomes "Lantern", while "X(Clone)(Clone)" keeps one suffix.
        /// </summary>
        internal static string PrefabNameOf(Item item)
        {
            if (item == null)
            {
                return null;
            }

            string name = item.gameObject.name;
            if (name.EndsWith("(Clone)"))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }

            return name;
        }

        /// <summary>
        /// Looks under the "0_Items/" Resources folder first, then at the bare path; returns null
        /// if neither loads or the name is empty.
        /// </summary>
        internal static GameObject LoadItemPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            GameObject prefab = Resources.Load<GameObject>("0_Items/" + name);
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>(name);
            }

            return prefab;
        }

        /// <summary>
        /// Depth-first over the whole hierarchy, including inactive children; a null root is
        /// ignored.
        /// </summary>
        internal static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            go.layer = layer;
            for (int i = 0; i < go.transform.childCount; i++)
            {
                SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
            }
        }

        // Returns a rotation whose up aligns with wantedUp, oriented from wantedRight as far as
        // the up constraint allows. Returns identity when the constraint is degenerate.
        internal static Quaternion FromUpAndRightPrioUp(Vector3 wantedRight, Vector3 wantedUp)
        {
            Vector3 up = wantedUp.normalized;
            // Crossing the projected right with up gives the forward for LookRotation. The
            // resulting rotation's right axis is then exactly wantedRight projected onto the plane
            // perpendicular to up.
            Vector3 right = Vector3.Cross(Vector3.ProjectOnPlane(wantedRight, up).normalized, up);
            if (right.sqrMagnitude < 1e-8f)
            {
                // Reached when wantedRight is parallel to up or zero, and its projection
                // normalizes to zero. Forward is used instead, or right when up lies along forward.
                right = Vector3.Cross(Mathf.Abs(up.z) < 0.999f ? Vector3.forward : Vector3.right, up);
            }

            // Still zero only when wantedUp itself is zero.
            if (right.sqrMagnitude < 1e-8f)
            {
                return Quaternion.identity;
            }

            return Quaternion.LookRotation(right, up);
        }
    }

    // One collider's shape in item-local space. World-space queries take the root pose.
    internal sealed class ShapeProbe
    {
        internal Collider Source;
        internal CastShape Shape;
        internal Vector3 LocalCenter;
        internal Quaternion LocalRotation = Quaternion.identity;
        internal Vector3 LocalPosePosition;
        internal Quaternion LocalPoseRotation = Quaternion.identity;
        internal float Radius;
        internal float CapRadius;
        internal float CapHeight;
        internal int CapDirection; // 0 = x, 1 = y, 2 = z
        internal Vector3 BoxHalf;
        /// <summary>
        /// Points relative to the shape's center in the collider's own frame; Support rotates them
        /// by the world rotation.
        /// </summary>
        internal Vector3[] HullPoints;
        internal Vector3 LastSupportLocal;
        /// <summary>
        /// Defaults to 0.01 unless set.
        /// </summary>
        internal float ContactOffset = 0.01f;
        internal float Bounciness;
        internal float Friction;
        internal float StaticFriction;
        internal PhysicsMaterialCombine BounceCombine;
        internal PhysicsMaterialCombine FrictionCombine;
        // Farthest extent of the shape from its center.
        internal float BoundingRadius()
        {
            // For a capsule, CapHeight includes both caps, so half of it is the reach along the
            // axis. A box returns its half-diagonal, e.g. half (1, 2, 2) gives 3.
            switch (Shape)
            {
                case CastShape.Sphere:
                    return Radius;
                case CastShape.Capsule:
                    return Mathf.Max(CapHeight * 0.5f, CapRadius);
                case CastShape.Hull:
                    float max = 0f;
                    for (int i = 0; i < HullPoints.Length; i++)
                    {
                        max = Mathf.Max(max, HullPoints[i].magnitude);
                    }
                    return max;
                default:
                    return BoxHalf.magnitude;
            }
        }

        /// <summary>
        /// LocalCenter is offset in the root's frame, so it is rotated by the root before adding
        /// the root position.
        /// </summary>
        internal Vector3 WorldCenter(Vector3 rootPos, Quaternion rootRot)
        {
            return rootPos + rootRot * LocalCenter;
        }

        // Collider world orientation.
        internal Quaternion WorldRotation(Quaternion rootRot)
        {
            return rootRot * LocalRotation;
        }

        /// <summary>
        /// Returns the distance from the shape's center to its farthest point along n, assuming n
        /// is unit length. worldRot is the collider's world orientation, as from WorldRotation. The
        /// hull case starts at 0, so it is never negative.
        /// </summary>
        internal float Support(Vector3 n, Quaternion worldRot)
        {
            switch (Shape)
            {
                case CastShape.Sphere:
                    return Radius;
                case CastShape.Capsule:
                    Vector3 axisWorld = worldRot * DirectionVector(CapDirection);
                    float segment = Mathf.Max(0f, CapHeight * 0.5f - CapRadius);
                    return CapRadius + segment * Mathf.Abs(Vector3.Dot(axisWorld, n));
                case CastShape.Hull:
                    float best = 0f;
                    for (int i = 0; i < HullPoints.Length; i++)
                    {
                        float dot = Vector3.Dot(worldRot * HullPoints[i], n);
                        if (dot > best)
                        {
                            best = dot;
                        }
                    }
                    return best;
                default:
                    Vector3 ax = worldRot * Vector3.right;
                    Vector3 ay = worldRot * Vector3.up;
                    Vector3 az = worldRot * Vector3.forward;
                    // Sum of the projected half-extents; e.g. an unrotated box with half (0.5,
                    // 0.1, 0.2) and n = up gives 0.1.
                    return Mathf.Abs(BoxHalf.x * Vector3.Dot(n, ax))
                        + Mathf.Abs(BoxHalf.y * Vector3.Dot(n, ay))
                        + Mathf.Abs(BoxHalf.z * Vector3.Dot(n, az));
            }
        }

        /// <summary>
        /// 0 maps to x and 2 to z, and any other value maps to y. This matches Unity's
        /// CapsuleCollider.direction.
        /// </summary>
        internal static Vector3 DirectionVector(int dir)
        {
            switch (dir)
            {
                case 0: return Vector3.right;
                case 2: return Vector3.forward;
                default: return Vector3.up;
            }
        }
    }
}
