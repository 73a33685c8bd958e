// Stand-in for Unity's engine: what the last frame showed, for the player's screen, click and type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    /// <summary>One IMGUI control or UI Toolkit element that has text or takes input.</summary>
    public sealed class ShownControl
    {
        public string Kind, Text, Tooltip;
        /// <summary>Screen pixels, top-left origin (zero size for UI Toolkit elements: there is no layout engine).</summary>
        public Rect Rect;
        public bool Enabled = true;
        /// <summary>The UI Toolkit element it stands for; null for IMGUI controls.</summary>
        public object Element;

        public override string ToString() =>
            $"{Kind} [{Rect.x:0} {Rect.y:0} {Rect.width:0} {Rect.height:0}] {Text?.Replace('\n', ' ')}" +
            (string.IsNullOrEmpty(Tooltip) ? "" : " | " + Tooltip) + (Enabled ? "" : " (disabled)");
    }

    public static class Display
    {
        internal static List<ShownControl> imgui = new List<ShownControl>();
        /// <summary>The UI Toolkit part lists its live elements here.</summary>
        internal static Func<IEnumerable<ShownControl>> toolkitLister;
        /// <summary>The UI Toolkit part clicks an element (pointer events, then the Button's clicked).</summary>
        internal static Action<ShownControl> toolkitClick;
        /// <summary>The UI Toolkit part sets a text field's value as if typed.</summary>
        internal static Action<ShownControl, string> toolkitType;

        /// <summary>What the last frame drew: the IMGUI controls, then the UI Toolkit elements.</summary>
        public static List<ShownControl> Controls() => imgui.Concat(toolkitLister?.Invoke() ?? Enumerable.Empty<ShownControl>()).ToList();

        public static void ClickToolkit(ShownControl control) => toolkitClick?.Invoke(control);
        public static void TypeToolkit(ShownControl control, string text) => toolkitType?.Invoke(control, text);
    }
}
