// Stand-in for Unity Lobby (Unity.Services.Lobbies): the lobbies are kept in one file in the services folder; as with Lobby, a lobby whose host has not pinged it for 30 seconds is not listed or joined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;
using UnityEngine.StandIn;

namespace Unity.Services.Lobbies
{
    public class LobbyServiceException : RequestFailedException
    {
        public LobbyServiceException(string message) : base(message) { }
    }

    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default);
        Task<QueryResponse> QueryLobbiesAsync();
        Task<Lobby> JoinLobbyByIdAsync(string lobbyId);
        Task RemovePlayerAsync(string lobbyId, string playerId);
        Task DeleteLobbyAsync(string lobbyId);
        Task SendHeartbeatPingAsync(string id);
    }

    public static class LobbyService
    {
        public static ILobbyService Instance { get; } = new FolderLobbies();
    }

    /// <summary>The player is read when the call is made, as the signed-in player is by the real service.</summary>
    sealed class FolderLobbies : ILobbyService
    {
        const string File = "lobbies.json";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        static string Player() => AuthenticationService.Instance.PlayerId ?? throw new LobbyServiceException("The player is not signed in.");

        static bool Live(JToken entry) => DateTime.UtcNow - (DateTime)entry["heartbeat"] < Timeout;

        static Task<T> Change<T>(Func<JObject, T> change) => Task.Run(() => ServicesFolder.Change(File, change));

        static JObject Find(JObject lobbies, string id) => lobbies[id] as JObject ?? throw new LobbyServiceException("Lobby not found.");

        /// <summary>
        /// maxPlayers is taken without a range check here; Lobby rejects values outside its allowed
        /// range.
        /// </summary>
        public async Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default)
        {
            string player = Player();
            var lobby = new Lobby
            {
                Id = Guid.NewGuid().ToString("N"), Name = lobbyName, MaxPlayers = maxPlayers, IsPrivate = options?.IsPrivate ?? false,
                Players = new List<Player> { new Player { Id = player } }, Data = options?.Data ?? new Dictionary<string, DataObject>()
            };
            return await Change(lobbies =>
            {
                var entry = JObject.FromObject(lobby);
                entry["heartbeat"] = DateTime.UtcNow;
                lobbies[lobby.Id] = entry;
                return lobby;
            });
        }

        public async Task<QueryResponse> QueryLobbiesAsync()
        {
            Player();
            return await Task.Run(() => new QueryResponse
            {
                Results = ServicesFolder.Read(File).Properties().Select(p => p.Value).Where(e => Live(e) && !(bool)e["IsPrivate"]).Select(e => e.ToObject<Lobby>()).ToList()
            });
        }

        public async Task<Lobby> JoinLobbyByIdAsync(string lobbyId)
        {
            string player = Player();
            return await Change(lobbies =>
            {
                JObject entry = Find(lobbies, lobbyId);
                if (!Live(entry)) throw new LobbyServiceException("Lobby not found.");
                var players = (JArray)entry["Players"];
                if (!players.Any(p => (string)p["Id"] == player))
                {
                    if (players.Count >= (int)entry["MaxPlayers"]) throw new LobbyServiceException("The lobby is full.");
                    players.Add(JObject.FromObject(new Player { Id = player }));
                }
                return entry.ToObject<Lobby>();
            });
        }

        /// <summary>
        /// Any signed-in player can remove anyone here, and a player not in the lobby is skipped;
        /// Lobby lets only the host remove other players.
        /// </summary>
        public async Task RemovePlayerAsync(string lobbyId, string playerId)
        {
            Player();
            await Change(lobbies =>
            {
                foreach (JToken p in ((JArray)Find(lobbies, lobbyId)["Players"]).Where(p => (string)p["Id"] == playerId).ToList()) p.Remove();
                return true;
            });
        }

        /// <summary>
        /// Any signed-in player can delete here, and an unknown id passes silently; Lobby requires
        /// the host and reports a missing lobby.
        /// </summary>
        public async Task DeleteLobbyAsync(string lobbyId)
        {
            Player();
            await Change(lobbies => lobbies.Remove(lobbyId));
        }

        /// <summary>
        /// Any signed-in player can ping here; Lobby accepts heartbeats only from the host.
        /// </summary>
        public async Task SendHeartbeatPingAsync(string id)
        {
            Player();
            await Change(lobbies => Find(lobbies, id)["heartbeat"] = DateTime.UtcNow);
        }
    }
}

namespace Unity.Services.Lobbies.Models
{
    public class Lobby
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public List<Player> Players { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class Player
    {
        public string Id { get; set; }
    }

    /// <summary>The game keeps only public data in its lobbies, so visibility is kept but not applied.</summary>
    public class DataObject
    {
        public enum VisibilityOptions { Public }
        public DataObject(VisibilityOptions visibility, string value = default) { Visibility = visibility; Value = value; }
        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class QueryResponse
    {
        public List<Lobby> Results { get; set; }
    }
}
