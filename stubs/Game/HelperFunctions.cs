// Stand-in for the host game (Assembly-CSharp.dll): HelperFunctions, the game's layer masks and segment line checks.
// Not the real game.
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        TerrainMap
    }

    private static readonly RaycastHit[] SphereHits = new RaycastHit[64];

    // Level geometry: the Terrain and Map layers.
    public static LayerMask terrainMapMask
    {
        get { return LayerMask.GetMask("Terrain", "Map"); }
    }

    public static LayerMask GetMask(LayerType layerType)
    {
        switch (layerType)
        {
            case LayerType.TerrainMap: return terrainMapMask;
            default: return LayerMask.GetMask("Default", "Terrain", "Map", "Character", "Item", "Rope", "Vines");
        }
    }

    // First hit on the segment from -> to (a sphere sweep when radius > 0); default(RaycastHit) when nothing is hit.
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        if (distance < 1e-6f) return default(RaycastHit);
        Vector3 direction = delta / distance;
        int mask = GetMask(layerType);
        if (radius <= 0f)
        {
            RaycastHit hit;
            return Physics.Raycast(from, direction, out hit, distance, mask, triggerInteraction) ? hit : default(RaycastHit);
        }

        int count = Physics.SphereCastNonAlloc(from, radius, direction, SphereHits, distance, mask, triggerInteraction);
        RaycastHit best = default(RaycastHit);
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            if (!found || SphereHits[i].distance < best.distance)
            {
                best = SphereHits[i];
                found = true;
            }
        }
        return best;
    }

    // Every hit on the segment, written into buffer (unsorted); returns how many were written.
    public static int LineCheckAll(Vector3 from, Vector3 to, LayerType layerType, RaycastHit[] buffer, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (buffer == null || buffer.Length == 0) return 0;
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        if (distance < 1e-6f) return 0;
        Vector3 direction = delta / distance;
        int mask = GetMask(layerType);
        if (radius <= 0f) return Physics.RaycastNonAlloc(from, direction, buffer, distance, mask, triggerInteraction);
        return Physics.SphereCastNonAlloc(from, radius, direction, buffer, distance, mask, triggerInteraction);
    }
}
