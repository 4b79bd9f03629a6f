// Stand-in for the Unity engine (UnityEngine.dll): Color struct (RGBA floats, HSV helpers). Not the real engine.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }

        // H, S, V all in 0..1.
        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float r = rgbColor.r, g = rgbColor.g, b = rgbColor.b;
            // Sector offset (in sixths) of the dominant channel, and the two others in hue order.
            float offset, max, c1, c2;
            if (b > g && b > r)
            {
                offset = 4f; max = b; c1 = r; c2 = g;
            }
            else if (g > r)
            {
                offset = 2f; max = g; c1 = b; c2 = r;
            }
            else
            {
                offset = 0f; max = r; c1 = g; c2 = b;
            }
            V = max;
            if (max == 0f)
            {
                H = 0f;
                S = 0f;
                return;
            }
            float min = c1 < c2 ? c1 : c2;
            float chroma = max - min;
            if (chroma != 0f)
            {
                S = chroma / max;
                H = offset + (c1 - c2) / chroma;
            }
            else
            {
                S = 0f;
                H = offset + (c1 - c2);
            }
            H /= 6f;
            if (H < 0f) H += 1f;
        }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f) return new Color(V, V, V, 1f);
            if (V == 0f) return new Color(0f, 0f, 0f, 1f);
            float h6 = H * 6f;
            int sector = (int)Math.Floor(h6);
            float f = h6 - sector;
            float p = V * (1f - S);
            float q = V * (1f - S * f);
            float t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case -1: return new Color(V, p, q, 1f);
                case 0: return new Color(V, t, p, 1f);
                case 1: return new Color(q, V, p, 1f);
                case 2: return new Color(p, V, t, 1f);
                case 3: return new Color(p, q, V, 1f);
                case 4: return new Color(t, p, V, 1f);
                case 5: return new Color(V, p, q, 1f);
                case 6: return new Color(V, t, p, 1f);
                default: return new Color(0f, 0f, 0f, 1f);
            }
        }

        public bool Equals(Color other) { return r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a); }
        public override bool Equals(object other) { return other is Color c && Equals(c); }

        public override int GetHashCode()
        {
            return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString("F3", c) + ", " + g.ToString("F3", c) + ", " + b.ToString("F3", c) + ", "
                + a.ToString("F3", c) + ")";
        }
    }
}
