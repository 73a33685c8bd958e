// Stand-in for Unity's Input System package: Keyboard.current and Mouse.current, fed by the player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down, pressedThisFrame, releasedThisFrame;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;

        /// <summary>
        /// Pressed and released come from comparing with the previous Apply, not from a frame count
        /// as in Unity, so each key must be applied once per frame or the flags linger.
        /// </summary>
        internal void Apply(bool wanted)
        {
            pressedThisFrame = wanted && !down;
            releasedThisFrame = !wanted && down;
            down = wanted;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal readonly string keyName;
        internal KeyControl(string keyName) => this.keyName = keyName;
    }

    /// <summary>A key that is down while any of its parts is (ctrlKey, shiftKey).</summary>
    public sealed class AnyKeyControl : ButtonControl
    {
        readonly KeyControl[] parts;
        internal AnyKeyControl(params KeyControl[] parts) => this.parts = parts;
        /// <summary>
        /// Unity derives ctrlKey and shiftKey from the two keys by itself. Here they change only
        /// when Update is called, after the parts are applied, or they lag a frame.
        /// </summary>
        internal void Update() => Apply(parts.Any(p => p.down));
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Every key by the player's name for it (lower case: "a", "space", "return", "leftctrl" …).</summary>
        internal readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        KeyControl K(string name) => keys[name] = new KeyControl(name);

        Keyboard()
        {
            aKey = K("a"); cKey = K("c"); dKey = K("d"); eKey = K("e"); fKey = K("f"); oKey = K("o"); rKey = K("r");
            sKey = K("s"); vKey = K("v"); wKey = K("w"); yKey = K("y"); zKey = K("z");
            // Keys made here, and rightshift, the ctrl keys and tab, have no property, unlike on
            // Unity's Keyboard. They are reached only through keys.
            foreach (char c in "bghijklmnpqtux") K(c.ToString());
            digit0Key = K("0"); digit1Key = K("1"); digit4Key = K("4"); digit5Key = K("5"); digit7Key = K("7");
            foreach (char c in "2368") K(c.ToString());
            numpad0Key = K("numpad0"); numpad1Key = K("numpad1"); numpad3Key = K("numpad3"); numpad5Key = K("numpad5");
            numpad7Key = K("numpad7"); numpad9Key = K("numpad9"); numpadEnterKey = K("numpadenter");
            spaceKey = K("space"); enterKey = K("return"); escapeKey = K("escape"); backspaceKey = K("backspace");
            deleteKey = K("delete"); f5Key = K("f5"); K("tab");
            upArrowKey = K("up"); downArrowKey = K("down"); leftArrowKey = K("left"); rightArrowKey = K("right");
            pageUpKey = K("pageup"); pageDownKey = K("pagedown");
            leftShiftKey = K("leftshift"); KeyControl rightShift = K("rightshift");
            leftAltKey = K("leftalt"); rightAltKey = K("rightalt");
            KeyControl leftCtrl = K("leftctrl"), rightCtrl = K("rightctrl");
            ctrlKey = new AnyKeyControl(leftCtrl, rightCtrl);
            shiftKey = new AnyKeyControl(leftShiftKey, rightShift);
        }

        public KeyControl aKey { get; } public KeyControl cKey { get; } public KeyControl dKey { get; }
        public KeyControl eKey { get; } public KeyControl fKey { get; } public KeyControl oKey { get; }
        public KeyControl rKey { get; } public KeyControl sKey { get; } public KeyControl vKey { get; }
        public KeyControl wKey { get; } public KeyControl yKey { get; } public KeyControl zKey { get; }
        public KeyControl digit0Key { get; } public KeyControl digit1Key { get; } public KeyControl digit4Key { get; }
        public KeyControl digit5Key { get; } public KeyControl digit7Key { get; }
        public KeyControl numpad0Key { get; } public KeyControl numpad1Key { get; } public KeyControl numpad3Key { get; }
        public KeyControl numpad5Key { get; } public KeyControl numpad7Key { get; } public KeyControl numpad9Key { get; }
        public KeyControl numpadEnterKey { get; } public KeyControl spaceKey { get; } public KeyControl enterKey { get; }
        public KeyControl escapeKey { get; } public KeyControl backspaceKey { get; } public KeyControl deleteKey { get; }
        public KeyControl f5Key { get; }
        public KeyControl upArrowKey { get; } public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; } public KeyControl rightArrowKey { get; }
        public KeyControl pageUpKey { get; } public KeyControl pageDownKey { get; }
        public KeyControl leftShiftKey { get; } public KeyControl leftAltKey { get; } public KeyControl rightAltKey { get; }
        public AnyKeyControl ctrlKey { get; }
        public AnyKeyControl shiftKey { get; }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        Mouse() { }

        /// <summary>Pixels from the bottom-left corner, as the Input System reports them.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }
}
