// Stand-in for the Unity engine (UnityEngine.dll): Resources lookups and the layer names. Not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Host side: what the game ships under a Resources path.</summary>
        public static void Register(string path, Object asset) { Assets[path] = asset; }

        public static Object Load(string path) { return Assets.TryGetValue(path, out Object o) && o != null ? o : null; }

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = NewNames();
        private int m_Mask;

        private static string[] NewNames()
        {
            string[] n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            return n;
        }

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        /// <summary>Host side: the game names its layers.</summary>
        public static void SetLayerName(int layer, string name) { Names[layer] = name; }

        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty; }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
