using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorreTor.World
{
    /// <summary>
    /// A whole world as saved, shared in a session or published to the cloud (JsonUtility).
    /// </summary>
    [Serializable]
    public sealed class WorldData
    {
        public string id, worldName, description, category, creator, savedAt;
        /// <summary>
        /// Older saves hold only worldSize; 0 in width/depth means fall back to it.
        /// </summary>
        public float worldSize, worldWidth, worldDepth;
        public Vector3 groundCenter;
        public GroundStyle groundStyle;
        public WorldVisibility visibility;
        public Vector3 cameraFocus;
        public float cameraYaw, cameraPitch, cameraDistance;
        public EnvironmentSettings environment;
        /// <summary>
        /// Initialised because captures add to them right after the object initialiser.
        /// </summary>
        public List<BuildPieceData> pieces = new List<BuildPieceData>();
        public List<GameLogicNode> logicNodes = new List<GameLogicNode>();
        /// <summary>
        /// Stamped from the saving or publishing identity.
        /// </summary>
        public string ownerIdentityId, ownerProvider;
    }
}
