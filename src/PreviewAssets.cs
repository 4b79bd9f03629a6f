using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimatePrediction;

/// <summary>
/// Assets/utilities shared by the preview prefabs.
///
/// Preview clones live under a hidden DontDestroyOnLoad GameObject ("UltimatePrediction.PreviewRoot"), with their
/// materials swapped to transparent ones.
/// </summary>
internal static class PreviewAssets
{
    /// <summary>
    /// Created lazily by Root and destroyed by Dispose; a Unity-destroyed object compares equal to
    /// null, so a lost root is simply rebuilt.
    /// </summary>
    private static GameObject _root;
    private static Shader _lineShader;   // a shader with clean alpha blending for the ground line
    private static Shader _solidShader;
    private static Camera _cam;
    /// <summary>
    /// Distance reported by CameraDistance when there is no camera, so width math still gets a
    /// finite value.
    /// </summary>
    private const float ReferenceDistance = 10f;
    private const float MinLinePixels = 1.5f;  // minimum on-screen thickness
    private const float MaxLinePixels = 12f; // cap so a far-away line never fills the screen

    private static Mesh _sphereMesh;

    private static Mesh _discMesh;

    // ---- Root container ----

    /// <summary>The hidden DontDestroyOnLoad container; children = preview instances. Rebuilt lazily if it was
    /// destroyed.</summary>
    internal static Transform Root
    {
        get
        {
            // Unity's overloaded null check also catches a root destroyed from outside, not only a
            // never-created one.
            if (_root == null)
            {
                _root = new GameObject("UltimatePrediction.PreviewRoot");
                // Survives scene loads, so previews and their materials outlive the scene that
                // created them until Dispose runs.
                Object.DontDestroyOnLoad(_root);
            }

            return _root.transform;
        }
    }

    internal static void Dispose()
    {
        if (_root != null)
        {
            // Destroying the root takes every preview child with it; each child's
            // PreviewMaterialHolder then releases its materials in OnDestroy.
            Object.Destroy(_root);
            _root = null;
        }

        // The sphere mesh is not released here: it belongs to a primitive built by Unity, not a
        // mesh this class created.
        if (_discMesh != null)
        {
            Object.Destroy(_discMesh);
            _discMesh = null;
        }
    }

    /// <summary>
    /// A layer for preview objects: it is none of the named layers "Terrain", "Map", "Default", "Character" and
    /// "Rope" (so scene raycasts using masks over those layers ignore previews), and it still collides with both
    /// Terrain and Map. Computed once and cached.
    /// </summary>
    internal static int IsolatedLayer
    {
        get
        {
            // -1 marks "not computed yet"; any valid layer is 0..31, so the check runs only once.
            if (_isolatedLayer < 0)
            {
                _isolatedLayer = ComputeIsolatedLayer();
            }

            return _isolatedLayer;
        }
    }

    private static int ComputeIsolatedLayer()
    {
        int terrain = LayerMask.NameToLayer("Terrain");
        int map = LayerMask.NameToLayer("Map");

        // Prefer slot 2 ("Ignore Raycast"), then unnamed slots 8..31, then named slots 8..31.
        // Falls back to 0 ("Default") when none is usable.
        if (IsUsableLayer(2, terrain, map)) return 2;

        // Pass 0 tries unnamed slots first so a preview does not share a layer the game gave a
        // purpose; pass 1 accepts named slots.
        for (int pass = 0; pass < 2; pass++)
        {
            // Slots 0..7 are Unity's built-in layers; only 2 is considered, above.
            for (int i = 8; i < 32; i++)
            {
                // LayerToName returns an empty string for an unnamed slot.
                bool named = !string.IsNullOrEmpty(LayerMask.LayerToName(i));
                if (pass == 0 && named) continue;
                if (pass == 1 && !named) continue;
                if (IsUsableLayer(i, terrain, map)) return i;
            }
        }

        UltimatePredictionPlugin.Log?.LogWarning("[UP] 找不到可用的隔离层，预览将回退到 Default 层（可能被游戏交互射线命中）。");
        // Layer 0 is Default, which IsUsableLayer rejects, so this is a knowingly degraded result.
        return 0;
    }

    private static bool IsUsableLayer(int layer, int terrain, int map)
    {
        // GetMask skips names that do not exist in this project, so a missing name simply adds no
        // bit.
        if ((LayerMask.GetMask("Terrain", "Map", "Default", "Character", "Rope") & (1 << layer)) != 0) return false;
        // A negative index means that layer name is not defined here; the collision check is
        // skipped rather than failing.
        if (terrain >= 0 && Physics.GetIgnoreLayerCollision(layer, terrain)) return false;
        if (map >= 0 && Physics.GetIgnoreLayerCollision(layer, map)) return false;
        return true;
    }

    // ---- Materials ----

    /// <summary>Shader for flat lines: the first available of a list of unlit/blended shaders.</summary>
    internal static Shader LineShader
    {
        get
        {
            if (_lineShader == null)
            {
                // Order is preference: the first shader found in the build wins, and the result
                // stays null if none exist.
                _lineShader = FindShader("Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color",
                    "Legacy Shaders/Particles/Alpha Blended Premultiply", "UI/Default");
            }

            return _lineShader;
        }
    }

    /// <summary>Shader for filled transparent surfaces when no source material is cloned: the first available of a
    /// list of unlit shaders.</summary>
    internal static Shader SolidShader
    {
        get
        {
            // If no listed shader exists this stays null and the lookup repeats on every access;
            // CreateTransparent then returns null.
            if (_solidShader == null)
            {
                _solidShader = FindShader("Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Color",
                    "Legacy Shaders/Particles/Alpha Blended Premultiply");
                UltimatePredictionPlugin.Log?.LogInfo("[UP] shader line=" + ShaderName(LineShader) + " solid=" + ShaderName(_solidShader));
            }

            return _solidShader;
        }
    }

    private static string ShaderName(Shader s) => s != null ? s.name : "NULL";

    /// <summary>Finds the first shader that actually exists in this build.</summary>
    internal static Shader FindShader(params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            Shader s = Shader.Find(names[i]);
            if (s != null) return s;
        }

        return null;
    }

    /// <summary>The active camera: the camera on <c>MainCamera.instance</c>, falling back to
    /// <c>Camera.main</c>.</summary>
    internal static Camera ActiveCamera
    {
        get
        {
            if (_cam == null)
            {
                // Cached until the camera object is destroyed; a camera switch without destruction
                // keeps the old one.
                _cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
                if (_cam == null) _cam = Camera.main;
            }

            return _cam;
        }
    }

    internal static float CameraDistance(Vector3 point)
    {
        Camera cam = ActiveCamera;
        return cam != null ? Vector3.Distance(cam.transform.position, point) : ReferenceDistance;
    }

    /// <summary>A world-space line of <paramref name="baseWidth"/> thickness rendered at world-space <paramref name="distance"/>, clamped to a sensible on-screen pixel range.</summary>
    internal static float WidthAtDistance(float baseWidth, float distance)
    {
        Camera cam = ActiveCamera;
        // Below 0.01 units the pixel clamp would shrink toward zero, so the base width is returned
        // unchanged.
        if (cam == null || distance <= 0.01f) return baseWidth;
        // Pixels per world unit at distance 1: for a 1080-pixel screen
        // and 60° FOV, 1080 / (2·tan 30°) ≈ 935.
        float pixelsPerWorldUnit = Screen.height / (2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
        if (pixelsPerWorldUnit < 1f) return baseWidth;
        // Example: at distance 20 with the 935 figure, width is clamped to roughly 0.032..0.257
        // world units (1.5..12 pixels).
        return Mathf.Clamp(baseWidth, MinLinePixels * distance / pixelsPerWorldUnit,
            MaxLinePixels * distance / pixelsPerWorldUnit);
    }

    /// <summary>Scales a color's saturation and value by <paramref name="boost"/>, keeping its alpha.</summary>
    internal static Color Boost(Color c, float boost)
    {
        // Factors at or below 0, NaN, or about 1 return the color untouched; HSV results are
        // clamped to 0..1.
        if (boost <= 0f || float.IsNaN(boost) || Mathf.Approximately(boost, 1f)) return c;
        Color.RGBToHSV(c, out float h, out float s, out float v);
        Color n = Color.HSVToRGB(h, Mathf.Clamp01(s * boost), Mathf.Clamp01(v * boost));
        n.a = c.a;
        return n;
    }

    internal static void SetColor(Material m, Color c)
    {
        if (m == null) return;
        // Sets every known tint name so the same call works on URP, built-in and particle shaders.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        // Emission gets the same color, so the tint also glows on shaders that read emission.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c);
    }

    internal static void SetAlpha(Material m, float alpha)
    {
        if (m == null) return;
        if (m.HasProperty("_BaseColor"))
        {
            Color c = m.GetColor("_BaseColor");
            c.a = alpha;
            m.SetColor("_BaseColor", c);
        }

        if (m.HasProperty("_Color"))
        {
            Color c = m.GetColor("_Color");
            c.a = alpha;
            m.SetColor("_Color", c);
        }

        if (m.HasProperty("_TintColor"))
        {
            Color c = m.GetColor("_TintColor");
            c.a = alpha;
            m.SetColor("_TintColor", c);
        }
    }

    internal static void ReleaseMaterials(GameObject root)
    {
        if (root == null) return;
        PreviewMaterialHolder holder = root.GetComponent<PreviewMaterialHolder>();
        if (holder != null) holder.Release();
    }

    /// <summary>Switches a material (URP/Standard) to zwrite-off alpha-blend.</summary>
    internal static void MakeTransparent(Material m)
    {
        if (m == null) return;
        // Standard shader flags.
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f); // URP "Surface = Transparent".
        if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 0f); // "Alpha" (URP Lit uses 0 for alpha blend).
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f); // Standard: Transparent.
        // Keywords are enabled unconditionally; on shaders without those variants they have no
        // effect.
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHATEST_ON");
        // Set last so the queue is Transparent whatever the shader property changes implied.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    /// <summary>Creates a transparent material on <paramref name="shader"/> (or <see cref="SolidShader"/>).</summary>
    internal static Material CreateTransparent(Color color, Shader shader = null, bool doubleSided = false)
    {
        Shader s = shader != null ? shader : SolidShader;
        if (s == null) return null;
        Material m = new Material(s);
        SetColor(m, color); // root color -> surface tint
        MakeTransparent(m);
        // 0 is CullMode.Off, drawing both faces of thin geometry.
        if (doubleSided && m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        return m;
    }

    /// <summary>Clones <paramref name="src"/> (keeps the game's rendering setup, just flips it transparent). Use this when
    /// the game ships a proper material for the prefab.</summary>
    internal static Material CreateTransparentPreservingShader(Material src, Color color)
    {
        if (src == null || src.shader == null) return null;
        Material m = new Material(src); // unique instance: prefab & other instances keep the original
        SetColor(m, color); // root color -> surface tint
        MakeTransparent(m);
        return m;
    }

    /// <summary>Creates a flat unlit line material ("ground stroke").</summary>
    internal static Material CreateLine(Color color)
    {
        Shader line = LineShader;
        if (line == null) return null;
        Material m = new Material(line);
        // White tint leaves color to vertex or line colors; the color parameter is not applied
        // here.
        SetColor(m, Color.white);
        MakeTransparent(m);
        // Drawn after ordinary transparent geometry so the line reads over it.
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;
        return m;
    }

    // ---- Applying transparency ----

    private static PreviewMaterialHolder GetHolder(GameObject root)
    {
        PreviewMaterialHolder holder = root.GetComponent<PreviewMaterialHolder>();
        if (holder == null) holder = root.AddComponent<PreviewMaterialHolder>();
        return holder;
    }

    /// <summary>
    /// Replaces every renderer's materials with new transparent ones owned by the root's holder;
    /// calling it twice on one root adds a second set to the holder.
    /// </summary>
    internal static void ApplyTransparency(GameObject root, float alpha, Color? tint = null, bool preserveShader = false)
    {
        if (root == null) return;
        PreviewMaterialHolder holder = GetHolder(root);
        // Includes inactive children, so parts enabled later are also transparent.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            Material[] src = r.sharedMaterials;
            if (src == null || src.Length == 0) continue;
            Material[] mats = new Material[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                Material m = src[i];
                if (m == null)
                {
                    // Null slots stay null so submesh indices still line up with the material
                    // array.
                    mats[i] = null;
                    continue;
                }

                // Without a tint, the source color is kept and only its alpha changes; white is
                // used when the material has no color property.
                Color c = tint ?? (m.HasProperty("_BaseColor")
                    ? m.GetColor("_BaseColor")
                    : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white));
                c.a = alpha;
                Material t = preserveShader ? CreateTransparentPreservingShader(m, c) : CreateTransparent(c);
                if (t != null)
                {
                    // Textures are copied explicitly because a material built from SolidShader
                    // starts without the source's textures.
                    if (m.HasProperty("_MainTex") && t.HasProperty("_MainTex")) t.SetTexture("_MainTex", m.GetTexture("_MainTex"));
                    if (m.HasProperty("_BaseMap") && t.HasProperty("_BaseMap")) t.SetTexture("_BaseMap", m.GetTexture("_BaseMap"));
                    holder.Add(t);
                    mats[i] = t;
                }
                else
                {
                    // When no transparent material could be built, the original opaque material is
                    // kept rather than dropping the submesh.
                    mats[i] = m;
                }
            }

            // sharedMaterials assignment avoids Unity making its own per-renderer copies that the
            // holder would not track.
            r.sharedMaterials = mats;
        }
    }

    // ---- Meshes ----

    internal static Mesh SphereMesh
    {
        get
        {
            if (_sphereMesh == null)
            {
                // The collider is removed with DestroyImmediate, so it is gone before the sphere
                // is destroyed at frame end.
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Collider col = sphere.GetComponent<Collider>();
                if (col != null) Object.DestroyImmediate(col);
                // The built-in sphere mesh is shared by Unity and remains valid after the
                // temporary GameObject is destroyed.
                _sphereMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(sphere);
            }

            return _sphereMesh;
        }
    }


    /// <summary>Unit circle on XZ (closed: the last point repeats the first).</summary>
    internal static Vector3[] CirclePoints(int segments = 48)
    {
        // One extra point closes the loop: with 48 segments this returns 49 points, the last equal
        // to the first.
        int count = segments + 1;
        Vector3[] pts = new Vector3[count];
        for (int i = 0; i <= segments; i++)
        {
            float a = (float)i / segments * Mathf.PI * 2f;
            pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        return pts;
    }

    /// <summary>Unit horizontal filled disc.</summary>
    internal static Mesh DiscMesh
    {
        get
        {
            if (_discMesh == null)
            {
                const int segs = 64;
                // Index 0 is the centre; indices 1..64 are the rim, so 65 vertices.
                Vector3[] verts = new Vector3[segs + 1];
                Vector3[] normals = new Vector3[segs + 1];
                Vector2[] uvs = new Vector2[segs + 1];

                verts[0] = Vector3.zero;
                normals[0] = Vector3.up;
                uvs[0] = new Vector2(0.5f, 0.5f);

                for (int i = 0; i < segs; i++)
                {
                    float a = (float)i / segs * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a);
                    float cz = Mathf.Sin(a);
                    verts[i + 1] = new Vector3(cx, 0f, cz);
                    normals[i + 1] = Vector3.up;
                    uvs[i + 1] = new Vector2(0.5f + cx * 0.5f, 0.5f + cz * 0.5f);
                }

                int[] tris = new int[segs * 3];
                for (int i = 0; i < segs; i++)
                {
                    int ring = i + 1;
                    // Wraps the last triangle back to rim vertex 1: for i = 63, nextRing = 1.
                    int nextRing = ((i + 1) % segs) + 1;
                    tris[i * 3] = 0;
                    // Centre, next, current winding makes the triangle front-facing when viewed
                    // from above (+Y).
                    tris[i * 3 + 1] = nextRing;
                    tris[i * 3 + 2] = ring;
                }

                Mesh m = new Mesh();
                m.name = "UP_Disc";
                m.vertices = verts;
                m.normals = normals;
                m.uv = uvs;
                m.triangles = tris;
                m.RecalculateBounds();
                // Kept out of the hierarchy and scene saves; destroyed only through Dispose.
                m.hideFlags = HideFlags.HideAndDontSave;
                _discMesh = m;
            }

            return _discMesh;
        }
    }

    private static int _isolatedLayer = -1;
}

/// <summary>Owns the transparent materials created for a single preview clone; destroys them with the clone.</summary>
internal sealed class PreviewMaterialHolder : MonoBehaviour
{
    internal readonly List<Material> Materials = new();

    internal void Add(Material m)
    {
        // Duplicates are ignored so Release never destroys one material twice.
        if (m != null && !Materials.Contains(m)) Materials.Add(m);
    }

    internal void Release()
    {
        // Destroy is deferred to end of frame; the list is cleared immediately so a second Release
        // is harmless.
        for (int i = 0; i < Materials.Count; i++)
            if (Materials[i] != null) Destroy(Materials[i]);

        Materials.Clear();
    }

    private void OnDestroy()
    {
        Release();
    }
}
