/*
 * Drives colour, texture, pivot and collider editing, OBJ import, terrain presets and brush, and
 * the island and water pens through the screen. Helpers set up each step: DragCube drops a
 * selected cube at (960, 600), which later drags and key presses aim at. OpenColorStudio opens the
 * studio with key 5, DropTexture drags a texture onto the cube, and Import loads an OBJ path.
 * Colours are compared with Near's small tolerance. Each refusal is checked through the status
 * text it leaves, and LiesOn checks that traced shapes pass through the clicked ground points.
 */
using System.IO;
using System.Linq;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>Colour and surface, OBJ import, terrain and the island and water pens, driven through the screen.</summary>
    public class SurfaceJobTests : GameTest
    {
        /// <summary>
        /// Moves the pointer through the player's script command, without clicking.
        /// </summary>
        void Mouse(float x, float y) => Player.Run($"mouse {x} {y}");

        /// <summary>Drags a cube from the Shapes panel into the world, where it stays selected.</summary>
        BuildPiece DragCube()
        {
            // (960, 600) is over the world and is reused as the drop point for textures and keys.
            DragIn("Cube", 960, 600);
            return Sandbox.Selected;
        }

        /// <summary>Opens Color Studio (key 5, with the pointer over the world).</summary>
        void OpenColorStudio()
        {
            // Key 5 only opens the studio while the pointer is over the world, hence the move
            // first.
            Mouse(960, 600);
            Player.Key("5");
            Assert.True(Shows("COLOR STUDIO"));
        }

        void DropTexture(string path)
        {
            TypeInto("UPLOAD YOUR TEXTURE", path);
            Rect tile = Shown("DRAG TEXTURE TO OBJECT").Rect;
            // The drag starts at the tile's center and ends on the cube at (960, 600).
            Player.Drag(tile.center.x, tile.center.y, 960, 600);
        }

        string WriteFile(string name, string text)
        {
            string path = Path.Combine(Root, name);
            // The root folder may not exist yet, so it is created before the file is written.
            Directory.CreateDirectory(Root);
            File.WriteAllText(path, text);
            return path;
        }

        void Import(string path)
        {
            TypeInto("IMPORT AN OBJ MODEL", path);
            Press("IMPORT MODEL");
        }

        /// <summary>
        /// Sums the absolute red, green and blue differences and ignores alpha. (1,.35,.5) against
        /// (1,.36,.5) sums to .01 and passes.
        /// </summary>
        static void Near(Color expected, Color actual) =>
            Assert.True(Mathf.Abs(expected.r - actual.r) + Mathf.Abs(expected.g - actual.g) + Mathf.Abs(expected.b - actual.b) < 0.02f, $"{expected} != {actual}");

        [Fact]
        public void SwatchColorStudioTexturesUploadPivotAndColliderChangeTheSelection()
        {
            SignIn();
            Click("Shapes");
            BuildPiece cube = DragCube();
            Material material() => cube.GetComponent<Renderer>().material;
            void ApplySwatch()
            {
                // The third "Paint Color" swatch, which the check expects to be (1, .35, .5).
                Player.Click(Display.Controls().Where(c => c.Tooltip != null && c.Tooltip.StartsWith("Paint Color")).ElementAt(2));
                Press("APPLY TO SELECTED");
                Near(new Color(1, .35f, .5f), material().color);
            }
            ApplySwatch();

            OpenColorStudio();
            float left = Shown("COLOR STUDIO").Rect.x;
            // The hue ring's right edge is hue 0; picking it keeps the value and floors the saturation at 0.8.
            Player.ClickAt(left + 52 + 43, 226);
            Near(new Color(1, .2f, .2f), material().color);
            // Square: x saturation, y value (top 1): a quarter down the middle is (s .5, v .75).
            Player.ClickAt(left + 122 + 52, 174 + 26);
            Near(new Color(.75f, .375f, .375f), material().color);
            Rect r = Display.Controls().First(c => c.Kind == "slider").Rect;
            // Dragging past the slider's left end drops red from .75 to 0 while green and blue
            // stay .375.
            Player.Drag(r.x + r.width * .75f, r.center.y, r.x - 20, r.center.y);
            Near(new Color(0, .375f, .375f), material().color);
            // A swatch applied while the studio is open stays: the studio follows it.
            ApplySwatch();
            // Two frames let the studio pick up the swatch before the colour is checked again.
            Player.Frames(2);
            Near(new Color(1, .35f, .5f), material().color);

            Press("Brick");
            Assert.Equal("Brick", cube.TextureId);
            // The built-in texture loads under the name "CK Brick".
            Assert.Equal("CK Brick", material().mainTexture.name);

            var red = new Texture2D(4, 4);
            red.SetPixels(Enumerable.Repeat(Color.red, 16).ToArray());
            string png = Path.Combine(Root, "red.png");
            // A 4×4 all-red PNG written to the root for the drop below.
            File.WriteAllBytes(png, red.EncodeToPNG());
            Vector3 place = cube.transform.position;
            DropTexture(png);
            Assert.Equal("Dropped red.png onto Cube.", Sandbox.Status);
            // Dropping a texture must not move the object it lands on.
            Assert.Equal(place, cube.transform.position);
            // Uploaded textures are recorded as "Uploaded:" plus the file path.
            Assert.Equal("Uploaded:" + png, cube.TextureId);
            Assert.Equal(Color.red, ((Texture2D)material().mainTexture).GetPixel(1, 1));

            Bounds before = cube.GetComponent<Renderer>().bounds;
            Press("PIVOT BOTTOM");
            // The pivot moves to the old bottom of the bounds, while the bounds' center stays put,
            // so the mesh stays where it was.
            Assert.Equal(before.min.y, cube.transform.position.y, 3);
            Assert.Equal(before.center, cube.GetComponent<Renderer>().bounds.center);

            Press("NO HIT");
            // NO HIT removes every collider. BOX and MESH each leave exactly one collider of their
            // kind.
            Assert.Empty(cube.GetComponents<Collider>());
            Press("BOX");
            Assert.IsType<BoxCollider>(cube.GetComponents<Collider>().Single());
            Press("MESH");
            Assert.IsType<MeshCollider>(cube.GetComponents<Collider>().Single());
            Assert.Equal(ObjectColliderMode.Mesh, cube.ColliderMode);
            Assert.Empty(Errors());
        }

        [Fact]
        public void SurfaceRefusalsAreShown()
        {
            SignIn();
            Click("Shapes");
            // With nothing selected, both painting and sculpting refuse and explain why in Status.
            Press("APPLY TO SELECTED");
            Assert.Equal("Select an object before painting.", Sandbox.Status);
            Press("🖌 SCULPT / PAINT SELECTED");
            Assert.Equal("Select generated terrain first, then open Sculpt / Paint Terrain.", Sandbox.Status);

            DragCube();
            OpenColorStudio();
            // The three failures are checked in order: missing file, then wrong extension, then
            // unreadable content. The texture stays "None" throughout.
            DropTexture(Path.Combine(Root, "missing.png"));
            Assert.Equal("Texture file was not found.", Sandbox.Status);
            DropTexture(WriteFile("notes.txt", "not an image"));
            Assert.Equal("Choose a PNG or JPG texture.", Sandbox.Status);
            DropTexture(WriteFile("broken.png", "not an image"));
            Assert.Equal("Unity could not read that image.", Sandbox.Status);
            Assert.Equal("None", Sandbox.Selected.TextureId);
        }

        [Fact]
        public void ImportModelReadsTheObjAtTheTypedPath()
        {
            SignIn();
            Click("Shapes");
            // A quad with uv/normal corners and "v//vn", then a triangle by negative indices.
            Import(WriteFile("quad.obj", "v 0 0 0\nv 2 0 0\nv 2 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvn 0 0 -1\nf 1/1/1 2/2/1 3/3/1 4//1\nf -4 -3 -1\n"));
            BuildPiece piece = Sandbox.Pieces.Single();
            Assert.Equal($"Imported {piece.name}. Use W, E, R, colors, and textures like any other object.", Sandbox.Status);
            Mesh mesh = piece.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6 }, mesh.triangles);
            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(0, 1, 0) }, mesh.vertices.Skip(4));
            Assert.Equal(Path.Combine(Root, "quad.obj"), piece.ModelSourcePath);
            // Imported models are given a MeshCollider.
            Assert.NotNull(piece.GetComponent<MeshCollider>());
            Assert.Empty(Errors());
        }

        [Fact]
        public void ImportModelRefusesWhatItCannotRead()
        {
            SignIn();
            Click("Shapes");
            (string path, string status)[] cases =
            {
                ("", "Choose an OBJ file first."),
                (Path.Combine(Root, "missing.obj"), "The model file could not be found."),
                (WriteFile("model.txt", "v 0 0 0"), "This importer currently supports .obj models."),
                (WriteFile("points.obj", "v 0 0 0\nv 1 0 0\n"), "The OBJ did not contain usable faces."),
                (WriteFile("hole.obj", "v 0 0 0\nv 1 0 0\nf 1 2 3\n"), "Could not import this OBJ: A face uses a missing vertex.")
            };
            // Each case reaches a later check than the one before: empty path, missing file,
            // extension, no faces, then a face index beyond the vertices.
            foreach ((string path, string status) in cases)
            {
                Import(path);
                Assert.Equal(status, Sandbox.Status);
            }
            // None of the refused imports leaves a piece behind.
            Assert.Empty(Sandbox.Pieces);
        }

        [Fact]
        public void TerrainPresetsSeedAndBrushShapeTheGround()
        {
            SignIn();
            Click("Shapes");
            // A terrain's height is taken as its highest vertex y.
            float Top(BuildPiece p) => p.GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => v.y);
            Click("ZELDA GRASS");
            BuildPiece zelda = Sandbox.Selected;
            Click("MOUNTAINS");
            BuildPiece mountains = Sandbox.Selected;
            // The presets differ in relief: ZeldaGrass stays under 1.5 while Mountains rises above
            // 3.
            Assert.True(Top(zelda) < 1.5f && Top(mountains) > 3f, $"zelda {Top(zelda)}, mountains {Top(mountains)}");
            int seed = Sandbox.TerrainSeed;
            Click("NEW SEED");
            Assert.NotEqual(seed, Sandbox.TerrainSeed);
            Click("ZELDA GRASS");
            BuildPiece terrain = Sandbox.Selected;
            Assert.StartsWith("Created ZeldaGrass terrain.", Sandbox.Status);
            // After a new seed, the same preset builds different vertices.
            Assert.NotEqual(zelda.GetComponent<MeshFilter>().sharedMesh.vertices, terrain.GetComponent<MeshFilter>().sharedMesh.vertices);

            Press("🖌 SCULPT / PAINT SELECTED");
            Assert.True(Sandbox.TerrainBrushActive);
            Rect size = Display.Controls().First(c => c.Kind == "slider").Rect;
            // Dragging past the slider's right end clamps the brush size at its maximum of 12.
            Player.Drag(size.x + 2, size.center.y, size.xMax + 20, size.center.y);
            Assert.Equal(12f, Sandbox.TerrainBrushSize);
            Mesh mesh() => terrain.GetComponent<MeshFilter>().sharedMesh;
            float height = mesh().vertices.Sum(v => v.y);
            Vector2 middle = At(terrain.transform.position);
            Press("Raise");
            Player.Drag(middle.x, middle.y, middle.x + 2, middle.y);
            // Raising adds more than 1 to the sum of all vertex heights.
            Assert.True(mesh().vertices.Sum(v => v.y) > height + 1f, "not raised");
            Press("Snow");
            // Two short strokes: about a quarter second of painting at 60 frames a second.
            for (int i = 0; i < 2; i++) Player.Drag(middle.x, middle.y, middle.x + 2, middle.y);
            // After painting Snow, at least one vertex colour has alpha above 0.3.
            Assert.Contains(mesh().colors, c => c.a > 0.3f);
            Press("DONE");
            Assert.False(Sandbox.TerrainBrushActive);
            Assert.Empty(Errors());
        }

        /// <summary>The piece lies where it was drawn: its smoothed outline passes through each point clicked on the ground.</summary>
        static void LiesOn((float x, float y)[] points, BuildPiece piece)
        {
            // Mesh vertices are moved into world space before they are compared with clicked
            // ground points.
            Vector3[] corners = piece.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => piece.transform.TransformPoint(v)).ToArray();
            foreach ((float x, float y) in points)
            {
                // Clicks are given from the top of the screen while Unity's screen y counts from
                // the bottom, hence Screen.height − y.
                Ray ray = Sandbox.WorldCamera.ScreenPointToRay(new Vector3(x, Screen.height - y));
                // Finds where the click ray meets the ground plane at height 0.
                new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float d);
                Vector3 clicked = ray.GetPoint(d);
                // Only horizontal distance counts: some vertex must lie within 0.1 of the clicked
                // point in x and z.
                Assert.Contains(corners, c => new Vector2(c.x - clicked.x, c.z - clicked.z).magnitude < 0.1f);
            }
        }

        [Fact]
        public void IslandPenAndWaterPenBuildWhatWasTraced()
        {
            SignIn();
            Click("Shapes");
            Mouse(300, 600);
            // Scrolling the panel brings the DRAW ISLAND button into reach.
            Player.Run("scroll -20");
            Click("DRAW ISLAND");
            var triangle = new[] { (800f, 400f), (1200f, 400f), (800f, 750f) };
            foreach ((float x, float y) in triangle) Player.ClickAt(x, y);
            Click("Finish");
            Assert.StartsWith("Island created from 3 points with", Sandbox.Status);
            BuildPiece island = Sandbox.Pieces.First(p => p.ModelSourcePath == "Procedural:Island");
            LiesOn(triangle, island);
            // The walkable top sits just above the ground, where the grass patches stand.
            Assert.Equal(0.03f, island.GetComponent<Renderer>().bounds.max.y, 2);
            // Building an island also adds grass pieces.
            Assert.Contains(Sandbox.Pieces, p => p.ModelSourcePath == "Procedural:Grass");

            // The water pen is at the bottom of the City panel, which a Scene Manager row opens.
            Click("Scene Manager");
            Click(island.name);
            Mouse(200, 600);
            Player.Run("scroll -40");
            Click("DRAW ORGANIC WATER");
            foreach ((float x, float y) in triangle) Player.ClickAt(x, y);
            // Return finishes the water pen the same way Finish does for the island.
            Player.Key("return");
            Assert.StartsWith("Organic water rendered from 3 shoreline points.", Sandbox.Status);
            BuildPiece water = Sandbox.Pieces.Single(p => p.ModelSourcePath == "Procedural:OrganicWater");
            LiesOn(triangle, water);
            // The surface lies on the draw height, not lifted by its culling margin.
            Assert.Equal(0.06f, water.GetComponent<Renderer>().bounds.min.y, 3);
            // One undo step each: the water, then the island with all its grass.
            Player.Key("ctrl+z");
            Player.Key("ctrl+z");
            // Two undos clear everything, including the island's grass.
            Assert.Empty(Sandbox.Pieces);
            Assert.Empty(Errors());
        }

        [Fact]
        public void IslandPenNeedsThreePointsAndUndoesAndCancels()
        {
            SignIn();
            Click("Shapes");
            Mouse(300, 600);
            Player.Run("scroll -20");
            Click("DRAW ISLAND");
            Player.ClickAt(800, 400);
            Player.ClickAt(1100, 400);
            // Return with only two points is refused, and the pen stays open.
            Player.Key("return");
            Assert.Equal("Island Pen: place at least 3 points before finishing.", Sandbox.Status);
            Assert.True(Sandbox.IslandPenActive);
            // Backspace removes the last point, 2 → 1.
            Player.Key("backspace");
            Assert.Equal(1, Sandbox.IslandPenPointCount);
            // This click, with the extra argument 1, also removes a point, 1 → 0.
            Player.ClickAt(1100, 700, 1);
            Assert.Equal(0, Sandbox.IslandPenPointCount);
            // Escape cancels the pen, and no piece is created.
            Player.Key("escape");
            Assert.Equal("Island Pen cancelled.", Sandbox.Status);
            Assert.Empty(Sandbox.Pieces);
        }
    }
}
