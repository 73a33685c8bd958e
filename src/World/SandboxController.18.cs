/*
 * Builds a cartoon avatar out of Unity primitives and measures renderer bounds in world space.
 * Each Build method reads one feature from an AvatarAppearance and places pieces relative to a
 * head centre height, using the head's depth radius to put face parts on the front surface. Every
 * piece goes through MakeAvatarPart, which creates a primitive, parents it under the given root,
 * removes its collider and tints its own material instance. DecorateHumanoid uses the same helper
 * to give a bare root a fixed blocky body. Each call only adds children and never removes earlier
 * ones.
 */
using UnityEngine;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        /// <summary>
        /// Adds a hair cap and style-specific extras under I_BodyRoot, all tinted with hairColor
        /// and placed relative to I_HeadY. Bald adds nothing, and so does any style value not
        /// matched by the switch. Most styles share the cap sphere and differ only in its height
        /// and scale.
        /// </summary>
        private static void BuildHair(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY)
        {
            if (I_Appearance.hairStyle == AvatarHairStyle.Bald)
            {
                return;
            }

            var I_Color = I_Appearance.hairColor;
            switch (I_Appearance.hairStyle)
            {
                case AvatarHairStyle.Buzz:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.28f, -0.02f), new Vector3(1.03f, 0.40f, 0.96f), I_Color);
                    break;
                case AvatarHairStyle.ShortCrop:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.30f, -0.03f), new Vector3(1.05f, 0.48f, 0.96f), I_Color);
                    break;
                case AvatarHairStyle.RoundBob:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.30f, -0.03f), new Vector3(1.10f, 0.60f, 1.04f), I_Color);
                    break;
                case AvatarHairStyle.Spikes:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.26f, -0.02f), new Vector3(1.02f, 0.40f, 0.94f), I_Color);
                    // Three spikes sit at x = -0.30, 0 and 0.30, each 0.58 above the head centre,
                    // so they rise out of the cap, which is centred at +0.26.
                    for (int I_SpikeIndex = -1; I_SpikeIndex <= 1; I_SpikeIndex++)
                    {
                        MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Spike", new Vector3(I_SpikeIndex * 0.30f, I_HeadY + 0.58f, 0.0f), new Vector3(0.18f, 0.38f, 0.18f), I_Color);
                    }
                    break;
                case AvatarHairStyle.TwinBuns:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.26f, -0.02f), new Vector3(1.02f, 0.40f, 0.94f), I_Color);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Bun L", new Vector3(-0.62f, I_HeadY + 0.36f, 0.0f), Vector3.one * 0.42f, I_Color);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Bun R", new Vector3(0.62f, I_HeadY + 0.36f, 0.0f), Vector3.one * 0.42f, I_Color);
                    break;
                case AvatarHairStyle.Ponytail:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.30f, -0.03f), new Vector3(1.05f, 0.48f, 0.96f), I_Color);
                    // The ponytail sits 0.66 behind the head centre and is pitched 35 degrees
                    // about x so it leans away from the back of the head.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Ponytail", new Vector3(0, I_HeadY + 0.02f, -0.66f), new Vector3(0.16f, 0.5f, 0.16f), I_Color, new Vector3(35, 0, 0));
                    break;
                case AvatarHairStyle.Mohawk:
                    // Five thin cubes run front to back along the head's midline. Their z is -0.1
                    // + index * 0.16, so for indices -2 to 2 they sit at z = -0.42, -0.26, -0.10,
                    // 0.06 and 0.22.
                    for (int I_MohawkIndex = -2; I_MohawkIndex <= 2; I_MohawkIndex++)
                    {
                        MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Hair Mohawk", new Vector3(0, I_HeadY + 0.42f, -0.1f + I_MohawkIndex * 0.16f), new Vector3(0.10f, 0.34f, 0.14f), I_Color);
                    }
                    break;
                case AvatarHairStyle.Afro:
                    // Instead of a thin cap, the afro uses one large sphere centred only 0.16
                    // above the head centre, so it wraps most of the head.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.16f, -0.02f), new Vector3(1.34f, 1.28f, 1.30f), I_Color);
                    break;
                case AvatarHairStyle.LongStraight:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.30f, -0.03f), new Vector3(1.05f, 0.48f, 0.96f), I_Color);
                    // The strands hang below the head centre and behind it. Their opposite z rolls
                    // of -6 and 6 degrees splay them outward symmetrically.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Strand L", new Vector3(-0.42f, I_HeadY - 0.35f, -0.28f), new Vector3(0.14f, 0.62f, 0.14f), I_Color, new Vector3(8, 0, -6));
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Strand R", new Vector3(0.42f, I_HeadY - 0.35f, -0.28f), new Vector3(0.14f, 0.62f, 0.14f), I_Color, new Vector3(8, 0, 6));
                    break;
                case AvatarHairStyle.Curly:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.24f, -0.02f), new Vector3(1.16f, 0.86f, 1.10f), I_Color);
                    // Six curls are spaced 60 degrees apart on a ring of radius 0.42, and the
                    // whole ring is shifted 0.05 back. Index 0 gives angle 0, so x = 0 and z =
                    // 0.37. Index 3 gives 180 degrees, so z = -0.47.
                    for (int I_CurlIndex = 0; I_CurlIndex < 6; I_CurlIndex++)
                    {
                        float I_Angle = I_CurlIndex * 60.0f * Mathf.Deg2Rad;
                        MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Curl", new Vector3(Mathf.Sin(I_Angle) * 0.42f, I_HeadY + 0.5f, Mathf.Cos(I_Angle) * 0.42f - 0.05f), Vector3.one * 0.24f, I_Color);
                    }
                    break;
                case AvatarHairStyle.Braids:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.26f, -0.02f), new Vector3(1.02f, 0.40f, 0.94f), I_Color);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Braid L", new Vector3(-0.48f, I_HeadY - 0.32f, -0.10f), new Vector3(0.12f, 0.56f, 0.12f), I_Color);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Braid R", new Vector3(0.48f, I_HeadY - 0.32f, -0.10f), new Vector3(0.12f, 0.56f, 0.12f), I_Color);
                    break;
                case AvatarHairStyle.Undercut:
                    // Long top, shaved sides: a small tilted tuft on top of the head.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Hair Top", new Vector3(0, I_HeadY + 0.46f, 0.05f), new Vector3(0.72f, 0.16f, 0.70f), I_Color, new Vector3(-12, 0, 0));
                    break;
                case AvatarHairStyle.Pigtails:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hair Cap", new Vector3(0, I_HeadY + 0.26f, -0.02f), new Vector3(1.02f, 0.40f, 0.94f), I_Color);
                    // The pigtails stick out 0.62 to each side, slightly above the head centre,
                    // with mirrored rolls of 25 and -25 degrees so they fan outward.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Pigtail L", new Vector3(-0.62f, I_HeadY + 0.10f, 0.0f), new Vector3(0.15f, 0.42f, 0.15f), I_Color, new Vector3(0, 0, 25));
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Hair Pigtail R", new Vector3(0.62f, I_HeadY + 0.10f, 0.0f), new Vector3(0.15f, 0.42f, 0.15f), I_Color, new Vector3(0, 0, -25));
                    break;
            }
        }

        /// <summary>
        /// Adds a mirrored pair of flat cubes above the eyes unless the shape is None. The shape
        /// sets three things: thickness (only Thick is taller), roll angle and an extra lift.
        /// </summary>
        private static void BuildEyebrows(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            if (I_Appearance.eyebrowShape == AvatarEyebrowShape.None)
            {
                return;
            }

            // At 0.92 of the head's depth radius the brows sit just inside the front surface,
            // slightly behind the eyes, which sit at 0.96.
            float I_BrowZ = I_HeadZRadius * 0.92f;
            Vector3 I_Scale = I_Appearance.eyebrowShape == AvatarEyebrowShape.Thick
                ? new Vector3(0.16f, 0.06f, 0.05f)
                : new Vector3(0.15f, 0.035f, 0.05f);
            // Angled rolls 14 degrees and Curved rolls -8. Any other shape stays level. The right
            // brow takes the negated angle so the pair mirrors across x = 0.
            float I_Roll = I_Appearance.eyebrowShape == AvatarEyebrowShape.Angled ? 14f : (I_Appearance.eyebrowShape == AvatarEyebrowShape.Curved ? -8f : 0f);
            // Only Curved gets the extra 0.03 lift, giving a brow centre of I_HeadY + 0.19 instead
            // of I_HeadY + 0.16.
            float I_Y = I_HeadY + 0.16f + (I_Appearance.eyebrowShape == AvatarEyebrowShape.Curved ? 0.03f : 0f);
            MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Eyebrow L", new Vector3(-0.27f, I_Y, I_BrowZ), I_Scale, I_Appearance.eyebrowColor, new Vector3(0, 0, I_Roll));
            MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Eyebrow R", new Vector3(0.27f, I_Y, I_BrowZ), I_Scale, I_Appearance.eyebrowColor, new Vector3(0, 0, -I_Roll));
        }

        /// <summary>
        /// Adds eyes whose shape is chosen by eyeShape and whose size is scaled by the clamped
        /// eyeSize. Any shape not listed falls to the default tall oval with sclera.
        /// </summary>
        private static void BuildEyes(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            // sclera adds a white patch behind each iris for the eye styles
            // that have one.
            void MakePair(Transform I_Group, string I_Name, Vector3 I_Scale, Vector3 I_Offset, Color I_Color, bool I_Sclera)
            {
                if (I_Sclera)
                {
                    Vector3 scleraScale = new Vector3(I_Scale.x * 1.4f, I_Scale.y * 1.4f, I_Scale.z * 0.85f);
                    float scleraZ = I_Offset.z - I_Scale.z * 0.35f;
                    MakeAvatarPart(I_Group, PrimitiveType.Sphere, I_Name + " Sclera L", new Vector3(-0.28f + I_Offset.x, I_Offset.y, scleraZ), scleraScale, Color.white);
                    MakeAvatarPart(I_Group, PrimitiveType.Sphere, I_Name + " Sclera R", new Vector3(0.28f + I_Offset.x, I_Offset.y, scleraZ), scleraScale, Color.white);
                }
                MakeAvatarPart(I_Group, PrimitiveType.Sphere, I_Name + " L", new Vector3(-0.28f + I_Offset.x, I_Offset.y, I_Offset.z), I_Scale, I_Color);
                MakeAvatarPart(I_Group, PrimitiveType.Sphere, I_Name + " R", new Vector3(0.28f + I_Offset.x, I_Offset.y, I_Offset.z), I_Scale, I_Color);
            }

            // eyeSize is limited to 0.6 to 1.5 before scaling every eye vector, so an eyeSize of 2
            // renders the same as 1.5.
            float I_EyeSizeRatio = Mathf.Clamp(I_Appearance.eyeSize, 0.6f, 1.5f);
            float I_EyeY = I_HeadY + 0.04f;
            float I_EyeZ = I_HeadZRadius * 0.96f;
            // I_PupilZ is at 1.05 of the depth radius, ahead of the eyes at 0.96, so only the
            // sparkle highlights use it and they sit in front of the iris.
            float I_PupilZ = I_HeadZRadius * 1.05f;

            switch (I_Appearance.eyeShape)
            {
                case AvatarEyeShape.Sleepy:
                    // Sleepy and Happy pass false for the sclera flag, so they draw only a flat
                    // coloured slit with no white behind it.
                    MakePair(I_BodyRoot, "Avatar Eye", new Vector3(0.20f, 0.06f, 0.07f) * I_EyeSizeRatio, new Vector3(0, I_EyeY, I_EyeZ), I_Appearance.eyeColor, false);
                    break;
                case AvatarEyeShape.Sharp:
                    // Angled like eyebrows: lean the sclera and iris a touch.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye Sclera L", new Vector3(-0.28f, I_EyeY, I_EyeZ - 0.02f), new Vector3(0.19f, 0.22f, 0.08f) * I_EyeSizeRatio, Color.white, new Vector3(0, 0, 14));
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye Sclera R", new Vector3(0.28f, I_EyeY, I_EyeZ - 0.02f), new Vector3(0.19f, 0.22f, 0.08f) * I_EyeSizeRatio, Color.white, new Vector3(0, 0, -14));
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye L", new Vector3(-0.28f, I_EyeY, I_EyeZ), new Vector3(0.14f, 0.16f, 0.08f) * I_EyeSizeRatio, I_Appearance.eyeColor, new Vector3(0, 0, 14));
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye R", new Vector3(0.28f, I_EyeY, I_EyeZ), new Vector3(0.14f, 0.16f, 0.08f) * I_EyeSizeRatio, I_Appearance.eyeColor, new Vector3(0, 0, -14));
                    break;
                case AvatarEyeShape.Wide:
                    MakePair(I_BodyRoot, "Avatar Eye", new Vector3(0.21f, 0.24f, 0.10f) * I_EyeSizeRatio, new Vector3(0, I_EyeY, I_EyeZ), I_Appearance.eyeColor, true);
                    break;
                case AvatarEyeShape.Happy:
                    MakePair(I_BodyRoot, "Avatar Eye", new Vector3(0.19f, 0.045f, 0.06f) * I_EyeSizeRatio, new Vector3(0, I_EyeY - 0.01f, I_EyeZ), I_Appearance.eyeColor, false);
                    break;
                case AvatarEyeShape.Sparkle:
                    MakePair(I_BodyRoot, "Avatar Eye", new Vector3(0.18f, 0.22f, 0.09f) * I_EyeSizeRatio, new Vector3(0, I_EyeY, I_EyeZ), I_Appearance.eyeColor, true);
                    // The highlights are not scaled by the eye ratio. They sit at x = -0.24 and
                    // 0.32, which is 0.04 to the right of each eye centre, and 0.06 above it.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye Sparkle L", new Vector3(-0.24f, I_EyeY + 0.06f, I_PupilZ), Vector3.one * 0.045f, Color.white);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Eye Sparkle R", new Vector3(0.32f, I_EyeY + 0.06f, I_PupilZ), Vector3.one * 0.045f, Color.white);
                    break;
                default:
                    MakePair(I_BodyRoot, "Avatar Eye", new Vector3(0.16f, 0.22f, 0.08f) * I_EyeSizeRatio, new Vector3(0, I_EyeY, I_EyeZ), I_Appearance.eyeColor, true);
                    break;
            }
        }

        /// <summary>
        /// Adds one nose sphere unless the shape is None. Small uses a 0.065 diameter and every
        /// other shape uses 0.09.
        /// </summary>
        private static void BuildNose(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            if (I_Appearance.noseShape == AvatarNoseShape.None)
            {
                return;
            }

            float I_Size = I_Appearance.noseShape == AvatarNoseShape.Small ? 0.065f : 0.09f;
            // Nose sits just off the front of the face, between the eyes and mouth.
            MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Nose", new Vector3(0, I_HeadY - 0.14f, I_HeadZRadius * 1.02f), Vector3.one * I_Size, new Color(I_Appearance.skin.r * 0.9f, I_Appearance.skin.g * 0.82f, I_Appearance.skin.b * 0.78f));
        }

        /// <summary>
        /// Always adds exactly one mouth piece, 0.32 below the head centre, in a fixed dark red
        /// that does not depend on the appearance. Shapes not named in the switch get the default
        /// medium-width bar.
        /// </summary>
        private static void BuildMouth(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            var I_MouthColor = new Color(0.55f, 0.08f, 0.16f);
            float I_MouthZ = I_HeadZRadius * 0.97f;
            switch (I_Appearance.mouthShape)
            {
                case AvatarMouthShape.Neutral:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Mouth", new Vector3(0.0f, I_HeadY - 0.32f, I_MouthZ), new Vector3(0.16f, 0.035f, 0.05f), I_MouthColor);
                    break;
                case AvatarMouthShape.Open:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Mouth", new Vector3(0.0f, I_HeadY - 0.32f, I_MouthZ), new Vector3(0.09f, 0.09f, 0.07f), I_MouthColor);
                    break;
                case AvatarMouthShape.Smirk:
                    // The smirk is shifted 0.05 to the right and rolled 10 degrees so one corner
                    // rises.
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Mouth", new Vector3(0.05f, I_HeadY - 0.32f, I_MouthZ), new Vector3(0.20f, 0.045f, 0.05f), I_MouthColor, new Vector3(0, 0, 10));
                    break;
                case AvatarMouthShape.Grin:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Mouth", new Vector3(0.0f, I_HeadY - 0.32f, I_MouthZ), new Vector3(0.34f, 0.07f, 0.05f), I_MouthColor);
                    break;
                default:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Mouth", new Vector3(0.0f, I_HeadY - 0.32f, I_MouthZ), new Vector3(0.26f, 0.05f, 0.05f), I_MouthColor);
                    break;
            }
        }

        /// <summary>
        /// Adds facial hair pieces in facialHairColor unless the style is None. The checks are
        /// independent, so FullBeard matches three of them and gets a mustache, a chin piece and
        /// both jaw pieces. Mustache and Goatee each get one piece, and styles not tested add
        /// nothing.
        /// </summary>
        private static void BuildFacialHair(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            if (I_Appearance.facialHair == AvatarFacialHair.None)
            {
                return;
            }

            var I_Color = I_Appearance.facialHairColor;
            if (I_Appearance.facialHair == AvatarFacialHair.Mustache || I_Appearance.facialHair == AvatarFacialHair.FullBeard)
            {
                MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Facial Hair Mustache", new Vector3(0f, I_HeadY - 0.24f, I_HeadZRadius * 0.97f), new Vector3(0.18f, 0.035f, 0.04f), I_Color);
            }

            if (I_Appearance.facialHair == AvatarFacialHair.Goatee || I_Appearance.facialHair == AvatarFacialHair.FullBeard)
            {
                // The chin piece sits at 0.75 of the depth radius, further back than the mouth at
                // 0.97, so it hugs the curve of the lower face.
                MakeAvatarPart(I_BodyRoot, PrimitiveType.Capsule, "Avatar Facial Hair Chin", new Vector3(0f, I_HeadY - 0.44f, I_HeadZRadius * 0.75f), new Vector3(0.11f, 0.12f, 0.09f), I_Color);
            }

            if (I_Appearance.facialHair == AvatarFacialHair.FullBeard)
            {
                // The jaw cubes sit 0.34 to each side at 0.55 depth and are yawed 20 and -20
                // degrees so they angle back along the sides of the face.
                MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Facial Hair Jaw L", new Vector3(-0.34f, I_HeadY - 0.28f, I_HeadZRadius * 0.55f), new Vector3(0.10f, 0.22f, 0.24f), I_Color, new Vector3(0f, 20f, 0f));
                MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Facial Hair Jaw R", new Vector3(0.34f, I_HeadY - 0.28f, I_HeadZRadius * 0.55f), new Vector3(0.10f, 0.22f, 0.24f), I_Color, new Vector3(0f, -20f, 0f));
            }

            if (I_Appearance.facialHair == AvatarFacialHair.Stubble)
            {
                // Stubble reads as a flat shadow on the jaw, blended with skin.
                Color I_StubbleColor = Color.Lerp(I_Color, I_Appearance.skin, 0.55f);
                MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Facial Hair Stubble", new Vector3(0f, I_HeadY - 0.34f, I_HeadZRadius * 0.8f), new Vector3(0.28f, 0.16f, 0.18f), I_StubbleColor);
            }
        }

        /// <summary>
        /// Adds two lenses and a bridge unless glasses is None. Square and Sunglasses use flatter
        /// cube lenses, and every other style uses round sphere lenses.
        /// </summary>
        private static void BuildGlasses(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, float I_HeadZRadius)
        {
            if (I_Appearance.glasses == AvatarGlasses.None)
            {
                return;
            }

            // At 1.08 of the depth radius the lenses sit in front of the eyes at 0.96 and the
            // pupils at 1.05, so they are not hidden inside the face.
            float I_LensZ = I_HeadZRadius * 1.08f;
            bool I_IsSquare = I_Appearance.glasses == AvatarGlasses.Square || I_Appearance.glasses == AvatarGlasses.Sunglasses;
            // Sunglasses get a slightly translucent lens; other glasses keep their color.
            Color I_LensColor = I_Appearance.glasses == AvatarGlasses.Sunglasses
                ? new Color(I_Appearance.glassesColor.r, I_Appearance.glassesColor.g, I_Appearance.glassesColor.b, 0.92f)
                : I_Appearance.glassesColor;
            Vector3 I_LensScale = I_IsSquare ? new Vector3(0.22f, 0.19f, 0.04f) : new Vector3(0.22f, 0.22f, 0.04f);
            PrimitiveType I_LensShape = I_IsSquare ? PrimitiveType.Cube : PrimitiveType.Sphere;
            MakeAvatarPart(I_BodyRoot, I_LensShape, "Avatar Glasses L", new Vector3(-0.28f, I_HeadY + 0.03f, I_LensZ), I_LensScale, I_LensColor);
            MakeAvatarPart(I_BodyRoot, I_LensShape, "Avatar Glasses R", new Vector3(0.28f, I_HeadY + 0.03f, I_LensZ), I_LensScale, I_LensColor);
            MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Glasses Bridge", new Vector3(0f, I_HeadY + 0.03f, I_LensZ), new Vector3(0.14f, 0.025f, 0.025f), I_Appearance.glassesColor);
        }

        /// <summary>
        /// Adds hat pieces in hatColor on top of the head unless hat is None. Unlike the other
        /// builders it takes the head scale, so hat height follows head height. Hat values not in
        /// the switch add nothing.
        /// </summary>
        private static void BuildHat(Transform I_BodyRoot, AvatarAppearance I_Appearance, float I_HeadY, Vector3 I_HeadScale)
        {
            if (I_Appearance.hat == AvatarHat.None)
            {
                return;
            }

            // Hats sit on top of the head sphere (radius 0.5 * scale at HeadY).
            float I_HatBase = I_HeadY + I_HeadScale.y * 0.42f;
            // With a head scale y of 1, I_HatBase is I_HeadY + 0.42. A cap dome then sits at
            // +0.40, and its brim sits at +0.20 and 0.62 forward.
            switch (I_Appearance.hat)
            {
                case AvatarHat.Cap:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hat Dome", new Vector3(0, I_HatBase - 0.02f, -0.05f), new Vector3(1.08f, 0.50f, 1.00f), I_Appearance.hatColor);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Hat Brim", new Vector3(0, I_HatBase - 0.22f, 0.62f), new Vector3(0.7f, 0.05f, 0.36f), I_Appearance.hatColor);
                    break;
                case AvatarHat.Beanie:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Sphere, "Avatar Hat Dome", new Vector3(0, I_HatBase - 0.08f, -0.03f), new Vector3(1.14f, 0.66f, 1.06f), I_Appearance.hatColor);
                    break;
                case AvatarHat.TopHat:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cylinder, "Avatar Hat Brim", new Vector3(0, I_HatBase - 0.14f, 0.0f), new Vector3(1.05f, 0.03f, 1.05f), I_Appearance.hatColor);
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cylinder, "Avatar Hat Top", new Vector3(0, I_HatBase + 0.14f, 0.0f), new Vector3(0.62f, 0.30f, 0.62f), I_Appearance.hatColor);
                    break;
                case AvatarHat.Crown:
                    MakeAvatarPart(I_BodyRoot, PrimitiveType.Cylinder, "Avatar Hat Band", new Vector3(0, I_HatBase - 0.08f, 0.0f), new Vector3(0.92f, 0.14f, 0.92f), I_Appearance.hatColor);
                    // Five points are spaced 72 degrees apart on a ring of radius 0.42. Point 0 is
                    // straight ahead at z = 0.42. Point 1 is at about x = 0.40, z = 0.13.
                    for (int I_PointIndex = 0; I_PointIndex < 5; I_PointIndex++)
                    {
                        float I_Angle = I_PointIndex * (360f / 5f) * Mathf.Deg2Rad;
                        MakeAvatarPart(I_BodyRoot, PrimitiveType.Cube, "Avatar Hat Point", new Vector3(Mathf.Sin(I_Angle) * 0.42f, I_HatBase + 0.1f, Mathf.Cos(I_Angle) * 0.42f), new Vector3(0.11f, 0.16f, 0.06f), I_Appearance.hatColor);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the axis-aligned box that encloses localBounds after it is transformed by
        /// matrix. The centre is moved as a point, including translation. Each half-extent axis is
        /// moved as a direction, ignoring translation. Summing the absolute components of the three
        /// transformed axes gives the new half-extents. For example, extents (1, 0, 0) rotated 45
        /// degrees about z become x and y half-extents of about 0.707 each.
        /// </summary>
        private static Bounds TransformBounds(Bounds localBounds, Matrix4x4 matrix)
        {
            Vector3 I_Center = matrix.MultiplyPoint3x4(localBounds.center);
            Vector3 I_Ext = localBounds.extents;
            Vector3 I_X = matrix.MultiplyVector(new Vector3(I_Ext.x, 0.0f, 0.0f));
            Vector3 I_Y = matrix.MultiplyVector(new Vector3(0.0f, I_Ext.y, 0.0f));
            Vector3 I_Z = matrix.MultiplyVector(new Vector3(0.0f, 0.0f, I_Ext.z));
            Vector3 I_Extents = new(
                Mathf.Abs(I_X.x) + Mathf.Abs(I_Y.x) + Mathf.Abs(I_Z.x),
                Mathf.Abs(I_X.y) + Mathf.Abs(I_Y.y) + Mathf.Abs(I_Z.y),
                Mathf.Abs(I_X.z) + Mathf.Abs(I_Y.z) + Mathf.Abs(I_Z.z)
            );
            // Bounds takes a full size, so the summed half-extents are doubled.
            return new Bounds(I_Center, I_Extents * 2.0f);
        }

        /// <summary>
        /// Computes world bounds from the mesh's local bounds, taken from a MeshFilter or else from
        /// a SkinnedMeshRenderer. Those bounds go through the renderer's localToWorldMatrix. If
        /// neither mesh is found, it falls back to the renderer's own world bounds.
        /// </summary>
        private static Bounds RendererWorldBounds(Renderer renderer)
        {
            MeshFilter I_MeshFilter = renderer.GetComponent<MeshFilter>();
            Mesh I_Mesh = I_MeshFilter != null ? I_MeshFilter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
            if (I_Mesh == null)
            {
                return renderer.bounds;
            }

            return TransformBounds(I_Mesh.bounds, renderer.transform.localToWorldMatrix);
        }

        /// <summary>
        /// Gives a root object a simple figure. If the root has a renderer, its material is
        /// recoloured, lighter blue when marker is true. Otherwise a torso capsule in the default
        /// blue is added. In both cases a head, two arms and two legs are then always added as
        /// children, so calling this twice on the same root adds a second set.
        /// </summary>
        private static void DecorateHumanoid(Transform root, bool marker)
        {
            Renderer I_Renderer = root.GetComponent<Renderer>();
            if (I_Renderer != null)
            {
                I_Renderer.material.color = marker ? new Color(0.22f, 0.68f, 1.0f) : new Color(0.18f, 0.46f, 0.95f);
            }
            else
            {
                MakeAvatarPart(root, PrimitiveType.Capsule, "Torso", new Vector3(0.0f, 0.9f, 0.0f), new Vector3(0.72f, 0.78f, 0.72f), new Color(0.18f, 0.46f, 0.95f));
            }

            // These offsets are fixed local positions under root, with the head at 1.82 and the
            // limbs mirrored at plus and minus x. They are independent of any AvatarAppearance.
            MakeAvatarPart(root, PrimitiveType.Sphere, "Head", new Vector3(0.0f, 1.82f, 0.0f), new Vector3(0.62f, 0.62f, 0.62f), new Color(1.0f, 0.78f, 0.58f));
            MakeAvatarPart(root, PrimitiveType.Capsule, "Left Arm", new Vector3(-0.55f, 0.9f, 0.0f), new Vector3(0.22f, 0.55f, 0.22f), new Color(1.0f, 0.48f, 0.62f));
            MakeAvatarPart(root, PrimitiveType.Capsule, "Right Arm", new Vector3(0.55f, 0.9f, 0.0f), new Vector3(0.22f, 0.55f, 0.22f), new Color(1.0f, 0.48f, 0.62f));
            MakeAvatarPart(root, PrimitiveType.Capsule, "Left Leg", new Vector3(-0.25f, 0.15f, 0.0f), new Vector3(0.24f, 0.55f, 0.24f), new Color(0.12f, 0.28f, 0.62f));
            MakeAvatarPart(root, PrimitiveType.Capsule, "Right Leg", new Vector3(0.25f, 0.15f, 0.0f), new Vector3(0.24f, 0.55f, 0.24f), new Color(0.12f, 0.28f, 0.62f));
        }

        /// <summary>
        /// Single factory for every avatar piece. Position, rotation and scale are all local to
        /// root. localEuler defaults to no rotation when omitted.
        /// </summary>
        private static void MakeAvatarPart(
            Transform root,
            PrimitiveType primitive,
            string name,
            Vector3 localPosition,
            Vector3 localScale,
            Color color,
            Vector3? localEuler = null)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            // Passing false keeps the primitive's transform local, so the values set next are
            // interpreted relative to root rather than to the world.
            part.transform.SetParent(root, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = Quaternion.Euler(localEuler ?? Vector3.zero);
            part.transform.localScale = localScale;

            Collider I_PartCollider = part.GetComponent<Collider>();
            if (I_PartCollider != null)
            {
                // The collider is removed so the decorative pieces do not take part in physics or
                // raycasts. Destroy runs at the end of the frame, so the collider still exists for
                // the rest of this one.
                Destroy(I_PartCollider);
            }

            // Reading Renderer.material gives this part its own material instance, so setting the
            // colour here does not tint other parts that share the default material.
            Material I_Material = part.GetComponent<Renderer>().material;
            I_Material.color = color;
            // Smoothness and metallic are set only when the shader exposes these properties, so
            // shaders without them are left untouched.
            if (I_Material.HasProperty("_Smoothness")) I_Material.SetFloat("_Smoothness", 0.38f);
            if (I_Material.HasProperty("_Metallic")) I_Material.SetFloat("_Metallic", 0f);
        }
    }
}
