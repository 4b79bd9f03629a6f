using UnityEngine;

namespace UltimatePrediction
{
    /// <summary>The cast shape a ShapeProbe sweeps with.</summary>
    internal enum CastShape
    {
        Sphere,
        Capsule,
        Box,
        Hull
    }

    /// <summary>
    /// When a simulation stops. Full, the default, never stops on an impact.
    /// </summary>
    internal enum SimMode
    {
        Full,
        FirstAnyImpact,
        FirstTerrainImpact,
        FirstVelocityBreak,
        FirstWarpImpact
    }

    /// <summary>The stop mode with its speed, time window and vertical break speed.</summary>
    internal struct StopRule
    {
        internal SimMode Mode;
        internal float MinSpeed;
        internal float MinTime;
        internal float MaxTime;
        internal float BreakVy;
        internal bool HasBreakVy;
    }

    /// <summary>One recorded contact of a simulated or probed flight.</summary>
    internal struct SimImpact
    {
        internal Vector3 Point;
        internal Vector3 Normal;
        internal int Layer;
        internal float Speed;
        internal float Time;
    }
}
