/*
 * Drives the store, Crystal wallet, gift cards, gallery and bug report through the screen, then
 * checks their effects on disk (wallet JSON, receipts, gallery files, downloads) and in the
 * analytics service's tallies. Tests set up state before sign-in, such as a wallet file or a
 * redirected HOME, because the game reads it from there. Titles picks store card titles out of the
 * flat list of drawn controls by position.
 */
using System;
using System.IO;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>Store (J33), Crystal wallet and gift card (J34), Gallery (J35) and bug report (J36), driven through the screen.</summary>
    public class StoreJobTests : GameTest
    {
        /// <summary>The store cards' titles: each is drawn just before its "by creator" line.</summary>
        static string[] Titles()
        {
            // A control counts as a title when the next control's text starts with "by ". For
            // controls ["A", "by X", "B"] the result is ["A"]. The bound check skips the last
            // control, and ?. skips controls with no text.
            var c = Display.Controls();
            return c.Where((x, i) => i + 1 < c.Count && c[i + 1].Text?.StartsWith("by ") == true).Select(x => x.Text).ToArray();
        }

        [Fact]
        public void StoreFindsListingsSellsCrystalsAndPlacesAThemePack()
        {
            Directory.CreateDirectory(DataPath("TorreTor", "Wallets"));
            // The wallet file is written before sign-in so the store starts from a balance of
            // 1000.
            File.WriteAllText(DataPath("TorreTor", "Wallets", "Builder.json"), "{\"balance\":1000}");
            SignIn();
            Click("Store —");
            Assert.True(Shows("◆ 1000 Crystals"));
            TypeInto("CRYSTAL CREATOR STORE", "nova");
            Assert.Equal(new[] { "Cozy Crystal Cottage" }, Titles());
            TypeInto("CRYSTAL CREATOR STORE", "");
            Press("Theme Packs");
            Assert.Equal(new[] { "Crystal Carnival Park", "Moonlight Halloween", "Sparkle Christmas Village" }, Titles());
            Press("Free");
            Assert.Empty(Titles());
            Press("Featured");

            int pieces = Sandbox.Pieces.Count;
            Click("spends 950 Crystals");
            // Buying the featured theme pack: 1000 − 950 leaves 50 Crystals, and the pack places
            // 50 pieces in the world.
            Assert.True(Shows("◆ 50 Crystals") && Shows("Purchased and placed Crystal Carnival Park!"));
            Assert.Equal(pieces + 50, Sandbox.Pieces.Count);
            Click("spends 950 Crystals");
            // A second purchase with only 50 Crystals is refused, and neither the balance nor the
            // pieces change.
            Assert.True(Shows("Not enough Crystals.") && Shows("◆ 50 Crystals"));
            Assert.Equal(pieces + 50, Sandbox.Pieces.Count);
            Press("GET CRYSTALS");
            // GET CRYSTALS adds 100, so 50 + 100 = 150. Analytics keeps bought Crystals (100)
            // apart from virtual spending (950).
            Assert.True(Shows("◆ 150 Crystals") && Shows("Added 100 prototype Crystals."));
            Assert.Equal(100, Analytics.GetUserSummary("Builder").purchasedCrystals);
            Assert.Equal(950, Analytics.GetUserSummary("Builder").virtualSpendCrystals);

            Press("PUBLISH WORLD");
            // The newly published world is listed first.
            Assert.Equal("My First World", Titles()[0]);
            Assert.True(Shows("by Crystal Builder"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void WalletListsHistoryResendsAReceiptAndAGiftCardOrderChargesNothing()
        {
            SignIn();
            Click("Store —");
            Click("spends 45 Crystals");
            Click("Crystal Wallet —");
            // With no wallet file the history opens with a +7,500 entry, so the 45-Crystal
            // purchase leaves 7,455.
            Assert.True(Shows("◆ 7,455") && Shows("PURCHASED  -45 ◆") && Shows("ADDED  +7,500 ◆"));
            Press("RESEND RECEIPT");
            Assert.True(Shows("Resent 1 time"));
            // Single requires that resending leaves exactly one receipt file in the folder.
            string receipt = File.ReadAllText(Directory.GetFiles(DataPath("TorreTor", "Receipts")).Single());
            Assert.Contains("Item: Tiny Cafe & Props", receipt);
            Assert.Contains("Balance after: 7455 Crystals", receipt);
            Press("X");
            Assert.False(Shows("CRYSTAL WALLET"));

            Click("Gift Cards —");
            Press("$50");
            Press("PURCHASE $50.00");
            Assert.True(Shows("$50.00 gift card order recorded."));
            Assert.False(Shows("DIGITAL GIFT CARDS"));
            // A gift card order adds its dollar amount to gross revenue but leaves the Crystal
            // balance at 7455.
            Assert.Equal(50, Analytics.GrossRevenue);
            Assert.True(Shows("◆ 7455 Crystals"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void GalleryCapturesCommentsSendsDownloadsAndShares()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // HOME is pointed at the test root so downloads land under it. The finally block
            // restores it for other tests.
            Environment.SetEnvironmentVariable("HOME", Root);
            try
            {
                SignIn();
                Click("Gallery —");
                // Captures finish over a few frames, hence Frames(3) after each press.
                Press("CAPTURE GAME ONLY"); Player.Frames(3);
                Assert.True(Shows("PHOTOS  •  1") && Shows("Game only"));
                Press("CAPTURE WITH UI"); Player.Frames(3);
                Assert.True(Shows("PHOTOS  •  2") && Shows("With UI"));
                string[] thumbnails = Directory.GetFiles(DataPath("TorreTor", "Gallery", "Thumbnails"));
                // Thumbnails are stored at 320×180, while the attached full shot below is
                // 1920×1080.
                Assert.Equal((320, 180), PngSize(thumbnails[0]));

                TypeInto("PHOTO COMMENT", "Sunset over the plaza ");
                Press("SEND FEEDBACK");
                FeedbackMessage sent = Analytics.Feedback[0];
                Assert.Equal("Screenshot: My First World", sent.subject);
                // The trailing space of the comment is trimmed before the comment is sent and
                // saved in gallery.json.
                Assert.Equal("Sunset over the plaza", sent.message);
                Assert.Equal((1920, 1080), PngSize(sent.attachmentPath));
                Assert.Contains("\"comment\": \"Sunset over the plaza\"", File.ReadAllText(DataPath("TorreTor", "Gallery", "gallery.json")));

                Press("DOWNLOAD");
                Press("DOWNLOAD");
                string name = Path.GetFileNameWithoutExtension(sent.attachmentPath);
                // Downloading the same photo twice gives a second file with "-2" added. Ordinal
                // sort puts "-2.png" first because '-' comes before '.'.
                Assert.Equal(new[] { name + "-2.png", name + ".png" }, Directory.GetFiles(Path.Combine(Root, "Downloads", "TorreTor Screenshots")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Press("SHARE…");
                // SHARE writes a copy under Gallery/Shared and puts its path on the clipboard.
                Assert.Equal(DataPath("TorreTor", "Gallery", "Shared", name + ".png"), GUIUtility.systemCopyBuffer);
                Assert.True(File.Exists(GUIUtility.systemCopyBuffer));
                Assert.Empty(Errors());
            }
            finally { Environment.SetEnvironmentVariable("HOME", home); }
        }

        [Fact]
        public void BugReportWithAScreenshotReachesTheAdminInbox()
        {
            SignIn();
            Click("Report a bug");
            // The modal keeps its typing and clicks from the editor: O would switch to orthographic.
            Player.Run("mouse 960 600");
            Player.Key("o");
            Assert.False(Sandbox.WorldCamera.orthographic);
            TypeInto("SHORT TITLE", "Door stuck");
            TypeInto("WHAT HAPPENED", "Walk into the door");
            Press("TAKE SCREENSHOT"); Player.Frames(3);
            Assert.True(Shows("Screenshot ready ✓") && Shows("Screenshot captured and ready to attach."));
            Press("SEND BUG REPORT"); Player.Frames(3);
            Assert.True(Shows("Bug report sent with diagnostics and screenshot."));
            Assert.False(Shows("REPORT A BUG"));
            Assert.Equal((1920, 1080), PngSize(Analytics.Feedback[0].attachmentPath));

            Click("Log Out —");
            SignIn("KingdomAdmin", "admin123!");
            OpenAdmin(-10);
            Assert.True(Shows("● NEW  BUG: Door stuck") && Shows("World: My First World"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void GiftCardAmountsOutsideFiveToFiveHundredAndBugReportsWithoutStepsAreRefused()
        {
            SignIn();
            Click("Gift Cards —");
            // Both amounts fall just outside $5–$500. Each shows the range message, and clicking
            // purchase records nothing.
            foreach (string amount in new[] { "4.99", "500.01" })
            {
                TypeInto("CUSTOM AMOUNT", amount);
                Assert.True(Shows("Enter an amount from $5 to $500."));
                Player.Click(Shown("PURCHASE $"));
            }
            TypeInto("CUSTOM AMOUNT", "500");
            // 500 itself is inside the range, so the purchase button is enabled.
            Assert.True(Shown("PURCHASE $500.00").Enabled);
            Assert.Equal(0, Analytics.PurchaseCount);
            Press("CANCEL");

            Click("Report a bug");
            TypeInto("SHORT TITLE", "Door stuck");
            // A whitespace-only description counts as empty, so the report is refused and no
            // feedback is stored.
            TypeInto("WHAT HAPPENED", " ");
            Press("SEND BUG REPORT");
            Assert.True(Shows("Add a short title and tell us what happened."));
            Assert.Empty(Analytics.Feedback);
        }
    }
}
