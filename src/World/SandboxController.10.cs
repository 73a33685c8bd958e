/*
 * Edits the selected piece and the world around it: Edit Poly face extrusion, whole-mesh deforms,
 * textures, copy, paste, delete and ungroup, and saving, publishing, exporting and syncing the
 * world. Extrusion, deforms, paste, delete and ungroup call RecordUndo before they change
 * anything, and RecordUndo stores a full WorldData snapshot. Undo and redo pass snapshots between
 * two stacks and rebuild the world through Clear and Add. Rebuilds and bulk loads set
 * suppressHistory around their Add calls, so the rebuild itself records no history. Mesh edits end
 * by refreshing bounds, normals, colliders and the selection visuals, so picking and outlines
 * follow the new shape.
 */
using TorreTor.Social;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Raises every vertex of the selected logical face along the normal of its first triangle
        /// by amount, then walls in its open edges. The face's triangles are moved onto the raised
        /// copies, and the original vertices stay behind as the bottom of the new walls.
        /// </summary>
        public void ExtrudeSelectedFace(float amount = 0.3f)
        {
            // A face index is needed because LogicalFaceTriangles expands it into the triangles
            // that form one visible face. For example, a quad comes back as two triangles.
            if (!EditPolyEnabled || MeshMode != MeshSelectionMode.Face || SelectedMeshElement < 0) { Status = "Choose Face mode and select a face before extruding."; return; }
            // The snapshot is taken before the mesh is touched, so undo restores the flat face.
            RecordUndo();
            Mesh mesh = Selected.GetComponent<MeshFilter>().sharedMesh;
            List<Vector3> vertices = mesh.vertices.ToList();
            List<int> tris = mesh.triangles.ToList();
            // When the mesh has no UVs or a partial set, zeros stand in for them, so that
            // uvs[source] below stays in range and SetUVs gets one entry per vertex.
            List<Vector2> uvs = (mesh.uv.Length == mesh.vertexCount ? mesh.uv : Enumerable.Repeat(Vector2.zero, mesh.vertexCount).ToArray()).ToList();
            int[] logical = LogicalFaceTriangles(mesh, SelectedMeshElement);
            // These are all distinct vertices of the face's triangles, not only its rim. Each one
            // gets exactly one raised copy, and triangles that share a vertex share its copy.
            int[] boundary = logical.SelectMany(tri => new[] { tris[tri * 3], tris[tri * 3 + 1], tris[tri * 3 + 2] }).Distinct().ToArray();
            int firstVertex = logical[0] * 3;
            // The normal comes from the first triangle's winding, (v1 - v0) x (v2 - v0). A flat
            // polygon shares it across all its triangles. With a degenerate first triangle,
            // normalized yields zero and the face would not move.
            Vector3 normal = Vector3.Cross(vertices[tris[firstVertex + 1]] - vertices[tris[firstVertex]], vertices[tris[firstVertex + 2]] - vertices[tris[firstVertex]]).normalized;
            Dictionary<int, int> extrudedVertices = new Dictionary<int, int>();
            foreach (int source in boundary)
            {
                // The copy's index is recorded before Add, when it equals the current count. The
                // maps below use this to turn an old index into its raised twin.
                extrudedVertices[source] = vertices.Count;
                vertices.Add(vertices[source] + normal * amount);
                uvs.Add(uvs[source]);
            }
            // Only the face's own triangles are moved onto the new vertices. Neighbouring
            // triangles keep the originals, which leaves the gap that the walls fill.
            foreach (int tri in logical)
                for (int i = 0; i < 3; i++)
                    tris[tri * 3 + i] = extrudedVertices[tris[tri * 3 + i]];
            // Count each triangle edge, keyed in the direction it is first met. Shared internal
            // edges may be traversed in either direction, but they occur twice. A boundary edge
            // occurs once and therefore gets a side wall; its key keeps the face's winding.
            Dictionary<(int A, int B), int> edgeCounts = new Dictionary<(int A, int B), int>();
            foreach (int tri in logical)
            {
                // The edges are read from mesh.triangles, which still holds the original indices.
                // The tris list already points the face at the raised copies.
                int[] source = mesh.triangles;
                for (int i = 0; i < 3; i++)
                {
                    int a = source[tri * 3 + i];
                    int b = source[tri * 3 + (i + 1) % 3];
                    // An edge already counted in reverse reuses that key, so an internal edge
                    // counts up to two whichever way each triangle runs it.
                    var key = edgeCounts.ContainsKey((b, a)) ? (b, a) : (a, b);
                    edgeCounts[key] = edgeCounts.TryGetValue(key, out int count) ? count + 1 : 1;
                }
            }
            // Each boundary edge becomes a quad of two triangles between the original edge a-b and
            // its raised copy, wound a to b as the face runs, so each wall faces outward. For a
            // quad face this adds four walls, eight triangles and no new vertices.
            foreach (var pair in edgeCounts.Where(pair => pair.Value == 1))
            {
                int a = pair.Key.A, b = pair.Key.B;
                // These are two triangles, (a, b, b') and (a, b', a'). They span the old edge and
                // its raised copy and reuse existing vertices only.
                tris.AddRange(new[] { a, b, extrudedVertices[b], a, extrudedVertices[b], extrudedVertices[a] });
            }
            // Clear runs first because the new arrays are longer than the old ones. This way the
            // vertex count and the index data are replaced together.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(tris, 0);
            mesh.SetUVs(0, uvs);
            FinishMeshChange(mesh);
            BuildTopologyOverlay();
            // A logical face of exactly two triangles is reported as a quad. Any other count is
            // reported as a polygon.
            Status = logical.Length == 2 ? "Quad face extruded." : "Polygon face extruded.";
        }
        /// <summary>
        /// Resolves the vertices the current selection covers, in this order: explicit vertex
        /// picks, then the single vertex in Vertex mode, then every corner of the selected faces in
        /// Face mode, then selected edges, and last the single edge in SelectedMeshElement. An edge
        /// is a position in the triangle index array, and it runs from that corner to the next one
        /// in its triangle. For example, edge 7 lies in triangle 2 at offset 1 and joins tris[7] to
        /// tris[8], while edge 8 wraps around to join tris[8] to tris[6].
        /// </summary>
        IEnumerable<int> SelectedVertexIndices(Mesh mesh) { if (selectedMeshVertices.Count > 0) return selectedMeshVertices.Where(i => i >= 0 && i < mesh.vertexCount); if (MeshMode == MeshSelectionMode.Vertex) return new[] { Mathf.Clamp(SelectedMeshElement, 0, mesh.vertexCount - 1) }; int[] tris = mesh.triangles; if (MeshMode == MeshSelectionMode.Face) return (selectedMeshFaces.Count > 0 ? selectedMeshFaces : new HashSet<int> { SelectedMeshElement }).SelectMany(face => LogicalFaceTriangles(mesh, face)).Distinct().SelectMany(tri => new[] { tris[tri*3], tris[tri*3+1], tris[tri*3+2] }).Distinct(); if (selectedMeshEdges.Count > 0) return selectedMeshEdges.Where(e => e >= 0 && e < tris.Length).SelectMany(e => { int local = e - e % 3; int edge = e % 3; return new[] { tris[local + edge], tris[local + (edge + 1) % 3] }; }).Distinct(); int tri2 = Mathf.Clamp(SelectedMeshElement, 0, tris.Length - 1); int trianglePart = tri2 - tri2 % 3; int edgePart = tri2 % 3; return new[] { tris[trianglePart + edgePart], tris[trianglePart + (edgePart + 1) % 3] }.Distinct(); }
        /// <summary>
        /// Adds every vertex that sits within 0.001 units of a selected one (squared distance
        /// 0.000001), so split copies at UV or normal seams move with it. Each selected vertex is
        /// checked against all vertices, which costs selected count times vertex count. An empty
        /// selection returns empty.
        /// </summary>
        int[] ConnectedSelectedVertexIndices(Mesh mesh) { int[] selected = SelectedVertexIndices(mesh).Distinct().Where(i => i >= 0 && i < mesh.vertexCount).ToArray(); if (selected.Length == 0) return selected; Vector3[] points = mesh.vertices; HashSet<int> connected = new HashSet<int>(selected); foreach (int selectedIndex in selected) for (int i = 0; i < points.Length; i++) if ((points[i] - points[selectedIndex]).sqrMagnitude <= 0.000001f) connected.Add(i); return connected.ToArray(); }
        /// <summary>
        /// The name is stripped and then suffixed, so it carries " Editable" only once however
        /// often this runs. The picking collider is cleared before it is reassigned so that it
        /// takes up the new shape, as in RefreshMeshCollider.
        /// </summary>
        void FinishMeshChange(Mesh mesh){mesh.name=mesh.name.Replace(" Editable","")+" Editable";mesh.RecalculateBounds();mesh.RecalculateNormals();mesh.RecalculateTangents();RefreshMeshCollider(Selected,mesh);if(editPolyPickingCollider!=null){editPolyPickingCollider.sharedMesh=null;editPolyPickingCollider.sharedMesh=mesh;}UpdateSelectionOutline();BuildTopologyOverlay();}
        /// <summary>
        /// Brings the piece's collider in line with its ColliderMode after its mesh changed. Box
        /// mode keeps an existing BoxCollider as it is. A missing collider of the right kind
        /// replaces every other collider on the piece.
        /// </summary>
        void RefreshMeshCollider(BuildPiece piece, Mesh mesh)
        {
            if (piece.ColliderMode == ObjectColliderMode.None) return;
            if (piece.ColliderMode == ObjectColliderMode.Box)
            {
                if (piece.GetComponent<BoxCollider>() == null)
                {
                    // Unity's Destroy only takes effect at the end of the frame, so the new
                    // collider is added while the old ones are still present.
                    foreach (Collider existing in piece.GetComponents<Collider>()) Destroy(existing);
                    piece.gameObject.AddComponent<BoxCollider>();
                }
                return;
            }
            var collider = piece.GetComponent<MeshCollider>();
            if (collider == null) { foreach (Collider existing in piece.GetComponents<Collider>()) Destroy(existing); collider = piece.gameObject.AddComponent<MeshCollider>(); }
            // Assigning the same sharedMesh instance does not make a
            // MeshCollider recook. Clear and reassign to force the new hull.
            collider.sharedMesh = null;
            collider.sharedMesh = mesh;
        }
        /// <summary>
        /// Projects p onto segment a-b, clamps the result to the segment and measures the distance
        /// to the clamped point. For example, p (1,1,0) against (0,0,0)-(2,0,0) gives t 0.5, the
        /// point (1,0,0) and a distance of 1. A segment shorter than 0.01 is treated as the point
        /// a, which avoids dividing by nearly zero.
        /// </summary>
        static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; float t = ab.sqrMagnitude < .0001f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude); return Vector3.Distance(p, a + ab * t); }

        /// <summary>
        /// Rebuilds a piece's mesh from saved vertex, triangle, UV and color lists. Pieces with no
        /// saved vertices keep whatever mesh they already have.
        /// </summary>
        void ApplySavedEditableMesh(BuildPiece piece, BuildPieceData data)
        {
            if (data == null || data.editedVertices == null || data.editedVertices.Count == 0) return;
            Mesh mesh = new Mesh { name = "Saved Editable Mesh" };
            // Past 65535 vertices 16-bit indices cannot address them all, so 32-bit ones are used.
            if (data.editedVertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Vertices are set before triangles, because Unity rejects triangle indices beyond the
            // current vertex count.
            mesh.SetVertices(data.editedVertices);
            mesh.SetTriangles(data.editedTriangles, 0);
            // UVs and colors are optional, and each is applied only when it has one entry per
            // vertex, as Unity requires.
            if (data.editedUVs != null && data.editedUVs.Count == data.editedVertices.Count) mesh.SetUVs(0, data.editedUVs);
            if (data.editedColors != null && data.editedColors.Count == data.editedVertices.Count) mesh.SetColors(data.editedColors);
            mesh.RecalculateBounds(); mesh.RecalculateNormals(); mesh.RecalculateTangents();
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            RefreshMeshCollider(piece, mesh);
        }

        /// <summary>
        /// Applies a whole-mesh deform with undo. The operation is also handed to the piece through
        /// AddMeshEdit.
        /// </summary>
        public void DeformSelectedMesh(MeshEditOperation operation)
        {
            if (Selected == null) return;
            var filter = Selected.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) { Status = "This object has no editable mesh."; return; }
            RecordUndo();
            ApplyMeshOperation(Selected, operation);
            Selected.AddMeshEdit(operation);
            Status = $"Geometry edited: {operation}. Undo is available.";
            UpdateSelectionOutline();
        }
        /// <summary>
        /// Reshapes each vertex by its height within the mesh bounds, where blend runs from 0 at
        /// the bottom to 1 at the top. The work happens on an instantiated copy, so a mesh shared
        /// with other pieces is left as it was.
        /// </summary>
        void ApplyMeshOperation(BuildPiece piece, MeshEditOperation operation)
        {
            var filter = piece.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            Mesh previous = filter.sharedMesh, mesh = Instantiate(previous); mesh.name = previous.name + " (Edited)";
            Vector3[] vertices = mesh.vertices; Bounds bounds = mesh.bounds;
            // The 0.001 floor stops a flat mesh from dividing by zero. In that case every vertex
            // gets blend 0, or 1 if it sits above the minimum.
            float height = Mathf.Max(.001f, bounds.size.y);
            for (int i = 0; i < vertices.Length; i++) {
                Vector3 v = vertices[i]; float blend = Mathf.Clamp01((v.y - bounds.min.y) / height);
                // Taper scales x and z from 1 at the bottom to 0.45 at the top, so a mid-height
                // vertex gets 0.725. Widen runs from 1 to 1.55. Twist turns each vertex about the
                // local Y axis by up to 35 degrees at the top. Flatten moves y 35% of the way
                // toward the bounds centre at every height.
                if (operation == MeshEditOperation.TaperTop) { float scale = Mathf.Lerp(1, .45f, blend); v.x *= scale; v.z *= scale; }
                else if (operation == MeshEditOperation.WidenTop) { float scale = Mathf.Lerp(1,1.55f,blend); v.x *= scale; v.z *= scale; }
                else if (operation == MeshEditOperation.Twist) { float angle = blend * 35f * Mathf.Deg2Rad; float x = v.x * Mathf.Cos(angle) - v.z * Mathf.Sin(angle); v.z = v.x * Mathf.Sin(angle) + v.z * Mathf.Cos(angle); v.x = x; }
                else if (operation == MeshEditOperation.Flatten) v.y = Mathf.Lerp(v.y, bounds.center.y, .35f);
                vertices[i] = v;
            }
            mesh.vertices = vertices; mesh.RecalculateBounds(); mesh.RecalculateNormals(); mesh.RecalculateTangents(); filter.sharedMesh = mesh;
            // The copy a previous operation made belongs to this piece alone, so it goes now,
            // unless Edit Poly still picks against it.
            if (previous.name.EndsWith(" (Edited)") && (editPolyPickingCollider == null || editPolyPickingCollider.sharedMesh != previous)) Destroy(previous);
            var collider = piece.GetComponent<MeshCollider>();
            // The collider is cleared and reassigned so that it recooks against the new copy.
            if (collider != null) { collider.sharedMesh = null; collider.sharedMesh = mesh; }
        }

        public void ApplyTexture(string textureId)
        {
            if (Selected == null) { Status = "Select a mesh before applying a texture."; return; }
            if (ApplyTexture(Selected, textureId)) Status = textureId + " texture applied.";
        }
        public bool ApplyTextureFile(string path)
        {
            if (Selected == null) { Status = "Select an object before dropping a texture."; return false; }
            // Surrounding quotes are trimmed, because dropped or pasted paths can arrive wrapped
            // in them.
            path = (path ?? "").Trim().Trim('"');
            if (!System.IO.File.Exists(path)) { Status = "Texture file was not found."; return false; }
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg") { Status = "Choose a PNG or JPG texture."; return false; }
            try
            {
                // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
                // image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = System.IO.Path.GetFileNameWithoutExtension(path) };
                texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Bilinear;
                if (!texture.LoadImage(System.IO.File.ReadAllBytes(path))) { Status = "Unity could not read that image."; return false; }
                // The id holds the full path, which lets GetTexture reload the file when the id is
                // not cached. A second drop of the same path replaces the cached texture.
                string id = "Uploaded:" + path;
                textures[id] = texture;
                if (!ApplyTexture(Selected, id)) return false;
                Selected.SetTexture(id);
                Status = $"Dropped {System.IO.Path.GetFileName(path)} onto {Selected.Shape}.";
                return true;
            }
            catch (System.Exception exception) { Status = "Texture import failed: " + exception.Message; return false; }
        }
        /// <summary>
        /// Sets the texture on the piece's first renderer. Because renderer.material gives this
        /// renderer its own material instance, other objects that use the original material do not
        /// change.
        /// </summary>
        bool ApplyTexture(BuildPiece piece, string textureId)
        {
            var renderer = piece.GetComponentInChildren<Renderer>();
            if (renderer == null) { Status = "This object doesn't support textures."; return false; }
            Material material = renderer.material;
            Texture2D texture = GetTexture(textureId);
            material.mainTexture = texture;
            // mainTexture covers the built-in "_MainTex" slot, and "_BaseMap" is set as well for
            // shaders that sample that slot instead.
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            // Road tiles once across and three times along the other axis, so its centre dashes
            // run lengthwise. Every other texture tiles 3 by 3.
            material.mainTextureScale = textureId == "Road" ? new Vector2(1, 3) : new Vector2(3, 3);
            piece.SetTexture(textureId);
            return true;
        }
        /// <summary>
        /// Returns a cached texture, a reloaded upload, or a new procedural 64x64 pattern. Every
        /// result is stored in textures, so each id is built only once.
        /// </summary>
        Texture2D GetTexture(string id)
        {
            if (textures.TryGetValue(id, out Texture2D existing)) return existing;
            // The 9 is the length of the "Uploaded:" prefix, so Substring(9) is the file path. If
            // the file is missing or unreadable, the id falls through to the procedural checker.
            if (id.StartsWith("Uploaded:") && System.IO.File.Exists(id.Substring(9)))
            {
                Texture2D uploaded = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = System.IO.Path.GetFileNameWithoutExtension(id.Substring(9)) };
                uploaded.wrapMode = TextureWrapMode.Repeat; uploaded.filterMode = FilterMode.Bilinear;
                if (uploaded.LoadImage(System.IO.File.ReadAllBytes(id.Substring(9)))) { textures[id] = uploaded; return uploaded; }
            }
            Texture2D texture = new Texture2D(64, 64) { name = "CK " + id };
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Point;
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) texture.SetPixel(x, y, TexturePixel(id, x, y));
            texture.Apply(); textures[id] = texture; return texture;
        }
        /// <summary>
        /// Returns the procedural colour for a pixel. Brick has 2-pixel mortar rows every 16 pixels
        /// and shifts its joints by 8 on alternate rows, so at y 20 the joints fall at x 8, 9, 24
        /// and 25. Stone lines fall every 20 columns and 14 rows. Wood stripes every 12 columns,
        /// bent by a sine wave. Road draws dashes at x 30 to 34 for 13 of every 24 rows. Grass
        /// follows a hashed pattern. Any other id gets an 8-pixel checker.
        /// </summary>
        static Color TexturePixel(string id, int x, int y)
        {
            if (id == "Brick") return y % 16 < 2 || ((x + (y / 16 % 2) * 8) % 16) < 2 ? new Color(.84f,.76f,.68f) : new Color(.68f,.2f,.13f);
            if (id == "Grass") return ((x*7 + y*13) % 17) < 5 ? new Color(.22f,.62f,.24f) : new Color(.32f,.75f,.3f);
            if (id == "Stone") return x % 20 < 2 || y % 14 < 2 ? new Color(.35f,.38f,.42f) : new Color(.58f,.61f,.63f);
            if (id == "Wood") return (x + Mathf.RoundToInt(Mathf.Sin(y*.35f)*3)) % 12 < 3 ? new Color(.42f,.2f,.08f) : new Color(.68f,.38f,.14f);
            if (id == "Road") return Mathf.Abs(x-32) < 3 && y % 24 < 13 ? new Color(1f,.82f,.12f) : new Color(.22f,.23f,.25f);
            return (x/8 + y/8) % 2 != 0 ? new Color(.2f,.65f,1f) : Color.white;
        }

        /// <summary>
        /// Duplicating goes through the clipboard, so it replaces whatever was copied before.
        /// </summary>
        public void DuplicateSelected()
        {
            if (Selected == null) return;
            CopySelection();
            PasteSelection();
            Status = "Duplicated the complete selected asset.";
        }
        /// <summary>
        /// Copies everything a transform would move (the selection with its group and
        /// multi-selection) as piece data, Selected first, so the paste selects its copy.
        /// </summary>
        void CopySelection()
        {
            var pieces = ActiveTransformSelection();
            if (pieces.Count == 0) { Status = "Select an object, then press Ctrl+C to copy it."; return; }
            // The clipboard is cleared only once a selection exists, so an empty copy keeps the
            // previous contents.
            objectClipboard.Clear();
            objectClipboard.AddRange(pieces.Select(piece => piece.Capture()));
            Status = pieces.Count > 1 ? $"Copied {pieces.Count} pieces. Press Ctrl+V to paste them." : "Copied. Press Ctrl+V to paste it.";
        }
        /// <summary>
        /// Re-creates the clipboard as new pieces in one undo step: fresh ids (an id also keeps a
        /// custom model's copied pose), one fresh group id per copied group so the copy is an asset of its
        /// own, and a small offset so it does not hide inside the original. The clipboard entries
        /// keep that offset, so pasting again steps on from the last copy instead of stacking.
        /// </summary>
        void PasteSelection()
        {
            if (objectClipboard.Count == 0) { Status = "Nothing to paste. Select an object and press Ctrl+C first."; return; }
            RecordUndo();
            var groups = new Dictionary<string, string>();
            var pasted = new List<BuildPiece>();
            // Each Add in the loop would otherwise record its own undo step. The snapshot taken
            // above is the single step for the whole paste.
            suppressHistory = true;
            foreach (var data in objectClipboard)
            {
                data.id = System.Guid.NewGuid().ToString("N");
                data.position += new Vector3(1f, 0f, 1f);
                if (!string.IsNullOrEmpty(data.groupId))
                {
                    // Pieces from the same source group map to one shared new group id, and pieces
                    // from different source groups get different ones.
                    if (!groups.TryGetValue(data.groupId, out string copyGroup)) groups[data.groupId] = copyGroup = System.Guid.NewGuid().ToString("N");
                    data.groupId = copyGroup;
                }
                var piece = Add(data.shape, null, data, false);
                if (piece != null) pasted.Add(piece);
            }
            suppressHistory = false;
            if (pasted.Count == 0) return;
            Select(pasted[0]);
            // The first pasted piece is the primary selection, and the rest of the copy joins the
            // multi-selection, so a transform moves it all together.
            if (pasted.Count > 1) multiSelection.AddRange(pasted);
            Status = pasted.Count > 1 ? $"Pasted a copy of {pasted.Count} pieces." : "Pasted a copy.";
        }
        public void SelectAndFramePiece(BuildPiece piece)
        {
            if (piece == null) return;
            Select(piece);
            FrameSelected();
        }
        public void RemoveWorldPiece(BuildPiece piece)
        {
            if (piece == null) return;
            Select(piece);
            // The quick-play marker reference is cleared before its piece is destroyed.
            if (quickPlayMarker == piece) quickPlayMarker = null;
            DeleteSelected();
        }
        public void DeleteSelected()
        {
            if (Selected == null) return;
            RecordUndo();
            // The list is copied first because the multi-selection it draws on is cleared on the
            // next line.
            var pieces = ActiveTransformSelection().ToList();
            ClearMultiSelectionVisuals(); multiSelection.Clear();
            foreach (var piece in pieces)
            {
                Pieces.Remove(piece);
                Destroy(piece.gameObject);
            }
            Selected = null;
            // The outline, light and gizmo belong to the deleted selection and are destroyed along
            // with it.
            if (selectionOutline != null) Destroy(selectionOutline.gameObject);
            if (selectionLight != null) Destroy(selectionLight.gameObject);
            if (transformGizmo != null) Destroy(transformGizmo);
            Status = pieces.Count > 1 ? $"Removed grouped asset ({pieces.Count} pieces)." : "Object removed.";
        }
        /// <summary>
        /// Splits the selected piece's group into separate pieces, in one undo step. They stay
        /// where they are, and the selected one stays selected, now on its own.
        /// </summary>
        public void UngroupSelected()
        {
            if (!CanUngroupSelected) return;
            RecordUndo();
            string group = Selected.GroupId;
            // Null entries are skipped, since Pieces can still hold destroyed objects, which
            // compare equal to null in Unity.
            var members = Pieces.Where(piece => piece != null && piece.GroupId == group).ToList();
            foreach (var piece in members) piece.SetGroup(null);
            Status = $"Ungrouped {members.Count} pieces. Each one now moves on its own.";
        }

        /// <summary>
        /// What the stats overlay (KingdomUI.8) shows. TriangleCount is a uint because
        /// Mesh.GetIndexCount counts in uint.
        /// </summary>
        public struct WorldStats { public int ObjectCount, GrassPatchCount, VertexCount; public uint TriangleCount; }

        /// <summary>
        /// Writes the current world through saves, including camera pose, environment and an
        /// optional identity, and reports the piece and logic counts.
        /// </summary>
        public void Save(string creator = null, ApplicationIdentity identity = null)
        {
            saves.Save(CurrentWorldId, CurrentWorldName, CurrentWorldDescription, CurrentWorldCategory, creator,
                WorldWidth, WorldDepth, GroundCenter,
                groundStyle, Visibility, Pieces, LogicNodes, cameraFocus, yaw, pitch, distance, Environment, identity);
            Status = $"{CurrentWorldName} saved ({Pieces.Count} pieces, {LogicNodes.Count} logic icons, {Visibility}).";
        }

        public Texture2D LoadWorldThumbnail(string id) => saves.LoadThumbnail(id);

        /// <summary>
        /// Totals objects, grass patches, vertices and triangles across live pieces. Pieces without
        /// a MeshFilter or a mesh still count as objects.
        /// </summary>
        public WorldStats GetWorldStats()
        {
            WorldStats stats = default;
            foreach (var piece in Pieces)
            {
                if (piece == null) continue;
                stats.ObjectCount++;
                if (piece.ModelSourcePath == ProceduralGrassMarker) stats.GrassPatchCount++;
                var filter = piece.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                stats.VertexCount += mesh.vertexCount;
                // The triangle count is taken from index counts in unsigned arithmetic. For
                // example, a cube with 36 indices in one submesh adds 12.
                for (int i = 0; i < mesh.subMeshCount; i++) stats.TriangleCount += mesh.GetIndexCount(i) / 3U;
            }
            return stats;
        }

        /// <summary>
        /// Renders the world camera into a temporary target and reads it back as PNG bytes. The
        /// camera target and the active render texture are restored afterwards, and both temporary
        /// textures are released.
        /// </summary>
        public byte[] CaptureThumbnailPng(int width = 480, int height = 270)
        {
            RenderTexture target = RenderTexture.GetTemporary(width, height, 24);
            RenderTexture previousTarget = worldCamera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            worldCamera.targetTexture = target;
            worldCamera.Render();
            // ReadPixels copies from RenderTexture.active, so the target has to be active before
            // the read.
            RenderTexture.active = target;
            Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            image.Apply();
            worldCamera.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(target);
            byte[] png = image.EncodeToPNG();
            Destroy(image);
            return png;
        }

        public void Publish(string creator, string description, string category, ApplicationIdentity identity = null)
        {
            // Visibility is set to Public before Save, so the saved world is stored as public. The
            // thumbnail is written first, under the same world id.
            SetWorldMetadata(description, category);
            Visibility = WorldVisibility.Public;
            saves.SaveThumbnail(CurrentWorldId, CaptureThumbnailPng());
            Save(creator, identity);
            Status = $"{CurrentWorldName} published! Everyone can find it in Explore.";
        }

        /// <summary>
        /// Builds a complete WorldData for saving and for undo snapshots, with metadata, camera, a
        /// save time, every live piece and a clone of each logic node.
        /// </summary>
        public WorldData CaptureWorldData(string creator)
        {
            var data = new WorldData { id=CurrentWorldId,worldName=CurrentWorldName,description=CurrentWorldDescription,category=CurrentWorldCategory,creator=creator??"",worldSize=WorldSize,worldWidth=WorldWidth,worldDepth=WorldDepth, groundCenter=GroundCenter,groundStyle=groundStyle,visibility=Visibility,savedAt=System.DateTime.UtcNow.ToString("O"),cameraFocus=cameraFocus,cameraYaw=yaw,cameraPitch=pitch,cameraDistance=distance,environment=Environment.Clone() };
            foreach (var piece in Pieces.Where(piece => piece != null)) data.pieces.Add(piece.Capture());
            foreach (var node in LogicNodes) data.logicNodes.Add(node.Clone());
            return data;
        }
        public string ExportSessionWorld()
        {
            // Unlike CaptureWorldData, this leaves out the description, category, creator, save
            // time and camera pose, and sends only what a visitor needs to rebuild the scene.
            var data = new WorldData { id = CurrentWorldId, worldName = CurrentWorldName, worldSize = WorldSize, worldWidth=WorldWidth,worldDepth=WorldDepth, groundCenter = GroundCenter, groundStyle = groundStyle, visibility = Visibility, environment = Environment.Clone() };
            foreach (var piece in Pieces.Where(piece => piece != null)) data.pieces.Add(piece.Capture());
            foreach (var node in LogicNodes) data.logicNodes.Add(node.Clone());
            return JsonUtility.ToJson(data);
        }
        public bool ImportSessionWorld(string json)
        {
            try
            {
                var data = JsonUtility.FromJson<WorldData>(json); if (data == null) return false;
                // The visit gets its own "session-" id and a "(Visit)" name, so it does not take
                // the source world's id as its own.
                Clear(); CurrentWorldId = "session-" + System.Guid.NewGuid().ToString("N"); CurrentWorldName = data.worldName + " (Visit)"; Visibility = data.visibility; GroundCenter = data.groundCenter; groundStyle = data.groundStyle; SetWorldDimensions(SavedWidth(data),SavedDepth(data)); ApplyEnvironmentSettings(data.environment);
                LogicNodes.Clear();
                if (data.logicNodes != null) LogicNodes.AddRange(data.logicNodes.Where(node => node != null).Select(node => node.Clone()));
                // History is emptied after the load, so undo cannot step back into the world that
                // was open before.
                suppressHistory = true; foreach (var pieceData in data.pieces ?? new List<BuildPieceData>()) Add(pieceData.shape, default, pieceData, true); suppressHistory = false; undoHistory.Clear(); redoHistory.Clear();
                Status = $"Joined {data.worldName} — {Pieces.Count} shared pieces loaded.";
                return true;
            }
            catch (System.Exception exception) { suppressHistory = false; Status = "Could not load shared world: " + exception.Message; return false; }
        }
        /// <summary>
        /// Replaces ground, size, logic and pieces with a peer's state, keeping this world's id,
        /// name, visibility and environment. It sets no status, and any exception just returns
        /// false.
        /// </summary>
        public bool ApplyRemoteWorldSync(string json)
        {
            try
            {
                var data = JsonUtility.FromJson<WorldData>(json); if (data == null) return false;
                Clear(); GroundCenter = data.groundCenter; groundStyle = data.groundStyle; SetWorldDimensions(SavedWidth(data),SavedDepth(data));
                LogicNodes.Clear();
                if (data.logicNodes != null) LogicNodes.AddRange(data.logicNodes.Where(node => node != null).Select(node => node.Clone()));
                suppressHistory = true; foreach (var pieceData in data.pieces ?? new List<BuildPieceData>()) Add(pieceData.shape, default, pieceData, true); suppressHistory = false; undoHistory.Clear(); redoHistory.Clear();
                return true;
            }
            catch (System.Exception) { suppressHistory = false; return false; }
        }

        /// <summary>
        /// Takes the undo snapshot before an edit: the whole world as it is now. A new edit makes
        /// the redo steps meaningless, so they are dropped. Bulk builds set suppressHistory so that
        /// their many Add calls make one step (or none, for a load).
        /// </summary>
        void RecordUndo()
        {
            if (suppressHistory) return;
            // Every recorded edit is a new version of the world, which a shared session sends on.
            WorldVersion++;
            undoHistory.Push(CaptureWorldData(null));
            redoHistory.Clear();
            // Stack<T> only drops from the top, so past the cap the newest MaxUndoSnapshots are
            // kept and pushed back oldest first, which lets the oldest step fall away.
            if (undoHistory.Count > MaxUndoSnapshots)
            {
                // For example, with a cap of 3 and stack S4, S3, S2, S1 from the top, Take gives
                // S4, S3, S2, Reverse gives S2, S3, S4, and pushing them back leaves S4 on top and
                // drops S1.
                var newest = undoHistory.Take(MaxUndoSnapshots).Reverse().ToList();
                undoHistory.Clear();
                newest.ForEach(undoHistory.Push);
            }
        }

        public void Undo() { if (StepHistory(undoHistory, redoHistory)) Status = "Undid the last change. Ctrl+Y redoes it."; }

        public void Redo() { if (StepHistory(redoHistory, undoHistory)) Status = "Redid the change. Ctrl+Z undoes it again."; }

        /// <summary>
        /// Moves the world one step through history: the current world goes onto the other stack
        /// and the popped snapshot is rebuilt. A playtest is refused, because it moves, hides and
        /// carries pieces, and rebuilding under it would bake that play state into history.
        /// </summary>
        bool StepHistory(Stack<WorldData> from, Stack<WorldData> to)
        {
            if (IsPlaytesting) { Status = "Stop the playtest before undoing or redoing."; return false; }
            if (from.Count == 0) { Status = from == undoHistory ? "Nothing to undo yet." : "Nothing to redo."; return false; }
            // The current world is pushed before the restore, so that the opposite command can
            // return to it.
            to.Push(CaptureWorldData(null));
            RestoreWorldSnapshot(from.Pop());
            // Each step counts as a new world version, in the same way as a recorded edit.
            WorldVersion++;
            return true;
        }

        /// <summary>
        /// Rebuilds the ground, logic and pieces of a snapshot the way ApplyRemoteWorldSync does,
        /// keeping the world's id, name, environment and camera. Visibility is view state, not an
        /// edit: pieces hidden now (Scene Manager eye, Isolated Modelling) stay hidden. A rebuilt
        /// piece keeps its id, so the selection and Edit Poly come back on the same piece.
        /// </summary>
        void RestoreWorldSnapshot(WorldData data)
        {
            // The id, modes and visibility are read before Clear, because Clear destroys the
            // pieces they come from.
            string selectedId = Selected != null ? Selected.Id : null;
            bool editPoly = EditPolyEnabled, fourViews = FourViewportMode;
            var hidden = new HashSet<string>(Pieces.Where(p => p != null && !p.gameObject.activeSelf).Select(p => p.Id));
            var isolated = modellingVisibility.Where(item => item.Key != null).ToDictionary(item => item.Key.Id, item => item.Value);
            Clear(); GroundCenter = data.groundCenter; groundStyle = data.groundStyle; SetWorldDimensions(SavedWidth(data), SavedDepth(data));
            LogicNodes.Clear(); LogicNodes.AddRange(data.logicNodes.Select(node => node.Clone()));
            // Snapshot pieces are re-added with history suppressed, so a restore never records an
            // undo step of its own.
            suppressHistory = true; foreach (var pieceData in data.pieces) Add(pieceData.shape, null, pieceData, false); suppressHistory = false;
            modellingVisibility.Clear();
            foreach (var piece in Pieces.Where(p => p != null))
            {
                if (isolated.TryGetValue(piece.Id, out bool visible)) modellingVisibility[piece] = visible;
                if (hidden.Contains(piece.Id)) piece.gameObject.SetActive(false);
            }
            // If no rebuilt piece has the old id, FirstOrDefault returns null, and the selection
            // stays empty.
            Select(Pieces.FirstOrDefault(p => p != null && p.Id == selectedId));
            // Edit Poly is turned back on only when a piece is selected again, and the
            // four-viewport layout only inside it.
            if (editPoly && Selected != null) { SetEditPoly(true); if (fourViews) SetFourViewportMode(true); }
        }

        /// <summary>
        /// Empties the world before a load, a new world or an undo step: every piece is destroyed,
        /// and the selection, multi-selection and the grass blades kept per piece go with them. A
        /// gizmo drag ends too, since its start poses belong to the old pieces.
        /// </summary>
        void Clear()
        {
            // The selection is dropped while the pieces still exist. The gizmo flag is reset so
            // that a drag cannot continue onto destroyed pieces.
            Select(null);
            gizmoAxisDragging = false;
            foreach (var piece in Pieces) if (piece != null) Destroy(piece.gameObject);
            // Destroy takes effect at the end of the frame, but the list is cleared at once, so
            // the code that follows already sees an empty world.
            Pieces.Clear();
            grassBladeCache.Clear();
        }
    }
}
