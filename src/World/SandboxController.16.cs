#pragma warning disable CS0108, CS0114, CS0109

namespace TorreTor.World {
using System;
using Unity.Collections;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
using UnityEditor.SceneManagement;
#endif
using UnityEngine.InputSystem;

public sealed partial class SandboxController : MonoBehaviour {
    private static void ConfigureUnlitTransparent(Material material) {
        if (!material.HasProperty("_Surface")) {
            return;
        }
        material.SetFloat("_Surface", 1f);
        material.SetFloat("_Blend", 0f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }

    private static void AddCharacterGlowRing(Transform root, float avatarBuild) {
        float ringOuterScale = 0.42f * avatarBuild;
        Shader glowShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Standard");

        GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        ring.name = "Character Glow Ring";
        Destroy(ring.GetComponent<Collider>());
        ring.transform.SetParent(root, false);
        ring.transform.localPosition = new Vector3(0f, 0.03f, 0f);
        ring.transform.localScale = new Vector3(ringOuterScale * 1.8f, 0.01f, ringOuterScale * 1.8f);
        Color ringColor = new Color(0.50f, 0.92f, 1.0f);
        Material ringMaterial = new Material(glowShader) { name = "Character Glow Ring Material", color = ringColor * 1.6f };
        if (ringMaterial.HasProperty("_BaseColor")) { ringMaterial.SetColor("_BaseColor", ringColor * 1.6f); }
        Renderer ringRenderer = ring.GetComponent<Renderer>();
        ringRenderer.material = ringMaterial;
        ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        disc.name = "Character Glow Disc";
        Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(root, false);
        disc.transform.localPosition = new Vector3(0f, 0.015f, 0f);
        disc.transform.localScale = new Vector3(ringOuterScale * 1.9f, 0.02f, ringOuterScale * 1.9f);
        Color discColor = new Color(0.30f * 1.4f, 0.85f * 1.4f, 1.0f * 1.4f, 0.35f);
        Material discMaterial = new Material(glowShader) { name = "Character Glow Disc Material", color = discColor };
        if (discMaterial.HasProperty("_BaseColor")) { discMaterial.SetColor("_BaseColor", discColor); }
        ConfigureUnlitTransparent(discMaterial);
        Renderer discRenderer = disc.GetComponent<Renderer>();
        discRenderer.material = discMaterial;
        discRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private static void AddCharacterHairGlow(Transform root, float avatarHeight, Camera billboardTarget) {
        Shader hairGlowShader = Shader.Find("Universal Render Pipeline/Unlit");
        if (hairGlowShader == null) { hairGlowShader = Shader.Find("Sprites/Default"); }

        GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Quad);
        beam.name = "Character Hair Glow";
        Destroy(beam.GetComponent<Collider>());
        beam.transform.SetParent(root, false);
        beam.transform.localPosition = new Vector3(0f, avatarHeight * 1.82f, -0.05f);
        beam.transform.localScale = Vector3.one * (avatarHeight * 0.32f);
        Color hairGlowColor = new Color(0.80f, 0.90f, 1.0f);
        Color hairGlowEmission = hairGlowColor * 1.5f;
        Material beamMaterial = new Material(hairGlowShader) { name = "Character Hair Glow Material", mainTexture = BuildGlowTexture(hairGlowColor), color = new Color(hairGlowEmission.r, hairGlowEmission.g, hairGlowEmission.b, 0.40f) };
        if (beamMaterial.HasProperty("_BaseMap")) { beamMaterial.SetTexture("_BaseMap", beamMaterial.mainTexture); }
        if (beamMaterial.HasProperty("_BaseColor")) { beamMaterial.SetColor("_BaseColor", new Color(hairGlowEmission.r, hairGlowEmission.g, hairGlowEmission.b, 0.40f)); }
        ConfigureUnlitTransparent(beamMaterial);
        Renderer beamRenderer = beam.GetComponent<Renderer>();
        beamRenderer.material = beamMaterial;
        beamRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        beamRenderer.receiveShadows = false;

        if (billboardTarget != null) {
            beam.AddComponent<Billboard>().Target = billboardTarget;
        }
    }

    private static void BuildAvatarPreviewBackdrop(Transform rig) {
        Texture2D backdrop = Resources.Load<Texture2D>("Textures/Environment/AvatarUI/AvatarPreviewBG");
        if (backdrop == null) {
            Debug.LogWarning("Avatar backdrop: Resources.Load<Texture2D>(\"Textures/Environment/AvatarUI/AvatarPreviewBG\") returned null — check the exact on-disk path/casing under Assets/Resources.");
            return;
        }
        Debug.Log($"Avatar backdrop: texture loaded OK ({backdrop.width}x{backdrop.height}).");

        GameObject sky = GameObject.CreatePrimitive(PrimitiveType.Quad);
        sky.name = "Avatar Preview Backdrop";
        sky.layer = SandboxController.AvatarPreviewLayer;
        Destroy(sky.GetComponent<Collider>());
        sky.transform.SetParent(rig, false);
        sky.transform.localPosition = new Vector3(0f, 1f, -4f);
        sky.transform.localScale = new Vector3(11f, 14f, 1f);

        Material skyMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Standard")) { name = "Avatar Preview Backdrop Material", mainTexture = backdrop };
        if (skyMaterial.HasProperty("_BaseMap")) { skyMaterial.SetTexture("_BaseMap", backdrop); }
        if (skyMaterial.HasProperty("_Cull")) { skyMaterial.SetFloat("_Cull", 0f); }
        Color skyColor = new Color(1.35f, 1.35f, 1.35f);
        if (skyMaterial.HasProperty("_BaseColor")) { skyMaterial.SetColor("_BaseColor", skyColor); }
        else { skyMaterial.color = skyColor; }
        Renderer skyRenderer = sky.GetComponent<Renderer>();
        skyRenderer.material = skyMaterial;
        skyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        skyRenderer.receiveShadows = false;
        Debug.Log($"Avatar backdrop: worldPos={sky.transform.position}, layer={sky.layer}, rendererEnabled={skyRenderer.enabled}, bounds={skyRenderer.bounds}.");
    }

    public Texture EnsureAvatarPreview() {
        if (avatarPreviewTexture != null) {
            return avatarPreviewTexture;
        }
        try {
            GameObject rig = new GameObject("Avatar Preview Rig") {
                layer = SandboxController.AvatarPreviewLayer
            };
            rig.transform.position = new Vector3(0f, 500f, 0f);
            avatarPreviewRig = rig.transform;

            GameObject turntable = new GameObject("Avatar Preview Turntable") {
                layer = SandboxController.AvatarPreviewLayer
            };
            turntable.transform.SetParent(rig.transform, false);
            avatarPreviewTurntable = turntable.transform;

            avatarPreviewStage = BuildAvatarPreviewStage(avatarPreviewTurntable);
            BuildAvatarPreviewBackdrop(rig.transform);

            GameObject camObj = new GameObject("Avatar Preview Camera") {
                layer = SandboxController.AvatarPreviewLayer
            };
            camObj.transform.SetParent(rig.transform, false);
            camObj.transform.localPosition = new Vector3(0f, 1.0f, 6f * avatarPreviewZoom);
            camObj.transform.localRotation = Quaternion.Euler(1.5f, 180f, 0f);
            avatarPreviewCamera = camObj.AddComponent<Camera>();
            avatarPreviewCamera.cullingMask = 1 << SandboxController.AvatarPreviewLayer;
            avatarPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
            avatarPreviewCamera.backgroundColor = new Color(0.78f, 0.90f, 1.0f);
            avatarPreviewCamera.fieldOfView = 38f;
            avatarPreviewCamera.nearClipPlane = 0.05f;

            GameObject lightObj = new GameObject("Avatar Preview Light") {
                layer = SandboxController.AvatarPreviewLayer
            };
            lightObj.transform.SetParent(rig.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 2.4f, 2.2f);
            lightObj.transform.localRotation = Quaternion.Euler(35f, 200f, 0f);
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.05f;
            light.color = Color.white;
            light.cullingMask = 1 << SandboxController.AvatarPreviewLayer;

            GameObject spotlight = new GameObject("Avatar Preview Spotlight") { layer = SandboxController.AvatarPreviewLayer };
            spotlight.transform.SetParent(rig.transform, false);
            spotlight.transform.localPosition = new Vector3(0f, 4.4f, 0.4f);
            spotlight.transform.localRotation = Quaternion.Euler(80f, 0f, 0f);
            Light spotlightLight = spotlight.AddComponent<Light>();
            spotlightLight.type = LightType.Spot;
            spotlightLight.range = 9f;
            spotlightLight.spotAngle = 58f;
            spotlightLight.intensity = 2.4f;
            spotlightLight.color = new Color(1.0f, 0.98f, 0.92f);
            spotlightLight.cullingMask = 1 << SandboxController.AvatarPreviewLayer;
            AddAvatarPreviewFillLight(rig.transform, -0.85f, -68f, 35f);
            AddAvatarPreviewFillLight(rig.transform, 0.85f, -68f, -35f);
            AddAvatarPreviewChinLight(rig.transform);

            GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            bulb.name = "Avatar Preview Spotlight Fixture";
            bulb.layer = SandboxController.AvatarPreviewLayer;
            Destroy(bulb.GetComponent<Collider>());
            bulb.transform.SetParent(rig.transform, false);
            bulb.transform.localPosition = new Vector3(0f, 4.4f, 0.4f);
            bulb.transform.localScale = Vector3.one * 0.32f;
            Material bulbMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Standard")) {
                name = "Avatar Preview Spotlight Fixture Material",
                color = new Color(1.0f, 0.97f, 0.85f)
            };
            if (bulbMaterial.HasProperty("_EmissionColor")) {
                bulbMaterial.EnableKeyword("_EMISSION");
                bulbMaterial.SetColor("_EmissionColor", new Color(1.0f, 0.95f, 0.75f) * 2.2f);
            }
            Renderer bulbRenderer = bulb.GetComponent<Renderer>();
            bulbRenderer.material = bulbMaterial;
            bulbRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Quad);
            beam.name = "Avatar Preview Spotlight Beam";
            beam.layer = SandboxController.AvatarPreviewLayer;
            Destroy(beam.GetComponent<Collider>());
            beam.transform.SetParent(rig.transform, false);
            beam.transform.localPosition = new Vector3(0f, 1.6f, -2.6f);
            beam.transform.localScale = new Vector3(0.85f, 3.2f, 1f);
            Material beamMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Standard")) {
                name = "Avatar Preview Spotlight Beam Material",
                mainTexture = BuildLightBeamTexture()
            };
            if (beamMaterial.HasProperty("_BaseMap")) {
                beamMaterial.SetTexture("_BaseMap", beamMaterial.mainTexture);
            }
            if (beamMaterial.HasProperty("_Surface")) {
                beamMaterial.SetFloat("_Surface", 1f);
                beamMaterial.SetFloat("_Blend", 0f);
                beamMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                beamMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                beamMaterial.SetFloat("_ZWrite", 0f);
                beamMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                beamMaterial.DisableKeyword("_ALPHATEST_ON");
                beamMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                beamMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            if (beamMaterial.HasProperty("_Cull")) {
                beamMaterial.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            }
            Renderer beamRenderer = beam.GetComponent<Renderer>();
            beamRenderer.material = beamMaterial;
            beamRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            beamRenderer.receiveShadows = false;

            avatarPreviewTexture = new RenderTexture(720, 930, 16) {
                name = "Avatar Preview RT"
            };
            avatarPreviewCamera.targetTexture = avatarPreviewTexture;
            avatarPreviewCamera.enabled = false;
            return avatarPreviewTexture;
        } catch (Exception error) {
            Debug.LogError($"Avatar preview setup failed: {error}");
            avatarPreviewTexture = new RenderTexture(720, 930, 16) {
                name = "Avatar Preview RT (fallback)"
            };
            return avatarPreviewTexture;
        }
    }

    private static void AddAvatarPreviewFillLight(Transform parent, float xOffset, float pitchDegrees, float yawDegrees) {
        GameObject fill = new GameObject(xOffset < 0f ? "Avatar Preview Fill Light (Left)" : "Avatar Preview Fill Light (Right)") {
            layer = SandboxController.AvatarPreviewLayer
        };
        fill.transform.SetParent(parent, false);
        fill.transform.localPosition = new Vector3(xOffset, 0.12f, 0.15f);
        fill.transform.localRotation = Quaternion.Euler(pitchDegrees, yawDegrees, 0f);
        Light fillLight = fill.AddComponent<Light>();
        fillLight.type = LightType.Spot;
        fillLight.range = 3.4f;
        fillLight.spotAngle = 72f;
        fillLight.intensity = 0.55f;
        fillLight.color = new Color(1.0f, 0.97f, 0.93f);
        fillLight.shadows = LightShadows.None;
        fillLight.cullingMask = 1 << SandboxController.AvatarPreviewLayer;
    }

    /// <summary>Low-intensity light pointed up at chin from below-front, balancing the crown spotlight's shadow on the underside of the jaw.</summary>
    private static void AddAvatarPreviewChinLight(Transform parent) {
        GameObject chin = new GameObject("Avatar Preview Fill Light (Chin)") { layer = SandboxController.AvatarPreviewLayer };
        chin.transform.SetParent(parent, false);
        chin.transform.localPosition = new Vector3(0f, 0.08f, 0.45f);
        chin.transform.localRotation = Quaternion.Euler(-76f, 0f, 0f);
        Light chinLight = chin.AddComponent<Light>();
        chinLight.type = LightType.Spot;
        chinLight.range = 2.6f;
        chinLight.spotAngle = 46f;
        chinLight.intensity = 0.5f;
        chinLight.color = new Color(1.0f, 0.96f, 0.90f);
        chinLight.shadows = LightShadows.None;
        chinLight.cullingMask = 1 << SandboxController.AvatarPreviewLayer;
    }

    public void SetAvatarPreviewActive(bool active) {
        EnsureAvatarPreview();
        if (avatarPreviewCamera != null) {
            avatarPreviewCamera.enabled = active;
        }
    }

    public void RotateAvatarPreview(float deltaDegrees) {
        avatarPreviewYaw = (avatarPreviewYaw + deltaDegrees) % 360f;
        if (avatarPreviewTurntable != null) {
            avatarPreviewTurntable.localRotation = Quaternion.Euler(0f, avatarPreviewYaw, 0f);
        }
    }

    public void ZoomAvatarPreview(float multiplier) {
        avatarPreviewZoom = Mathf.Clamp(avatarPreviewZoom * multiplier, 0.45f, 2.2f);
        if (avatarPreviewCamera != null) {
            avatarPreviewCamera.transform.localPosition = new Vector3(0f, 1.0f, 6f * avatarPreviewZoom);
        }
    }

    public void RefreshAvatarPreview(AvatarAppearance appearance) {
        EnsureAvatarPreview();
        avatarPreviewTurntable.localRotation = Quaternion.Euler(0f, avatarPreviewYaw, 0f);
        Transform body = avatarPreviewTurntable.Find("Avatar Preview Body");
        if (body == null) {
            GameObject bodyObj = new GameObject("Avatar Preview Body") {
                layer = SandboxController.AvatarPreviewLayer
            };
            bodyObj.transform.SetParent(avatarPreviewTurntable, false);
            body = bodyObj.transform;
        }
        BuildAvatarBody(body, appearance, false);
        foreach (Transform child in body) {
            SetLayerRecursive(child, SandboxController.AvatarPreviewLayer);
        }

        Renderer[] bodyRenderers = body.GetComponentsInChildren<Renderer>();
        if (avatarPreviewStage != null && bodyRenderers.Length > 0) {
            float feetY = float.MaxValue;
            foreach (Renderer r in bodyRenderers) {
                feetY = Mathf.Min(feetY, RendererWorldBounds(r).min.y);
            }
            avatarPreviewStage.localPosition = new Vector3(0f, feetY - avatarPreviewTurntable.position.y, 0f);
        }
        if (appearance.useImportedModel && bodyRenderers.Length == 0) {
            Debug.LogWarning("Avatar: body has ZERO renderers after SetLayerRecursive — something between BuildImportedAvatarBody and here is removing/disabling it.");
        }
    }

    private static void SetLayerRecursive(Transform node, int layer) {
        node.gameObject.layer = layer;
        foreach (Transform child in node) {
            SetLayerRecursive(child, layer);
        }
    }

    private static void BuildAvatarBody(Transform root, AvatarAppearance a, bool marker) {
        RemoveAvatarDecoration(root);
        if (a.bodyType == AvatarBodyType.Dinosaur) {
            BuildImportedAvatarBody(root, a, "Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture", "Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture", null, null, baseTargetHeight: 2.35f);
            return;
        }
        if (a.useImportedModel) {
            if (a.bodyType == AvatarBodyType.Masculine) {
                BuildImportedAvatarBody(root, a, "Models/Avatar/Boy001/Meshy_AI_Adventure_Scout_biped_Animation_Running_withSkin", BoyAvatarTexturePath, null, "Models/Avatar/Boy001/Meshy_AI_Adventure_Scout_biped_Animation_Running_withSkin", baseTargetHeight: 2.05f);
            } else {
                BuildImportedAvatarBody(root, a, SandboxController.GirlAvatarResourcePath, GirlAvatarTexturePath, SandboxController.GirlAvatarHappySwayAnimationPath, GirlAvatarRunAnimationPath, baseTargetHeight: 2.05f);
            }
            return;
        }

        float w = Mathf.Clamp(a.build, 0.8f, 1.25f);
        float h = Mathf.Clamp(a.height, 0.82f, 1.2f);
        Vector3 P(float x, float y, float z) { return new Vector3(x * w, y * h, z * w); }
        Vector3 S(float x, float y, float z) { return new Vector3(x * w, y * h, z * w); }
        // Body type changes the actual silhouette, not just the palette
        (float shoulderWidthScale, float hipWidthScale) = BodyWidths(a.bodyType);
        float hip = hipWidthScale, shoulder = shoulderWidthScale;

        var defaultBody = root.GetComponent<Renderer>();
        if (defaultBody != null) {
            defaultBody.enabled = true;
        }
        if (defaultBody != null) {
            defaultBody.material.color = a.outfitColor;
        } else {
            MakeAvatarPart(root, PrimitiveType.Capsule, "Avatar Torso", P(0f, 0.85f, 0f), S(0.78f, 0.72f, 0.78f), a.outfitColor);
        }
        if (a.bodyType == AvatarBodyType.Masculine && a.outfit != AvatarOutfit.Dress) {
            MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Hip Accent", P(0f, 0.40f, 0f), new Vector3(0.50f * w * hip, 0.32f * h, 0.48f * w * hip), a.outfitColor);
        }
        if (a.bodyType == AvatarBodyType.Masculine) {
            Vector3 shoulder_scale = new Vector3(0.26f * w, 0.22f * h, 0.26f * w);
            MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Shoulder L", new Vector3(-0.52f * w * shoulder, 1.26f * h, 0f), shoulder_scale, a.outfitColor); MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Shoulder R", new Vector3(0.52f * w * shoulder, 1.26f * h, 0f), shoulder_scale, a.outfitColor);
        }
        BuildOutfitDetails(root, a, w, h);

        float headCenterY = 1.72f * h;
        Vector3 headScale = HeadShapeScale(a.headShape);
        float faceZ = headScale.z * 0.5f;
        MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Head", new Vector3(0f, headCenterY, 0f), headScale, a.skin);
        BuildHair(root, a, headCenterY);
        BuildEyebrows(root, a, headCenterY, faceZ);
        BuildEyes(root, a, headCenterY, faceZ);
        BuildNose(root, a, headCenterY, faceZ);
        BuildMouth(root, a, headCenterY, faceZ);
        BuildFacialHair(root, a, headCenterY, faceZ);
        BuildGlasses(root, a, headCenterY, faceZ);
        BuildHat(root, a, headCenterY, headScale);
        BuildEarrings(root, a, headCenterY);
        BuildNecklace(root, a, w, h);
        MakeAvatarPart(root, PrimitiveType.Capsule, "Avatar Arm L", new Vector3(-0.58f * w * shoulder, 0.65f * h, 0f), S(0.20f, 0.48f, 0.20f), a.skin); MakeAvatarPart(root, PrimitiveType.Capsule, "Avatar Arm R", new Vector3(0.58f * w * shoulder, 0.65f * h, 0f), S(0.20f, 0.48f, 0.20f), a.skin);
        MakeAvatarPart(root, PrimitiveType.Capsule, "Avatar Leg L", new Vector3(-0.24f * w * hip, -0.42f * h, 0f), S(0.25f, 0.50f, 0.25f), a.outfit == AvatarOutfit.Dress ? a.skin : a.outfitColor); MakeAvatarPart(root, PrimitiveType.Capsule, "Avatar Leg R", new Vector3(0.24f * w * hip, -0.42f * h, 0f), S(0.25f, 0.50f, 0.25f), a.outfit == AvatarOutfit.Dress ? a.skin : a.outfitColor);
        BuildShoes(root, a, w, h, hip);
    }
}
}
