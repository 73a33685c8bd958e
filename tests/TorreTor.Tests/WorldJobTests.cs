/*
 * Drives the world screens the way a player would, by clicking, typing and pressing controls, and
 * checks the status line, the sandbox pieces and what the display shows. Local worlds are created
 * from grounds and templates, saved, reopened and deleted, and publishing makes a world public
 * with a thumbnail. Cloud accounts publish a world and open one another's worlds. Cloud requests
 * finish in the background, so those steps wait with Until rather than asserting at once. Every
 * test ends by checking that Errors() is empty.
 */
using System;
using System.IO;
using System.Linq;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>New worlds, save / open / delete, PUBLISH and Explore, driven through the screen.</summary>
    public class WorldJobTests : GameTest
    {
        /// <summary>Runs frames until the game shows the result of a background request.</summary>
        void Until(Func<bool> done) => Assert.True(FramesUntil(done), "waited in vain; status " + Sandbox.Status);

        /// <summary>
        /// Reads the ground from a fresh capture of the current world, so it reflects the world as
        /// it is now.
        /// </summary>
        static GroundStyle Ground => Sandbox.CaptureWorldData(null).groundStyle;

        // The cloud account is the process's own: a test before this one may have left one signed in.
        public WorldJobTests() => CloudWorldService.SignOut();

        /// <summary>
        /// Signs out again afterwards, so a test run after this one starts with no cloud account.
        /// </summary>
        public override void Dispose()
        {
            CloudWorldService.SignOut();
            base.Dispose();
        }

        [Fact]
        public void NewWorldsStartOnTheirGroundAndTemplatesAreReadyToPlay()
        {
            SignIn();
            TypeInto("Create as many worlds", " Castle ");
            Click("Cobblestone");
            // The typed name " Castle " comes back trimmed as "Castle", and a cobblestone world
            // starts with no pieces.
            Assert.Equal(("Created Castle with a cobblestone ground. Start building!", GroundStyle.Cobblestone, 0), (Sandbox.Status, Ground, Sandbox.Pieces.Count));
            Click("Start with Grass");
            Assert.Equal(GroundStyle.Grass, Ground);
            // A grass start fills the world with pieces, and each one uses the procedural grass
            // model.
            Assert.All(Sandbox.Pieces, p => Assert.Equal("Procedural:Grass", p.ModelSourcePath));
            Assert.NotEmpty(Sandbox.Pieces);
            Click("Start Blank");
            Assert.Equal(("Created Castle. Start building!", GroundStyle.Blank, 0), (Sandbox.Status, Ground, Sandbox.Pieces.Count));
            // Each template keeps the typed world name, uses its own ground, places a spawn and a
            // goal, and starts with nothing to undo.
            foreach (var (button, title, ground) in new[] { ("FPS", "First Person Shooter", GroundStyle.Grass), ("RPG", "RPG Adventure", GroundStyle.Grass), ("2D", "2D Platformer", GroundStyle.Grass), ("Arcade", "Arcade Challenge", GroundStyle.Grass), ("Farm", "Farm World", GroundStyle.Cobblestone), ("City", "City World", GroundStyle.Cobblestone), ("Race", "Racecar Rally", GroundStyle.Cobblestone), ("Fight", "Fighting Arena", GroundStyle.Cobblestone) })
            {
                Click(button);
                Assert.Equal((title + " template ready — move anything, add picture rules, then press Play!", "Castle", ground), (Sandbox.Status, Sandbox.CurrentWorldName, Ground));
                Assert.Contains(Sandbox.Pieces, p => p.Behavior == GameBehavior.PlayerSpawn);
                Assert.Contains(Sandbox.Pieces, p => p.Behavior == GameBehavior.Goal);
                Assert.False(Sandbox.CanUndo);
            }
            // With no name typed, a template is named after itself and a plain world "Untitled World".
            TypeInto("Create as many worlds", "");
            // Popped out (↗), My Worlds floats over the other panels; docked again (↘), it shows on Worlds only.
            Click("Pop out —");
            // Switching to Shapes would hide a docked My Worlds panel, so seeing it here shows
            // that it floats.
            Click("Shapes — place");
            Assert.True(Shows("MY WORLDS — FLOATING"));
            Press("🏎 Race");
            Assert.Equal("Racecar Rally", Sandbox.CurrentWorldName);
            Click("Start Blank");
            Assert.Equal("Untitled World", Sandbox.CurrentWorldName);
            // After docking, the Shapes panel is still current, so My Worlds is no longer shown.
            Click("Dock —");
            Assert.False(Shows("MY WORLDS"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void SavedWorldReopensWithItsColouredPiecesAndItsOwnerDeletesIt()
        {
            SignIn();
            Click("Shapes — place");
            // Swatches are found by tooltip; index i + 1 skips the first one, giving each shape
            // its own colour.
            var swatches = Display.Controls().Where(c => c.Tooltip?.StartsWith("Paint Color") == true).ToList();
            string[] shapes = { "Cube", "Sphere", "Cylinder" };
            for (int i = 0; i < 3; i++)
            {
                // Shapes are dropped 150 pixels apart, at x = 900, 1050 and 1200.
                DragIn(shapes[i], 900 + i * 150, 600);
                Player.Click(swatches[i + 1]);
                Press("APPLY TO SELECTED");
                // Saving after the second shape lists the world with 2 objects before the third
                // shape is added.
                if (i == 1)
                {
                    Click("Save — writes");
                    Click("Worlds — create");
                    Assert.True(Shows("2 objects"));
                    Click("Shapes — place");
                }
            }
            // Saved again from the Worlds panel, the world is listed once, as it is now.
            Click("Worlds — create");
            Click("Save — writes");
            Assert.Equal("My First World saved (3 pieces, 0 logic icons, Private).", Sandbox.Status);
            // Exactly one control ends in " objects", so the second save replaced the entry
            // instead of adding one.
            Assert.Equal("3 objects", Assert.Single(Display.Controls(), c => c.Text?.EndsWith(" objects") == true).Text);
            Click("Start Blank");
            Assert.Empty(Sandbox.Pieces);
            Press("Open");
            Assert.Equal("Opened My First World — 3 pieces.", Sandbox.Status);
            // Pieces reopen in placement order, each with the colour of the swatch it was painted
            // with.
            Assert.Equal(new[] { (BuildShape.Cube, new Color(.65f, .3f, 1)), (BuildShape.Sphere, new Color(1, .35f, .5f)), (BuildShape.Cylinder, new Color(1, .75f, .2f)) },
                Sandbox.Pieces.Select(p => (p.Shape, p.GetComponent<Renderer>().material.color)));

            Click("🗑 Delete");
            // Deleting takes two clicks: the delete button, then its confirmation.
            Click("Confirm?");
            Assert.Equal("Deleted \"My First World\" and started a fresh world.", Sandbox.Status);
            Assert.Empty(Sandbox.Pieces);
            Assert.True(Shows("No saved worlds yet."));
            Assert.Empty(Errors());
        }

        [Fact]
        public void PublishMakesTheWorldPublicWithAThumbnailThatAnotherAccountCannotDelete()
        {
            SignIn();
            TypeInto("Create as many worlds", "Sky Castle");
            Click("Start Blank");
            Click("Publish — saves this level");
            Assert.Equal(("Sky Castle published! Everyone can find it in Explore.", WorldVisibility.Public), (Sandbox.Status, Sandbox.Visibility));
            string id = Sandbox.CurrentWorldId;
            Texture2D thumbnail = Sandbox.LoadWorldThumbnail(id);
            // The published thumbnail is 480 × 270.
            Assert.Equal((480, 270), (thumbnail.width, thumbnail.height));
            Assert.Equal(WorldVisibility.Public, Sandbox.ListWorlds().Single().visibility);
            Click("Explore — browse");
            // The published world is shown by its exact name in Explore; Escape returns to My
            // Worlds.
            Exact("Sky Castle");
            Player.Key("escape");
            Assert.True(Shows("MY WORLDS"));

            Click("Log Out");
            // A second local account signs in with its own name and password.
            SignIn("KingdomAdmin", "admin123!");
            Click("Worlds — create");
            // Another account's save keeps the world its owner's.
            Press("Open");
            Click("Save — writes");
            Click("Worlds — create");
            Click("🗑 Delete");
            Click("Confirm?");
            // The other account's save left the owner in place, so its delete is refused and the
            // world file stays on disk.
            Assert.Equal("You can only delete a world you own.", Sandbox.Status);
            Assert.True(File.Exists(DataPath("TorreTor", "Worlds", id + ".json")));
            Assert.Empty(Errors());
        }

        [Fact]
        public void CloudAccountPublishesAWorldThatASecondAccountFindsAndOpens()
        {
            SignIn();
            Click("City");
            Click("Explore");
            Click("☁ CLOUD");
            Click("NEW HERE?");
            TypeInto("USERNAME", "nova");
            TypeInto("PASSWORD", "Crystal#42");
            TypeInto("CONFIRM PASSWORD", "Crystal#42");
            Click("CREATE CLOUD ACCOUNT");
            // The library loads after sign-in; PUBLISH waits for it, disabled.
            Until(() => Shows("Signed in as nova") && Shown("PUBLISH THIS WORLD").Enabled);
            Click("⇪ PUBLISH THIS WORLD");
            Click("PUBLISH TO CLOUD");
            // The world is listed under "Crystal Builder" rather than the cloud user name.
            Until(() => Shows("Published! Everyone can find it in Explore → Cloud.") && Shows("by Crystal Builder"));
            Click("SIGN OUT");

            TypeInto("USERNAME", "rex");
            TypeInto("PASSWORD", "Tower$99");
            TypeInto("CONFIRM PASSWORD", "Tower$99");
            Click("CREATE CLOUD ACCOUNT");
            // The second account sees the first account's City World, published with 21 objects.
            Until(() => Shows("Signed in as rex") && Shows("by Crystal Builder  •  21 objects"));
            Press("Open");
            // Opening a cloud world joins it as a visit: the name gains " (Visit)" and all 21
            // pieces load.
            Assert.Equal(("Joined City World — 21 shared pieces loaded.", "City World (Visit)", 21), (Sandbox.Status, Sandbox.CurrentWorldName, Sandbox.Pieces.Count));
            Assert.True(Shows("MY WORLDS"));
            Assert.Empty(Errors());
        }

        [Fact]
        public void CloudRefusalsAreShown()
        {
            SignIn();
            Click("Start with Grass");
            Click("Explore");
            Click("☁ CLOUD");
            TypeInto("USERNAME", "nova");
            TypeInto("PASSWORD", "Crystal#42");
            // Signing in before the account exists is refused by the cloud.
            Press("SIGN IN");
            Until(() => Shows("Invalid username or password."));
            Click("NEW HERE?");
            TypeInto("PASSWORD", "Crystal#42");
            TypeInto("CONFIRM PASSWORD", "Crystal#24");
            Click("CREATE CLOUD ACCOUNT");
            // A password mismatch shows at once, with no wait, before any cloud request is made.
            Assert.True(Shows("Passwords do not match."));
            TypeInto("CONFIRM PASSWORD", "Crystal#42");
            Click("CREATE CLOUD ACCOUNT");
            Until(() => Shows("Signed in as nova"));
            // The starter lawn keeps every blade's geometry: too large for a cloud record.
            Click("⇪ PUBLISH THIS WORLD");
            Click("PUBLISH TO CLOUD");
            // The refusal is shown as a message, and Explore still has no public worlds.
            Until(() => Shows("This world is too large to publish to the cloud right now — try removing some pieces first."));
            Assert.True(Shows("No public worlds yet — publish yours first!"));
            Assert.Empty(Errors());
        }
    }
}
