/*
 * Builds editable island meshes from world-space outlines, places 3D text pieces and catalog
 * models, and supplies thumbnails for the model catalog. An island outline is centred on the mean
 * of its points, ear-clipped into a top cap at height 0.5, and wrapped with side walls down to 0.
 * It is returned with a base position of y = -0.47, so the top face ends up at 0.03 in world
 * height. A text piece keeps its text, size, depth and colour in one marker-prefixed source
 * string, which Create3DTextPiece parses both for new text and for saved piece data. Thumbnails
 * come from caches keyed by resource path, and an uncached model is queued once while a
 * placeholder is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Expects at least three outline points. The centroid is the plain mean of the points, not
        /// the area centroid, and the input y values are dropped because the mesh is rebuilt flat
        /// on the XZ plane.
        /// </summary>
        private Mesh BuildIslandMesh(List<Vector3> worldPoints, out Vector3 basePosition)
        {
            int n = worldPoints.Count;
            Vector3 centroid = Vector3.zero;
            foreach (Vector3 p in worldPoints) centroid += p;
            centroid /= n;

            // Local X/Y here are world X/Z shifted so the centroid is the origin, which lets the
            // mesh be placed later by basePosition alone.
            List<Vector2> local = worldPoints.Select(p => new Vector2(p.x - centroid.x, p.z - centroid.z)).ToList();
            List<Vector3> vertices = new(); List<Vector2> uvs = new(); List<int> triangles = new();
            List<int> top = TriangulatePolygon(local);
            // Each cap triangle is raised to y = 0.5, and its UVs are the local coordinates
            // divided by 4, so the texture repeats every 4 units. The winding is forced to face up
            // whatever the outline's direction.
            for (int i = 0; i < top.Count; i += 3)
            {
                Vector2 a = local[top[i]], b = local[top[i + 1]], c = local[top[i + 2]];
                Vector3 a3 = new(a.x, 0.5f, a.y), b3 = new(b.x, 0.5f, b.y), c3 = new(c.x, 0.5f, c.y);
                AddTriangleOriented(vertices, uvs, triangles, a3, b3, c3, Vector3.up, a / 4f, b / 4f, c / 4f);
            }
            for (int i = 0; i < n; i++)
            {
                // The wrap to 0 closes the outline with a wall from the last point back to the
                // first.
                int j = (i + 1) % n;
                Vector2 a = local[i], b = local[j];
                Vector3 a3 = new(a.x, 0.5f, a.y), b3 = new(b.x, 0.5f, b.y), a0 = new(a.x, 0, a.y), b0 = new(b.x, 0, b.y);
                // The edge is rotated a quarter turn to get a side normal. It is flipped when it
                // points toward the centroid, judged by its dot with the edge midpoint. For
                // example, the edge (1,0)→(0,1) gives normal (1,1) and midpoint (0.5,0.5); the dot
                // is 1, so the normal is kept.
                Vector2 edge = b - a; Vector2 normal2 = new(edge.y, -edge.x); Vector2 mid = (a + b) * .5f;
                if (Vector2.Dot(normal2, mid) < 0) normal2 = -normal2;
                Vector3 normal = new Vector3(normal2.x, 0, normal2.y).normalized;
                // U advances a fixed 0.8 per edge whatever the edge length, and V runs from 1 at
                // the top to 0 at the bottom.
                float u0 = i * .8f, u1 = (i + 1) * .8f;
                // Two triangles make each wall quad: top-left, top-right, bottom-left, then
                // top-right, bottom-right, bottom-left.
                AddTriangleOriented(vertices, uvs, triangles, a3, b3, a0, normal, new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u0, 0));
                AddTriangleOriented(vertices, uvs, triangles, b3, b0, a0, normal, new Vector2(u1, 1), new Vector2(u1, 0), new Vector2(u0, 0));
            }
            Mesh mesh = new() { name = "Island Editable" };
            // Large imported-map outlines can exceed the 16-bit index range, so
            // those islands use 32-bit indices.
            if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Every triangle has its own three vertices, so RecalculateNormals gives flat faces.
            // For n points that is 3(n−2) + 6n vertices, so n = 7300 gives 65,694 and takes the
            // 32-bit index path.
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.SetUVs(0, uvs);
            mesh.RecalculateBounds(); mesh.RecalculateNormals(); mesh.RecalculateTangents();
            basePosition = new Vector3(centroid.x, -.47f, centroid.z);
            return mesh;
        }

        /// <summary>
        /// Builds a single 0.01-unit triangle under the same mesh name as a real island.
        /// </summary>
        private static Mesh BuildIslandPlaceholderMesh()
        {
            Mesh mesh = new() { name = "Island Editable" };
            mesh.SetVertices(new List<Vector3> { Vector3.zero, Vector3.right * .01f, Vector3.forward * .01f });
            mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Appends three new vertices and indices. When the cross product of the edges opposes
        /// desiredNormal, b and c are swapped together with their UVs, so the stored winding agrees
        /// with the requested facing.
        /// </summary>
        private static void AddTriangleOriented(List<Vector3> vertices, List<Vector2> uvs, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 desiredNormal, Vector2 uvA, Vector2 uvB, Vector2 uvC)
        {
            Vector3 actualNormal = Vector3.Cross(b - a, c - a);
            int index = vertices.Count;
            if (Vector3.Dot(actualNormal, desiredNormal) < 0)
            {
                vertices.Add(a); vertices.Add(c); vertices.Add(b);
                uvs.Add(uvA); uvs.Add(uvC); uvs.Add(uvB);
            }
            else
            {
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uvs.Add(uvA); uvs.Add(uvB); uvs.Add(uvC);
            }
            triangles.Add(index); triangles.Add(index + 1); triangles.Add(index + 2);
        }

        /// <summary>
        /// Ear clipping that returns index triples into the original polygon list. Fewer than three
        /// points give an empty list, and exactly three give one triangle. The guard caps the
        /// passes at n² + 16, and a pass that finds no ear stops the loop with the triangles
        /// collected so far.
        /// </summary>
        private static List<int> TriangulatePolygon(List<Vector2> polygon)
        {
            int n = polygon.Count; List<int> indices = new List<int>(n);
            for (int i = 0; i < n; i++) indices.Add(i);
            // A negative signed area means clockwise order. Reversing the indices makes the walk
            // counter-clockwise, so a convex ear always has a positive cross product.
            if (SignedArea(polygon) < 0) indices.Reverse();
            List<int> tris = new(); int guard = 0;
            while (indices.Count > 3 && guard++ < n * n + 16)
            {
                bool clipped = false;
                for (int k = 0; k < indices.Count; k++)
                {
                    int ip = indices[(k - 1 + indices.Count) % indices.Count], i = indices[k], inext = indices[(k + 1) % indices.Count];
                    Vector2 a = polygon[ip], b = polygon[i], c = polygon[inext];
                    // Reflex and collinear corners (cross ≤ 0) cannot be ears.
                    if (Cross(b - a, c - a) <= 0) continue;
                    bool contains = false;
                    for (int m = 0; m < indices.Count; m++)
                    {
                        int other = indices[m]; if (other == ip || other == i || other == inext) continue;
                        // Points on an edge count as inside, so a vertex that touches the
                        // candidate ear also blocks it.
                        if (PointInTriangle(polygon[other], a, b, c)) { contains = true; break; }
                    }
                    if (contains) continue;
                    // The ear tip is removed and the scan restarts from the first remaining
                    // vertex.
                    tris.Add(ip); tris.Add(i); tris.Add(inext); indices.RemoveAt(k); clipped = true; break;
                }
                if (!clipped) break;
            }
            // The last three remaining vertices form the final triangle.
            if (indices.Count == 3) { tris.Add(indices[0]); tris.Add(indices[1]); tris.Add(indices[2]); }
            return tris;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise order. For example, the square
        /// (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, for an area of 1.
        /// </summary>
        private static float SignedArea(List<Vector2> polygon)
        {
            float area = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return area * .5f;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// Returns true when the three edge signs never disagree, so zero results (points on an
        /// edge or vertex) count as inside.
        /// </summary>
        private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float s1 = Cross(b - a, p - a), s2 = Cross(c - b, p - b), s3 = Cross(a - c, p - c);
            bool hasNeg = s1 < 0 || s2 < 0 || s3 < 0, hasPos = s1 > 0 || s2 > 0 || s3 > 0;
            return !(hasNeg && hasPos);
        }
        /// <summary>
        /// Blank text only sets a status message and records no undo step. Otherwise the text is
        /// escaped, so a '|' in it becomes %7C and cannot break the '|'-separated fields of the
        /// source string.
        /// </summary>
        public BuildPiece Add3DText(string text, float fontSize = 5f, float depth = .18f)
        {
            if (string.IsNullOrWhiteSpace(text)) { Status = "Enter some text first."; return null; }
            RecordUndo();
            string source = Text3DMarker + Uri.EscapeDataString(text.Trim()) + "|" + fontSize.ToString(CultureInfo.InvariantCulture) + "|" + depth.ToString(CultureInfo.InvariantCulture) + "|" + ColorUtility.ToHtmlStringRGBA(PaintColor);
            return Create3DTextPiece(source, null, true);
        }

        private BuildPiece Create3DTextPiece(string source, BuildPieceData data, bool select)
        {
            // A missing or unparsable field falls back to size 5, depth 0.18 and the current
            // PaintColor.
            string[] parts = source.Substring(Text3DMarker.Length).Split('|');
            string spokenText = Uri.UnescapeDataString(parts[0]);
            float fontSize = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedSize) ? parsedSize : 5f;
            float depth = parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedDepth) ? parsedDepth : .18f;
            Color color = parts.Length > 3 && ColorUtility.TryParseHtmlString("#" + parts[3], out Color parsedColor) ? parsedColor : PaintColor;

            GameObject root = new GameObject("3D Text — " + spokenText);
            root.transform.SetParent(pieceRoot);
            // Saved data restores position, rotation and scale. New text is placed at the camera
            // focus, 0.6 above the ground.
            root.transform.position = data != null ? data.position : new Vector3(cameraFocus.x, .6f, cameraFocus.z);
            if (data != null) root.transform.rotation = Quaternion.Euler(data.rotation);
            else
            {
                // New text faces the camera horizontally, so its +z (where the depth copies stack
                // behind the face) points away from the camera. If the camera is straight overhead,
                // the flattened vector is near zero, so it falls back to the camera's forward
                // direction and then to world forward.
                Vector3 facing = worldCamera.transform.position - root.transform.position;
                facing.y = 0;
                if (facing.sqrMagnitude < .0001f) { facing = -worldCamera.transform.forward; facing.y = 0; }
                if (facing.sqrMagnitude < .0001f) facing = Vector3.forward;
                // Looking along −facing makes local +z point away from the camera, which is where
                // the depth layers stack.
                root.transform.rotation = Quaternion.LookRotation(-facing.normalized, Vector3.up);
            }
            root.transform.localScale = data != null ? data.scale : Vector3.one;

            // Depth is built from stacked copies of the text, darker behind the face.
            TMP_FontAsset font = TMP_Settings.defaultFontAsset ?? Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            if (font == null) { Destroy(root); Status = "3D Text needs a TextMesh Pro font asset. Import TMP Essential Resources, then try again."; return null; }
            const float layerSpacing = .025f;
            // For example, depth 0.18 gives ceil(7.2) = 8 layers, the last at z = 0.175, while
            // depth 1 gives 40, clamped to 24.
            int layerCount = Mathf.Clamp(Mathf.CeilToInt(depth / layerSpacing), 2, 24);
            // Layers are built from back to front, and layer 0 is the face at z = 0.
            for (int layer = layerCount - 1; layer >= 0; layer--)
            {
                GameObject textObject = new GameObject(layer == 0 ? "Text Face" : "Text Depth " + layer);
                textObject.transform.SetParent(root.transform, false);
                textObject.transform.localPosition = new Vector3(0, 0, layer * layerSpacing);
                TextMeshPro textMesh = textObject.AddComponent<TextMeshPro>();
                textMesh.font = font;
                textMesh.text = spokenText;
                textMesh.fontSize = fontSize;
                textMesh.alignment = TextAlignmentOptions.Center;
                // Depth layers use the colour blended 48% toward black, which shades the sides.
                textMesh.color = layer == 0 ? color : Color.Lerp(color, Color.black, .48f);
                textMesh.textWrappingMode = TextWrappingModes.NoWrap;
                textMesh.overflowMode = TextOverflowModes.Overflow;
                textMesh.enableAutoSizing = false;
                textMesh.raycastTarget = false;
                // Builds the text geometry at once instead of waiting for the next update.
                textMesh.ForceMeshUpdate(true, true);
                MeshRenderer renderer = textObject.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    // The face gets the higher sorting order, so it draws over the depth copies.
                    renderer.sortingOrder = layer == 0 ? 2 : 1;
                }
            }

            // The collider size is estimated from the text length and font size.
            float collisionWidth = Mathf.Max(.6f, spokenText.Length * fontSize * .105f);
            // For example, "Hello" at size 5 gives width 5 × 5 × 0.105 = 2.625 and height
            // max(0.35, 1.1) = 1.1. The centre offsets put the box from y = 0 up to that height
            // and from z = 0 back to the text depth.
            float collisionHeight = Mathf.Max(.35f, fontSize * .22f);
            BoxCollider solidCollider = root.AddComponent<BoxCollider>();
            solidCollider.center = new Vector3(0, collisionHeight * .5f, depth * .5f);
            solidCollider.size = new Vector3(collisionWidth, collisionHeight, Mathf.Max(.08f, depth));

            BuildPiece piece = root.AddComponent<BuildPiece>();
            // The source string is stored on the piece, so the same text can be rebuilt from it
            // later. A new piece passes a null id.
            piece.Initialize(BuildShape.CustomModel, data != null ? data.id : null, GameBehavior.None, null, source, null, ObjectColliderMode.Box);
            Pieces.Add(piece);
            if (select) Select(piece);
            Status = "Added 3D text: " + spokenText + ". Use W / E / R or open 3D Model to position it.";
            return piece;
        }

        /// <summary>
        /// Entries are handled in order: road tool, city asset, paths without the full-prefab
        /// prefix, then full prefabs. For a city asset the current selection is returned.
        /// </summary>
        public BuildPiece ImportCatalogModel(ModelCatalogEntry entry)
        {
            // The road spline entry toggles the road tool instead of placing a model.
            if (entry.IsRoadSplineTool)
            {
                ToggleRoadSpine();
                return null;
            }

            // City assets are placed through the city asset path.
            if (entry.CityAsset.HasValue)
            {
                AddCityAsset(entry.CityAsset.Value);
                return Selected;
            }

            // New models spawn at ground level under the camera focus.
            Vector3 spawnPosition = new Vector3(cameraFocus.x, 0, cameraFocus.z);
            BuildPiece piece;
            if (!entry.ResourcePath.StartsWith(FullPrefabResourcePrefix))
            {
                // Only entries explicitly marked as an effect prefab become effect
                // pieces; everything else is loaded as an editable custom model.
                piece = entry.IsEffectPrefab
                    ? AddEffectPropPiece(entry.ResourcePath, spawnPosition, Guid.NewGuid().ToString("N"))
                    : AddResourceModelPiece(entry.ResourcePath, spawnPosition, Guid.NewGuid().ToString("N"), entry.TargetHeight, entry.RandomizeYaw, entry.AutoOrient, entry.RotationCorrection, entry.DefinitionId);
            }
            else
            {
                const BuildShape shape = BuildShape.CustomModel;
                // Full prefabs go through the general Add path with a data record that carries the
                // source path and definition id.
                BuildPieceData data = new BuildPieceData { shape = shape, position = spawnPosition, scale = Vector3.one, rotation = Vector3.zero, modelSourcePath = entry.ResourcePath, definitionId = entry.DefinitionId };
                piece = Add(shape, null, data, true);
            }

            // A null piece leaves the status untouched.
            if (piece != null)
            {
                Status = "Added " + entry.Name + " from the Model Browser. Select it and use W / E / R to customize it.";
            }
            return piece;
        }

        public Texture2D GetModelThumbnail(ModelCatalogEntry entry)
        {
            // A cached texture that compares equal to null is not used, and the entry is rebuilt
            // below.
            if (modelThumbnailCache.TryGetValue(entry.ResourcePath, out Texture2D cached) && cached != null)
                return cached;

            // City assets, the road tool and full prefabs keep a fixed placeholder image.
            if (entry.CityAsset.HasValue || entry.IsRoadSplineTool || entry.ResourcePath.StartsWith(FullPrefabResourcePrefix))
                return modelThumbnailCache[entry.ResourcePath] = CatalogPlaceholder(entry);

            // Effects share one generated image; other models get a placeholder
            // while their thumbnail request waits in the queue.
            if (entry.IsEffectPrefab)
                return modelThumbnailCache[entry.ResourcePath] = EffectThumbnailPlaceholder();

            // HashSet.Add returns false for a path that is already queued, so each model is queued
            // only once.
            if (queuedThumbnailPaths.Add(entry.ResourcePath)) pendingThumbnailRequests.Enqueue(entry);
            // Placeholders live in their own cache, so they stay apart from the model thumbnail
            // cache.
            if (!modelThumbnailPlaceholderCache.TryGetValue(entry.ResourcePath, out Texture2D placeholder) || placeholder == null)
            {
                placeholder = CatalogPlaceholder(entry);
                modelThumbnailPlaceholderCache[entry.ResourcePath] = placeholder;
            }
            return placeholder;
        }

        /// <summary>
        /// The texture is built on the first call, kept in a static field, and shared by all effect
        /// entries.
        /// </summary>
        private static Texture2D EffectThumbnailPlaceholder()
        {
            if (cachedEffectThumbnail != null) return cachedEffectThumbnail;
            var texture = new Texture2D(128, 128, TextureFormat.RGB24, false) { name = "Effect Thumbnail Placeholder" };
            // A plain vertical gradient, not a render of the prefab.
            var top = new Color(0.42f, 0.78f, 0.95f);
            var bottom = new Color(0.14f, 0.42f, 0.68f);
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                // Row 0 is the bottom of a Unity texture, so the colour runs from the darker
                // bottom tone up to the lighter top tone.
                var rowColor = Color.Lerp(bottom, top, y / 127f);
                for (int x = 0; x < 128; x++) pixels[y * 128 + x] = rowColor;
            }
            texture.SetPixels(pixels);
            texture.Apply();
            cachedEffectThumbnail = texture;
            return cachedEffectThumbnail;
        }
    }
}
