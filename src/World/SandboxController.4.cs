/*
 * Turns queued catalog entries into Model Browser thumbnails and runs the Spline Road tool.
 * LateUpdate renders at most one queued thumbnail per frame on a hidden camera rig and falls back
 * to a painted placeholder when rendering gives nothing or throws. The road tool starts with
 * ToggleRoadSpine, and TickRoadSpine turns each click into a snapped spine point. In straight mode
 * each click lays road pieces at once, while curved mode only collects points until
 * FinishRoadSpine builds one ribbon road and its markings. After a curved road is built,
 * RefreshRoadGrassShaderMask publishes road centre segments as global shader arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
#nullable disable

namespace TorreTor.World;

public sealed partial class SandboxController : MonoBehaviour
{
    // Render one pending thumbnail per frame from the main thread.
    private void LateUpdate()
    {
        // An empty queue costs nothing per frame, so repeated requests are spread one render per
        // frame.
        if (pendingThumbnailRequests.Count == 0)
        {
            return;
        }
        ModelCatalogEntry entry = pendingThumbnailRequests.Dequeue();
        // The path leaves the queued set as soon as it is dequeued, so the same entry can be
        // queued again even if this render fails.
        queuedThumbnailPaths.Remove(entry.ResourcePath);
        try
        {
            Texture2D thumbnail = RenderModelThumbnail(entry);
            // Fallback order is the rendered image first, then any placeholder already cached for
            // this path, then a freshly painted catalog placeholder, so the cache always receives
            // a texture for the path.
            modelThumbnailCache[entry.ResourcePath] = thumbnail != null
                ? thumbnail
                : modelThumbnailPlaceholderCache.TryGetValue(entry.ResourcePath, out Texture2D placeholder) && placeholder != null
                    ? placeholder
                    : CatalogPlaceholder(entry);
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Model Browser thumbnail failed for {entry.Name}; using its catalog image instead. {exception.Message}");
            // Any exception from loading, material building or reading pixels ends up here, and
            // the same placeholder fallback keeps the browser from asking for this model again
            // forever.
            modelThumbnailCache[entry.ResourcePath] = modelThumbnailPlaceholderCache.TryGetValue(entry.ResourcePath, out Texture2D cachedPlaceholder) && cachedPlaceholder != null ? cachedPlaceholder : CatalogPlaceholder(entry);
        }
    }
    // Lazily create the off-screen camera, lights and render target reused for
    // every thumbnail render.
    private void EnsureModelThumbnailRig()
    {
        // The camera field stands in for the whole rig, so the rig, lights and render target are
        // built together on the first call only.
        if (modelThumbnailCamera != null)
        {
            return;
        }
        GameObject rig = new("Model Thumbnail Rig")
        {
            layer = ModelThumbnailLayer
        };
        // The stage sits far from the play area and on its own layer, so the thumbnail camera and
        // the world camera never see each other's objects.
        rig.transform.position = new Vector3(-500f, 1000f, 0f);
        modelThumbnailRig = rig.transform;
        GameObject camera = new("Model Thumbnail Camera")
        {
            layer = ModelThumbnailLayer
        };
        camera.transform.SetParent(modelThumbnailRig, false);
        camera.transform.localPosition = new Vector3(0f, 1.35f, -2.4f);
        camera.transform.localRotation = Quaternion.Euler(14f, 0f, 0f);
        modelThumbnailCamera = camera.AddComponent<Camera>();
        // Culling to the single thumbnail layer means only the rig's lights and the current
        // subject end up in the image.
        modelThumbnailCamera.cullingMask = 1 << ModelThumbnailLayer;
        modelThumbnailCamera.clearFlags = CameraClearFlags.SolidColor;
        modelThumbnailCamera.backgroundColor = new Color(0.86f, 0.93f, 1f);
        modelThumbnailCamera.fieldOfView = 32f;
        modelThumbnailCamera.nearClipPlane = 0.05f;
        // A disabled camera is never drawn by the render loop and only produces an image when
        // Render is called explicitly.
        modelThumbnailCamera.enabled = false;
        GameObject keyLightObject = new("Model Thumbnail Key Light")
        {
            layer = ModelThumbnailLayer
        };
        keyLightObject.transform.SetParent(modelThumbnailRig, false);
        keyLightObject.transform.localRotation = Quaternion.Euler(42f, -35f, 0f);
        Light keyLight = keyLightObject.AddComponent<Light>();
        keyLight.type = LightType.Directional;
        keyLight.intensity = 1.15f;
        keyLight.color = Color.white;
        // The key and fill lights also cull to the thumbnail layer, so they add no light to the
        // play scene.
        keyLight.cullingMask = 1 << ModelThumbnailLayer;
        GameObject fillLightObject = new("Model Thumbnail Fill Light")
        {
            layer = ModelThumbnailLayer
        };
        fillLightObject.transform.SetParent(modelThumbnailRig, false);
        fillLightObject.transform.localRotation = Quaternion.Euler(24f, 150f, 0f);
        Light fillLight = fillLightObject.AddComponent<Light>();
        fillLight.type = LightType.Directional;
        fillLight.intensity = 0.5f;
        fillLight.color = new Color(0.85f, 0.9f, 1f);
        fillLight.cullingMask = 1 << ModelThumbnailLayer;
        // The square target has a 16-bit depth buffer, so the subject's faces sort correctly in
        // the render.
        modelThumbnailRenderTexture = new RenderTexture(ModelThumbnailResolution, ModelThumbnailResolution, 16)
        {
            name = "Model Thumbnail RT"
        };
    }
    // Render one frame of a resource model from an elevated hero angle, centred
    // and uniformly framed so very large and very small models fit the same.
    private Texture2D RenderModelThumbnail(ModelCatalogEntry entry)
    {
        EnsureModelThumbnailRig();
        // Expects ResourcePath to begin with ResourceModelPrefix, and the remainder is the key
        // passed to the mesh loader and the material builder.
        string relativePath = entry.ResourcePath.Substring(ResourceModelPrefix.Length);
        Mesh mesh = LoadResourceMesh(relativePath, out string error);
        if (mesh == null)
        {
            // A null mesh with a null error returns null silently, and the caller then falls back
            // to a placeholder.
            if (error != null)
            {
                Debug.LogWarning($"Model Browser thumbnail: {error}");
            }
            return null;
        }
        Vector3 size = mesh.bounds.size;
        Quaternion pitchCorrection;
        // If the mesh lies on its longest side rather than standing on its height,
        // derive the upright correction by pointing that longest side along +Y.
        float dominantExtent;
        if (entry.AutoOrient)
        {
            // For example, bounds of (4, 1, 2) make X the longest side, so dominantExtent is 4 and
            // +X is rotated onto +Y to stand the model up.
            dominantExtent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            pitchCorrection = size.y >= size.x && size.y >= size.z
                ? Quaternion.identity
                : Quaternion.FromToRotation(size.x >= size.z ? Vector3.right : Vector3.forward, Vector3.up);
        }
        else
        {
            pitchCorrection = Quaternion.Euler(entry.RotationCorrection);
            // With a manual correction, a zero vector keeps the Y height as the extent to fit, and
            // any other correction makes the code fit the Z extent instead.
            dominantExtent = entry.RotationCorrection == Vector3.zero ? size.y : size.z;
        }
        GameObject subject = new("Model Thumbnail Subject")
        {
            layer = ModelThumbnailLayer
        };
        subject.transform.SetParent(modelThumbnailRig, false);
        subject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = subject.AddComponent<MeshRenderer>();
        // The final flag is true only for the palm tree path and is passed straight to the
        // material builder.
        renderer.material = BuildResourceModelMaterial(relativePath, $"{entry.Name} Thumbnail Material", mesh, entry.ResourcePath == PalmTreeResourcePath);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Uniform scale so the longest extent spans the same fixed height, and an
        // elevated yaw makes the silhouette readable instead of a flat front view.
        float fitScale = 1.7f / Mathf.Max(0.0001f, dominantExtent);
        // For example, a 3.4-unit extent gives a scale of 0.5, so it spans 1.7 units like every
        // other model, and the 0.0001 floor avoids dividing by zero for a flat mesh.
        subject.transform.localScale = Vector3.one * fitScale;
        // The pitch correction is applied first in model space, and the fixed -28 degree yaw then
        // turns the upright model around the vertical axis.
        subject.transform.localRotation = Quaternion.Euler(0f, -28f, 0f) * pitchCorrection;
        // Bounds are only valid once the scale and rotation are applied, so sit it
        // on the stage afterwards.
        Bounds rendererBounds = renderer.bounds;
        // Subtracting the bounds centre on X and Z and the bounds minimum on Y puts the model's
        // footprint centre on the rig origin with its base resting on it, which is where the
        // camera is aimed.
        subject.transform.position +=
            new Vector3(
                modelThumbnailRig.position.x - rendererBounds.center.x,
                modelThumbnailRig.position.y - rendererBounds.min.y,
                modelThumbnailRig.position.z - rendererBounds.center.z);
        modelThumbnailCamera.targetTexture = modelThumbnailRenderTexture;
        modelThumbnailCamera.Render();
        // ReadPixels copies from whatever RenderTexture is active, so the thumbnail target is made
        // active only for the copy and the previous one is restored afterwards.
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = modelThumbnailRenderTexture;
        Texture2D thumbnail = new(ModelThumbnailResolution, ModelThumbnailResolution, TextureFormat.RGB24, false)
        {
            name = $"{entry.Name} Thumbnail"
        };
        thumbnail.ReadPixels(new Rect(0f, 0f, ModelThumbnailResolution, ModelThumbnailResolution), 0, 0);
        // Apply uploads the copied pixels to the GPU so the texture can be shown in the UI.
        thumbnail.Apply();
        RenderTexture.active = previousActive;
        // Destroy takes effect at the end of the frame, but the disabled camera does not draw
        // again before then, so only one subject is ever rendered.
        Destroy(subject);
        return thumbnail;
    }

    /// <summary>
    /// Paints a 128x128 icon on the CPU: a radial tint for the entry's category, then a shape
    /// picked by the tool flag or city asset, then a dark frame.
    /// </summary>
    private static Texture2D CatalogPlaceholder(ModelCatalogEntry entry)
    {
        const int size = 128;
        Texture2D texture = new(size, size, TextureFormat.RGB24, false) { name = $"{entry.Name} Catalog Thumbnail" };
        // Categories without their own case, including any added later, fall back to a blue-grey
        // tint.
        Color category = entry.Category switch
        {
            ModelCategory.Architecture => new Color(0.55f, 0.48f, 0.42f),
            ModelCategory.Nature => new Color(0.2f, 0.58f, 0.28f),
            ModelCategory.Grass => new Color(0.28f, 0.7f, 0.24f),
            ModelCategory.Signs => new Color(0.9f, 0.55f, 0.18f),
            ModelCategory.Roads => new Color(0.28f, 0.3f, 0.34f),
            ModelCategory.Water => new Color(0.12f, 0.5f, 0.8f),
            ModelCategory.Tools => new Color(0.58f, 0.3f, 0.82f),
            _ => new Color(0.34f, 0.58f, 0.72f)
        };
        Color[] pixels = new Color[size * size];
        // Every drawing helper goes through Pixel, which silently drops anything off the canvas,
        // so shapes can overhang the edges safely.
        void Pixel(int x, int y, Color colour) { if (x >= 0 && x < size && y >= 0 && y < size) pixels[y * size + x] = colour; }
        void Rect(int x, int y, int w, int h, Color colour)
        {
            for (int row = y; row < y + h; row++)
            {
                for (int col = x; col < x + w; col++)
                {
                    Pixel(col, row, colour);
                }
            }
        }
        void Circle(int cx, int cy, int radius, Color colour)
        {
            int r2 = radius * radius;
            for (int y = cy - radius; y <= cy + radius; y++)
            {
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r2) Pixel(x, y, colour);
                }
            }
        }
        // Bresenham stepping along the line with a filled circle of radius thick stamped at every
        // step, so the stroke is thick and the ends are rounded.
        void Line(int x0, int y0, int x1, int y1, int thick, Color colour)
        {
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1, err = dx + dy;
            while (true)
            {
                Circle(x0, y0, thick, colour);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The distance from the centre is divided by 0.72 times the size, about 92 pixels,
                // so a corner about 90.5 pixels away reaches about 0.98 and almost the full
                // darkening.
                float distance = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), new Vector2(size / 2f, size / 2f)) / (size * 0.72f));
                // The centre is the category colour mixed 30% toward white, and it fades to 65% of
                // the category colour at the edge.
                pixels[y * size + x] = Color.Lerp(Color.Lerp(category, Color.white, 0.3f), category * 0.65f, distance);
            }
        }
        Color accent = new(0.95f, 0.98f, 1f), dark = new(0.12f, 0.16f, 0.22f), yellow = new(1f, 0.78f, 0.2f), gold = new(0.3f, 0.86f, 0.35f), cyan = new(0.25f, 0.8f, 1f);
        // The shape checks run in order and the first match wins, so the spline tool flag is
        // tested before any city asset value.
        CityAsset? asset = entry.CityAsset;
        if (entry.IsRoadSplineTool)
        {
            for (int i = 0; i < 4; i++) Line(18, 34 + i, 48, 95 - i * 2, 2, accent);
            for (int i = 0; i < 4; i++) Line(48, 95 - i * 2, 108, 42 + i, 2, accent);
            Circle(18, 34, 7, yellow); Circle(48, 95, 7, yellow); Circle(108, 42, 7, yellow);
        }
        else if (asset is CityAsset.RailroadStraight or CityAsset.RailroadCrossing)
        {
            // Brown ties and two dark rails — reads as at-a-glance railroad
            // rather than a grey road.
            Line(38, 12, 38, 116, 4, dark); Line(88, 12, 88, 116, 4, dark);
            // SetPixels puts row 0 at the bottom, so y grows upward, and the ties are drawn over
            // the rails every 14 pixels.
            for (int y = 18; y < 116; y += 14) Rect(22, y, 82, 6, new Color(0.48f, 0.28f, 0.12f));
            if (asset == CityAsset.RailroadCrossing)
            {
                Line(12, 38, 116, 38, 4, dark); Line(12, 88, 116, 88, 4, dark);
            }
        }
        else if (asset == CityAsset.RoadIntersection)
        {
            Rect(48, 8, 32, 112, dark); Rect(8, 48, 112, 32, dark);
            for (int y = 12; y < 116; y += 18) Rect(62, y, 4, 9, yellow);
            for (int x = 12; x < 116; x += 18) Rect(x, 62, 9, 4, yellow);
        }
        else if (asset == CityAsset.StopSign)
        {
            Rect(60, 15, 8, 53, dark); Circle(64, 84, 29, new Color(0.9f, 0.12f, 0.16f));
            Circle(64, 84, 22, accent); Circle(64, 84, 17, new Color(0.9f, 0.12f, 0.16f));
        }
        else if (asset == CityAsset.DirectionSign)
        {
            Rect(60, 12, 8, 78, dark); Rect(24, 75, 76, 20, cyan); Line(96, 75, 112, 85, 5, cyan);
            Rect(34, 45, 70, 18, gold); Line(34, 45, 18, 54, 5, gold);
        }
        else if (asset == CityAsset.Tower)
        {
            Rect(35, 25, 58, 68, new Color(0.72f, 0.68f, 0.62f));
            for (int x = 33; x < 96; x += 20) Rect(x, 88, 14, 24, new Color(0.72f, 0.68f, 0.62f));
            Rect(54, 25, 20, 34, dark);
        }
        else if (asset == CityAsset.House || asset == CityAsset.Shop)
        {
            Rect(27, 25, 74, 57, accent);
            // The roof is a triangle over the walls, about 100 pixels wide at y=82 and narrowing
            // to nothing at y=110.
            for (int y = 82; y < 110; y++) for (int x = 15; x < 113; x++) if (Mathf.Abs(x - 64) < (110 - y) * 1.8f) Pixel(x, y, new Color(0.8f, 0.22f, 0.2f));
            Rect(54, 25, 20, 35, dark); Rect(34, 57, 14, 14, cyan); Rect(80, 57, 14, 14, cyan);
        }
        else if (asset is CityAsset.Tree or CityAsset.Park or CityAsset.Hill or CityAsset.GrassPatch or CityAsset.FlowerPatch)
        {
            if (asset == CityAsset.Hill)
            {
                // An ellipse is centred on the bottom row, so only its upper half shows: about 52
                // pixels to each side and about 37 pixels high.
                for (int y = 18; y < 88; y++) for (int x = 12; x < 116; x++) if ((x-64)*(x-64) + (y-18)*(y-18)*2 < 2700) Pixel(x,y,gold);
            }
            else { Rect(59, 17, 10, 48, new Color(0.42f, 0.24f, 0.1f)); Circle(64, 82, 34, gold); }
            // The blade tips use UnityEngine.Random, so each grass placeholder painted comes out
            // slightly different.
            if (asset == CityAsset.GrassPatch) for (int x = 18; x < 112; x += 9) Line(x, 18, x + UnityEngine.Random.Range(-7,8), 70, 2, gold);
            // The flower heights step with x % 3, so for example x=28, 48 and 68 sit at y 63, 55
            // and 71.
            if (asset == CityAsset.FlowerPatch) for (int x = 28; x < 108; x += 20) { Circle(x, 55 + x % 3 * 8, 7, new Color(1f,.45f,.7f)); Circle(x, 55 + x%3*8, 3, yellow);}
        }
        else if (asset is CityAsset.Water or CityAsset.Waterfall or CityAsset.CartoonWaterfall or CityAsset.PixelWaterfall or CityAsset.TieredWaterfall or CityAsset.FantasyWaterfall or CityAsset.JungleWaterfall)
        {
            if (asset == CityAsset.Water)
            {
                for (int y = 35; y < 105; y += 18) { Line(10,y,38,y+7,3,accent); Line(38,y+7,66,y,3,accent); Line(66,y,94,y+7,3,accent); Line(94,y+7,120,y,3,accent); }
            }
            else { Rect(42,44,44,70,cyan); for (int y = 20; y < 100; y++) for (int x = 20; x < 108; x++) if (Mathf.Abs(x-64) < (y-20)*1.4f) Pixel(x,y,accent); Line(46,108,80,52,3,accent); }
        }
        else if (asset == CityAsset.Pier)
        {
            for (int y = 18; y < 110; y += 13) Rect(35, y, 68, 9, new Color(0.58f, 0.34f, 0.14f));
            Line(28, 12, 28, 116, 3, dark); Line(100, 12, 100, 116, 3, dark);
        }
        else if (asset == CityAsset.PogoBall)
        {
            Circle(64, 43, 25, new Color(1f, 0.72f, 0.12f));
            Rect(60, 67, 8, 37, dark); Rect(42, 99, 44, 8, dark);
        }
        else if (asset == CityAsset.Horse)
        {
            Circle(70, 73, 27, new Color(.45f,.25f,.12f)); Circle(94, 93, 16, new Color(.45f,.25f,.12f));
            Line(52,55,42,18,5,dark); Line(76,110,84,18,5,dark); Line(94,80,109,68,5,dark);
        }
        else
        {
            Circle(64, 68, 34, accent);
            Rect(58, 18, 12, 34, accent);
            Circle(64, 68, 15, category);
        }
        // The 3-pixel dark frame is painted last so it shows on top of every shape.
        Rect(0, 0, size, 3, dark); Rect(0, size - 3, size, 3, dark); Rect(0, 0, 3, size, dark); Rect(size - 3, 0, 3, size, dark);
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    // A ribbon of road pieces along a clicked spine. Straight sections are snapped
    // to the X/Z axes and share a group id.
    public bool RoadSpineActive { get; private set; }
    /// <summary>
    /// Counts only the guide points clicked in the current run, not the pieces that have been laid.
    /// </summary>
    public int RoadSpinePointCount => roadSpinePoints.Count;
    public bool IsolatedModellingActive { get; private set; }

    public void ToggleRoadSpine()
    {
        if (RoadSpineActive) FinishRoadSpine();
        else
        {
            // Opening the tool is refused during a playtest, and it switches off poly editing and
            // the terrain brush first so that only one tool reads clicks.
            if (IsPlaytesting) return;
            SetEditPoly(false);
            if (TerrainBrushActive) ToggleTerrainBrush();
            RoadSpineCurved = true;
            RoadSpineActive = true;
            roadSpinePoints.Clear();
            // A new group id is made for each run, so every piece from one run is grouped together
            // and kept apart from other runs.
            roadSpineGroupId = Guid.NewGuid().ToString("N");
            CreateRoadSpineGuide();
            Status = "Spline Road active. Place two points for a straight span or more points for a smooth curve; Enter finishes.";
        }
    }

    public void SetRoadSpineCurved(bool curved)
    {
        // A mid-run switch is refused because straight pieces are already laid and curve points
        // are only built at the end, so mixing the two would leave a run half built.
        if (RoadSpineActive && roadSpinePoints.Count > 0)
        {
            Status = "Finish the current road before changing its mode.";
            return;
        }
        RoadSpineCurved = curved;
        Status = curved
            ? "Curve mode: place a few widely spaced control points for a smooth road."
            : "Straight mode: each click creates one straight, axis-snapped section.";
    }

    // Ends the current run without removing what was already laid; in curve mode
    // the collected points are built into one smooth road.
    public void FinishRoadSpine()
    {
        // The points are copied before they are cleared below, so the curved road is built from a
        // list the clear cannot touch.
        List<Vector3> points = roadSpinePoints.ToList();
        RoadSpineActive = false;
        // The span count is taken before the clear, so for example three clicked points report 2
        // spans.
        int spans = Mathf.Max(0, roadSpinePoints.Count - 1);
        if (RoadSpineCurved && points.Count >= 2)
        {
            // Only curved mode builds anything here, after one undo snapshot; straight mode has
            // already laid its pieces in TickRoadSpine.
            RecordUndo();
            CreateCurvedRoad(points, roadSpineGroupId);
        }
        ClearRoadSpineGuide();
        roadSpinePoints.Clear();
        roadSpineGroupId = null;
        Status = spans > 0
            ? $"{(RoadSpineCurved ? "Curved" : "Straight")} road finished with {spans} span{(spans == 1 ? "" : "s")}."
            : "Road spine closed.";
    }

    public void UndoRoadSpinePoint()
    {
        // Only the last guide point is removed; pieces already laid in straight mode stay in the
        // scene.
        if (roadSpinePoints.Count == 0) return;
        roadSpinePoints.RemoveAt(roadSpinePoints.Count - 1);
        RefreshRoadSpineGuide();
        Status = "Removed the last road spine point.";
    }

    private void TickRoadSpine(bool pointerOverUi, Mouse mouse, Keyboard keyboard)
    {
        // Escape and Enter both finish the run, so a curved road is still built on Escape, and any
        // key that is handled ends the frame before a click is read.
        if (keyboard.escapeKey.wasPressedThisFrame) { FinishRoadSpine(); return; }
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) { FinishRoadSpine(); return; }
        if (keyboard.backspaceKey.wasPressedThisFrame) { UndoRoadSpinePoint(); return; }
        if (pointerOverUi || !mouse.leftButton.wasPressedThisFrame) return;
        Ray ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
        Plane groundPlane = new(Vector3.up, Vector3.zero);
        Vector3 spread;
        // Physics hits within 1000 units are used first, then the y=0 ground plane, and a ray that
        // misses both ignores the click.
        if (Physics.Raycast(ray, out RaycastHit hit, 1000f)) spread = hit.point;
        else if (groundPlane.Raycast(ray, out float planeDistance)) spread = ray.GetPoint(planeDistance);
        else return;
        spread.y += 0.1f;
        // X and Z snap to a 0.5 grid, so for example 3.26 becomes round(6.52)=7, which gives 3.5.
        spread.x = Mathf.Round(spread.x * 2f) * 0.5f;
        spread.z = Mathf.Round(spread.z * 2f) * 0.5f;

        // The spline is only a measuring guide. In straight mode every run is a
        // separate straight rectangle. In curved mode the finished points may bend.
        if (roadSpinePoints.Count > 0 && !RoadSpineCurved)
        {
            Vector3 anchor = roadSpinePoints[^1];
            Vector3 axial = spread - anchor;
            // The span keeps only its larger axis; for example, from anchor (0, 0.1, 0) a click at
            // (5, 0.1, 1.5) becomes (5, 0.1, 0).
            if (Mathf.Abs(axial.x) >= Mathf.Abs(axial.z)) spread.z = anchor.z; else spread.x = anchor.x;
            // Spans shorter than about 0.45 units are ignored, so after grid snapping a repeat
            // click on the anchor's cell adds nothing and records no undo.
            if ((spread - anchor).sqrMagnitude < 0.2f) return;
            RecordUndo();
            Vector3 center = (anchor + spread) * 0.5f + Vector3.up * 0.0f;
            float length = Vector3.Distance(anchor, spread);
            // Atan2 of the X and Z deltas gives 0 degrees along +Z and 90 degrees along +X, which
            // turns the cube's Z axis along the span.
            float yaw = Mathf.Atan2(spread.x - anchor.x, spread.z - anchor.z) * Mathf.Rad2Deg;
            // The Z scale passed is half the span length, and the part sits at the span's
            // midpoint.
            MakePart(BuildShape.Cube, center, new Vector3(RoadSpineWidth, 0.15f, length * 0.5f), new Color(0.28f, 0.29f, 0.31f), new Vector3(0f, yaw, 0f), roadSpineGroupId);
            // Dashes start 1 unit in and repeat every 2 units while they are short of the end, so
            // a 5-unit span gets dashes at 1 and 3.
            for (float dash = 1f; dash < length; dash += 2f)
            {
                Vector3 dashPosition = Vector3.Lerp(anchor, spread, dash / length) + Vector3.up * 0.09f;
                MakePart(BuildShape.Cube, dashPosition, new Vector3(0.09f, 0.035f, 0.55f), new Color(1f, 0.86f, 0.2f), new Vector3(0f, yaw, 0f), roadSpineGroupId);
            }
        }
        // In curved mode, and for the first point in either mode, the click only adds a guide
        // point and lays no pieces.
        roadSpinePoints.Add(spread);
        RefreshRoadSpineGuide();
        Status = roadSpinePoints.Count == 1
            ? "Road start set. Click the next control point."
            : RoadSpineCurved
                ? $"Curve point {roadSpinePoints.Count} set. Add points or press Enter to build the smooth road."
                : $"Road connected. {roadSpinePoints.Count} spine points; Enter finishes.";
    }

    private void CreateCurvedRoad(List<Vector3> controls, string groupId)
    {
        // Road and markings share the same samples and the same origin, so the two ribbons line
        // up.
        List<Vector3> samples = SampleCurvedRoad(controls);
        Vector3 origin = samples[0];
        Mesh roadMesh = BuildRoadRibbon(samples, origin, RoadSpineWidth, false);
        roadMesh.name = "Editable Curved Road";
        BuildPieceData roadData = new()
        {
            shape = BuildShape.CustomModel,
            position = origin + Vector3.up * 0.10f,
            scale = Vector3.one,
            color = new Color(0.28f, 0.29f, 0.31f),
            modelSourcePath = RoadSplineMeshMarker,
            groupId = groupId
        };
        // CreateImportedPiece centres a mesh's bounds on the given position, but the ribbons are
        // built round the first sample, so each piece is put back on it to lie where it was drawn.
        CreateImportedPiece(roadMesh, RoadSplineMeshMarker, roadData, null, true).transform.position = roadData.position;

        // The marking ribbon is 0.09 wide and placed 0.03 above the road surface, so it draws on
        // top without fighting the road for depth.
        Mesh dashMesh = BuildRoadRibbon(samples, origin, 0.09f, true);
        dashMesh.name = "Editable Curved Road Markings";
        BuildPieceData dashData = new()
        {
            shape = BuildShape.CustomModel,
            position = origin + Vector3.up * 0.13f,
            scale = Vector3.one,
            color = new Color(1f, 0.86f, 0.2f),
            modelSourcePath = RoadSplineMarkingMarker,
            groupId = groupId
        };
        CreateImportedPiece(dashMesh, RoadSplineMarkingMarker, dashData, null, false).transform.position = dashData.position;
        // The mask is rebuilt from all curved road pieces in the scene after this road is added.
        RefreshRoadGrassShaderMask();
    }

    private void RefreshRoadGrassShaderMask()
    {
        // Both arrays always have ModelThumbnailResolution entries, and unused slots stay zero, so
        // the shader gets arrays of the same length on every call.
        Vector4[] starts = new Vector4[ModelThumbnailResolution];
        Vector4[] ends = new Vector4[ModelThumbnailResolution];
        int count = 0;
        // Only ribbon road pieces count here; curve markings and straight-mode cubes are left out
        // of the mask.
        foreach (BuildPiece piece in Pieces.Where(piece => piece != null && piece.ModelSourcePath == RoadSplineMeshMarker))
        {
            Mesh mesh = piece.GetComponent<MeshFilter>()?.sharedMesh;
            // Vertex data can only be read back from a readable mesh, so other meshes are skipped.
            if (mesh == null || !mesh.isReadable) continue;
            Vector3[] vertices = mesh.vertices;
            // Each pair of vertices is treated as one cross-section, and the midpoints of
            // neighbouring pairs become one world-space centre segment, written until the arrays
            // are full.
            for (int i = 0; i + 3 < vertices.Length && count < ModelThumbnailResolution; count++, i += 2)
            {
                Vector3 start = piece.transform.TransformPoint((vertices[i] + vertices[i + 1]) * 0.5f);
                Vector3 end = piece.transform.TransformPoint((vertices[i + 2] + vertices[i + 3]) * 0.5f);
                // Only X and Z are kept, so the mask is a flat top-down footprint that ignores
                // height.
                starts[count] = new Vector4(start.x, start.z, 0f, 0f);
                ends[count] = new Vector4(end.x, end.z, 0f, 0f);
            }
            if (count >= ModelThumbnailResolution) break;
        }
        Shader.SetGlobalInt("_RoadMaskCount", count);
        // The mask half width is RoadSpineWidth plus 0.48, a margin past the road before grass can
        // show.
        Shader.SetGlobalFloat("_RoadMaskHalfWidth", RoadSpineWidth + 0.48f);
        Shader.SetGlobalVectorArray("_RoadMaskA", starts);
        Shader.SetGlobalVectorArray("_RoadMaskB", ends);
    }
}
