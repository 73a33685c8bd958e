/*
 * Serializable settings for one game-logic graph node, linked to the next node by id; Clone is a
 * shallow copy, which is enough because every field is a value type or string.
 */
using System;
using UnityEngine;

namespace TorreTor.World
{
    [Serializable]
    public sealed class GameLogicNode
    {
        public string id;
        public GameLogicKind kind;
        public Vector2 canvasPosition;
        public string nextNodeId;

        public bool timerCountsDown = true;
        public float timerSeconds = 60f;
        public float projectileSpeed = 14f;
        public float projectileDelay = 0.45f;
        public float projectileSize = 0.28f;

        public GameLogicNode Clone() => (GameLogicNode)MemberwiseClone();
    }
}
