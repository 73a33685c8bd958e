/*
 * Plain serializable data for avatars and placed build pieces. AvatarAppearance holds every
 * customisation choice, with defaults that describe a fresh avatar. BuildPieceData is one saved
 * piece: its transform, colour, behavior, optional definition, model and texture references, an
 * optional avatar, a group id and its edited mesh data. DefinitionCatalog.Resolve reads a piece's
 * definitionId, modelSourcePath, textureId and colliderMode to build its ObjectDefinition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorreTor.World
{
    [Serializable]
    public sealed class AvatarAppearance
    {
        public bool useImportedModel;
        public AvatarHeadShape headShape;
        public Color skin = new Color(1f, 0.76f, 0.58f);
        public float height = 1f;
        public float build = 1f;
        public AvatarBodyType bodyType = AvatarBodyType.Androgynous;
        public AvatarEyeShape eyeShape;
        public Color eyeColor = new Color(0.04f, 0.08f, 0.14f);
        public float eyeSize = 1f;
        public AvatarEyebrowShape eyebrowShape = AvatarEyebrowShape.Straight;
        public Color eyebrowColor = new Color(0.22f, 0.1f, 0.05f);
        public AvatarNoseShape noseShape;
        public AvatarMouthShape mouthShape;
        public AvatarHairStyle hairStyle = AvatarHairStyle.RoundBob;
        public Color hairColor = new Color(0.22f, 0.1f, 0.05f);
        public AvatarFacialHair facialHair;
        public Color facialHairColor = new Color(0.22f, 0.1f, 0.05f);
        public AvatarGlasses glasses;
        public Color glassesColor = new Color(0.08f, 0.08f, 0.1f);
        public AvatarHat hat;
        public Color hatColor = new Color(0.85f, 0.2f, 0.25f);
        public AvatarOutfit outfit;
        public Color outfitColor = new Color(0.25f, 0.62f, 1f);
        public Color outfitTrimColor = Color.white;
        public AvatarShoeStyle shoeStyle;
        public Color shoeColor = new Color(0.15f, 0.15f, 0.18f);
        public AvatarEarrings earrings;
        public Color earringsColor = new Color(1f, 0.84f, 0.2f);
        public AvatarNecklace necklace;
        public Color necklaceColor = new Color(1f, 0.84f, 0.2f);

        /// <summary>
        /// A shallow copy is independent here because every field is an enum, float, bool or Color
        /// struct. AvatarSaveService.Save stores such a clone, so later edits to the live
        /// appearance do not alter saved looks.
        /// </summary>
        public AvatarAppearance Clone() => (AvatarAppearance)MemberwiseClone();
    }

    /// <summary>
    /// One editable block or imported mesh in the world.
    /// </summary>
    [Serializable]
    public sealed class BuildPieceData
    {
        public string id;
        /// <summary>
        /// When blank, Resolve either infers a catalog id from modelSourcePath or falls back to a
        /// definition built from the other fields.
        /// </summary>
        public string definitionId;
        public BuildShape shape;
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 scale;
        public Color color;
        public GameBehavior behavior;
        public string textureId;
        public string modelSourcePath;
        public AvatarAppearance avatar;
        public string groupId;
        /// <summary>
        /// These lists start empty rather than null, so a piece without mesh edits can be iterated
        /// without null checks.
        /// </summary>
        public List<Vector3> editedVertices = new List<Vector3>();
        public List<int> editedTriangles = new List<int>();
        public List<Vector2> editedUVs = new List<Vector2>();
        public List<Color> editedColors = new List<Color>();
        public List<MeshEditOperation> meshEdits = new List<MeshEditOperation>();
        /// <summary>
        /// Resolve copies this straight into the definition, even for catalog objects, so each
        /// piece keeps its own collider choice.
        /// </summary>
        public ObjectColliderMode colliderMode;
    }
}
