using System;
using UnityEngine;

using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport;
using Unity.Collections;

namespace TorreTor.Social
{
    /// <summary>
    /// A plain data holder for listing lobbies. Counts are copied values and are not kept in sync
    /// with the lobby.
    /// </summary>
    public sealed class LobbyInfo
    {
        public string LobbyId;
        public string Name;
        public string WorldName;
        public int    PlayerCount;
        public int    MaxPlayers;
    }

    /// <summary>
    /// Serializable so JsonUtility can write these public fields. Unused fields in a packet keep
    /// their defaults.
    /// </summary>
    [Serializable]
    internal sealed class RelayPacket
    {
        public string type;
        public string user;
        public string text;
        public string world;
        public float  x, y, z;
    }
}
