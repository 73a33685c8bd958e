/*
 * Checks the start-up scene and sign-in. It looks for the title screen, a main camera and a build
 * plot with a BoxCollider, then one runtime object that holds the sandbox, multiplayer, analytics
 * and UI components the test base exposes. A wrong password is refused with a message, and the
 * right one opens MY WORLDS.
 */
using TorreTor.Social;
using TorreTor.UI;
using TorreTor.World;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void TitleScreenThenSignInOpensTheEditor()
        {
            Assert.True(Shows("ENTER MY KINGDOM"));
            Assert.NotNull(Camera.main);
            Assert.NotNull(GameObject.Find("Blank Build Plot").GetComponent<BoxCollider>());
            GameObject runtime = GameObject.Find("TorreTor Runtime");
            Assert.Same(Sandbox, runtime.GetComponent<SandboxController>());
            Assert.NotNull(runtime.GetComponent<RelayMultiplayerService>());
            Assert.NotNull(runtime.GetComponent<AdminAnalyticsService>());
            Assert.Same(Ui, runtime.GetComponent<KingdomUI>());
            // Sign-in with a wrong password leaves the player on the title screen with the
            // mismatch message.
            SignIn("Builder", "wrong");
            Assert.True(Shows("That username or password does not match."));
            SignIn();
            Assert.True(Shows("MY WORLDS"));
            Assert.Empty(Errors());
        }
    }
}
