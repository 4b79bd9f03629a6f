// Stand-in for the Unity engine (UnityEngine.dll): GUI events, GUI drawing (recorded, not rendered) and the screen.
// Not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Used = 12 }

    public enum ScaleMode { StretchToFill }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        /// <summary>One texture draw of a Repaint: where, what, and with which GUI.color.</summary>
        public struct DrawRecord
        {
            public Rect rect;
            public Texture texture;
            public Color color;
        }

        private static readonly List<DrawRecord> Recorded = new List<DrawRecord>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>Host side: the draws of the last Repaint.</summary>
        public static IReadOnlyList<DrawRecord> Draws { get { return Recorded; } }

        internal static void BeginRepaint()
        {
            Recorded.Clear();
            color = Color.white;
        }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || image == null) return;
            Recorded.Add(new DrawRecord { rect = position, texture = image, color = color });
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }
}
