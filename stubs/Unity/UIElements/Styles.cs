// Stand-in for Unity's UI Toolkit: inline style values (kept as set; there is no layout engine).
namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }

    /// <summary>The values set on an element's inline style.</summary>
    public sealed class InlineStyle
    {
        /// <summary>
        /// These are plain fields, not the properties of Unity's IStyle. Setting one triggers no
        /// layout pass: layout and worldBound read left, top and width straight from them.
        /// </summary>
        public StyleLength left, right, top, bottom, width, marginRight, marginBottom;
        public StyleFloat flexGrow, opacity, borderRightWidth;
        public StyleColor backgroundColor, borderTopColor, borderBottomColor, borderLeftColor, borderRightColor;
        public StyleEnum<Position> position;
        public StyleEnum<DisplayStyle> display;
        public StyleBackground backgroundImage;
    }

    /// <summary>The computed style: without style sheets it is the inline value.</summary>
    public sealed class ResolvedStyle
    {
        public DisplayStyle display;
    }

    public struct Length
    {
        public float value;
        internal bool percent;
        public static Length Percent(float value) => new Length { value = value, percent = true };
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length { value = v } };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    public struct StyleBackground
    {
        internal Texture2D texture;
        public StyleBackground(Texture2D v) => texture = v;
    }
}
