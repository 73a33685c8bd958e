/*
 * Holds much of the sandbox controller's shared state, plus its camera placement and small
 * pixel-drawing routines. UpdateCamera turns the orbit values (cameraFocus, yaw, pitch, distance)
 * into the main camera's pose, then calls UpdateModellingViewCameras so the extra four-view
 * cameras follow the same focus and zoom. The static catalogs list what can be placed and which
 * skyboxes exist. PlotPixel, FillRect, FillCircle and DrawLine paint into a 128x128 color buffer
 * carried by ref inside bf, and every write goes through PlotPixel's bounds check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem.UI;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Puts the camera distance units behind the focus along its rotated forward axis and gives
        /// it that same rotation, so it always looks straight at cameraFocus. With the starting yaw
        /// 45, pitch 42 and distance 24, forward becomes about (0.53, -0.67, 0.53), so the camera
        /// sits near (-12.6, 16.1, -12.6) from the focus: above it and looking down.
        /// </summary>
        void UpdateCamera()
        {
            // Roll is fixed at 0, so the horizon stays level for any yaw and pitch.
            var rotation = Quaternion.Euler(pitch, yaw, 0);
            worldCamera.transform.SetPositionAndRotation(cameraFocus - rotation * Vector3.forward * distance, rotation);
            // Orthographic size is derived from the orbit distance. For example, distance 24 gives
            // 11.52, distance 1 gives 0.48 and is raised to 1, and distance 200 gives 96 and is
            // capped at 60.
            if (worldCamera.orthographic) worldCamera.orthographicSize = Mathf.Clamp(distance * .48f, 1, 60);
            // Runs last, so the side views read the cameraFocus and distance that were just
            // applied.
            UpdateModellingViewCameras();
        }

        /// <summary>
        /// Places the three extra four-view cameras round the main orbit's focus: TOP, SIDE (the
        /// right view) and the fourth view's preset, with the yaw and pitch SetCameraView gives
        /// each, orthographic at the main camera's zoom. Nothing to do while the four views are off.
        /// </summary>
        void UpdateModellingViewCameras()
        {
            if (!FourViewportMode) return;
            // Entry i pairs with modellingViewCameras[i]. Both hold three items, so the loop stays
            // in range. If FourthViewportView is Top or Right, two cameras show the same view.
            CameraViewPreset[] views = { CameraViewPreset.Top, CameraViewPreset.Right, FourthViewportView };
            for (int i = 0; i < modellingViewCameras.Length; i++)
            {
                // Slots that hold no camera yet are skipped instead of throwing, so this can run
                // before all three cameras exist.
                if (modellingViewCameras[i] == null) continue;
                // Top pitches 89.9 degrees to look almost straight down. Bottom pitches -89.9 with
                // yaw 180 to look almost straight up. Any preset not listed falls to identity and
                // faces +Z.
                Quaternion rotation = views[i] switch
                {
                    CameraViewPreset.Top => Quaternion.Euler(89.9f, 0, 0),
                    CameraViewPreset.Bottom => Quaternion.Euler(-89.9f, 180, 0),
                    CameraViewPreset.Back => Quaternion.Euler(0, 180, 0),
                    CameraViewPreset.Left => Quaternion.Euler(0, -90, 0),
                    CameraViewPreset.Right => Quaternion.Euler(0, 90, 0),
                    _ => Quaternion.identity
                };
                // Backed off 50 past the orbit distance: a flat view's size does not depend on it,
                // and a model larger than the zoom is then not cut by the near plane.
                modellingViewCameras[i].transform.SetPositionAndRotation(cameraFocus - rotation * Vector3.forward * (distance + 50f), rotation);
                // Uses the same factor and clamp as the main camera in UpdateCamera, so every view
                // shares one scale. Changing one without the other makes the views disagree in
                // size.
                modellingViewCameras[i].orthographicSize = Mathf.Clamp(distance * .48f, 1, 60);
            }
        }
        /// <summary>
        /// The setter is private, so only this class can swap in a new settings object. Outside
        /// code can still change the object's own members.
        /// </summary>
        public EnvironmentSettings Environment { get; private set; } = new EnvironmentSettings();
        public bool IslandPenIncludeGrass { get; set; } = true;
        readonly List<Vector3> islandPenPoints = new List<Vector3>();
        /// <summary>
        /// Real thumbnails and placeholders sit in separate caches. The same key can therefore have
        /// both at once, and clearing one cache leaves the other untouched.
        /// </summary>
        readonly Dictionary<string, Texture2D> modelThumbnailCache = new Dictionary<string, Texture2D>();
        readonly Dictionary<string, Texture2D> modelThumbnailPlaceholderCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The queue keeps request order, while the set below holds each path at most once and
        /// answers membership without scanning the queue. Nothing here ties the two together, so
        /// code that enqueues or dequeues must update both.
        /// </summary>
        readonly Queue<ModelCatalogEntry> pendingThumbnailRequests = new Queue<ModelCatalogEntry>();
        readonly HashSet<string> queuedThumbnailPaths = new HashSet<string>();
        readonly List<Vector3> roadSpinePoints = new List<Vector3>();
        /// <summary>
        /// Keyed by the piece object itself. An entry for a destroyed piece stays until it is
        /// removed explicitly.
        /// </summary>
        readonly Dictionary<BuildPiece, bool> modellingVisibility = new Dictionary<BuildPiece, bool>();
        public float RoadSpineWidth { get; set; }= 2f;
        public bool RoadSpineCurved { get; private set; } = true;
        public float TerrainBrushSize { get; set; } = 4f;
        public float TerrainBrushStrength { get; set; } = 0.8f;
        /// <summary>
        /// Forty-five placeable entries. The text before the colon in ResourcePath marks the
        /// entry's kind, and flags such as IsRoadSplineTool, CityAsset and IsEffectPrefab mark it
        /// too. Every price is 0. Only the first nine entries set TargetHeight. Only the Roadster
        /// Car has a DefinitionId. Only the Roadster Car and the T-Rex turn AutoOrient off. The
        /// effect entries are the only ones with IsFirstParty false.
        /// </summary>
        public static readonly ModelCatalogEntry[] ModelCatalog = new[]
        {
        new ModelCatalogEntry { Name="Red Roof Cottage", ResourcePath="Resource:Models/Architecture/Houses/Cottage/Meshy_AI_Red_Roof_Cottage_0818054436_texture", Category=ModelCategory.Architecture, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=4.4f, RandomizeYaw=false },
        new ModelCatalogEntry { Name="Cartoon Tree", ResourcePath="Resource:Models/Trees/Cartoon Tree 001/Meshy_AI_Cartoon_Tree_0817022311_texture", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=3.2f, RandomizeYaw=true },
        new ModelCatalogEntry { Name="Oak Tree", ResourcePath="Resource:Models/Trees/CartoonTree002/Meshy_AI_cartoon_oak_tree_0818053953_texture", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=3.2f, RandomizeYaw=true },
        new ModelCatalogEntry { Name="Pine Tree", ResourcePath="Resource:Models/Trees/PineTree001/Meshy_AI_cartoon_pine_tree_0818054235_texture", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=3.4f, RandomizeYaw=true },
        new ModelCatalogEntry { Name="Palm Tree", ResourcePath="Resource:Models/Trees/PalmTree001/Meshy_AI_Palm_Tree_0818081612_texture", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=4.0f, RandomizeYaw=true },
        new ModelCatalogEntry { Name="Wooden Crate", ResourcePath="Resource:Models/Boxes/Crate001/Meshy_AI_Wooden_Shipping_Crate_0818121517_texture", Category=ModelCategory.Props, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=1.1f, RandomizeYaw=true },
        new ModelCatalogEntry { Name="Roadster Car", ResourcePath="Resource:Models/Vehicles/RoadsterCar/Meshy_AI_Red_Toy_Roadster_0818135805_texture", DefinitionId="vehicle.roadster_car", Category=ModelCategory.Vehicles, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=1.6f, RandomizeYaw=false, AutoOrient=false },
        new ModelCatalogEntry { Name="Street Lamp", ResourcePath="Resource:Models/Lights/StreetLamp001/Meshy_AI_Curled_Street_Lantern_0818142810_texture", Category=ModelCategory.Environment, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=3.2f, RandomizeYaw=false },
        new ModelCatalogEntry { Name="T-Rex Dinosaur", ResourcePath="FullPrefabResource:Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, TargetHeight=2.8f, RandomizeYaw=false, AutoOrient=false },
        new ModelCatalogEntry { Name="Spline Road Builder", ResourcePath="Tool:SplineRoad", Category=ModelCategory.Tools, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, IsRoadSplineTool=true },
        new ModelCatalogEntry { Name="Road Intersection", ResourcePath="CityAsset:RoadIntersection", Category=ModelCategory.Roads, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.RoadIntersection },
        new ModelCatalogEntry { Name="Railroad Track", ResourcePath="CityAsset:RailroadStraight", Category=ModelCategory.Roads, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.RailroadStraight },
        new ModelCatalogEntry { Name="Railroad Crossing", ResourcePath="CityAsset:RailroadCrossing", Category=ModelCategory.Roads, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.RailroadCrossing },
        new ModelCatalogEntry { Name="Stop Sign", ResourcePath="CityAsset:StopSign", Category=ModelCategory.Signs, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.StopSign },
        new ModelCatalogEntry { Name="Direction Sign", ResourcePath="CityAsset:DirectionSign", Category=ModelCategory.Signs, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.DirectionSign },
        new ModelCatalogEntry { Name="House", ResourcePath="CityAsset:House", Category=ModelCategory.Architecture, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.House },
        new ModelCatalogEntry { Name="Stone Castle Tower", ResourcePath="CityAsset:Tower", Category=ModelCategory.Architecture, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Tower },
        new ModelCatalogEntry { Name="Shop", ResourcePath="CityAsset:Shop", Category=ModelCategory.Architecture, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Shop },
        new ModelCatalogEntry { Name="Basic Tree", ResourcePath="CityAsset:Tree", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Tree },
        new ModelCatalogEntry { Name="Park", ResourcePath="CityAsset:Park", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Park },
        new ModelCatalogEntry { Name="Grass Patch", ResourcePath="CityAsset:GrassPatch", Category=ModelCategory.Grass, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.GrassPatch },
        new ModelCatalogEntry { Name="Flower Patch", ResourcePath="CityAsset:FlowerPatch", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.FlowerPatch },
        new ModelCatalogEntry { Name="Terrain Hill", ResourcePath="CityAsset:Hill", Category=ModelCategory.Hills, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Hill },
        new ModelCatalogEntry { Name="Walking Horse", ResourcePath="CityAsset:Horse", Category=ModelCategory.Nature, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Horse },
        new ModelCatalogEntry { Name="Water Tile", ResourcePath="CityAsset:Water", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Water },
        new ModelCatalogEntry { Name="Waterfall", ResourcePath="CityAsset:Waterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Waterfall },
        new ModelCatalogEntry { Name="Cartoon Waterfall", ResourcePath="CityAsset:CartoonWaterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.CartoonWaterfall },
        new ModelCatalogEntry { Name="Pixel Waterfall", ResourcePath="CityAsset:PixelWaterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.PixelWaterfall },
        new ModelCatalogEntry { Name="Tiered Waterfall", ResourcePath="CityAsset:TieredWaterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.TieredWaterfall },
        new ModelCatalogEntry { Name="Fantasy Waterfall", ResourcePath="CityAsset:FantasyWaterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.FantasyWaterfall },
        new ModelCatalogEntry { Name="Jungle Waterfall", ResourcePath="CityAsset:JungleWaterfall", Category=ModelCategory.Water, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.JungleWaterfall },
        new ModelCatalogEntry { Name="Wooden Pier", ResourcePath="CityAsset:Pier", Category=ModelCategory.Props, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.Pier },
        new ModelCatalogEntry { Name="Rideable Pogo Ball", ResourcePath="CityAsset:PogoBall", Category=ModelCategory.Props, Publisher="TorreTor Team", IsFirstParty=true, PriceCrystals=0, CityAsset=CityAsset.PogoBall },
        new ModelCatalogEntry { Name="Water Splash A", ResourcePath="EffectResource:Effects/Water/Water_Splash_A", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Splash B", ResourcePath="EffectResource:Effects/Water/Water_Splash_B", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Splash Multiple", ResourcePath="EffectResource:Effects/Water/Water_Splash_Multiple", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Explosion", ResourcePath="EffectResource:Effects/Water/Water_Explosion", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Ball Explosion", ResourcePath="EffectResource:Effects/Water/Water_Ball_Explosion", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Impact", ResourcePath="EffectResource:Effects/Water/Water_Impact", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Beam", ResourcePath="EffectResource:Effects/Water/Water_Beam", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Bubbles Burst", ResourcePath="EffectResource:Effects/Water/Bubbles_Burst", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Bubbles Vertical Loop", ResourcePath="EffectResource:Effects/Water/Bubbles_Vertical_Loop", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Bubble Explosion", ResourcePath="EffectResource:Effects/Water/Bubble_Explosion", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Hit 1", ResourcePath="EffectResource:Effects/Water/Hit_01", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true },
        new ModelCatalogEntry { Name="Water Hit 2", ResourcePath="EffectResource:Effects/Water/Hit_02", Category=ModelCategory.Effects, Publisher="NamuFX", IsFirstParty=false, PriceCrystals=0, IsEffectPrefab=true }
    };
        readonly List<Vector3> waterPenPoints = new List<Vector3>();
        /// <summary>
        /// The field is readonly, so its list reference can't be replaced, but any caller can add
        /// or remove pieces.
        /// </summary>
        public readonly List<BuildPiece> Pieces = new List<BuildPiece>();
        public string Status { get; private set; } = "Your blank kingdom is ready.";
        public Color PaintColor { get; set; } = new Color(.25f, .8f, 1);
        /// <summary>
        /// Sixteen entries. Unlike ModelCatalog, these paths carry no kind prefix before a colon.
        /// </summary>
        public static readonly SkyboxOption[] SkyboxCatalog = {
            new SkyboxOption { Name = "Casual Day", ResourcePath = "Skyboxes/CasualDay" },
            new SkyboxOption { Name = "Cloudy Morning", ResourcePath = "Skyboxes/Cloudymorning" },
            new SkyboxOption { Name = "Day In The Clouds", ResourcePath = "Skyboxes/DayInTheClouds" },
            new SkyboxOption { Name = "Fluffball Day", ResourcePath = "Skyboxes/FluffballDay" },
            new SkyboxOption { Name = "Clouded Sun Glow", ResourcePath = "Skyboxes/CloudedSunGlow" },
            new SkyboxOption { Name = "Soft Ambience", ResourcePath = "Skyboxes/AmbienceExposure" },
            new SkyboxOption { Name = "Sky-High Clouds", ResourcePath = "Skyboxes/SkyhighFluffycloudField" },
            new SkyboxOption { Name = "Sunless Overcast", ResourcePath = "Skyboxes/SunlessCirruscover" },
            new SkyboxOption { Name = "Dark Storm", ResourcePath = "Skyboxes/DarkStorm" },
            new SkyboxOption { Name = "Cosmic Cool Cloud", ResourcePath = "Skyboxes/CosmicCoolCloud_Eq" },
            new SkyboxOption { Name = "Coriolis Night", ResourcePath = "Skyboxes/CoriolisNight4k" },
            new SkyboxOption { Name = "Mega Sun", ResourcePath = "Skyboxes/MegaSun" },
            new SkyboxOption { Name = "High Fantasy", ResourcePath = "Skyboxes/HighFantasy" },
            new SkyboxOption { Name = "Planetary Earth", ResourcePath = "Skyboxes/PlanetaryEarth" },
            new SkyboxOption { Name = "Under The Sea", ResourcePath = "Skyboxes/UnderTheSea4k" },
            new SkyboxOption { Name = "Unearthly Red", ResourcePath = "Skyboxes/UnearthlyRed" },
        };
        /// <summary>
        /// Two track paths. jukeboxTrackIndex selects among them.
        /// </summary>
        static readonly string[] JukeboxTracks = { "Music/CrystalKingdomWorld", "Music/CrystalKingdomWorld001" };
        /// <summary>
        /// Two fixed ground tints kept as statics, so each use shares one value instead of building
        /// a new Color.
        /// </summary>
        static readonly Color GrassGroundColor = new Color(0.16f, 0.46f, 0.2f);
        static readonly Color DefaultGroundColor = new Color(0.08f, 0.32f, 0.38f);
        public string CurrentWorldName { get; private set; } = "Untitled World";
        public string CurrentWorldDescription { get; private set; } = "";
        public string CurrentWorldCategory { get; private set; } = "Other";
        public readonly List<GameLogicNode> LogicNodes = new List<GameLogicNode>();
        readonly Dictionary<string, float> runtimeLogicValues = new Dictionary<string, float>();
        readonly List<GameObject> runtimeProjectiles = new List<GameObject>();
        public string LogicHudText { get; private set; } = "";
        /// <summary>
        /// All three start at 30, so the ground begins square. WorldSize is a separate property
        /// from WorldWidth and WorldDepth, and nothing here keeps them equal.
        /// </summary>
        public float WorldSize { get; private set; } = 30;
        public float WorldWidth { get; private set; } = 30;
        public float WorldDepth { get; private set; } = 30;
        public Vector3 GroundCenter { get; private set; } = Vector3.zero;
        /// <summary>
        /// Starts at -1, outside any valid index. The three sets below hold integer indices, each
        /// one at most once, so adding an index twice has no effect.
        /// </summary>
        public int SelectedMeshElement { get; private set; } = -1;
        readonly HashSet<int> selectedMeshVertices = new HashSet<int>();
        readonly HashSet<int> selectedMeshEdges = new HashSet<int>();
        readonly HashSet<int> selectedMeshFaces = new HashSet<int>();
        public string CameraViewLabel { get; private set; } = "PERSPECTIVE";
    /// <summary>
    /// The terrain height, detail and seed defaults are public settings read elsewhere. Only the
    /// seed has a private setter.
    /// </summary>
    public float TerrainHeight { get; set; } = 5;
        public int TerrainDetail { get; set; } = 28;
        public int TerrainSeed { get; private set; } = 1427;
        /// <summary>
        /// One slot per entry of the views array in UpdateModellingViewCameras. Slots left null are
        /// skipped there.
        /// </summary>
        readonly Camera[] modellingViewCameras = new Camera[3];
        /// <summary>
        /// With Bottom as the default, the three extra cameras open on top, right and bottom.
        /// </summary>
        public CameraViewPreset FourthViewportView { get; private set; } = CameraViewPreset.Bottom;
        readonly WorldSaveService saves = new WorldSaveService();
        Vector3 cameraFocus = Vector3.zero;
        /// <summary>
        /// Orbit state read by UpdateCamera. A worked pose from these starting values is traced
        /// there.
        /// </summary>
        float yaw = 45, pitch = 42, distance = 24;
        Vector3 pogoBallRideScale = Vector3.one;
        float pogoBallRideHeight = 0.85f;
        Vector3 previewPlayerOriginalScale = Vector3.one;
        /// <summary>
        /// Keyed by piece, with each piece holding its own list of blade records.
        /// </summary>
        readonly Dictionary<BuildPiece, List<GrassBladeInfo>> grassBladeCache = new Dictionary<BuildPiece, List<GrassBladeInfo>>();
        /// <summary>
        /// A set of string keys, so each key counts once however often it is added.
        /// </summary>
        readonly HashSet<string> collected = new HashSet<string>();
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Whole-world WorldData snapshots. A Stack pops the newest first, so repeated undos step
        /// back in reverse order of the pushes.
        /// </summary>
        readonly Stack<WorldData> undoHistory = new Stack<WorldData>();
        readonly Stack<WorldData> redoHistory = new Stack<WorldData>();
        readonly Dictionary<string, Vector3> movingPlatformOrigins = new Dictionary<string, Vector3>();
        readonly Dictionary<string, Vector3> movingPlatformLastPositions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Stores position and rotation together as one tuple per string key, so both come back
        /// from a single lookup.
        /// </summary>
        readonly Dictionary<string, (Vector3 position, Quaternion rotation)> cratePlaytestOrigins = new Dictionary<string, (Vector3 position, Quaternion rotation)>();
        /// <summary>
        /// The selected pieces and their outline renderers are kept in two separate lists.
        /// </summary>
        readonly List<BuildPiece> multiSelection = new List<BuildPiece>();
        readonly List<LineRenderer> multiSelectionOutlines = new List<LineRenderer>();
        /// <summary>
        /// Two-dimensional points, unlike the Vector3 pen and spine lists above.
        /// </summary>
        readonly List<Vector2> lassoPoints = new List<Vector2>();
        /// <summary>
        /// Holds BuildPieceData records rather than live BuildPiece objects, so clipboard contents
        /// are data and not scene objects.
        /// </summary>
        readonly List<BuildPieceData> objectClipboard = new List<BuildPieceData>();
        /// <summary>
        /// Three dictionaries keyed by piece, one each for position, rotation and scale. They are
        /// independent, so an entry in one implies nothing about the others.
        /// </summary>
        readonly Dictionary<BuildPiece, Vector3> gizmoDragGroupPositions = new Dictionary<BuildPiece, Vector3>();
        readonly Dictionary<BuildPiece, Quaternion> gizmoDragGroupRotations = new Dictionary<BuildPiece, Quaternion>();
        readonly Dictionary<BuildPiece, Vector3> gizmoDragGroupScales = new Dictionary<BuildPiece, Vector3>();
        bool gridVisible = true;
        public WaterPreset CurrentWaterPreset { get; private set; } = WaterPreset.Tropical;
        public bool OceanReflectsSky { get; private set; } = true;
        /// <summary>
        /// Starts at -1, outside both indexes of JukeboxTracks.
        /// </summary>
        int jukeboxTrackIndex = -1;
        /// <summary>
        /// Starting volume on Unity's 0-to-1 scale.
        /// </summary>
        public float JukeboxVolume { get; private set; } = 0.15f;
        public string JukeboxTrackName { get; private set; } = "";
        float avatarPreviewYaw = 20f;
        float avatarPreviewZoom = 1.18f;
        /// <summary>
        /// Row-major index into the 128x128 buffer: pixel (3, 2) lands at 2*128+3 = 259. Any
        /// coordinate outside 0..127 is dropped silently, which is what lets the shapes below run
        /// past the edges.
        /// </summary>
        static void PlotPixel(int x, int y, Color c, ref bf canvas) { if (x >= 0 && x < 128 && y >= 0 && y < 128) canvas.pixels[y * 128 + x] = c; }
        /// <summary>
        /// Covers columns x to x+w-1 and rows y to y+h-1. A zero or negative width or height draws
        /// nothing, and parts off the canvas are clipped by PlotPixel.
        /// </summary>
        static void FillRect(int x, int y, int w, int h, Color c, ref bf canvas) { for (int yy = y; yy < y + h; yy++) for (int xx = x; xx < x + w; xx++) PlotPixel(xx, yy, c, ref canvas); }
        static void FillCircle(int cx, int cy, int radius, Color c, ref bf canvas)
        {
            // Scans the bounding square and keeps points whose squared distance from the centre is
            // at most radius squared. With radius 2, (cx+2, cy) is kept because 4 <= 4, but (cx+2,
            // cy+1) is not because 5 > 4. Radius 0 plots only the centre, and a negative radius
            // draws nothing because the loop start passes its end.
            int r2 = radius * radius;
            for (int y = cy - radius; y <= cy + radius; y++) for (int x = cx - radius; x <= cx + radius; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r2) PlotPixel(x, y, c, ref canvas);
        }
        /// <summary>
        /// Steps from (x0, y0) to (x1, y1) with an integer error term and stamps a disc of radius
        /// thick at each step. thick 0 gives a one-pixel line, and both endpoints are drawn.
        /// Tracing (0,0) to (3,1): err starts at 2, and the pixels are (0,0), (1,0), (2,1), (3,1).
        /// </summary>
        static void DrawLine(int x0, int y0, int x1, int y1, int thick, Color c, ref bf canvas)
        {
            // dy is kept negative, so err = dx + dy balances horizontal progress against vertical.
            int dx = Mathf.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1, dy = -Mathf.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            while (true)
            {
                FillCircle(x0, y0, thick, c, ref canvas);
                // The loop ends only on reaching the exact endpoint. The stepping always moves
                // toward it, so the loop terminates.
                if (x0 == x1 && y0 == y1) break;
                // Both tests below can pass on the same step, which moves one pixel diagonally.
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }
        /// <summary>
        /// Forwards to MakePart with the group id carried in bg, so every part built for one asset
        /// shares that id.
        /// </summary>
        BuildPiece MakeGroupPart(BuildShape shape, Vector3 position, Vector3 scale, Color color, Vector3? rotation, ref bg group)
            => MakePart(shape, position, scale, color, rotation, group.groupId);
        /// <summary>
        /// What the helpers above share with their callers: CatalogPlaceholder's row-major
        /// 128x128 pixels, and the group id of the asset AddCityAsset is placing.
        /// </summary>
        struct bf { public Color[] pixels; }
        struct bg { public string groupId; }
        /// <summary>
        /// One selectable skybox: the name shown to the player and its ResourcePath string.
        /// </summary>
        public sealed class SkyboxOption
        {
            public string Name;
            public string ResourcePath;
        }
        /// <summary>
        /// Plain record of one generation request and its results. Serializable lets Unity's
        /// serializers read and write its public fields. createdAt is kept as a string, not a date
        /// type.
        /// </summary>
        [Serializable] sealed class AiGenerationManifest
        {
            public string generationId;
            public string prompt;
            public string style;
            public int complexity;
            public int pieceCount;
            public int targetPolygons;
            public string topology;
            public bool uvUnwrapped;
            public int finalTriangles;
            public string createdAt;
        }
    }
}
