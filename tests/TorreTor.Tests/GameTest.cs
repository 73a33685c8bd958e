using System;
using System.IO;
using System.Linq;
using TorreTor.Player;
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

        protected static ShownControl Shown(string text) =>
            Display.Controls().FirstOrDefault(c => c.Text != null && c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        protected static bool Shows(string text) => Shown(text) != null;

        protected void Click(string text) => Assert.True(Player.Click(text), "no control: " + text);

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
        protected static string[] Errors() => Engine.Log.Where(l => l.StartsWith("Exception") || (l.StartsWith("Error") && !l.Contains("Staying on the old IMGUI"))).ToArray();
    }
}
