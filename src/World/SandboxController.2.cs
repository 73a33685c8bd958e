/*
 * Drives the scene's environment look and the Island Pen tool. SetWeather, SetHaze, SetHazeDensity
 * and SetHazeColor write into Environment and then reapply it: fog goes straight into
 * RenderSettings, and weather is rebuilt as a world-space particle emitter that TickEnvironment
 * keeps above the camera. The Island Pen follows a fixed order. StartIslandPen turns it on,
 * TickIslandPen reads clicks and keys each frame into islandPenPoints, and FinishIslandPen or
 * CancelIslandPen ends it. On finishing, the points are smoothed into a closed Catmull-Rom
 * outline, an island mesh is built and placed as a piece, and grass may be scattered inside the
 * outline. The grass placement runs while suppressHistory is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using Random = UnityEngine.Random;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Created by RebuildWeather and destroyed on every rebuild. It stays null while the
        /// weather is Clear, and TickEnvironment moves it each frame.
        /// </summary>
        GameObject weatherRoot;

        const string Text3DMarker = "Text3D:";
        /// <summary>
        /// Set apart from AvatarPreviewLayer (31), so the thumbnail camera and the avatar preview
        /// camera can each be limited to their own layer.
        /// </summary>
        const int ModelThumbnailLayer = 30;
        const int ModelThumbnailResolution = 256;
        Transform modelThumbnailRig;
        Camera modelThumbnailCamera;
        RenderTexture modelThumbnailRenderTexture;
        /// <summary>
        /// Static, so this cache is shared by every SandboxController instance rather than held per
        /// controller.
        /// </summary>
        static Texture2D cachedEffectThumbnail;
        string roadSpineGroupId;
        GameObject roadSpineGuideRoot;
        LineRenderer roadSpineGuideLine;
        /// <summary>
        /// Every procedural marker string begins with "Procedural:". FinishIslandPen passes
        /// IslandMeshMarker to CreateImportedPiece as the marker for the island mesh.
        /// </summary>
        internal const string RoadSplineMeshMarker = "Procedural:RoadSpline";
        internal const string RoadSplineMarkingMarker = "Procedural:RoadSplineMarking";
        internal const string TerrainMeshMarker = "Procedural:PaintedTerrain";
        bool terrainStrokeRecorded;
        float terrainFlattenHeight;
        internal const string OrganicWaterMeshMarker = "Procedural:OrganicWater";
        internal const string WaterfallMeshMarker = "Procedural:Waterfall";
        internal const string CartoonWaterfallMeshMarker = "Procedural:CartoonWaterfall";
        internal const string PixelWaterfallMeshMarker = "Procedural:PixelWaterfall";
        internal const string TieredWaterfallMeshMarker = "Procedural:TieredWaterfall";
        internal const string FantasyWaterfallMeshMarker = "Procedural:FantasyWaterfall";
        internal const string JungleWaterfallMeshMarker = "Procedural:JungleWaterfall";
        const float WaterPenDrawHeight = 0.06f;
        /// <summary>
        /// Counterpart of IslandCurveSamplesPerSegment for the water pen's smoothed curve.
        /// </summary>
        const int WaterCurveSamplesPerSegment = 10;
        GameObject waterPenPreviewRoot;
        LineRenderer waterPenLine;
        float nextProjectileAt;
        MeshCollider editPolyPickingCollider;
        Vector3[] gizmoDragMeshVertices;
        int[] gizmoDragMeshIndices;
        Vector3 gizmoDragMeshPivotLocal;
        const float MaxCameraDistance = 420f;
        Camera worldCamera;
        GameObject modellingReferenceRoot;
        Transform pieceRoot;
        GameObject previewPlayer;
        AvatarAppearance playerAvatarAppearance;
        BuildPiece playtestHiddenSpawn;
        Vector3 previewSpawn;
        float previewVerticalVelocity;
        BuildPiece drivingVehicle;
        BuildPiece nearbyVehicle;
        BuildPiece ridingPogoBall;
        BuildPiece nearbyPogoBall;
        float pogoBallGroundY;
        bool pogoBoostQueued;
        float drivingSpeed;
        float drivingVerticalVelocity;
        float drivingGroundClearance;
        AudioSource drivingAudioSource;
        float drivingSteerSmoothed;
        Vector3 drivingCameraVelocity;
        static AudioClip cachedDrivingCarClip;
        float editorYaw;
        float editorPitch;
        float editorDistance;
        const int MaxUndoSnapshots = 50;
        /// <summary>
        /// ScatterGrassOnIsland raises this for the length of its grass placement loop and lowers
        /// it afterward.
        /// </summary>
        bool suppressHistory;
        bool dragUndoRecorded;
        LineRenderer selectionOutline;
        Light selectionLight;
        GameObject transformGizmo;
        TransformTool renderedGizmoTool;
        GameObject primitiveDragPreview;
        BuildShape primitiveDragShape;
        GameObject topologyOverlay;
        bool gizmoAxisDragging;
        bool gizmoDragUniform;
        Vector3 gizmoDragAxis;
        Vector3 gizmoDragStartPosition;
        Vector3 gizmoDragStartPoint;
        Plane gizmoDragPlane;
        GameObject worldExpandHandles;
        GameObject skyDecorations;
        GameObject oceanPlane;
        Material gridLineMaterial;
        BuildPiece quickPlayMarker;
        Material defaultEditorHorizonMaterial;
        AudioSource jukeboxSource;
        bool jukeboxWasPlaying;
        const int AvatarPreviewLayer = 31;
        Transform avatarPreviewRig;
        Transform avatarPreviewTurntable;
        Transform avatarPreviewStage;
        Camera avatarPreviewCamera;
        RenderTexture avatarPreviewTexture;
        const float AvatarPreviewBaseDistance = 6f;
        const float AvatarPreviewCameraHeight = 1f;
        const float PogoBounceVelocity = 11f;
        const float PogoIdleBounceVelocity = 3.25f;
        /// <summary>
        /// Each model path below begins with one of the prefix constants declared in this class
        /// ("Resource:", "FullPrefabResource:", "EffectResource:" or "AnimalResource:"). The avatar
        /// and animation paths carry no prefix.
        /// </summary>
        const string ResourceModelPrefix = "Resource:";
        const string CartoonTreeResourcePath = "Resource:Models/Trees/Cartoon Tree 001/Meshy_AI_Cartoon_Tree_0817022311_texture";
        const string CartoonTree2ResourcePath = "Resource:Models/Trees/CartoonTree002/Meshy_AI_cartoon_oak_tree_0818053953_texture";
        const string PineTreeResourcePath = "Resource:Models/Trees/PineTree001/Meshy_AI_cartoon_pine_tree_0818054235_texture";
        const string PalmTreeResourcePath = "Resource:Models/Trees/PalmTree001/Meshy_AI_Palm_Tree_0818081612_texture";
        const string CottageResourcePath = "Resource:Models/Architecture/Houses/Cottage/Meshy_AI_Red_Roof_Cottage_0818054436_texture";
        const string EnglishTowerResourcePath = "Resource:Models/Architecture/Medieval/EnglishTower001/Meshy_AI_Stone_Castle_Tower_0820142234_texture";
        const string PierResourcePath = "FullPrefabResource:Models/Architecture/Pier/Pier001/Meshy_AI_Curved_Wooden_Dock_0820141919_texture";
        internal const string PogoBallResourcePath = "FullPrefabResource:Models/Fun/PogoBall/Meshy_AI_Bouncy_Hopper_Hat_0818142948_texture";
        const string CrateResourcePath = "Resource:Models/Boxes/Crate001/Meshy_AI_Wooden_Shipping_Crate_0818121517_texture";
        internal const string RoadsterCarResourcePath = "Resource:Models/Vehicles/RoadsterCar/Meshy_AI_Red_Toy_Roadster_0818135805_texture";
        const string StreetLampResourcePath = "Resource:Models/Lights/StreetLamp001/Meshy_AI_Curled_Street_Lantern_0818142810_texture";
        const string StopSignResourcePath = "Resource:Models/City/StopSign/Meshy_AI_Stop_sign_0820195928_texture";
        const string LegacyTrexResourcePath = "Resource:Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture";
        const string TrexResourcePath = "FullPrefabResource:Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture";
        const string TrexAvatarResourcePath = "Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture";
        const string TrexAvatarTexturePath = "Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture";
        const string EffectResourcePrefix = "EffectResource:";
        const string WaterSplashAEffectPath = "EffectResource:Effects/Water/Water_Splash_A";
        const string WaterSplashBEffectPath = "EffectResource:Effects/Water/Water_Splash_B";
        const string WaterSplashMultipleEffectPath = "EffectResource:Effects/Water/Water_Splash_Multiple";
        const string WaterExplosionEffectPath = "EffectResource:Effects/Water/Water_Explosion";
        const string WaterBallExplosionEffectPath = "EffectResource:Effects/Water/Water_Ball_Explosion";
        const string WaterImpactEffectPath = "EffectResource:Effects/Water/Water_Impact";
        const string WaterBeamEffectPath = "EffectResource:Effects/Water/Water_Beam";
        const string BubblesBurstEffectPath = "EffectResource:Effects/Water/Bubbles_Burst";
        const string BubblesVerticalLoopEffectPath = "EffectResource:Effects/Water/Bubbles_Vertical_Loop";
        const string BubbleExplosionEffectPath = "EffectResource:Effects/Water/Bubble_Explosion";
        const string WaterHit1EffectPath = "EffectResource:Effects/Water/Hit_01";
        const string WaterHit2EffectPath = "EffectResource:Effects/Water/Hit_02";
        const string FullPrefabResourcePrefix = "FullPrefabResource:";
        const string AnimalResourcePrefix = "AnimalResource:";
        const string HorseResourcePath = "AnimalResource:Models/Animals/Horse001/Meshy_AI_Midnight_Charger_quadruped_Character_output";
        const string HorseWalkAnimationPath = "Models/Animals/Horse001/Meshy_AI_Midnight_Charger_quadruped_model_Animation_Walking_withSkin";
        const string HorseTexturePath = "Models/Animals/Horse001/Meshy_AI_Midnight_Charger_quadruped_texture_0";
        const string ProceduralGrassMarker = "Procedural:Grass";
        const string GirlAvatarResourcePath = "Models/Avatar/Girl001/Meshy_AI_Mira_the_Young_Explor_biped_Character_output";
        const string GirlAvatarTexturePath = "Models/Avatar/Girl001/Meshy_AI_Mira_the_Young_Explor_biped_texture_0";
        const string GirlAvatarHappySwayAnimationPath = "Models/Avatar/Girl001/Meshy_AI_Mira_the_Young_Explor_biped_Animation_Happy_Sway_Standing_withSkin";
        const string GirlAvatarRunAnimationPath = "Models/Avatar/Girl001/Meshy_AI_Mira_the_Young_Explor_biped_Animation_Running_withSkin";
        const string BoyAvatarResourcePath = "Models/Avatar/Boy001/Meshy_AI_Adventure_Scout_biped_Animation_Running_withSkin";
        const string BoyAvatarTexturePath = "Models/Avatar/Boy001/Meshy_AI_Adventure_Scout_biped_texture_0";
        const string BoyAvatarRunAnimationPath = "Models/Avatar/Boy001/Meshy_AI_Adventure_Scout_biped_Animation_Running_withSkin";
        const int GrassBladeSegments = 4;
        static Texture2D cachedGrassBladeTexture;
        static Shader cachedFoliageWindShader;
        static PhysicsMaterial cachedCratePhysicsMaterial;
        const float GroundTextureTileSize = 4f;
        GroundStyle groundStyle;
        bool streetLampsOn;
        const float OceanBaseY = -1.1f;
        static Mesh cachedEffectMarkerMesh;
        static Texture2D effectParticleTexture;

        // ---------- Environment presentation ----------

        public void SetWeather(WeatherMode mode)
        {
            // The mode is stored first because RebuildWeather reads Environment.weather to decide
            // what to build.
            Environment.weather = mode;
            RebuildWeather();
            // Any mode other than Clear uses its enum name in the message, e.g. "Snow weather
            // enabled."
            Status = mode == WeatherMode.Clear ? "Weather cleared." : $"{mode} weather enabled.";
        }

        public void SetHaze(bool enabled)
        {
            // Only the flag changes here; ApplyEnvironment then pushes every haze field to
            // RenderSettings.
            Environment.hazeEnabled = enabled;
            ApplyEnvironment();
            Status = enabled ? "Distance haze enabled." : "Distance haze disabled.";
        }

        public void SetHazeDensity(float density)
        {
            // Keeps exponential-squared fog in a usable range. For example, 0.1 becomes 0.05 and 0
            // becomes 0.002.
            Environment.hazeDensity = Mathf.Clamp(density, 0.002f, 0.05f);
            ApplyEnvironment();
        }

        public void SetHazeColor(Color color)
        {
            // Alpha is forced to 1 so the fog colour is fully opaque, whatever alpha the caller
            // passes.
            Environment.hazeColor = new Color(color.r, color.g, color.b, 1f);
            ApplyEnvironment();
        }

        void ApplyEnvironmentSettings(EnvironmentSettings settings)
        {
            // A null argument resets to a new EnvironmentSettings. Otherwise Clone's result
            // replaces Environment.
            Environment = settings?.Clone() ?? new EnvironmentSettings();
            // The sky state is reset and decorations are removed before fog and weather are
            // applied from the new settings.
            CurrentSkyboxName = null;
            Sky = SkyMode.Off;
            RemoveSkyDecorations();
            ApplyDefaultEditorHorizon();
            ApplyEnvironment();
            RebuildWeather();
        }

        void ApplyEnvironment()
        {
            // Density and colour are written even while fog is off, so turning haze back on uses
            // the latest values.
            RenderSettings.fog = Environment.hazeEnabled;
            RenderSettings.fogMode = FogMode.ExponentialSquared; // denser toward the horizon
            RenderSettings.fogDensity = Environment.hazeDensity;
            RenderSettings.fogColor = Environment.hazeColor;
        }

        void TickEnvironment()
        {
            // Moves the emitter to 12 units above the camera. Because the particles simulate in
            // world space, drops already falling stay where they are, and only new ones spawn
            // around the camera.
            if (weatherRoot != null && worldCamera != null) weatherRoot.transform.position = worldCamera.transform.position + Vector3.up * 12f;
        }

        void RebuildWeather()
        {
            // The previous emitter is always destroyed first. A Clear mode then returns with
            // weatherRoot left null.
            if (weatherRoot != null) Destroy(weatherRoot);
            weatherRoot = null;
            if (Environment.weather == WeatherMode.Clear) return;
            weatherRoot = new GameObject("Environment Weather — " + Environment.weather);
            weatherRoot.transform.position = worldCamera.transform.position + Vector3.up * 12f;
            ParticleSystem ps = weatherRoot.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // stays in place as camera moves
            // The cap limits how many particles can be alive at once. Snow emits 320/s for up to
            // 11 s (about 3520 drops), so the 2200 cap is reached. Heavy rain emits 1800/s for up
            // to 1.7 s (about 3060), which stays under 5000.
            main.maxParticles = Environment.weather == WeatherMode.HeavyRain ? 5000 : 2200;
            var emission = ps.emission;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 48×48 box rotated 90° on X gives a flat emitting area overhead, centred on the
            // camera.
            shape.scale = new Vector3(48f, 1f, 48f);
            shape.rotation = new Vector3(90f, 0f, 0f); // emit from overhead plane
            ParticleSystemRenderer pr = weatherRoot.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // If the URP unlit shader cannot be found, the legacy particle shader is used instead.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Particles/Standard Unlit");
            pr.material = new Material(shader) { color = Color.white };
            // Snow is slow, long-lived and barely pulled by gravity. A small lengthScale keeps the
            // stretched flakes close to round.
            if (Environment.weather == WeatherMode.Snow)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.3f, 2.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.055f, 0.16f);
                main.startColor = new Color(1f, 1f, 1f, .92f);
                main.gravityModifier = .025f;
                emission.rateOverTime = 320f;
                pr.lengthScale = .1f;
                pr.velocityScale = .02f;
            }
            else
            {
                // Every mode other than Clear and Snow reaches this branch. The heavy flag makes
                // the rain faster, denser, longer-streaked and more opaque.
                bool heavy = Environment.weather == WeatherMode.HeavyRain;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.7f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(heavy ? 23f : 16f, heavy ? 32f : 22f);
                main.startSize = new ParticleSystem.MinMaxCurve(.025f, heavy ? .055f : .04f);
                main.startColor = new Color(.68f, .82f, 1f, heavy ? .72f : .48f);
                emission.rateOverTime = heavy ? 1800f : 520f;
                pr.lengthScale = heavy ? 1.8f : 1.15f;
                pr.velocityScale = .12f;
            }
            // Play is called explicitly so the emitter starts right after it is configured.
            ps.Play();
        }

        // ---------- Island creation by pen ----------
        //
        // Click to lay down points along a top-down view of the intended island's coastline.
        // Click near the first point (or press Enter) to close the loop and build an island
        // piece from that polygon's smoothed outline. The island may optionally be covered
        // with stylized grass.

        const string IslandMeshMarker = "Procedural:Island";
        const float IslandPenDrawHeight = 0f; // draw the pen's point/line preview on the ground plane
        const float IslandHeight = 0.5f; // how high an island's walkable top rises above the ground plane (y=0)
        /// <summary>
        /// Each traced point produces this many outline samples. For example, 5 clicks become a
        /// 50-vertex outline.
        /// </summary>
        const int IslandCurveSamplesPerSegment = 10;
        GameObject islandPenPreviewRoot;
        LineRenderer islandPenLine;

        /// <summary>
        /// Set only by StartIslandPen, and cleared by CancelIslandPen or a successful
        /// FinishIslandPen.
        /// </summary>
        public bool IslandPenActive { get; private set; }
        public int IslandPenPointCount => islandPenPoints.Count;

        public void StartIslandPen()
        {
            // Does nothing during playtesting. An active water pen is cancelled first so the two
            // pens are never active together.
            if (IsPlaytesting) return;
            if (WaterPenActive) CancelWaterPen();
            IslandPenActive = true;
            islandPenPoints.Clear();
            // Clears the selection so gizmos and outlines don't get in the way while tracing.
            Select(null);
            SetCameraView(CameraViewPreset.Top); // works best when tracing a coastline from above
            // The line must exist before the preview is rebuilt, because RebuildIslandPenPreview
            // returns early when islandPenLine is null.
            EnsureIslandPenLine();
            RebuildIslandPenPreview(null);
            Status = "Island Pen: click to trace your island's coastline. Click near the start to close it, Enter to finish, Backspace to undo a point, Esc to cancel.";
        }

        public void CancelIslandPen()
        {
            // Guard so that Escape with no active pen does not overwrite Status.
            if (!IslandPenActive) return;
            IslandPenActive = false;
            islandPenPoints.Clear();
            DestroyIslandPenPreview();
            Status = "Island Pen cancelled.";
        }

        public void IslandPenUndoPoint()
        {
            // Ignored when the pen is off or has no points. Otherwise the newest point is removed
            // and the preview is redrawn.
            if (!IslandPenActive || islandPenPoints.Count == 0) return;
            islandPenPoints.RemoveAt(islandPenPoints.Count - 1);
            RebuildIslandPenPreview(null);
            Status = $"Island Pen: {islandPenPoints.Count} point(s). Click near the start to close, Enter to finish, Backspace to undo, Esc to cancel.";
        }

        public void FinishIslandPen()
        {
            if (!IslandPenActive) return;
            // With fewer than 3 points the pen stays active, so the user can keep adding points.
            if (islandPenPoints.Count < 3) { Status = "Island Pen: place at least 3 points before finishing."; return; }
            // The undo snapshot is taken before anything is created, so one undo step covers the
            // island and, with suppressHistory, its grass too.
            RecordUndo();
            // Captured now because islandPenPoints is cleared before the status message is built.
            int originalPointCount = islandPenPoints.Count;
            // 4 clicks with 10 samples per segment give a 40-point outline that passes through
            // every clicked point.
            List<Vector3> outline = SmoothClosedCurve(islandPenPoints, IslandCurveSamplesPerSegment); // already on the ground plane (y = 0)
            Mesh mesh = BuildIslandMesh(outline, out Vector3 center);
            Material groundMat = BuildIslandGroundMaterial();
            BuildPieceData data = new BuildPieceData { position = center, rotation = Vector3.zero, scale = Vector3.one, color = groundMat.color };
            // Read before the pen state is torn down, for use after the piece exists.
            bool includeGrassRequested = IslandPenIncludeGrass;
            // The pen is fully shut down before the piece is created, so the preview line is gone
            // by the time the island appears.
            IslandPenActive = false;
            islandPenPoints.Clear();
            DestroyIslandPenPreview();

            BuildPiece created = CreateImportedPiece(mesh, IslandMeshMarker, data, groundMat, select: true);
            if (created != null)
            {
                // CreateImportedPiece centres the mesh's bounds on the given position, but the
                // mesh is built round the outline's average point, so the piece is put back on it
                // to lie where it was drawn.
                created.transform.position = data.position;
                // Called before the grass is scattered, so the patches added next come afterwards.
                ClearGrassUnderPiece(created);
                // The grass sits on the island's top surface: the mesh centre height plus
                // IslandHeight.
                int grassCount = includeGrassRequested ? ScatterGrassOnIsland(outline, center.y + IslandHeight) : 0;
                Status = includeGrassRequested
                    ? $"Island created from {originalPointCount} points with {grassCount} grass patches! Select it to recolor, move, or delete like any other piece."
                    : $"Island created from {originalPointCount} points! Select it to recolor, move, or delete like any other piece.";
            }
        }

        int ScatterGrassOnIsland(List<Vector3> outline, float surfaceY)
        {
            // Fewer than 3 outline points cannot enclose an area, so no grass is placed.
            if (outline.Count < 3) return 0;
            // PointInPolygonXZ insets the polygon a little before testing,
            // so grass doesn't spill past the coastline.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // An axis-aligned bounding box of the outline sets the extent of the candidate grid.
            foreach (Vector3 p in outline)
            {
                if (p.x < minX) minX = p.x;
                if (p.x > maxX) maxX = p.x;
                if (p.z < minZ) minZ = p.z;
                if (p.z > maxZ) maxZ = p.z;
            }

            int count = 0;
            // Candidates lie on a 2.6-unit grid, each jittered by up to ±0.91. For example, a
            // 10-wide box gives columns at minX, +2.6, +5.2 and +7.8, so 4×4 = 16 candidates
            // before the inside test.
            const float step = 2.6f;
            // The island's undo step was recorded before it was created, so the patches record none.
            suppressHistory = true;
            for (float x = minX; x <= maxX; x += step)
            {
                for (float z = minZ; z <= maxZ; z += step)
                {
                    float sx = x + Random.Range(-0.91f, 0.91f);
                    float sz = z + Random.Range(-0.91f, 0.91f);
                    // An inset of 0.6 means candidates near the coastline are rejected.
                    if (!PointInPolygonXZ(outline, sx, sz, 0.6f)) continue;
                    // select: false, because the island itself is the selection.
                    AddStylizedGrassPiece(new Vector3(sx, surfaceY, sz), null, select: false);
                    count++;
                }
            }
            suppressHistory = false;
            return count;
        }

        Material BuildIslandGroundMaterial()
        {
            // The island's colour follows the current ground style: grass colour when the ground
            // is grass, default colour otherwise.
            Material mat = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = "Island Ground (URP)", color = groundIsGrass ? GrassGroundColor : DefaultGroundColor };
            if (groundIsGrass)
            {
                // If the texture fails to load, the material keeps its plain colour.
                Texture2D tex = Resources.Load<Texture2D>("Textures/Environment/Grass/SeamlessGrass");
                if (tex != null)
                {
                    mat.mainTexture = tex;
                    // URP Lit samples _BaseMap, while mainTexture covers the Standard fallback.
                    // Both are set so either shader shows the grass.
                    if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                }
            }
            return mat;
        }

        // ----- closed-curve math: smooth the traced polygon with a Catmull-Rom spline -----

        static List<Vector3> SmoothClosedCurve(List<Vector3> points, int samplesPerSegment)
        {
            int n = points.Count;
            // Input that is too small returns the same list instance, not a copy. So callers may
            // receive their own list back.
            if (n < 3 || samplesPerSegment < 2) return points;
            List<Vector3> result = new List<Vector3>(n * samplesPerSegment);
            for (int i = 0; i < n; i++)
            {
                // Indices wrap around so the curve closes. With n=4 and i=3, p0..p3 are points 2,
                // 3, 0, 1, which makes the last segment join point 3 back to point 0.
                Vector3 p0 = points[(i - 1 + n) % n], p1 = points[i], p2 = points[(i + 1) % n], p3 = points[(i + 2) % n];
                for (int s = 0; s < samplesPerSegment; s++)
                {
                    // t runs from 0 up to (samples−1)/samples and never reaches 1. Each segment's
                    // end is therefore the next segment's first sample, which avoids duplicate
                    // vertices.
                    result.Add(CatmullRom(p0, p1, p2, p3, s / (float)samplesPerSegment));
                }
            }
            return result;
        }

        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Uniform Catmull-Rom. At t=0 the terms reduce to p1, and at t=1 they reduce to p2, so
            // the curve passes through every traced point.
            return 0.5f * (2f * p1
                + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        // Standard even-odd point-in-polygon test on the XZ plane, but the polygon is first inset a
        // fixed distance toward its own centroid — so something just inside the drawn coastline isn't
        // counted unless it's well within the outline.
        static bool PointInPolygonXZ(List<Vector3> polygon, float x, float z, float insetDistance)
        {
            int n = polygon.Count;
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < n; i++) centroid += polygon[i];
            // Both callers in this file guarantee at least three points before this runs.
            centroid /= n;
            Vector2 toPoint = new Vector2(x - centroid.x, z - centroid.z);
            // Pushing the test point 0.6 further from the centroid is the same as shrinking the
            // polygon. For example, with the centroid at the origin and an edge at x=3.5, a point
            // at (3,0) is tested at (3.6,0) and rejected.
            Vector2 insetTo = toPoint.magnitude > 0.0001f ? toPoint + toPoint.normalized * insetDistance : toPoint;
            float tx = centroid.x + insetTo.x, tz = centroid.z + insetTo.y;
            bool inside = false;
            // j trails i, so every edge is visited once, including the closing edge from the last
            // point back to the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector3 a = polygon[i], b = polygon[j];
                // The straddle check rejects edges where a.z equals b.z, so the division is never
                // by zero. Each edge crossed to the right of the point toggles inside.
                if ((a.z > tz) != (b.z > tz) && (tx < (b.x - a.x) * (tz - a.z) / (b.z - a.z) + a.x)) inside = !inside;
            }
            return inside;
        }

        void TickIslandPen(bool pointerOverUi, Mouse mouse, Keyboard keyboard)
        {
            // Escape is handled first and returns at once, so no point is added in the same frame.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelIslandPen();
                return;
            }
            // Backspace only undoes a point and does not return, so a click in the same frame can
            // still add one.
            if (keyboard.backspaceKey.wasPressedThisFrame) IslandPenUndoPoint();
            // Enter returns after trying to finish, which skips the preview rebuild. If there are
            // too few points, the pen stays active and the preview refreshes next frame.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                FinishIslandPen();
                return;
            }
            // Clicks over UI are ignored, so pressing toolbar buttons doesn't add or remove
            // coastline points.
            if (!pointerOverUi && mouse.rightButton.wasPressedThisFrame) IslandPenUndoPoint();
            if (!pointerOverUi && mouse.leftButton.wasPressedThisFrame && TryGetIslandPenGroundPoint(mouse.position.ReadValue(), out Vector3 groundPoint))
            {
                // Closing by click needs at least 3 points and a hit within 1.4 units of the first
                // point. With fewer points, a click near the start just adds another point.
                if (islandPenPoints.Count >= 3 && Vector3.Distance(groundPoint, islandPenPoints[0]) < 1.4f)
                {
                    FinishIslandPen(); // clicked back near the start — close the loop
                    return;
                }
                islandPenPoints.Add(groundPoint);
                Status = $"Island Pen: {islandPenPoints.Count} point(s). Click near the start to close, Enter to finish, Backspace to undo, Esc to cancel.";
            }
            // The cursor point is appended only for the preview, as a rubber-band segment. It is
            // left out while the pointer is over UI.
            RebuildIslandPenPreview(pointerOverUi ? (Vector2?)null : mouse.position.ReadValue());
        }

        bool TryGetIslandPenGroundPoint(Vector2 screenPoint, out Vector3 point)
        {
            point = default;
            if (worldCamera == null) return false;
            // A horizontal plane at y=0, matching the height of the points stored by the pen.
            Plane ground = new Plane(Vector3.up, new Vector3(0f, IslandPenDrawHeight, 0f));
            Ray ray = worldCamera.ScreenPointToRay(screenPoint);
            // Fails when the ray is parallel to the plane or points away from it, so no point is
            // added.
            if (!ground.Raycast(ray, out float enter)) return false;
            point = ray.GetPoint(enter);
            // The height is set explicitly so every stored point lies exactly at
            // IslandPenDrawHeight.
            point.y = IslandPenDrawHeight;
            return true;
        }

        void EnsureIslandPenLine()
        {
            // Created lazily, once per pen session. DestroyIslandPenPreview nulls this field so
            // the next StartIslandPen builds a fresh line.
            if (islandPenLine != null) return;
            islandPenPreviewRoot = new GameObject("Island Pen Preview");
            islandPenLine = islandPenPreviewRoot.AddComponent<LineRenderer>();
            islandPenLine.useWorldSpace = true;
            islandPenLine.loop = false;
            islandPenLine.startWidth = islandPenLine.endWidth = 0.12f;
            islandPenLine.numCapVertices = 4;
            // Falls back to Sprites/Default when URP Unlit is missing. Emission is only set when
            // the material has that property.
            Material mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default")) { color = new Color(0.2f, 1f, 0.6f) };
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", new Color(0.2f, 1f, 0.6f) * 1.5f);
            }
            islandPenLine.material = mat;
        }

        void RebuildIslandPenPreview(Vector2? cursorScreenPos)
        {
            if (islandPenLine == null) return;
            // Copied so the temporary cursor point never enters islandPenPoints. The line is open
            // (loop off), so the closing edge isn't drawn.
            List<Vector3> pts = new List<Vector3>(islandPenPoints);
            if (cursorScreenPos.HasValue && TryGetIslandPenGroundPoint(cursorScreenPos.Value, out Vector3 cursorPoint)) pts.Add(cursorPoint);
            islandPenLine.positionCount = pts.Count;
            // Raised 0.04 above the stored points so the line draws above the ground at y=0.
            for (int i = 0; i < pts.Count; i++) islandPenLine.SetPosition(i, pts[i] + Vector3.up * 0.04f);
        }

        void DestroyIslandPenPreview()
        {
            // Destroying the root also removes its LineRenderer. Both fields are then nulled so
            // EnsureIslandPenLine's check creates a new one.
            if (islandPenPreviewRoot != null) Destroy(islandPenPreviewRoot);
            islandPenPreviewRoot = null;
            islandPenLine = null;
        }
    }
}
