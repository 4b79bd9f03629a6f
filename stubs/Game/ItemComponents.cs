// Stand-in for the host game (Assembly-CSharp.dll): the item behaviour components the plugin looks for (impact and
// break effects, fungi, dynamite, raycast launchers, area effects). Data fields only. Not the real game.
using System.Collections.Generic;
using UnityEngine;

public class Basketball : MonoBehaviour
{
    // Applied on a wall bounce: horizontal speed is scaled by xzBounceLoss and yFall is taken off the vertical speed.
    public float xzBounceLoss = 0.7f;
    public float yFall = 0.5f;
}

public class Snowball : MonoBehaviour
{
}

public class StickyItemComponent : MonoBehaviour
{
    public float throwChargeRequirement = 0.5f;
}

public class KnockOutPlayerOnImpact : MonoBehaviour
{
}

public class Mandrake : MonoBehaviour
{
}

public class Beehive : MonoBehaviour
{
}

public class ChessStabilizer : MonoBehaviour
{
}

public class EventOnItemCollision : MonoBehaviour
{
}

public class Breakable : MonoBehaviour
{
    public bool breakOnCollision = true;
    public float minBreakVelocity = 2f;
    public List<GameObject> instantiateOnBreak = new List<GameObject>();
}

public class CloudFungus : MonoBehaviour
{
    // Breaks once it has flown timeAliveNeeded seconds and falls faster than yVelocityNeeded (negative: downwards).
    public float timeAliveNeeded = 0.5f;
    public float yVelocityNeeded = -5f;
    public GameObject instantiateOnBreak;
}

public class ShelfShroom : MonoBehaviour
{
    public bool breakOnCollision = true;
    public float minBreakVelocity = 2f;
    public bool stickToNormal = true;
    public GameObject instantiateOnBreak;
}

public class Dynamite : MonoBehaviour
{
    private const float StartFuseTime = 5f;

    public GameObject explosionPrefab;

    // A fresh stick carries an unlit fuse.
    private void Awake()
    {
        Item item = GetComponent<Item>();
        if (item == null) return;
        item.GetData<FloatItemData>(DataEntryKey.FuseTime).Value = StartFuseTime;
        item.GetData<BoolItemData>(DataEntryKey.Lit).Value = false;
    }
}

public class AOE : MonoBehaviour
{
    public float range = 6f;
    public bool ignoreFactor;
    public float minFactor;
    public float factorPow = 1f;
    // Positive hurts, negative heals.
    public float statusAmount = 0.5f;
}

public class StatusEmitter : MonoBehaviour
{
    public float radius = 4f;
    public float outerFade = 1f;
    // Positive hurts, negative heals.
    public float amount = -0.05f;
}

public class Action_RaycastDart : MonoBehaviour
{
    public Transform spawnTransform;
    public float maxDistance = 30f;
    public float dartCollisionSize = 0.2f;
}

namespace Peak
{
    public class WarpOnThrow : MonoBehaviour
    {
        public float minVelocity = 2f;
        public float minTime = 0.1f;
        public float maxTime = 3f;
        public float moveAwayFromWallDistance = 0.5f;
    }

    public class Action_RaycastSpawnSomething : MonoBehaviour
    {
        // Null: the ray starts at the camera.
        public Transform rayOrigin;
        public float maxDistance = 50f;
        public LayerMask hitLayerMask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.Ignore;
        public float backOffFromHitDistance = 0.5f;
        public GameObject prefabToSpawn;
    }
}
