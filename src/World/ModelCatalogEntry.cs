using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// One entry of the model browser (SandboxController.ModelCatalog). The ResourcePath prefix
    /// says how the entry is placed; the flags and CityAsset match that prefix.
    /// </summary>
    public sealed class ModelCatalogEntry
    {
        public string Name, ResourcePath, Publisher, DefinitionId;
        public ModelCategory Category;
        public bool IsFirstParty, RandomizeYaw, IsRoadSplineTool, IsEffectPrefab;
        /// <summary>
        /// On by default, as AddResourceModelPiece's autoOrient; only models whose own axes are
        /// already right (the car, the T-rex) turn it off.
        /// </summary>
        public bool AutoOrient = true;
        public int PriceCrystals;
        public float TargetHeight;
        /// <summary>
        /// Used instead of auto-orienting; zero means no correction.
        /// </summary>
        public Vector3 RotationCorrection;
        public CityAsset? CityAsset;
    }
}
