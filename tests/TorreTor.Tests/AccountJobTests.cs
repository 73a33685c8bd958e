/*
 * Drives the title screen's account flows through the displayed controls, as a player would:
 * signing in with Enter, signing up with three security questions, refused sign-ups, password
 * recovery through the answers and logging out. Each check looks at what is shown, at the
 * analytics sessions, at the wallet file, or at a fresh LocalAccountService reading the same data
 * folder. The recovery test writes an account straight through the service, then boots the engine
 * again before driving the UI.
 */
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    public class AccountJobTests : GameTest
    {
        /// <summary>True when the text is drawn after (so over) the modal's title: a label under the modal is hidden.</summary>
        static bool ShownOnModal(string modalTitle, string text)
        {
            var controls = Display.Controls();
            // FindLastIndex takes the latest control with that text, so a copy left under the
            // modal doesn't count. Missing text gives -1 and fails; a missing title also gives -1,
            // and then any shown copy of the text passes.
            return controls.FindLastIndex(c => c.Text == text) > controls.FindIndex(c => c.Text == modalTitle);
        }

        /// <summary>
        /// Fills the first form and moves on with CREATE ACCOUNT, then answers the three question
        /// fields named by parts of their wording. The display name is always Nova Star. CREATE
        /// SECURE ACCOUNT is left to the caller, which may change the questions first.
        /// </summary>
        void FillSignUp(string user, string password)
        {
            TypeInto("USERNAME", user);
            TypeInto("DISPLAY NAME", "Nova Star");
            TypeInto("PASSWORD", password);
            TypeInto("CONFIRM PASSWORD", password);
            Click("CREATE ACCOUNT");
            TypeInto("first pet", "Rex");
            TypeInto("city were you born", "Oslo");
            TypeInto("favorite food", "Soup");
        }

        [Fact]
        public void EnterSignsInTheAdmin_LoadsTheWalletAndStartsTheSession()
        {
            TypeInto("USERNAME", "KingdomAdmin");
            // Focuses the first password field before typing; return then submits the form with no
            // button click.
            Player.Click(Display.Controls().First(c => c.Kind == "password"));
            TypeInto("PASSWORD", "admin123!");
            Player.Key("return");
            Assert.True(Shows("MY WORLDS"));
            Assert.True(Shows("🔔1"));
            // Signing in leaves the admin's wallet file in the data folder.
            Assert.True(File.Exists(DataPath("TorreTor", "Wallets", "KingdomAdmin.json")));
            // Exactly one analytics session exists, for this user, and it is still open because it
            // has no end time.
            AnalyticsSession session = Assert.Single(Analytics.Sessions);
            Assert.Equal("KingdomAdmin", session.user);
            Assert.Null(session.endedAt);
        }

        [Fact]
        public void NewAccountWithThreeQuestionsSignsIn()
        {
            Click("CREATE A NEW ACCOUNT");
            FillSignUp("Nova", "secret1");
            Click("CREATE SECURE ACCOUNT");
            Assert.True(Shows("MY WORLDS"));
            Assert.Equal("Nova", Assert.Single(Analytics.Sessions).user);
            Assert.Equal(1, Analytics.SignupsLast7Days);
            // The lower-case nova signs in, so the account made through the screens reached disk
            // and usernames match without case.
            Assert.True(new LocalAccountService().Login("nova", "secret1", out _));
            Click("Log Out");
            // After logging out, every shown password field is empty, so the next player finds no
            // leftover password.
            Assert.All(Display.Controls().Where(c => c.Kind == "password"), c => Assert.Equal("", c.Text));
        }

        [Fact]
        public void SignUpRefusalsAreShownOnTheModal()
        {
            const string Modal = "SECURE YOUR ACCOUNT";
            Click("CREATE A NEW ACCOUNT");
            FillSignUp("Al", "secret1");
            Click("CREATE SECURE ACCOUNT");
            // Al has two characters, one fewer than the minimum.
            Assert.True(ShownOnModal(Modal, "Choose a username with at least 3 characters."));

            Click("×");
            FillSignUp("builder", "secret1");
            Click("CREATE SECURE ACCOUNT");
            // builder is the seeded Builder account, matched without case.
            Assert.True(ShownOnModal(Modal, "That username is already being used."));

            Click("×");
            FillSignUp("Nova", "short");
            Click("CREATE SECURE ACCOUNT");
            Assert.True(ShownOnModal(Modal, "Use a password with at least 6 characters."));

            // The question buttons cycle freely: two clicks make the first the same as the third.
            Click("×");
            FillSignUp("Nova", "secret1");
            Click("first pet");
            Click("In which city");
            Click("CREATE SECURE ACCOUNT");
            Assert.True(ShownOnModal(Modal, "Choose three different security questions and answer all three."));
            // None of the four refused sign-ups started a session or saved an account.
            Assert.Empty(Analytics.Sessions);
            Assert.False(new LocalAccountService().Login("Nova", "secret1", out _));
        }

        [Fact]
        public void PasswordRecoveredThroughTheAnswers_ThenSignsIn()
        {
            Assert.True(new LocalAccountService().SignUp("Nova", "Nova Star", "", "secret1", "secret1",
                new[] { "What was the name of your first pet?", "In which city were you born?", "What is your favorite food?" },
                new[] { "Rex", "Oslo", "Soup" }, out _));
            // Boots the engine again over the same data folder and runs one frame before the
            // screens are used.
            Engine.Boot(typeof(TorreTorBootstrap).Assembly, Application.persistentDataPath);
            Player.Frames(1);

            TypeInto("USERNAME", "Nova");
            Click("FORGOT PASSWORD?");
            Click("CONTINUE");
            // Two answers match once case is ignored and the third is wrong, so the whole reset is
            // refused.
            TypeInto("first pet", "rex");
            TypeInto("city were you born", "OSLO");
            TypeInto("favorite food", "Pizza");
            // The new password and its repeat go into the last two password fields shown.
            foreach (var field in Display.Controls().Where(c => c.Kind == "password").TakeLast(2)) Player.Type(field, "newpass");
            Click("RESET PASSWORD");
            Assert.True(ShownOnModal("PASSWORD RECOVERY", "One or more security answers did not match."));

            // Only the wrong answer is typed again; the other answers and passwords stay in their
            // fields.
            TypeInto("favorite food", "soup");
            Click("RESET PASSWORD");
            Assert.True(Shows("Password changed. Sign in with your new password."));
            SignIn("Nova", "newpass");
            Assert.True(Shows("MY WORLDS"));
        }

        [Fact]
        public void LogOutEndsTheSessionAndShowsTheTitleScreen()
        {
            SignIn();
            // Saves a private world under this account before logging out.
            Click("Save — writes");
            Click("Log Out");
            Assert.True(Shows("ENTER MY KINGDOM"));
            Assert.False(Shows("MY WORLDS"));
            // The editor's chrome goes with the account and comes back with the next one.
            Assert.False(Shows("Crystals"));
            Assert.DoesNotContain(Display.Controls(), c => c.Text == "PLAY" || c.Text == "PUBLISH");
            AnalyticsSession session = Assert.Single(Analytics.Sessions);
            Assert.NotNull(session.endedAt);
            Assert.True(session.durationSeconds > 0);
            // The next account sees its own worlds, not the private one saved before.
            SignIn("KingdomAdmin", "admin123!");
            Assert.True(Shows("No saved worlds yet."));
            Press("PLAY");
            Assert.True(Sandbox.IsPlaytesting);
            // The log-out and the second sign-in left no errors behind.
            Assert.Empty(Errors());
        }
    }
}
