using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>
    /// A support shape for one sphere, box, capsule or hull collider of a
    /// multi collider item.
    /// </summary>
    internal sealed class ShapeProbe
    {
        internal Collider Source;
        internal CastShape Shape;
        internal Vector3 LocalCenter;
        internal Vector3 LocalPosePosition;
        internal Quaternion LocalRotation = Quaternion.identity;
        internal Quaternion LocalPoseRotation = Quaternion.identity;
        internal float Radius;
        internal float CapRadius;
        internal float CapHeight;
        internal int CapDirection;
        internal Vector3 BoxHalf;
        internal Vector3[] HullPoints;
        internal float ContactOffset = 0.01f;
        // Material of this probe's own source collider.
        internal float Bounciness;
        internal float Friction;
        internal float StaticFriction;
        internal PhysicsMaterialCombine BounceCombine;
        internal PhysicsMaterialCombine FrictionCombine;
        internal Vector3 LastSupportLocal;

        /// <summary>Largest distance from the item's anchor to anywhere on this shape.</summary>
        internal float BoundingRadius()
        {
            // For a box this is the half diagonal, so half extents (0.5, 0.5, 0.5) give about
            // 0.866. HullPoints must be non-null for a Hull shape.
            switch (Shape)
            {
                case CastShape.Sphere:
                    return Radius;
                case CastShape.Capsule:
                    return Mathf.Max(CapHeight * 0.5f, CapRadius);
                case CastShape.Hull:
                    float r = 0f;
                    for (int i = 0; i < HullPoints.Length; i++) { r = Mathf.Max(r, HullPoints[i].magnitude); }
                    return r;
                default:
                    return BoxHalf.magnitude;
            }
        }

        /// <summary>World position of this shape's center under the given root pose.</summary>
        internal Vector3 WorldCenter(Vector3 rootPos, Quaternion rootRot)
        {
            return rootPos + rootRot * LocalCenter;
        }

        /// <summary>World rotation of this shape for the given root rotation.</summary>
        internal Quaternion WorldRotation(Quaternion rootRot)
        {
            return rootRot * LocalRotation;
        }

        /// <summary>
        /// Extent of this shape along a world direction, for a shape sitting at the
        /// item's anchor point and rotated by the given world rotation.
        /// </summary>
        internal float Support(Vector3 n, Quaternion worldRot)
        {
            // n is expected to be unit length. The result is the shape's reach along n from its
            // own center.
            switch (Shape)
            {
                case CastShape.Sphere:
                    return Radius;
                case CastShape.Capsule:
                {
                    Vector3 axis = worldRot * DirectionVector(CapDirection);
                    // This is the half length of the inner segment. A capsule whose height is at
                    // most twice its radius acts as a sphere. Example: radius 0.1, height 0.5 and
                    // axis along n give 0.1 + 0.15 = 0.25.
                    float len = Mathf.Max(0f, CapHeight * 0.5f - CapRadius);
                    return CapRadius + len * Mathf.Abs(Vector3.Dot(axis, n));
                }
                case CastShape.Hull:
                {
                    // Starting at zero means the result is never negative, so the anchor always
                    // counts as inside the hull.
                    float best = 0f;
                    for (int i = 0; i < HullPoints.Length; i++)
                    {
                        float d = Vector3.Dot(worldRot * HullPoints[i], n);
                        if (d > best) { best = d; }
                    }
                    return best;
                }
                default:
                {
                    Vector3 ax = worldRot * Vector3.right;
                    Vector3 ay = worldRot * Vector3.up;
                    Vector3 az = worldRot * Vector3.forward;
                    // Example: a unit cube with half extents of 0.5 along the face diagonal
                    // (0.707, 0.707, 0) gives about 0.707.
                    return Mathf.Abs(BoxHalf.x * Vector3.Dot(n, ax))
                         + Mathf.Abs(BoxHalf.y * Vector3.Dot(n, ay))
                         + Mathf.Abs(BoxHalf.z * Vector3.Dot(n, az));
                }
            }
        }

        internal static Vector3 DirectionVector(int dir)
        {
            // Uses the same encoding as CapsuleCollider.direction: 0 = X, 1 = Y, 2 = Z. Any other
            // value falls back to Y.
            switch (dir)
            {
                case 0: return Vector3.right;
                case 2: return Vector3.forward;
                default: return Vector3.up;
            }
        }
    }
}
