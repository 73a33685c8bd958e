/*
 * Builds the procedural textures and meshes for the scene's environment and manages the stylized
 * ocean. It makes a spotlight beam texture, a cloud shading strip, a sky dome hemisphere and a sky
 * gradient, which comes either from row-averaging a painted image or from a procedural colour
 * ramp. BuildWaterMaterial turns a WaterPreset into a fresh material from the
 * TorreTor/StylizedWater shader. ToggleOcean, SetWaterPreset and SetOceanSkyReflection create the
 * ocean plane on demand through EnsureOceanPlane, assign rebuilt materials and place the plane at
 * OceanSurfaceY. They share oceanPlane, Ocean, CurrentWaterPreset and OceanReflectsSky, and
 * OceanReflectsSky must be set before a material is built because it is read only at build time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        // ---------------------------------------------
        // Textures / Sky
        // ---------------------------------------------

        private static Texture2D BuildLightBeamTexture()
        {
            // Only alpha carries the shape. At the bottom row (v = 0) the cone spans the full
            // width at 0.05 opacity. At the top row it narrows to 5% of the half-width at 0.25
            // opacity, so the beam is brightest and thinnest at the top.
            const int width = 48;
            const int height = 96;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "Avatar Preview Spotlight Beam",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // The centre is 23.5, so u runs from -1 at x = 0 to +1 at x = 47. At the top row only
            // |u| ≤ 0.05 survives, which leaves columns 23 and 24 (|u| ≈ 0.021).
            float center = (width - 1) * 0.5f;
            for (int y = 0; y < height; y++)
            {
                float v = y / (float)(height - 1);
                float halfWidth = Mathf.Lerp(1.0f, 0.05f, v);
                float verticalFade = Mathf.Lerp(0.05f, 0.25f, v);
                for (int x = 0; x < width; x++)
                {
                    float u = (x - center) / center;
                    // halfWidth never drops below 0.05 with these lerp ends, so the fallback of
                    // 1.0 (fully transparent) only matters if the endpoints change.
                    float centerDistance = halfWidth > 0.0001f ? Mathf.Abs(u) / halfWidth : 1.0f;
                    // A distance of 1 or more is clamped to 1, and SmoothStep(1) = 1 gives alpha
                    // 0. The edges fade to nothing smoothly rather than with a hard cut.
                    float horizontalFade = 1.0f - Mathf.SmoothStep(0.0f, 1.0f, Mathf.Clamp01(centerDistance));
                    float alpha = horizontalFade * verticalFade;
                    texture.SetPixel(x, y, new Color(1.0f, 0.97f, 0.85f, alpha));
                }
            }

            // Apply uploads the SetPixel writes to the GPU. Without it, the texture would render
            // with its uninitialised contents.
            texture.Apply();
            return texture;
        }

        private static Texture2D BuildCloudShadingTexture(bool night)
        {
            // Every column is identical, so a 4-pixel width is enough. The 32 rows carry a
            // vertical ramp from the bottom colour (y = 0) to the top colour.
            const int width = 4;
            const int height = 32;
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGB24, false)
            {
                name = "Cloud Shading",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // The night variant shifts both ends toward darker blue. The day variant runs from
            // pale blue at the bottom to pure white at the top.
            Color top = night ? new Color(0.84f, 0.88f, 1.0f) : Color.white;
            Color bottom = night ? new Color(0.4f, 0.46f, 0.68f) : new Color(0.72f, 0.8f, 0.92f);
            for (int y = 0; y < height; y++)
            {
                // SmoothStep eases the ramp so the top and bottom bands hold their colours longer
                // than a linear blend would.
                float v = Mathf.SmoothStep(0.0f, 1.0f, y / (float)(height - 1));
                Color rowColor = Color.Lerp(bottom, top, v);
                for (int x = 0; x < width; x++)
                    texture.SetPixel(x, y, rowColor);
            }

            texture.Apply();
            return texture;
        }

        // A hemisphere with spherical UVs; every latitude ring uses its own
        // cos/sin pair.
        private static Mesh CreateDomeMesh(int rings, int segments)
        {
            // The grid has (rings + 1) × (segments + 1) vertices. The last column repeats the
            // first at azimuth 2π but with u = 1, so no triangle interpolates u from 1 back to 0
            // across the seam.
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();

            for (int ring = 0; ring <= rings; ring++)
            {
                // Ring 0 is the zenith (phi = 90°, radius 0), where every vertex of that ring
                // collapses onto the top point. Ring == rings is the horizon, with y = 0 and
                // radius 1.
                float v = ring / (float)rings;
                float phi = (1.0f - v) * Mathf.PI * 0.5f;  // 90° at the zenith down to the 0° horizon
                float y = Mathf.Sin(phi);
                float radius = Mathf.Cos(phi);
                for (int segment = 0; segment <= segments; segment++)
                {
                    float u = segment / (float)segments;
                    float azimuth = u * Mathf.PI * 2.0f;
                    vertices.Add(new Vector3(Mathf.Cos(azimuth) * radius, y, Mathf.Sin(azimuth) * radius));
                    // The v coordinate is flipped so that UV v = 1 sits at the zenith and 0 at the
                    // horizon. This matches the sky gradient textures, whose row 0 is the horizon.
                    uvs.Add(new Vector2(u, 1.0f - v));
                }
            }

            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    // a is (ring, segment), b is the next segment on the same ring, c is the same
                    // segment one ring lower and d is diagonal from a. For example, with segments
                    // = 4 the row stride is 5, so ring 1 segment 2 gives a = 7, b = 8, c = 12 and
                    // d = 13.
                    int a = ring * (segments + 1) + segment;
                    int b = a + 1;
                    int c = a + segments + 1;
                    int d = c + 1;
                    // The two triangles cover one quad, and their index order sets which side
                    // Unity treats as front and which way RecalculateNormals points. On ring 0, a
                    // and b share the zenith point, so a-c-b has zero area and only b-c-d covers
                    // the cap.
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(b);
                    triangles.Add(b);
                    triangles.Add(c);
                    triangles.Add(d);
                }
            }

            Mesh mesh = new Mesh()
            {
                name = "Sky Dome Mesh",
            };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------------------------------------------
        // Ocean & Water
        // ---------------------------------------------

        /// <summary>
        /// The WATER STYLE looks; Ocean is the turquoise look every preset without a case of its
        /// own falls back to.
        /// </summary>
        public enum WaterPreset { Ocean, Tropical, Lagoon, Murky, Moonlit, OpenSea, RoughSea }

        /// <summary>
        /// Returns null when the shader cannot be found, so callers receive null instead of a
        /// material. Each call creates a new material starting from the shader's own property
        /// defaults, and the name becomes, for example, "Tropical Lagoon Water".
        /// </summary>
        private Material BuildWaterMaterial(float waveScale, WaterPreset preset = WaterPreset.Tropical)
        {
            Shader shader = Shader.Find("TorreTor/StylizedWater");
            if (shader == null)
                return null;

            Material material = new Material(shader)
            {
                name = WaterPresetName(preset) + " Water"
            };
            switch (preset)
            {
                // RoughSea pushes amplitude, chop, speed, foam and whitecaps highest and clarity
                // lowest of all the presets.
                case WaterPreset.RoughSea:
                    material.SetColor("_ShallowColor", new Color(0.06f, 0.52f, 0.61f, 0.74f));
                    material.SetColor("_DeepColor", new Color(0.008f, 0.09f, 0.22f, 0.98f));
                    material.SetFloat("_DepthFadeDistance", 6.5f);
                    material.SetColor("_FoamColor", new Color(0.98f, 1f, 1f, 1f));
                    material.SetFloat("_FoamDistance", 2.2f);
                    material.SetFloat("_WaveSpeed", 1.65f);
                    material.SetFloat("_WaveAmplitude", 1.72f);
                    material.SetFloat("_WaveChop", 7.6f);
                    material.SetFloat("_FresnelPower", 2.8f);
                    material.SetFloat("_SpecularPower", 68f);
                    material.SetFloat("_GlitterIntensity", 3.8f);
                    material.SetFloat("_RippleStrength", 0.58f);
                    material.SetFloat("_RippleScale", 2.3f);
                    material.SetFloat("_SurfaceVariation", 0.13f);
                    material.SetFloat("_RefractionStrength", 0.03f);
                    material.SetFloat("_WaterClarity", 0.42f);
                    material.SetFloat("_CausticsIntensity", 0.03f);
                    material.SetFloat("_FoamFleckIntensity", 1.35f);
                    material.SetFloat("_WhitecapIntensity", 2.0f);
                    break;
                case WaterPreset.OpenSea:
                    // Natural blue open water, optically deep.
                    material.SetColor("_ShallowColor", new Color(0.07f, 0.62f, 0.70f, 0.68f));
                    material.SetColor("_DeepColor", new Color(0.015f, 0.16f, 0.30f, 0.96f));
                    material.SetFloat("_DepthFadeDistance", 8.0f);
                    material.SetColor("_FoamColor", new Color(0.96f, 1f, 1f, 1f));
                    material.SetFloat("_FoamDistance", 1.8f);
                    material.SetFloat("_WaveSpeed", 1.15f);
                    material.SetFloat("_WaveAmplitude", 1.22f);
                    material.SetFloat("_WaveChop", 6.2f);
                    material.SetFloat("_FresnelPower", 3.2f);
                    material.SetFloat("_SpecularPower", 82f);
                    material.SetFloat("_GlitterIntensity", 3.5f);
                    material.SetFloat("_RippleStrength", 0.46f);
                    material.SetFloat("_RippleScale", 1.8f);
                    material.SetFloat("_SurfaceVariation", 0.11f);
                    material.SetFloat("_RefractionStrength", 0.026f);
                    material.SetFloat("_WaterClarity", 0.58f);
                    material.SetFloat("_CausticsIntensity", 0.08f);
                    material.SetFloat("_FoamFleckIntensity", 0.9f);
                    material.SetFloat("_WhitecapIntensity", 1.65f);
                    break;
                // Tropical sets every property RoughSea and OpenSea set except _WaveChop, which
                // therefore keeps the shader's default.
                case WaterPreset.Tropical:
                    material.SetColor("_ShallowColor", new Color(0.055f, 0.68f, 0.52f, 0.56f));
                    material.SetColor("_DeepColor", new Color(0.018f, 0.25f, 0.31f, 0.86f));
                    material.SetFloat("_DepthFadeDistance", 7.5f);
                    material.SetColor("_FoamColor", new Color(1.0f, 1.0f, 0.98f, 1f));
                    material.SetFloat("_FoamDistance", 1.6f);
                    material.SetFloat("_WaveSpeed", 0.70f);
                    material.SetFloat("_WaveAmplitude", 0.40f);
                    material.SetFloat("_FresnelPower", 4.5f);
                    material.SetFloat("_SpecularPower", 105f);
                    material.SetFloat("_GlitterIntensity", 2.8f);
                    material.SetFloat("_RippleStrength", 0.34f);
                    material.SetFloat("_RippleScale", 2.15f);
                    material.SetFloat("_SurfaceVariation", 0.07f);
                    material.SetFloat("_RefractionStrength", 0.022f);
                    material.SetFloat("_WaterClarity", 0.76f);
                    material.SetFloat("_CausticsIntensity", 0.20f);
                    material.SetFloat("_FoamFleckIntensity", 0.72f);
                    material.SetFloat("_WhitecapIntensity", 1.15f);
                    break;
                // Lagoon, Murky, Moonlit and the default case set only colours, depth fade, foam,
                // wave speed and amplitude, fresnel, specular and glitter. Chop, ripples, clarity,
                // refraction, caustics, flecks and whitecaps keep the shader defaults.
                case WaterPreset.Lagoon:
                    material.SetColor("_ShallowColor", new Color(0.4f, 0.95f, 0.6f, 0.58f));
                    material.SetColor("_DeepColor", new Color(0.05f, 0.48f, 0.35f, 0.88f));
                    material.SetFloat("_DepthFadeDistance", 5f);
                    material.SetColor("_FoamColor", new Color(0.95f, 1f, 0.9f, 1f));
                    material.SetFloat("_FoamDistance", 1.4f);
                    material.SetFloat("_WaveSpeed", 0.6f);
                    material.SetFloat("_WaveAmplitude", 0.35f);
                    material.SetFloat("_FresnelPower", 4f);
                    material.SetFloat("_SpecularPower", 110f);
                    material.SetFloat("_GlitterIntensity", 1.4f);
                    break;
                case WaterPreset.Murky:
                    material.SetColor("_ShallowColor", new Color(0.42f, 0.40f, 0.22f, 0.85f));
                    material.SetColor("_DeepColor", new Color(0.14f, 0.14f, 0.06f, 0.98f));
                    material.SetFloat("_DepthFadeDistance", 1.6f);
                    material.SetColor("_FoamColor", new Color(0.6f, 0.62f, 0.5f, 1f));
                    material.SetFloat("_FoamDistance", 0.8f);
                    material.SetFloat("_WaveSpeed", 0.5f);
                    material.SetFloat("_WaveAmplitude", 0.3f);
                    material.SetFloat("_FresnelPower", 2.5f);
                    material.SetFloat("_SpecularPower", 40f);
                    material.SetFloat("_GlitterIntensity", 0.3f);
                    break;
                case WaterPreset.Moonlit:
                    material.SetColor("_ShallowColor", new Color(0.18f, 0.28f, 0.5f, 0.8f));
                    material.SetColor("_DeepColor", new Color(0.02f, 0.05f, 0.16f, 0.97f));
                    material.SetFloat("_DepthFadeDistance", 3.5f);
                    material.SetColor("_FoamColor", new Color(0.75f, 0.82f, 1f, 1f));
                    material.SetFloat("_FoamDistance", 1f);
                    material.SetFloat("_WaveSpeed", 0.55f);
                    material.SetFloat("_WaveAmplitude", 0.5f);
                    material.SetFloat("_FresnelPower", 5f);
                    material.SetFloat("_SpecularPower", 160f);
                    material.SetFloat("_GlitterIntensity", 1.8f);
                    break;
                // Only WaterPreset.Ocean reaches this case among the declared values.
                default: // Turquoise
                    material.SetColor("_ShallowColor", new Color(0.22f, 0.78f, 0.74f, 0.75f));
                    material.SetColor("_DeepColor", new Color(0.02f, 0.16f, 0.32f, 0.96f));
                    material.SetFloat("_DepthFadeDistance", 4f);
                    material.SetColor("_FoamColor", new Color(0.95f, 1f, 1f, 1f));
                    material.SetFloat("_FoamDistance", 1.2f);
                    material.SetFloat("_WaveSpeed", 1.0f);
                    material.SetFloat("_WaveAmplitude", 0.65f);
                    material.SetFloat("_FresnelPower", 3.5f);
                    material.SetFloat("_SpecularPower", 90f);
                    material.SetFloat("_GlitterIntensity", 1.6f);
                    break;
            }

            // These two are applied after the switch, so every preset gets them. Callers pass 1
            // for the ocean plane and 8 for organic water pieces.
            material.SetFloat("_WaveScale", waveScale);
            // The flag is sampled once here. Changing OceanReflectsSky later has no effect on
            // existing materials until they are rebuilt, which is why SetOceanSkyReflection
            // rebuilds them.
            material.SetFloat("_SkyReflection", OceanReflectsSky ? 1f : 0f);
            return material;
        }

        /// <summary>
        /// The result is used both for the material name and for Status messages. WaterPreset.Ocean
        /// falls to the default case.
        /// </summary>
        private static string WaterPresetName(WaterPreset preset)
        {
            switch (preset)
            {
                case WaterPreset.Tropical: return "Tropical Lagoon";
                case WaterPreset.Lagoon: return "Emerald Lagoon";
                case WaterPreset.Murky: return "Murky Swamp";
                case WaterPreset.Moonlit: return "Moonlit Sea";
                case WaterPreset.OpenSea: return "Natural Open Sea";
                case WaterPreset.RoughSea: return "Rough Foaming Sea";
                default: return "Ocean";
            }
        }

        // A dense grid mesh with actual vertices for the shader to displace.
        private static Mesh CreateOceanGridMesh(int segments, float size)
        {
            // The segment count is clamped to a minimum of 2. EnsureOceanPlane's 180 gives 181 ×
            // 181 = 32,761 vertices and 180 × 180 × 6 = 194,400 triangle indices.
            segments = Mathf.Max(2, segments);
            List<Vector3> vertices = new List<Vector3>((segments + 1) * (segments + 1));
            // The vertex list is still empty, so its Capacity, the requested (segments + 1)²,
            // serves as the size hint for the UV list.
            List<Vector2> uvs = new List<Vector2>(vertices.Capacity);
            List<int> triangles = new List<int>(segments * segments * 6);
            float half = size * 0.5f;
            for (int row = 0; row <= segments; row++)
            {
                for (int column = 0; column <= segments; column++)
                {
                    float u = column / (float)segments;
                    float v = row / (float)segments;
                    // The grid is centred on the local origin, spanning -half to +half in X and Z.
                    // It is flat at y = 0, leaving the vertical shape to the shader's
                    // displacement.
                    vertices.Add(new Vector3(u * size - half, 0.0f, v * size - half));
                    uvs.Add(new Vector2(u, v));
                }
            }

            for (int row = 0; row < segments; row++)
            {
                for (int column = 0; column < segments; column++)
                {
                    // Indices are row-major. b is the next row (+Z), c the next column and d the
                    // diagonal. For example, with segments = 2 the stride is 3, so row 0 column 1
                    // gives a = 1, b = 4, c = 2 and d = 5.
                    int a = row * (segments + 1) + column;
                    int b = a + segments + 1;
                    int c = a + 1;
                    int d = b + 1;
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                    triangles.Add(c);
                    triangles.Add(b);
                    triangles.Add(d);
                }
            }

            Mesh mesh = new Mesh { name = "Ocean Grid" };
            // 16-bit indices cannot address more than 65,536 vertices, so the format must be set
            // before SetTriangles. Segments of 255 or more (256² = 65,536 vertices) switch to
            // 32-bit.
            mesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The flat grid's bounds have zero height, but the shader lifts and lowers vertices.
            // Expand adds 6 to the size, so the bounds grow by 3 units up and 3 down, keeping
            // frustum culling from dropping the plane while waves rise.
            Bounds bounds = mesh.bounds;
            bounds.Expand(new Vector3(0f, 6f, 0f));
            mesh.bounds = bounds;
            return mesh;
        }

        /// <summary>
        /// Every preset except OpenSea and RoughSea sits at OceanBaseY. Those two are placed lower.
        /// </summary>
        private static float OceanSurfaceY(WaterPreset preset)
        {
            switch (preset)
            {
                case WaterPreset.OpenSea: return -1.45f;
                case WaterPreset.RoughSea: return -2.0f; // big rolling swells
                default: return OceanBaseY;
            }
        }

        /// <summary>
        /// The plane is created only once and reused afterwards. It is 3000 units wide with 180
        /// segments, so each quad is about 16.7 units. No material or collider is added here, and
        /// callers assign the material afterwards.
        /// </summary>
        private void EnsureOceanPlane()
        {
            if (oceanPlane != null)
                return;

            oceanPlane = new GameObject("Ocean");
            MeshFilter filter = oceanPlane.AddComponent<MeshFilter>();
            filter.sharedMesh = CreateOceanGridMesh(180, 3000f);
            MeshRenderer renderer = oceanPlane.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        public void ToggleOcean()
        {
            // Any visible mode counts as shown, so this toggles between Off and Ocean.
            Ocean = Ocean != OceanMode.Off ? OceanMode.Off : OceanMode.Ocean;
            // Showing the plane always rebuilds the material from CurrentWaterPreset and
            // re-centres it on GroundCenter at the preset's height.
            if (Ocean == OceanMode.Ocean)
            {
                EnsureOceanPlane();
                oceanPlane.GetComponent<MeshRenderer>().material = BuildWaterMaterial(1, CurrentWaterPreset);
                oceanPlane.transform.position = new Vector3(GroundCenter.x, OceanSurfaceY(CurrentWaterPreset), GroundCenter.z);
                oceanPlane.SetActive(true);
                Status = WaterPresetName(CurrentWaterPreset) + " added — build an island in the middle of your world! Pick a different look under WATER STYLE.";
            }
            else
            {
                if (oceanPlane != null)
                    oceanPlane.SetActive(false);
                Status = "Ocean hidden.";
            }
        }

        public void SetWaterPreset(WaterPreset preset)
        {
            // The preset is stored first so that later toggles and the sky-reflection rebuild
            // reuse it. Choosing a style also forces the ocean visible.
            CurrentWaterPreset = preset;
            EnsureOceanPlane();
            MeshRenderer renderer = oceanPlane.GetComponent<MeshRenderer>();
            // Each style builds fresh materials, so the ones they replace are destroyed.
            Destroy(renderer.sharedMaterial);
            renderer.material = BuildWaterMaterial(1, preset);
            oceanPlane.transform.position = new Vector3(GroundCenter.x, OceanSurfaceY(preset), GroundCenter.z);
            oceanPlane.SetActive(true);
            Ocean = OceanMode.Ocean;

            // Update any organic water meshes (oceans, lakes, etc.)
            IEnumerable<BuildPiece> waters = Pieces.Where(p => p != null && p.ModelSourcePath == OrganicWaterMeshMarker);
            foreach (var p in waters)
            {
                var r = p.GetComponent<MeshRenderer>();
                if (r != null)
                {
                    Destroy(r.sharedMaterial);
                    r.material = BuildWaterMaterial(8, preset);
                }
            }

            Status = "Water style set to " + WaterPresetName(preset) + ".";
        }

        public void SetOceanSkyReflection(bool enabled)
        {
            // The flag is set before any rebuild because BuildWaterMaterial reads it.
            OceanReflectsSky = enabled;
            // Only a visible ocean is rebuilt here. A hidden plane keeps its old material until
            // ToggleOcean or SetWaterPreset builds a new one, and that build picks up the flag.
            if (oceanPlane != null && OceanEnabled)
            {
                Destroy(oceanPlane.GetComponent<MeshRenderer>().sharedMaterial);
                oceanPlane.GetComponent<MeshRenderer>().material = BuildWaterMaterial(1, CurrentWaterPreset);
            }
            // Organic water pieces are rebuilt whether or not the ocean plane is shown.
            IEnumerable<BuildPiece> waters = Pieces.Where(p => p != null && p.ModelSourcePath == OrganicWaterMeshMarker);
            foreach (var p in waters)
            {
                var r = p.GetComponent<MeshRenderer>();
                if (r != null)
                {
                    Destroy(r.sharedMaterial);
                    r.material = BuildWaterMaterial(8, CurrentWaterPreset);
                }
            }
            Status = enabled ? "Sky reflections enabled on ocean water." : "Sky reflections disabled on ocean water.";
        }

        private static Texture2D BuildSkyGradientTexture(bool night)
        {
            // Night always uses the procedural starfield gradient; by day the
            // painted skydome image is tried first.
            if (!night)
            {
                // If the image is missing, a warning is logged and control falls through to the
                // procedural gradient.
                Texture2D sourceSky = Resources.Load<Texture2D>("Textures/Environment/Skydome/SkydomeDefault");
                if (sourceSky == null)
                {
                    Debug.LogWarning("Sky: Resources.Load<Texture2D>(\"Textures/Environment/Skydome/SkydomeDefault\") returned null.");
                }
                else
                {
                    try
                    {
                        // Reading pixels can throw, for example when the image is not
                        // CPU-readable. The catch below turns that into the procedural fallback
                        // instead of a failure.
                        Texture2D skyGradient = BuildSkyGradientFromImage(sourceSky);
                        // Rows 0, 64 and 127 of the 128-row strip are the horizon, middle and
                        // zenith samples.
                        Debug.Log($"Sky: built gradient from image OK ({sourceSky.width}x{sourceSky.height}). Sample colors — horizon={skyGradient.GetPixel(0, 0)}, mid={skyGradient.GetPixel(0, 64)}, zenith={skyGradient.GetPixel(0, 127)}.");
                        return skyGradient;
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogWarning("Sky: reading pixels from the sky image failed (" + ex.Message +
                                         "); falling back to the procedural gradient. Check that the texture's " +
                                         "Read/Write Enabled import setting actually took effect.");
                    }
                }
            }

            // In the procedural fallback, row 0 is the horizon and row 127 the zenith, matching
            // the dome's UV v.
            const int size = 128;
            Texture2D gradient = new Texture2D(size, size, TextureFormat.RGB24, false)
            {
                name = night ? "Night Sky Gradient" : "Day Sky Gradient",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Texture2D source = gradient;
            Color horizon = night ? new Color(0.10f, 0.12f, 0.28f) : new Color(0.88f, 0.93f, 1.0f);
            Color mid = night ? new Color(0.045f, 0.06f, 0.17f) : new Color(0.40f, 0.68f, 0.97f);
            Color zenith = night ? new Color(0.015f, 0.02f, 0.08f) : new Color(0.06f, 0.28f, 0.72f);

            for (int y = 0; y < size; y++)
            {
                float v = y / (float)(size - 1);
                // Below v = 0.35 the horizon blends to mid with exponent 0.7, which leaves the
                // horizon colour quickly: v = 0.175 gives t = 0.5^0.7 ≈ 0.62. Above that the blend
                // from mid to zenith is linear, so v = 0.675 gives t = 0.5.
                Color rowColor = v < 0.35f
                    ? Color.Lerp(horizon, mid, Mathf.Pow(v / 0.35f, 0.7f))
                    : Color.Lerp(mid, zenith, (v - 0.35f) / 0.65f);
                for (int x = 0; x < size; x++)
                {
                    Color pixel = rowColor;
                    // Rows 8–127 (v > 0.06) qualify, which is 15,360 pixels. A 0.25% chance each
                    // gives about 38 stars per texture, each pushed 60–100% toward white, and the
                    // random pattern differs on every call.
                    if (night && v > 0.06f && UnityEngine.Random.value > 0.9975f)
                        pixel = Color.Lerp(pixel, Color.white, UnityEngine.Random.Range(0.6f, 1.0f));
                    source.SetPixel(x, y, pixel);
                }
            }

            // Column 0 is copied into the last column so the left and right edges match where the
            // dome's u meets itself. Otherwise stars would show a seam.
            for (int y = 0; y < size; y++)
                source.SetPixel(size - 1, y, source.GetPixel(0, y));
            source.Apply();
            return source;
        }

        // Averages each row of the painted sky image into a narrow vertical
        // gradient strip.
        private static Texture2D BuildSkyGradientFromImage(Texture2D source)
        {
            ((Texture)source).wrapMode = TextureWrapMode.Clamp;
            const int width = 4, height = 128;
            Texture2D output = new Texture2D(width, height, TextureFormat.RGB24, false)
            {
                name = "Day Sky Gradient (Painted)",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            Texture2D result = output;
            for (int y = 0; y < height; y++)
            {
                // Rows sample v from 0.01 to 0.99, staying off the image's very top and bottom
                // edges.
                float v = Mathf.Lerp(0.01f, 0.99f, y / (float)(height - 1));

                // 11 samples (prime, to avoid aliasing against the image seam)
                // spread across the full width of the image.
                const int samples = 11;
                Color rowColor = Color.black;
                for (int s = 0; s < samples; s++)
                {
                    // Samples sit at the midpoints of 11 equal slices, mapped into 0.03–0.97. s =
                    // 0 lands at u ≈ 0.073 and s = 10 at u ≈ 0.927, about 0.085 apart.
                    float sampleU = Mathf.Lerp(0.03f, 0.97f, (s + 0.5f) / samples);
                    rowColor += source.GetPixelBilinear(sampleU, v);
                }
                // The mean of the 11 colours becomes the row colour. Alpha is averaged too but
                // dropped by the RGB24 format.
                rowColor /= samples;

                for (int x = 0; x < width; x++)
                    result.SetPixel(x, y, rowColor);
            }

            result.Apply();
            // The labels are approximate: row 32, for instance, was sampled at v ≈ 0.257 because
            // of the 0.01–0.99 remap.
            Debug.Log($"Sky: sampled rows — v=0.01→{result.GetPixel(0, 0)}, v=0.25→{result.GetPixel(0, 32)}, v=0.5→{result.GetPixel(0, 64)}, v=0.75→{result.GetPixel(0, 96)}, v=0.99→{result.GetPixel(0, 127)}.");
            return result;
        }

        /// <summary>
        /// Casts from 300 units above the focus down 600 units, so any collider within 300 units
        /// above or below it sets the height. With no hit, the height falls back to 0 and X and Z
        /// are kept.
        /// </summary>
        private Vector3 GroundedOrigin(Vector3 focus)
        {
            if (Physics.Raycast(focus + Vector3.up * 300.0f, Vector3.down, out RaycastHit hit, 600.0f))
                return new Vector3(focus.x, hit.point.y, focus.z);

            return new Vector3(focus.x, 0.0f, focus.z);
        }
    }
}
