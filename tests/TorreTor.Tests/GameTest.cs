using System;
using System.IO;
using System.Linq;
using TorreTor.Player;
using TorreTor.Social;
using TorreTor.UI;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>
    /// Starts the game as the player does (the bootstrap, then frames) in this test's data folder,
    /// and drives it through what the screen shows.
    /// </summary>
    public abstract class GameTest : DataFolderTest
    {
        protected readonly Driver Player = new Driver(TextWriter.Null);

        protected GameTest()
        {
            Engine.Boot(typeof(TorreTorBootstrap).Assembly, Application.persistentDataPath);
            Player.Frames(1);
        }

        protected static SandboxController Sandbox => UnityEngine.Object.FindFirstObjectByType<SandboxController>();
        protected static KingdomUI Ui => UnityEngine.Object.FindFirstObjectByType<KingdomUI>();
        protected static AdminAnalyticsService Analytics => UnityEngine.Object.FindFirstObjectByType<AdminAnalyticsService>();

        protected static ShownControl Shown(string text) =>
            Display.Controls().FirstOrDefault(c => c.Text != null && c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        protected static bool Shows(string text) => Shown(text) != null;

        protected void Click(string text) => Assert.True(Player.Click(text), "no control: " + text);

        /// <summary>The control whose whole text is this, of this kind if given (Click matches any control whose text or tooltip contains it).</summary>
        protected static ShownControl Exact(string text, string kind = null) =>
            Display.Controls().First(c => c.Text == text && (kind == null || c.Kind == kind));

        /// <summary>Clicks the control whose whole text is this.</summary>
        protected void Press(string text) => Player.Click(Exact(text));

        /// <summary>Clicks the middle of a rectangle of the screen.</summary>
        protected void Tap(Rect r) => Player.ClickAt(r.center.x, r.center.y);

        /// <summary>Where a world point shows, in the player's pixels (top-left origin).</summary>
        protected static Vector2 At(Vector3 world)
        {
            Vector3 s = Sandbox.WorldCamera.WorldToScreenPoint(world);
            return new Vector2(s.x, Screen.height - s.y);
        }

        /// <summary>Drags a shape from the Shapes panel to a screen point; gives the piece it placed.</summary>
        protected BuildPiece DragIn(string shape, float x, float y)
        {
            Rect from = Shown(shape).Rect;
            Player.Drag(from.center.x, from.center.y, x, y);
            return Sandbox.Pieces.Last();
        }

        /// <summary>Opens the admin dashboard and scrolls it with the pointer over it.</summary>
        protected void OpenAdmin(int scroll = 0)
        {
            Click("Admin —");
            Player.Run("mouse 900 600");
            Player.Run($"scroll {scroll}");
        }

        /// <summary>The width and height of an image file.</summary>
        protected static (int, int) PngSize(string path)
        {
            var t = new Texture2D(2, 2);
            t.LoadImage(File.ReadAllBytes(path));
            return (t.width, t.height);
        }

        /// <summary>Types into the first text field drawn after the label that contains the text.</summary>
        protected void TypeInto(string label, string text)
        {
            var controls = Display.Controls();
            int at = controls.FindIndex(c => c.Text != null && c.Text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            Assert.True(at >= 0, "no label: " + label);
            ShownControl field = controls.Skip(at + 1).FirstOrDefault(c => c.Kind is "textfield" or "password" or "textarea");
            Assert.NotNull(field);
            Player.Type(field, text);
        }

        protected void SignIn(string user = "Builder", string password = "play123")
        {
            TypeInto("USERNAME", user);
            TypeInto("PASSWORD", password);
            Click("ENTER MY KINGDOM");
            Player.Frames(2);
        }

        /// <summary>Log lines of errors and exceptions the game wrote.</summary>
        protected static string[] Errors() => Engine.Log.Where(l => l.StartsWith("Exception") || l.StartsWith("Error")).ToArray();
    }
}
