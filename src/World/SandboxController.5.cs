using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Collections;
using TMPro;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        private static Mesh BuildOrganicWaterPlaceholderMesh()
        {
            Mesh mesh = new() { name = "Organic Water Editable" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0f, 0f, 0.5f)
            };
            mesh.triangles = new[] { 0, 2, 1 };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private BuildPiece AddWaterfallPiece(Vector3 position, string groupId, bool select)
        {
            Mesh mesh = BuildWaterfallMesh(4f, 6f, 2.35f);
            BuildPieceData data = new()
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                color = Color.white,
                modelSourcePath = WaterfallMeshMarker,
                groupId = groupId,
                colliderMode = ObjectColliderMode.None
            };
            BuildPiece piece = CreateImportedPiece(mesh, WaterfallMeshMarker, data, BuildWaterfallMaterial(), select);
            if (piece != null)
            {
                AttachWaterfallEffects(piece);
            }
            return piece;
        }

        private BuildPiece RestoreWaterfallPiece(BuildPieceData data, bool select)
        {
            Mesh mesh = BuildWaterfallMesh(4f, 6f, 2.35f);
            BuildPiece piece = CreateImportedPiece(mesh, WaterfallMeshMarker, data, BuildWaterfallMaterial(), select);
            if (piece != null)
            {
                AttachWaterfallEffects(piece);
            }
            return piece;
        }

        private BuildPiece AddCartoonWaterfallPiece(Vector3 position, string groupId, bool select)
        {
            BuildPieceData data = new()
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                color = Color.white,
                modelSourcePath = CartoonWaterfallMeshMarker,
                groupId = groupId,
                colliderMode = ObjectColliderMode.None
            };
            BuildPiece piece = CreateImportedPiece(BuildWaterfallMesh(4f, 6f, 2.35f),
                CartoonWaterfallMeshMarker, data, BuildCartoonWaterfallMaterial(), select);
            if (piece != null)
            {
                AttachCartoonWaterfallEffects(piece);
            }
            return piece;
        }

        private BuildPiece RestoreCartoonWaterfallPiece(BuildPieceData data, bool select)
        {
            BuildPiece piece = CreateImportedPiece(BuildWaterfallMesh(4f, 6f, 2.35f),
                CartoonWaterfallMeshMarker, data, BuildCartoonWaterfallMaterial(), select);
            if (piece != null)
            {
                AttachCartoonWaterfallEffects(piece);
            }
            return piece;
        }

        private static bool IsAdditionalWaterfallMarker(string marker)
        {
            return marker == PixelWaterfallMeshMarker || marker == TieredWaterfallMeshMarker ||
                   marker == FantasyWaterfallMeshMarker || marker == JungleWaterfallMeshMarker;
        }

        private BuildPiece AddAdditionalWaterfallPiece(Vector3 position, string groupId, bool select, CityAsset style)
        {
            string marker = style switch
            {
                CityAsset.TieredWaterfall => TieredWaterfallMeshMarker,
                CityAsset.FantasyWaterfall => FantasyWaterfallMeshMarker,
                CityAsset.PixelWaterfall => PixelWaterfallMeshMarker,
                _ => JungleWaterfallMeshMarker
            };
            BuildPieceData data = new()
            {
                shape = BuildShape.CustomModel,
                position = position,
                rotation = Vector3.zero,
                scale = Vector3.one,
                color = Color.white,
                modelSourcePath = marker,
                groupId = groupId,
                colliderMode = ObjectColliderMode.None
            };
            return CreateAdditionalWaterfallPiece(data, select);
        }

        private BuildPiece RestoreAdditionalWaterfallPiece(BuildPieceData data, bool select)
        {
            return CreateAdditionalWaterfallPiece(data, select);
        }

        private BuildPiece CreateAdditionalWaterfallPiece(BuildPieceData data, bool select)
        {
            string marker = data.modelSourcePath;
            bool pixel = marker == PixelWaterfallMeshMarker;
            bool tiered = marker == TieredWaterfallMeshMarker;
            bool jungle = marker == JungleWaterfallMeshMarker;
            Mesh mesh = tiered || pixel
                ? BuildTieredWaterfallMesh(pixel)
                : BuildWaterfallMesh(jungle ? 2.5f : 4.8f, jungle ? 8.5f : 7.2f, jungle ? 1.4f : 2.8f);
            Material material = BuildAdditionalWaterfallMaterial(marker);
            BuildPiece piece = CreateImportedPiece(mesh, marker, data, material, select);
            if (piece != null)
            {
                AttachAdditionalWaterfallEffects(piece, marker);
            }
            return piece;
        }

        private static Mesh BuildWaterfallMesh(float width = 4f, float height = 6f, float forwardRun = 2.35f)
        {
            List<Vector3> vertices = new();
            List<Vector2> uvs = new();
            List<int> triangles = new();
            for (int y = 0; y <= 42; y++)
            {
                for (int x = 0; x <= 24; x++)
                {
                    float u = x / 24f;
                    float t = y / 42f;
                    float z;
                    float vertexY;
                    if (t < 0.24f)
                    {
                        // Wide top lip, shaped like a concave weir rather than an extruded flat plane.
                        float local = t / 0.24f;
                        z = Mathf.Lerp(-forwardRun, 0f, local);
                        vertexY = height + Mathf.Sin(local * Mathf.PI) * 0.08f;
                    }
                    else if (t < 0.36f)
                    {
                        float local = (t - 0.24f) / 0.12f;
                        float smooth = local * local * (3f - 2f * local);
                        z = Mathf.Lerp(0f, 0.62f, smooth);
                        vertexY = height - Mathf.Lerp(0f, 0.62f, smooth);
                    }
                    else
                    {
                        float body = (t - 0.36f) / 0.64f;
                        z = 0.62f + body * 0.18f;
                        vertexY = (height - 0.62f) * (1f - body);
                    }
                    float bottomT = Mathf.InverseLerp(0.24f, 1f, t);
                    float split = Mathf.Lerp(1f, 0.82f, bottomT);
                    float vertexX = (u - 0.5f) * width * split;
                    z += Mathf.Sin((u - 0.5f) * Mathf.PI * 2f) * 0.12f * (1f - Mathf.Clamp01(bottomT));
                    vertices.Add(new Vector3(vertexX, vertexY, z));
                    uvs.Add(new Vector2(u, t));
                }
            }
            for (int y = 0; y < 42; y++)
            {
                for (int x = 0; x < 24; x++)
                {
                    int i = y * 25 + x, right = i + 1, below = i + 24 + 1, diagonal = below + 1;
                    triangles.Add(i); triangles.Add(below); triangles.Add(right);
                    triangles.Add(right); triangles.Add(below); triangles.Add(diagonal);
                }
            }
            Mesh mesh = new() { name = "Waterfall Editable" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildTieredWaterfallMesh(bool pixelated)
        {
            List<Vector3> vertices = new();
            List<Vector2> uvs = new();
            List<int> triangles = new();
            const int lengthSegments = 48, widthSegments = 20;
            for (int y = 0; y <= lengthSegments; y++)
            {
                for (int x = 0; x <= widthSegments; x++)
                {
                    float u = x / (float)widthSegments;
                    float t = y / (float)lengthSegments;
                    float height, z;
                    if (t < 0.2f)
                    {
                        float s = t / 0.2f; height = 6f; z = Mathf.Lerp(-1.5f, 0f, s);
                    }
                    else if (t < 0.43f)
                    {
                        float s = (t - 0.2f) / 0.23f; height = Mathf.Lerp(6f, 3.7f, s); z = 0.35f;
                    }
                    else if (t < 0.62f)
                    {
                        float s = (t - 0.43f) / 0.19f; height = 3.7f; z = Mathf.Lerp(0.35f, 2.15f, s);
                    }
                    else
                    {
                        float s = (t - 0.62f) / 0.38f; height = Mathf.Lerp(3.7f, 0f, s); z = 2.5f;
                    }
                    if (pixelated)
                    {
                        height = Mathf.Round(height * 4f) / 4f;
                        z = Mathf.Round(z * 4f) / 4f;
                    }
                    float width = Mathf.Lerp(4.5f, 3.5f, t);
                    vertices.Add(new Vector3((u - 0.5f) * width, height, z));
                    uvs.Add(new Vector2(u, t));
                }
            }
            for (int y = 0; y < lengthSegments; y++)
                for (int x = 0; x < widthSegments; x++)
                {
                    int i = y * (widthSegments + 1) + x, right = i + 1, below = i + widthSegments + 1, diagonal = below + 1;
                    triangles.Add(i); triangles.Add(below); triangles.Add(right);
                    triangles.Add(right); triangles.Add(below); triangles.Add(diagonal);
                }
            Mesh mesh = new() { name = pixelated ? "Pixel Cascade Editable" : "Tiered Cascade Editable" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material BuildWaterfallMaterial()
        {
            Shader shader = Shader.Find("TorreTor/RealisticWaterfall") ??
                            Shader.Find("Universal Render Pipeline/Unlit");
            Material material = new(shader) { name = "Realistic Waterfall" };
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", new Color(0.2f, 0.72f, 0.9f, 0.72f));
            }
            return material;
        }

        private static Material BuildCartoonWaterfallMaterial()
        {
            Shader shader = Shader.Find("TorreTor/CartoonWaterfall") ??
                            Shader.Find("TorreTor/RealisticWaterfall") ??
                            Shader.Find("Universal Render Pipeline/Unlit");
            Material material = new(shader) { name = "Cartoon Waterfall" };
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", new Color(0.04f, 0.58f, 0.78f, 0.96f));
            }
            if (material.HasProperty("_FoamColor"))
            {
                material.SetColor("_FoamColor", new Color(0.72f, 1f, 1f, 1f));
            }
            return material;
        }

        private static Material BuildAdditionalWaterfallMaterial(string marker)
        {
            string shaderName = marker == PixelWaterfallMeshMarker
                ? "TorreTor/PixelWaterfall"
                : "TorreTor/CartoonWaterfall";
            Shader shader = Shader.Find(shaderName) ?? Shader.Find("TorreTor/RealisticWaterfall");
            Material material = new(shader) { name = marker.Replace("Procedural:", "") };
            Color tint = marker == JungleWaterfallMeshMarker ? new Color(0.16f, 0.56f, 0.57f, 0.8f)
                : marker == FantasyWaterfallMeshMarker ? new Color(0.05f, 0.52f, 0.82f, 0.92f)
                : marker == TieredWaterfallMeshMarker ? new Color(0.2f, 0.7f, 0.9f, 0.9f) : new Color(0.18f, 0.65f, 0.9f, 1f);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", tint);
            }
            if (material.HasProperty("_FoamColor"))
            {
                material.SetColor("_FoamColor", Color.white);
            }
            if (material.HasProperty("_CellScale"))
            {
                material.SetFloat("_CellScale", marker == FantasyWaterfallMeshMarker ? 9f : 6f);
            }
            return material;
        }

        private static void AttachWaterfallEffects(BuildPiece piece)
        {
            AddImpactSpray(piece.transform);
            AddMistLayer(piece.transform, "Dense Impact Mist", new Vector3(0f, 0.28f, 0.72f), new Vector3(3.5f, 0.12f, 0.7f),
                95f, new Vector2(0.8f, 1.45f), new Vector2(0.45f, 1.05f), new Color(0.88f, 0.97f, 1f, 0.42f),
                new Vector3(0f, 0.65f, 0.25f), 0.9f);
            AddMistLayer(piece.transform, "Drifting Mist", new Vector3(0f, 0.42f, 0.9f), new Vector3(4.2f, 0.18f, 1.15f),
                38f, new Vector2(2.2f, 4.2f), new Vector2(1.1f, 2.25f), new Color(0.82f, 0.94f, 1f, 0.2f),
                new Vector3(0f, 0.16f, 1.05f), 1.35f);
        }

        private static void AttachCartoonWaterfallEffects(BuildPiece piece)
        {
            AddImpactSpray(piece.transform);
            AddMistLayer(piece.transform, "Cartoon Foam Cloud", new Vector3(0f, 0.26f, 0.72f), new Vector3(3.45f, 0.1f, 0.55f),
                58f, new Vector2(0.7f, 1.25f), new Vector2(0.32f, 0.72f), new Color(0.7f, 1f, 1f, 0.48f),
                new Vector3(0f, 0.5f, 0.18f), 0.55f);
        }

        private static void AttachAdditionalWaterfallEffects(BuildPiece piece, string marker)
        {
            if (marker == PixelWaterfallMeshMarker)
            {
                return; // The pixelated object has a modelling look deliberately, without a smooth procedural mist.
            }
            AddMistLayer(piece.transform, marker == JungleWaterfallMeshMarker ? "Jungle Rolling Mist" : "Soft Cascade Foam",
                new Vector3(0f, 0.28f, marker == TieredWaterfallMeshMarker ? 2.5f : 0.75f),
                new Vector3(marker == JungleWaterfallMeshMarker ? 3f : 4.2f, 0.12f, 0.8f),
                marker == JungleWaterfallMeshMarker ? 72f : 45f,
                new Vector2(1.2f, marker == JungleWaterfallMeshMarker ? 3.6f : 2.1f),
                new Vector2(0.55f, marker == JungleWaterfallMeshMarker ? 1.8f : 1.1f),
                new Color(0.88f, 0.98f, 1f, marker == JungleWaterfallMeshMarker ? 0.4f : 0.28f),
                new Vector3(0f, 0.35f, 0.5f), marker == JungleWaterfallMeshMarker ? 1.5f : 0.7f);
        }

        private static void AddImpactSpray(Transform parent)
        {
            GameObject sprayObject = new("Impact Spray");
            sprayObject.transform.SetParent(parent, false);
            sprayObject.transform.localPosition = new Vector3(0f, 0.12f, 0.72f);
            ParticleSystem spray = sprayObject.AddComponent<ParticleSystem>();
            var main = spray.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 6.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.085f);
            main.startColor = new Color(0.86f, 0.97f, 1f, 0.9f);
            main.gravityModifier = 0.7f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 700;
            var emission = spray.emission;
            emission.rateOverTime = 260f;
            var shape = spray.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(3.5f, 0.08f, 0.48f);
            shape.rotation = new Vector3(-72f, 0f, 0f);
            shape.angle = 28f;
            var noise = spray.noise;
            noise.enabled = true;
            noise.strength = 0.55f;
            noise.frequency = 1.4f;
            noise.scrollSpeed = 0.8f;
            var renderer = sprayObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2.1f;
            renderer.velocityScale = 0.2f;
            renderer.material = BuildParticleMaterial("Impact Spray Material", new Color(0.9f, 0.98f, 1f, 0.92f));
            spray.Play();
        }

        private static void AddMistLayer(Transform parent, string name, Vector3 localPosition, Vector3 boxSize,
            float rate, Vector2 lifetime, Vector2 size, Color color, Vector3 velocity, float noiseStrength)
        {
            GameObject mistObject = new(name);
            mistObject.transform.SetParent(parent, false);
            mistObject.transform.localPosition = localPosition;
            ParticleSystem mist = mistObject.AddComponent<ParticleSystem>();
            var main = mist.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 650;
            var emission = mist.emission;
            emission.rateOverTime = rate;
            var shape = mist.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = boxSize;
            var velocityModule = mist.velocityOverLifetime;
            velocityModule.enabled = true;
            velocityModule.space = ParticleSystemSimulationSpace.Local;
            velocityModule.x = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            velocityModule.y = new ParticleSystem.MinMaxCurve(velocity.y * 0.65f, velocity.y * 1.35f);
            velocityModule.z = new ParticleSystem.MinMaxCurve(velocity.z * 0.65f, velocity.z * 1.35f);
            var sizeModule = mist.sizeOverLifetime;
            sizeModule.enabled = true;
            sizeModule.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.65f)));
            var colorModule = mist.colorOverLifetime;
            colorModule.enabled = true;
            Gradient gradient = new();
            gradient.alphaKeys = new GradientAlphaKey[]
            {
                new(0f, 0f), new(1f, 0.18f), new(0.72f, 0.68f), new(0f, 1f)
            };
            gradient.colorKeys = new GradientColorKey[]
            {
                new(Color.white, 0f), new(Color.white, 1f)
            };
            colorModule.color = gradient;
            var noise = mist.noise;
            noise.enabled = true;
            noise.strength = noiseStrength;
            noise.frequency = 0.42f;
            noise.scrollSpeed = 0.28f;
            noise.damping = true;
            noise.octaveCount = 2;
            var rotationModule = mist.rotationOverLifetime;
            rotationModule.enabled = true;
            rotationModule.z = new ParticleSystem.MinMaxCurve(-0.22f, 0.22f);
            var renderer = mistObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sortingFudge = 2f;
            renderer.material = BuildParticleMaterial(name + " Material", color);
            mist.Play();
        }

        private static Material BuildParticleMaterial(string name, Color color)
        {
            Shader shader = Shader.Find("TorreTor/WaterfallMist") ??
                            Shader.Find("Universal Render Pipeline/Particles/Unlit") ??
                            Shader.Find("Particles/Standard Unlit");
            Material material = new(shader) { name = name };
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            else if (material.HasProperty("_Color"))
            {
                material.color = color;
            }
            return material;
        }

        /// <summary>
        /// Smoke or fire rising from a SmokeEffect / FireEffect piece. A primitive reaches this
        /// twice (its enter hook and Add), so an effect that is already there is kept.
        /// </summary>
        void AttachParticleEffect(BuildPiece piece)
        {
            bool fire = piece.Behavior == GameBehavior.FireEffect;
            string name = fire ? "Fire Effect" : "Smoke Effect";
            if (piece.transform.Find(name) != null) return;
            // Fire is short-lived, dense and fast; smoke is slow, large and drifts longer.
            AddMistLayer(piece.transform, name, Vector3.up * .4f, new Vector3(.5f, .1f, .5f), fire ? 60f : 24f,
                fire ? new Vector2(.4f, .9f) : new Vector2(2f, 3.5f), fire ? new Vector2(.25f, .55f) : new Vector2(.5f, 1.1f),
                fire ? new Color(1f, .55f, .12f, .85f) : new Color(.55f, .55f, .58f, .5f), new Vector3(0f, fire ? 1.6f : 1.1f, 0f), fire ? .3f : .6f);
            // One soft round sprite, shared by every effect, so particles read as puffs and
            // flames instead of squares.
            if (effectParticleTexture == null) effectParticleTexture = BuildGlowTexture(Color.white);
            piece.transform.Find(name).GetComponent<ParticleSystemRenderer>().material.mainTexture = effectParticleTexture;
        }

        public BuildPiece Selected { get; private set; }
        public TransformTool Tool { get; set; } = TransformTool.Move;
        public string CurrentWorldId { get; private set; }
        public void SetWorldMetadata(string description, string category)
        {
            CurrentWorldDescription = description ?? "";
            CurrentWorldCategory = string.IsNullOrWhiteSpace(category) ? "Other" : category;
        }
        public bool IsPlaytesting => previewPlayer != null;
        public Vector3 LocalPlayerPosition => previewPlayer != null ? previewPlayer.transform.position : cameraFocus;
        public int WorldVersion { get; private set; }
        public SkyMode Sky { get; private set; } = SkyMode.Day;
        public bool SkyEnabled => Sky != SkyMode.Off;
        public Color SelectedColor => Selected != null && Selected.GetComponentInChildren<Renderer>() != null ? GetMaterialColor(Selected.GetComponentInChildren<Renderer>().material) : PaintColor;

        private static Color GetMaterialColor(Material material)
        {
            if (material == null)
            {
                return Color.white;
            }
            if (material.HasProperty("_Color"))
            {
                return material.color;
            }
            if (material.HasProperty("_BaseColor"))
            {
                return material.GetColor("_BaseColor");
            }
            return Color.white;
        }

        // ---- Context menu / visibility / region selection / vertices ----
        public bool ContextMenuOpen { get; private set; }
        public Vector2 ContextMenuPosition { get; private set; }
        public WorldVisibility Visibility { get; private set; } = WorldVisibility.Public;
        public bool EditPolyEnabled { get; private set; }
        public MeshSelectionMode MeshMode { get; private set; } = MeshSelectionMode.Vertex;
        public int SelectedMeshVertexCount => selectedMeshVertices.Count;
        public int SelectedMeshEdgeCount => selectedMeshEdges.Count;
        public int SelectedMeshFaceCount => selectedMeshFaces.Count;
        public RegionSelectionTool SelectionTool { get; private set; } = RegionSelectionTool.Pointer;
        public bool IsRegionSelecting { get; private set; }
        public Vector2 RegionStart { get; private set; }
        public Vector2 RegionEnd { get; private set; }
        public IReadOnlyList<Vector2> LassoPoints => lassoPoints;
        public int SelectionCount => multiSelection.Count > 0 ? multiSelection.Count : (Selected != null ? 1 : 0);
        public bool CanUngroupSelected => Selected != null && !string.IsNullOrEmpty(Selected.GroupId);

        // ---- Orthographic modeller viewports ----
        public bool IsOrthographic => worldCamera != null && worldCamera.orthographic;
        public bool FourViewportMode { get; private set; }
        public int ReferenceImageCount => modellingReferenceRoot == null ? 0 : modellingReferenceRoot.transform.childCount;

        private static AudioClip DrivingCarClip()
        {
            if (cachedDrivingCarClip == null)
            {
                cachedDrivingCarClip = Resources.Load<AudioClip>("Models/Vehicles/RoadsterCar/DrivingCar");
            }
            return cachedDrivingCarClip;
        }

        public bool CinematicCameraOverride { get; set; }
        public Camera WorldCamera => worldCamera;

        public bool NearDrivableVehicle => IsPlaytesting && drivingVehicle == null && nearbyVehicle != null;
        public bool IsDrivingVehicle => IsPlaytesting && drivingVehicle != null;
        public Vector3 VehiclePromptAnchor
        {
            get
            {
                BuildPiece vehicle = drivingVehicle ?? nearbyVehicle;
                if (vehicle == null)
                {
                    return Vector3.zero;
                }
                Renderer renderer = vehicle.GetComponent<Renderer>();
                float topY = renderer != null ? renderer.bounds.max.y : vehicle.transform.position.y + 1.2f;
                return new Vector3(vehicle.transform.position.x, topY + 0.45f, vehicle.transform.position.z);
            }
        }

        public bool NearPogoBall => IsPlaytesting && ridingPogoBall == null && nearbyPogoBall != null;
        public bool IsRidingPogoBall => IsPlaytesting && ridingPogoBall != null;
        public Vector3 PogoBallPromptAnchor
        {
            get
            {
                BuildPiece target = ridingPogoBall ?? nearbyPogoBall;
                if (target == null) return Vector3.zero;
                Renderer rend = target.GetComponentInChildren<Renderer>();
                float topY = rend != null ? rend.bounds.max.y : target.transform.position.y + 1f;
                return new Vector3(target.transform.position.x, topY + 0.4f, target.transform.position.z);
            }
        }
        public bool CanUndo => undoHistory.Count > 0;
        public bool CanRedo => redoHistory.Count > 0;
        public OceanMode Ocean { get; private set; } = OceanMode.Off;
        public bool OceanEnabled => Ocean != OceanMode.Off;
        public string CurrentSkyboxName { get; private set; } = string.Empty;
    }
}
