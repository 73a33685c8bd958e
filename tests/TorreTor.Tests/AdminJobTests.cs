/*
 * Drives the admin dashboard end to end as the KingdomAdmin account, finding fields by the label
 * text drawn before them and pressing buttons by their text. Each test checks the screen and also
 * the stores behind it: account logins, admin messages, analytics values and the files in the
 * Exports folder. After and TypeAfter walk the controls in drawing order, so they depend on a
 * label being drawn just before its value or fields. Steps within a test build on one another, so
 * their order matters.
 */
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>The admin dashboard (J32), driven by KingdomAdmin through the screen.</summary>
    public class AdminJobTests : GameTest
    {
        /// <summary>The text drawn right after the control whose text is this (a metric card's value).</summary>
        static string After(string text) { var c = Display.Controls(); return c[c.FindIndex(x => x.Text == text) + 1].Text; }

        /// <summary>Types into the n-th text field after the label whose text is exactly this.</summary>
        void TypeAfter(string label, string text, int n = 0) =>
            Player.Type(Display.Controls().SkipWhile(c => c.Text != label).Where(c => c.Kind is "textfield" or "textarea").ElementAt(n), text);

        [Fact]
        public void AdminModeratesAUserAndSetsTheBusinessFigures()
        {
            SignIn("KingdomAdmin", "admin123!");
            OpenAdmin();
            // TOTAL USERS goes from 1 here to 0 after the deletion at the end, so the one account
            // it counts is the Builder user deleted below.
            Assert.Equal("1", After("TOTAL USERS"));
            Assert.Equal("1", After("SESSIONS"));
            TypeInto("USER MANAGEMENT", "build");
            Click("Open this user's complete profile");
            // The search for "build" leaves exactly one user, so exactly one profile link is
            // drawn.
            Assert.Single(Display.Controls(), c => c.Tooltip == "Open this user's complete profile.");
            Assert.True(Shows("Crystal Builder  (Builder)"));

            TypeInto("BAN REASON", "griefing");
            Press("BAN USER");
            Assert.True(Shows("Status: BANNED") && Shows("User banned."));
            // The ban is checked against the account service itself: the banned user can't log in
            // with its password.
            Assert.False(new LocalAccountService().Login("Builder", "play123", out _));
            Press("UNBAN USER");
            Assert.True(Shows("Status: ACTIVE"));

            // The message text goes into the field found from the DELETE USER label; it is read
            // back from a new LocalSocialService to prove it was stored, not just shown.
            TypeInto("DELETE USER", "Please keep the plaza tidy.");
            Press("SEND MESSAGE");
            Assert.True(Shows("Admin message sent to Builder."));
            Assert.Equal("Please keep the plaza tidy.", new LocalSocialService().GetAdminMessages("Builder").Single().text);

            TypeInto("USD VALUE PER CRYSTAL", "0.02");
            TypeInto("COST RATE (%)", "25");
            Press("APPLY VALUES");
            // The crystal value is shown with four decimals, and the 25 typed as a percent is
            // stored as 0.25.
            Assert.True(Shows("$0.0200"));
            Assert.Equal(0.25, Analytics.CostRate);
            Press("EXPORT ANALYTICS CSV");
            Press("EXPORT FEEDBACK CSV");
            // Each export writes one file whose name starts with its kind and a dash; the sorted
            // prefixes must be exactly analytics and feedback.
            Assert.Equal(new[] { "analytics", "feedback" }, Directory.GetFiles(DataPath("TorreTor", "Exports")).Select(f => Path.GetFileName(f).Split('-')[0]).OrderBy(n => n));

            Press("DELETE USER");
            Press("CONFIRM DELETE");
            Assert.True(Shows("Status: DELETED") && Shows("Account deleted and retained in history."));
            Assert.Equal("0", After("TOTAL USERS"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void AdminRepliesToFeedbackAndRunsAPollThroughItsResults()
        {
            SignIn("KingdomAdmin", "admin123!");
            // The feedback is sent the way a player sends it, so the admin list shows it as NEW.
            Click("Social —");
            Click("FEEDBACK & SUPPORT");
            TypeInto("SUBJECT", "Idea");
            TypeAfter("MESSAGE", "More lava");
            Press("SEND FEEDBACK");
            OpenAdmin(-10);
            Assert.True(Shows("● NEW  Idea"));
            TypeInto("ADMIN REPLY", "Lava is coming");
            Press("SEND REPLY");
            Assert.True(Shows("Lava is coming") && Shows("✓ REPLIED  Idea"));

            Player.Run("scroll -60");
            TypeInto("QUESTION", "Next theme?");
            // The first and second text fields after the OPTIONS label take the two answers.
            TypeAfter("OPTIONS (2–4)", "Pirates");
            TypeAfter("OPTIONS (2–4)", "Space", 1);
            Press("CREATE POLL");
            Assert.True(Shows("Poll published."));
            Click("Social —");
            Click("📊 POLLS");
            // The vote is cast from the player's polls screen, which the admin then counts as 1
            // vote.
            Press("Space");
            OpenAdmin(-60);
            Assert.True(Shows("1 vote total"));

            Press("EDIT");
            TypeInto("QUESTION", "Next big theme?");
            Press("UPDATE POLL");
            Assert.True(Shows("● ACTIVE   Next big theme?") && Shows("Poll updated."));
            Press("CLOSE");
            Assert.True(Shows("○ CLOSED   Next big theme?"));
            Press("REOPEN");
            Assert.True(Shows("● ACTIVE   Next big theme?"));
            Press("EXPORT POLLS CSV");
            // Only one export exists in this test; its row holds the edited question, the type,
            // True after REOPEN, the voted option and its count of 1.
            Assert.Contains("\"Next big theme?\",\"MultipleChoice\",\"True\",\"Space\",\"1\"", File.ReadAllText(Directory.GetFiles(DataPath("TorreTor", "Exports")).Single()));
            Press("DELETE");
            Assert.True(Shows("No polls created yet.") && Shows("Poll deleted."));
            Assert.Empty(Errors());
        }

        [Fact]
        public void AdminFormsRefuseBadInputAndAdminAccountsCannotBeModerated()
        {
            SignIn();
            Assert.DoesNotContain(Display.Controls(), c => c.Tooltip != null && c.Tooltip.StartsWith("Admin —"));
            Click("Log Out —");
            SignIn("KingdomAdmin", "admin123!");
            OpenAdmin();
            // The admin's own entry is opened: admin accounts can't be banned or deleted, so both
            // buttons stay disabled.
            Click("KingdomAdmin  •");
            Assert.False(Exact("BAN USER").Enabled);
            Assert.False(Exact("DELETE USER").Enabled);
            Press("SEND MESSAGE");
            Assert.True(Shows("Write a message first."));

            TypeInto("USD VALUE PER CRYSTAL", "0,02x");
            TypeInto("COST RATE (%)", "25");
            Press("APPLY VALUES");
            Assert.True(Shows("Enter valid numeric values."));
            // The whole form is refused: the valid 25 is not applied either, and the cost rate
            // keeps its default of 0.30.
            Assert.Equal(0.30, Analytics.CostRate);

            Player.Run("scroll -60");
            TypeInto("QUESTION", "Next theme?");
            TypeAfter("OPTIONS (2–4)", "Pirates");
            Press("CREATE POLL");
            Assert.True(Shows("Enter a question and at least 2 options."));
            // A blank question is refused even for Yes / No, which needs no typed options.
            TypeInto("QUESTION", " ");
            Press("Yes / No");
            Press("CREATE POLL");
            Assert.True(Shows("Enter a question first."));
            Assert.Empty(Analytics.Polls);
        }
    }
}
