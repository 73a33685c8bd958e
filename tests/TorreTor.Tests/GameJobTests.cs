/*
 * Plays through the Game panel, the playtest and the logic editor on screen: picture cards placed
 * by tap or drag, a generated starter game, walking, collecting, winning and hazards, the car, the
 * pogo ball, a moving platform, and logic blocks that are wired and run. Movement comes from
 * holding a key for a set number of frames, and each check reads SandboxController state or its
 * status line. STOP is expected to put every piece back as it was before play.
 */
using System.Linq;
using TorreTor.World;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>The Game panel, the playtest and the logic editor, driven through the screen.</summary>
    public class GameJobTests : GameTest
    {
        /// <summary>
        /// Keeps the key down for exactly this many frames and then releases it, so how far the
        /// player moves depends on the frame count.
        /// </summary>
        void Hold(string key, int frames)
        {
            Player.Run("hold " + key);
            Player.Frames(frames);
            Player.Run("release " + key);
        }

        /// <summary>
        /// A template, when given, is clicked before the Game panel opens; without one, MAKE ONE
        /// FOR ME builds the starter game. After PLAY!, 40 frames run before the test sends its own
        /// keys.
        /// </summary>
        void StartGame(string template = null)
        {
            SignIn();
            if (template != null) Click(template);
            Click("Game —");
            if (template == null) Click("MAKE ONE FOR ME");
            Click("PLAY!");
            Player.Frames(40);
        }

        [Fact]
        public void PictureCardsArePlacedByTappingTheWorldAndMakeOneForMeBuildsAGame()
        {
            SignIn();
            Click("Game —");
            // Tapping a card only arms it, and the next world click places its piece; here that is
            // a collectible at height 0.6.
            Tap(Shown("GET A STAR").Rect);
            Assert.True(Shows("⭐ Ready — tap the world"));
            Player.ClickAt(1100, 600);
            BuildPiece star = Sandbox.Pieces.Single();
            Assert.Equal(GameBehavior.Collectible, star.Behavior);
            Assert.Equal(0.6f, star.transform.position.y, 2);
            Assert.True(Shows("Pick a picture above"));
            // A card dragged onto the world places its piece and carries nothing else along.
            Vector3 starAt = star.transform.position;
            Rect card = Shown("OUCH!").Rect;
            // Dropping the OUCH! card on the world adds a hazard and leaves the earlier star
            // exactly where it was.
            Player.Drag(card.center.x, card.center.y, 900, 700);
            Assert.Equal(GameBehavior.Hazard, Sandbox.Pieces.Last().Behavior);
            Assert.Equal(starAt, star.transform.position);
            Click("MAKE ONE FOR ME");
            // Skip(2) passes over the star and the hazard placed by hand. The starter game then
            // adds, in order, a spawn, three stars, a hazard and a goal.
            Assert.Equal(new[] { GameBehavior.PlayerSpawn, GameBehavior.Collectible, GameBehavior.Collectible, GameBehavior.Collectible, GameBehavior.Hazard, GameBehavior.Goal },
                Sandbox.Pieces.Skip(2).Select(p => p.Behavior));
            Assert.Equal("Your first game is ready! Press Play, get the stars, and reach the trophy.", Sandbox.Status);
            Assert.Empty(Errors());
        }

        [Fact]
        public void PlaytestWalksCollectsWinsRespawnsAndStopRestoresEveryPiece()
        {
            StartGame();
            Vector3 spawn = Sandbox.LocalPlayerPosition;
            Hold("w", 20);
            // Twenty frames of W must carry the player more than 1 m along +z from the spawn.
            Assert.True(Sandbox.LocalPlayerPosition.z > spawn.z + 1f);
            Player.Key("r");
            Assert.Equal("Returned to spawn.", Sandbox.Status);
            // East from the spawn: the star at x -2, then the star at 2 and the trophy at 5.
            Hold("d", 40);
            Assert.Equal("⭐ Collected 1 of 3!", Sandbox.Status);
            // A collected star is deactivated, not removed, which is what lets STOP bring it back.
            Assert.Single(Sandbox.Pieces, p => !p.gameObject.activeSelf && p.Behavior == GameBehavior.Collectible);
            Hold("d", 80);
            // StartsWith is used because the message carries on past this text; only two stars lie
            // on this route, so the count is 2.
            Assert.StartsWith("🏆 GOAL! You win with 2 collected!", Sandbox.Status);
            // Back to the spawn, east to the middle, then south into the hazard.
            Player.Key("r");
            Hold("d", 60);
            Hold("s", 30);
            Assert.Equal("Ouch! A hazard sent you back to spawn.", Sandbox.Status);
            Click("STOP");
            // After STOP every piece is active again, collected stars included, and the playtest
            // player object is gone.
            Assert.All(Sandbox.Pieces, p => Assert.True(p.gameObject.activeSelf));
            Assert.Null(GameObject.Find("Playtest Player"));
            Assert.Equal("Playtest ended. Back in creator mode.", Sandbox.Status);
            Assert.Empty(Errors());
        }

        [Fact]
        public void TheRoadsterIsDrivenAndLeftAndADeletedCarPutsThePlayerBack()
        {
            // The Race template includes a vehicle piece, and a short walk east brings the player
            // close enough for the F prompt.
            StartGame("🏎 Race");
            Hold("d", 10);
            Assert.True(Shows("Press F to enter"));
            BuildPiece car = Sandbox.Pieces.Single(p => p.Behavior == GameBehavior.Vehicle);
            Vector3 parked = car.transform.position;
            Player.Key("f");
            Assert.True(Sandbox.IsDrivingVehicle);
            Hold("w", 40);
            Assert.True(Vector3.Distance(parked, car.transform.position) > 1f);
            Player.Key("f");
            Assert.False(Sandbox.IsDrivingVehicle);
            Assert.Equal("Out of the car. WASD to walk, F near the car to drive again.", Sandbox.Status);
            Player.Key("f");
            Assert.True(Sandbox.IsDrivingVehicle);
            // Removing the car while it is being driven must put the player back on foot within
            // two frames, with the same status as leaving by F.
            Sandbox.RemoveWorldPiece(car);
            Player.Frames(2);
            Assert.False(Sandbox.IsDrivingVehicle);
            Assert.NotNull(GameObject.Find("Playtest Player"));
            Assert.Equal("Out of the car. WASD to walk, F near the car to drive again.", Sandbox.Status);
            Assert.Empty(Errors());
        }

        [Fact]
        public void ThePogoBallIsRiddenAndLeftAndAMovingPlatformPatrolsThenGoesBack()
        {
            SignIn();
            Click("Build —");
            TypeInto("Search the entire model library", "pogo");
            Click("adds Rideable Pogo Ball");
            Click("Game —");
            // The MOVE card is armed and placed the same way as the star card, and it gives the
            // moving platform.
            Tap(Shown("MOVE").Rect);
            Player.ClickAt(1100, 600);
            BuildPiece platform = Sandbox.Pieces.Last();
            Vector3 placed = platform.transform.position;
            Click("PLAY!");
            Player.Frames(40);
            Player.Key("f");
            Assert.True(Sandbox.IsRidingPogoBall);
            Player.Key("space");
            Player.Frames(40);
            // Space on the pogo ball must lift the player above 1.5 within 40 frames.
            Assert.True(Sandbox.LocalPlayerPosition.y > 1.5f);
            Player.Key("f");
            Assert.False(Sandbox.IsRidingPogoBall);
            Assert.NotEqual(placed, platform.transform.position);
            Click("STOP");
            // The platform moved during play, and STOP returns it exactly to where it was placed.
            Assert.Equal(placed, platform.transform.position);
            Assert.Empty(Errors());
        }

        [Fact]
        public void LogicBlocksAreAddedWiredEditedRemovedAndAProjectileFiresInPlay()
        {
            SignIn();
            Click("Game —");
            // F5 brings up the logic block tiles; blocks enter LogicNodes in the order they are
            // dragged onto the grid.
            Player.Key("f5");
            Rect timerTile = Shown("T   TIMER").Rect, projectileTile = Shown("●   PROJECTILE").Rect;
            Player.Drag(timerTile.center.x, timerTile.center.y, 900, 400);
            Player.Drag(projectileTile.center.x, projectileTile.center.y, 1100, 600);
            GameLogicNode timer = Sandbox.LogicNodes[0], projectile = Sandbox.LogicNodes[1];
            Assert.Equal(GameLogicKind.Projectile, projectile.kind);
            // A block is 190 x 108 around its title; the ports sit 54 down its left and right edges.
            Rect Block(string title) { Rect t = Exact(title, "label").Rect; return new Rect(t.x - 10, t.y - 3, 190, 108); }
            Rect from = Block("T   TIMER"), to = Block("●   PROJECTILE");
            // Clicking the timer's right port and then the projectile's left port wires the timer
            // to the projectile through nextNodeId.
            Player.ClickAt(from.xMax, from.y + 54);
            Player.ClickAt(to.x, to.y + 54);
            Assert.Equal(projectile.id, timer.nextNodeId);
            float y = timer.canvasPosition.y;
            // Dragging the title strip 200 pixels down moves the block 200 canvas units.
            Player.Drag(from.center.x, from.y + 15, from.center.x, from.y + 215);
            Assert.Equal(y + 200, timer.canvasPosition.y, 1);
            Tap(Block("T   TIMER"));
            // + 10 adds ten seconds, so a timer that started at 60 reads 70 after APPLY.
            Click("+ 10");
            Press("✓  APPLY");
            // The node is read again after APPLY, and both its moved position and its wire must
            // survive the edit.
            timer = Sandbox.LogicNodes[0];
            Assert.Equal(70f, timer.timerSeconds);
            Assert.Equal(y + 200, timer.canvasPosition.y, 1);
            Assert.Equal(projectile.id, timer.nextNodeId);
            // Removing the projectile also cuts the wire into it; a new one is dragged in for play.
            Tap(Block("●   PROJECTILE"));
            Press("REMOVE");
            Assert.Equal(new[] { timer.id }, Sandbox.LogicNodes.Select(n => n.id));
            Assert.Null(timer.nextNodeId);
            Player.Drag(projectileTile.center.x, projectileTile.center.y, 1100, 600);
            Click("✕  CLOSE");
            Assert.False(Shows("Drag a block onto the grid."));
            Click("PLAY!");
            Assert.Equal("⏱ 70   ● Click to shoot", Sandbox.LogicHudText);
            Player.Frames(120);
            // 120 frames take the countdown from 70 to 68, which is two seconds.
            Assert.Equal("⏱ 68   ● Click to shoot", Sandbox.LogicHudText);
            // A short drag over the world counts as the click that shoots, creating the projectile
            // object that STOP later removes.
            Player.Drag(1100, 500, 1110, 500);
            Assert.NotNull(GameObject.Find("Game Logic Projectile"));
            Click("STOP");
            Assert.Null(GameObject.Find("Game Logic Projectile"));
            Assert.Empty(Errors());
        }
    }
}
