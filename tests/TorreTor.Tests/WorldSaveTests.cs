/*
 * Exercises the world save service directly, without the screen: worlds written through one
 * service instance are read back by another, listed newest first with visibility applied, and
 * deleted together with their thumbnails only by their owner or, for ownerless worlds, by anyone.
 * The Save helper fills every field except id, visibility, owner and pieces with fixed values that
 * the first test reads back.
 */
using System.Collections.Generic;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    public class WorldSaveTests : DataFolderTest
    {
        /// <summary>
        /// Two local identities: one owner and one outsider.
        /// </summary>
        static readonly ApplicationIdentity Nova = new ApplicationIdentity { identityId = "nova", provider = "local" }, Rex = new ApplicationIdentity { identityId = "rex", provider = "local" };

        /// <summary>
        /// World name, size, logic node, weather and the other fixed values come back in the load
        /// assertions; only id, visibility, owner and pieces vary.
        /// </summary>
        static void Save(WorldSaveService saves, string id, WorldVisibility visibility, ApplicationIdentity owner, params BuildPiece[] pieces)
            => saves.Save(id, "World " + id, null, "Other", "Nova", 40, 20, Vector3.zero, GroundStyle.Grass, visibility, new List<BuildPiece>(pieces), new List<GameLogicNode> { new GameLogicNode { id = "timer" } }, new Vector3(1, 0, 2), 45, 42, 24, new EnvironmentSettings { weather = WeatherMode.Snow }, owner);

        /// <summary>
        /// Builds a real primitive with a colour and position, then turns it into a build piece of
        /// the given shape.
        /// </summary>
        static BuildPiece Piece(PrimitiveType type, BuildShape shape, Color color, Vector3 position)
        {
            GameObject shapeObject = GameObject.CreatePrimitive(type);
            shapeObject.transform.position = position;
            shapeObject.GetComponent<Renderer>().material.color = color;
            BuildPiece piece = shapeObject.AddComponent<BuildPiece>();
            piece.Initialize(shape);
            return piece;
        }

        [Fact]
        public void SavedWorldReopensWithItsPiecesAndIsListedToThoseWhoMaySeeIt()
        {
            var saves = new WorldSaveService();
            // A null sits between the two pieces; the reloaded castle has only the two real ones,
            // in order.
            Save(saves, "castle", WorldVisibility.Private, Nova, Piece(PrimitiveType.Cube, BuildShape.Cube, Color.red, new Vector3(1, .5f, 0)), null, Piece(PrimitiveType.Sphere, BuildShape.Sphere, Color.black, new Vector3(-2, 1, 3)));
            Save(saves, "arena", WorldVisibility.Public, Rex);
            Save(saves, "maze", WorldVisibility.Private, Rex);
            Save(saves, "garden", WorldVisibility.Private, null);

            // A new service instance reads the saved file rather than anything held in memory.
            WorldData castle = new WorldSaveService().Load("castle");
            Assert.Equal(("World castle", "nova", "local", 40f, 20f, WeatherMode.Snow, "timer"), (castle.worldName, castle.ownerIdentityId, castle.ownerProvider, castle.worldWidth, castle.worldDepth, castle.environment.weather, Assert.Single(castle.logicNodes).id));
            Assert.Equal(new[] { (BuildShape.Cube, Color.red, new Vector3(1, .5f, 0)), (BuildShape.Sphere, Color.black, new Vector3(-2, 1, 3)) }, castle.pieces.ConvertAll(p => (p.shape, p.color, p.position)));
            // An id that was never saved loads as null.
            Assert.Null(saves.Load("nowhere"));

            // Newest first; another account's private world is left out.
            Assert.Equal(new[] { "garden", "maze", "arena", "castle" }, saves.List().ConvertAll(w => w.id));
            // For Nova, Rex's private maze is left out, but the ownerless garden and Rex's public
            // arena stay.
            Assert.Equal(new[] { "garden", "arena", "castle" }, saves.List(Nova).ConvertAll(w => w.id));
        }

        [Fact]
        public void OnlyTheOwnerDeletesAWorldAndItsThumbnail()
        {
            var saves = new WorldSaveService();
            Save(saves, "castle", WorldVisibility.Public, Nova);
            Save(saves, "garden", WorldVisibility.Private, null);
            // A 4 × 2 image with one red pixel at (3, 1) is enough to check that size and content
            // survive the PNG round trip.
            var image = new Texture2D(4, 2);
            image.SetPixel(3, 1, Color.red);
            saves.SaveThumbnail("castle", image.EncodeToPNG());

            Texture2D thumbnail = saves.LoadThumbnail("castle");
            Assert.Equal((4, 2, Color.red), (thumbnail.width, thumbnail.height, thumbnail.GetPixel(3, 1)));
            // A world saved without a thumbnail gives null.
            Assert.Null(saves.LoadThumbnail("garden"));

            // Neither another account nor no account may delete an owned world, and the thumbnail
            // survives both attempts.
            Assert.False(saves.Delete("castle", Rex));
            Assert.False(saves.Delete("castle", null));
            Assert.NotNull(saves.LoadThumbnail("castle"));
            Assert.True(saves.Delete("castle", Nova));
            Assert.Null(saves.Load("castle"));
            Assert.Null(saves.LoadThumbnail("castle"));
            // Deleting a world that is already gone returns false.
            Assert.False(saves.Delete("castle", Nova));
            // A world saved by nobody may be deleted by anyone.
            Assert.True(saves.Delete("garden", Rex));
            Assert.Empty(saves.List());
        }
    }
}
