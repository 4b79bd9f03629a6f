// Stand-in for the Unity engine (UnityEngine.dll): Shader (a registry of named shaders and their property names)
// and Material (property values and keywords). Nothing is compiled or drawn. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Shaders present "in the build": only what the host registered.
        private static readonly Dictionary<string, Shader> s_Registry = new Dictionary<string, Shader>();
        private static readonly List<Shader> s_Order = new List<Shader>();

        private readonly HashSet<string> m_Properties = new HashSet<string>();

        private Shader() { }

        /// <summary>The shader registered under <paramref name="name"/>, or null when the build has none.</summary>
        public static Shader Find(string name)
        {
            Shader s;
            return name != null && s_Registry.TryGetValue(name, out s) && s != null ? s : null;
        }

        /// <summary>HOST: makes a shader with these property names available to Find (adds names if it exists).</summary>
        public static void Register(string name, params string[] propertyNames)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            Shader s;
            if (!s_Registry.TryGetValue(name, out s) || s == null)
            {
                s = new Shader();
                s.name = name;
                s_Registry[name] = s;
                s_Order.Add(s);
            }
            if (propertyNames != null)
                foreach (string p in propertyNames)
                    if (p != null) s.m_Properties.Add(p);
        }

        // The first live shader registered, for engine defaults.
        internal static Shader FirstRegistered()
        {
            foreach (Shader s in s_Order)
                if (s != null && Find(s.name) == s) return s;
            return null;
        }

        internal bool Declares(string property)
        {
            return property != null && m_Properties.Contains(property);
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_CustomRenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material: shader is null.");
            m_Shader = shader;
        }

        /// <summary>Copies shader, property values, keywords, render queue and name.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source), "Material: source material is null.");
            name = source.name;
            m_Shader = source.m_Shader;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
            m_CustomRenderQueue = source.m_CustomRenderQueue;
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { if (value != null) m_Shader = value; }
        }

        /// <summary>True only for properties the shader declares.</summary>
        public bool HasProperty(string name)
        {
            return m_Shader != null && m_Shader.Declares(name);
        }

        // Setting a property the shader lacks is ignored, as in Unity.
        public void SetColor(string name, Color value)
        {
            if (HasProperty(name)) m_Colors[name] = value;
        }

        // A declared colour never set reads as the usual shader default, white; an undeclared one as clear black.
        public Color GetColor(string name)
        {
            Color c;
            if (m_Colors.TryGetValue(name, out c)) return c;
            return HasProperty(name) ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value)
        {
            if (HasProperty(name)) m_Floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            if (HasProperty(name)) m_Textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            Texture t;
            return m_Textures.TryGetValue(name, out t) ? t : null;
        }

        public void EnableKeyword(string keyword)
        {
            if (keyword != null) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            if (keyword != null) m_Keywords.Remove(keyword);
        }

        /// <summary>Geometry (2000) until set; a negative value goes back to that default.</summary>
        public int renderQueue
        {
            get { return m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : (int)Rendering.RenderQueue.Geometry; }
            set { m_CustomRenderQueue = value < 0 ? -1 : value; }
        }
    }
}
