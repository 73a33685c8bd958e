using TorreTor.World;
using TorreTor.Social;
using UnityEngine;

namespace TorreTor.UI
{
	public sealed partial class KingdomUI : MonoBehaviour
	{
		/// <summary>
		/// async void runs as fire-and-forget from the GUI loop; cloudBusy is the only signal to
		/// the UI that a request is in flight, so it is cleared before handling either result.
		/// </summary>
		private async void DoCloudSignIn()
		{
			cloudBusy = true; cloudAuthError = "";
			var (success, message) = await CloudWorldService.SignInAsync(cloudUsername.Trim(), cloudPassword);
			cloudBusy = false;
			// Password fields are cleared only on success, so a failed attempt keeps them for
			// retry.
			if (success) { cloudPassword = cloudConfirm = ""; RefreshCloudWorlds(); }
			else cloudAuthError = message;
		}

		private async void DoCloudSignUp()
		{
			cloudBusy = true; cloudAuthError = "";
			// The mismatch check runs before any network call and must clear cloudBusy itself,
			// since the early return skips the reset below.
			if (cloudPassword != cloudConfirm) { cloudBusy = false; cloudAuthError = "Passwords do not match."; return; }
			var (success, message) = await CloudWorldService.SignUpAsync(cloudUsername.Trim(), cloudPassword);
			cloudBusy = false;
			if (success) { cloudPassword = cloudConfirm = ""; RefreshCloudWorlds(); }
			else cloudAuthError = message;
		}

		private async void DoCloudPublish()
		{
			cloudBusy = true; cloudStatus = "Publishing…";
			// The same name is passed both into the captured world data and as the publisher; it
			// falls back to the last cloud username when no local account is current.
			var (success, message) = await CloudWorldService.PublishWorldAsync(
				sandbox.CaptureWorldData(accounts.Current?.displayName ?? CloudWorldService.LastCloudUsername),
				accounts.Current?.displayName ?? CloudWorldService.LastCloudUsername);
			cloudBusy = false;
			// The world list is refreshed only on success; on failure the service message is kept
			// in the status text and the toast points to it.
			if (success) { cloudStatus = "Published! Everyone can find it in Explore → Cloud."; ShowToast("Published to the cloud!"); RefreshCloudWorlds(); }
			else { cloudStatus = message; ShowToast("Cloud publish failed — see status text."); }
		}

		/// <summary>
		/// Each id is loaded once and then served from the cache, including a null result, which is
		/// stored and returned without retrying.
		/// </summary>
		private Texture2D GetWorldThumbnail(string id)
		{
			if (thumbnailCache.TryGetValue(id, out Texture2D cached)) return cached;
			var tex = sandbox.LoadWorldThumbnail(id);
			thumbnailCache[id] = tex;
			return tex;
		}

		private void DrawBuildPanel()
		{
			GUI.Box(new Rect(88, 68, 280, Screen.height - 68), GUIContent.none, GUI.skin.box);
			GUI.Label(new Rect(108, 86, 236, 30), "MODELLING TOOLS", title);
			GUI.Label(new Rect(108, 114, 236, 22), sandbox.Selected == null ? "Choose a shape to begin" : $"Editing: {sandbox.Selected.Shape}", small);
			// The content rect height of 1235 has to cover the lowest card (1052 + 162 = 1214)
			// plus margin; adding or growing a card means raising it, or the bottom becomes
			// unreachable by scrolling.
			buildScroll = GUI.BeginScrollView(new Rect(100, 142, 256, Screen.height - 158), buildScroll, new Rect(0, 0, 236, 1235));

			GUI.Box(new Rect(0, 0, 236, 126), GUIContent.none, card);
			GUI.Label(new Rect(12, 10, 210, 20), "1  ADD A SHAPE", small);
			ShapeDragButton(new Rect(12, 38, 102, 34), "▣  Cube", BuildShape.Cube, "Cube — drag onto the world to place one. Click a placed shape to select and edit it.");
			ShapeDragButton(new Rect(122, 38, 102, 34), "●  Sphere", BuildShape.Sphere, "Sphere — drag onto the world to place one.");
			ShapeDragButton(new Rect(12, 80, 102, 34), "▥  Cylinder", BuildShape.Cylinder, "Cylinder — drag onto the world to place one.");
			ShapeDragButton(new Rect(122, 80, 102, 34), "⬭  Capsule", BuildShape.Capsule, "Capsule — drag onto the world to place one.");
			GUI.Box(new Rect(0, 138, 236, 94), GUIContent.none, card);
			GUI.Label(new Rect(12, 148, 210, 20), "2  CHOOSE A TOOL", small);
			if (GUI.Button(new Rect(12, 178, 66, 36), new GUIContent("W\nMove", "Move (W) — drag the selected object along an axis, or use the arrow keys."))) sandbox.Tool = TransformTool.Move;
			if (GUI.Button(new Rect(85, 178, 66, 36), new GUIContent("E\nTurn", "Rotate (E) — drag a colored ring to spin the selected object around an axis."))) sandbox.Tool = TransformTool.Rotate;
			if (GUI.Button(new Rect(158, 178, 66, 36), new GUIContent("R\nSize", "Scale (R) — drag an axis handle to resize the selected object."))) sandbox.Tool = TransformTool.Scale;
			GUI.Box(new Rect(0, 244, 236, 168), GUIContent.none, card);
			GUI.Label(new Rect(12, 254, 210, 20), "3  PICK A COLOR", small);
			Color[] colors = { new Color(.2f, .8f, 1), new Color(.65f, .3f, 1), new Color(1, .35f, .5f), new Color(1, .75f, .2f), new Color(.25f, .9f, .5f), Color.white };
			// Swatches are laid out three per row: i % 3 picks the column at 72px spacing and i /
			// 3 the row at 42px, so index 4 lands at (84, 324). Background colour is restored each
			// pass so later buttons keep the skin colour.
			for (int i = 0; i < colors.Length; i++) { Color old = GUI.backgroundColor; GUI.backgroundColor = colors[i]; if (GUI.Button(new Rect(12 + i % 3 * 72, 282 + i / 3 * 42, 62, 32), new GUIContent("", "Paint Color — sets this as your active color. Use APPLY TO SELECTED to use it."))) sandbox.PaintColor = colors[i]; GUI.backgroundColor = old; }
			if (GUI.Button(new Rect(12, 370, 212, 32), new GUIContent("APPLY TO SELECTED", "Apply Color — paints the selected object with the color chosen above."))) sandbox.PaintSelected();
			GUI.Box(new Rect(0, 424, 236, 82), GUIContent.none, card);
			GUI.Label(new Rect(12, 434, 210, 20), "QUICK ACTIONS", small);
			if (GUI.Button(new Rect(12, 464, 102, 30), new GUIContent("Duplicate", "Duplicate — creates a copy of the selected object on top of it."))) sandbox.DuplicateSelected();
			if (GUI.Button(new Rect(122, 464, 102, 30), new GUIContent("Delete", "Delete (Del) — permanently removes the selected object from the world."))) sandbox.DeleteSelected();
			GUI.Box(new Rect(0, 518, 236, 116), GUIContent.none, card);
			GUI.Label(new Rect(12, 528, 210, 20), "IMPORT AN OBJ MODEL", small);
			modelPath = GUI.TextField(new Rect(12, 556, 136, 32), modelPath);
			if (GUI.Button(new Rect(NavigationWidth, 556, 68, 32), new GUIContent("Browse", "Browse — opens a file picker to choose an .obj model from your computer."))) ChooseModelFile();
			if (GUI.Button(new Rect(12, 594, 140, 30), new GUIContent("IMPORT MODEL", "Import Model — brings the .obj file at the path above into your world."))) sandbox.ImportModel(modelPath);
			// The current panel is remembered so the model browser can return to it.
			if (GUI.Button(new Rect(NavigationWidth, 594, 68, 30), new GUIContent("Search", "Search 3D Assets — opens the full-screen ranked asset search."))) { previousPanel = panel; panel = Panel.ModelBrowser; }
			GUI.Box(new Rect(0, 646, 236, 154), GUIContent.none, card);
			GUI.Label(new Rect(12, 656, 210, 20), "PROCEDURAL TERRAIN", small);
			if (GUI.Button(new Rect(12, 684, 102, 34), new GUIContent("☀ ZELDA GRASS", "Zelda Grass — generates a stylized grassy terrain patch."))) sandbox.CreateTerrain(TerrainPreset.ZeldaGrass);
			if (GUI.Button(new Rect(122, 684, 102, 34), new GUIContent("∿ HILLS", "Rolling Hills — generates gently sloped terrain."))) sandbox.CreateTerrain(TerrainPreset.RollingHills);
			if (GUI.Button(new Rect(12, 726, 102, 34), new GUIContent("▲ MOUNTAINS", "Mountains — generates tall, jagged terrain."))) sandbox.CreateTerrain(TerrainPreset.Mountains);
			if (GUI.Button(new Rect(122, 726, 102, 34), new GUIContent("⚄ NEW SEED", "New Seed — regenerates the terrain with a different random look."))) sandbox.RandomizeTerrainSeed();
			if (GUI.Button(new Rect(12, 766, 212, 28), new GUIContent("🖌 SCULPT / PAINT SELECTED", "Select generated terrain, then raise, lower, smooth, flatten, or blend grass, dirt, rock, and snow with a brush."))) sandbox.ToggleTerrainBrush();

			GUI.Box(new Rect(0, 812, 236, 276), GUIContent.none, card);
			GUI.Label(new Rect(12, 822, 210, 20), "EDIT POLY", small);
			if (GUI.Button(new Rect(12, 850, 212, 36), new GUIContent(sandbox.EditPolyEnabled ? "✓ EXIT EDIT POLY" : "◆ ENTER EDIT POLY", sandbox.EditPolyEnabled ? "Exit Edit Poly — return to normal object editing." : "Edit Poly — enter mesh-editing mode to move individual vertices, edges, and faces."))) sandbox.SetEditPoly(!sandbox.EditPolyEnabled);
			// GUI.enabled is global IMGUI state: every control drawn after this line is greyed out
			// and ignores input until it is reset, so the mode buttons only respond while Edit
			// Poly is on.
			GUI.enabled = sandbox.EditPolyEnabled;
			if (GUI.Button(new Rect(12, 896, 66, 34), new GUIContent("VERTEX", "Vertex mode — select individual mesh vertices to edit."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Vertex);
			if (GUI.Button(new Rect(85, 896, 66, 34), new GUIContent("EDGE", "Edge mode — select mesh edges to edit."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Edge);
			if (GUI.Button(new Rect(158, 896, 66, 34), new GUIContent("FACE", "Face mode — select mesh faces to edit, enabling Extrude."))) sandbox.SetMeshSelectionMode(MeshSelectionMode.Face);
			if (GUI.Button(new Rect(12, 940, 102, 34), new GUIContent("SUBDIVIDE", "Subdivide — adds more vertices and faces to the selected mesh for finer detail."))) sandbox.SubdivideSelectedMesh();
			// Extrude additionally requires Face mode; the next line restores the Edit Poly-only
			// condition so Subdivide's neighbours and the nudge buttons are not tied to Face mode.
			GUI.enabled = sandbox.EditPolyEnabled && sandbox.MeshMode == MeshSelectionMode.Face;
			if (GUI.Button(new Rect(122, 940, 102, 34), new GUIContent("EXTRUDE", "Extrude — pulls the selected face outward to add new geometry."))) sandbox.ExtrudeSelectedFace(0.3f);
			GUI.enabled = sandbox.EditPolyEnabled;
			GUI.Label(new Rect(12, 982, 210, 20), "NUDGE SELECTED", small);
			if (GUI.Button(new Rect(12, 1008, 46, 34), new GUIContent("←", "Nudge Left — moves the selected mesh element a small step in -X."))) sandbox.MoveSelectedMeshElement(Vector3.left * 0.1f);
			if (GUI.Button(new Rect(66, 1008, 46, 34), new GUIContent("→", "Nudge Right — moves the selected mesh element a small step in +X."))) sandbox.MoveSelectedMeshElement(Vector3.right * 0.1f);
			if (GUI.Button(new Rect(120, 1008, 46, 34), new GUIContent("↓", "Nudge Down — moves the selected mesh element a small step in -Y."))) sandbox.MoveSelectedMeshElement(Vector3.down * 0.1f);
			if (GUI.Button(new Rect(174, 1008, 50, 34), new GUIContent("↑", "Nudge Up — moves the selected mesh element a small step in +Y."))) sandbox.MoveSelectedMeshElement(Vector3.up * 0.1f);
			// Must be reset before the island section and before returning, or the rest of the
			// panel and any GUI drawn later in the frame would stay disabled whenever Edit Poly is
			// off.
			GUI.enabled = true;

			GUI.Box(new Rect(0, 1052, 236, 162), GUIContent.none, card);
			GUI.Label(new Rect(12, 1062, 210, 20), "ISLAND PEN", small);
			GUI.Label(new Rect(12, 1086, 212, 36), "Draw a freeform coastline from directly overhead, then close the loop to build a solid island.", new GUIStyle(small) { fontSize = 10, wordWrap = true });
			sandbox.IslandPenIncludeGrass = GUI.Toggle(new Rect(12, 1126, 212, 22), sandbox.IslandPenIncludeGrass, new GUIContent(" Add grass on top", "With Grass — scatters walkable grass across the new island. Off leaves it bare rock/dirt."));
			// The same button starts or cancels drawing depending on IslandPenActive, so label,
			// tooltip and action must stay in step.
			if (GUI.Button(new Rect(12, 1154, 212, 36), new GUIContent(sandbox.IslandPenActive ? "✕ CANCEL DRAWING" : "✏ DRAW ISLAND", sandbox.IslandPenActive ? "Cancel — stops drawing without creating an island." : "Island Pen — switches to a top-down orthographic view where you click to trace an island's coastline; click near your start point (or press Enter) to close it and build the island.")))
			{
				if (sandbox.IslandPenActive) sandbox.CancelIslandPen();
				else sandbox.StartIslandPen();
			}

			GUI.EndScrollView();
		}
	}
}
