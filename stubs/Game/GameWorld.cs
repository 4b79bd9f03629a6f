// Stand-in for the host game (Assembly-CSharp.dll): GameWorld, the HOST side of the game. It registers the game's
// layers, collision matrix, shaders and item prefabs, builds the test level, and hands items to the local character.
// Not the real game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static partial class GameWorld
{
    private const string LitShader = "Universal Render Pipeline/Lit";
    private const string ItemFolder = "0_Items/";

    private static bool _registered;
    private static readonly List<GameObject> LevelObjects = new List<GameObject>();

    public static Character Teammate { get; private set; }

    // Registers layers, shaders and prefabs once per process, then (re)builds the level: the previous level objects,
    // held item and teammate included, are destroyed first.
    public static void Load()
    {
        if (!_registered)
        {
            RegisterLayers();
            RegisterShaders();
            BuildItems();
            _registered = true;
        }
        ClearLevel();
        BuildLevel();
    }

    // A second player (not local, not a bot, feedable) standing 1.5 m in front of the local one, facing it.
    public static void SetTeammate(bool present)
    {
        if (present && Teammate == null)
        {
            Teammate = BuildCharacter("Teammate", new Vector3(0f, 0f, 1.5f), 180f, false);
        }
        else if (!present && Teammate != null)
        {
            Forget(Teammate.gameObject);
            Object.DestroyImmediate(Teammate.gameObject);
            Teammate = null;
        }
    }

    // Replaces the local character's held item with a new instance of the named item prefab. Returns null, holding
    // nothing, when there is no such item.
    public static Item Hold(string itemName)
    {
        Character ch = Character.localCharacter;
        if (ch == null || ch.data == null) return null;
        if (ch.data.currentItem != null)
        {
            GameObject old = ch.data.currentItem.gameObject;
            Forget(old);
            Object.DestroyImmediate(old);
        }
        ch.data.currentItem = null;

        GameObject prefab = string.IsNullOrEmpty(itemName) ? null : Resources.Load<GameObject>(ItemFolder + itemName);
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab);
        Item item = go.GetComponent<Item>();
        if (item == null)
        {
            Object.DestroyImmediate(go);
            return null;
        }
        LevelObjects.Add(go);
        if (item.rig != null) item.rig.isKinematic = true;
        ch.data.currentItem = item;
        ch.PlaceViewAndItem();
        return item;
    }

    private static void RegisterLayers()
    {
        LayerMask.SetLayerName(8, "Terrain");
        LayerMask.SetLayerName(9, "Map");
        LayerMask.SetLayerName(10, "Character");
        LayerMask.SetLayerName(11, "Rope");
        LayerMask.SetLayerName(12, "Item");
        LayerMask.SetLayerName(13, "InvisWall");
        LayerMask.SetLayerName(14, "Vines");
        LayerMask.SetLayerName(15, "SDF");
        LayerMask.SetLayerName(16, "Post");
        // Players pass through ropes (they climb them) and a rope's segments do not push each other.
        int character = LayerMask.NameToLayer("Character");
        int rope = LayerMask.NameToLayer("Rope");
        Physics.IgnoreLayerCollision(character, rope, true);
        Physics.IgnoreLayerCollision(rope, rope, true);
    }

    private static void RegisterShaders()
    {
        Shader.Register("Universal Render Pipeline/Unlit", "_BaseColor", "_BaseMap", "_Surface", "_Blend", "_SrcBlend",
            "_DstBlend", "_ZWrite", "_Cull");
        Shader.Register("Sprites/Default", "_Color", "_MainTex");
        Shader.Register(LitShader, "_BaseColor", "_BaseMap", "_EmissionColor", "_Surface", "_Blend", "_SrcBlend",
            "_DstBlend", "_ZWrite", "_Cull");
    }

    internal static Material Lit(string name, Color color)
    {
        Material material = new Material(Shader.Find(LitShader));
        material.name = name;
        material.SetColor("_BaseColor", color);
        return material;
    }

    private static void BuildLevel()
    {
        int terrain = LayerMask.NameToLayer("Terrain");
        int map = LayerMask.NameToLayer("Map");
        // Ground: top face at y = 0, x and z in [-100, 100].
        Block("Terrain", terrain, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        // Wall: x in [-10, 10], y in [0, 6], z in [15, 16].
        Block("Wall", map, new Vector3(0f, 3f, 15.5f), new Vector3(20f, 6f, 1f));
        // Ledge: x in [6, 12], y in [0, 1.5], z in [4, 10].
        Block("Ledge", map, new Vector3(9f, 0.75f, 7f), new Vector3(6f, 1.5f, 6f));

        GameObject camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCamera>();
        camera.AddComponent<Interaction>();
        LevelObjects.Add(camera);

        Character local = BuildCharacter("LocalCharacter", Vector3.zero, 0f, true);
        Character.localCharacter = local;
        local.PlaceViewAndItem();
    }

    private static void ClearLevel()
    {
        for (int i = LevelObjects.Count - 1; i >= 0; i--)
            if (LevelObjects[i] != null) Object.DestroyImmediate(LevelObjects[i]);
        LevelObjects.Clear();
        Teammate = null;
        Character.localCharacter = null;
        MainCameraMovement.IsSpectating = false;
    }

    private static void Forget(GameObject go)
    {
        LevelObjects.Remove(go);
    }

    private static void Block(string name, int layer, Vector3 center, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.layer = layer;
        go.transform.position = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        LevelObjects.Add(go);
    }

    // Feet at `feet`; a 1.8 m capsule body on the Character layer; its PhotonView owned by this client when local.
    private static Character BuildCharacter(string name, Vector3 feet, float yaw, bool local)
    {
        int layer = LayerMask.NameToLayer("Character");
        GameObject root = new GameObject(name);
        root.layer = layer;
        root.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
        PhotonView view = root.AddComponent<PhotonView>();
        view.ownedLocally = local;
        Character ch = root.AddComponent<Character>();
        ch.data = root.AddComponent<CharacterData>();
        ch.data.lookValues = new Vector2(yaw, 0f);
        ch.data.isGrounded = true;
        ch.input = root.AddComponent<CharacterInput>();
        ch.refs = new CharacterRefs
        {
            items = root.AddComponent<CharacterItems>(),
            interactible = root.AddComponent<CharacterInteractible>()
        };

        GameObject body = new GameObject("Body");
        body.layer = layer;
        body.transform.SetParent(root.transform, false);
        CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
        capsule.direction = 1;
        capsule.radius = 0.3f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, Character.CenterHeight, 0f);
        LevelObjects.Add(root);
        return ch;
    }
}
