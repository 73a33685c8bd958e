// Stand-in for the Unity player: the commands that drive the running game (the player reads them
// from a script and standard input; tests call them in-process).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;

namespace TorreTor.Player
{
    /// <summary>
    /// Turns text command lines into simulated input and frame steps: Run strips a # comment unless
    /// the line clicks or types into a numbered control, then dispatches on the first word, and
    /// each input action is followed by Frames calls, so the game sees a press and its release on
    /// separate frames. Unlike the Unity player, which runs frames continuously and reads real
    /// devices, time here moves only when a command calls Frames. A control is found by its number
    /// from the last screen listing, or by a text or tooltip match.
    /// </summary>
    public sealed class Driver
    {
        readonly TextWriter output;
        List<ShownControl> lastScreen = new List<ShownControl>();

        public Driver(TextWriter output) => this.output = output;

        public bool Quit { get; private set; }

        /// <summary>Runs one command line; a command not understood is reported on the output.</summary>
        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            // "#" starts a comment, but "click #3" and "type #3 …" name a control.
            if (hash == 0 || (hash > 0 && !Regex.IsMatch(line, @"^\s*(click|type)\s+#\d"))) line = hash == 0 ? "" : line.Substring(0, hash);
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0].ToLowerInvariant())
            {
                case "frames": Frames(int.Parse(words[1])); break;
                case "screen": PrintScreen(); break;
                case "click": Click(rest); break;
                case "type": Type(rest); break;
                case "key": Key(rest, hold: false); break;
                case "hold": Key(rest, hold: true); break;
                case "release": foreach (string k in KeyNames(rest)) InputFeed.Release(k); Frames(1); break;
                case "mouse": InputFeed.MoveMouse(F(words[1]), F(words[2])); Frames(1); break;
                case "clickat": ClickAt(F(words[1]), F(words[2]), Button(words.ElementAtOrDefault(3))); break;
                case "drag": Drag(F(words[1]), F(words[2]), F(words[3]), F(words[4]), Button(words.ElementAtOrDefault(5))); break;
                case "scroll": InputFeed.Scroll(F(words[1])); Frames(1); break;
                case "scene": PrintScene(rest); break;
                case "quit": Quit = true; break;
                default: output.WriteLine("unknown command: " + words[0]); break;
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static int Button(string name) => name?.ToLowerInvariant() switch { "right" => 1, "middle" => 2, _ => 0 };

        public void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(); }

        void PrintScreen()
        {
            lastScreen = Display.Controls();
            for (int i = 0; i < lastScreen.Count; i++) output.WriteLine($"#{i} {lastScreen[i]}");
        }

        /// <summary>"#N" is control N of the last screen; any other text is the first control whose text or tooltip contains it.</summary>
        ShownControl Find(string what)
        {
            if (what.StartsWith("#") && int.TryParse(what.Substring(1).Split(' ')[0], out int n))
                return n >= 0 && n < lastScreen.Count ? lastScreen[n] : null;
            return Display.Controls().FirstOrDefault(c => Contains(c.Text, what) || Contains(c.Tooltip, what));
        }

        // A line break matches a space, as the screen command prints it.
        static bool Contains(string text, string what) => text != null && text.Replace('\n', ' ').IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;

        public bool Click(string what)
        {
            ShownControl control = Find(what);
            if (control == null) { output.WriteLine("no control: " + what); return false; }
            Click(control);
            return true;
        }

        public void Click(ShownControl control)
        {
            if (control.Element != null) { Display.ClickToolkit(control); Frames(2); }
            else ClickAt(control.Rect.center.x, control.Rect.center.y, 0);
        }

        public void ClickAt(float x, float y, int button = 0)
        {
            InputFeed.MoveMouse(x, y);
            InputFeed.PressButton(button);
            Frames(1);
            InputFeed.ReleaseButton(button);
            Frames(2);
        }

        public void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            InputFeed.MoveMouse(x1, y1);
            Frames(1);
            InputFeed.PressButton(button);
            Frames(1);
            const int Steps = 6;
            for (int i = 1; i <= Steps; i++)
            {
                InputFeed.MoveMouse(x1 + (x2 - x1) * i / Steps, y1 + (y2 - y1) * i / Steps);
                Frames(1);
            }
            InputFeed.ReleaseButton(button);
            Frames(2);
        }

        void Type(string rest)
        {
            string[] parts = rest.Split(' ', 2);
            ShownControl control = Find(parts[0]);
            if (control == null) output.WriteLine("no control: " + parts[0]);
            else Type(control, parts.Length > 1 ? parts[1] : "");
        }

        public void Type(ShownControl control, string text)
        {
            if (control.Element != null) Display.TypeToolkit(control, text);
            else GuiPump.Type(control.Rect, text);
            Frames(1);
        }

        /// <summary>"ctrl+z" presses the modifiers and the key together; key names as the player's README lists them.</summary>
        public void Key(string combo, bool hold = false)
        {
            List<string> keys = KeyNames(combo);
            string unknown = keys.FirstOrDefault(k => !InputFeed.IsKnownKey(k));
            if (unknown != null) { output.WriteLine("unknown key: " + unknown); return; }
            foreach (string k in keys) InputFeed.Press(k);
            Frames(1);
            if (hold) return;
            foreach (string k in keys) InputFeed.Release(k);
            Frames(1);
        }

        static List<string> KeyNames(string combo) => combo.Split('+', StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim().ToLowerInvariant() switch
        {
            "ctrl" or "control" => "leftctrl",
            "shift" => "leftshift",
            "alt" => "leftalt",
            "enter" => "return",
            "esc" => "escape",
            "del" => "delete",
            var other => other,
        }).ToList();

        void PrintScene(string under)
        {
            IEnumerable<GameObject> roots = Engine.Roots();
            if (under.Length > 0)
            {
                GameObject top = GameObject.Find(under);
                if (top == null) { output.WriteLine("no object: " + under); return; }
                roots = new[] { top };
            }
            foreach (GameObject root in roots) PrintObject(root.transform, 0);
        }

        void PrintObject(Transform t, int depth)
        {
            if (!t.gameObject.activeSelf) return;
            string components = string.Join(", ", t.GetComponents<Component>().Where(c => c is not Transform).Select(c => c.GetType().Name));
            output.WriteLine($"{new string(' ', depth * 2)}{t.name} pos {V(t.position)} scale {V(t.lossyScale)}" + (components.Length > 0 ? " [" + components + "]" : ""));
            foreach (Transform child in t) PrintObject(child, depth + 1);
        }

        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
    }
}
