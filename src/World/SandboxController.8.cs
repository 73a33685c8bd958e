/*
 * Builds scene pieces and the meshes they need. It makes procedural terrain with per-vertex blend
 * weights, runs a drag-to-place preview for primitive shapes, imports OBJ files, and wraps loaded
 * meshes as pieces. Crates get physics and street lamps get a light. It also generates grass blade
 * meshes and trims grass clumps under newly built pieces. Every created piece is parented under
 * pieceRoot, added to Pieces and usually selected, and grass clumps keep their blade layout in
 * grassBladeCache so they can be rebuilt. A primitive drag is a sequence: BeginPrimitiveDrag,
 * UpdatePrimitiveDrag on each pointer move, then CommitPrimitiveDrag or CancelPrimitiveDrag, all
 * sharing the single primitiveDragPreview object.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Builds a square terrain mesh on a grid, colours each vertex with grass/rock/snow weights
        /// from slope and height, and adds it as a selected CustomModel piece tagged with
        /// TerrainMeshMarker.
        /// </summary>
        public BuildPiece CreateTerrain(TerrainPreset preset)
        {
            // The undo snapshot is taken before anything is created.
            RecordUndo();
            // The grid has detail cells per side and (detail+1) vertices per side. For example,
            // detail 64 gives 4225 vertices and 64*64*6 = 24576 triangle indices.
            int detail = Mathf.Clamp(TerrainDetail, 12, 64);
            float size = 24f;
            Vector3[] vertices = new Vector3[(detail + 1) * (detail + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[detail * detail * 6];
            // The seed is folded into two small offsets so different seeds sample different
            // regions of the Perlin field. For example, seed 1000 gives seedX = 3 * 0.071 = 0.213.
            float seedX = TerrainSeed % 997 * 0.071f;
            float seedY = TerrainSeed % 619 * 0.093f;
            // Height is kept in 1 to 18 so the snow band and edge fade below stay in proportion.
            float h = Mathf.Clamp(TerrainHeight, 1f, 18f);
            for (int z = 0; z <= detail; z++)
            for (int x = 0; x <= detail; x++)
            {
                // Vertices are stored row by row, so the vertex at column x in row z sits at
                // z*(detail+1)+x.
                int i = z * (detail + 1) + x;
                float u = x / (float)detail;
                float v = z / (float)detail;
                // The grid spans -12 to +12 on X and Z, centred on the piece's origin.
                float wx = (u - .5f) * size;
                float wz = (v - .5f) * size;
                // The broad noise sets large landforms. The small noise, sampled about three times
                // more densely, adds surface detail.
                float broad = Mathf.PerlinNoise(seedX + u * 2.1f, seedY + v * 2.1f);
                float small = Mathf.PerlinNoise(seedX + u * 6.4f, seedY + v * 6.4f);
                float y;
                // The two gentle presets shift noise around zero and scale it by h. For example,
                // ZeldaGrass with h 10 and broad 0.7 gives 0.22*10*0.34 = 0.748, plus at most
                // ±0.35 from small.
                if (preset == TerrainPreset.ZeldaGrass) y = (broad - .48f) * h * .34f + (small - .5f) * h * .07f;
                else if (preset == TerrainPreset.RollingHills) y = (broad - .38f) * h * .72f + (small - .5f) * h * .14f;
                else
                {
                    // Any other preset builds mountains. Ridged noise peaks where broad is 0.5 and
                    // is squared to sharpen ridges.
                    float ridgeBase = 1f - Mathf.Abs(2f * broad - 1f); ridgeBase *= ridgeBase;
                    // A Gaussian cone lifts the centre, and a second, narrower peak sits around
                    // (-7, 5). At the centre with h 10 and broad 0.5, y is about (0.68 + 0.85 +
                    // 0.06) * 10 ≈ 15.9.
                    float cone = Mathf.Exp(-(wx * wx + wz * wz) / 58f);
                    float secondary = Mathf.Exp(-((wx + 7f) * (wx + 7f) + (wz - 5f) * (wz - 5f)) / 34f);
                    y = (ridgeBase * .68f + cone * .85f + secondary * .55f) * h;
                }
                // The edge factor is the distance to the nearest border in UV times 8. It is 0 on
                // the border and reaches 1 one eighth of the way in (3 world units), so the
                // terrain always meets y = 0 at its edges.
                float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(u, v), Mathf.Min(1f - u, 1f - v)) * 8f);
                vertices[i] = new Vector3(wx, y * edge, wz);
                // UVs repeat the texture six times across the terrain.
                uvs[i] = new Vector2(u * 6f, v * 6f);
            }
            int t = 0;
            for (int z = 0; z < detail; z++) for (int x = 0; x < detail; x++)
            {
                // a is the cell's corner, b is one step along X, c is one row along Z, and e is
                // diagonal. Both triangles of the quad use the same winding order.
                int a = z * (detail + 1) + x, b = a + 1, c = a + detail + 1, e = c + 1;
                triangles[t++] = a; triangles[t++] = c; triangles[t++] = b; triangles[t++] = b; triangles[t++] = c; triangles[t++] = e;
            }
            Mesh mesh = new Mesh { name = "Editable Procedural Terrain" };
            // With detail capped at 64 there are at most 4225 vertices, so the 16-bit index path
            // is the one used here.
            mesh.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices; mesh.triangles = triangles; mesh.uv = uvs;
            // Normals must exist before the colour loop, because it reads them to measure slope.
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            Color[] colors = new Color[vertices.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                // Slope is 0 on flat ground and approaches 1 on vertical faces.
                float slope = 1f - mesh.normals[i].y;
                // Snow fades in from 62% to 90% of the height setting. For example, with h 10 a
                // vertex at 7.6 gets (7.6-6.2)/2.8 = 0.5.
                float snow = Mathf.InverseLerp(h * .62f, h * .9f, vertices[i].y);
                // Rock grows with slope, reaching full at slope 1/3, and gives way to snow. For
                // example, slope 0.2 with snow 0.5 gives 0.6 * 0.5 = 0.3.
                float rock = Mathf.Clamp01(slope * 3f) * (1f - snow);
                // R, B and A always add to 1, and R never goes negative because rock is at most 1
                // - snow. G starts at zero.
                colors[i] = new Color(1f - rock - snow, 0f, rock, snow);
            }
            mesh.colors = colors;
            GameObject obj = new GameObject(preset + " Terrain");
            // The terrain is placed under the camera focus, raised 0.04 on Y.
            obj.transform.SetParent(pieceRoot); obj.transform.position = new Vector3(cameraFocus.x, .04f, cameraFocus.z);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().material = BuildTerrainBrushMaterial();
            // The collider shares the rendered mesh, so it matches the visible surface.
            obj.AddComponent<MeshCollider>().sharedMesh = mesh;
            BuildPiece piece = obj.AddComponent<BuildPiece>();
            // TerrainMeshMarker as the source path lets ClearGrassUnderPiece recognise this piece.
            piece.Initialize(BuildShape.CustomModel, null, GameBehavior.None, null, TerrainMeshMarker, null, ObjectColliderMode.Default, null);
            Pieces.Add(piece); Select(piece);
            Status = $"Created {preset} terrain. Choose SCULPT / PAINT TERRAIN to shape mountains and blend grass, dirt, rock, and snow.";
            return piece;
        }
        /// <summary>
        /// Starts a placement drag by making a translucent preview primitive that
        /// UpdatePrimitiveDrag moves and CommitPrimitiveDrag turns into a real piece.
        /// </summary>
        public void BeginPrimitiveDrag(BuildShape shape)
        {
            // Any earlier preview is destroyed first, so at most one exists.
            CancelPrimitiveDrag();
            // The old selection is let go, or Tick's drag-the-selection branch would carry it
            // along under the held button; the placed piece becomes the selection.
            Select(null);
            // The shape is remembered for CommitPrimitiveDrag.
            primitiveDragShape = shape;
            primitiveDragPreview = GameObject.CreatePrimitive(PrimitiveFor(shape));
            primitiveDragPreview.name = shape + " Placement Preview";
            Collider previewCollider = primitiveDragPreview.GetComponent<Collider>();
            // The preview's collider is disabled so the raycast in UpdatePrimitiveDrag hits the
            // scene instead of the preview itself.
            if (previewCollider != null) previewCollider.enabled = false;
            // Renderer.material gives this renderer its own material instance, so the tint does
            // not affect other primitives.
            Material previewMaterial = primitiveDragPreview.GetComponent<Renderer>().material;
            previewMaterial.color = new Color(.25f,.9f,1f,.58f);
            // Only shaders with a _Surface property are switched to transparent. Other shaders
            // keep the tint but stay opaque.
            if (previewMaterial.HasProperty("_Surface"))
            {
                previewMaterial.SetFloat("_Surface", 1f);
                previewMaterial.SetFloat("_ZWrite", 0f);
                previewMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // 3000 is the start of the transparent render queue.
                previewMaterial.renderQueue = 3000;
            }
        }
        /// <summary>
        /// Moves the preview to where the pointer ray hits. It does nothing when no drag is active.
        /// </summary>
        public void UpdatePrimitiveDrag(Vector2 screenPoint)
        {
            if (primitiveDragPreview == null) return;
            if (Physics.Raycast(worldCamera.ScreenPointToRay(screenPoint), out RaycastHit hit, 300f))
            {
                // The preview is lifted by its half-height so its base rests on the hit point. A
                // unit cube, with extents.y 0.5, ends up centred 0.5 above the hit.
                float height = primitiveDragPreview.GetComponent<Renderer>().bounds.extents.y;
                primitiveDragPreview.transform.position = hit.point + Vector3.up * height;
            }
            else primitiveDragPreview.transform.position = cameraFocus + Vector3.up * .5f;
        }
        /// <summary>
        /// Turns the preview into a real piece at the preview's last position. It does nothing if
        /// no drag is in progress.
        /// </summary>
        public void CommitPrimitiveDrag()
        {
            if (primitiveDragPreview == null) return;
            // The position is read before the preview is destroyed and the reference cleared.
            Vector3 position = primitiveDragPreview.transform.position;
            Destroy(primitiveDragPreview);
            primitiveDragPreview = null;
            Add(primitiveDragShape, position, null, true);
            Status = $"Placed {primitiveDragShape}. Drag another shape or edit this one.";
        }
        public void CancelPrimitiveDrag()
        {
            if (primitiveDragPreview != null) Destroy(primitiveDragPreview);
            primitiveDragPreview = null;
        }
        /// <summary>
        /// Sphere, cylinder and capsule map to their primitives. Every other shape is previewed as
        /// a cube.
        /// </summary>
        static PrimitiveType PrimitiveFor(BuildShape shape) { return shape == BuildShape.Sphere ? PrimitiveType.Sphere : shape == BuildShape.Cylinder ? PrimitiveType.Cylinder : shape == BuildShape.Capsule ? PrimitiveType.Capsule : PrimitiveType.Cube; }
        /// <summary>
        /// Loads an OBJ mesh and adds it as a selected piece. On failure, only Status changes and
        /// no undo step is recorded.
        /// </summary>
        public bool ImportModel(string path)
        {
            if (!RuntimeObjImporter.TryLoad(path, out Mesh mesh, out string error)) { Status = error; return false; }
            // The loader gets the path as typed, while the stored source path has whitespace and
            // surrounding double quotes stripped.
            RecordUndo(); BuildPiece piece = CreateImportedPiece(mesh, path.Trim().Trim('"'), null, null, true);
            Status = $"Imported {piece.name}. Use W, E, R, colors, and textures like any other object.";
            return true;
        }
        /// <summary>
        /// Returns null when the stylized grass shader cannot be found, so callers get no material
        /// in that case.
        /// </summary>
        static Material BuildGrassMaterial()
        {
            Shader shader = Shader.Find("TorreTor/StylizedGrass");
            if (shader == null) return null;
            Material mat = new Material(shader);
            mat.name = "Stylized Grass Material";
            mat.SetColor("_BaseColor", new Color(0.08f, 0.34f, 0.13f));
            mat.SetColor("_TipColor", new Color(0.62f, 0.88f, 0.32f));
            mat.SetFloat("_WindStrength", 0.3f);
            mat.SetFloat("_WindSpeed", 1.6f);
            mat.SetFloat("_WindScale", 0.3f);
            mat.SetTexture("_MainTex", BuildGrassBladeTexture());
            // The cutoff is compared against the blade texture's alpha, which fades toward the
            // blade edges.
            mat.SetFloat("_Cutoff", 0.35f);
            return mat;
        }
        /// <summary>
        /// One blade of a clump: base offset in the clump, lean direction, size, wind phase and
        /// bend. Kept per clump so the blades under a new piece can be cleared and the rest rebuilt.
        /// </summary>
        struct GrassBladeInfo { public float BaseX, BaseZ, DirX, DirZ, Height, Width, Phase, CurveAmount; }
        /// <summary>
        /// Randomises blades inside a circle of footprintRadius around the clump origin, using
        /// Unity's global random state.
        /// </summary>
        static List<GrassBladeInfo> GenerateGrassBladeInfos(int bladeCount, float footprintRadius)
        {
            List<GrassBladeInfo> blades = new List<GrassBladeInfo>(bladeCount);
            for (int i = 0; i < bladeCount; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Taking the square root of a uniform value spreads blades evenly over the disk's
                // area instead of bunching them at the centre.
                float distance = Mathf.Sqrt(UnityEngine.Random.value) * footprintRadius;
                // The lean direction is independent of where the blade stands.
                float lean = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float height = UnityEngine.Random.Range(0.32f, 0.64f);
                blades.Add(new GrassBladeInfo
                {
                    BaseX = Mathf.Cos(angle) * distance,
                    BaseZ = Mathf.Sin(angle) * distance,
                    DirX = Mathf.Cos(lean),
                    DirZ = Mathf.Sin(lean),
                    Height = height,
                    Width = UnityEngine.Random.Range(0.05f, 0.09f),
                    Phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
                    CurveAmount = UnityEngine.Random.Range(0.12f, 0.30f) * height
                });
            }
            return blades;
        }

        // Builds one mesh from the given blades: each blade is a tapered strip of
        // several segments that curves along its lean direction and ends in a single
        // tip vertex. The blade's wind phase is stored in the second UV channel.
        static Mesh BuildGrassMeshFromBlades(List<GrassBladeInfo> blades)
        {
            const int segments = 4;
            // Each blade has four left/right pairs plus one tip, which is 9 vertices.
            int vertsPerBlade = segments * 2 + 1;
            List<Vector3> vertices = new List<Vector3>(blades.Count * vertsPerBlade);
            List<Vector2> uvs = new List<Vector2>(blades.Count * vertsPerBlade);
            List<Vector2> windInfo = new List<Vector2>(blades.Count * vertsPerBlade);
            List<Vector3> normals = new List<Vector3>(blades.Count * vertsPerBlade);
            // Capacity assumes 6 indices per segment, but a blade actually uses 21: three quads
            // and one tip triangle.
            List<int> triangles = new List<int>(blades.Count * segments * 6);
            foreach (var b in blades)
            {
                // (-DirZ, DirX) is a horizontal vector perpendicular to the blade's lean
                // direction, used to spread the blade across its width.
                float perpX = -b.DirZ;
                float perpZ = b.DirX;
                int baseIdx = vertices.Count;
                for (int s = 0; s <= segments; s++)
                {
                    // t runs from 0 at the base to 1 at the tip.
                    float t = s / (float)segments;
                    // width narrows toward the tip while the blade bends further along its lean
                    float halfWidth = b.Width * (1f - t) * (1f - t * 0.15f);
                    // The bend grows with the square of t, so the tip is displaced by exactly
                    // CurveAmount along the lean direction.
                    float lean = b.CurveAmount * t * t;
                    Vector3 center = new Vector3(b.BaseX + b.DirX * lean, t * b.Height, b.BaseZ + b.DirZ * lean);
                    if (s == segments)
                    {
                        vertices.Add(center);
                        uvs.Add(new Vector2(0.5f, t));
                        windInfo.Add(new Vector2(b.Phase, 0f));
                        // Every normal points straight up instead of across the blade.
                        normals.Add(Vector3.up);
                    }
                    else
                    {
                        vertices.Add(center - new Vector3(perpX, 0f, perpZ) * halfWidth);
                        vertices.Add(center + new Vector3(perpX, 0f, perpZ) * halfWidth);
                        uvs.Add(new Vector2(0f, t));
                        uvs.Add(new Vector2(1f, t));
                        windInfo.Add(new Vector2(b.Phase, 0f));
                        windInfo.Add(new Vector2(b.Phase, 0f));
                        normals.Add(Vector3.up);
                        normals.Add(Vector3.up);
                    }
                }
                for (int s = 0; s < segments; s++)
                {
                    // i is the left vertex of pair s, because pairs sit at baseIdx + 2s. When s is
                    // the last segment, i + 2 is the tip vertex.
                    int i = baseIdx + s * 2;
                    if (s == segments - 1)
                    {
                        int capIdx = i + 2;
                        triangles.Add(i); triangles.Add(capIdx); triangles.Add(i + 1);
                    }
                    else
                    {
                        int nextL = i + 2, nextR = i + 3;
                        triangles.Add(i); triangles.Add(nextL); triangles.Add(i + 1);
                        triangles.Add(i + 1); triangles.Add(nextL); triangles.Add(nextR);
                    }
                }
            }
            Mesh mesh = new Mesh { name = "Stylized Grass Blades Editable" };
            // 16-bit indices cover up to about 7281 blades at 9 vertices each. Larger clumps
            // switch to 32-bit indices.
            mesh.indexFormat = vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            // The second UV channel carries each blade's wind phase in x, with y left at 0.
            mesh.SetUVs(1, windInfo);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Builds a 32x64 white blade silhouette in alpha once, then returns the same cached
        /// texture on every later call.
        /// </summary>
        static Texture2D BuildGrassBladeTexture()
        {
            if (cachedGrassBladeTexture != null) return cachedGrassBladeTexture;
            int w = 32, h = 64;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = "Stylized Grass Blade";
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < h; y++)
            {
                float t = y / (float)(h - 1);
                // The width goes from 0.85 at the base to 0.05 at the top, with a sine term that
                // pinches the middle by up to 15%.
                float width = Mathf.Lerp(0.85f, 0.05f, t * t) * (1f - 0.15f * Mathf.Sin(t * Mathf.PI));
                for (int x = 0; x < w; x++)
                {
                    // u maps columns to -1..1 across the texture, so the blade is centred.
                    float u = x / (float)(w - 1) * 2f - 1f;
                    // The guard avoids dividing by a near-zero width and treats such rows as fully
                    // outside the blade.
                    float distFromCenter = width > 0.0001f ? Mathf.Abs(u) / width : 1f;
                    float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distFromCenter));
                    float midrib = 1f - Mathf.Clamp01(Mathf.Abs(u) / Mathf.Max(0.05f, width) * 3f);
                    // The midrib is slightly darker. At the centre, brightness is lerp(0.85, 1,
                    // 0.88) ≈ 0.98, and it is 1 toward the edges.
                    float brightness = Mathf.Lerp(0.85f, 1f, (1f - 0.12f * midrib));
                    tex.SetPixel(x, y, new Color(brightness, brightness, brightness, alpha));
                }
            }
            tex.Apply();
            cachedGrassBladeTexture = tex;
            return tex;
        }
        /// <summary>
        /// Makes a material from a Resources texture and an optional sibling "_normal" texture. It
        /// uses the foliage wind shader when asked and the albedo exists, and falls back to Lit or
        /// Standard otherwise.
        /// </summary>
        static Material BuildResourceModelMaterial(string resourcePath, string materialName, Mesh mesh = null, bool windEnabled = false)
        {
            Texture2D albedo = Resources.Load<Texture2D>(resourcePath);
            Texture2D normal = Resources.Load<Texture2D>(resourcePath + "_normal");
            if (windEnabled && albedo != null)
            {
                // The shader is looked up again on each call until it is found, then kept in the
                // static cache.
                if (cachedFoliageWindShader == null)
                {
                    cachedFoliageWindShader = Shader.Find("TorreTor/StylizedFoliageWind");
                    if (cachedFoliageWindShader == null)
                        Debug.LogWarning("StylizedFoliageWind shader not found by Shader.Find — either it's missing or it has a compile error (check the Console for shader errors). Wind-enabled trees will render with the static Lit material instead.");
                }
                if (cachedFoliageWindShader != null)
                {
                    Material windMat = new Material(cachedFoliageWindShader);
                    windMat.name = materialName;
                    windMat.SetTexture("_MainTex", albedo);
                    // Without a mesh, a 3-unit box at the origin is assumed, giving base -1.5 and
                    // height 3.
                    Bounds bounds = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one * 3f);
                    windMat.SetFloat("_TreeBaseY", bounds.min.y);
                    // Height is kept at 0.5 or more.
                    windMat.SetFloat("_TreeHeight", Mathf.Max(0.5f, bounds.size.y));
                    return windMat;
                }
            }
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material mat = new Material(shader) { name = materialName };
            if (albedo != null)
            {
                mat.mainTexture = albedo;
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", albedo);
            }
            // The normal map is only bound when the shader exposes _BumpMap.
            if (normal != null && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                mat.EnableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }
        /// <summary>
        /// Creates the crate physics material once and shares it between all crates.
        /// </summary>
        static PhysicsMaterial CrateBouncePhysicsMaterial()
        {
            if (cachedCratePhysicsMaterial != null) return cachedCratePhysicsMaterial;
            cachedCratePhysicsMaterial = new PhysicsMaterial("Bouncy Wood Crate")
            {
                bounciness = 0.65f,
                dynamicFriction = 0.55f,
                staticFriction = 0.6f,
                frictionCombine = PhysicsMaterialCombine.Average,
                bounceCombine = PhysicsMaterialCombine.Maximum
            };
            return cachedCratePhysicsMaterial;
        }
        /// <summary>
        /// Wraps a mesh in a new piece. It adds a collider depending on the source path, restores
        /// saved state from data when given, and clears grass under the piece.
        /// </summary>
        BuildPiece CreateImportedPiece(Mesh mesh, string sourcePath, BuildPieceData data, Material overrideMaterial, bool select = true)
        {
            GameObject obj=new GameObject(mesh.name);obj.transform.SetParent(pieceRoot);
            var filter=obj.AddComponent<MeshFilter>();var renderer=obj.AddComponent<MeshRenderer>();
            filter.sharedMesh=mesh;
            if(overrideMaterial!=null)renderer.material=overrideMaterial;
            else
            {
                var mainShader=Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard");
                // Each piece gets its own new Lit (or Standard) material, so colouring one does
                // not affect others.
                if(mainShader!=null)renderer.material=new Material(mainShader);
            }
            // Grass clumps get no collider.
            if(sourcePath!=ProceduralGrassMarker)
            {
                if(sourcePath!=null&&sourcePath.StartsWith(ResourceModelPrefix))
                {
                    // Resource models get a box collider from the mesh's local bounds instead of a
                    // mesh collider.
                    var boxCol = obj.AddComponent<BoxCollider>();
                    boxCol.center = mesh.bounds.center;
                    boxCol.size = mesh.bounds.size;
                    if (sourcePath == CrateResourcePath)
                    {
                        boxCol.material = CrateBouncePhysicsMaterial();
                        Rigidbody crateBody = obj.AddComponent<Rigidbody>();
                        crateBody.mass = 12f;
                        crateBody.linearDamping = 0.15f;
                        crateBody.angularDamping = 0.4f;
                        // A kinematic body is not moved by gravity or collisions.
                        crateBody.isKinematic = true;
                    }
                    if (sourcePath == StreetLampResourcePath)
                    {
                        // Render both faces of the lamp's material.
                        if (renderer.material.HasProperty("_Cull")) renderer.material.SetFloat("_Cull", (float)CullMode.Off);
                        renderer.material.doubleSidedGI = true;
                        // Point light near the top of the lamp, created switched off.
                        GameObject glow = new GameObject("Lamp Glow");
                        glow.transform.SetParent(obj.transform, false);
                        // The light sits at 72% of the mesh height, centred on X and Z.
                        glow.transform.localPosition = new Vector3(mesh.bounds.center.x, mesh.bounds.min.y + mesh.bounds.size.y * 0.72f, mesh.bounds.center.z);
                        Light glowLight = glow.AddComponent<Light>();
                        glowLight.type = LightType.Point;
                        glowLight.range = 7f;
                        glowLight.color = new Color(1f, 0.85f, 0.55f);
                        // Both zero intensity and the disabled component are needed for the light
                        // to give no glow until it is switched on.
                        glowLight.intensity = 0f;
                        glowLight.enabled = false;
                        // Small unlit sphere marking the bulb, hidden until the lamp is lit.
                        GameObject bulbMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        bulbMarker.name = "Lamp Bulb Glow";
                        // The marker's collider is removed so the sphere does not collide with
                        // anything.
                        UnityEngine.Object.Destroy(bulbMarker.GetComponent<Collider>());
                        bulbMarker.transform.SetParent(glow.transform, false);
                        Vector3 markerScale = data != null ? data.scale : Vector3.one;
                        // Divide out the piece's scale so the marker keeps a fixed size.
                        bulbMarker.transform.localScale = new Vector3(0.11f / Mathf.Max(0.0001f, markerScale.x), 0.11f / Mathf.Max(0.0001f, markerScale.y), 0.11f / Mathf.Max(0.0001f, markerScale.z));
                        Material markerMat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default"));
                        markerMat.name = "Lamp Bulb Glow Material";
                        markerMat.color = new Color(1f, 0.92f, 0.72f);
                        if (markerMat.HasProperty("_EmissionColor"))
                        {
                            markerMat.EnableKeyword("_EMISSION");
                            // Emission starts black, so the bulb does not glow.
                            markerMat.SetColor("_EmissionColor", Color.black);
                        }
                        Renderer markerRenderer = bulbMarker.GetComponent<Renderer>();
                        markerRenderer.material = markerMat;
                        markerRenderer.shadowCastingMode = ShadowCastingMode.Off;
                        markerRenderer.enabled = false;
                    }
                }
                else obj.AddComponent<MeshCollider>().sharedMesh=mesh;
            }
            // New pieces go to the camera focus at ground level. Saved pieces use their stored
            // position.
            Vector3 position=data?.position??new Vector3(cameraFocus.x,0,cameraFocus.z);
            obj.transform.position=position;
            obj.transform.eulerAngles=data?.rotation??Vector3.zero;
            obj.transform.localScale=data?.scale??Vector3.one;
            var bounds=renderer.bounds;
            // This moves the object so its bounds are centred on the requested X/Z and its lowest
            // point sits at the requested Y. Renderer bounds are read after position, rotation and
            // scale are set, so the offset accounts for them. A piece rebuilt from a save, an undo
            // step or a copy has an id and its saved pose already, so it is not moved again.
            if(data?.id==null)obj.transform.position+=new Vector3(position.x-bounds.center.x,position.y-bounds.min.y,position.z-bounds.center.z);
            // Initialize takes saved id, behaviour, texture, mesh edits, collider mode and
            // definition, or defaults when data is null.
            var piece=obj.AddComponent<BuildPiece>();piece.Initialize(BuildShape.CustomModel,data?.id,data?.behavior??GameBehavior.None,data?.textureId,sourcePath,data?.meshEdits,data?.colliderMode??ObjectColliderMode.Default,data?.definitionId);piece.SetGroup(data?.groupId);
            // The paint colour is applied only when no override material was given.
            if (overrideMaterial == null) renderer.material.color=data?.color??PaintColor;
            Pieces.Add(piece); if(select)Select(piece);
            // A texture id of "None" means untextured and is skipped.
            if(!string.IsNullOrEmpty(data?.textureId)&&data.textureId!="None")ApplyTexture(piece,data.textureId);
            // Saved mesh edits are replayed in their stored order.
            if(data?.meshEdits!=null)foreach(var edit in data.meshEdits)ApplyMeshOperation(piece,edit);
            ApplySavedEditableMesh(piece,data);
            if(data!=null&&data.colliderMode!=ObjectColliderMode.Default)SetCollider(piece,data.colliderMode,false);
            // Grass is not cleared under grass clumps or road pieces from this method.
            if(sourcePath!=ProceduralGrassMarker&&sourcePath!=RoadSplineMeshMarker&&sourcePath!=RoadSplineMarkingMarker)ClearGrassUnderPiece(piece);
            return piece;
        }
        /// <summary>
        /// Returns the X/Z area a piece stands on as a Rect whose x/width are world X and whose
        /// y/height are world Z.
        /// </summary>
        static Rect GetGroundFootprintXZ(BuildPiece piece, Bounds fallbackBounds)
        {
            MeshFilter filter = piece.GetComponent<MeshFilter>();
            Mesh sourceMesh = filter != null ? filter.sharedMesh : null;
            // The fallback is used for missing or unreadable meshes, empty meshes, or meshes over
            // 300000 vertices.
            if (sourceMesh == null || !sourceMesh.isReadable || sourceMesh.vertexCount == 0 || sourceMesh.vertexCount > 300000)
            {
                // Trees, street lamps and stop signs get a small square around the
                // piece's position, sized from its height, instead of their whole
                // bounding box.
                string sourcePath = piece.ModelSourcePath ?? "";
                bool footprintFromCenter =
                    sourcePath == CartoonTreeResourcePath || sourcePath == CartoonTree2ResourcePath
                    || sourcePath == PineTreeResourcePath || sourcePath == PalmTreeResourcePath
                    || sourcePath == StreetLampResourcePath || sourcePath == StopSignResourcePath;
                if (footprintFromCenter)
                {
                    // The square's half-size is 5.5% of the height, kept between 0.16 and 0.42.
                    // For example, a 5-unit tree gives 0.275 and a 10-unit tree hits 0.42.
                    float grassRadius = Mathf.Clamp(fallbackBounds.size.y * 0.055f, 0.16f, 0.42f);
                    Vector3 pos = piece.transform.position;
                    return new Rect(pos.x - grassRadius, pos.z - grassRadius, grassRadius * 2f, grassRadius * 2f);
                }
                // Other fallback pieces use the central 40% of their bounds on X and Z.
                float fallbackHalfWidth = fallbackBounds.extents.x * 0.4f, fallbackHalfDepth = fallbackBounds.extents.z * 0.4f;
                return new Rect(fallbackBounds.center.x - fallbackHalfWidth, fallbackBounds.center.z - fallbackHalfDepth, fallbackHalfWidth * 2f, fallbackHalfDepth * 2f);
            }
            // Only consider vertices near the object's lowest point when computing
            // this footprint, so parts raised well above the model's base don't
            // stretch the rect beyond where the object actually stands.
            Matrix4x4 localToWorld = piece.transform.localToWorldMatrix;
            Vector3[] vertices = sourceMesh.vertices;
            float minY = float.MaxValue;
            for (int i = 0; i < vertices.Length; i++)
            {
                float y = localToWorld.MultiplyPoint3x4(vertices[i]).y;
                if (y < minY) minY = y;
            }
            // The band above the lowest point is 30% of the height, capped at 1.4. For example, a
            // 2-unit piece keeps vertices up to 0.6 above its base.
            float footprintCutoff = minY + Mathf.Min(fallbackBounds.size.y * 0.30f, 1.4f);
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            bool anyInFootprint = false;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 worldPoint = localToWorld.MultiplyPoint3x4(vertices[i]);
                if (worldPoint.y > footprintCutoff) continue;
                anyInFootprint = true;
                if (worldPoint.x < minX) minX = worldPoint.x;
                if (worldPoint.x > maxX) maxX = worldPoint.x;
                if (worldPoint.z < minZ) minZ = worldPoint.z;
                if (worldPoint.z > maxZ) maxZ = worldPoint.z;
            }
            if (!anyInFootprint)
            {
                // No vertex within the cutoff: use the full renderer bounds.
                return new Rect(fallbackBounds.min.x, fallbackBounds.min.z, fallbackBounds.size.x, fallbackBounds.size.z);
            }
            return new Rect(minX, minZ, maxX - minX, maxZ - minZ);
        }

        // Removes the procedurally generated grass blades that lie under a newly
        // built piece's ground footprint. Clumps with cached blade data are rebuilt
        // from the remaining blades; clumps left with no blades are deleted.
        void ClearGrassUnderPiece(BuildPiece piece)
        {
            // Null pieces are ignored. Custom models continue only when they are island, terrain
            // or road pieces, and every other shape always continues.
            if (piece == null) return;
            if (piece.Shape == BuildShape.CustomModel)
            {
                string marker = piece.ModelSourcePath ?? "";
                if (marker != IslandMeshMarker && marker != TerrainMeshMarker && marker != RoadSplineMeshMarker && marker != RoadSplineMarkingMarker) return;
            }
            Renderer pieceRenderer = piece.GetComponentInChildren<Renderer>();
            if (pieceRenderer == null) return;
            // Uses the piece's mesh vertices rather than its axis-aligned renderer
            // bounds, which grow much wider than the object when it is rotated.
            Rect footprint = GetGroundFootprintXZ(piece, pieceRenderer.bounds);
            // front and back are world Z limits taken from the Rect's y range.
            float left = footprint.xMin, right = footprint.xMax, front = footprint.yMin, back = footprint.yMax;
            // Walk backward so destroying a fully-wiped clump doesn't shift the
            // indices of ones we haven't checked yet.
            for (int i = Pieces.Count - 1; i >= 0; i--)
            {
                BuildPiece clump = Pieces[i];
                if (clump == null || clump == piece || clump.ModelSourcePath != ProceduralGrassMarker) continue;
                Vector3 clumpWorld = clump.transform.position;
                // The nearest point on the footprint to the clump origin decides reach. Clumps
                // more than 2.1 units away from the rect are left alone.
                float nearestX = Mathf.Clamp(clumpWorld.x, left, right), nearestZ = Mathf.Clamp(clumpWorld.z, front, back);
                float deltaX = clumpWorld.x - nearestX, deltaZ = clumpWorld.z - nearestZ;
                if (deltaX * deltaX + deltaZ * deltaZ > 2.1f * 2.1f) continue;
                // A clump without cached blades is removed entirely, even if only part of it
                // overlaps.
                if (!grassBladeCache.TryGetValue(clump, out List<GrassBladeInfo> blades))
                {
                    // No cached blade data for this clump: remove it whole.
                    Pieces.RemoveAt(i);
                    Destroy(clump.gameObject);
                    continue;
                }
                Matrix4x4 clumpToWorld = clump.transform.localToWorldMatrix;
                List<GrassBladeInfo> survivors = new List<GrassBladeInfo>(blades.Count);
                foreach (var blade in blades)
                {
                    // Blade bases are taken to world space through the clump's transform, so
                    // rotated or scaled clumps are tested correctly.
                    Vector3 worldBase = clumpToWorld.MultiplyPoint3x4(new Vector3(blade.BaseX, 0f, blade.BaseZ));
                    // A 0.08 margin also removes blades standing just outside the footprint.
                    bool underFootprint = worldBase.x >= left - 0.08f && worldBase.x <= right + 0.08f && worldBase.z >= front - 0.08f && worldBase.z <= back + 0.08f;
                    if (!underFootprint) survivors.Add(blade);
                }
                // Clumps with no blade under the piece keep their existing mesh.
                if (survivors.Count == blades.Count) continue;
                if (survivors.Count > 0)
                {
                    // The clump's old mesh is its own, so it goes when the rebuilt one replaces it.
                    Destroy(clump.GetComponent<MeshFilter>().sharedMesh);
                    clump.GetComponent<MeshFilter>().sharedMesh = BuildGrassMeshFromBlades(survivors);
                    // The cache keeps only the survivors, so a later piece trims from what is
                    // left.
                    grassBladeCache[clump] = survivors;
                }
                else
                {
                    // The clump is dropped from the cache before its object is destroyed.
                    grassBladeCache.Remove(clump);
                    Pieces.RemoveAt(i);
                    Destroy(clump.gameObject);
                }
            }
        }
        /// <summary>
        /// Colours the first renderer found on the selection or its children, using its own
        /// material instance.
        /// </summary>
        public void PaintSelected()
        {
            if(Selected==null){Status="Select an object before painting.";return;}
            Renderer renderer=Selected.GetComponentInChildren<Renderer>();
            if(renderer==null){Status="This object can't be painted.";return;}
            SetMaterialColor(renderer.material,PaintColor);Status="Color applied.";
        }
        /// <summary>
        /// Both properties are set when present, so Standard-style _Color and URP-style _BaseColor
        /// shaders both take the colour.
        /// </summary>
        static void SetMaterialColor(Material material,Color color)
        {
            if(material.HasProperty("_Color"))material.color=color;
            if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",color);
        }
    }
}
