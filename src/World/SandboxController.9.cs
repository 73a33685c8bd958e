/*
 * Runs the editor's selection commands: painting, camera framing, dropping to the ground, pivot
 * and collider changes, the selection outline, and the Edit Poly mesh tools with their overlay and
 * four-view split. Most commands read the shared Selected piece, write a message to Status, and
 * return early when nothing is selected. Commands that change geometry call RecordUndo first and
 * FinishMeshChange or RefreshMeshCollider after. MakeSelectedMeshEditable copies a shared mesh
 * before edits so changes stay on this piece. Element picks are kept in selectedMeshVertices,
 * selectedMeshEdges and selectedMeshFaces plus SelectedMeshElement, and BuildTopologyOverlay
 * redraws them after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        public void SetSelectedColor(Color color)
        {
            // The color is stored before the selection check, so it is kept even when nothing is
            // selected.
            PaintColor = color;
            if (Selected == null) { Status = "Choose a color, then select or add an item."; return; }
            var renderer = Selected.GetComponentInChildren<Renderer>();
            // Reading renderer.material gives this renderer its own material instance, so other
            // objects sharing the original material keep their color. Only the first renderer
            // found in the hierarchy is tinted.
            if (renderer != null) SetMaterialColor(renderer.material, color);
            foreach (var particles in Selected.GetComponentsInChildren<ParticleSystem>())
            {
                // main is a module struct that writes through to its particle system, so setting
                // startColor on this local copy takes effect.
                var particleMain = particles.main;
                particleMain.startColor = color;
            }
            Status = $"Custom color applied to {Selected.Shape}.";
        }

        public void CloseContextMenu()
        {
            ContextMenuOpen = false;
        }

        public void FrameSelected()
        {
            if (Selected == null) { Status = "Select an object first, then press F to frame it."; return; }
            // With no renderer, a one-unit box at the piece's position stands in for its bounds.
            var renderer = Selected.GetComponentInChildren<Renderer>();
            var bounds = renderer != null ? renderer.bounds
                : new Bounds(Selected.transform.position, Vector3.one);
            cameraFocus = bounds.center;
            float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // Distance grows with the largest side and is clamped to [1.8, MaxCameraDistance]. A 2
            // m object gives 2 * 1.65 + 0.9 = 4.2; a 0.5 m object gives 1.725, which is raised to
            // 1.8.
            distance = Mathf.Clamp(largest * 1.65f + .9f, 1.8f, MaxCameraDistance);
            // Orthographic cameras zoom by size instead of distance: 2 m gives 1.44, and nothing
            // goes below 0.75.
            if (worldCamera.orthographic) worldCamera.orthographicSize = Mathf.Max(.75f, largest * .72f);
            // The camera is updated only after focus and distance are both set, and then the
            // outline is refitted.
            UpdateCamera(); UpdateSelectionOutline();
            Status = $"Framed {Selected.Shape}. Press F again anytime to refocus.";
        }
        public void DropSelectedToGround()
        {
            if (Selected == null) { Status = "Select an object first, then press 0 to place it on the ground."; return; }
            // The whole transform set moves, including grouped pieces, and the probe starts over
            // its combined bounds, not over Selected alone.
            var selectedPieces = ActiveTransformSelection();
            var selectedSet = new HashSet<BuildPiece>(selectedPieces);
            Bounds selection = ActiveSelectionBounds();
            // The ray starts 500 m above the selection's top and runs 1200 m, so it reaches 700 m
            // below that top.
            var probe = new Vector3(selection.center.x, selection.max.y + 500f, selection.center.z);
            float groundY = 0f;
            // RaycastAll returns hits in no set order, so they are sorted nearest first and the
            // first acceptable hit is the highest surface under the selection.
            foreach (var hit in Physics.RaycastAll(probe, Vector3.down, 1200f).OrderBy(hit => hit.distance))
            {
                var hitPiece = hit.collider.GetComponentInParent<BuildPiece>();
                if (hitPiece != null && selectedSet.Contains(hitPiece)) continue;
                if (hit.collider.GetComponentInParent<GizmoAxisHandle>() != null) continue;
                if (hit.collider.GetComponentInParent<WorldExpandHandle>() != null) continue;
                // Surfaces above the selection's bottom (with a 1 mm allowance) are skipped, so an
                // overhead roof is never chosen as ground.
                if (hit.point.y > selection.min.y + .001f) continue;
                // If no hit passes these checks, groundY stays 0, the world origin height.
                groundY = hit.point.y;
                break;
            }
            // A negative delta lowers the selection. Bottom at 2.5 and ground at 0.3 gives -2.2.
            float delta = groundY - selection.min.y;
            // No undo step is recorded when nothing would move.
            if (Mathf.Abs(delta) < .0001f) { Status = "The selected object is already resting on the ground."; return; }
            RecordUndo();
            // Every piece moves by the same delta, so the selection's layout is kept.
            foreach (var piece in selectedPieces) piece.transform.position += Vector3.up * delta;
            UpdateSelectionOutline(); UpdateTransformGizmo();
            Status = $"Dropped selected object to ground level ({groundY:0.00}m). Undo is available.";
        }

        /// <summary>
        /// What a transform, drop, copy or delete acts on: Selected first (it is the pivot), then
        /// the multi-selection, then every other piece sharing a non-empty group with one of them,
        /// so a grouped asset always moves as a whole. Empty with no selection.
        /// </summary>
        List<BuildPiece> ActiveTransformSelection()
        {
            var chosen = new List<BuildPiece>();
            if (Selected == null) return chosen;
            chosen.Add(Selected);
            // Selected stays at index 0 as the pivot. Nulls and a repeated Selected are skipped.
            chosen.AddRange(multiSelection.Where(piece => piece != null && piece != Selected));
            // Empty group ids are dropped, so ungrouped pieces never pull in each other.
            var groups = new HashSet<string>(chosen.Select(piece => piece.GroupId).Where(group => !string.IsNullOrEmpty(group)));
            // ToList checks the filter against chosen as it stood before the group members are
            // appended.
            chosen.AddRange(Pieces.Where(piece => piece != null && !chosen.Contains(piece) && groups.Contains(piece.GroupId)).ToList());
            return chosen;
        }

        Bounds ActiveSelectionBounds() => PiecesBounds(ActiveTransformSelection());

        /// <summary>
        /// The world bounds of all the pieces' renderers together, each measured by its own mesh
        /// (RendererWorldBounds); a piece with no renderer counts as its position.
        /// </summary>
        static Bounds PiecesBounds(IEnumerable<BuildPiece> pieces)
        {
            // Nullable so the first bounds starts the sum. Encapsulating into a default Bounds
            // would always take in the origin.
            Bounds? total = null;
            foreach (var piece in pieces.Where(piece => piece != null))
                foreach (var bounds in piece.GetComponentsInChildren<Renderer>().Select(RendererWorldBounds).DefaultIfEmpty(new Bounds(piece.transform.position, Vector3.zero)))
                {
                    if (total is Bounds sum) { sum.Encapsulate(bounds); total = sum; }
                    else total = bounds;
                }
            // With no pieces, a zero-size box at the origin is returned.
            return total ?? new Bounds();
        }

        /// <summary>
        /// Keeps the selection visuals on the selection every frame: an amber box round everything
        /// a transform would move, a soft light above it, and a thinner box round each
        /// multi-selected piece. They are made on first use (DeleteSelected destroys them), and are
        /// hidden without a selection and in a playtest; the next editor frame shows them again.
        /// </summary>
        void UpdateSelectionOutline()
        {
            // Hiding rather than destroying lets the outline and light come back unchanged on the
            // next frame with a selection.
            if (Selected == null || IsPlaytesting)
            {
                if (selectionOutline != null) selectionOutline.gameObject.SetActive(false);
                if (selectionLight != null) selectionLight.gameObject.SetActive(false);
                ClearMultiSelectionVisuals();
                return;
            }
            var amber = new Color(1f, .72f, .16f);
            if (selectionOutline == null) selectionOutline = NewSelectionBox("Selection Outline", .06f, amber);
            if (selectionLight == null)
            {
                selectionLight = new GameObject("Selection Light").AddComponent<Light>();
                selectionLight.type = LightType.Point; selectionLight.color = amber; selectionLight.intensity = 1.4f;
            }
            Bounds bounds = ActiveSelectionBounds();
            selectionOutline.gameObject.SetActive(true);
            FitSelectionBox(selectionOutline, bounds);
            selectionLight.gameObject.SetActive(true);
            // The light sits 1 m above the top of the bounds.
            selectionLight.transform.position = bounds.center + Vector3.up * (bounds.extents.y + 1f);
            // Range covers the whole box plus margin. Extents (1, 1, 1) give 1.732 * 2 + 3 ≈ 6.46.
            selectionLight.range = bounds.extents.magnitude * 2f + 3f;
            // One thin box per multi-selected piece, matched by index and refitted every frame.
            while (multiSelectionOutlines.Count > multiSelection.Count) { Destroy(multiSelectionOutlines[multiSelectionOutlines.Count - 1].gameObject); multiSelectionOutlines.RemoveAt(multiSelectionOutlines.Count - 1); }
            while (multiSelectionOutlines.Count < multiSelection.Count) multiSelectionOutlines.Add(NewSelectionBox("Multi-Selection Outline", .03f, Color.white));
            // A null entry keeps its box where it was last fitted.
            for (int i = 0; i < multiSelection.Count; i++) if (multiSelection[i] != null) FitSelectionBox(multiSelectionOutlines[i], PiecesBounds(new[] { multiSelection[i] }));
        }

        void ClearMultiSelectionVisuals()
        {
            foreach (var outline in multiSelectionOutlines) if (outline != null) Destroy(outline.gameObject);
            multiSelectionOutlines.Clear();
        }

        static LineRenderer NewSelectionBox(string name, float width, Color color)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            // Falls back to Sprites/Default when the URP unlit shader is not found. Each box gets
            // its own material in its color.
            line.material = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default")) { color = color };
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return line;
        }

        /// <summary>
        /// Draws a box's twelve edges as one unbroken line: bottom loop, up, top loop, then the
        /// other three uprights, retracing a top or bottom edge between them. Corners 0-3 run round
        /// the bottom, 4-7 round the top above them.
        /// </summary>
        static void FitSelectionBox(LineRenderer line, Bounds bounds)
        {
            int[] path = { 0, 1, 2, 3, 0, 4, 5, 6, 7, 4, 5, 1, 2, 6, 7, 3 };
            Vector3 min = bounds.min, max = bounds.max;
            line.positionCount = path.Length;
            for (int i = 0; i < path.Length; i++)
            {
                // path[i] % 4 picks the footprint corner and path[i] < 4 picks the bottom. For
                // example, 6 is corner 2 on top, which gives (max.x, max.y, max.z).
                int corner = path[i] % 4;
                line.SetPosition(i, new Vector3(corner == 1 || corner == 2 ? max.x : min.x, path[i] < 4 ? min.y : max.y, corner >= 2 ? max.z : min.z));
            }
        }

        /// <summary>
        /// The mesh is made editable first so a shared mesh asset is not shifted. The pivot goes to
        /// the centre of the mesh's local bounds.
        /// </summary>
        public void CenterPivot(){if(Selected==null)return;MakeSelectedMeshEditable();var mesh=Selected.GetComponent<MeshFilter>()?.sharedMesh;if(mesh==null)return;MovePivotLocal(mesh.bounds.center);Status="Pivot moved to the center without moving the model.";}

        /// <summary>
        /// Keeps x and z at the bounds centre but takes the lowest y, so the pivot sits under the
        /// model.
        /// </summary>
        public void BottomPivot(){if(Selected==null)return;MakeSelectedMeshEditable();var mesh=Selected.GetComponent<MeshFilter>()?.sharedMesh;if(mesh==null)return;var b=mesh.bounds;MovePivotLocal(new Vector3(b.center.x,b.min.y,b.center.z));Status="Pivot moved to the bottom center for easy ground placement.";}

        public void NudgePivot(Vector3 localOffset)
        {
            if(Selected==null)return;
            MakeSelectedMeshEditable();
            MovePivotLocal(localOffset);
            Status=$"Pivot adjusted by {localOffset}.";
        }

        /// <summary>
        /// Moves the pivot without moving the model. Vertices shift by -offset in mesh space, and
        /// the transform shifts by the same offset in world space. With a scale of 2 and an offset
        /// of (0, -0.5, 0), vertices rise 0.5 locally and the object drops 1 m, so the surface
        /// stays put.
        /// </summary>
        void MovePivotLocal(Vector3 localOffset)
        {
            // Offsets shorter than 0.001 are ignored, so no empty undo step is recorded.
            if(localOffset.sqrMagnitude<1e-6f)return;
            RecordUndo();
            var mesh=Selected.GetComponent<MeshFilter>().sharedMesh;
            var vertices=mesh.vertices;
            for(int i=0;i<vertices.Length;i++)vertices[i]-=localOffset;
            mesh.vertices=vertices;
            // TransformVector applies rotation and scale but not position, which is what turns a
            // local offset into a world one.
            Selected.transform.position+=Selected.transform.TransformVector(localOffset);
            FinishMeshChange(mesh);
            UpdateTransformGizmo();
        }

        public void SetSelectedCollider(ObjectColliderMode mode)
        {
            if (Selected == null) return;
            // The undo step is recorded before SetCollider changes anything, including the grass
            // case.
            RecordUndo();
            SetCollider(Selected, mode, true);
        }

        void SetCollider(BuildPiece piece, ObjectColliderMode mode, bool report)
        {
            if (piece == null) return;
            // Grass, marked by ProceduralGrassMarker, ignores the requested mode and loses every
            // collider, including those on inactive children.
            if (piece.ModelSourcePath == ProceduralGrassMarker)
            {
                // Destroy only takes effect at the end of the frame, so colliders are disabled
                // first to stop them blocking in the meantime.
                foreach (var collider in piece.GetComponentsInChildren<Collider>(true)) { collider.enabled=false; Destroy(collider); }
                piece.SetColliderMode(ObjectColliderMode.None);
                if (report) Status="Grass is decorative and always walk-through.";
                return;
            }
            // Only colliders on the piece itself are replaced. Colliders on its children are left
            // alone.
            foreach (var old in piece.GetComponents<Collider>()) Destroy(old);
            piece.SetColliderMode(mode);
            if (mode == ObjectColliderMode.Box) piece.gameObject.AddComponent<BoxCollider>();
            else if (mode == ObjectColliderMode.Mesh)
            {
                var mesh = piece.GetComponent<MeshFilter>()?.sharedMesh;
                // In Mesh mode without a mesh, the mode is still recorded but no collider is
                // added.
                if (mesh != null) piece.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            if (report) Status = mode == ObjectColliderMode.None ? "Collider removed. Players can pass through this object." : $"{mode} collider added to the selected object.";
        }

        /// <summary>
        /// Applies the grass rule to every grass piece under pieceRoot, inactive ones included,
        /// without changing Status.
        /// </summary>
        void EnforceNonBlockingGrass()
        {
            if (pieceRoot == null) return;
            foreach (BuildPiece piece in pieceRoot.GetComponentsInChildren<BuildPiece>(true).Where(piece => piece != null && piece.ModelSourcePath == ProceduralGrassMarker))
            {
                piece.SetColliderMode(ObjectColliderMode.None);
                foreach (var collider in piece.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Destroy(collider); }
            }
        }

        public void ResetSelectedTransform()
        {
            if (Selected == null) return;
            // Sets world rotation to zero and local scale to one. Position is left as it is.
            Selected.transform.eulerAngles = Vector3.zero;
            Selected.transform.localScale = Vector3.one;
            Status = "Mesh rotation and size reset.";
        }

        public void EditSelectedMesh(Vector3 scaleDelta)
        {
            if (Selected == null) return;
            // Each axis is clamped to at least 0.1, so (0.3, 1, 1) plus (-0.5, 0, 0) becomes (0.1,
            // 1, 1), not a negative scale.
            Selected.transform.localScale = Vector3.Max(Vector3.one * .1f, Selected.transform.localScale + scaleDelta);
            Status = $"Mesh size: {Selected.transform.localScale.x:0.0}, {Selected.transform.localScale.y:0.0}, {Selected.transform.localScale.z:0.0}";
        }

        public void SetEditPoly(bool enabled)
        {
            // Edit Poly can only turn on with a selection. Either way, the element selection and
            // region tool are reset.
            EditPolyEnabled = enabled && Selected != null;
            SelectedMeshElement = -1;
            selectedMeshVertices.Clear(); selectedMeshEdges.Clear(); selectedMeshFaces.Clear();
            SelectionTool = RegionSelectionTool.Pointer;
            IsRegionSelecting = false;
            if (EditPolyEnabled)
            {
                MakeSelectedMeshEditable();
                // A separate MeshCollider on the piece serves as the picking target for
                // SelectMeshElement.
                EnsureEditPolyPickingCollider();
                BuildTopologyOverlay();
                Status = "EDIT POLY: choose Vertex, Edge, or Face, then click the mesh.";
            }
            else
            {
                // Leaving Edit Poly also leaves the four-view split.
                SetFourViewportMode(false);
                ClearTopologyOverlay();
                if (editPolyPickingCollider != null) Destroy(editPolyPickingCollider);
                editPolyPickingCollider = null;
                Status = "Edit Poly closed. Object transforms are active again.";
            }
            // On entry SelectedMeshElement is -1, so the gizmo stays hidden until an element is
            // picked.
            if (transformGizmo != null) transformGizmo.SetActive(!EditPolyEnabled || SelectedMeshElement >= 0);
        }

        public void SetMeshSelectionMode(MeshSelectionMode mode)
        {
            // Ids mean different things in each mode (vertex, triangle corner, triangle), so all
            // three sets are cleared.
            MeshMode = mode;
            SelectedMeshElement = -1;
            selectedMeshVertices.Clear(); selectedMeshEdges.Clear(); selectedMeshFaces.Clear();
            SelectionTool = RegionSelectionTool.Pointer;
            if (EditPolyEnabled) BuildTopologyOverlay();
            Status = $"{mode} selection active. Click directly on the mesh.";
        }

        /// <summary>
        /// Picks the vertex, edge or face (by MeshMode) of the selected mesh under a screen point,
        /// through the Edit Poly picking collider: the hit triangle's corner nearest the hit, its
        /// edge nearest the hit (never a quad's hidden diagonal), or its face. Each is stored as the
        /// lowest id drawing that spot, so a seam copy or the other half of a quad toggles the same
        /// element. Ctrl/Shift toggles it; a plain click off the mesh clears the selection.
        /// </summary>
        void SelectMeshElement(Vector2 screenPoint, bool additive)
        {
            var mesh = Selected.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || editPolyPickingCollider == null) return;
            // Collider.Raycast tests only this collider, so other scene geometry cannot block the
            // pick. The 2000 m limit bounds the ray.
            if (!editPolyPickingCollider.Raycast(worldCamera.ScreenPointToRay(screenPoint), out RaycastHit hit, 2000f))
            {
                if (!additive) ClearMeshElementSelection();
                return;
            }
            // t is the hit triangle's first slot in the index buffer. This relies on the picking
            // collider holding the same mesh, so that triangleIndex matches mesh.triangles.
            int[] tris = mesh.triangles; Vector3[] v = mesh.vertices; int t = hit.triangleIndex * 3;
            // The hit is moved into mesh space so it can be compared with raw vertex positions.
            Vector3 local = Selected.transform.InverseTransformPoint(hit.point);
            int[] face = LogicalFaceTriangles(mesh, hit.triangleIndex);
            // Next gives the following corner within the same triangle: 7 gives 8, and 8 wraps to
            // 6.
            int Next(int e) => e - e % 3 + (e % 3 + 1) % 3;
            bool Same(Vector3 p, Vector3 q) => (p - q).sqrMagnitude < 1e-6f;
            // A corner index the quad's other triangle also uses lies on the shared diagonal.
            bool OnDiagonal(int index) => face.Length == 2 && (tris[face[1] * 3] == index || tris[face[1] * 3 + 1] == index || tris[face[1] * 3 + 2] == index);
            int best = 0; float bestDistance = float.MaxValue;
            for (int j = 0; j < 3; j++)
            {
                int a = tris[t + j], b = tris[t + (j + 1) % 3];
                // Vertex mode measures to each corner. Edge and Face modes measure to each side,
                // and a side whose two ends both lie on the diagonal gets MaxValue so it never
                // wins.
                float d = MeshMode == MeshSelectionMode.Vertex ? Vector3.Distance(local, v[a]) : OnDiagonal(a) && OnDiagonal(b) ? float.MaxValue : DistanceToSegment(local, v[a], v[b]);
                if (d < bestDistance) { bestDistance = d; best = j; }
            }
            Vector3 from = v[tris[t + best]], to = v[tris[Next(t + best)]];
            // A vertex becomes the lowest index at the same position. An edge becomes the lowest
            // corner slot whose side has the same two end positions in either direction. A face
            // becomes the lower triangle index of its pair.
            int element = MeshMode == MeshSelectionMode.Vertex ? Enumerable.Range(0, v.Length).First(i => Same(v[i], from))
                : MeshMode == MeshSelectionMode.Edge ? Enumerable.Range(0, tris.Length).First(e => Same(v[tris[e]], from) && Same(v[tris[Next(e)]], to) || Same(v[tris[e]], to) && Same(v[tris[Next(e)]], from))
                : face.Min();
            var chosen = MeshMode == MeshSelectionMode.Vertex ? selectedMeshVertices : MeshMode == MeshSelectionMode.Edge ? selectedMeshEdges : selectedMeshFaces;
            // A plain click clears first, so clicking an element that was already selected leaves
            // it selected on its own rather than toggling it off.
            if (!additive) { selectedMeshVertices.Clear(); selectedMeshEdges.Clear(); selectedMeshFaces.Clear(); }
            // Remove returns false when the element was absent, and then it is added, which gives
            // the toggle.
            if (!chosen.Remove(element)) chosen.Add(element);
            // When the click removes the element, the primary falls back to any remaining element,
            // or -1 when the set is empty.
            SelectedMeshElement = chosen.Contains(element) ? element : chosen.Count > 0 ? chosen.First() : -1;
            BuildTopologyOverlay();
            Status = SelectedMeshElement < 0 ? "Mesh selection cleared." : $"{chosen.Count} {MeshMode.ToString().ToLowerInvariant()}(s) selected. Drag the gizmo or use the mesh tools.";
        }

        /// <summary>
        /// Draws the Edit Poly overlay as a child of the selected piece, so it follows every move:
        /// the welded edges of EditableMeshTopology (quads without their diagonals) and its
        /// vertices as points, then in amber the selected edges, a small cross on each selected
        /// vertex, and the selected faces lifted just off the surface. Nothing outside Edit Poly.
        /// </summary>
        void BuildTopologyOverlay()
        {
            ClearTopologyOverlay();
            var mesh = Selected != null ? Selected.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (!EditPolyEnabled || mesh == null) return;
            var topology = EditableMeshTopology.Build(mesh);
            // Raw vertices are used for selection marks, while welded topology vertices are used
            // for the wireframe.
            int[] tris = mesh.triangles; Vector3[] raw = mesh.vertices;
            // The points list starts with the topology vertices so edge indices A and B refer to
            // them directly. Crosses and face copies are appended after them.
            var points = topology.Vertices.Select(vertex => vertex.Position).ToList();
            var marks = new List<int>(); var faces = new List<int>();
            int Point(Vector3 p) { points.Add(p); return points.Count - 1; }
            // The single SelectedMeshElement counts too, for code that sets only it.
            IEnumerable<int> Chosen(HashSet<int> set, MeshSelectionMode mode, int count) => (MeshMode == mode && SelectedMeshElement >= 0 ? set.Append(SelectedMeshElement) : set).Where(i => i >= 0 && i < count).Distinct();
            // Selected edges reuse topology points, mapping both raw corners through
            // RawToTopoVertex. The ids are range-filtered, so ids left over after a mesh change
            // are skipped.
            foreach (int e in Chosen(selectedMeshEdges, MeshSelectionMode.Edge, tris.Length))
                marks.AddRange(new[] { topology.RawToTopoVertex[tris[e]], topology.RawToTopoVertex[tris[e - e % 3 + (e % 3 + 1) % 3]] });
            // Mark size is 3% of the bounds diagonal. A diagonal of 2 gives crosses 0.12 across
            // and a lift of 0.012.
            float size = mesh.bounds.size.magnitude * .03f;
            foreach (int i in Chosen(selectedMeshVertices, MeshSelectionMode.Vertex, raw.Length))
                foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward }) { marks.Add(Point(raw[i] - axis * size)); marks.Add(Point(raw[i] + axis * size)); }
            // Each chosen face expands to its quad partner, and Distinct draws a shared triangle
            // once.
            foreach (int tri in Chosen(selectedMeshFaces, MeshSelectionMode.Face, tris.Length / 3).SelectMany(f => LogicalFaceTriangles(mesh, f)).Distinct())
            {
                Vector3 a = raw[tris[tri * 3]], b = raw[tris[tri * 3 + 1]], c = raw[tris[tri * 3 + 2]];
                // Lifted along the face normal so the highlight does not z-fight with the face.
                Vector3 lift = Vector3.Cross(b - a, c - a).normalized * size * .2f;
                faces.Add(Point(a + lift)); faces.Add(Point(b + lift)); faces.Add(Point(c + lift));
            }
            // 32-bit indices let the overlay exceed 65535 points on dense meshes.
            var overlay = new Mesh { name = "Edit Poly Overlay", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            overlay.SetVertices(points);
            overlay.subMeshCount = 4;
            // There are four submeshes (wire edges, vertex points, amber marks, amber faces), each
            // matched by index to the four materials below.
            overlay.SetIndices(topology.Edges.SelectMany(edge => new[] { edge.A, edge.B }).ToArray(), MeshTopology.Lines, 0);
            overlay.SetIndices(Enumerable.Range(0, topology.Vertices.Count).ToArray(), MeshTopology.Points, 1);
            overlay.SetIndices(marks.ToArray(), MeshTopology.Lines, 2);
            overlay.SetIndices(faces.ToArray(), MeshTopology.Triangles, 3);
            topologyOverlay = new GameObject("Edit Poly Overlay");
            // The overlay is parented with worldPositionStays false, so its local transform is the
            // identity and mesh-space positions line up with the piece.
            topologyOverlay.transform.SetParent(Selected.transform, false);
            topologyOverlay.AddComponent<MeshFilter>().sharedMesh = overlay;
            var renderer = topologyOverlay.AddComponent<MeshRenderer>();
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            var wire = new Color(.25f, .85f, 1f); var amber = new Color(1f, .72f, .16f);
            renderer.sharedMaterials = new[] { wire, wire, amber, amber }.Select(color => new Material(shader) { color = color }).ToArray();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void ClearTopologyOverlay()
        {
            if (topologyOverlay == null) return;
            // The overlay owns its mesh and materials, so they go with it instead of piling up
            // over the rebuilds each click makes.
            Destroy(topologyOverlay.GetComponent<MeshFilter>().sharedMesh);
            foreach (var material in topologyOverlay.GetComponent<MeshRenderer>().sharedMaterials) Destroy(material);
            Destroy(topologyOverlay);
            topologyOverlay = null;
        }

        /// <summary>
        /// Splits the screen into the four modelling views the Model Studio labels (KingdomUI.10):
        /// TOP top-left, the main orbit camera (PERSPECTIVE) top-right, SIDE bottom-left and the
        /// chosen fourth view bottom-right. The three extra cameras are made on first use with the
        /// main camera's look; switched off, the main camera fills the screen again.
        /// </summary>
        void SetFourViewportMode(bool enabled)
        {
            if (worldCamera == null) return;
            FourViewportMode = enabled;
            // The main camera takes the top-right quarter, and the other quarters are top-left,
            // bottom-left and bottom-right in that index order.
            worldCamera.rect = enabled ? new Rect(.5f, .5f, .5f, .5f) : new Rect(0f, 0f, 1f, 1f);
            Rect[] quarters = { new Rect(0f, .5f, .5f, .5f), new Rect(0f, 0f, .5f, .5f), new Rect(.5f, 0f, .5f, .5f) };
            for (int i = 0; i < modellingViewCameras.Length; i++)
            {
                if (modellingViewCameras[i] == null)
                {
                    // When switching off, cameras that were never made are not created.
                    if (!enabled) continue;
                    var view = new GameObject("Modelling View Camera").AddComponent<Camera>();
                    // Culling mask, clear flags and background are copied only when the camera is
                    // created.
                    view.orthographic = true; view.rect = quarters[i]; view.cullingMask = worldCamera.cullingMask;
                    view.clearFlags = worldCamera.clearFlags; view.backgroundColor = worldCamera.backgroundColor;
                    modellingViewCameras[i] = view;
                }
                modellingViewCameras[i].enabled = enabled;
            }
            UpdateModellingViewCameras();
        }

        public void ToggleFourViewportMode()
        {
            SetFourViewportMode(!FourViewportMode);
            Status = FourViewportMode ? "Four views: top, perspective, side and a fourth view. Press 4 for one view again." : "Back to one view.";
        }

        public void SetFourthViewportView(CameraViewPreset view)
        {
            FourthViewportView = view;
            UpdateModellingViewCameras();
            Status = $"The fourth view now looks from the {view.ToString().ToLowerInvariant()}.";
        }

        public void ClearModellingReferences()
        {
            // Every reference image lies under the root, so destroying it removes them all, and
            // dropping the field makes ReferenceImageCount read 0 at once.
            if (modellingReferenceRoot != null) Destroy(modellingReferenceRoot);
            modellingReferenceRoot = null;
            Status = "Reference images cleared.";
        }

        void MakeSelectedMeshEditable()
        {
            var mf = Selected?.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            // A name containing "Editable" marks the mesh as this piece's own copy, so later calls
            // do not copy it again.
            if (!mf.sharedMesh.name.Contains("Editable"))
            {
                var mesh = Instantiate(mf.sharedMesh);
                mesh.name = mf.sharedMesh.name + " Editable";
                mf.sharedMesh = mesh;
                // The new copy is passed to RefreshMeshCollider along with the piece.
                RefreshMeshCollider(Selected, mesh);
            }
        }

        void EnsureEditPolyPickingCollider()
        {
            var mf = Selected?.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) return;
            // Adds a new MeshCollider on each call. SetEditPoly(false) destroys the one held in
            // editPolyPickingCollider.
            editPolyPickingCollider = Selected.gameObject.AddComponent<MeshCollider>();
            editPolyPickingCollider.sharedMesh = mf.sharedMesh;
        }
        static void AddCoincidentVertices(Mesh mesh, int source, ISet<int> destination)
        {
            var vertices=mesh.vertices; var p=vertices[source];
            // Collects every vertex within 1 mm of the source (squared distance below 1e-6), the
            // source itself included.
            for(int i=0;i<vertices.Length;i++) if((vertices[i]-p).sqrMagnitude<1e-6f)destination.Add(i);
        }

        /// <summary>
        /// Returns the seed triangle alone, or paired with its quad partner. A partner must share
        /// two raw vertex indices and face the same way (normals with a dot product of at least
        /// 0.999).
        /// </summary>
        int[] LogicalFaceTriangles(Mesh mesh,int seedTriangle)
        {
            var tris=mesh.triangles;var vertices=mesh.vertices;int triCount=tris.Length/3;
            // Out-of-range seeds are clamped to a valid triangle.
            seedTriangle=Mathf.Clamp(seedTriangle,0,triCount-1);
            int baseIndex=seedTriangle*3;
            var seed=new[]{tris[baseIndex],tris[baseIndex+1],tris[baseIndex+2]};
            var seedNormal=Vector3.Cross(vertices[seed[1]]-vertices[seed[0]],vertices[seed[2]]-vertices[seed[0]]).normalized;
            int best=-1;float bestScore=-1;
            for(int t=0;t<triCount;t++)
            {
                if(t==seedTriangle)continue;
                int o=t*3;var candidate=new[]{tris[o],tris[o+1],tris[o+2]};
                var shared=seed.Intersect(candidate).ToArray();
                if(shared.Length!=2)continue;
                var normal=Vector3.Cross(vertices[candidate[1]]-vertices[candidate[0]],vertices[candidate[2]]-vertices[candidate[0]]).normalized;
                if(Vector3.Dot(seedNormal,normal)<.999f)continue;
                // Among partners, the one sharing the longest edge wins, since a quad's diagonal
                // is longer than its sides. In a 1 x 2 rectangle, the squared diagonal is 5
                // against 1 or 4 for the sides.
                float score=(vertices[shared[0]]-vertices[shared[1]]).sqrMagnitude;
                if(score>bestScore){bestScore=score;best=t;}
            }
            return best<0 ? new[]{seedTriangle} : new[]{seedTriangle,best};
        }

        public void MoveSelectedMeshElement(Vector3 localDelta)
        {
            if (!EditPolyEnabled || Selected == null || SelectedMeshElement < 0) return;
            RecordUndo();
            Mesh mesh = Selected.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices; int[] tri = mesh.triangles;
            // The delta is in mesh space. It goes to each vertex index that
            // ConnectedSelectedVertexIndices returns for the selection.
            foreach (int vertex in ConnectedSelectedVertexIndices(mesh)) v[vertex] += localDelta;
            mesh.vertices = v;
            FinishMeshChange(mesh);
            Status = $"Moved selected {MeshMode}.";
        }

        public void ClearMeshElementSelection() { SelectedMeshElement=-1;selectedMeshVertices.Clear();selectedMeshEdges.Clear();selectedMeshFaces.Clear();BuildTopologyOverlay(); Status="Mesh selection cleared."; }

        public void BevelSelectedMeshElement(float amount = .12f)
        {
            if (!EditPolyEnabled || Selected == null || SelectedMeshElement < 0) { Status = "Select vertices, an edge, or a face before beveling."; return; }
            RecordUndo();
            Mesh mesh = Selected.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices; int[] source=SelectedVertexIndices(mesh).Distinct().ToArray(); if (source.Length==0)return;
            // The centroid of the selected vertices, with each distinct index counted once.
            Vector3 center = source.Aggregate(Vector3.zero, (sum,index)=>sum+v[index])/source.Length;
            // Each vertex moves toward the centroid by a fraction clamped to [0, 0.45]. With the
            // default 0.12, (0,0,0) and (1,0,0) move to (0.06,0,0) and (0.94,0,0).
            foreach(int index in source)v[index]=Vector3.Lerp(v[index],center,Mathf.Clamp(amount,0f,.45f));
            mesh.vertices=v;
            FinishMeshChange(mesh);
            Status="Beveled "+MeshMode.ToString().ToLowerInvariant()+" selection.";
        }

        public void SelectEdgeLoop(bool ring=false)
        {
            if(!EditPolyEnabled||Selected==null||MeshMode!=MeshSelectionMode.Edge||SelectedMeshElement<0){Status="Choose Edge mode and select an edge first.";return;}
            var mesh=Selected.GetComponent<MeshFilter>().sharedMesh;var tris=mesh.triangles;var vertices=mesh.vertices;
            // Uses every selected edge as a seed, or just the primary one when the set is empty.
            int[] seedEdges=selectedMeshEdges.Count>0?selectedMeshEdges.ToArray():new[]{SelectedMeshElement};
            var result=new HashSet<int>();
            foreach(int seedEdge in seedEdges)
            {
                // The seed is a triangle-corner slot: its side runs from that corner to the next
                // one.
                int e=Mathf.Clamp(seedEdge,0,tris.Length-1);int tri=e-(e%3);int local=e%3;
                int a=tris[tri+local],b=tris[tri+(local+1)%3];
                var direction=(vertices[b]-vertices[a]).normalized;
                var known=new HashSet<ulong>();
                for(int t=0;t<tris.Length;t+=3)for(int j=0;j<3;j++)
                {
                    int p=tris[t+j],q=tris[t+(j+1)%3];
                    // The packed key puts the lower index in the high 32 bits, so (3,7) and (7,3)
                    // give the same key and each edge is visited once.
                    int min=Mathf.Min(p,q),max=Mathf.Max(p,q);ulong edgeKey=((ulong)(uint)min<<32)|(uint)max;
                    if(!known.Add(edgeKey))continue;
                    var d=(vertices[q]-vertices[p]).normalized;float alignment=Mathf.Abs(Vector3.Dot(direction,d));
                    bool shared=p==a||p==b||q==a||q==b;
                    // Ring mode keeps edges within about 20° of the seed direction (alignment
                    // above 0.94) anywhere on the mesh. Loop mode keeps edges within about 35°
                    // (above 0.82) that touch the seed or whose midpoints lie within 80% of the
                    // bounds diagonal of its midpoint.
                    if(!(ring&&alignment>.94f))
                    {
                        if(ring||alignment<=.82f) continue;
                        if(!shared&&Vector3.Distance((vertices[p]+vertices[q])*.5f,(vertices[a]+vertices[b])*.5f)>=mesh.bounds.size.magnitude*.8f) continue;
                    }
                    // The stored id is the first corner slot found for that edge.
                    result.Add(t+j);
                }
            }
            // The result replaces the old edge selection instead of adding to it.
            selectedMeshEdges.Clear();foreach(int e in result)selectedMeshEdges.Add(e);
            SelectedMeshElement=selectedMeshEdges.Count>0?selectedMeshEdges.First():-1;BuildTopologyOverlay();
            Status=$"Selected {(ring?"edge ring":"edge loop")} from {seedEdges.Length} seed edge(s): {selectedMeshEdges.Count} edges.";
        }
        public void SetMeshSmoothing(bool smooth)
        {
            if(!EditPolyEnabled||Selected==null)return;RecordUndo();var mesh=Selected.GetComponent<MeshFilter>().sharedMesh;
            var verts=mesh.vertices;var tris=mesh.triangles;var normals=new Vector3[verts.Length];
            if(smooth)
            {
                var groups=new Dictionary<Vector3,List<int>>();
                for(int i=0;i<verts.Length;i++)
                {
                    // Positions are rounded to 1e-4 so seam copies share an exact dictionary key.
                    // For example, 0.50002 and 0.49998 both become 0.5.
                    var key=new Vector3(Mathf.Round(verts[i].x*10000)/10000,
                        Mathf.Round(verts[i].y*10000)/10000,Mathf.Round(verts[i].z*10000)/10000);
                    if(!groups.TryGetValue(key,out List<int> list)) groups[key]=list=new List<int>();
                    list.Add(i);
                }
                var faceSums=new Vector3[verts.Length];
                for(int t=0;t<tris.Length;t+=3)
                {
                    var n=Vector3.Cross(verts[tris[t+1]]-verts[tris[t]],verts[tris[t+2]]-verts[tris[t]]);
                    // Each face adds its unit normal to its corners, so faces count equally
                    // whatever their size.
                    var unit=n.normalized;faceSums[tris[t]]+=unit;faceSums[tris[t+1]]+=unit;faceSums[tris[t+2]]+=unit;
                }
                foreach(var group in groups.Values)
                {
                    // Summing over the group gives seam copies one shared normal, so the surface
                    // shades as continuous. A vertex used by no triangle ends with a zero normal.
                    var sum=group.Aggregate(Vector3.zero,(a,i)=>a+faceSums[i]);
                    var unit=sum.normalized;
                    foreach(int i in group)normals[i]=unit;
                }
            }
            else
            {
                // Each triangle writes its own normal to its corners. A corner shared by several
                // triangles ends with the normal of the last one that uses it.
                for(int t=0;t<tris.Length;t+=3){var n=Vector3.Cross(verts[tris[t+1]]-verts[tris[t]],verts[tris[t+2]]-verts[tris[t]]).normalized;normals[tris[t]]=normals[tris[t+1]]=normals[tris[t+2]]=n;}
            }
            // Normals are set directly here rather than through FinishMeshChange, and tangents are
            // recalculated to match them.
            mesh.normals=normals;mesh.RecalculateTangents();RefreshMeshCollider(Selected,mesh);BuildTopologyOverlay();Status=smooth?"Smooth shading group applied.":"Hard-edge shading applied.";
        }

        public void ApplyEditPolyModifier(string modifier, float amount = .2f)
        {
            if (!EditPolyEnabled || Selected==null) return;
            RecordUndo();
            Mesh mesh = Selected.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = mesh.vertices; Bounds b = mesh.bounds; Vector3 center=b.center;
            var adjacency=new List<int>[v.Length];
            for(int i=0;i<adjacency.Length;i++)adjacency[i]=new List<int>();
            int[] tris=mesh.triangles;
            // Neighbours come from triangle sides by raw index and are stored without duplicates.
            for(int t=0;t<tris.Length;t+=3)for(int j=0;j<3;j++){int a=tris[t+j],bb=tris[t+(j+1)%3];if(!adjacency[a].Contains(bb))adjacency[a].Add(bb);if(!adjacency[bb].Contains(a))adjacency[bb].Add(a);}
            // Relax reads unmoved positions from this copy, so the result does not depend on the
            // order vertices are visited.
            Vector3[] originalCopy=(Vector3[])v.Clone();
            for (int i=0;i<v.Length;i++)
            {
                // height runs from 0 at the bottom of the bounds to 1 at the top and drives Taper
                // and Twist.
                Vector3 p=v[i]; float height=Mathf.InverseLerp(b.min.y,b.max.y,p.y);
                if(modifier=="Relax"&&adjacency[i].Count>0)
                {
                    Vector3 centroid=adjacency[i].Aggregate(Vector3.zero,(sum,index)=>sum+originalCopy[index])/adjacency[i].Count;
                    v[i]=Vector3.Lerp(p,centroid,amount);
                }
                else if(modifier=="Spherify")
                {
                    // Vertices are pulled toward a sphere whose radius is 65% of half the bounds
                    // diagonal. A vertex exactly at the centre has no direction and moves toward
                    // the centre itself.
                    float radius=b.extents.magnitude*.65f;
                    v[i]=Vector3.Lerp(p,center+(p-center).normalized*radius,amount);
                }
                else if(modifier=="Taper") {float s=Mathf.Lerp(1-amount,1+amount,height);v[i]=new Vector3(center.x+(p.x-center.x)*s,p.y,center.z+(p.z-center.z)*s);}
                else if(modifier=="Twist") {Quaternion r=Quaternion.AngleAxis((height-.5f)*amount*180f,Vector3.up);v[i]=center+r*(p-center);}
            }
            mesh.vertices=v;
            FinishMeshChange(mesh);
            Status=modifier+" modifier applied. Undo is available.";
        }
        public void SubdivideSelectedMesh()
        {
            if(Selected==null)return;RecordUndo();MakeSelectedMeshEditable();var mesh=Selected.GetComponent<MeshFilter>().sharedMesh;
            // The new vertex list starts as a copy of the old one, so the original indices a, b
            // and c stay valid. UVs default to zero when their count does not match the vertices.
            var verts=mesh.vertices;var tris=mesh.triangles;var ids=new List<Vector3>(verts);var uvs=new List<Vector2>(mesh.uv.Length==verts.Length?mesh.uv:Enumerable.Repeat(Vector2.zero,verts.Length));var next=new List<int>();
            // Each triangle is split into four with the original winding. Its three edge midpoints
            // are new vertices not shared with neighbours, so V vertices and T triangles become V
            // + 3T and 4T. A 24-vertex, 12-triangle cube gives 60 and 48.
            for(int i=0;i<tris.Length;i+=3){int a=tris[i],b=tris[i+1],c=tris[i+2];int ab=ids.Count;ids.Add((verts[a]+verts[b])*.5f);uvs.Add((uvs[a]+uvs[b])*.5f);int bc=ids.Count;ids.Add((verts[b]+verts[c])*.5f);uvs.Add((uvs[b]+uvs[c])*.5f);int ca=ids.Count;ids.Add((verts[c]+verts[a])*.5f);uvs.Add((uvs[c]+uvs[a])*.5f);next.AddRange(new[]{a,ab,ca,ab,b,bc,ca,bc,c,ab,bc,ca});}
            // Past 65535 vertices 16-bit indices cannot address them all, so 32-bit ones are used.
            if(ids.Count>65535)mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
            // Clear removes every vertex attribute and submesh. Only positions, UV0 and a single
            // submesh are written back.
            mesh.Clear();mesh.SetVertices(ids);mesh.SetTriangles(next,0);mesh.SetUVs(0,uvs);
            // Old element ids no longer match the new mesh, so the primary is reset, and the
            // overlay's range filter skips any out-of-range ids left in the sets.
            SelectedMeshElement=-1;FinishMeshChange(mesh);BuildTopologyOverlay();Status=$"Mesh subdivided: {ids.Count} vertices, {next.Count/3} faces.";
        }
    }
}
