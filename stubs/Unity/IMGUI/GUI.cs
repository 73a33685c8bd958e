// Stand-in for Unity's IMGUI: events, control IDs, hot control and keyboard focus, GUI.matrix,
// groups and scroll views for hit testing. Every Repaint pass records what it draws.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Used }
    public enum KeyCode { None, Return, KeypadEnter, Escape }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };

        public EventType type;
        public int button;
        public KeyCode keyCode;
        public Vector2 delta;
        /// <summary>Top-left screen pixels; read through the current GUI.matrix, group and scroll view.</summary>
        internal Vector2 screenPosition;

        public Vector2 mousePosition => GuiPump.ToGui(screenPosition);
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 rotation = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.Translate(pivot) * rotation * Matrix4x4.Translate(-pivot) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true, changed;
        public static string tooltip = "";
        public static GUISkin skin = new GUISkin();

        static string nextControlName;
        static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();

        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => controlNames.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";

        static int NextId()
        {
            int id = ++GuiPump.controlCounter;
            if (nextControlName != null) { controlNames[id] = nextControlName; nextControlName = null; }
            return id;
        }

        static GUIContent Content(string text) => new GUIContent(text ?? "");

        // ----- labels and boxes: drawn only, they take no input -----
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, Content(text), style);
        /// <summary>
        /// The style argument is ignored in this stub: nothing is drawn, and the control is only
        /// recorded with its text and rectangle.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show("label", position, content);

        public static void Box(Rect position, string text, GUIStyle style) => Box(position, Content(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Show("box", position, content);

        /// <summary>
        /// Textures are neither drawn nor recorded in this stub, unlike Unity, which draws them, so
        /// they never appear in a Repaint recording.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }

        /// <summary>A drawn control with text: it sets GUI.tooltip under the mouse and is recorded on Repaint.</summary>
        static void Show(string kind, Rect position, GUIContent content, string shownText = null)
        {
            if (!string.IsNullOrEmpty(content?.tooltip) && GuiPump.Hit(position)) tooltip = content.tooltip;
            GuiPump.Record(kind, position, shownText ?? content?.text, content?.tooltip, takesInput: kind != "label" && kind != "box");
        }

        // ----- buttons and toggles -----
        public static bool Button(Rect position, string text) => Button(position, Content(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, Content(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Show("button", position, content);
            return Clicked(id, position);
        }

        /// <summary>True on the mouse-up over the control that took the mouse-down.</summary>
        static bool Clicked(int id, Rect position)
        {
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown when enabled && GuiPump.Hit(position):
                    GUIUtility.hotControl = id;
                    e.Use();
                    return false;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0;
                    e.Use();
                    if (!GuiPump.Hit(position)) return false;
                    changed = true;
                    return true;
                default:
                    return false;
            }
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, Content(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = NextId();
            Show("toggle", position, content, (value ? "[x] " : "[ ] ") + content?.text);
            return Clicked(id, position) ? !value : value;
        }

        // ----- text fields -----
        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => Edit(position, text, "textfield", null);
        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => Edit(position, password, "password", maskChar);
        public static string TextArea(Rect position, string text) => TextArea(position, text, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => Edit(position, text, "textarea", null);

        /// <summary>
        /// Key events are not turned into characters in this stub, unlike Unity's text fields; new
        /// text arrives only as a whole string set through GuiPump.Type, for a field whose visible
        /// screen rectangle matches within half a pixel.
        /// </summary>
        static string Edit(Rect position, string text, string kind, char? mask)
        {
            int id = NextId();
            text ??= "";
            Event e = Event.current;
            if (enabled && GuiPump.TakeTyped(position, out string typed))
            {
                text = typed;
                GUIUtility.keyboardControl = id;
                changed = true;
            }
            else if (e.type == EventType.MouseDown && enabled && GuiPump.Hit(position))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            GuiPump.Record(kind, position, mask.HasValue ? new string(mask.Value, text.Length) : text, null, takesInput: true);
            return text;
        }

        // ----- sliders -----
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NextId();
            Event e = Event.current;
            bool grab = e.type == EventType.MouseDown && enabled && GuiPump.Hit(position);
            if (grab) GUIUtility.hotControl = id;
            if (grab || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                float t = Mathf.Clamp01((e.mousePosition.x - position.x) / Mathf.Max(1f, position.width));
                value = Mathf.Lerp(leftValue, rightValue, t);
                changed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            GuiPump.Record("slider", position, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), null, takesInput: true);
            return value;
        }

        // ----- groups and scroll views -----
        public static void BeginGroup(Rect position) => GuiPump.PushClip(position, Vector2.zero);
        public static void EndGroup() => GuiPump.PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // No scrollbars are drawn, recorded or hit-tested in this stub, unlike Unity, and the
            // alwaysShow flags are ignored; the wheel moves only the vertical position, and the
            // whole position rectangle shows content.
            NextId();
            Event e = Event.current;
            float maxX = Mathf.Max(0f, viewRect.width - position.width), maxY = Mathf.Max(0f, viewRect.height - position.height);
            if (e.type == EventType.ScrollWheel && GuiPump.Hit(position) && maxY > 0f)
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            GuiPump.PushClip(position, scrollPosition - viewRect.position);
            return scrollPosition;
        }

        public static void EndScrollView() => GuiPump.PopClip();
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Runs the OnGUI passes of a frame: one pass per input event of the frame, then Repaint,
    /// which records the controls for the player's screen command.
    /// </summary>
    public static class GuiPump
    {
        internal static int controlCounter;
        static readonly List<(Rect screen, Vector2 offset)> clips = new List<(Rect, Vector2)>();
        static List<ShownControl> recording;
        static (Rect rect, string text)? typed;

        /// <summary>Gives the text field drawn at this screen rectangle the text, as if typed, in the next frame.</summary>
        public static void Type(Rect screenRect, string text) => typed = (screenRect, text);

        internal static void Reset()
        {
            typed = null;
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            Display.imgui = new List<ShownControl>();
        }

        internal static void Run(IReadOnlyList<MonoBehaviour> behaviours, IEnumerable<Event> inputEvents)
        {
            // No Layout event is sent, unlike Unity, which sends Layout ahead of each other event;
            // each OnGUI pass here sees only the frame's input events and then Repaint.
            foreach (Event input in inputEvents.Append(new Event { type = EventType.Repaint, screenPosition = InputFeed.GuiMouse }))
            {
                Event.current = input;
                bool repaint = input.type == EventType.Repaint;
                if (repaint) recording = new List<ShownControl>();
                // A used event goes on to the other behaviours as Used, as in Unity.
                foreach (MonoBehaviour b in behaviours)
                {
                    BeginPass();
                    b.Send("OnGUI");
                }
                if (repaint) { Display.imgui = recording; recording = null; }
            }
            typed = null;
        }

        static void BeginPass()
        {
            controlCounter = 0;
            clips.Clear();
            GUI.matrix = Matrix4x4.identity;
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUI.enabled = true;
            GUI.changed = false;
            GUI.tooltip = "";
        }

        static Vector2 Offset => clips.Count == 0 ? Vector2.zero : clips[clips.Count - 1].offset;

        /// <summary>A screen point in the current GUI space (through GUI.matrix, then the open groups).</summary>
        internal static Vector2 ToGui(Vector2 screen)
        {
            Vector3 p = GUI.matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x, p.y) - Offset;
        }

        /// <summary>The screen rectangle (bounding box) of a rectangle in the current GUI space.</summary>
        internal static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 c in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                Vector3 p = GUI.matrix.MultiplyPoint(new Vector3(c.x + o.x, c.y + o.y, 0f));
                minX = Math.Min(minX, p.x); minY = Math.Min(minY, p.y); maxX = Math.Max(maxX, p.x); maxY = Math.Max(maxY, p.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        /// <summary>The part of a GUI rectangle that is visible on screen (inside every open group).</summary>
        static Rect Visible(Rect r)
        {
            Rect s = ToScreen(r);
            foreach (var clip in clips) s = Intersect(s, clip.screen);
            return s;
        }

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)), Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        internal static bool Hit(Rect position)
        {
            Rect v = Visible(position);
            Vector2 m = Event.current.screenPosition;
            return v.width > 0f && v.height > 0f && m.x >= v.xMin && m.x < v.xMax && m.y >= v.yMin && m.y < v.yMax;
        }

        internal static void PushClip(Rect position, Vector2 scroll)
        {
            Rect screen = Visible(position);
            Vector2 offset = Offset + position.position - scroll;
            clips.Add((screen, offset));
        }

        internal static void PopClip() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }

        internal static bool TakeTyped(Rect position, out string text)
        {
            text = null;
            if (typed == null) return false;
            Rect s = Visible(position), t = typed.Value.rect;
            if (Math.Abs(s.x - t.x) > 0.5f || Math.Abs(s.y - t.y) > 0.5f || Math.Abs(s.width - t.width) > 0.5f || Math.Abs(s.height - t.height) > 0.5f) return false;
            text = typed.Value.text;
            typed = null;
            return true;
        }

        internal static void Record(string kind, Rect position, string text, string tip, bool takesInput)
        {
            if (recording == null || (!takesInput && string.IsNullOrEmpty(text) && string.IsNullOrEmpty(tip))) return;
            Rect v = Visible(position);
            if (v.width <= 0f || v.height <= 0f) return;
            recording.Add(new ShownControl
            {
                Kind = kind,
                Rect = v,
                Text = GUIStyle.Plain(text).Replace('\n', ' '),
                Tooltip = tip,
                Enabled = GUI.enabled,
            });
        }
    }
}
