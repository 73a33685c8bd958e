/*
 * Drives the building tools with the mouse and keys at screen points, where At turns the centre of
 * a piece's rendered bounds into a point on screen. The tests drag in shapes, select, move, undo,
 * copy and region-select; extrude a face and use the pie menu to deform, subdivide and delete;
 * isolate a model in the studio with four views; search and hide in the scene manager; check the
 * 50-step undo limit; and handle an imported asset as one group.
 */
using System.Linq;
using TorreTor.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>Shapes, Edit Poly, the 3D Model studio and the Scene manager, driven through the screen.</summary>
    public class BuildJobTests : GameTest
    {
        /// <summary>
        /// The bounds centre is aimed at, so a click lands on the middle of what is drawn.
        /// </summary>
        static Vector2 At(BuildPiece piece) => At(piece.GetComponent<Renderer>().bounds.center);

        void ClickAt(Vector2 p) => Player.ClickAt(p.x, p.y);

        /// <summary>Opens the pie menu on a piece: a right-click selects it and opens the menu round the pointer.</summary>
        void OpenPieMenu(BuildPiece piece)
        {
            Vector2 p = At(piece);
            // Button 1 is the right button, which selects the piece and opens its menu.
            Player.ClickAt(p.x, p.y, 1);
            Assert.True(Sandbox.ContextMenuOpen);
            Assert.True(Shows("WIDEN"));
        }

        [Fact]
        public void ShapesAreDraggedInSelectedMovedUndoneCopiedAndRegionSelected()
        {
            SignIn();
            Click("Shapes");
            BuildPiece cube = DragIn("Cube", 960, 600);
            Assert.Equal(BuildShape.Cube, cube.Shape);
            // A click on an empty spot clears the selection.
            ClickAt(new Vector2(1500, 900));
            Assert.Null(Sandbox.Selected);
            ClickAt(At(cube));
            Assert.Same(cube, Sandbox.Selected);
            Vector3 start = cube.transform.position;
            Player.Key("w");
            Vector2 p = At(cube);
            // With the w tool chosen, a 150 pixel drag must move the cube more than half a unit.
            Player.Drag(p.x, p.y, p.x + 150, p.y);
            Vector3 moved = cube.transform.position;
            Assert.True(Vector3.Distance(start, moved) > 0.5f);
            Player.Key("ctrl+z");
            // The piece is read again from Sandbox.Pieces because undo and redo rebuild it.
            Assert.Equal(start, Sandbox.Pieces.Single().transform.position);
            Player.Key("ctrl+y");
            Assert.Equal(moved, Sandbox.Pieces.Single().transform.position);
            Player.Key("ctrl+c");
            Player.Key("ctrl+v");
            Assert.Equal(2, Sandbox.Pieces.Count);
            Click("Rectangle Select");
            Vector2 a = At(Sandbox.Pieces[0]), b = At(Sandbox.Pieces[1]);
            // The box runs 60 pixels past both pieces' centres on each side.
            Player.Drag(Mathf.Min(a.x, b.x) - 60, Mathf.Min(a.y, b.y) - 60, Mathf.Max(a.x, b.x) + 60, Mathf.Max(a.y, b.y) + 60);
            Assert.Equal(2, Sandbox.SelectionCount);
            Assert.Empty(Errors());
        }

        [Fact]
        public void EditPolyPicksAFaceExtrudesItAndThePieMenuDeformsAndDeletes()
        {
            SignIn();
            Click("Shapes");
            DragIn("Cube", 960, 600);
            Click("3D Model");
            Click("EDIT SELECTED");
            Press("EDIT POLY");
            Click("FACE");
            BuildPiece cube = Sandbox.Selected;
            // Local height 0.5 is the cube's top face, so this click picks that one face.
            ClickAt(At(cube.transform.TransformPoint(new Vector3(0.1f, 0.5f, 0.1f))));
            Assert.Equal(1, Sandbox.SelectedMeshFaceCount);
            Click("EXTRUDE");
            Mesh mesh = cube.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal((28, 20), (mesh.vertexCount, mesh.triangles.Length / 3));
            // The extruded face now tops out at 0.8, 0.3 above the cube's old top.
            Assert.Equal(0.8f, mesh.bounds.max.y, 3);
            // Every triangle, the new side walls too, faces out of the box.
            Vector3[] v = mesh.vertices;
            int[] t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] + v[t[i + 1]] + v[t[i + 2]] - mesh.bounds.center * 3) > 0, "triangle " + i / 3 + " faces inward");
            OpenPieMenu(cube);
            Press("WIDEN");
            Assert.StartsWith("Geometry edited: WidenTop", Sandbox.Status);
            // Each subdivide adds 3 vertices a face and quarters the faces: the sixth passes 65535.
            for (int i = 0; i < 6; i++) Press("SUBDIVIDE MESH");
            mesh = cube.GetComponent<MeshFilter>().sharedMesh;
            // The 20 faces quarter six times to 20 × 4096 = 81920, and 28 + 3 × (20 + 80 + 320 +
            // 1280 + 5120 + 20480) = 81928 vertices.
            Assert.Equal((81928, 81920), (mesh.vertexCount, mesh.triangles.Length / 3));
            // Undo and redo rebuild the piece from its saved mesh, every vertex of it.
            Player.Key("ctrl+z");
            Player.Key("ctrl+y");
            cube = Sandbox.Pieces.Single();
            Assert.Equal(81928, cube.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            OpenPieMenu(cube);
            Press("DELETE");
            Assert.Empty(Sandbox.Pieces);
            // Deleting from the pie menu also closes it.
            Assert.False(Sandbox.ContextMenuOpen);
            Assert.Empty(Errors());
        }

        [Fact]
        public void ModelStudioIsolatesShowsFourViewsAndReturnsToTheLevel()
        {
            SignIn();
            Click("Shapes");
            BuildPiece cube = DragIn("Cube", 960, 600);
            Vector3 cubeAt = cube.transform.position;
            BuildPiece sphere = DragIn("Sphere", 700, 600);
            // The held button of the second drag leaves the first piece where it was put.
            Assert.Equal(cubeAt, cube.transform.position);
            Click("3D Model");
            Click("EDIT SELECTED");
            Assert.True(Sandbox.IsolatedModellingActive);
            // EDIT SELECTED works on the sphere, the piece just dragged in, and hides the other
            // piece.
            Assert.False(cube.gameObject.activeSelf);
            Assert.True(sphere.gameObject.activeSelf);
            Press("EDIT POLY");
            Player.Run("mouse 1200 700");
            Player.Key("4");
            Assert.True(Sandbox.FourViewportMode);
            Camera[] views = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.name == "Modelling View Camera").ToArray();
            // Three modelling views are on, and the world camera takes the top-right quarter.
            Assert.Equal(3, views.Count(c => c.enabled));
            Assert.Equal(new Rect(.5f, .5f, .5f, .5f), Sandbox.WorldCamera.rect);
            Press("LEFT");
            Assert.Equal(CameraViewPreset.Left, Sandbox.FourthViewportView);
            // LEFT changes the modelling view whose rect starts at x 0.5, turning it to look along
            // Vector3.left.
            Assert.True(Vector3.Distance(Vector3.left, views.Single(c => c.rect.x == .5f).transform.forward) < 0.01f);
            Click("RETURN LEVEL");
            Assert.False(Sandbox.IsolatedModellingActive || Sandbox.FourViewportMode);
            Assert.True(cube.gameObject.activeSelf);
            // Returning to the level restores the full-screen world camera and shows the hidden
            // cube.
            Assert.Equal(new Rect(0, 0, 1, 1), Sandbox.WorldCamera.rect);
            Click("3D Model");
            Click("START NEW MODEL");
            Assert.Equal(3, Sandbox.Pieces.Count);
            // START NEW MODEL adds a third piece and isolates it, hiding both earlier pieces.
            Assert.Equal(new[] { false, false, true }, Sandbox.Pieces.Select(p => p.gameObject.activeSelf));
            Assert.Empty(Errors());
        }

        [Fact]
        public void SceneManagerListsSearchesHidesShowsAndFrames()
        {
            SignIn();
            Click("Shapes");
            DragIn("Cube", 960, 600);
            BuildPiece sphere = DragIn("Sphere", 700, 600);
            Click("Scene Manager");
            Assert.True(Shows("2 objects in this level"));
            TypeInto("objects in this level", "sph");
            // A frame is run so the list redraws with the filter before the cube's name is looked
            // for.
            Player.Frames(1);
            Assert.False(Shows(Sandbox.Pieces[0].name));
            // Only the sphere is listed, so there is one Hide button to click.
            Click("Hide this object.");
            Assert.False(sphere.gameObject.activeSelf);
            Click("SHOW ALL");
            Assert.True(sphere.gameObject.activeSelf);
            // Clicking a listed name selects the piece and frames the camera on it.
            Click(sphere.name);
            Assert.Same(sphere, Sandbox.Selected);
            Assert.StartsWith("Framed Sphere", Sandbox.Status);
            Assert.Empty(Errors());
        }

        [Fact]
        public void UndoKeepsTheLastFiftyStepsAndANewEditDropsRedo()
        {
            SignIn();
            Click("Shapes");
            float x = DragIn("Cube", 960, 600).transform.position.x;
            Player.Run("mouse 1200 900");
            // The add and 51 nudges make 52 steps; the last 50 are kept, so undo stops after the
            // first nudge.
            for (int i = 0; i < 51; i++) Player.Key("right");
            for (int i = 0; i < 50; i++) Player.Key("ctrl+z");
            // Each right-arrow nudge moves the piece 0.5, so after the undos it rests at x + 0.5.
            Assert.Equal(x + 0.5f, Sandbox.Pieces.Single().transform.position.x, 3);
            // At the limit the undo button is drawn disabled.
            Assert.False(Display.Controls().First(c => c.Tooltip?.StartsWith("Undo (Ctrl+Z)") == true).Enabled);
            Player.Key("ctrl+z");
            Assert.Equal("Nothing to undo yet.", Sandbox.Status);
            Click("Redo (Ctrl+Y)");
            // Redo brings back the second nudge, at x + 1.
            Assert.Equal(x + 1f, Sandbox.Pieces.Single().transform.position.x, 3);
            // A new edit after the redo clears what was left to redo.
            Player.Key("left");
            Player.Key("ctrl+y");
            Assert.Equal("Nothing to redo.", Sandbox.Status);
            Assert.Equal(x + 0.5f, Sandbox.Pieces.Single().transform.position.x, 3);
        }

        [Fact]
        public void AGroupedAssetIsOneUndoStepMovesCopiesAndDeletesWholeAndUngroups()
        {
            SignIn();
            Click("Build — opens");
            TypeInto("Search the entire model library", "intersection");
            Click("Import — adds Road Intersection");
            int parts = Sandbox.Pieces.Count;
            Assert.True(parts > 2);
            string group = Sandbox.Pieces[0].GroupId;
            // Every imported part carries the same group id.
            Assert.All(Sandbox.Pieces, p => Assert.Equal(group, p.GroupId));
            Player.Run("mouse 1200 900");
            // One undo removes the whole import, and one redo brings every part back.
            Player.Key("ctrl+z");
            Assert.Empty(Sandbox.Pieces);
            Player.Key("ctrl+y");
            Assert.Equal(parts, Sandbox.Pieces.Count);

            var originals = Sandbox.Pieces.ToList();
            float[] xs = originals.Select(p => p.transform.position.x).ToArray();
            ClickAt(At(originals[0]));
            Player.Key("right");
            // Moving one part moves every part of its group by the same 0.5.
            Assert.Equal(xs.Select(x => x + 0.5f), originals.Select(p => p.transform.position.x));
            Player.Key("ctrl+c");
            Player.Key("ctrl+v");
            var copies = Sandbox.Pieces.Except(originals).ToList();
            Assert.Equal(parts, copies.Count);
            // The pasted copy forms a group of its own under a new id.
            Assert.Single(copies.Select(p => p.GroupId).Distinct());
            Assert.NotEqual(group, copies[0].GroupId);
            // The pasted group is deleted whole, leaving the originals in their order.
            Player.Key("delete");
            Assert.Equal($"Removed grouped asset ({parts} pieces).", Sandbox.Status);
            Assert.Equal(originals, Sandbox.Pieces);

            OpenPieMenu(originals[0]);
            Click("UNGROUP ASSET");
            BuildPiece one = Sandbox.Selected, other = originals.First(p => p != one);
            Vector3 otherAt = other.transform.position;
            Player.Key("right");
            // After ungrouping, moving the selected part leaves the other parts where they were.
            Assert.Equal(otherAt, other.transform.position);
            Assert.Equal(1, Sandbox.SelectionCount);
            Assert.Empty(Errors());
        }
    }
}
