/*
 * Manages the editable world's ground size and edge arrows, a jukebox, the sun and sky modes,
 * creator lights, street lamps and a starter lawn. Ground changes go through SetWorldDimensions,
 * which clamps the size, moves and rescales the "Blank Build Plot" object, then rebuilds the grid
 * lines and repositions the arrow handles. Clicking an arrow reaches ExpandWorld(direction)
 * through TryExpandWorldAt. The jukebox AudioSource is created on first use, and UpdateJukebox
 * must be polled to auto-advance tracks. ToggleSkyDome cycles Off, Day and Night, rebuilding or
 * destroying the generated sky objects; most public actions report back through Status.
 */
using System;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Fills a square centred on GroundCenter, sized from the smaller ground side, with
        /// jittered grass at 2.6 m spacing. For a 60 × 40 ground the half-extent is 40 * .5 - 3.5 =
        /// 16.5, giving 13 positions per axis (-16.5 to 14.7) and 169 pieces. The previous
        /// suppressHistory value is saved and restored in finally, so a caller that had already set
        /// it keeps it, and an exception from a placement cannot leave it set.
        /// </summary>
        void ScatterStarterGrass()
        {
            var area = Mathf.Min(WorldWidth, WorldDepth) * 0.5f - 3.5f;
            var history = suppressHistory;
            suppressHistory = true;
            try
            {
                for (var x = -area; x <= area; x += 2.6f)
                    for (var z = -area; z <= area; z += 2.6f)
                    {
                        // Small organic variation keeps the starter lawn from looking machine‑stamped.
                        var offset = new Vector3(UnityEngine.Random.Range(-1.1f, 1.1f), 0f, UnityEngine.Random.Range(-1.1f, 1.1f));
                        // Each piece gets a fresh 32-character hex id, because the "N" format
                        // drops the hyphens.
                        AddStylizedGrassPiece(GroundCenter + new Vector3(x, 0f, z) + offset, Guid.NewGuid().ToString("N"), false);
                    }
            }
            finally { suppressHistory = history; }
        }

        /// <summary>
        /// Passes the optional identity straight to the save store; null is the default.
        /// </summary>
        public System.Collections.Generic.List<WorldData> ListWorlds(ApplicationIdentity identity = null) => saves.List(identity);
        /// <summary>
        /// Only the status text depends on the value; anything other than Friends or Public,
        /// including an undefined enum value, gets the private message.
        /// </summary>
        public void SetVisibility(WorldVisibility visibility)
        {
            Visibility = visibility;
            Status = visibility switch
            {
                WorldVisibility.Friends => "Only your friends can discover and join this world.",
                WorldVisibility.Public => "World is public and discoverable by everyone.",
                _ => "World is private and invite-only.",
            };
        }

        /// <summary>
        /// Grows both sides by 20 m around the unchanged GroundCenter, each capped at 250. For
        /// example, 240 × 100 becomes 250 × 120. Undo is recorded even when both sides are already
        /// at 250 and nothing changes.
        /// </summary>
        public void ExpandWorld()
        {
            RecordUndo();
            SetWorldDimensions(Mathf.Min(250f, WorldWidth + 20f), Mathf.Min(250f, WorldDepth + 20f));
            Status = $"World expanded to {WorldWidth:0} × {WorldDepth:0}. Keep growing your city!";
        }

        // Expands one map edge outward while preserving the existing ground beneath it.
        public void ExpandWorld(Vector3 direction)
        {
            // Only a clear x component selects the width; any other direction, including a
            // diagonal like (.4, 0, .4), grows the depth.
            var horizontal = Mathf.Abs(direction.x) > .5f;
            var edgeSize = horizontal ? WorldWidth : WorldDepth;
            // Returning before RecordUndo keeps a click on a maxed edge from leaving an empty undo
            // step.
            if (edgeSize >= 250f)
            {
                Status = "That edge has reached its maximum ground size.";
                return;
            }
            RecordUndo();
            // A point on the side we are not extending stays fixed in world space.
            // The other point moves by half the added distance, so the original
            // ground remains attached to its old edge.
            var amount = Mathf.Min(20f, 250f - edgeSize);
            GroundCenter += new Vector3(direction.x, 0, direction.z).normalized * (amount * .5f);
            SetWorldDimensions(horizontal ? WorldWidth + amount : WorldWidth, horizontal ? WorldDepth : WorldDepth + amount);
            // The camera focus follows at a quarter of the added length, half as far as the centre
            // moves.
            cameraFocus += new Vector3(direction.x, 0, direction.z).normalized * (amount * .25f);
            Status = $"Expanded the {DirectionName(direction)} edge by {amount:0}m. Ground is now {WorldWidth:0} × {WorldDepth:0}.";
        }

        /// <summary>
        /// Square ground, with both sides given the same value.
        /// </summary>
        void SetWorldSize(float size) => SetWorldDimensions(size, size);

        /// <summary>
        /// Both sides are clamped to 30–250, and WorldSize keeps the larger one. The plot is half a
        /// unit thick and centred at y -.25, so its top is at y 0, which the grid and arrows rely
        /// on. GroundCenter must already be updated before this call, because the plot, grid and
        /// handles are all placed from it here.
        /// </summary>
        void SetWorldDimensions(float width, float depth)
        {
            WorldWidth = Mathf.Clamp(width, 30f, 250f);
            WorldDepth = Mathf.Clamp(depth, 30f, 250f);
            WorldSize = Mathf.Max(WorldWidth, WorldDepth);
            var plot = GameObject.Find("Blank Build Plot"); if (plot != null) { plot.transform.position = new Vector3(GroundCenter.x, -.25f, GroundCenter.z); plot.transform.localScale = new Vector3(WorldWidth, .5f, WorldDepth); }
            ApplyGroundLook();
            RebuildGrid(); UpdateWorldExpandHandles();
        }

        /// <summary>
        /// Creates the grid root and its material on first use, then replaces every line for the
        /// current ground. If no fallback shader exists, it quits before creating anything.
        /// </summary>
        void RebuildGrid()
        {
            var grid = GameObject.Find("Build Grid");
            if (grid == null)
            {
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default"); if (shader == null) return;
                grid = new GameObject("Build Grid");
                gridLineMaterial = new Material(shader) { color = new Color(.20f, .75f, .85f, .25f) };
            }
            else if (gridLineMaterial == null && grid.transform.childCount > 0)
            {
                // Recovers the shared line material from an existing line when the field is empty
                // but the grid object survived.
                gridLineMaterial = grid.transform.GetChild(0).GetComponent<Renderer>()?.sharedMaterial;
            }
            if (gridLineMaterial == null) return;
            // Walks children backwards while destroying them. Destroy takes effect at the end of
            // the frame, so the old lines briefly coexist with the new ones.
            for (var childIndex = grid.transform.childCount - 1; childIndex >= 0; childIndex--) Destroy(grid.transform.GetChild(childIndex).gameObject);
            // One line every round(largest side / 60) metres, at least 1. A 250 m side gives 4; a
            // 30 m side gives round(.5) = 0, which is raised to 1.
            var spacing = Mathf.Max(1f, Mathf.Round(Mathf.Max(WorldWidth, WorldDepth) / 60f));
            var halfWidth = WorldWidth * .5f; var halfDepth = WorldDepth * .5f;
            // Line positions snap to multiples of the spacing in world space, widened outward to
            // cover both edges. For centre x 10, width 250 and spacing 4, the lines run from -116
            // to 136, so the outermost lines can sit up to one spacing past the ground.
            var firstX = Mathf.Floor((GroundCenter.x - halfWidth) / spacing) * spacing; var lastX = Mathf.Ceil((GroundCenter.x + halfWidth) / spacing) * spacing;
            var firstZ = Mathf.Floor((GroundCenter.z - halfDepth) / spacing) * spacing; var lastZ = Mathf.Ceil((GroundCenter.z + halfDepth) / spacing) * spacing;
            // The .001 tolerance keeps float accumulation from skipping the last line. A y of .012
            // lifts lines just above the plot's top at 0 to avoid z-fighting.
            for (var x = firstX; x <= lastX + 0.001f; x += spacing) MakeGridLine(grid.transform, new Vector3(x, .012f, GroundCenter.z), new Vector3(.018f, .018f, WorldDepth));
            for (var z = firstZ; z <= lastZ + 0.001f; z += spacing) MakeGridLine(grid.transform, new Vector3(GroundCenter.x, .012f, z), new Vector3(WorldWidth, .018f, .018f));
            // Reapplies the current visibility, so a rebuild does not show a hidden grid.
            grid.SetActive(gridVisible);
        }

        /// <summary>
        /// Destroys the cube's collider so lines never catch the RaycastAll used by
        /// TryExpandWorldAt. Every line gets the same gridLineMaterial object, which is why
        /// RebuildGrid can read it back from any child.
        /// </summary>
        void MakeGridLine(Transform parent, Vector3 position, Vector3 scale)
        {
            var line = GameObject.CreatePrimitive(PrimitiveType.Cube); line.name = "Grid Line";
            Destroy(line.GetComponent<Collider>()); line.transform.SetParent(parent); line.transform.position = position; line.transform.localScale = scale;
            line.GetComponent<Renderer>().material = gridLineMaterial;
        }

        /// <summary>
        /// Uses the per-axis width when positive, otherwise the single worldSize, otherwise 30, the
        /// smallest size SetWorldDimensions allows. For example, width 0 with size 80 gives 80.
        /// </summary>
        static float SavedWidth(WorldData world) => world.worldWidth > 0 ? world.worldWidth : world.worldSize > 0 ? world.worldSize : 30f;
        static float SavedDepth(WorldData world) => world.worldDepth > 0 ? world.worldDepth : world.worldSize > 0 ? world.worldSize : 30f;
        /// <summary>
        /// The larger absolute component decides. Ties, including the zero vector, fall to the z
        /// branch, so (0,0,0) gives "bottom" and forward gives "top".
        /// </summary>
        static string DirectionName(Vector3 direction) => Mathf.Abs(direction.x) > Mathf.Abs(direction.z) ? (direction.x > 0 ? "right" : "left") : (direction.z > 0 ? "top" : "bottom");

        /// <summary>
        /// RaycastAll returns hits unordered, so they are sorted nearest first. Hits without a
        /// handle are skipped, which keeps an arrow clickable behind ground or pieces. A true
        /// result tells the caller the click was used.
        /// </summary>
        bool TryExpandWorldAt(Vector2 screenPoint)
        {
            foreach (var hit in Physics.RaycastAll(worldCamera.ScreenPointToRay(screenPoint), 500f).OrderBy(h => h.distance))
            {
                // Child models can own the collider, so read the handle from any parent.
                var handle = hit.collider.GetComponentInParent<WorldExpandHandle>();
                if (handle == null) continue;
                ExpandWorld(handle.Direction);
                return true;
            }
            return false;
        }

        void EnsureWorldExpandHandles()
        {
            // Once the root exists, later calls only reposition. Without the plot nothing is
            // created, and a later call tries again.
            if (worldExpandHandles != null) { UpdateWorldExpandHandles(); return; }
            if (GameObject.Find("Blank Build Plot") == null) return;
            // A lightweight root keeps the four arrows grouped when swapping
            // between edit mode and simulation mode.
            worldExpandHandles = new GameObject("Ground Expansion Arrows");
            MakeWorldExpandArrow(Vector3.right); MakeWorldExpandArrow(Vector3.left);
            MakeWorldExpandArrow(Vector3.forward); MakeWorldExpandArrow(Vector3.back);
            UpdateWorldExpandHandles();
        }

        void MakeWorldExpandArrow(Vector3 direction)
        {
            // Clear expansion controls belong to the world ground and remain
            // visible and clickable in edit mode.
            var handle = new GameObject("Expand " + DirectionName(direction));
            // The handle's WorldExpandHandle stores the direction that TryExpandWorldAt and
            // UpdateWorldExpandHandles read back.
            handle.transform.SetParent(worldExpandHandles.transform, false);
            handle.AddComponent<WorldExpandHandle>().Initialize(direction);
            // A slim collider occupies the arrow itself, not the empty ground around it.
            handle.AddComponent<BoxCollider>().size = new Vector3(3.6f, .8f, 3.6f);

            // Each arrow builds its own material, shared by its stem and tip. Emission is only
            // turned on when the shader exposes _EmissionColor.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var material = shader != null ? new Material(shader) : null;
            if (material != null)
            {
                material.color = new Color(1.000f, 0.280f, 0.480f);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(1.000f, 0.080f, 0.220f) * 1.35f);
                }
            }

            var stem = GameObject.CreatePrimitive(PrimitiveType.Cube); stem.name = "Arrow Stem"; stem.transform.SetParent(handle.transform, false);
            // Pulled back .5 with a 2.2 length along the axis, the stem spans -1.6 to .6, and the
            // .65 width runs across it.
            stem.transform.localPosition = direction * -.5f;
            stem.transform.localScale = Mathf.Abs(direction.x) > .5f ? new Vector3(2.2f, .25f, .65f) : new Vector3(.65f, .25f, 2.2f);
            Destroy(stem.GetComponent<Collider>()); if (material != null) stem.GetComponent<Renderer>().material = material;

            var tip = new GameObject("Arrow Tip"); tip.transform.SetParent(handle.transform, false);
            tip.transform.localPosition = direction * .85f;
            // Turns the cone's +Y point to face outward along the arrow's direction.
            tip.transform.localRotation = Quaternion.FromToRotation(Vector3.up, direction);
            tip.transform.localScale = new Vector3(1.35f, 1.50f, 1.35f);
            // Each arrow gets its own new mesh instance.
            tip.AddComponent<MeshFilter>().sharedMesh = CreateArrowheadMesh();
            var tipRenderer = tip.AddComponent<MeshRenderer>(); if (material != null) tipRenderer.material = material;
        }

        /// <summary>
        /// A 12-sided cone one unit tall and wide, centred on its origin with the point at +Y.
        /// Centred, the tip placed at .85 and stretched 1.5 spans .1 to 1.6, overlapping the
        /// stem's end at .6 and staying inside the handle's 3.6 collider like the stem's -1.6.
        /// </summary>
        static Mesh CreateArrowheadMesh()
        {
            const int sides = 12;
            var vertices = new Vector3[sides + 2];
            var triangles = new int[sides * 6];
            // Index 12 is the apex and index 13 is the base centre, after the 12 ring vertices.
            vertices[sides] = Vector3.up * .5f;
            vertices[sides + 1] = Vector3.down * .5f;
            for (var i = 0; i < sides; i++)
            {
                var angle = i * Mathf.PI * 2f / sides;
                // Ring vertices lie on a .5 radius at the base height; i = 0 sits at (0, -.5, .5).
                vertices[i] = new Vector3(Mathf.Sin(angle) * .5f, -.5f, Mathf.Cos(angle) * .5f);
                // A side face up to the point and the base slice under it, wound as
                // CreatePrismMesh winds its sides and bottom cap.
                var next = (i + 1) % sides;
                // Twelve sides times two triangles each give 24 triangles, or 72 indices, matching
                // the array size.
                triangles[i * 6] = i; triangles[i * 6 + 1] = next; triangles[i * 6 + 2] = sides;
                triangles[i * 6 + 3] = sides + 1; triangles[i * 6 + 4] = next; triangles[i * 6 + 5] = i;
            }
            var mesh = new Mesh { name = "Expand Arrowhead", vertices = vertices, triangles = triangles };
            // Ring vertices are shared by side and base triangles, so the recalculated normals
            // average across that edge.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Places each arrow 2.4 m beyond its edge, measured from the plot's position. For a 100 m
        /// width, the right arrow sits 52.4 m from the centre. Its y of -.25 + .28 = .03 puts it
        /// just above the ground top.
        /// </summary>
        void UpdateWorldExpandHandles()
        {
            if (worldExpandHandles == null) return;
            var plot = GameObject.Find("Blank Build Plot"); if (plot == null) return;
            // A handle pushes the ground outward when clicked, so it should always be
            // in the world's outermost ring rather than remaining near the centre. Hidden arrows
            // are included, so one comes back once its edge can grow again (after an undo).
            foreach (var handle in worldExpandHandles.GetComponentsInChildren<WorldExpandHandle>(true))
            {
                var edgeSize = Mathf.Abs(handle.Direction.x) > .5f ? WorldWidth : WorldDepth;
                handle.transform.position = plot.transform.position + handle.Direction * (edgeSize * .5f + 2.4f) + Vector3.up * .28f;
                // An arrow is hidden once its axis reaches 250, and shown again when the size
                // drops back below.
                handle.gameObject.SetActive(edgeSize < 250f);
            }
            // They are an edit aid, not part of a running world simulation.
            worldExpandHandles.SetActive(!IsPlaytesting);
        }

    /// <summary>
    /// Creates the audio source once, as a child of this object. A spatialBlend of 0 makes it fully
    /// 2D, so volume does not depend on camera position. Looping stays off because UpdateJukebox
    /// relies on a clip ending to move on.
    /// </summary>
    void EnsureJukebox()
    {
        if (jukeboxSource != null) return;
        var host = new GameObject("Jukebox Audio");
        host.transform.SetParent(transform, false);
        jukeboxSource = host.AddComponent<AudioSource>();
        jukeboxSource.loop = false;
        jukeboxSource.playOnAwake = false;
        jukeboxSource.spatialBlend = 0;
        jukeboxSource.volume = JukeboxVolume;
    }

    /// <summary>
    /// Three cases: a playing track pauses, a jukebox that never started plays track 0, and
    /// otherwise the paused track resumes.
    /// </summary>
    public void ToggleJukebox()
    {
        EnsureJukebox();
        if (jukeboxSource.isPlaying)
        {
            jukeboxSource.Pause();
            Status = "Jukebox paused.";
        }
        else if (jukeboxTrackIndex < 0)
        {
            PlayJukeboxTrack(0);
        }
        else
        {
            jukeboxSource.UnPause();
            Status = $"♪ Resumed: {JukeboxTrackName}";
        }
    }

    public void PlayJukeboxTrack(int index)
    {
        EnsureJukebox();
        if (JukeboxTracks.Length == 0) return;
        // Wraps any index into range; the double modulo handles negatives, which C# % keeps
        // negative. With 5 tracks, -1 becomes 4 and 7 becomes 2.
        jukeboxTrackIndex = ((index % JukeboxTracks.Length) + JukeboxTracks.Length) % JukeboxTracks.Length;
        // The index is stored before the load check, so after a failed load the next
        // NextJukeboxTrack moves past that track.
        var clip = Resources.Load<AudioClip>(JukeboxTracks[jukeboxTrackIndex]);
        if (clip == null) { Status = $"Could not load {JukeboxTracks[jukeboxTrackIndex]}."; return; }
        JukeboxTrackName = clip.name;
        jukeboxSource.clip = clip;
        // Reapplies volume in case it changed while the source was idle.
        jukeboxSource.volume = JukeboxVolume;
        jukeboxSource.Play();
        Status = $"♪ Now playing: {JukeboxTrackName}";
    }

    public void NextJukeboxTrack()
    {
        // A negative index means nothing has played yet, so the jukebox starts at the first track.
        if (jukeboxTrackIndex < 0) PlayJukeboxTrack(0);
        else PlayJukeboxTrack(jukeboxTrackIndex + 1);
    }

    public void SetJukeboxVolume(float volume)
    {
        // The volume is stored even before the source exists, and EnsureJukebox applies it on
        // creation. For example, .456 is reported as 46%.
        JukeboxVolume = Mathf.Clamp01(volume);
        if (jukeboxSource != null) jukeboxSource.volume = JukeboxVolume;
        Status = $"Jukebox volume: {Mathf.RoundToInt(JukeboxVolume * 100)}%";
    }

    void UpdateJukebox()
    {
        if (jukeboxSource == null) return;
        // Auto-advance: when a track finishes (it was playing, and is no longer),
        // move on to the next one. Manual stops (Pause) do not auto-advance.
        if (jukeboxWasPlaying && !jukeboxSource.isPlaying && jukeboxSource.time < .02f)
            NextJukeboxTrack();
        // The previous state is what makes the end detectable, so this must run on every poll.
        jukeboxWasPlaying = jukeboxSource.isPlaying;
    }


        /// <summary>
        /// Returns any object named "Directional Light" with a Light, untouched. The colour, shadow
        /// and ambient settings below apply only when the light is created here. Shadow distance is
        /// raised to at least 50, never lowered.
        /// </summary>
        public Light EnsureSunLight()
        {
            var existing = GameObject.Find("Directional Light")?.GetComponent<Light>();
            if (existing != null) return existing;
            var host = new GameObject("Directional Light") { transform = { rotation = Quaternion.Euler(48, -35, 0) } };
            var light = host.AddComponent<Light>();
            light.type = LightType.Directional; light.color = new Color(1, .93f, .72f); light.intensity = 1.6f;
            // A crisp sun shadow on every object makes the world feel grounded.
            light.shadows = LightShadows.Soft; light.shadowStrength = .92f; light.shadowBias = .03f; light.shadowNormalBias = .4f;
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowDistance = Mathf.Max(QualitySettings.shadowDistance, 50f);
            // The URP asset keeps its own shadow distance, raised only when that pipeline is
            // active.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                urp.shadowDistance = Mathf.Max(urp.shadowDistance, 50f);
            RenderSettings.sun = light;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.42f, .50f, .62f);
            RenderSettings.ambientEquatorColor = new Color(.38f, .42f, .48f);
            RenderSettings.ambientGroundColor = new Color(.22f, .24f, .26f);
            RenderSettings.ambientIntensity = .55f;
            return light;
        }

        /// <summary>
        /// Lighting Studio lights are scene lights, not pieces. They share one root, and each new
        /// one takes the next of five places on a ring round the camera focus so they don't stack.
        /// </summary>
        public void AddCreatorLight(CreatorLightKind kind, Color color, float intensity, float range)
        {
            var root = GameObject.Find("Creator Lights") ?? new GameObject("Creator Lights");
            // The slot comes from the existing child count at 72° steps: the second light sits at
            // 72°, about (3.80, 1.24) from the focus, and the sixth returns to the first light's
            // position.
            var angle = root.transform.childCount * 72f * Mathf.Deg2Rad;
            var host = new GameObject("Creator " + kind + " Light");
            host.transform.SetParent(root.transform);
            // Point and neon lights glow where they stand; sun, spot and softbox sit higher and
            // aim at the focus.
            var aimed = kind is CreatorLightKind.Sun or CreatorLightKind.Spot or CreatorLightKind.Softbox;
            // Aimed kinds sit 6 m up, point lights 2.5 m, and anything else, such as neon, 1.2 m.
            host.transform.position = cameraFocus + new Vector3(Mathf.Sin(angle) * 4f, aimed ? 6f : kind == CreatorLightKind.Point ? 2.5f : 1.2f, Mathf.Cos(angle) * 4f);
            if (aimed) host.transform.rotation = Quaternion.LookRotation(cameraFocus - host.transform.position);
            var light = host.AddComponent<Light>();
            // Sun becomes Directional, Spot and Softbox become Spot, and the rest become Point.
            // Range and spot angle are set on every light, even types that ignore them.
            light.type = kind == CreatorLightKind.Sun ? LightType.Directional : aimed ? LightType.Spot : LightType.Point;
            light.color = color; light.intensity = intensity; light.range = range;
            // Unity's area lights only bake, so the softbox is a broad spot instead.
            light.spotAngle = kind == CreatorLightKind.Softbox ? 120f : 45f;
            light.shadows = kind == CreatorLightKind.Neon ? LightShadows.None : LightShadows.Soft;
            Status = $"{kind} light added near the camera focus.";
        }

        public void ToggleSkyDome()
        {
            // A custom skydome now takes over the sky, so any HDRI world-environment
            // choice no longer applies until the user picks one again.
            CurrentSkyboxName = null;
            // Cycles Off, then Day, then Night, then Off; any other stored value also goes to Off.
            var cycle = Sky switch
            {
                SkyMode.Off => SkyMode.Day,
                SkyMode.Day => SkyMode.Night,
                _ => SkyMode.Off,
            };
            Sky = cycle;
            var light = EnsureSunLight();
            // Every mode clears the skybox material and uses a solid background colour.
            RenderSettings.skybox = null;
            worldCamera.clearFlags = CameraClearFlags.SolidColor;

            if (Sky == SkyMode.Day)
            {
                worldCamera.backgroundColor = new Color(.72f, .88f, 1.0f);
                // The sky decorations take the light's current rotation, so the drawn sun or moon
                // matches where the light comes from.
                BuildSkyDecorations(light.transform.rotation, night: false);
                light.intensity = 1.85f; light.color = new Color(1f, .92f, .72f); light.shadowStrength = .92f; RenderSettings.sun = light;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = new Color(.55f, .80f, 1f);
                RenderSettings.ambientEquatorColor = new Color(.75f, .88f, .97f);
                RenderSettings.ambientGroundColor = new Color(.42f, .52f, .50f);
                RenderSettings.ambientIntensity = .60f;
                RenderSettings.fog = true; RenderSettings.fogColor = new Color(.55f, .78f, 1f); RenderSettings.fogDensity = .0008f;
                Status = "Bright blue sky added — the sun's out!";
            }
            else if (Sky == SkyMode.Night)
            {
                worldCamera.backgroundColor = new Color(.030f, .050f, .130f);
                BuildSkyDecorations(light.transform.rotation, night: true);
                light.intensity = .22f; light.color = new Color(.6f, .7f, 1f);
                RenderSettings.sun = light;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = new Color(.10f, .13f, .28f);
                RenderSettings.ambientEquatorColor = new Color(.08f, .10f, .20f);
                RenderSettings.ambientGroundColor = new Color(.03f, .04f, .08f);
                RenderSettings.fog = true; RenderSettings.fogColor = new Color(.05f, .07f, .17f); RenderSettings.fogDensity = .0012f;
                Status = "Night sky added — moon and stars are out.";
            }
            else
            {
                // Off restores the light and ambient values EnsureSunLight uses when it creates
                // the sun.
                RemoveSkyDecorations();
                RenderSettings.fog = false;
                ApplyDefaultEditorHorizon();
                light.intensity = 1.6f; light.color = new Color(1f, .93f, .72f); light.shadowStrength = .92f; RenderSettings.sun = light;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = new Color(.42f, .50f, .62f);
                RenderSettings.ambientEquatorColor = new Color(.38f, .42f, .48f);
                RenderSettings.ambientGroundColor = new Color(.22f, .24f, .26f);
                RenderSettings.ambientIntensity = .55f;
                Status = "Skydome hidden — neutral editor horizon restored.";
            }
        }

        // Switches every street lamp's light and emissive bulb on/off together.
        public void ToggleStreetLamps()
        {
            // The shared flag flips first, so every matching lamp gets the same state even if
            // lamps were out of sync.
            streetLampsOn = !streetLampsOn;
            var lamps = 0;
            // Lamps are recognised only by their model source path. The count includes lamps that
            // lack a "Lamp Glow" child.
            foreach (var piece in Pieces.Where(p => p != null && p.ModelSourcePath == StreetLampResourcePath))
            {
                var glowTransform = piece.transform.Find("Lamp Glow");
                if (glowTransform != null)
                {
                    var lampLight = glowTransform.GetComponent<Light>();
                    if (lampLight != null)
                    {
                        lampLight.enabled = streetLampsOn;
                        lampLight.intensity = streetLampsOn ? 2.4f : 0f;
                    }
                    var bulb = glowTransform.Find("Lamp Bulb Glow");
                    var bulbRenderer = bulb != null ? bulb.GetComponent<Renderer>() : null;
                    if (bulbRenderer != null)
                    {
                        bulbRenderer.enabled = streetLampsOn;
                        // Reading Renderer.material gives this renderer its own material copy, so
                        // the emission change affects only this bulb.
                        if (bulbRenderer.material.HasProperty("_EmissionColor"))
                        {
                            if (streetLampsOn)
                            {
                                bulbRenderer.material.EnableKeyword("_EMISSION");
                                bulbRenderer.material.SetColor("_EmissionColor", new Color(1f, 0.85f, 0.55f) * 3f);
                            }
                            else
                            {
                                bulbRenderer.material.SetColor("_EmissionColor", Color.black);
                                bulbRenderer.material.DisableKeyword("_EMISSION");
                            }
                        }
                    }
                }
                lamps++;
            }
            Status = lamps == 0
                ? "No street lamps in this world yet."
                : streetLampsOn ? $"Street lamps on ({lamps})." : $"Street lamps off ({lamps}).";
        }

        void BuildSkyDecorations(Quaternion sunRotation, bool night)
        {
            // Clearing first keeps repeated toggles from stacking several domes, suns and cloud
            // sets.
            RemoveSkyDecorations();
            skyDecorations = new GameObject("Sky Decorations");
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            // A dome textured by a vertical gradient, so the sky fades from the
            // horizon up to straight above.
            var dome = new GameObject("Sky Dome");
            dome.transform.SetParent(skyDecorations.transform);
            dome.transform.position = Vector3.zero;
            dome.transform.localScale = Vector3.one * 500f;
            dome.AddComponent<MeshFilter>().sharedMesh = CreateDomeMesh(14, 20);
            var domeRenderer = dome.AddComponent<MeshRenderer>();
            domeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            domeRenderer.receiveShadows = false;
            var skyMaterial = new Material(shader) { mainTexture = BuildSkyGradientTexture(night) };
            if (skyMaterial.HasProperty("_BaseMap")) skyMaterial.SetTexture("_BaseMap", skyMaterial.mainTexture);
            // A _Cull of 0 is Off, so both faces render and the dome is visible from inside.
            if (skyMaterial.HasProperty("_Cull")) skyMaterial.SetInt("_Cull", 0);
            domeRenderer.material = skyMaterial;

            // This points back along the light's forward, toward where the light comes from. The
            // glow is placed at 308, slightly past the disc at 300, so it sits behind it.
            var direction = -(sunRotation * Vector3.forward);
            // Give the sun/moon a larger local aura using a texture with an alpha halo.
            var auraColor = night ? new Color(.78f, .84f, 1f) : new Color(1f, .86f, .5f);
            var glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = "Sky Glow"; glow.transform.SetParent(skyDecorations.transform);
            glow.transform.position = direction * 308f + Vector3.up * 40f;
            glow.transform.localScale = Vector3.one * (night ? 78f : 100f);
            Destroy(glow.GetComponent<Collider>());
            var glowRenderer = glow.GetComponent<Renderer>();
            var glowMaterial = new Material(shader) { mainTexture = BuildGlowTexture(auraColor) };
            if (glowMaterial.HasProperty("_BaseMap")) glowMaterial.SetTexture("_BaseMap", glowMaterial.mainTexture);
            // Transparency is only configured on shaders exposing _Surface; queue 3000 draws the
            // glow after opaque geometry.
            if (glowMaterial.HasProperty("_Surface"))
            {
                glowMaterial.SetFloat("_Surface", 1f);
                glowMaterial.SetFloat("_ZWrite", 0f);
                glowMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                glowMaterial.renderQueue = (int)RenderQueue.Transparent;
            }
            glowRenderer.material = glowMaterial;
            glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
            glowRenderer.receiveShadows = false;
            glow.AddComponent<Billboard>().Target = worldCamera;

            var celestial = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            celestial.name = night ? "Sky Moon" : "Sky Sun"; celestial.transform.SetParent(skyDecorations.transform);
            celestial.transform.position = direction * 300f + Vector3.up * 40f;
            celestial.transform.localScale = Vector3.one * (night ? 16f : 28f);
            Destroy(celestial.GetComponent<Collider>());
            var celestialRenderer = celestial.GetComponent<Renderer>();
            var color = night ? new Color(.92f, .94f, 1f) : new Color(1f, .95f, .72f);
            // Components above 1 brighten the disc. _BaseColor is set as well, because URP shaders
            // read that property rather than the legacy colour.
            var material = new Material(shader) { color = color * (night ? 1.6f : 2.2f) };
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color * (night ? 1.6f : 2.2f));
            celestialRenderer.material = material;
            // Clouds are clusters of soft, textured puffs.
            var cloudTexture = BuildCloudShadingTexture(night);
            var cloudTint = night ? new Color(.55f, .62f, .85f) : Color.white;
            // Nine clouds at 40° steps with up to ±.25 rad of jitter go round the full circle.
            // Each has 3 to 5 puffs, because the integer Range excludes its upper bound.
            for (var index = 0; index < 9; index++)
            {
                var angle = index * 40f * Mathf.Deg2Rad + UnityEngine.Random.Range(-.25f, .25f);
                var radius = UnityEngine.Random.Range(170f, 260f);
                var height = UnityEngine.Random.Range(45f, 95f);
                var position = new Vector3(Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius);
                var cloud = new GameObject("Cloud");
                cloud.transform.SetParent(skyDecorations.transform);
                cloud.transform.position = position;
                var puffs = UnityEngine.Random.Range(3, 6);
                for (var puff = 0; puff < puffs; puff++)
                {
                    var part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    part.name = "Cloud Puff";
                    part.transform.SetParent(cloud.transform, false);
                    part.transform.localPosition = new Vector3(
                        UnityEngine.Random.Range(-9f, 9f), UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(-4f, 4f));
                    var puffScale = UnityEngine.Random.Range(6f, 10f);
                    part.transform.localScale = new Vector3(puffScale, puffScale * .7f, puffScale);
                    Destroy(part.GetComponent<Collider>());
                    // Every puff gets its own material, but all share the one cloud texture built
                    // above.
                    part.GetComponent<Renderer>().material = new Material(shader) { mainTexture = cloudTexture, color = cloudTint };
                }
            }
        }

        void RemoveSkyDecorations()
        {
            // Destroying the root also removes every dome, glow and cloud child. Their materials,
            // textures and the dome mesh were made for them alone, so they go too.
            if (skyDecorations != null)
            {
                // Both the texture and the material of each renderer are destroyed, since
                // BuildSkyDecorations created them only for these objects.
                foreach (var renderer in skyDecorations.GetComponentsInChildren<Renderer>(true)) { Destroy(renderer.sharedMaterial.mainTexture); Destroy(renderer.sharedMaterial); }
                if (skyDecorations.transform.Find("Sky Dome") is Transform dome) Destroy(dome.GetComponent<MeshFilter>().sharedMesh);
                Destroy(skyDecorations);
            }
            // The field is cleared even when there was nothing to remove.
            skyDecorations = null;
        }

        // A soft circular blob fading toward the texture's edges, used for the sun/moon aura
        // so the light looks like it glows out of the disc rather than being a hard quad edge.
        static Texture2D BuildGlowTexture(Color coreColor)
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Sky Glow", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // With half at 31.5, pixel offsets map to -1..1 from the centre.
            var half = (size - 1) * .5f;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var offsetX = (x - half) / half;
                    var offsetY = (y - half) / half;
                    // Alpha is (1 - distance)^1.6, clamped at 0. For example, distance .5 gives
                    // about .33, and the midpoint of an edge and everything past the inscribed
                    // circle give 0.
                    var alpha = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(offsetX * offsetX + offsetY * offsetY)), 1.6f);
                    // Only alpha fades; RGB stays the core colour, and clamp wrapping keeps the
                    // edges from bleeding.
                    texture.SetPixel(x, y, new Color(coreColor.r, coreColor.g, coreColor.b, alpha));
                }
            texture.Apply();
            return texture;
        }
    }
}
