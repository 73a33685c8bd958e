/*
 * One long test walks the Avatar Creator through the screen: the preview camera's zoom and
 * turntable, randomizing, a preset, hair, body and skin choices, then naming, saving, loading and
 * placing the hero. The placed hero is checked as a player spawn carrying the chosen look. It then
 * deletes the saved look, equips an avatar for Play Mode, and selects and deletes the spawn from
 * the SPAWNS list. Every step relies on the one before it.
 */
using System.IO;
using System.Linq;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>The Avatar Creator, driven through the screen.</summary>
    public class AvatarJobTests : GameTest
    {
        [Fact]
        public void HeroIsDressedPreviewedSavedLoadedPlacedUsedAndItsSpawnRemoved()
        {
            SignIn();
            Click("Avatar —");
            Transform camera = GameObject.Find("Avatar Preview Camera").transform, turntable = GameObject.Find("Avatar Preview Turntable").transform;
            float z = camera.localPosition.z;
            Click("Zoom In");
            Assert.True(camera.localPosition.z < z, "the + button did not zoom");
            Rect preview = Shown("YOUR HERO").Rect;
            // A sideways drag of 100 pixels inside the preview turns the turntable away from its
            // starting rotation.
            Player.Drag(preview.center.x, preview.y + 300, preview.center.x + 100, preview.y + 300);
            Assert.NotEqual(Quaternion.identity, turntable.localRotation);
            Click("RANDOMIZE");
            // Randomizing moves the first slider off its value of 1.
            Assert.NotEqual("1", Display.Controls().First(c => c.Kind == "slider").Text);
            Click("MY LOOKS");
            Click("SKY EXPLORER");
            Click("Hair — choose");
            Assert.True(Shows("PONYTAIL"));
            Click("HAIR STYLE — next option");
            Assert.False(Shows("PONYTAIL"));
            Click("Body — adjust");
            Rect height = Display.Controls().First(c => c.Kind == "slider").Rect;
            // The drag runs past the slider's right end, giving the height of 1.2 checked on the
            // placed hero.
            Player.Drag(height.x + 20, height.center.y, height.xMax + 50, height.center.y);
            // The eighth swatch gives the skin colour checked on the placed hero.
            Tap(Display.Controls().Where(c => c.Tooltip == "SKIN TONE — use this color.").ElementAt(7).Rect);
            TypeInto("Drag to rotate", "Sky Kid");
            Click("⇩ SAVE");
            Assert.Contains("Sky Kid", File.ReadAllText(DataPath("TorreTor", "avatar_looks.json")));
            Click("RANDOMIZE");
            Click("MY LOOKS");
            // Loading after a fresh randomize brings back the saved hair, height and skin.
            Click("Load — applies \"Sky Kid\"");
            Click("📍 PLACE");
            BuildPiece hero = Sandbox.Pieces.Single();
            Assert.True(hero.IsChibiAvatar && hero.Behavior == GameBehavior.PlayerSpawn);
            // One press of the next hair style button after Ponytail gives the style after it.
            Assert.Equal(AvatarHairStyle.Ponytail + 1, hero.Avatar.hairStyle);
            Assert.Equal(1.2f, hero.Avatar.height, 2);
            Assert.Equal(new Color(0.9f, 0.2f, 0.25f), hero.Avatar.skin);
            Click("Avatar —");
            Click("MY LOOKS");
            Click("Delete — permanently removes the saved look");
            Assert.DoesNotContain("Sky Kid", File.ReadAllText(DataPath("TorreTor", "avatar_looks.json")));
            Click("✓ USE");
            // USE only equips the look: no piece is added to the level.
            Assert.Equal("Avatar equipped for Play Mode. It has not been added to the level.", Sandbox.Status);
            Click("Avatar —");
            Click("SPAWNS");
            Click("Select — frames the camera on Hero Avatar #1");
            Assert.Same(hero, Sandbox.Selected);
            Click("Avatar —");
            Click("SPAWNS");
            // Deleting the spawn removes the placed hero piece, leaving the level empty.
            Click("Delete — permanently removes Hero Avatar #1");
            Player.Frames(2);
            Assert.Empty(Sandbox.Pieces);
            Assert.True(Shows("No player spawns in this world yet."));
            Assert.Empty(Errors());
        }
    }
}
