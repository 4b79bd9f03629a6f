// Stand-in for the host game (Assembly-CSharp.dll): the player character and its parts (data, input, refs, items,
// interactible), the main camera and the interaction settings. Not the real game.
using System;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static Character localCharacter;

    public CharacterData data;
    public CharacterInput input;
    public CharacterRefs refs;
    public bool isBot;

    internal const float HeadHeight = 1.6f;
    internal const float CenterHeight = 0.9f;
    private static readonly Vector3 HandOffset = new Vector3(0.25f, -0.3f, 0.5f);

    // Body centre, halfway up the 1.8 m body.
    public Vector3 Center
    {
        get { return transform.position + Vector3.up * CenterHeight; }
    }

    private void Update()
    {
        PlaceViewAndItem();
    }

    // Turns the body to the look yaw, puts the main camera at the head (local character only) and the held item,
    // kinematic, at the hand.
    internal void PlaceViewAndItem()
    {
        if (data == null) return;
        Quaternion look = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f);
        transform.rotation = Quaternion.Euler(0f, data.lookValues.x, 0f);
        Vector3 head = transform.position + Vector3.up * HeadHeight;
        if (localCharacter == this)
        {
            Transform cam = MainCamera.instance != null ? MainCamera.instance.transform
                : (Camera.main != null ? Camera.main.transform : null);
            if (cam != null) cam.SetPositionAndRotation(head, look);
        }

        Item item = data.currentItem;
        if (item != null)
        {
            item.transform.SetPositionAndRotation(head + look * HandOffset, look);
            if (item.rig != null) item.rig.isKinematic = true;
        }
    }
}

public class CharacterData : MonoBehaviour
{
    public Item currentItem;
    public StickyItemComponent currentStickyItem;
    // x is yaw and y is pitch, in degrees (positive pitch looks up).
    public Vector2 lookValues;
    public bool isGrounded;
    public bool fullyPassedOut;
    public bool dead;
}

public class CharacterInput : MonoBehaviour
{
    public bool usePrimaryIsPressed;
    public bool useSecondaryIsPressed;
    public bool dropIsPressed;
}

[Serializable]
public class CharacterRefs
{
    public CharacterItems items;
    public CharacterInteractible interactible;
}

public class CharacterItems : MonoBehaviour
{
    // Throw charge from 0 to 1; the throw force runs from minThrowForce to maxThrowForce with it.
    public float throwChargeLevel;
    public float minThrowForce = 10f;
    public float maxThrowForce = 40f;
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
}

public class CharacterInteractible : MonoBehaviour, IInteractible
{
    // HOST: whether this character accepts being fed an item.
    public bool feedable = true;

    public bool IsInteractible(Character interactor)
    {
        Character self = GetComponentInParent<Character>();
        return self != null && self != interactor;
    }

    // True when another player could feed this character: it accepts food, is alive and is not that player.
    public bool IsSecondaryInteractible(Character interactor)
    {
        Character self = GetComponentInParent<Character>();
        if (!feedable || self == null || self == interactor) return false;
        return self.data == null || !self.data.dead;
    }
}

public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public float distance = 2f;
    public float area = 0.5f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MainCameraMovement : MonoBehaviour
{
    public static bool IsSpectating;
}
