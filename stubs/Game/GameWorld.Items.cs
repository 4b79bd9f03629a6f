// Stand-in for the host game (Assembly-CSharp.dll): GameWorld's item prefabs (registered as "0_Items/<Name>") and the
// prefabs they spawn. Not the real game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static partial class GameWorld
{
    private static void BuildItems()
    {
        int vines = LayerMask.NameToLayer("Vines");
        int rope = LayerMask.NameToLayer("Rope");

        // Magic bean and the vine it plants.
        GameObject beanVine = new GameObject("MagicBeanVine");
        MagicBeanVine vine = beanVine.AddComponent<MagicBeanVine>();
        vine.body = Model(beanVine, "Body", PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f), new Vector3(0.3f, 1f, 0.3f),
            Lit("MagicBeanVine", new Color(0.2f, 0.7f, 0.2f))).transform;
        Asset(beanVine, vines);
        GameObject bean = NewItem("MagicBean", PrimitiveType.Sphere, new Vector3(0.2f, 0.2f, 0.2f), new Color(0.3f, 0.8f, 0.3f));
        bean.AddComponent<MagicBean>().plantPrefab = vine;
        Register(bean);

        // Rope cannon: anchor prefab -> rope prefab.
        GameObject ropePrefab = new GameObject("Rope");
        ropePrefab.AddComponent<Rope>();
        ropePrefab.AddComponent<PhotonView>();
        RopeBoneVisualizer visualizer = ropePrefab.AddComponent<RopeBoneVisualizer>();
        visualizer.ropeMaterial = Lit("Rope", new Color(0.6f, 0.45f, 0.25f));
        visualizer.ghostMaterial = Lit("RopeGhost", new Color(1f, 1f, 1f, 0.5f));
        Asset(ropePrefab, rope);
        GameObject anchorPrefab = new GameObject("RopeAnchorWithRope");
        anchorPrefab.AddComponent<PhotonView>();
        RopeAnchor anchor = anchorPrefab.AddComponent<RopeAnchor>();
        anchor.anchorPoint = Child(anchorPrefab, "AnchorPoint", new Vector3(0f, 0.1f, 0f));
        RopeAnchorWithRope anchorWithRope = anchorPrefab.AddComponent<RopeAnchorWithRope>();
        anchorWithRope.ropePrefab = ropePrefab;
        Model(anchorPrefab, "Model", PrimitiveType.Cube, new Vector3(0f, 0.05f, 0f), new Vector3(0.2f, 0.1f, 0.2f),
            Lit("RopeAnchor", new Color(0.5f, 0.5f, 0.55f)));
        Asset(anchorPrefab, 0);
        GameObject cannon = NewItem("RopeCannon", PrimitiveType.Cube, new Vector3(0.15f, 0.2f, 0.4f), new Color(0.55f, 0.35f, 0.2f));
        RopeShooter ropeShooter = cannon.AddComponent<RopeShooter>();
        ropeShooter.ropeAnchorWithRopePref = anchorPrefab;
        ropeShooter.spawnPoint = Child(cannon, "SpawnPoint", new Vector3(0f, 0f, 0.25f));
        Register(cannon);

        // Chain launcher and the hanging vine.
        GameObject chainVine = new GameObject("ChainVine");
        chainVine.AddComponent<PhotonView>();
        GameObject chainPiece = Prop("ChainPiece", PrimitiveType.Cube, Vector3.one, new Color(0.6f, 0.6f, 0.65f));
        Asset(chainPiece, vines);
        chainVine.AddComponent<JungleVine>().piecePrefab = chainPiece;
        Asset(chainVine, vines);
        GameObject chainShooter = NewItem("ChainShooter", PrimitiveType.Cube, new Vector3(0.15f, 0.2f, 0.4f), new Color(0.4f, 0.4f, 0.45f));
        chainShooter.AddComponent<VineShooter>().vinePrefab = chainVine;
        Register(chainShooter);

        // Dynamite and its explosion (AOE range 6).
        GameObject explosion = new GameObject("DynamiteExplosion");
        explosion.AddComponent<AOE>().range = 6f;
        Asset(explosion, 0);
        GameObject dynamite = NewItem("Dynamite", PrimitiveType.Cube, new Vector3(0.1f, 0.1f, 0.3f), new Color(0.85f, 0.15f, 0.1f));
        dynamite.AddComponent<Dynamite>().explosionPrefab = explosion;
        Register(dynamite);

        // Shelf fungi: break on impact into a platform.
        Shroom("ShelfShroom", new Color(0.8f, 0.6f, 0.3f), false);
        Shroom("BounceShroom", new Color(0.3f, 0.6f, 1f), false);
        Shroom("HealingShroom", new Color(0.9f, 0.4f, 0.6f), true);

        GameObject cloud = Prop("CloudFungusCloud", PrimitiveType.Cube, new Vector3(3f, 0.5f, 3f), new Color(0.9f, 0.9f, 1f));
        Asset(cloud, 0);
        GameObject cloudFungus = NewItem("CloudFungus", PrimitiveType.Sphere, new Vector3(0.24f, 0.24f, 0.24f), new Color(0.85f, 0.9f, 1f));
        cloudFungus.AddComponent<CloudFungus>().instantiateOnBreak = cloud;
        Register(cloudFungus);

        GameObject warp = NewItem("WarpShroom", PrimitiveType.Sphere, new Vector3(0.24f, 0.24f, 0.24f), new Color(0.6f, 0.3f, 0.9f));
        warp.AddComponent<Peak.WarpOnThrow>();
        Register(warp);

        // Raycast launchers.
        GameObject field = Prop("AntiGravityField", PrimitiveType.Sphere, new Vector3(1f, 1f, 1f), new Color(0.5f, 0.8f, 1f));
        Asset(field, 0);
        GameObject antiGravity = NewItem("AntiGravityCannon", PrimitiveType.Cube, new Vector3(0.15f, 0.2f, 0.4f), new Color(0.3f, 0.5f, 0.9f));
        Peak.Action_RaycastSpawnSomething spawn = antiGravity.AddComponent<Peak.Action_RaycastSpawnSomething>();
        spawn.hitLayerMask = HelperFunctions.terrainMapMask;
        spawn.prefabToSpawn = field;
        Register(antiGravity);
        GameObject dart = NewItem("HealingDart", PrimitiveType.Cube, new Vector3(0.1f, 0.15f, 0.3f), new Color(0.3f, 0.9f, 0.5f));
        dart.AddComponent<Action_RaycastDart>().spawnTransform = Child(dart, "Muzzle", new Vector3(0f, 0f, 0.2f));
        Register(dart);

        // Poison flask: breaks into a poison cloud (AOE, no collider).
        GameObject poison = Prop("PoisonCloud", PrimitiveType.Sphere, new Vector3(1f, 1f, 1f), new Color(0.4f, 0.8f, 0.2f));
        foreach (Collider c in poison.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        AOE poisonArea = poison.AddComponent<AOE>();
        poisonArea.range = 4f;
        poisonArea.ignoreFactor = true;
        poisonArea.statusAmount = 0.25f;
        Asset(poison, 0);
        GameObject flask = NewItem("PoisonFlask", PrimitiveType.Sphere, new Vector3(0.2f, 0.2f, 0.2f), new Color(0.3f, 0.7f, 0.2f));
        flask.AddComponent<Breakable>().instantiateOnBreak = new List<GameObject> { poison };
        Register(flask);

        GameObject snowball = NewItem("Snowball", PrimitiveType.Sphere, new Vector3(0.2f, 0.2f, 0.2f), Color.white);
        snowball.AddComponent<Snowball>();
        Register(snowball);

        GameObject basketball = NewItem("Basketball", PrimitiveType.Sphere, new Vector3(0.24f, 0.24f, 0.24f), new Color(0.95f, 0.45f, 0.1f));
        basketball.AddComponent<Basketball>();
        PhysicsMaterial bouncy = new PhysicsMaterial();
        bouncy.name = "Basketball";
        bouncy.bounciness = 0.8f;
        bouncy.bounceCombine = PhysicsMaterialCombine.Maximum;
        foreach (Collider c in basketball.GetComponentsInChildren<Collider>(true)) c.sharedMaterial = bouncy;
        Register(basketball);

        GameObject backpack = NewItem("Backpack", PrimitiveType.Cube, new Vector3(0.4f, 0.5f, 0.3f), new Color(0.6f, 0.3f, 0.2f), true);
        backpack.GetComponent<Backpack>().backpackType = BackpackSlot.BackpackType.Large;
        Register(backpack);

        GameObject chess = NewItem("ChessPiece", PrimitiveType.Cube, new Vector3(0.1f, 0.25f, 0.1f), new Color(0.1f, 0.1f, 0.1f));
        chess.AddComponent<ChessStabilizer>();
        Register(chess);

        GameObject apple = NewItem("Apple", PrimitiveType.Sphere, new Vector3(0.2f, 0.2f, 0.2f), new Color(0.9f, 0.1f, 0.1f));
        apple.AddComponent<EventOnItemCollision>();
        apple.GetComponent<Item>().canUseOnFriend = true;
        Register(apple);

        GameObject lantern = NewItem("Lantern", PrimitiveType.Cube, new Vector3(0.2f, 0.3f, 0.2f), new Color(1f, 0.85f, 0.4f));
        lantern.AddComponent<EventOnItemCollision>();
        lantern.GetComponent<Item>().hasSecondaryUse = true;
        Register(lantern);

        Register(NewItem("Stone", PrimitiveType.Sphere, new Vector3(0.24f, 0.24f, 0.24f), new Color(0.5f, 0.5f, 0.5f)));
    }

    // A shelf fungus that breaks on impact into a platform; the healing one's platform also heals around it.
    private static void Shroom(string name, Color color, bool healing)
    {
        GameObject platform = Prop(name + "Platform", PrimitiveType.Cube, new Vector3(1.2f, 0.15f, 1.2f), color);
        if (healing)
        {
            StatusEmitter emitter = platform.AddComponent<StatusEmitter>();
            emitter.radius = 4f;
            emitter.outerFade = 1f;
            emitter.amount = -0.05f;
        }
        Asset(platform, 0);
        GameObject shroom = NewItem(name, PrimitiveType.Sphere, new Vector3(0.24f, 0.24f, 0.24f), color);
        shroom.AddComponent<ShelfShroom>().instantiateOnBreak = platform;
        Register(shroom);
    }

    // An item root with a Rigidbody, an Item (or Backpack) and a primitive model child whose collider is the item's.
    private static GameObject NewItem(string name, PrimitiveType shape, Vector3 size, Color color, bool backpack = false)
    {
        GameObject root = new GameObject(name);
        Rigidbody rig = root.AddComponent<Rigidbody>();
        rig.mass = 0.5f;
        Item item = backpack ? root.AddComponent<Backpack>() : root.AddComponent<Item>();
        item.rig = rig;
        item.mass = rig.mass;
        Model(root, "Model", shape, Vector3.zero, size, Lit(name, color));
        return root;
    }

    // Finishes an item prefab: Item layer, collider list, asset, and "0_Items/<name>".
    private static void Register(GameObject root)
    {
        Item item = root.GetComponent<Item>();
        item.colliders = root.GetComponentsInChildren<Collider>(true);
        Asset(root, LayerMask.NameToLayer("Item"));
        Resources.Register(ItemFolder + root.name, root);
    }

    // A spawned-object prefab: an empty root with a primitive model child (renderer and collider).
    private static GameObject Prop(string name, PrimitiveType shape, Vector3 size, Color color)
    {
        GameObject root = new GameObject(name);
        Model(root, "Model", shape, Vector3.zero, size, Lit(name, color));
        return root;
    }

    private static GameObject Model(GameObject parent, string name, PrimitiveType shape, Vector3 localPosition,
        Vector3 localScale, Material material)
    {
        GameObject model = shape == PrimitiveType.Sphere ? GameObject.CreatePrimitive(PrimitiveType.Sphere) : UnitBox();
        model.name = name;
        model.transform.SetParent(parent.transform, false);
        model.transform.localPosition = localPosition;
        model.transform.localScale = localScale;
        Renderer renderer = model.GetComponent<Renderer>();
        if (renderer != null) renderer.sharedMaterial = material;
        return model;
    }

    // A 1 m cube centred on its origin: mesh, renderer and BoxCollider.
    private static GameObject UnitBox()
    {
        GameObject go = new GameObject("Cube");
        go.AddComponent<MeshFilter>().sharedMesh = CubeMesh();
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>();
        return go;
    }

    private static Mesh _cubeMesh;

    // Four vertices per face so each face keeps its own normal; clockwise winding seen from outside.
    private static Mesh CubeMesh()
    {
        if (_cubeMesh != null) return _cubeMesh;
        Vector3[] normals6 = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        Vector3[] vertices = new Vector3[24];
        Vector3[] normals = new Vector3[24];
        Vector2[] uv = new Vector2[24];
        int[] triangles = new int[36];
        for (int f = 0; f < 6; f++)
        {
            Vector3 n = normals6[f];
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 v = Vector3.Cross(n, u);
            Vector3[] corners = { n - u - v, n - u + v, n + u + v, n + u - v };
            for (int k = 0; k < 4; k++)
            {
                vertices[f * 4 + k] = corners[k] * 0.5f;
                normals[f * 4 + k] = n;
                uv[f * 4 + k] = new Vector2(k == 2 || k == 3 ? 1f : 0f, k == 1 || k == 2 ? 1f : 0f);
            }
            int b = f * 4;
            int[] quad = { b, b + 2, b + 1, b, b + 3, b + 2 };
            for (int k = 0; k < 6; k++) triangles[f * 6 + k] = quad[k];
        }
        _cubeMesh = new Mesh();
        _cubeMesh.name = "Cube";
        _cubeMesh.vertices = vertices;
        _cubeMesh.normals = normals;
        _cubeMesh.uv = uv;
        _cubeMesh.triangles = triangles;
        return _cubeMesh;
    }

    private static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    private static void Asset(GameObject root, int layer)
    {
        SetLayer(root.transform, layer);
        Engine.MarkAsset(root);
    }

    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }
}
