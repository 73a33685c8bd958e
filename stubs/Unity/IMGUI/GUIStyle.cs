// Stand-in for Unity's IMGUI: styles, skins and content. Styles keep their values; text is
// measured with a plain per-character estimate.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public string tooltip;

        public GUIContent(string text) { this.text = text; tooltip = ""; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// Each read builds a new style, so changes made to GUIStyle.none do not last; Unity
        /// returns one shared instance.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), border = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }

        float Size => fontSize > 0 ? fontSize : 13f;
        float LineHeight => Mathf.Ceil(Size * 1.25f);
        float CharWidth => Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);

        /// <summary>The text without rich-text tags, as it shows.</summary>
        internal static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "");

        /// <summary>Width of the longest line and height of all lines, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Tags are stripped whatever the style, since there is no richText flag here. At the
            // default size 13, "Hello" measures 5 × 7.15 = 35.75, rounded up to 36, by ceil(16.25)
            // = 17 high.
            string[] lines = Plain(content?.text).Split('\n');
            float width = 0f;
            foreach (string line in lines) width = Math.Max(width, line.Length * CharWidth);
            return new Vector2(Mathf.Ceil(width) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        /// <summary>Height of the text wrapped to the width (when wordWrap is on), plus padding.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string line in Plain(content?.text).Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / inner)) : 1;
            return lines * LineHeight + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle { wordWrap = true };
        public GUIStyle toggle = new GUIStyle();
    }
}
