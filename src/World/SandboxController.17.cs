/*
 * Builds avatar bodies under a root transform in one of two ways. One way loads a model prefab
 * from Resources, scales and turns it to a target height, rebuilds its materials on a URP Lit or
 * Standard shader, and attaches legacy idle and run clips. The other adds primitive accessory
 * parts (shoes, earrings, necklace and outfit trim) through MakeAvatarPart, sized by width and
 * height factors from the caller. If the prefab is missing or has no renderers, a coloured capsule
 * is built instead. Two small switch helpers map body type and head shape to scale factors.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// The imported model is resized so its tallest measured extent becomes baseTargetHeight
        /// times the avatar's clamped height (0.82 to 1.2), times its clamped build (0.8 to 1.25).
        /// A zero rotationCorrection means no explicit correction. Missing animation clips only
        /// produce warnings, so the avatar is still built.
        /// </summary>
        static void BuildImportedAvatarBody(Transform root, AvatarAppearance a, string modelResourcePath, string texturePath, string idleAnimationPath, string runAnimationPath = null, bool useNormalMap = true, bool autoOrient = true, float baseTargetHeight = 2.05f, Vector3 rotationCorrection = default)
        {
            // The root's own renderer is hidden in both outcomes, so only the imported body or the
            // fallback capsule shows.
            Renderer placeholder = root.GetComponent<Renderer>();
            if (placeholder != null) placeholder.enabled = false;
            // Resources.Load returns null when nothing exists at the path, which leads to the
            // fallback below.
            GameObject prefab = Resources.Load<GameObject>(modelResourcePath);
            GameObject importedBody = null;
            Renderer[] bodyRenderers = Array.Empty<Renderer>();
            Vector3 importedScale = Vector3.one;
            Quaternion importedRotation = Quaternion.identity;

            if (prefab != null)
            {
                importedBody = UnityEngine.Object.Instantiate(prefab);
                importedBody.name = "Avatar Imported Body";

                // The Animator is disabled and any legacy Animation is stopped, so the model is
                // measured in its imported pose. Only the legacy Animation component is used for
                // clips later in this method.
                Animator animator = importedBody.GetComponent<Animator>();
                if (animator != null) animator.enabled = false;
                Animation legacyAnimation = importedBody.GetComponent<Animation>();
                if (legacyAnimation != null) { legacyAnimation.playAutomatically = false; legacyAnimation.Stop(); }

                // The prefab's own scale and rotation are kept, so the normalising scale and
                // correction are combined with them rather than replacing them.
                importedScale = importedBody.transform.localScale;
                importedRotation = importedBody.transform.localRotation;
                bodyRenderers = importedBody.GetComponentsInChildren<Renderer>();
                // If no active child has a renderer, the search is repeated with inactive children
                // included.
                if (bodyRenderers.Length == 0) bodyRenderers = importedBody.GetComponentsInChildren<Renderer>(true);
                // With updateWhenOffscreen set, skinned meshes recompute their bounds every frame,
                // so animated limbs are not culled on the basis of bind-pose bounds.
                foreach (Renderer candidate in bodyRenderers)
                    if (candidate is SkinnedMeshRenderer skinnedMesh) skinnedMesh.updateWhenOffscreen = true;
            }
            else
            {
                Debug.LogWarning($"Avatar: Resources.Load<GameObject>(\"{modelResourcePath}\") returned null — check the exact on-disk path/casing under Assets/Resources.");
            }

            // This is reached when the prefab failed to load or had no renderers at all. The
            // capsule's collider is destroyed so it does not collide. Example: a.height 1.5 clamps
            // to 1.2, giving a scale of (0.48, 1.08, 0.48).
            if (bodyRenderers.Length == 0)
            {
                if (importedBody != null) UnityEngine.Object.Destroy(importedBody);
                GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                fallback.name = "Avatar Imported Body";
                UnityEngine.Object.Destroy(fallback.GetComponent<Collider>());
                fallback.transform.SetParent(root, false);
                fallback.transform.localScale = new Vector3(0.4f, 0.9f, 0.4f) * Mathf.Clamp(a.height, 0.82f, 1.2f);
                fallback.GetComponent<Renderer>().material.color = new Color(1f, 0.15f, 0.6f);
                return;
            }

            // Renderers, and the objects that hold them, are enabled before measuring so parts that
            // came from inactive children are visible and counted.
            foreach (Renderer candidate in bodyRenderers) { candidate.enabled = true; for (Transform part = candidate.transform; part != null; part = part.parent) part.gameObject.SetActive(true); }
            // The bounds of all renderers are merged into one box. The first result seeds it,
            // because Encapsulate on a default Bounds would also pull in the origin. The model is
            // still unparented here, so this is its size at the import transform.
            Bounds localBounds = default;
            bool foundBounds = false;
            foreach (Renderer candidate in bodyRenderers)
            {
                Bounds bounds = RendererWorldBounds(candidate);
                if (!foundBounds) { localBounds = bounds; foundBounds = true; }
                else localBounds.Encapsulate(bounds);
            }

            Vector3 size = localBounds.size;
            bool explicitCorrection = rotationCorrection != Vector3.zero;
            // With autoOrient, the longest axis is treated as the height. Example: size (0.5, 0.3,
            // 1.8) gives 1.8. Without autoOrient, an explicit correction measures along z and the
            // no-correction case measures along y.
            float sourceHeight = autoOrient ? Mathf.Max(size.x, Mathf.Max(size.y, size.z)) : (explicitCorrection ? size.z : size.y);
            // An explicit Euler correction always wins. Otherwise, with autoOrient, a model whose
            // y extent is not the longest has its longer horizontal axis turned onto up. For size
            // (0.5, 0.3, 1.8), z is longer than x, so forward is rotated to up.
            Quaternion resourceCorrection = !explicitCorrection
                ? (autoOrient && (size.y < size.x || size.y < size.z)
                    ? Quaternion.FromToRotation(size.x >= size.z ? Vector3.right : Vector3.forward, Vector3.up)
                    : Quaternion.identity)
                : Quaternion.Euler(rotationCorrection);
            // Example: baseTargetHeight 2.05, height 1, build 1 and a source height of 1.8 give
            // 2.05 / 1.8 ≈ 1.14. The 0.0001 floor prevents division by zero for a flat model, and
            // the clamp on the next line keeps the result within 0.15 to 20.
            float normalizeScale = baseTargetHeight * Mathf.Clamp(a.height, 0.82f, 1.2f) / Mathf.Max(0.0001f, sourceHeight) * Mathf.Clamp(a.build, 0.8f, 1.25f);
            normalizeScale = Mathf.Clamp(normalizeScale, 0.15f, 20f);

            // Passing false keeps local values, so the position, rotation and scale set next are
            // relative to root.
            importedBody.transform.SetParent(root, false);
            importedBody.transform.localPosition = Vector3.zero;
            // The import rotation is kept and the correction is applied after it, about the axes
            // the bounds were measured along (the model unparented, at its import rotation).
            importedBody.transform.localRotation = resourceCorrection * importedRotation;
            importedBody.transform.localScale = importedScale * normalizeScale;
            // Imported colliders are removed, and Destroy takes effect at the end of the frame.
            foreach (Collider collider in importedBody.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(collider);

            Shader urpShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Texture2D bodyTexture = Resources.Load<Texture2D>(texturePath);
            // The normal map is looked up at the diffuse texture path with "_normal" appended.
            Texture2D normalTexture = useNormalMap ? Resources.Load<Texture2D>(texturePath + "_normal") : null;
            if (bodyTexture == null)
                Debug.LogWarning($"Avatar: explicit diffuse texture load FAILED at \"{texturePath}\" — check the resource path/casing.");
            foreach (Renderer candidate in bodyRenderers)
            {
                // Every material slot gets a fresh material on the chosen shader. The originals
                // are read through sharedMaterials, and the new array is assigned to this renderer
                // at the end of the loop.
                Material[] original = candidate.sharedMaterials;
                Material[] rebuilt = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    Material source = original[i];
                    Material normalized = new Material(urpShader) { name = (source != null ? source.name : "Avatar Part") + " (URP)" };
                    // The part's own main texture is preferred, and the explicitly loaded body
                    // texture is the fallback. Both are written to mainTexture and, when present,
                    // to _BaseMap.
                    Texture texture = source != null ? source.mainTexture : null;
                    texture ??= bodyTexture;
                    if (texture != null)
                    {
                        normalized.mainTexture = texture;
                        if (normalized.HasProperty("_BaseMap")) normalized.SetTexture("_BaseMap", texture);
                    }
                    if (normalTexture != null && normalized.HasProperty("_BumpMap"))
                    {
                        normalized.SetTexture("_BumpMap", normalTexture);
                        normalized.EnableKeyword("_NORMALMAP");
                    }
                    // This one model path gets a reduced bump scale whenever its shader exposes
                    // _BumpScale.
                    if (modelResourcePath == "Models/Fun/Dinosaurs/Trex/Meshy_AI_Tyrant_Stare_0822182316_texture" && normalized.HasProperty("_BumpScale")) normalized.SetFloat("_BumpScale", 0.58f);
                    // If the source had no texture of its own but the body texture is being used,
                    // no tint is copied, so the texture is not coloured by the source's colour.
                    // Otherwise _Color is tried, then _BaseColor. A null result leaves the
                    // shader's default colour.
                    Color? baseColor = source != null && source.mainTexture == null && bodyTexture != null ? null
                        : source != null && source.HasProperty("_Color") ? source.color
                        : source != null && source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : null;
                    if (baseColor.HasValue)
                    {
                        if (normalized.HasProperty("_BaseColor")) normalized.SetColor("_BaseColor", baseColor.Value);
                        else normalized.color = baseColor.Value;
                    }
                    // Smoothness and metallic are fixed to the same values on every rebuilt
                    // material.
                    if (normalized.HasProperty("_Smoothness")) normalized.SetFloat("_Smoothness", 0.28f);
                    if (normalized.HasProperty("_Metallic")) normalized.SetFloat("_Metallic", 0f);
                    rebuilt[i] = normalized;
                }
                candidate.materials = rebuilt;
            }

            // Only the first clip found under the path is used. It is set to loop, registered as
            // "Idle" and played at once. Any exception is logged, and the rest of the avatar is
            // kept. importedBody cannot be null here, because the fallback branch returned
            // earlier.
            if (idleAnimationPath != null)
            {
                try
                {
                    AnimationClip sourceClip = Resources.LoadAll<AnimationClip>(idleAnimationPath).FirstOrDefault();
                    if (sourceClip != null)
                    {
                        sourceClip.wrapMode = WrapMode.Loop;
                        Animation animation = importedBody.GetComponent<Animation>();
                        if (animation == null) animation = importedBody.AddComponent<Animation>();
                        animation.AddClip(sourceClip, "Idle");
                        animation.wrapMode = WrapMode.Loop;
                        animation.clip = sourceClip;
                        animation.Play("Idle");
                    }
                    else
                    {
                        Debug.LogWarning($"Avatar: no AnimationClip found at Resources path \"{idleAnimationPath}\" — check the on-disk path/casing, and that the FBX's Animation Type is set to Legacy.");
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError($"Avatar: idle animation setup failed on '{importedBody.name}' — continuing without it: {exception}");
                }
            }

            // The run clip is only registered under the name "Run" and set to loop. It is not
            // played here.
            if (runAnimationPath != null)
            {
                try
                {
                    AnimationClip sourceClip = Resources.LoadAll<AnimationClip>(runAnimationPath).FirstOrDefault();
                    if (sourceClip != null)
                    {
                        sourceClip.wrapMode = WrapMode.Loop;
                        Animation animation = importedBody.GetComponent<Animation>();
                        if (animation == null) animation = importedBody.AddComponent<Animation>();
                        animation.AddClip(sourceClip, "Run");
                    }
                    else
                    {
                        Debug.LogWarning($"Avatar: no AnimationClip found at Resources path \"{runAnimationPath}\" — check the on-disk path/casing, and that the FBX's Animation Type is set to Legacy.");
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError($"Avatar: run animation setup failed on '{importedBody.name}' — continuing without it: {exception}");
                }
            }
        }

        /// <summary>
        /// Returns two width factors for the body type. Feminine gives (0.88, 1.1), Masculine gives
        /// (1.16, 0.9), and any other type gives (1, 1).
        /// </summary>
        static (float, float) BodyWidths(AvatarBodyType type) => type switch
        {
            AvatarBodyType.Feminine => (0.88f, 1.1f),
            AvatarBodyType.Masculine => (1.16f, 0.9f),
            _ => (1f, 1f)
        };

        /// <summary>
        /// Any shape other than Oval or Chubby, including values added later, gets the last scale.
        /// </summary>
        static Vector3 HeadShapeScale(AvatarHeadShape shape) => shape switch
        {
            AvatarHeadShape.Oval => new Vector3(0.92f, 1.08f, 0.86f),
            AvatarHeadShape.Chubby => new Vector3(1.12f, 0.86f, 1.04f),
            _ => new Vector3(1.02f, 0.94f, 0.92f)
        };

        /// <summary>
        /// Heights are scaled by h, and sideways and depth values by w. The left-right offset also
        /// includes hip. Example: w 1 and hip 1.1 place each foot 0.264 from the centre. Barefoot
        /// builds nothing.
        /// </summary>
        static void BuildShoes(Transform root, AvatarAppearance a, float w, float h, float hip)
        {
            if (a.shoeStyle == AvatarShoeStyle.Barefoot) return;
            float ox = 0.24f * w * hip;
            switch (a.shoeStyle)
            {
                // Boots are the tallest shoe (0.28 * h), and their centre sits higher than the
                // other styles.
                case AvatarShoeStyle.Boots:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe L", new Vector3(-ox, -0.82f * h, 0.08f * w), new Vector3(0.3f * w, 0.28f * h, 0.4f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe R", new Vector3(ox, -0.82f * h, 0.08f * w), new Vector3(0.3f * w, 0.28f * h, 0.4f * w), a.shoeColor);
                    break;
                case AvatarShoeStyle.Sandals:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe L", new Vector3(-ox, -0.9f * h, 0.08f * w), new Vector3(0.27f * w, 0.05f * h, 0.4f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe R", new Vector3(ox, -0.9f * h, 0.08f * w), new Vector3(0.27f * w, 0.05f * h, 0.4f * w), a.shoeColor);
                    break;
                // Each heel is a thin cylinder placed below and behind its shoe body.
                case AvatarShoeStyle.Heels:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe L", new Vector3(-ox, -0.84f * h, 0.1f * w), new Vector3(0.26f * w, 0.1f * h, 0.36f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Shoe Heel L", new Vector3(-ox, -0.98f * h, -0.14f * w), new Vector3(0.05f * w, 0.12f * h, 0.05f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe R", new Vector3(ox, -0.84f * h, 0.1f * w), new Vector3(0.26f * w, 0.1f * h, 0.36f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Shoe Heel R", new Vector3(ox, -0.98f * h, -0.14f * w), new Vector3(0.05f * w, 0.12f * h, 0.05f * w), a.shoeColor);
                    break;
                // Sneakers and any shoe style not listed above use this branch.
                default: // Sneakers
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe L", new Vector3(-ox, -0.87f * h, 0.09f * w), new Vector3(0.28f * w, 0.11f * h, 0.38f * w), a.shoeColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Shoe R", new Vector3(ox, -0.87f * h, 0.09f * w), new Vector3(0.28f * w, 0.11f * h, 0.38f * w), a.shoeColor);
                    break;
            }
        }

        /// <summary>
        /// Earrings are placed relative to headY, with a fixed sideways offset of about ±0.5 that
        /// is not scaled by body width.
        /// </summary>
        static void BuildEarrings(Transform root, AvatarAppearance a, float headY)
        {
            if (a.earrings == AvatarEarrings.None) return;
            float eyeY = headY - 0.05f;
            switch (a.earrings)
            {
                // A hoop is a flat cube centred a little below the stud height.
                case AvatarEarrings.Hoops:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Earring L", new Vector3(-0.51f, eyeY - 0.05f, 0.02f), new Vector3(0.08f, 0.13f, 0.02f), a.earringsColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Earring R", new Vector3(0.51f, eyeY - 0.05f, 0.02f), new Vector3(0.08f, 0.13f, 0.02f), a.earringsColor);
                    break;
                // Dangly earrings are a small stud sphere with a larger sphere hanging 0.14 below
                // it.
                case AvatarEarrings.Dangly:
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring L", new Vector3(-0.5f, eyeY, 0.02f), Vector3.one * 0.045f, a.earringsColor);
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring Dangle L", new Vector3(-0.5f, eyeY - 0.14f, 0.02f), Vector3.one * 0.06f, a.earringsColor);
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring R", new Vector3(0.5f, eyeY, 0.02f), Vector3.one * 0.045f, a.earringsColor);
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring Dangle R", new Vector3(0.5f, eyeY - 0.14f, 0.02f), Vector3.one * 0.06f, a.earringsColor);
                    break;
                default: // Studs
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring L", new Vector3(-0.5f, eyeY, 0.02f), Vector3.one * 0.05f, a.earringsColor);
                    MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Earring R", new Vector3(0.5f, eyeY, 0.02f), Vector3.one * 0.05f, a.earringsColor);
                    break;
            }
        }

        /// <summary>
        /// Every style other than None gets the chain. Pendant and Bling add spheres lower on the
        /// chest, and any other style stays chain only. Depth and height scale with w and h, but
        /// the chain's thickness does not.
        /// </summary>
        static void BuildNecklace(Transform root, AvatarAppearance a, float w, float h)
        {
            if (a.necklace == AvatarNecklace.None) return;
            float collarY = 1.24f * h;
            // Chain hangs slightly in front of the neck, across the upper chest/collar.
            MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Necklace Chain", new Vector3(0f, collarY, 0.62f * w), new Vector3(0.42f * w, 0.03f, 0.06f), a.necklaceColor, new Vector3(90f, 0f, 0f));
            // A pendant sphere hangs 0.16 * h below the chain and slightly further forward.
            if (a.necklace == AvatarNecklace.Pendant)
            {
                MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Necklace Pendant", new Vector3(0f, collarY - 0.16f * h, 0.68f * w), Vector3.one * 0.08f, a.necklaceColor);
            }
            else if (a.necklace == AvatarNecklace.Bling)
            {
                MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Necklace Pendant", new Vector3(0f, collarY - 0.2f * h, 0.72f * w), Vector3.one * 0.16f, a.necklaceColor);
                MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Necklace Bling L", new Vector3(-0.14f * w, collarY - 0.1f * h, 0.68f * w), Vector3.one * 0.07f, a.necklaceColor);
                MakeAvatarPart(root, PrimitiveType.Sphere, "Avatar Necklace Bling R", new Vector3(0.14f * w, collarY - 0.1f * h, 0.68f * w), Vector3.one * 0.07f, a.necklaceColor);
            }
        }

        static void BuildOutfitDetails(Transform root, AvatarAppearance a, float w, float h)
        {
            // P and S apply the same scaling: x and z by w, y by h. Example: P(0, 1.28, 0) with h
            // 1.1 gives a y of 1.408.
            Vector3 P(float x, float y, float z) => new(x * w, y * h, z * w);
            Vector3 S(float x, float y, float z) => new(x * w, y * h, z * w);
            switch (a.outfit)
            {
                // Shirt adds no parts, and any outfit not listed here also adds none.
                case AvatarOutfit.Shirt:
                    break;
                case AvatarOutfit.Hoodie:
                    MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Outfit Collar", P(0f, 1.28f, 0f), S(0.5f, 0.07f, 0.5f), a.outfitTrimColor);
                    break;
                case AvatarOutfit.Jacket:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Zipper", P(0f, 0.82f, 0.7f), S(0.06f, 0.62f, 0.03f), a.outfitTrimColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Collar L", P(-0.22f, 1.24f, 0.42f), S(0.16f, 0.09f, 0.1f), a.outfitTrimColor, new Vector3(0f, 0f, 20f));
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Collar R", P(0.22f, 1.24f, 0.42f), S(0.16f, 0.09f, 0.1f), a.outfitTrimColor, new Vector3(0f, 0f, -20f));
                    break;
                // The skirt takes the main outfit colour, and only the thin hem below it uses the
                // trim colour.
                case AvatarOutfit.Dress:
                    MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Outfit Skirt", P(0f, 0.32f, 0f), S(1.05f, 0.34f, 1.05f), a.outfitColor);
                    MakeAvatarPart(root, PrimitiveType.Cylinder, "Avatar Outfit Hem", P(0f, 0.05f, 0f), S(1.12f, 0.04f, 1.12f), a.outfitTrimColor);
                    break;
                case AvatarOutfit.Overalls:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Strap L", P(-0.24f, 1.1f, 0.5f), S(0.12f, 0.5f, 0.08f), a.outfitTrimColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Strap R", P(0.24f, 1.1f, 0.5f), S(0.12f, 0.5f, 0.08f), a.outfitTrimColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Pocket", P(0f, 0.66f, 0.7f), S(0.3f, 0.24f, 0.05f), a.outfitTrimColor);
                    break;
                // Tank straps use the main outfit colour, not the trim colour.
                case AvatarOutfit.Tank:
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Strap L", P(-0.28f, 1.34f, 0.1f), S(0.1f, 0.3f, 0.6f), a.outfitColor);
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Strap R", P(0.28f, 1.34f, 0.1f), S(0.1f, 0.3f, 0.6f), a.outfitColor);
                    break;
                case AvatarOutfit.Cape:
                    // The cape sits behind the body on negative z and is tilted 6 degrees about x.
                    MakeAvatarPart(root, PrimitiveType.Cube, "Avatar Outfit Cape", P(0f, 0.5f, -0.62f), S(0.9f, 1.15f, 0.12f), a.outfitTrimColor, new Vector3(-6f, 0f, 0f));
                    break;
            }
        }
    }
}
