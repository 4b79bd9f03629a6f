// Stand-in for the Unity engine (UnityEngine.dll): Texture, Texture2D (CPU pixel store) and RenderTexture
// (size and created state only). Not the real engine.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        Default = 7
    }

    public class Texture : Object
    {
        private int m_Width;
        private int m_Height;

        protected Texture(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture size must be positive (" + width + "x" + height + ").");
            m_Width = width;
            m_Height = height;
        }

        public virtual int width { get { return m_Width; } }

        public virtual int height { get { return m_Height; } }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;

        private readonly Color[] m_Pixels;

        // Format and mip chain only matter to a GPU; pixels are kept as Color.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            m_Pixels = new Color[width * height];
        }

        /// <summary>A 4x4 white texture, made once.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    t.name = "UnityWhite";
                    for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = Color.white;
                    s_White = t;
                }
                return s_White;
            }
        }

        // Coordinates outside the texture wrap around (the default Repeat wrap mode).
        private int Index(int x, int y)
        {
            int w = width, h = height;
            x %= w; if (x < 0) x += w;
            y %= h; if (y < 0) y += h;
            return y * w + x;
        }

        public void SetPixel(int x, int y, Color color)
        {
            m_Pixels[Index(x, y)] = color;
        }

        // There is no GPU copy to upload to: the CPU pixels are the texture.
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        [System.NonSerialized] private bool m_Created;

        // Depth and format only matter to a GPU.
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
        }

        public bool Create()
        {
            m_Created = true;
            return true;
        }

        public bool IsCreated()
        {
            return m_Created;
        }

        public void Release()
        {
            m_Created = false;
        }
    }
}
