// Part of the stand-in for Unity's engine: Color (linear float RGBA).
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

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        /// <summary>
        /// Only four named colours exist here; Unity's Color also has green, blue, yellow, grey and
        /// others.
        /// </summary>
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        // Hue, saturation and value, each 0..1 (Unity's algorithm).
        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            if (rgb.b > rgb.g && rgb.b > rgb.r) HSVHelper(4f, rgb.b, rgb.r, rgb.g, out H, out S, out V);
            else if (rgb.g > rgb.r) HSVHelper(2f, rgb.g, rgb.b, rgb.r, out H, out S, out V);
            else HSVHelper(0f, rgb.r, rgb.g, rgb.b, out H, out S, out V);
        }

        static void HSVHelper(float offset, float dominant, float c1, float c2, out float H, out float S, out float V)
        {
            V = dominant;
            if (V != 0f)
            {
                float small = c1 > c2 ? c2 : c1;
                float diff = V - small;
                if (diff != 0f) { S = diff / V; H = offset + (c1 - c2) / diff; }
                else { S = 0f; H = offset + (c1 - c2); }
                H /= 6f;
                if (H < 0f) H += 1f;
            }
            else { S = 0f; H = 0f; }
        }

        /// <summary>
        /// Unity also has an overload with an hdr flag that clamps each channel to 0..1 when false.
        /// This form never clamps, as Unity's three-argument form does not.
        /// </summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            Color c = white;
            if (S == 0f) { c.r = V; c.g = V; c.b = V; return c; }
            if (V == 0f) return black;
            H *= 6f;
            int sector = (int)Math.Floor(H);
            float t = H - sector;
            float p = V * (1f - S), q = V * (1f - S * t), u = V * (1f - S * (1f - t));
            switch (sector)
            {
                case 0: c.r = V; c.g = u; c.b = p; break;
                case 1: c.r = q; c.g = V; c.b = p; break;
                case 2: c.r = p; c.g = V; c.b = u; break;
                case 3: c.r = p; c.g = q; c.b = V; break;
                case 4: c.r = u; c.g = p; c.b = V; break;
                case 5: c.r = V; c.g = p; c.b = q; break;
                case 6: c.r = V; c.g = u; c.b = p; break;
                case -1: c.r = V; c.g = p; c.b = q; break;
            }
            return c;
        }

        /// <summary>
        /// Unity's Color also has subtraction, Color times Color and implicit Vector4 conversions,
        /// which are absent here.
        /// </summary>
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator *(Color a, float d) => new Color(a.r * d, a.g * d, a.b * d, a.a * d);
        public static Color operator /(Color a, float d) => new Color(a.r / d, a.g / d, a.b / d, a.a / d);
        // Like Unity, == is approximate (as Vector4's); Equals is exact.
        public static bool operator ==(Color a, Color b) => new Vector4(a.r, a.g, a.b, a.a) == new Vector4(b.r, b.g, b.b, b.a);
        public static bool operator !=(Color a, Color b) => !(a == b);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => new Vector4(r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}
