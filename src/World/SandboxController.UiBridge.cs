/*
 * Builds the sandbox's drawn geometry and manages several editing modes. Road control points are
 * turned into a Catmull-Rom curve, which feeds a world-space guide line with sphere markers and a
 * ribbon mesh that is either solid or dashed. Isolated Modelling saves every piece's active state
 * in modellingVisibility on entry, hides the rest, and puts the saved states back on exit. The
 * terrain brush copies the selected terrain mesh once when opened, then each held-button frame
 * edits that copy's heights or colour weights, recording undo once per stroke. The Water Pen
 * collects clicked points on a horizontal plane, previews them as a smoothed loop, and finally
 * triangulates and subdivides them into a new water piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace TorreTor.World
{
    public sealed partial class SandboxController
    {
        /// <summary>
        /// Samples a uniform Catmull-Rom curve through every control point. At the ends the
        /// neighbour index is clamped, so the first segment uses p0 = p1 and the last uses p3 = p2.
        /// Each segment yields samples for t in [0, 1), and the last control is appended once at
        /// the end, so the curve starts and ends exactly on the controls. One control gives just
        /// that point. An empty list throws on the final index.
        /// </summary>
        static List<Vector3> SampleCurvedRoad(List<Vector3> controls)
        {
            var result = new List<Vector3>();
            for (var i = 0; i < controls.Count - 1; i++)
            {
                var p0 = controls[Mathf.Max(0, i - 1)];
                var p1 = controls[i];
                var p2 = controls[i + 1];
                var p3 = controls[Mathf.Min(controls.Count - 1, i + 2)];
                // Sample density is about four per unit of segment length, never below ten. For
                // example, a 5.2-unit segment gives ceil(20.8) = 21 samples, while a 1-unit
                // segment gives 4, which is raised to 10.
                var steps = Mathf.Max(10, Mathf.CeilToInt(Vector3.Distance(p1, p2) * 4));
                for (var step = 0; step < steps; step++)
                {
                    var t = step / (float)steps;
                    var tt = t * t;
                    var ttt = tt * t;
                    // Cubic Catmull-Rom polynomial in t. At t = 0 it reduces to p1, and as t
                    // approaches 1 it approaches p2, so consecutive segments join.
                    result.Add(0.5f * (
                        (2f * p1) +
                        (-p0 + p2) * t +
                        (2f * p0 - 5f * p1 + 4f * p2 - p3) * tt +
                        (-p0 + 3f * p1 - 3f * p2 + p3) * ttt));
                }
            }
            result.Add(controls[controls.Count - 1]);
            return result;
        }

        /// <summary>
        /// Extrudes the sample path sideways by halfWidth on each side into a flat ribbon whose
        /// vertices are relative to origin. The solid path shares two vertices per sample across
        /// the whole strip. The dashed path emits a separate four-vertex quad for each kept
        /// segment, so dashes never share vertices.
        /// </summary>
        static Mesh BuildRoadRibbon(List<Vector3> samples, Vector3 origin, float halfWidth, bool dashed)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var accumulatedLength = 0f;
            if (!dashed)
            {
                for (var i = 0; i < samples.Count; i++)
                {
                    // Clamped neighbours make the first and last samples use a one-sided
                    // direction, while inner samples use the chord across both neighbours for a
                    // smoother edge.
                    var previous = samples[Mathf.Max(0, i - 1)];
                    var next = samples[Mathf.Min(samples.Count - 1, i + 1)];
                    var direction = (next - previous).normalized;
                    // Crossing up with the travel direction gives a horizontal perpendicular.
                    // Subtracting it gives one edge and adding it gives the other, so vertex 2i
                    // and vertex 2i+1 are the two edges at sample i.
                    var side = Vector3.Cross(Vector3.up, direction).normalized * halfWidth;
                    vertices.Add(samples[i] - origin - side);
                    vertices.Add(samples[i] - origin + side);
                }
                for (var i = 0; i < samples.Count - 1; i++)
                {
                    // Vertices index and index+1 are the edges at sample i, and index+2 and
                    // index+3 are the edges at sample i+1. The two triangles share the
                    // index+1/index+2 diagonal and cover the span between the samples.
                    var index = i * 2;
                    triangles.Add(index); triangles.Add(index + 2); triangles.Add(index + 1);
                    triangles.Add(index + 1); triangles.Add(index + 2); triangles.Add(index + 3);
                }
                var quickMesh = new Mesh();
                quickMesh.SetVertices(vertices);
                quickMesh.SetTriangles(triangles, 0);
                quickMesh.RecalculateNormals();
                quickMesh.RecalculateBounds();
                return quickMesh;
            }
            for (var i = 0; i < samples.Count - 1; i++)
            {
                var a = samples[i];
                var b = samples[i + 1];
                var segmentLength = Vector3.Distance(a, b);
                // Dashes alternate every 1.15 units of path length, judged by the length reached
                // before the segment. Segments starting in 0–1.15 are drawn, those in 1.15–2.3 are
                // skipped, those in 2.3–3.45 are drawn, and so on.
                var include = !dashed || Mathf.FloorToInt(accumulatedLength / 1.15f) % 2 == 0;
                accumulatedLength += segmentLength;
                if (!include) continue;
                // Each dash quad takes its side offset from its own segment only, so its four
                // vertices are independent of neighbouring quads.
                var direction = (b - a).normalized;
                var side = Vector3.Cross(Vector3.up, direction).normalized * halfWidth;
                var baseIndex = vertices.Count;
                vertices.Add(a - origin - side);
                vertices.Add(a - origin + side);
                vertices.Add(b - origin - side);
                vertices.Add(b - origin + side);
                triangles.Add(baseIndex); triangles.Add(baseIndex + 2); triangles.Add(baseIndex + 1);
                triangles.Add(baseIndex + 1); triangles.Add(baseIndex + 2); triangles.Add(baseIndex + 3);
            }
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Clears any existing guide first, so repeated calls leave a single guide root. The
        /// material colour is shared later by the control-point markers.
        /// </summary>
        void CreateRoadSpineGuide()
        {
            ClearRoadSpineGuide();
            roadSpineGuideRoot = new GameObject("Road Spine Drawing Guide");
            roadSpineGuideLine = roadSpineGuideRoot.AddComponent<LineRenderer>();
            roadSpineGuideLine.useWorldSpace = true;
            roadSpineGuideLine.widthMultiplier = 0.12f;
            roadSpineGuideLine.numCornerVertices = 5;
            roadSpineGuideLine.numCapVertices = 5;
            // Shader.Find returns null when a shader is not available, so the unlit URP shader
            // falls back to Sprites/Default.
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            roadSpineGuideLine.material = new Material(shader)
            {
                color = new Color(0.1f, 0.95f, 1f, 1f)
            };
            roadSpineGuideLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Rebuilds the whole guide from roadSpinePoints on every call. Old markers are destroyed,
        /// the line is reset to the current curve, and one marker is created per control point. The
        /// guide is created on demand if it was cleared.
        /// </summary>
        void RefreshRoadSpineGuide()
        {
            if (roadSpineGuideRoot == null) CreateRoadSpineGuide();
            for (var childIndex = roadSpineGuideRoot.transform.childCount - 1; childIndex >= 0; childIndex--)
            {
                Destroy(roadSpineGuideRoot.transform.GetChild(childIndex).gameObject);
            }
            // The curve is sampled only in curved mode with at least two points. Otherwise the raw
            // points are drawn as a straight polyline, which may have zero or one position.
            var displayed = RoadSpineCurved && roadSpinePoints.Count >= 2
                ? SampleCurvedRoad(roadSpinePoints)
                : roadSpinePoints.ToList();
            roadSpineGuideLine.positionCount = displayed.Count;
            for (var sampleIndex = 0; sampleIndex < displayed.Count; sampleIndex++)
            {
                // The line is lifted 0.22 above the points, and the markers 0.24, so both draw
                // above the surface they were placed on.
                roadSpineGuideLine.SetPosition(sampleIndex, displayed[sampleIndex] + Vector3.up * 0.22f);
            }
            foreach (var point in roadSpinePoints)
            {
                var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.name = "Road Control Point";
                // The primitive sphere's collider is removed, so a marker has no physics presence
                // of its own.
                Destroy(marker.GetComponent<Collider>());
                marker.transform.SetParent(roadSpineGuideRoot.transform);
                marker.transform.position = point + Vector3.up * 0.24f;
                marker.transform.localScale = Vector3.one * 0.38f;
                var renderer = marker.GetComponent<Renderer>();
                // Every marker reuses the line's material instance instead of creating a new
                // material per sphere.
                renderer.material = roadSpineGuideLine.material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// The fields are nulled even when the root is already gone, so RefreshRoadSpineGuide's
        /// null check recreates the guide on its next call.
        /// </summary>
        void ClearRoadSpineGuide()
        {
            if (roadSpineGuideRoot != null) Destroy(roadSpineGuideRoot);
            roadSpineGuideRoot = null;
            roadSpineGuideLine = null;
        }

        /// <summary>
        /// Starts modelling one existing level object in isolation. Every other level
        /// object is temporarily hidden instead of destroyed, so changes made here are
        /// ordinary scene edits and the level returns exactly when modelling ends.
        /// </summary>
        public void EnterIsolatedModelling()
        {
            // A second entry would overwrite the saved states with the already-hidden ones, so
            // Exit could no longer restore the level.
            if (IsolatedModellingActive)
            {
                return;
            }
            if (Selected == null)
            {
                Status = "Select an item in the level before opening Isolated Modelling.";
                return;
            }

            var group = Selected.GroupId;
            // The model is the selected piece plus every piece sharing its GroupId. A null or
            // empty group isolates only the selected piece.
            var ownedByModel = Pieces.Where(p => p != null && (p == Selected || (!string.IsNullOrEmpty(group) && p.GroupId == group)))
                .ToHashSet();
            modellingVisibility.Clear();
            foreach (var piece in Pieces.Where(p => p != null))
            {
                // The state is saved for owned pieces too, so each piece returns to exactly its
                // prior activeSelf. A piece hidden before entry stays hidden after exit.
                modellingVisibility[piece] = piece.gameObject.activeSelf;
                if (!ownedByModel.Contains(piece))
                {
                    // Owned pieces are not touched here, so an owned piece that was already
                    // inactive remains inactive while modelling.
                    piece.gameObject.SetActive(false);
                }
            }

            IsolatedModellingActive = true;
            FrameSelected();
            Status = "Isolated Modelling. Edit this item without level clutter; Return to Level keeps every change.";
        }

        /// <summary>
        /// Creates a cube at the origin and opens it in Isolated Modelling. The
        /// previous level is restored when modelling ends.
        /// </summary>
        public void StartNewIsolatedModel()
        {
            // Exiting first restores the previous isolation's saved states. Without it,
            // EnterIsolatedModelling would return early and the new cube would not be isolated.
            if (IsolatedModellingActive)
            {
                ExitIsolatedModelling();
            }

            var model = Add(BuildShape.Cube, Vector3.zero);
            if (model == null)
            {
                Status = "Could not create a new model.";
                return;
            }
            model.gameObject.name = "New 3D Model";
            // EnterIsolatedModelling isolates whatever is Selected once Add has run. On success,
            // the status set here replaces the one Enter wrote.
            EnterIsolatedModelling();
            Status = "New model started. Shape the cube with object tools or enter Edit Poly.";
        }

        public void ExitIsolatedModelling()
        {
            if (!IsolatedModellingActive)
            {
                return;
            }

            // Pieces created during modelling are absent from the map and keep their current
            // state. Destroyed pieces compare equal to null under Unity's equality and are
            // skipped.
            foreach (var item in modellingVisibility)
            {
                if (item.Key != null)
                {
                    item.Key.gameObject.SetActive(item.Value);
                }
            }
            modellingVisibility.Clear();
            IsolatedModellingActive = false;
            Status = "Returned to the level. Your model changes are already applied.";
        }

        public void SetPieceVisible(BuildPiece piece, bool visible)
        {
            if (piece == null) return;
            // The selection is cleared before hiding, so no inactive piece stays selected.
            if (!visible && Selected == piece) Select(null);
            piece.gameObject.SetActive(visible);
            Status = visible
                ? $"{piece.gameObject.name} is visible again."
                : $"{piece.gameObject.name} hidden. Use the Scene Manager eye to restore it.";
        }

        public void ShowAllPieces()
        {
            // Pieces saved as hidden in modellingVisibility are still restored to hidden by
            // ExitIsolatedModelling if this runs during isolation.
            foreach (var piece in Pieces.Where(p => p != null))
            {
                piece.gameObject.SetActive(true);
            }
            Status = "All scene objects are visible.";
        }

        public bool IsGrassPiece(BuildPiece piece)
        {
            // Grass patches are recognised only by their ModelSourcePath matching
            // ProceduralGrassMarker. A null piece is never grass.
            return piece != null && piece.ModelSourcePath == ProceduralGrassMarker;
        }

        /// <summary>
        /// Hides or restores every grass patch in the scene at once.
        /// </summary>
        public void SetAllGrassVisible(bool visible)
        {
            // IsGrassPiece already rejects null entries, so no separate null filter is needed.
            var grass = Pieces.Where(IsGrassPiece).ToList();
            if (!visible && Selected != null && grass.Contains(Selected)) Select(null);
            foreach (var piece in grass) piece.gameObject.SetActive(visible);
            Status = visible
                ? $"All {grass.Count} grass patches are visible."
                : $"All {grass.Count} grass patches hidden. Use the Scene Manager grass eye to restore them.";
        }

        // ---------------- Terrain sculpt / paint brush ----------------

        public bool TerrainBrushActive { get; private set; }
        public TerrainBrushMode TerrainBrush { get; private set; }

        /// <summary>
        /// Terrain is recognised by its ModelSourcePath marker, the same way grass is.
        /// </summary>
        public bool SelectedIsTerrain => Selected != null && Selected.ModelSourcePath == TerrainMeshMarker;

        /// <summary>
        /// Opening the brush requires selected terrain and turns Edit Poly off. It then swaps in a
        /// copy of the shared mesh, so sculpting edits that copy and not a mesh asset other objects
        /// may use. Each opening makes a fresh copy of whatever mesh is current.
        /// </summary>
        public void ToggleTerrainBrush()
        {
            if (TerrainBrushActive)
            {
                TerrainBrushActive = false;
                terrainStrokeRecorded = false;
                Status = "Terrain brush closed.";
                return;
            }
            if (!SelectedIsTerrain)
            {
                Status = "Select generated terrain first, then open Sculpt / Paint Terrain.";
                return;
            }

            SetEditPoly(false);
            var filter = Selected.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                var editable = Instantiate(filter.sharedMesh);
                editable.name = filter.sharedMesh.name + " (Brush Editable)";
                filter.sharedMesh = editable;
                var meshCollider = Selected.GetComponent<MeshCollider>();
                if (meshCollider != null)
                {
                    // Assigning null before the edited mesh makes the MeshCollider rebuild its
                    // collision data from the new mesh.
                    meshCollider.sharedMesh = null;
                    meshCollider.sharedMesh = editable;
                }
            }
            TerrainBrushActive = true;
            Status = "Terrain brush active. Hold the left mouse button over terrain to sculpt or paint; Esc exits.";
        }

        public void SetTerrainBrush(TerrainBrushMode mode)
        {
            TerrainBrush = mode;
            Status = $"Terrain brush: {mode}. Hold left mouse over the terrain.";
        }

        void TickTerrainBrush(bool pointerOverUi, Mouse mouse, Keyboard keyboard)
        {
            // The order matters: Esc closes the brush, losing the terrain selection shuts it off,
            // releasing the button ends the stroke, and only then is a pointer over UI allowed to
            // block painting.
            if (keyboard.escapeKey.wasPressedThisFrame) { ToggleTerrainBrush(); return; }
            if (!SelectedIsTerrain) { TerrainBrushActive = false; return; }
            if (!mouse.leftButton.isPressed) { terrainStrokeRecorded = false; return; }
            if (pointerOverUi) return;

            var ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            RaycastHit terrainHit = default;
            var found = false;
            // The hits are scanned for the first collider belonging to the selected terrain, so
            // other objects in front of it along the ray do not stop the brush.
            foreach (var hit in Physics.RaycastAll(ray, 500f))
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<BuildPiece>() == Selected)
                {
                    terrainHit = hit;
                    found = true;
                    break;
                }
            }
            if (!found) return;

            var terrainTransform = Selected.transform;
            if (!terrainStrokeRecorded)
            {
                // One undo step is recorded per stroke, and the Flatten target height is fixed at
                // the local height of the stroke's first hit.
                RecordUndo();
                terrainStrokeRecorded = true;
                terrainFlattenHeight = terrainTransform.InverseTransformPoint(terrainHit.point).y;
            }

            var mesh = Selected.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return;

            // Unity returns copies of the vertex and colour arrays, so the edits below take effect
            // only when they are assigned back to the mesh.
            var vertices = mesh.vertices;
            var colors = mesh.colors;
            // When the mesh has no usable vertex colours, every vertex starts as red with zero
            // alpha, the same weight Paint Grass uses.
            if (colors.Length != vertices.Length)
            {
                colors = new Color[vertices.Length];
                for (var i = 0; i < colors.Length; i++) colors[i] = new Color(1f, 0f, 0f, 0f);
            }

            var center = terrainTransform.InverseTransformPoint(terrainHit.point);
            var scale = terrainTransform.lossyScale;
            // The brush radius is converted to local units by the larger horizontal scale. For
            // example, size 4 on a terrain scaled (2, 1, 0.5) gives 4 / 2 = 2 local units. The
            // 0.001 floor prevents division by zero.
            var radius = TerrainBrushSize / Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
            // The time step never goes above 0.033, so a long frame applies at most a 30 fps step
            // while the brush strength per second stays the same at any frame rate.
            var deltaTime = Mathf.Min(Time.deltaTime, 0.033f);
            var changed = false;
            var averageHeight = 0f;
            var totalWeight = 0f;

            // Smooth first finds the weighted mean height inside the radius, using a linear
            // weight. A vertex at half the radius counts 0.5, and one at the centre counts 1.
            if (TerrainBrush == TerrainBrushMode.Smooth)
            {
                for (var i = 0; i < vertices.Length; i++)
                {
                    var distance = Vector2.Distance(new Vector2(vertices[i].x, vertices[i].z), new Vector2(center.x, center.z));
                    if (distance > radius) continue;
                    var weight = 1f - distance / radius;
                    averageHeight += vertices[i].y * weight;
                    totalWeight += weight;
                }
            }
            // When no vertex lies inside the radius the mean stays zero, but the loop below then
            // changes nothing either.
            if (totalWeight > 0f) averageHeight /= totalWeight;

            for (var i = 0; i < vertices.Length; i++)
            {
                var distance = Vector2.Distance(new Vector2(vertices[i].x, vertices[i].z), new Vector2(center.x, center.z));
                if (distance > radius) continue;
                // SmoothStep gives full effect at the centre, easing to zero at the rim. With
                // strength 1 at 60 fps (dt ≈ 0.0167), Raise lifts the centre vertex by about 0.042
                // per frame.
                var falloff = Mathf.SmoothStep(1f, 0f, distance / radius);
                var amount = TerrainBrushStrength * deltaTime * 2.5f * falloff;
                switch (TerrainBrush)
                {
                    case TerrainBrushMode.Raise:
                        vertices[i].y += amount;
                        break;
                    case TerrainBrushMode.Lower:
                        vertices[i].y -= amount;
                        break;
                    case TerrainBrushMode.Smooth:
                        // Smooth and Flatten blend towards their target at twice the raise rate,
                        // with the blend fraction clamped to 1 so a large step cannot overshoot
                        // the target.
                        vertices[i].y = Mathf.Lerp(vertices[i].y, averageHeight, Mathf.Clamp01(amount * 2f));
                        break;
                    case TerrainBrushMode.Flatten:
                        vertices[i].y = Mathf.Lerp(vertices[i].y, terrainFlattenHeight, Mathf.Clamp01(amount * 2f));
                        break;
                    default:
                        // Each paint mode is one weight channel: grass is red, dirt green and rock
                        // blue, and any other mode targets alpha. Lerping between colours whose
                        // channels sum to 1 keeps the sum at 1.
                        var target = TerrainBrush == TerrainBrushMode.PaintGrass ? new Color(1f, 0f, 0f, 0f)
                            : TerrainBrush == TerrainBrushMode.PaintDirt ? new Color(0f, 1f, 0f, 0f)
                            : TerrainBrush == TerrainBrushMode.PaintRock ? new Color(0f, 0f, 1f, 0f)
                            : new Color(0f, 0f, 0f, 1f);
                        colors[i] = Color.Lerp(colors[i], target, Mathf.Clamp01(amount));
                        break;
                }
                changed = true;
            }
            // When the brush covers no vertex, the mesh and collider are left untouched for this
            // frame.
            if (!changed) return;

            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var terrainCollider = Selected.GetComponent<MeshCollider>();
            if (terrainCollider != null)
            {
                // The collider is reassigned again so physics raycasts in the next frame hit the
                // newly sculpted surface.
                terrainCollider.sharedMesh = null;
                terrainCollider.sharedMesh = mesh;
            }
        }

        static Material BuildTerrainBrushMaterial()
        {
            // Falls back to the URP Lit shader when the custom blend shader cannot be found.
            return new Material(Shader.Find("TorreTor/TerrainBlend") ?? Shader.Find("Universal Render Pipeline/Lit"))
            {
                name = "Painted Terrain - Grass Dirt Rock Snow"
            };
        }

        // ---------------- Organic Water Pen ----------------

        public bool WaterPenActive { get; private set; }
        public int WaterPenPointCount => waterPenPoints.Count;

        public void StartWaterPen()
        {
            // The pen does not start while playtesting. Otherwise the island pen is cancelled and
            // an active road spine is finished, so only one pen runs at a time.
            if (IsPlaytesting) return;
            if (IslandPenActive) CancelIslandPen();
            if (RoadSpineActive) FinishRoadSpine();
            WaterPenActive = true;
            waterPenPoints.Clear();
            Select(null);
            SetCameraView(CameraViewPreset.Top);
            EnsureWaterPenLine();
            // With no points placed, the preview starts with zero positions.
            RebuildWaterPenPreview(null);
            Status = "Water Pen: trace a pond, lake, river pool, or irregular shoreline. Click near the first point to close and render it.";
        }

        public void CancelWaterPen()
        {
            if (!WaterPenActive) return;
            WaterPenActive = false;
            waterPenPoints.Clear();
            DestroyWaterPenPreview();
            Status = "Water Pen cancelled.";
        }

        public void WaterPenUndoPoint()
        {
            if (!WaterPenActive || waterPenPoints.Count == 0) return;
            waterPenPoints.RemoveAt(waterPenPoints.Count - 1);
            // Passing no cursor shows only the placed points, and the next tick adds the cursor
            // back.
            RebuildWaterPenPreview(null);
            Status = $"Water Pen: {waterPenPoints.Count} point(s). Click near the start to close, Enter to finish, Backspace to undo, Esc to cancel.";
        }

        public void FinishWaterPen()
        {
            if (!WaterPenActive) return;
            // Fewer than three points cannot enclose an area, so the pen stays active and nothing
            // is built.
            if (waterPenPoints.Count < 3)
            {
                Status = "Water Pen: place at least 3 points before finishing.";
                return;
            }

            // Undo is recorded before the water piece exists, so undoing removes the whole new
            // piece.
            RecordUndo();
            var pointCount = waterPenPoints.Count;
            var smoothedClosedPath = SmoothClosedCurve(waterPenPoints, 10);
            var mesh = BuildOrganicWaterMesh(smoothedClosedPath, out var position);
            var data = new BuildPieceData
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                color = Color.white,
                modelSourcePath = OrganicWaterMeshMarker,
                colliderMode = ObjectColliderMode.None
            };

            // The pen state is cleared before the piece is created, so a failed creation still
            // ends the pen, with no status change.
            WaterPenActive = false;
            waterPenPoints.Clear();
            DestroyWaterPenPreview();
            BuildPiece water = CreateImportedPiece(mesh, OrganicWaterMeshMarker, data, BuildWaterMaterial(8f, CurrentWaterPreset), true);
            if (water != null)
            {
                // The mesh is built round the outline's average point, and CreateImportedPiece
                // centres its bounds instead, so it is put back to lie where it was drawn.
                water.transform.position = data.position;
                Status = $"Organic water rendered from {pointCount} shoreline points. It uses the current {WaterPresetName(CurrentWaterPreset)} style.";
            }
        }

        void TickWaterPen(bool pointerOverUi, Mouse mouse, Keyboard keyboard)
        {
            // Esc and Enter return at once. Backspace undoes and still lets this frame's click and
            // preview run.
            if (keyboard.escapeKey.wasPressedThisFrame) { CancelWaterPen(); return; }
            if (keyboard.backspaceKey.wasPressedThisFrame) WaterPenUndoPoint();
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            { FinishWaterPen(); return; }
            if (!pointerOverUi && mouse.rightButton.wasPressedThisFrame) WaterPenUndoPoint();

            if (!pointerOverUi && mouse.leftButton.wasPressedThisFrame &&
                TryGetWaterPenPoint(mouse.position.ReadValue(), out var p))
            {
                // A click within 1.4 units of the first point closes the shape once three points
                // exist. For example, a click 1.2 units from the start finishes the pen without
                // adding the click as a point.
                if (waterPenPoints.Count >= 3 && Vector3.Distance(p, waterPenPoints[0]) < 1.4f)
                {
                    FinishWaterPen();
                    return;
                }
                waterPenPoints.Add(p);
                Status = $"Water Pen: {waterPenPoints.Count} point(s). Close at the first point or press Enter to render.";
            }
            // The preview is rebuilt every frame, with the cursor as a trailing point unless the
            // pointer is over UI.
            RebuildWaterPenPreview(pointerOverUi ? (Vector2?)null : mouse.position.ReadValue());
        }

        bool TryGetWaterPenPoint(Vector2 screenPoint, out Vector3 point)
        {
            point = default;
            if (worldCamera == null) return false;
            var ray = worldCamera.ScreenPointToRay(screenPoint);
            var plane = new Plane(Vector3.up, new Vector3(0, WaterPenDrawHeight, 0));
            // Plane.Raycast fails when the ray is parallel to the draw plane or points away from
            // it. In that case no point is produced.
            if (!plane.Raycast(ray, out var dist)) return false;
            point = ray.GetPoint(dist);
            // The height is forced to the draw plane's exact value, so every pen point shares one
            // y.
            point.y = WaterPenDrawHeight;
            return true;
        }

        void EnsureWaterPenLine()
        {
            // The preview is created only once per pen session. DestroyWaterPenPreview nulls both
            // fields, so the next session builds it again.
            if (waterPenLine != null) return;
            waterPenPreviewRoot = new GameObject("Water Pen Preview");
            waterPenLine = waterPenPreviewRoot.AddComponent<LineRenderer>();
            waterPenLine.useWorldSpace = true;
            waterPenLine.loop = false;
            waterPenLine.startWidth = waterPenLine.endWidth = 0.14f;
            waterPenLine.numCapVertices = 4;
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"))
            {
                name = "Water Pen Preview", color = new Color(0.05f, 0.75f, 1f)
            };
            // Emission is set only when the shader exposes _EmissionColor, making the line glow
            // where the shader supports it.
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", new Color(0.05f, 0.75f, 1f) * 1.8f);
            }
            waterPenLine.material = mat;
        }

        void RebuildWaterPenPreview(Vector2? cursorScreenPos)
        {
            if (waterPenLine == null) return;
            var display = new List<Vector3>(waterPenPoints);
            if (cursorScreenPos.HasValue && TryGetWaterPenPoint(cursorScreenPos.Value, out var c)) display.Add(c);
            // Three or more displayed points are smoothed, including the cursor point. The loop
            // closes only after three points are actually placed, so two placed points plus the
            // cursor show an open smoothed curve.
            var shown = display.Count >= 3 ? SmoothClosedCurve(display, 4) : display;
            waterPenLine.loop = waterPenPoints.Count >= 3;
            waterPenLine.positionCount = shown.Count;
            for (int i = 0; i < shown.Count; i++) waterPenLine.SetPosition(i, shown[i] + Vector3.up * 0.04f);
        }

        void DestroyWaterPenPreview()
        {
            if (waterPenPreviewRoot != null) Destroy(waterPenPreviewRoot);
            waterPenPreviewRoot = null; waterPenLine = null;
        }

        /// <summary>
        /// Triangulates the closed shoreline into a flat, evenly subdivided water mesh
        /// whose vertices are local to the shoreline's centroid.
        /// </summary>
        Mesh BuildOrganicWaterMesh(List<Vector3> worldPoints, out Vector3 position)
        {
            // The reference point is the plain mean of the outline's points, so dense stretches of
            // shoreline pull it towards them.
            var centroid = Vector3.zero;
            foreach (var point in worldPoints) centroid += point;
            centroid /= worldPoints.Count;

            // Triangulate in XZ relative to the centroid, including every closed-path vertex.
            var triangulationPoints = worldPoints.Select(p => new Vector2(p.x - centroid.x, p.z - centroid.z)).ToList();
            // TriangulatePolygon returns indices into triangulationPoints in groups of three, one
            // triangle per group.
            var indices = TriangulatePolygon(triangulationPoints);

            var sourcePositions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int i = 0; i < indices.Count; i += 3)
            {
                var a = triangulationPoints[indices[i]];
                var b = triangulationPoints[indices[i + 1]];
                var c = triangulationPoints[indices[i + 2]];
                // Depth 2 splits each triangle into 16, giving the surface evenly spaced interior
                // points.
                AddSubdividedWaterTriangle(sourcePositions, uvs, triangles,
                    new Vector3(a.x, 0f, a.y), new Vector3(b.x, 0f, b.y), new Vector3(c.x, 0f, c.y), 2);
            }

            var mesh = new Mesh { name = "Organic Water Editable" };
            // Meshes use 16-bit indices by default, which cap the vertex count at 65535, so larger
            // water meshes switch to 32-bit indices.
            if (sourcePositions.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(sourcePositions);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var localBounds = mesh.bounds;
            // Bounds are grown upward by 16 so the flat surface is not culled when vertices are
            // moved or raised above it. Only upward: the piece is placed by its bounds' bottom.
            localBounds.Encapsulate(localBounds.max + new Vector3(0f, 16f, 0f));
            mesh.bounds = localBounds;

            // The mesh sits at local y = 0, so placing the piece at the draw height puts the water
            // surface on the plane it was drawn on.
            position = new Vector3(centroid.x, WaterPenDrawHeight, centroid.z);
            return mesh;
        }

        /// <summary>
        /// Splits a triangle into four, <paramref name="depth"/> times, so the water
        /// surface is evenly tessellated.
        /// </summary>
        static void AddSubdividedWaterTriangle(
            List<Vector3> vertices, List<Vector2> uvs, List<int> triangles,
            Vector3 a, Vector3 b, Vector3 c, int depth)
        {
            // At depth 0 the triangle is emitted with an upward normal. Its UVs are its local XZ
            // times 0.12, so the texture repeats about every 8.3 units and stays continuous across
            // triangles.
            if (depth <= 0)
            {
                AddTriangleOriented(vertices, uvs, triangles, a, b, c, Vector3.up,
                    new Vector2(a.x, a.z) * 0.12f, new Vector2(b.x, b.z) * 0.12f, new Vector2(c.x, c.z) * 0.12f);
                return;
            }

            // Edge midpoints give three corner triangles and one middle triangle, so depth d
            // produces 4^d triangles.
            var ab = (a + b) * 0.5f;
            var bc = (b + c) * 0.5f;
            var ca = (c + a) * 0.5f;
            AddSubdividedWaterTriangle(vertices, uvs, triangles, a, ab, ca, depth - 1);
            AddSubdividedWaterTriangle(vertices, uvs, triangles, ab, b, bc, depth - 1);
            AddSubdividedWaterTriangle(vertices, uvs, triangles, ca, bc, c, depth - 1);
            AddSubdividedWaterTriangle(vertices, uvs, triangles, ab, bc, ca, depth - 1);
        }
    }
}
