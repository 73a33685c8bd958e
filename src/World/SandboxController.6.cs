using System.Linq;
using System.Reflection;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        // ===== Default horizon (no skybox) =====

        /// <summary>Default editor horizon — a neutral procedural daylight gradient, shown whenever there's no skybox.</summary>
        void ApplyDefaultEditorHorizon()
        {
            // Without a camera there is nothing to clear, so the horizon is not touched.
            if (worldCamera == null) return;

            Shader proceduralShader = Shader.Find("Skybox/Procedural");
            if (proceduralShader == null)
            {
                // Fall back to a plain sky-colored solid if the procedural shader is missing.
                RenderSettings.skybox = null;
                worldCamera.clearFlags = CameraClearFlags.SolidColor;
                worldCamera.backgroundColor = new Color(0.55f, 0.72f, 0.86f);
                return;
            }

            // The material is built once and reused on later calls; each property is set only if
            // the shader has it.
            if (defaultEditorHorizonMaterial == null)
            {
                defaultEditorHorizonMaterial = new Material(proceduralShader) { name = "TorreTor — Default Editor Horizon" };
                if (defaultEditorHorizonMaterial.HasProperty("_SunDisk")) defaultEditorHorizonMaterial.SetFloat("_SunDisk", 0f);
                if (defaultEditorHorizonMaterial.HasProperty("_SunSize")) defaultEditorHorizonMaterial.SetFloat("_SunSize", 0.02f);
                if (defaultEditorHorizonMaterial.HasProperty("_AtmosphereThickness")) defaultEditorHorizonMaterial.SetFloat("_AtmosphereThickness", 0.72f);
                if (defaultEditorHorizonMaterial.HasProperty("_SkyTint")) defaultEditorHorizonMaterial.SetColor("_SkyTint", new Color(0.43f, 0.66f, 0.88f));
                if (defaultEditorHorizonMaterial.HasProperty("_GroundColor")) defaultEditorHorizonMaterial.SetColor("_GroundColor", new Color(0.35f, 0.36f, 0.38f));
                if (defaultEditorHorizonMaterial.HasProperty("_Exposure")) defaultEditorHorizonMaterial.SetFloat("_Exposure", 1f);
            }

            RenderSettings.skybox = defaultEditorHorizonMaterial;
            worldCamera.clearFlags = CameraClearFlags.Skybox;
            worldCamera.backgroundColor = new Color(0.55f, 0.72f, 0.86f);
            // Ambient lighting is rebuilt from the new sky so lit objects match it.
            DynamicGI.UpdateEnvironment();
        }

        // ===== Skybox =====

        /// <summary>Applies a skybox material loaded from Resources and adds a sun decoration along the sun direction.</summary>
        public void SetSkybox(SkyboxOption option)
        {
            Material skyboxMaterial = Resources.Load<Material>(option.ResourcePath);
            if (skyboxMaterial == null)
            {
                Status = $"Couldn't load skybox '{option.Name}'.";
                return;
            }

            // Procedural sky mode is switched off so it does not replace this skybox material.
            RemoveSkyDecorations();
            Sky = SkyMode.Off;
            RenderSettings.skybox = skyboxMaterial;
            worldCamera.clearFlags = CameraClearFlags.Skybox;
            DynamicGI.UpdateEnvironment();
            CurrentSkyboxName = option.Name;

            // Add a glowing sun along the sun direction.
            Quaternion sunRotation = EnsureSunLight().transform.rotation;
            BuildSkyboxSunDecoration(sunRotation);

            Status = $"Skybox set to {option.Name}.";
        }

        /// <summary>Visual-only sun disc + glow, placed along the sun direction as a static
        /// decoration of the active skybox.</summary>
        void BuildSkyboxSunDecoration(Quaternion sunRotation)
        {
            RemoveSkyDecorations();
            skyDecorations = new GameObject("Sky Decorations");

            Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            // The sun light shines along its forward axis, so the visible sun sits on the opposite
            // side, in the direction the light comes from.
            Vector3 sunDirection = -(sunRotation * Vector3.forward);
            Color sunDayColor = new Color(1f, 0.86f, 0.5f);
            const float DistanceFromCamera = 300f;
            const float GlowRadius = 100f;
            // The disc is lifted 40 units so a sun set low still shows above the horizon; the glow
            // uses the same lift at 308 units, 8 units behind the disc, so the disc draws in front
            // of it.
            Vector3 sunPosition = sunDirection * DistanceFromCamera + Vector3.up * 40f;

            // Transparent glow quad facing the camera, textured with a procedural radial falloff
            // so only its center reads as bright and the rest fades to nothing.
            Color glowColor = sunDayColor;
            const float GlowRadiusForCamera = GlowRadius;
            GameObject glowQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glowQuad.name = "Sky Glow";
            glowQuad.transform.SetParent(skyDecorations.transform);
            glowQuad.transform.position = sunDirection * 308f + Vector3.up * 40f;
            glowQuad.transform.localScale = Vector3.one * GlowRadiusForCamera;
            // Collider removal is deferred to the end of the frame, so the decoration can still be
            // hit by raycasts during the current frame.
            Object.Destroy(glowQuad.GetComponent<Collider>());
            Renderer glowRenderer = glowQuad.GetComponent<Renderer>();
            Material glowMaterial = new Material(unlitShader)
            {
                mainTexture = BuildGlowTexture(glowColor)
            };
            if (glowMaterial.HasProperty("_BaseMap"))
                glowMaterial.SetTexture("_BaseMap", glowMaterial.mainTexture);
            // Only URP-style shaders have _Surface; on the Sprites/Default fallback these keys
            // don't exist and the glow keeps that shader's own blending.
            if (glowMaterial.HasProperty("_Surface"))
            {
                glowMaterial.SetFloat("_Surface", 1f);
                glowMaterial.SetFloat("_ZWrite", 0f);
                glowMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // 3000 is the start of Unity's transparent queue, so the glow draws after opaque
                // geometry and the skybox.
                glowMaterial.renderQueue = 3000;
            }
            glowRenderer.material = glowMaterial;
            glowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glowRenderer.receiveShadows = false;
            Billboard glowBillboard = glowQuad.AddComponent<Billboard>();
            glowBillboard.Target = worldCamera;

            // Fullbright sun disc in front of the glow.
            GameObject sunDisc = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sunDisc.name = "Sky Sun";
            sunDisc.transform.SetParent(skyDecorations.transform);
            sunDisc.transform.position = sunPosition;
            sunDisc.transform.localScale = Vector3.one * 28f;
            Object.Destroy(sunDisc.GetComponent<Collider>());
            Color discColor = new Color(1f, 0.95f, 0.72f);
            // Scaling the color above 1 pushes the disc past white so it reads as fullbright and
            // can bloom under HDR; _BaseColor is set too because URP Unlit reads that rather than
            // color.
            Material discMaterial = new Material(unlitShader) { color = discColor * 2.2f };
            if (discMaterial.HasProperty("_BaseColor")) discMaterial.SetColor("_BaseColor", discColor * 2.2f);
            Renderer discRenderer = sunDisc.GetComponent<Renderer>();
            discRenderer.material = discMaterial;
            discRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Restores the default editor horizon and removes the 3D sun decoration.</summary>
        public void ClearSkybox()
        {
            CurrentSkyboxName = null;
            // The decorations go first, since the default horizon builds no sun of its own.
            RemoveSkyDecorations();
            Sky = SkyMode.Off;
            ApplyDefaultEditorHorizon();
            Status = "Skybox removed — back to the neutral editor horizon.";
        }

        public bool JukeboxPlaying => jukeboxSource != null && jukeboxSource.isPlaying;

        public void Initialize(Camera camera)
        {
            worldCamera = camera;
            // Layers 31 and 30 are hidden from the world camera, so anything placed on them never
            // draws in the editor view.
            worldCamera.cullingMask &= ~(1 << 31);
            worldCamera.cullingMask &= ~(1 << 30);
            pieceRoot = new GameObject("Player Creations").transform;
            EnsureSunLight();
            UpdateCamera();

            // Entering a piece starts its particle effect; leaving it releases any vehicle or
            // pogo ball tied to it.
            WorldRuntime.EnterHandler = HandlePieceEnter;
            WorldRuntime.ExitHandler = HandlePieceExit;

            NewWorld("My First World", false);
        }

        void HandlePieceEnter(BuildPiece piece)
        {
            if (piece.Behavior == GameBehavior.SmokeEffect || piece.Behavior == GameBehavior.FireEffect)
                AttachParticleEffect(piece);
        }

        void HandlePieceExit(BuildPiece piece)
        {
            // Leaving a piece during a playtest also leaves the vehicle or pogo ball it is.
            if (previewPlayer != null)
            {
                if (drivingVehicle == piece)
                    ExitVehicle();
                if (ridingPogoBall == piece)
                    DismountPogoBall();
            }

            // Moving-platform bookkeeping is dropped whether or not a playtest is running, so a
            // piece that leaves the world leaves no stale origin behind.
            movingPlatformOrigins.Remove(piece.Id);
            movingPlatformLastPositions.Remove(piece.Id);
        }

        public void Tick(bool pointerOverUi)
        {
            EnsureWorldExpandHandles();
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null || keyboard == null) return;
            UpdateJukebox();
            TickEnvironment();
            RefreshRoadGrassShaderMask();

            // PageUp / PageDown adjust the jukebox volume — but only when no piece is selected.
            bool pieceIsSelected = !IsPlaytesting && Selected != null;
            if (keyboard.pageUpKey.wasPressedThisFrame && !pieceIsSelected) SetJukeboxVolume(JukeboxVolume + 0.05f);
            if (keyboard.pageDownKey.wasPressedThisFrame && !pieceIsSelected) SetJukeboxVolume(JukeboxVolume - 0.05f);

            // Volume keys are read before this return so they still work in a playtest; every
            // editor shortcut below is skipped.
            if (IsPlaytesting)
            {
                TickPlaytest(keyboard);
                return;
            }

            bool ctrl = keyboard.ctrlKey.isPressed;
            bool shift = keyboard.shiftKey.isPressed;
            // Ctrl+Shift+Z must be tested before plain Ctrl+Z, since the Ctrl+Z test also matches
            // when Shift is held and would undo instead of redo.
            if (ctrl && shift && keyboard.zKey.wasPressedThisFrame) { Redo(); return; }
            if (ctrl && keyboard.zKey.wasPressedThisFrame) { Undo(); return; }
            if (ctrl && keyboard.yKey.wasPressedThisFrame) { Redo(); return; }
            if (ctrl && keyboard.cKey.wasPressedThisFrame) { CopySelection(); return; }
            if (ctrl && keyboard.vKey.wasPressedThisFrame) { PasteSelection(); return; }

            bool altHeld = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;

            // Hold Alt + middle mouse button to orbit around the selected piece.
            if (!pointerOverUi && altHeld && mouse.middleButton.isPressed)
            {
                // The orbit centre and distance are fixed only on the frame the button goes down;
                // holding it afterward keeps orbiting the same point even if the selection
                // changes.
                if (mouse.middleButton.wasPressedThisFrame && Selected != null)
                {
                    var renderer = Selected.GetComponentInChildren<Renderer>();
                    cameraFocus = renderer != null ? renderer.bounds.center : Selected.transform.position;
                    // Clamping the distance keeps the orbit from starting inside the piece or
                    // beyond the allowed camera range.
                    distance = Mathf.Clamp(Vector3.Distance(worldCamera.transform.position, cameraFocus), 4f, MaxCameraDistance);
                    Status = $"Orbiting around {Selected.Shape}. Release the middle mouse button when finished.";
                }
                var delta = mouse.delta.ReadValue();
                yaw += delta.x * 0.18f;
                // Pitch is kept between -30 and 82 degrees so the orbit never flips over the top.
                pitch = Mathf.Clamp(pitch - delta.y * 0.18f, -30f, 82f);
            }
            else if (!pointerOverUi && mouse.middleButton.isPressed)
            {
                // Pan the camera when dragging the middle mouse button.
                var delta = mouse.delta.ReadValue();
                Vector3 right = worldCamera.transform.right;
                // The right vector is flattened to the ground plane so panning stays level even
                // when the camera looks down; up is then horizontal "forward" in that plane.
                right.y = 0; right.Normalize();
                Vector3 up = Vector3.Cross(right, Vector3.up).normalized;
                // Pan speed scales with distance, so one screen drag moves about the same share of
                // the view at any zoom. Example: at distance 40, a 100-pixel drag moves the focus
                // 10 units.
                cameraFocus += (-right * delta.x - up * delta.y) * (distance * 0.0025f);
            }

            if (!pointerOverUi)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Each wheel tick is scaled to between 0.6 and 2.5 clicks, so one step changes
                    // distance by 6.6% to 27.5%. Example: a scroll of 120 gives 2.5 clicks;
                    // scrolling up multiplies distance by 1 - 0.275 = 0.725 and zooms in,
                    // scrolling down multiplies by 1.275.
                    float wheelClicks = Mathf.Clamp(Mathf.Abs(scroll) / 20f, 0.6f, 2.5f);
                    float scrollStep = 1f - Mathf.Sign(scroll) * 0.11f * wheelClicks;
                    // The zoom floor is 2, lower than the orbit floor of 4, so scrolling can bring
                    // the camera closer than starting an orbit does.
                    distance = Mathf.Clamp(distance * scrollStep, 2f, MaxCameraDistance);
                }
            }

            if (!pointerOverUi)
            {
                if (keyboard.oKey.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame) ToggleOrthographic();
                if (keyboard.numpad7Key.wasPressedThisFrame) SetCameraView(keyboard.ctrlKey.isPressed ? CameraViewPreset.Bottom : CameraViewPreset.Top);
                if (keyboard.numpad1Key.wasPressedThisFrame) SetCameraView(keyboard.ctrlKey.isPressed ? CameraViewPreset.Back : CameraViewPreset.Front);
                if (keyboard.numpad3Key.wasPressedThisFrame) SetCameraView(keyboard.ctrlKey.isPressed ? CameraViewPreset.Left : CameraViewPreset.Right);
                // Numpad 9 always gives the bottom view, with or without Ctrl.
                if (keyboard.numpad9Key.wasPressedThisFrame) SetCameraView(CameraViewPreset.Bottom);
            }

            if (!pointerOverUi && keyboard.wKey.wasPressedThisFrame)
            {
                Tool = TransformTool.Move;
                Status = EditPolyEnabled ? "Move (W). Select geometry, then drag a colored gizmo axis." : "Move tool (W). Drag the selected object or use arrow keys.";
            }
            if (!pointerOverUi && keyboard.eKey.wasPressedThisFrame)
            {
                Tool = TransformTool.Rotate;
                Status = EditPolyEnabled ? "Rotate (E). Select geometry, then drag a colored rotation ring." : "Rotate tool (E). Drag the selected object or use arrow keys.";
            }
            if (!pointerOverUi && keyboard.rKey.wasPressedThisFrame)
            {
                Tool = TransformTool.Scale;
                Status = EditPolyEnabled ? "Scale (R). Select geometry, then drag an axis or the center cube." : "Scale tool (R). Drag the selected object or use arrow keys.";
            }
            if (!pointerOverUi && EditPolyEnabled && keyboard.digit4Key.wasPressedThisFrame)
                ToggleFourViewportMode();

            if (!pointerOverUi && keyboard.fKey.wasPressedThisFrame)
                FrameSelected();

            if (!pointerOverUi)
            {
                if (keyboard.digit0Key.wasPressedThisFrame || keyboard.numpad0Key.wasPressedThisFrame)
                    DropSelectedToGround();

                // 7 toggles the placed street lamps on or off.
                if (keyboard.digit7Key.wasPressedThisFrame)
                    ToggleStreetLamps();
            }

            // A cinematic camera takes over the transform, so the editor camera is not rewritten
            // while the override is on.
            if (!CinematicCameraOverride)
                UpdateCamera();

            // Each pen or brush mode consumes the rest of the frame's input, so selection,
            // dragging and the gizmo do not react while it is active; the order sets which mode
            // wins if more than one is on.
            if (IslandPenActive)
            {
                TickIslandPen(pointerOverUi, mouse, keyboard);
                return;
            }

            if (WaterPenActive)
            {
                TickWaterPen(pointerOverUi, mouse, keyboard);
                return;
            }

            if (RoadSpineActive)
            {
                TickRoadSpine(pointerOverUi, mouse, keyboard);
                return;
            }

            if (TerrainBrushActive)
            {
                TickTerrainBrush(pointerOverUi, mouse, keyboard);
                UpdateSelectionOutline();
                UpdateTransformGizmo();
                return;
            }

            // --- Area drag-selection (lasso / circle) ---
            if (SelectionTool != RegionSelectionTool.Pointer)
            {
                // A click on a gizmo axis or ring takes priority over starting a region selection.
                if (!pointerOverUi && mouse.leftButton.wasPressedThisFrame && TryBeginGizmoAxisDrag(mouse.position.ReadValue()))
                    return;

                // Once a region selection tool is chosen, a left click on empty space starts a
                // region instead of a pointer selection.
                if (!pointerOverUi && mouse.leftButton.wasPressedThisFrame)
                {
                    BeginRegionSelection(mouse.position.ReadValue());
                    return;
                }
                if (IsRegionSelecting && mouse.leftButton.isPressed)
                {
                    UpdateRegionSelection(mouse.position.ReadValue());
                    return;
                }
                if (IsRegionSelecting && mouse.leftButton.wasReleasedThisFrame)
                {
                    CompleteRegionSelection(mouse.position.ReadValue());
                    return;
                }
            }

            // An in-progress axis/ring drag always continues (and ends) regardless of which SelectionTool is active.
            if (gizmoAxisDragging)
            {
                if (mouse.leftButton.isPressed)
                    UpdateGizmoAxisDrag(mouse.position.ReadValue(), keyboard.ctrlKey.isPressed);
                else
                {
                    gizmoAxisDragging = false;
                    // A mesh-edit drag is committed once, on release, rather than on every frame
                    // of the drag.
                    if (EditPolyEnabled && Selected != null)
                        FinishMeshChange(Selected.GetComponent<MeshFilter>().sharedMesh);
                    Status = Tool == TransformTool.Rotate ? "Rotation complete. Press E to use the rings again." : Tool == TransformTool.Scale ? "Scale complete. Press R to resize another axis." : "Move complete. Press W and drag another colored arrow.";
                }
                UpdateSelectionOutline();
                UpdateTransformGizmo();
                return;
            }

            if (!pointerOverUi && mouse.leftButton.wasPressedThisFrame)
            {
                // World-expand handles are tested before gizmos and selection, so they win when
                // overlapping.
                if (TryExpandWorldAt(mouse.position.ReadValue()))
                    return;

                // Axis and ring handles take priority over selection.
                if (TryBeginGizmoAxisDrag(mouse.position.ReadValue()))
                    return;

                if (EditPolyEnabled && Selected != null)
                    SelectMeshElement(mouse.position.ReadValue(), keyboard.ctrlKey.isPressed || keyboard.shiftKey.isPressed);
                else
                    SelectAt(mouse.position.ReadValue(), keyboard.ctrlKey.isPressed);
            }

            // Right-click selects the object under the cursor AND opens its context menu.
            if (!pointerOverUi && mouse.rightButton.wasPressedThisFrame)
            {
                SelectAt(mouse.position.ReadValue(), false);
                if (Selected != null)
                {
                    ContextMenuOpen = true;
                    // Screen y is flipped because input positions start at the bottom-left, while
                    // the menu position counts from the top.
                    ContextMenuPosition = new Vector2(mouse.position.ReadValue().x, Screen.height - mouse.position.ReadValue().y);
                }
            }

            // The undo flag resets on release, so each new drag records exactly one undo step at
            // its start.
            if (!mouse.leftButton.isPressed) dragUndoRecorded = false;

            // Let the creator move the selected item by dragging it with the left mouse button.
            if (!EditPolyEnabled && !pointerOverUi && mouse.leftButton.isPressed && !mouse.leftButton.wasPressedThisFrame)
            {
                if (Selected != null)
                {
                    if (!dragUndoRecorded) { RecordUndo(); dragUndoRecorded = true; }
                    DragSelected(mouse.delta.ReadValue(), keyboard.ctrlKey.isPressed);
                }
            }

            if (Selected != null) HandleSelectedInput(keyboard);
            UpdateSelectionOutline();
            UpdateTransformGizmo();
        }

        public void TogglePlaytest(BuildPiece explicitSpawn = null)
        {
            if (IsPlaytesting)
            {
                // Leaving a playtest puts back everything it changed: vehicle, pogo ball scale and
                // colliders, hidden spawn, camera orbit, collectibles, platforms and crates.
                Destroy(previewPlayer);
                previewPlayer = null;
                ClearRuntimeLogic();
                if (drivingAudioSource != null) { drivingAudioSource.Stop(); drivingAudioSource = null; }
                drivingVehicle = null;
                nearbyVehicle = null;
                drivingSpeed = 0f;
                if (ridingPogoBall != null)
                {
                    ridingPogoBall.transform.localScale = pogoBallRideScale;
                    foreach (var ballCollider in ridingPogoBall.GetComponentsInChildren<Collider>())
                        ballCollider.enabled = true;
                }
                ridingPogoBall = null;
                nearbyPogoBall = null;
                if (playtestHiddenSpawn != null)
                    playtestHiddenSpawn.gameObject.SetActive(true);
                playtestHiddenSpawn = null;
                yaw = editorYaw; pitch = editorPitch; distance = editorDistance;
                RestoreCollectibles();
                RestoreMovingPlatforms();
                RestoreCratePhysics();
                Status = "Playtest ended. Back in creator mode.";
                return;
            }

            // Isolated modelling and an open road spine are closed before the playtest starts, so
            // the player does not walk into a half-edited world.
            if (IsolatedModellingActive)
                ExitIsolatedModelling();
            if (RoadSpineActive)
                FinishRoadSpine();

            EnforceNonBlockingGrass();

            if (transformGizmo != null)
                transformGizmo.SetActive(false);
            if (selectionOutline != null)
                selectionOutline.gameObject.SetActive(false);
            if (selectionLight != null)
                selectionLight.gameObject.SetActive(false);

            BuildPiece spawn = explicitSpawn ?? Pieces.FirstOrDefault(p => p.Behavior == GameBehavior.PlayerSpawn);
            // With no spawn piece the player starts one unit above the world origin; with one, one
            // unit above the spawn.
            previewSpawn = spawn != null ? spawn.transform.position + Vector3.up : Vector3.up;
            editorYaw = yaw; editorPitch = pitch; editorDistance = distance;
            // The editor orbit is saved here and the follow camera gets its own fixed orbit; the
            // saved values come back when the playtest ends.
            yaw = 0f; pitch = 22f; distance = 7f;

            // If playtesting from a real Player Spawn piece, keep it hidden during
            // playtest so the player doesn't end up standing on top of their own spawn disc.
            if (spawn != null)
            {
                playtestHiddenSpawn = spawn;
                spawn.gameObject.SetActive(false);
            }

            previewPlayer = new GameObject("Playtest Player");
            previewPlayer.transform.position = previewSpawn;
            // Platforms and crates are captured after the player exists but before runtime logic
            // starts, so the captured state is the edited layout.
            CaptureMovingPlatforms();
            CaptureCratePhysics();

            // Use the spawn piece's own avatar when it is a chibi avatar - otherwise the
            // in-memory appearance chosen for Play Mode.
            AvatarAppearance appearance = spawn != null && spawn.IsChibiAvatar ? spawn.Avatar : playerAvatarAppearance;
            float avatarHeight = appearance != null ? appearance.height : 1f;
            float avatarBuild = appearance != null ? appearance.build : 1f;

            var controller = previewPlayer.AddComponent<CharacterController>();
            controller.height = 2f * avatarHeight;
            controller.radius = 0.42f * avatarBuild;
            // The capsule is 2 × height tall and centred at height, so its base sits on the
            // object's origin. Example: height 1.2 gives a 2.4 capsule centred 1.2 up.
            controller.center = Vector3.up * avatarHeight;

            // A skin width of ~15% of the radius and a zero minimum move distance let the
            // controller slide smoothly over dense terrain meshes.
            controller.skinWidth = Mathf.Max(0.01f, controller.radius * 0.15f);
            controller.stepOffset = 0.3f * avatarHeight;
            controller.minMoveDistance = 0f;

            previewPlayer.AddComponent<CharacterPusher>();
            if (appearance != null)
                BuildAvatarBody(previewPlayer.transform, appearance, false);
            else
                DecorateHumanoid(previewPlayer.transform, false);
            GroundAvatarVisual(previewPlayer.transform);
            previewVerticalVelocity = 0f;
            AddCharacterHairGlow(previewPlayer.transform, avatarHeight, worldCamera);
            drivingVehicle = null;
            nearbyVehicle = null;
            drivingSpeed = 0f;

            ridingPogoBall = null;
            nearbyPogoBall = null;

            BeginRuntimeLogic();
            collected.Clear();
            Status = "PLAYTEST: WASD to move, Space to jump, R to return to spawn. Walk up to a car and press F to drive.";
        }

        public void RespawnPlayer(string reason = "Returned to spawn.")
        {
            if (previewPlayer == null) return;
            if (drivingVehicle != null) ExitVehicle();
            if (ridingPogoBall != null) DismountPogoBall();
            // The player is unparented first in case it was riding something, keeping its world
            // position.
            previewPlayer.transform.SetParent(null, true);
            previewPlayer.SetActive(true);
            var controller = previewPlayer.GetComponent<CharacterController>();
            // The CharacterController is turned off while the position is set, because an active
            // controller can override a direct transform change.
            if (controller != null) controller.enabled = false;
            previewPlayer.transform.position = previewSpawn;
            previewPlayer.transform.rotation = Quaternion.identity;
            if (controller != null) controller.enabled = true;
            previewVerticalVelocity = 0f;
            cameraFocus = previewSpawn + Vector3.up * 1.15f;
            UpdateCamera();
            Status = reason;
        }

        /// <summary>
        /// One playtest frame: the player drives, rides or walks; logic timers and projectiles run;
        /// then every active piece's rules are evaluated at the player's position.
        /// </summary>
        void TickPlaytest(Keyboard keyboard)
        {
            var mouse = Mouse.current;
            var controller = previewPlayer.GetComponent<CharacterController>();
            // Holding the right mouse button swings the follow camera; TickDriving stops easing it
            // behind the car while the button is held.
            if (mouse.rightButton.isPressed)
            {
                var delta = mouse.delta.ReadValue();
                yaw += delta.x * 0.18f;
                pitch = Mathf.Clamp(pitch - delta.y * 0.18f, 5f, 75f);
            }
            if (keyboard.rKey.wasPressedThisFrame)
                RespawnPlayer();

            if (drivingVehicle != null)
            {
                TickDriving(keyboard);
                // The hidden player rides along, so the rules and projectiles start from the car.
                // TickDriving drops a car hidden mid-drive without stepping out of it.
                if (drivingVehicle != null)
                    previewPlayer.transform.position = drivingVehicle.transform.position;
                else if (!previewPlayer.activeSelf)
                    ExitVehicle();
            }
            else
            {
                // WASD is turned by the camera's heading, so W always walks away from the camera.
                var input = new Vector3((keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f), 0f,
                    (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f));
                var move = Quaternion.Euler(0f, yaw, 0f) * input.normalized * 5f;
                // On the pogo ball Space queues a big hop for the next landing; on foot it jumps
                // from the ground. A small downward pull while grounded keeps the controller on
                // the ground for the next Move.
                if (ridingPogoBall != null)
                {
                    if (keyboard.spaceKey.wasPressedThisFrame) pogoBoostQueued = true;
                }
                else if (controller.isGrounded)
                {
                    if (previewVerticalVelocity < 0f) previewVerticalVelocity = -1f;
                    if (keyboard.spaceKey.wasPressedThisFrame) previewVerticalVelocity = 6.5f;
                }
                previewVerticalVelocity += Physics.gravity.y * Time.deltaTime;
                controller.Move((move + Vector3.up * previewVerticalVelocity) * Time.deltaTime);
                if (move.sqrMagnitude > 0.01f)
                    previewPlayer.transform.rotation = Quaternion.Slerp(previewPlayer.transform.rotation, Quaternion.LookRotation(move), Time.deltaTime * 12f);
                if (ridingPogoBall != null)
                {
                    // The ball touches its ground when the feet are one ride height above it; it
                    // springs back up, higher when a hop was queued.
                    var rise = pogoBallGroundY + pogoBallRideHeight - previewPlayer.transform.position.y;
                    if (previewVerticalVelocity <= 0f && rise >= 0f)
                    {
                        controller.Move(Vector3.up * rise);
                        previewVerticalVelocity = pogoBoostQueued ? PogoBounceVelocity : PogoIdleBounceVelocity;
                        pogoBoostQueued = false;
                    }
                    UpdatePogoBallRide(move);
                }
                if (keyboard.fKey.wasPressedThisFrame)
                {
                    if (ridingPogoBall != null)
                    {
                        // The ball is left standing on its ground, not hanging where the hop ended.
                        var ball = ridingPogoBall.transform;
                        ball.position = new Vector3(ball.position.x, pogoBallGroundY, ball.position.z);
                        DismountPogoBall();
                    }
                    else if (nearbyVehicle != null) EnterVehicle(nearbyVehicle);
                    else if (nearbyPogoBall != null) MountPogoBall(nearbyPogoBall);
                }
                cameraFocus = previewPlayer.transform.position + Vector3.up * 1.15f;
                UpdateCamera();
            }
            TickRuntimeLogic(mouse);

            // The near car and pogo ball are found again every frame; they feed the F prompts.
            nearbyVehicle = null;
            nearbyPogoBall = null;
            var patrol = false;
            foreach (var piece in Pieces.Where(piece => piece != null))
            {
                switch (RuleCatalog.Evaluate(piece, new RuleContext(previewPlayer.transform.position, collected.Count)))
                {
                    case RuleAction.Collect:
                        // Hidden, not destroyed: RestoreCollectibles shows it again at the end.
                        piece.gameObject.SetActive(false);
                        collected.Add(piece.Id);
                        Status = $"⭐ Collected {collected.Count} of {collected.Count + Pieces.Count(p => p != null && p.IsActive && p.Behavior == GameBehavior.Collectible)}!";
                        break;
                    case RuleAction.Respawn:
                        RespawnPlayer("Ouch! A hazard sent you back to spawn.");
                        return;
                    case RuleAction.CompleteGoal:
                        Status = $"🏆 GOAL! You win with {collected.Count} collected! Press ■ STOP to keep building.";
                        break;
                    case RuleAction.Patrol: patrol = true; break;
                    case RuleAction.EnterVehicle: nearbyVehicle = piece; break;
                    case RuleAction.MountRideable: nearbyPogoBall = piece; break;
                }
            }
            // UpdateMovingPlatforms moves every patrol piece at once, so it runs once a frame.
            if (patrol)
                UpdateMovingPlatforms(controller);
        }

        public void PlayAsNewAvatar(AvatarAppearance appearance)
        {
            BuildPiece character;
            if (quickPlayMarker != null)
            {
                // One marker is reused across quick-play characters: its appearance and body
                // are rebuilt in place.
                character = quickPlayMarker;
                character.transform.position = new Vector3(cameraFocus.x, 0.75f, cameraFocus.z);
                character.SetAvatarAppearance(appearance);
                // Setting material.color makes a per-object copy of the material for this marker.
                character.GetComponent<Renderer>().material.color = appearance.outfitColor;
                BuildAvatarBody(character.transform, character.Avatar, true);
                GroundObject(character.transform, 0f);
                Status = "Your hero is ready! Move it with W, then press Playtest Game to walk as this character.";
            }
            else
            {
                character = AddChibiAvatar(appearance);
                quickPlayMarker = character;
            }

            // A marker made or reused while a playtest runs is not used as the spawn until the
            // next playtest.
            if (!IsPlaytesting)
                TogglePlaytest(character);
        }

        public void SetPlayerAvatar(AvatarAppearance appearance)
        {
            // Player Avatar is an in-memory Play Mode setting, not a loose object to save in the
            // level.
            playerAvatarAppearance = appearance?.Clone();
            Status = "Avatar equipped for Play Mode. It has not been added to the level.";
        }

        public void ToggleOrthographic()
        {
            if (worldCamera == null) return;
            worldCamera.orthographic = !worldCamera.orthographic;
            CameraViewLabel = worldCamera.orthographic ? "ORTHOGRAPHIC" : "PERSPECTIVE";
            Status = worldCamera.orthographic ? "Orthographic view enabled. Press O or Numpad 5 for perspective." : "Perspective view enabled.";
            UpdateCamera();
        }

        public void SetCameraView(CameraViewPreset preset)
        {
            if (worldCamera == null) return;
            switch (preset)
            {
                // Pitch stops at 89.9 rather than 90 so a straight-down view still has a defined
                // heading.
                case CameraViewPreset.Top: yaw = 0; pitch = 89.9f; worldCamera.orthographic = true; break;
                case CameraViewPreset.Bottom: yaw = 180; pitch = -89.9f; worldCamera.orthographic = true; break;
                case CameraViewPreset.Front: yaw = 0; pitch = 0; worldCamera.orthographic = true; break;
                case CameraViewPreset.Back: yaw = 180; pitch = 0; worldCamera.orthographic = true; break;
                case CameraViewPreset.Left: yaw = -90; pitch = 0; worldCamera.orthographic = true; break;
                case CameraViewPreset.Right: yaw = 90; pitch = 0; worldCamera.orthographic = true; break;
                // Any preset not listed returns to the default perspective angle.
                default: yaw = 45; pitch = 42; worldCamera.orthographic = false; break;
            }
            CameraViewLabel = preset.ToString().ToUpperInvariant();
            Status = CameraViewLabel + " view. O / Numpad 5 toggles perspective and orthographic.";
            UpdateCamera();
        }

        // ===== Area drag-selection (lasso / circle) =====

        public void SetRegionSelectionTool(RegionSelectionTool tool)
        {
            SelectionTool = tool;
            IsRegionSelecting = false;
            lassoPoints.Clear();
            Status = tool == RegionSelectionTool.Pointer
                ? "Pointer selection. Click an object."
                : $"{tool} selection. Drag across the objects you want.";
        }

        void BeginRegionSelection(Vector2 point)
        {
            IsRegionSelecting = true;
            // Start and end are the same point at first, so a click without movement selects an
            // empty region.
            RegionStart = RegionEnd = point;
            lassoPoints.Clear();
            if (SelectionTool == RegionSelectionTool.Lasso)
                lassoPoints.Add(point);
        }

        void UpdateRegionSelection(Vector2 point)
        {
            RegionEnd = point;
            // Sample the lasso path as the cursor moves so it traces the loop, not just start/end.
            if (SelectionTool == RegionSelectionTool.Lasso && (lassoPoints.Count == 0 || Vector2.Distance(lassoPoints[lassoPoints.Count - 1], point) > 5f))
                lassoPoints.Add(point);
        }

        /// <summary>
        /// Ends a region drag and selects what lies inside it, tested in the bottom-left pixel
        /// space the overlay draws it in (KingdomUI.7): pieces by the screen point of their
        /// renderer's centre or, in Edit Poly, the welded vertices, edges or faces of the selected
        /// mesh (by MeshMode) whose corners all fall inside.
        /// </summary>
        void CompleteRegionSelection(Vector2 point)
        {
            UpdateRegionSelection(point);
            IsRegionSelecting = false;
            Vector2 a = RegionStart, b = RegionEnd;
            bool Inside(Vector3 world)
            {
                Vector3 s = worldCamera.WorldToScreenPoint(world);
                // A point behind the camera projects mirrored, so it never counts.
                if (s.z <= 0f) return false;
                if (SelectionTool == RegionSelectionTool.Rectangle) return s.x >= Mathf.Min(a.x, b.x) && s.x <= Mathf.Max(a.x, b.x) && s.y >= Mathf.Min(a.y, b.y) && s.y <= Mathf.Max(a.y, b.y);
                if (SelectionTool == RegionSelectionTool.Circle) return Vector2.Distance(s, a) <= Vector2.Distance(a, b);
                // Lasso, even-odd rule: inside when a ray to the right crosses the loop an odd
                // number of times; the loop closes from the last sample back to the first.
                bool inside = false;
                for (int i = 0, j = lassoPoints.Count - 1; i < lassoPoints.Count; j = i++)
                {
                    Vector2 p = lassoPoints[i], q = lassoPoints[j];
                    if ((p.y > s.y) != (q.y > s.y) && s.x < (q.x - p.x) * (s.y - p.y) / (q.y - p.y) + p.x) inside = !inside;
                }
                return inside;
            }

            var mesh = EditPolyEnabled && Selected != null ? Selected.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh != null)
            {
                // The welded graph counts a cube corner once (not once per face copy) and has no
                // quad diagonals; each element is stored in the ids the mesh tools read.
                var topology = EditableMeshTopology.Build(mesh);
                int[] tris = mesh.triangles;
                bool In(int vertex) => Inside(Selected.transform.TransformPoint(topology.Vertices[vertex].Position));
                selectedMeshVertices.Clear(); selectedMeshEdges.Clear(); selectedMeshFaces.Clear();
                HashSet<int> chosen = MeshMode == MeshSelectionMode.Vertex ? selectedMeshVertices : MeshMode == MeshSelectionMode.Edge ? selectedMeshEdges : selectedMeshFaces;
                if (MeshMode == MeshSelectionMode.Vertex)
                    for (int i = 0; i < topology.Vertices.Count; i++) { if (In(i)) chosen.Add(topology.Vertices[i].RawIndices[0]); }
                else if (MeshMode == MeshSelectionMode.Face)
                    foreach (var face in topology.Faces) { if (face.VertexIndices.All(In)) chosen.Add(face.TriangleStarts[0] / 3); }
                else
                {
                    // An edge id is a triangle-array position; the first position that draws a
                    // welded edge stands for it, so the loop runs backward and earlier ones win.
                    var firstPosition = new Dictionary<(int, int), int>();
                    for (int e = tris.Length - 1; e >= 0; e--)
                    {
                        int p = topology.RawToTopoVertex[tris[e]], q = topology.RawToTopoVertex[tris[e - e % 3 + (e % 3 + 1) % 3]];
                        firstPosition[(Mathf.Min(p, q), Mathf.Max(p, q))] = e;
                    }
                    foreach (var edge in topology.Edges) if (In(edge.A) && In(edge.B)) chosen.Add(firstPosition[(Mathf.Min(edge.A, edge.B), Mathf.Max(edge.A, edge.B))]);
                }
                SelectedMeshElement = chosen.Count > 0 ? chosen.First() : -1;
                BuildTopologyOverlay();
                Status = chosen.Count > 0 ? $"Selected {chosen.Count} {MeshMode.ToString().ToLowerInvariant()} element(s)." : "Nothing inside the selection.";
                return;
            }

            var pieces = Pieces.Where(piece => piece != null && piece.gameObject.activeInHierarchy && Inside(piece.GetComponentInChildren<Renderer>() is Renderer renderer ? renderer.bounds.center : piece.transform.position)).ToList();
            Select(pieces.FirstOrDefault());
            if (pieces.Count > 1) multiSelection.AddRange(pieces);
            Status = pieces.Count > 0 ? $"Selected {pieces.Count} object(s). Drag one to move them together." : "Nothing inside the selection.";
        }

        /// <summary>
        /// Makes one piece the selection; null clears it. Choosing a different piece ends Edit Poly
        /// first, because its element selection, picking collider and overlay belong to the old
        /// piece's mesh.
        /// </summary>
        void Select(BuildPiece piece)
        {
            if (EditPolyEnabled && piece != Selected) SetEditPoly(false);
            ClearMultiSelectionVisuals(); multiSelection.Clear();
            Selected = piece;
        }

        /// <summary>
        /// Picks the piece under a screen point (Input System pixels, bottom-left origin): the
        /// nearest hit that belongs to a piece, so gizmo handles, ground arrows and the plot are
        /// looked through. A plain click selects it, or clears the selection on a miss. Ctrl
        /// toggles it in the multi-selection, which starts from the current selection; the piece
        /// last added becomes Selected, the pivot every transform turns about.
        /// </summary>
        void SelectAt(Vector2 screenPoint, bool additive)
        {
            BuildPiece hit = Physics.RaycastAll(worldCamera.ScreenPointToRay(screenPoint), 2000f).OrderBy(h => h.distance)
                .Select(h => h.collider.GetComponentInParent<BuildPiece>()).FirstOrDefault(piece => piece != null);
            if (!additive) { Select(hit); return; }
            if (hit == null) return;
            if (multiSelection.Count == 0 && Selected != null) multiSelection.Add(Selected);
            if (!multiSelection.Remove(hit)) multiSelection.Add(hit);
            Selected = multiSelection.Contains(hit) ? hit : multiSelection.LastOrDefault();
        }
    }
}
