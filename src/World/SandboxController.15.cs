using System;
using System.Collections.Generic;
using System.Linq;
using TorreTor.Social;
using UnityEngine;
using UnityEngine.InputSystem;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        private BuildPiece CreateStaticModelPiece(BuildPieceData data, bool select = true)
        {
            var resourcePath = data.modelSourcePath[FullPrefabResourcePrefix.Length..];
            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null)
            {
                Status = $"Model not found at Resources/{resourcePath}.";
                return null;
            }

            var model = UnityEngine.Object.Instantiate(prefab);
            model.name = prefab.name;
            var sourceScale = model.transform.localScale;
            var renderers = model.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) { UnityEngine.Object.Destroy(model); Status = $"'{prefab.name}' has no renderable geometry."; return null; }
            foreach (var current in renderers) current.enabled = true;

            Bounds localBounds = default;
            var hasBounds = false;
            foreach (var current in renderers)
            {
                var bounds = RendererWorldBounds(current);
                if (!hasBounds) { localBounds = bounds; hasBounds = true; }
                else localBounds.Encapsulate(bounds);
            }
            var target = data.modelSourcePath == PogoBallResourcePath ? 0.85f : data.modelSourcePath == TrexResourcePath ? 2.8f : 0.6f;
            var fitMultiplier = Mathf.Clamp(target / Mathf.Max(0.0001f, localBounds.size.y), 0.05f, 50f);
            var root = new GameObject(prefab.name);
            root.transform.SetParent(pieceRoot);
            root.transform.position = data.position;
            root.transform.eulerAngles = data.rotation;
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = sourceScale * fitMultiplier;
            model.transform.localPosition = new Vector3(
                -localBounds.center.x * fitMultiplier,
                -localBounds.min.y * fitMultiplier,
                -localBounds.center.z * fitMultiplier);
            foreach (var collider in model.GetComponentsInChildren<Collider>()) Destroy(collider);

            var urpShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var diffuse = Resources.Load<Texture2D>(resourcePath);
            var normal = Resources.Load<Texture2D>(resourcePath + "_normal");
            var metallic = Resources.Load<Texture2D>(resourcePath + "_metallic");
            var smoothness = data.modelSourcePath == PogoBallResourcePath ? 0.78f : 0.25f;
            foreach (var renderer in renderers)
            {
                var originals = renderer.sharedMaterials;
                var upgraded = new Material[originals.Length];
                for (var index = 0; index < originals.Length; index += 1)
                {
                    var material = new Material(urpShader) { name = (originals[index] != null ? originals[index].name : prefab.name) + " (URP)" };
                    var texture = originals[index] != null ? originals[index].mainTexture : null;
                    if (texture == null) texture = diffuse;
                    if (texture != null)
                    {
                        material.mainTexture = texture;
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                    }
                    if (normal != null && material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", normal); material.EnableKeyword("_NORMALMAP"); }
                    if (metallic != null && material.HasProperty("_MetallicGlossMap")) { material.SetTexture("_MetallicGlossMap", metallic); material.EnableKeyword("_METALLICSPECGLOSSMAP"); }
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic != null ? 1f : 0f);
                    upgraded[index] = material;
                }
                renderer.materials = upgraded;
            }

            var collision = root.AddComponent<BoxCollider>();
            collision.center = new Vector3(0f, localBounds.size.y * fitMultiplier * 0.5f, 0f);
            collision.size = localBounds.size * fitMultiplier;
            var piece = root.AddComponent<BuildPiece>();
            piece.Initialize(BuildShape.CustomModel, data.id, data.behavior, data.textureId, data.modelSourcePath, data.meshEdits, data.colliderMode, data.definitionId);
            piece.SetGroup(data.groupId);
            Pieces.Add(piece);
            if (select) Select(piece);
            Status = $"Added {prefab.name.Replace('_', ' ')}. Move it into place with W.";
            return piece;
        }

        private BuildPiece AddResourceModelPiece(string resourcePath, Vector3 position, string groupId, float targetHeight, bool randomizeYaw, bool autoOrient = true, Vector3 rotationCorrection = default, string definitionId = null)
        {
            var mesh = LoadResourceMesh(resourcePath[ResourceModelPrefix.Length..], out var error);
            if (mesh == null) { if (error != null) Status = error; return null; }
            var localBounds = mesh.bounds.size;
            Quaternion baseRotation;
            float longestSide;
            if (autoOrient)
            {
                longestSide = Mathf.Max(localBounds.x, Mathf.Max(localBounds.y, localBounds.z));
                if (localBounds.y >= localBounds.x && localBounds.y >= localBounds.z) baseRotation = Quaternion.identity;
                else baseRotation = Quaternion.FromToRotation(localBounds.x >= localBounds.z ? Vector3.right : Vector3.forward, Vector3.up);
            }
            else
            {
                baseRotation = Quaternion.Euler(rotationCorrection);
                longestSide = rotationCorrection == Vector3.zero ? localBounds.y : localBounds.z;
            }
            var scale = Vector3.one * (targetHeight / Mathf.Max(0.0001f, longestSide));
            var yaw = randomizeYaw ? Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) : Quaternion.identity;
            var data = new BuildPieceData { shape = BuildShape.CustomModel, position = position, scale = scale, rotation = (yaw * baseRotation).eulerAngles, modelSourcePath = resourcePath, groupId = groupId, definitionId = definitionId };
            return Add(BuildShape.CustomModel, null, data, true);
        }

        private BuildPiece AddStylizedGrassPiece(Vector3 position, string groupId, bool select = true)
        {
            var data = new BuildPieceData { shape = BuildShape.CustomModel, position = position, rotation = new Vector3(0, UnityEngine.Random.Range(0f, 360f), 0), scale = Vector3.one, modelSourcePath = ProceduralGrassMarker, groupId = groupId };
            return Add(BuildShape.CustomModel, null, data, select);
        }

        private static Mesh LoadResourceMesh(string resourcePath, out string error)
        {
            var prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null) { error = "Built-in model not found at Resources/" + resourcePath + "."; return null; }
            var instance = UnityEngine.Object.Instantiate(prefab);
            var filter = instance.GetComponentInChildren<MeshFilter>();
            var skinned = instance.GetComponentInChildren<SkinnedMeshRenderer>();
            var mesh = filter != null ? filter.sharedMesh : skinned != null ? skinned.sharedMesh : null;
            UnityEngine.Object.Destroy(instance);
            if (mesh == null || mesh.vertexCount == 0) { error = "That built-in model has no usable geometry."; return null; }
            error = null;
            return mesh;
        }

        private static Mesh CreatePrismMesh(int sides)
        {
            sides = Mathf.Clamp(sides, 3, 16);
            var vertices = new List<Vector3>();
            for (var h = 0; h < 2; h += 1)
            {
                var y = h == 0 ? -0.5f : 0.5f;
                for (var i = 0; i < sides; i += 1)
                {
                    var angle = ((i + 0.5f) * Mathf.PI * 2f) / sides;
                    vertices.Add(new Vector3(Mathf.Sin(angle) * 0.5f, y, Mathf.Cos(angle) * 0.5f));
                }
            }
            var triangles = new List<int>();
            for (var i = 0; i < sides; i += 1)
            {
                var next = (i + 1) % sides;
                triangles.AddRange(new[] { i, next, sides + i, next, sides + next, sides + i });
            }
            for (var i = 1; i < sides - 1; i += 1) triangles.AddRange(new[] { 0, i + 1, i, sides, sides + i, sides + i + 1 });
            var mesh = new Mesh { name = "Editable Six Sided Sign" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private BuildPiece MakePart(BuildShape shape, Vector3 position, Vector3 scale, Color color, Vector3? rotation = null, string groupId = null)
        {
            var piece = Add(shape, position);
            piece.transform.localScale = scale;
            piece.transform.eulerAngles = rotation ?? Vector3.zero;
            var renderer = piece.GetComponent<Renderer>();
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader != null) renderer.material = new Material(shader) { name = "TorreTor Procedural Material" };
            if (renderer.material.HasProperty("_BaseColor")) renderer.material.SetColor("_BaseColor", color); else renderer.material.color = color;
            piece.SetGroup(groupId);
            return piece;
        }

        public void PlaceGameBehavior(GameBehavior behavior, Vector2 screenPoint)
        {
            var placement = worldCamera.ScreenPointToRay(new Vector3(screenPoint.x, Screen.height - screenPoint.y));
            var position = Physics.Raycast(placement, out var hit, 200)
                ? hit.point + Vector3.up * 0.6f
                : cameraFocus + Vector3.up;
            CreateGameBehaviorAt(behavior, position);
        }

        private BuildPiece CreateGameBehaviorAt(GameBehavior behavior, Vector3 position)
        {
            var shape = behavior switch
            {
                GameBehavior.Collectible => BuildShape.Capsule,
                GameBehavior.PlayerSpawn => BuildShape.Cube,
                _ => BuildShape.Sphere
            };
            var piece = Add(shape, position);
            piece.Initialize(shape, piece.Id, behavior, null, null, null, ObjectColliderMode.Default, null);
            piece.transform.localScale = behavior == GameBehavior.PlayerSpawn ? new Vector3(0.72f, 1f, 0.72f) : Vector3.one;
            piece.GetComponent<Renderer>().material.color = BehaviorColor(behavior);
            if (behavior == GameBehavior.PlayerSpawn) DecorateHumanoid(piece.transform, true);
            Status = $"Added {behavior}. Pick another picture or press Play!";
            return piece;
        }

        /// <summary>
        /// Each game role gets its own tint so it reads at a glance; the spawn's is replaced by
        /// its humanoid decoration.
        /// </summary>
        static Color BehaviorColor(GameBehavior behavior) => behavior switch
        {
            GameBehavior.Collectible => new Color(1f, .84f, .16f),
            GameBehavior.Hazard => new Color(.95f, .22f, .16f),
            GameBehavior.Goal => new Color(.26f, .86f, .38f),
            GameBehavior.MovingPlatform => new Color(.3f, .56f, 1f),
            GameBehavior.SmokeEffect => new Color(.58f, .6f, .64f),
            GameBehavior.FireEffect => new Color(1f, .5f, .12f),
            _ => Color.white
        };

        /// <summary>
        /// The Smoke and Fire buttons: the effect piece stands on the ground at the camera focus;
        /// its particles come from the enter hook.
        /// </summary>
        public void AddParticleEffect(GameBehavior effect) => CreateGameBehaviorAt(effect, GroundedOrigin(cameraFocus) + Vector3.up * .6f);

        public void CreateEasyStarterGame()
        {
            RecordUndo();
            suppressHistory = true;
            try
            {
                var base0 = new Vector3(cameraFocus.x, 0f, cameraFocus.z);
                CreateGameBehaviorAt(GameBehavior.PlayerSpawn, base0 + new Vector3(-5f, 0.6f, 0f));
                CreateGameBehaviorAt(GameBehavior.Collectible, base0 + new Vector3(-2f, 0.6f, 0f));
                CreateGameBehaviorAt(GameBehavior.Collectible, base0 + new Vector3(0f, 0.6f, 1.5f));
                CreateGameBehaviorAt(GameBehavior.Collectible, base0 + new Vector3(2f, 0.6f, 0f));
                CreateGameBehaviorAt(GameBehavior.Hazard, base0 + new Vector3(0f, 0.6f, -2f));
                CreateGameBehaviorAt(GameBehavior.Goal, base0 + new Vector3(5f, 0.6f, 0f));
            }
            finally
            {
                suppressHistory = false;
            }
            Status = "Your first game is ready! Press Play, get the stars, and reach the trophy.";
        }

        public GameLogicNode AddLogicNode(GameLogicKind kind, Vector2 canvasPosition)
        {
            RecordUndo();
            var node = new GameLogicNode { id = Guid.NewGuid().ToString("N"), kind = kind, canvasPosition = canvasPosition };
            LogicNodes.Add(node);
            Status = kind == GameLogicKind.Timer
                ? "Timer added — double-click it to choose up, down, and the time."
                : "Projectile added — double-click it to choose speed, size, and firing rate.";
            return node;
        }

        public void UpdateLogicNode(GameLogicNode updated)
        {
            if (updated == null) return;
            var existing = LogicNodes.FirstOrDefault(node => node.id == updated.id);
            if (existing == null) return;
            RecordUndo();
            var index = LogicNodes.IndexOf(existing);
            LogicNodes[index] = updated.Clone();
            Status = "Game logic updated. Press Play to try it!";
        }

        public void MoveLogicNode(string id, Vector2 position)
        {
            var node = LogicNodes.FirstOrDefault(item => item.id == id);
            if (node != null) node.canvasPosition = position;
        }

        public void ConnectLogicNodes(string fromId, string toId)
        {
            if (string.IsNullOrEmpty(fromId) || string.IsNullOrEmpty(toId) || fromId == toId) return;
            var from = LogicNodes.FirstOrDefault(item => item.id == fromId);
            if (from == null || !LogicNodes.Any(item => item.id == toId)) return;
            RecordUndo();
            from.nextNodeId = from.nextNodeId == toId ? null : toId;
            Status = string.IsNullOrEmpty(from.nextNodeId) ? "Nodes disconnected." : "Nodes connected — the rule now flows along the wire.";
        }

        public void RemoveLogicNode(string id)
        {
            var node = LogicNodes.FirstOrDefault(item => item.id == id);
            if (node == null) return;
            RecordUndo();
            LogicNodes.Remove(node);
            foreach (var item in LogicNodes) if (item.nextNodeId == id) item.nextNodeId = null;
            Status = "Logic icon removed.";
        }

        private void BeginRuntimeLogic()
        {
            ClearRuntimeLogic();
            foreach (var node in LogicNodes)
            {
                if (node.kind == GameLogicKind.Timer)
                    runtimeLogicValues[node.id] = node.timerCountsDown ? Mathf.Max(0f, node.timerSeconds) : 0f;
            }
            nextProjectileAt = 0f;
            RefreshLogicHud();
        }

        private void TickRuntimeLogic(Mouse mouse)
        {
            foreach (var node in LogicNodes)
            {
                if (node.kind != GameLogicKind.Timer || !runtimeLogicValues.TryGetValue(node.id, out var value)) continue;
                runtimeLogicValues[node.id] = node.timerCountsDown
                    ? Mathf.Max(0f, value - Time.deltaTime)
                    : value + Time.deltaTime;
            }
            var projectile = LogicNodes.FirstOrDefault(node => node.kind == GameLogicKind.Projectile);
            if (projectile != null && mouse != null && mouse.leftButton.isPressed && Time.time >= nextProjectileAt)
            {
                nextProjectileAt = Time.time + Mathf.Max(0.08f, projectile.projectileDelay);
                FireLogicProjectile(projectile);
            }

            for (var index = runtimeProjectiles.Count - 1; index >= 0; index -= 1)
            {
                if (runtimeProjectiles[index] == null || runtimeProjectiles[index].transform.position.sqrMagnitude > 250000f)
                {
                    if (runtimeProjectiles[index] != null) Destroy(runtimeProjectiles[index]);
                    runtimeProjectiles.RemoveAt(index);
                }
            }
            RefreshLogicHud();
        }

        private void FireLogicProjectile(GameLogicNode node)
        {
            if (previewPlayer == null || worldCamera == null) return;
            var projectile = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            projectile.name = "Game Logic Projectile";
            projectile.transform.localScale = Vector3.one * Mathf.Clamp(node.projectileSize, 0.08f, 1.2f);
            var direction = worldCamera.transform.forward.normalized;
            projectile.transform.position = previewPlayer.transform.position + Vector3.up * 1.2f + direction * 0.9f;
            var projectileRenderer = projectile.GetComponent<Renderer>();
            if (projectileRenderer != null) projectileRenderer.material.color = new Color(1f, 0.75f, 0.15f);
            var body = projectile.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.linearVelocity = direction * Mathf.Clamp(node.projectileSpeed, 1f, 60f);
            Destroy(projectile, 8f);
            runtimeProjectiles.Add(projectile);
        }

        private void RefreshLogicHud()
        {
            var timers = LogicNodes.Where(node => node.kind == GameLogicKind.Timer)
                .Select(node => runtimeLogicValues.TryGetValue(node.id, out var value) ? $"⏱ {Mathf.CeilToInt(value)}" : "");
            var hasProjectile = LogicNodes.Any(node => node.kind == GameLogicKind.Projectile);
            LogicHudText = string.Join("   ", timers.Where(text => text.Length > 0)) + (hasProjectile ? "   ● Click to shoot" : "");
        }

        private void ClearRuntimeLogic()
        {
            foreach (var projectile in runtimeProjectiles)
                if (projectile != null) Destroy(projectile);
            runtimeProjectiles.Clear();
            runtimeLogicValues.Clear();
            LogicHudText = "";
        }

        public BuildPiece AddChibiAvatar(AvatarAppearance appearance)
        {
            var hadSpawn = Pieces.FirstOrDefault(p => p != null && p.Behavior == GameBehavior.PlayerSpawn) != null;
            var piece = Add(BuildShape.Capsule, new Vector3(cameraFocus.x, 0.75f, cameraFocus.z));
            piece.Initialize(BuildShape.Capsule, piece.Id, GameBehavior.PlayerSpawn, null, null, null, ObjectColliderMode.Default, null);
            piece.SetAvatarAppearance(appearance);
            piece.transform.localScale = new Vector3(0.82f, 0.72f, 0.82f);
            piece.GetComponent<Renderer>().material.color = appearance.outfitColor;
            BuildAvatarBody(piece.transform, piece.Avatar, true);
            GroundObject(piece.transform, 0f);
            Status = "Your Mii-style hero is placed! Move it with W, then press Playtest Game to walk as this character.";
            if (hadSpawn) Status = "A new playable avatar was added. Playtest will start at the first Player Spawn in the world.";
            return piece;
        }

        /// <summary>Lifts/drops the root so its renderers rest on the target ground level.</summary>
        private static void GroundObject(Transform root, float targetGroundY)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            // Ground level comes from the world-space bounds of the actual meshes.
            var lowest = float.MaxValue;
            foreach (var renderer in renderers) lowest = Mathf.Min(lowest, RendererWorldBounds(renderer).min.y);
            root.position += Vector3.up * (targetGroundY - lowest);
        }

        /// <summary>Drops a decorated avatar by its own renderer bounds so it sits on the ground.</summary>
        private static void GroundAvatarVisual(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            var lowest = float.MaxValue;
            foreach (var renderer in renderers) lowest = Mathf.Min(lowest, RendererWorldBounds(renderer).min.y);
            // Drop the visual so its feet rest on the root's ground level, without moving the root itself.
            var drop = root.position.y - lowest;
            if (Mathf.Abs(drop) < 0.0005f) return;
            foreach (Transform child in root) child.localPosition += Vector3.up * drop;
        }

        private static void RemoveAvatarDecoration(Transform root)
        {
            for (var i = root.childCount - 1; i >= 0; i -= 1)
                if (root.GetChild(i).name.StartsWith("Avatar ")) UnityEngine.Object.Destroy(root.GetChild(i).gameObject);
        }

        /// <summary>
        /// Procedural spotlight stage for the avatar creator: a glowing blue pedestal disc under
        /// the rotating figure, isolated on a private preview layer.
        /// </summary>
        private static Transform BuildAvatarPreviewStage(Transform turntable)
        {
            var stage = new GameObject("Avatar Preview Stage") { layer = AvatarPreviewLayer };
            stage.transform.SetParent(turntable, false);
            var litShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            // Just below the feet.
            var pedestal = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pedestal.name = "Avatar Preview Pedestal";
            pedestal.layer = AvatarPreviewLayer;
            Destroy(pedestal.GetComponent<Collider>());
            pedestal.transform.SetParent(stage.transform, false);
            pedestal.transform.localPosition = new Vector3(0, -0.08f, 0);
            pedestal.transform.localScale = new Vector3(1.7f, 0.08f, 1.7f);
            var pedestalMaterial = new Material(litShader) { name = "Avatar Preview Pedestal Material", color = new Color(0.16f, 0.42f, 0.68f) };
            if (pedestalMaterial.HasProperty("_EmissionColor"))
            {
                pedestalMaterial.EnableKeyword("_EMISSION");
                pedestalMaterial.SetColor("_EmissionColor", new Color(0.25f, 0.75f, 1f) * 0.55f);
            }
            if (pedestalMaterial.HasProperty("_Smoothness")) pedestalMaterial.SetFloat("_Smoothness", 0.7f);
            var pedestalRenderer = pedestal.GetComponent<Renderer>();
            pedestalRenderer.material = pedestalMaterial;
            pedestalRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "Avatar Preview Pedestal Ring";
            ring.layer = AvatarPreviewLayer;
            Destroy(ring.GetComponent<Collider>());
            ring.transform.SetParent(stage.transform, false);
            ring.transform.localPosition = new Vector3(0, -0.05f, 0);
            ring.transform.localScale = new Vector3(1.78f, 0.005f, 1.78f);
            var unlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? litShader;
            var ringMaterial = new Material(unlitShader) { name = "Avatar Preview Pedestal Ring Material", color = new Color(0.5f, 0.92f, 1f) };
            if (ringMaterial.HasProperty("_EmissionColor"))
            {
                ringMaterial.EnableKeyword("_EMISSION");
                ringMaterial.SetColor("_EmissionColor", new Color(0.5f, 0.92f, 1f) * 1.4f);
            }
            var ringRenderer = ring.GetComponent<Renderer>();
            ringRenderer.material = ringMaterial;
            ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var glow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            glow.name = "Avatar Preview Glow Disc";
            glow.layer = AvatarPreviewLayer;
            Destroy(glow.GetComponent<Collider>());
            glow.transform.SetParent(stage.transform, false);
            glow.transform.localPosition = new Vector3(0, -0.14f, 0);
            glow.transform.localScale = new Vector3(2.5f, 0.02f, 2.5f);
            var glowMaterial = new Material(unlitShader) { name = "Avatar Preview Glow Material", color = new Color(0.3f, 0.85f, 1f, 0.4f) };
            if (glowMaterial.HasProperty("_Surface"))
            {
                glowMaterial.SetFloat("_Surface", 1f);
                glowMaterial.SetFloat("_ZWrite", 0f);
                glowMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                glowMaterial.renderQueue = 3000;
            }
            var glowRenderer = glow.GetComponent<Renderer>();
            glowRenderer.material = glowMaterial;
            glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return stage.transform;
        }
    }
}
