// Stand-in for the Unity engine (UnityEngine.dll): the UnityEngine.Rendering enums, with Unity's numeric values.
// Not the real engine.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Geometry = 2000,
        Transparent = 3000
    }
}
