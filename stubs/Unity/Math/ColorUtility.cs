// Part of the stand-in for Unity's engine: ColorUtility (HTML colour strings).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        // The colour names Unity's parser accepts (its documented list), as RRGGBB.
        static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "FF0000", ["cyan"] = "00FFFF", ["blue"] = "0000FF", ["darkblue"] = "0000A0",
            ["lightblue"] = "ADD8E6", ["purple"] = "800080", ["yellow"] = "FFFF00", ["lime"] = "00FF00",
            ["fuchsia"] = "FF00FF", ["white"] = "FFFFFF", ["silver"] = "C0C0C0", ["grey"] = "808080",
            ["black"] = "000000", ["orange"] = "FFA500", ["brown"] = "A52A2A", ["maroon"] = "800000",
            ["green"] = "008000", ["olive"] = "808000", ["navy"] = "000080", ["teal"] = "008080",
            ["aqua"] = "00FFFF", ["magenta"] = "FF00FF",
        };

        // Accepts #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the named colours.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#') hex = htmlString.Substring(1);
            else if (!Named.TryGetValue(htmlString, out hex)) return false;
            foreach (char ch in hex) if (!Uri.IsHexDigit(ch)) return false;
            if (hex.Length == 3 || hex.Length == 4)
            {
                // Each short digit stands for the doubled digit (#F80 = #FF8800).
                var sb = new System.Text.StringBuilder();
                foreach (char ch in hex) sb.Append(ch).Append(ch);
                hex = sb.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            byte Part(int i) => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            color = new Color(Part(0) / 255f, Part(1) / 255f, Part(2) / 255f, hex.Length == 8 ? Part(3) / 255f : 1f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) =>
            string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", ToByte(color.r), ToByte(color.g), ToByte(color.b));

        public static string ToHtmlStringRGBA(Color color) =>
            string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", ToByte(color.r), ToByte(color.g), ToByte(color.b), ToByte(color.a));

        // As Unity's Color to Color32: clamped, scaled to 255 and rounded.
        static byte ToByte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    }
}
