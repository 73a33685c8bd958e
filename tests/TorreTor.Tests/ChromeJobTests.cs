/*
 * Drives the window chrome through the screen after signing in: notifications, the jukebox, scene
 * stats, the About box, the theme, the Help and Learning Center columns and the camera view
 * buttons. Each test clicks controls by their text through the GameTest helpers. It then checks
 * both what the screen shows and the state held by SandboxController and KingdomUI.
 */
using System.IO;
using System.Linq;
using TorreTor.UI;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace TorreTor.Tests
{
    public class ChromeJobTests : GameTest
    {
        /// <summary>
        /// Every test here starts signed in with the default Builder account, because the GameTest
        /// constructor only boots the game and runs one frame.
        /// </summary>
        public ChromeJobTests() => SignIn();

        /// <summary>
        /// Click matches any control whose text contains the words, so a short label such as "TOP"
        /// could hit a different control; this one needs a button whose whole text is exactly that
        /// label.
        /// </summary>
        void ClickButton(string text) => Player.Click(Exact(text, "button"));

        [Fact]
        public void NotificationsReadAllAndClear()
        {
            Click("Notifications");
            Assert.True(Shows("● [ACCOUNT] Welcome!"));
            Click("READ ALL");
            // READ ALL turns the filled dot into a hollow one and drops the count beside the bell,
            // but the bell itself stays on screen.
            Assert.True(Shows("○ [ACCOUNT] Welcome!"));
            Assert.NotNull(Shown("🔔"));
            Assert.False(Shows("🔔1"));
            Click("CLEAR");
            Assert.False(Shows("NOTIFICATIONS"));
            Click("Notifications");
            // CLEAR closes the panel, and reopening it shows that the welcome entry was removed
            // and not just hidden.
            Assert.False(Shows("Welcome!"));
        }

        [Fact]
        public void JukeboxPlaysPausesSkipsAndSetsTheVolume()
        {
            Click("Music");
            Click("▶ PLAY");
            Assert.True(Sandbox.JukeboxPlaying);
            Assert.True(Shows("CrystalKingdomWorld"));
            Player.Frames(5);
            // A pause is not a finished track: the jukebox must not move on by itself.
            Click("❚❚ PAUSE");
            Player.Frames(5);
            Assert.False(Sandbox.JukeboxPlaying);
            Assert.Equal("Jukebox paused.", Sandbox.Status);
            Click("NEXT ►");
            // NEXT on a paused jukebox moves to the following track and also starts playback
            // again.
            Assert.Equal("CrystalKingdomWorld001", Sandbox.JukeboxTrackName);
            Assert.True(Sandbox.JukeboxPlaying);
            Rect slider = Display.Controls().First(c => c.Kind == "slider").Rect;
            // The drag runs from just inside the slider's left end to its middle, so the volume
            // should land near half; the check allows one decimal place.
            Player.Drag(slider.x + 2f, slider.center.y, slider.center.x, slider.center.y);
            Assert.Equal(0.5f, Sandbox.JukeboxVolume, 1);
            Assert.True(Shows("50%"));
        }

        [Fact]
        public void StatsAboutThemeHelpLearningAndViewCube()
        {
            Player.Key("1");
            Assert.True(Shows("SCENE STATS (1)"));
            Click("About");
            Assert.True(Shows("NORTHWIND STUDIO"));
            Click("✕");
            Assert.False(Shows("NORTHWIND STUDIO"));

            Click("Theme —");
            Assert.True(Shows("Theme: Light"));
            Assert.Equal(KingdomUI.UiTheme.Light, Ui.CurrentUiTheme);
            // The theme is stored as an integer, and -1 is only the fallback, so a missing key
            // fails the check.
            Assert.Equal(1, PlayerPrefs.GetInt("UiTheme", -1));
            // The chrome wears the layout and the new theme's sheet only.
            Assert.Equal(new[] { "Layout", "Theme-Light" }, Ui.GetComponent<UIDocument>().rootVisualElement.styleSheets.Select(s => s.name));

            Click("Help —");
            Assert.True(Shows("HOW TO PLAY") && Shows("12. SAVE YOUR WORK"));
            // A collapsed Help column leaves the view clear: no Game panel in its place.
            Press("›");
            Assert.False(Shows("HOW TO PLAY") || Shows("MAKE A GAME"));
            Click("Learning Center —");
            Assert.True(Shows("GOOD 3D PRACTICES") && Shows("SAVE BEFORE YOU EXPERIMENT"));
            Assert.False(Shows("HOW TO PLAY"));

            ClickButton("TOP");
            Assert.Equal("TOP", Sandbox.CameraViewLabel);
            Assert.True(Camera.main.orthographic);
            ClickButton("ORTHO");
            Assert.False(Camera.main.orthographic);
            Assert.True(Shows("PERSPECTIVE"));
            Assert.Empty(Errors());
        }
    }
}
