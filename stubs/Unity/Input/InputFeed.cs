// Stand-in for the host's input: the player (or a test) presses keys and moves the mouse here;
// each frame turns the changes into Input System state and IMGUI events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Records keys, mouse buttons, cursor and wheel notches; only BeginFrame applies them to
    /// Keyboard.current and Mouse.current and builds the frame's ordered IMGUI events. The cursor
    /// is kept top-left and flipped with Screen.height for the Input System. Reset clears all of
    /// it, then runs a frame applying everything as released.
    /// </summary>
    public static class InputFeed
    {
        static readonly HashSet<string> held = new HashSet<string>();
        static readonly bool[] buttons = new bool[3];
        static Vector2 mouse, lastMouse;
        static float scrollNotches;
        static readonly List<Event> frameEvents = new List<Event>();

        /// <summary>The mouse in top-left screen pixels, as IMGUI sees it.</summary>
        public static Vector2 GuiMouse => mouse;

        /// <summary>Key names are the Keyboard's (lower case): "w", "space", "return", "leftctrl", "f5" …; an unknown name presses nothing.</summary>
        public static void Press(string key) => held.Add(key);
        public static void Release(string key) => held.Remove(key);
        public static bool IsKnownKey(string key) => Keyboard.current.keys.ContainsKey(key);
        public static void MoveMouse(float x, float y) => mouse = new Vector2(x, y);
        public static void PressButton(int button) => buttons[button] = true;
        public static void ReleaseButton(int button) => buttons[button] = false;
        /// <summary>Wheel notches; positive scrolls up (away from the user).</summary>
        public static void Scroll(float notches) => scrollNotches += notches;

        internal static void Reset()
        {
            held.Clear();
            for (int i = 0; i < buttons.Length; i++) buttons[i] = false;
            mouse = lastMouse = Vector2.zero;
            scrollNotches = 0f;
            frameEvents.Clear();
            BeginFrame();
        }

        /// <summary>The IMGUI events of this frame, in the order they happened.</summary>
        internal static IEnumerable<Event> GuiEvents => frameEvents;

        internal static void BeginFrame()
        {
            frameEvents.Clear();
            Keyboard kb = Keyboard.current;
            foreach (KeyControl key in kb.keys.Values)
            {
                key.Apply(held.Contains(key.keyName));
                if (key.wasPressedThisFrame) frameEvents.Add(new Event { type = EventType.KeyDown, keyCode = ToKeyCode(key.keyName), screenPosition = mouse });
                if (key.wasReleasedThisFrame) frameEvents.Add(new Event { type = EventType.KeyUp, keyCode = ToKeyCode(key.keyName), screenPosition = mouse });
            }
            kb.ctrlKey.Update();
            kb.shiftKey.Update();

            Mouse m = Mouse.current;
            Vector2 inputPosition = new Vector2(mouse.x, Screen.height - mouse.y);
            m.delta.value = inputPosition - m.position.value;
            m.position.value = inputPosition;
            m.scroll.value = new Vector2(0f, scrollNotches * 120f);
            ButtonControl[] controls = { m.leftButton, m.rightButton, m.middleButton };
            bool anyHeld = controls.Any(c => c.isPressed);
            if (mouse != lastMouse)
                frameEvents.Add(new Event { type = anyHeld ? EventType.MouseDrag : EventType.MouseMove, screenPosition = mouse, delta = mouse - lastMouse, button = anyHeld ? System.Array.FindIndex(controls, c => c.isPressed) : 0 });
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].Apply(buttons[i]);
                if (controls[i].wasPressedThisFrame) frameEvents.Add(new Event { type = EventType.MouseDown, button = i, screenPosition = mouse });
                if (controls[i].wasReleasedThisFrame) frameEvents.Add(new Event { type = EventType.MouseUp, button = i, screenPosition = mouse });
            }
            if (scrollNotches != 0f) frameEvents.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -scrollNotches * 3f), screenPosition = mouse });
            scrollNotches = 0f;
            lastMouse = mouse;
        }

        /// <summary>
        /// Only these keys get a KeyCode; any other key's IMGUI event carries KeyCode.None, whereas
        /// Unity gives each key its own.
        /// </summary>
        static KeyCode ToKeyCode(string key) => key switch
        {
            "return" => KeyCode.Return,
            "numpadenter" => KeyCode.KeypadEnter,
            "escape" => KeyCode.Escape,
            _ => KeyCode.None,
        };
    }
}
