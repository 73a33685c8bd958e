// Stand-in for TextMesh Pro: 3D text and its font asset (settings kept; nothing is drawn).
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextWrappingModes { NoWrap = 0 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>The placeholder for a font asset the build does not carry.</summary>
        internal static TMP_FontAsset Blank(string name) { var font = CreateInstance<TMP_FontAsset>(); font.name = name; return font; }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset defaultFont;

        /// <summary>The font a project gets with TMP's essential resources: LiberationSans SDF (a blank asset here).</summary>
        public static TMP_FontAsset defaultFontAsset => defaultFont ??= TMP_FontAsset.Blank("LiberationSans SDF");
    }

    public class TextMeshPro : MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool raycastTarget { get; set; } = true;

        /// <summary>Nothing is drawn here, so there is no text mesh to rebuild.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }
}
