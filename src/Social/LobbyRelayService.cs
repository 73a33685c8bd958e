using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorreTor.World;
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

    /// <summary>
    /// PLAY TOGETHER. A hosted session is a Relay allocation whose join code sits in a public Lobby
    /// beside the world's name; players reach the host through Unity Transport, and the host passes
    /// every packet on to the others, so chat, worlds and avatars reach everyone in the session.
    ///
    /// Host and Join are called from OnGUI and must answer at once, so they only start the work; the
    /// service calls are awaited on the main loop and report through Status, the one line the tab
    /// shows. Nothing else pumps the transport, so Update does.
    /// </summary>
    public sealed class RelayMultiplayerService : MonoBehaviour
    {
        const int MaxPlayers = 8;
        // World bytes per packet: as Base64 inside the packet's JSON this stays under one Transport
        // message (1400 bytes), and a multi-byte character split between pieces is joined again.
        const int PieceBytes = 900;
        const string JoinCodeKey = "joinCode", WorldNameKey = "worldName";
        // Relay and Lobby serve only a signed-in player, and the game's one sign-in to the services is
        // the cloud account.
        const string SignInFirst = "Sign in to your cloud account (Explore → Cloud) to play together.";

        SandboxController sandbox;
        NetworkDriver driver;
        // The host's players; for a joining player, its one link to the host.
        readonly List<NetworkConnection> connections = new List<NetworkConnection>();
        readonly Dictionary<string, string[]> pieces = new Dictionary<string, string[]>();
        readonly Dictionary<string, (GameObject marker, float seenAt)> avatars = new Dictionary<string, (GameObject, float)>();
        // Tells players apart when their display names are the same.
        readonly string playerKey = Guid.NewGuid().ToString("N");
        string lobbyId, lobbyPlayerId, joinCode;
        bool hosting, busy;
        int sentVersion, hostPlayerCount;
        float nextPosition, nextSync, nextHeartbeat;

        public string Status { get; private set; } = "Not in a session. HOST one, or JOIN with a code.";
        public string PlayerName { get; set; } = "Builder";
        /// <summary>True while hosting too: LEAVE and SEND depend on it.</summary>
        public bool IsConnected { get; private set; }
        public int PlayerCount => !IsConnected ? 0 : hosting ? connections.Count + 1 : hostPlayerCount;
        public List<LobbyInfo> PublicLobbies { get; } = new List<LobbyInfo>();
        public List<ChatMessage> SessionMessages { get; } = new List<ChatMessage>();

        public void Initialize(SandboxController sandbox) => this.sandbox = sandbox;

        string Refusal() => !CloudWorldService.IsSignedIn ? SignInFirst : busy ? "A session is already starting." : IsConnected ? "Leave the current session first." : null;

        public bool Host(out string message)
        {
            message = Refusal();
            if (message != null) return false;
            HostAsync();
            return true;
        }

        public bool Join(string joinCode, out string message)
        {
            message = string.IsNullOrWhiteSpace(joinCode) ? "Enter the host's join code first." : Refusal();
            if (message != null) return false;
            JoinAsync(joinCode.Trim().ToUpperInvariant(), null);
            return true;
        }

        /// <summary>The list's JOIN has no message of its own, so a refusal goes to Status.</summary>
        public void JoinLobby(LobbyInfo lobby)
        {
            string refusal = Refusal();
            if (refusal != null) Status = refusal;
            else JoinAsync(null, lobby.LobbyId);
        }

        public void StopSession()
        {
            Close();
            Status = "Left the session.";
        }

        void OnDestroy() => Close();

        /// <summary>The lobby is made last, so a session that fails to start is never listed.</summary>
        async void HostAsync()
        {
            busy = true;
            Status = "Starting a session…";
            try
            {
                Allocation allocation = await RelayService.Instance.CreateAllocationAsync(MaxPlayers - 1);
                string code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
                var relay = new RelayServerData(allocation, "udp");
                if (!StartDriver(ref relay) || driver.Listen() != 0) throw new InvalidOperationException("the session's port could not be opened.");
                string world = sandbox.CurrentWorldName;
                Lobby lobby = await LobbyService.Instance.CreateLobbyAsync(PlayerName + "'s session", MaxPlayers, new CreateLobbyOptions
                {
                    IsPrivate = false,
                    Data = new Dictionary<string, DataObject> { [JoinCodeKey] = new DataObject(DataObject.VisibilityOptions.Public, code), [WorldNameKey] = new DataObject(DataObject.VisibilityOptions.Public, world) }
                });
                lobbyId = lobby.Id;
                joinCode = code;
                hosting = IsConnected = true;
                busy = false;
                sentVersion = sandbox.WorldVersion;
                nextHeartbeat = Time.unscaledTime + 15f;
                Status = $"Hosting {world} — join code {code}";
            }
            catch (Exception e) { Close(); Status = "Could not host: " + e.Message; }
        }

        /// <summary>
        /// From the list, the lobby gives the join code; by code, the player also takes a place in the
        /// lobby that carries it, so the public list counts them. Connected comes later, from Update.
        /// </summary>
        async void JoinAsync(string code, string listedLobbyId)
        {
            busy = true;
            Status = "Joining the session…";
            try
            {
                lobbyPlayerId = CloudWorldService.CloudPlayerId;
                if (listedLobbyId != null)
                {
                    Lobby lobby = await LobbyService.Instance.JoinLobbyByIdAsync(listedLobbyId);
                    lobbyId = lobby.Id;
                    code = lobby.Data[JoinCodeKey].Value;
                }
                JoinAllocation allocation = await RelayService.Instance.JoinAllocationAsync(code);
                if (lobbyId == null)
                {
                    Lobby carrying = (await LobbyService.Instance.QueryLobbiesAsync()).Results.FirstOrDefault(l => l.Data[JoinCodeKey].Value == code);
                    if (carrying != null) lobbyId = (await LobbyService.Instance.JoinLobbyByIdAsync(carrying.Id)).Id;
                }
                var relay = new RelayServerData(allocation, "udp");
                if (!StartDriver(ref relay)) throw new InvalidOperationException("no port is free for the connection.");
                connections.Add(driver.Connect(relay.Endpoint));
                joinCode = code;
                Status = $"Connecting to session {code}…";
            }
            catch (Exception e) { Close(); Status = "Could not join: " + e.Message; }
        }

        bool StartDriver(ref RelayServerData relay)
        {
            var settings = new NetworkSettings();
            settings.WithRelayParameters(ref relay);
            driver = NetworkDriver.Create(settings);
            return driver.Bind(NetworkEndpoint.AnyIpv4) == 0;
        }

        /// <summary>Ends whatever part of a session exists; the lobby is left in the background, as leaving must not wait.</summary>
        void Close()
        {
            if (driver.IsCreated)
            {
                foreach (NetworkConnection connection in connections) driver.Disconnect(connection);
                driver.ScheduleUpdate().Complete();
                driver.Dispose();
            }
            connections.Clear();
            if (lobbyId != null) LeaveLobby(lobbyId, hosting, lobbyPlayerId);
            lobbyId = null;
            hosting = IsConnected = busy = false;
            foreach (var avatar in avatars.Values) Destroy(avatar.marker);
            avatars.Clear();
            pieces.Clear();
        }

        static async void LeaveLobby(string id, bool host, string player)
        {
            try
            {
                if (host) await LobbyService.Instance.DeleteLobbyAsync(id);
                else await LobbyService.Instance.RemovePlayerAsync(id, player);
            }
            catch (Exception e) { Debug.LogWarning("Could not leave the lobby: " + e.Message); }
        }

        public async void RefreshLobbies()
        {
            if (!CloudWorldService.IsSignedIn) { Status = SignInFirst; return; }
            try
            {
                QueryResponse found = await LobbyService.Instance.QueryLobbiesAsync();
                PublicLobbies.Clear();
                PublicLobbies.AddRange(found.Results.Select(l => new LobbyInfo { LobbyId = l.Id, Name = l.Name, WorldName = l.Data[WorldNameKey].Value, PlayerCount = l.Players.Count, MaxPlayers = l.MaxPlayers }));
            }
            catch (Exception e) { Status = "Could not list public games: " + e.Message; }
        }

        public void SendChat(string text)
        {
            if (!IsConnected || string.IsNullOrWhiteSpace(text)) return;
            SessionMessages.Add(new ChatMessage { sender = PlayerName, text = text });
            Send(new RelayPacket { type = "chat", user = PlayerName, text = text });
        }

        /// <summary>Everyone in the session loads the sender's world; the chat says whose it is.</summary>
        public bool SendInvite(string worldName)
        {
            if (!IsConnected) return false;
            SendWorld("invite", sandbox.ExportSessionWorld());
            SendChat($"Invited everyone to {worldName}.");
            return true;
        }

        void Update()
        {
            if (!driver.IsCreated) return;
            driver.ScheduleUpdate().Complete();
            if (hosting)
            {
                int before = connections.Count;
                NetworkConnection incoming;
                while ((incoming = driver.Accept()).IsCreated) connections.Add(incoming);
                if (connections.Count != before) SendPlayerCount();
            }
            NetworkEvent.Type type;
            while (driver.IsCreated && (type = driver.PopEvent(out NetworkConnection from, out DataStreamReader stream)) != NetworkEvent.Type.Empty)
            {
                if (type == NetworkEvent.Type.Connect)
                {
                    IsConnected = true;
                    busy = false;
                    // At least the host and this player, until the host's count arrives.
                    hostPlayerCount = 2;
                    sentVersion = sandbox.WorldVersion;
                    Status = $"In session {joinCode}.";
                }
                else if (type == NetworkEvent.Type.Disconnect)
                {
                    if (hosting) { connections.Remove(from); SendPlayerCount(); continue; }
                    bool wasConnected = IsConnected;
                    // A host that ends its session deletes its lobby itself.
                    if (wasConnected) lobbyId = null;
                    Close();
                    Status = wasConnected ? "The host ended the session." : $"The host of session {joinCode} could not be reached.";
                }
                else if (type == NetworkEvent.Type.Data)
                {
                    using var bytes = new NativeArray<byte>(stream.Length, Allocator.Temp);
                    stream.ReadBytes(bytes);
                    byte[] datagram = bytes.ToArray();
                    // The others know only the host, so the host passes each packet on.
                    if (hosting) foreach (NetworkConnection other in connections) if (other != from) SendBytes(other, datagram);
                    Receive(JsonUtility.FromJson<RelayPacket>(Encoding.UTF8.GetString(datagram)));
                }
            }
            if (!IsConnected) return;

            float now = Time.unscaledTime;
            // Live edits: a change to this player's world goes to the others, at most four times a second.
            if (sandbox.WorldVersion != sentVersion && now >= nextSync)
            {
                sentVersion = sandbox.WorldVersion;
                nextSync = now + 0.25f;
                SendWorld("sync", sandbox.ExportSessionWorld());
            }
            // The position goes out ten times a second even when still: it keeps this player's marker alive on the others.
            if (now >= nextPosition)
            {
                nextPosition = now + 0.1f;
                Vector3 at = sandbox.LocalPlayerPosition;
                Send(new RelayPacket { type = "pos", user = PlayerName, text = playerKey, x = at.x, y = at.y, z = at.z });
            }
            // A player not heard from for three seconds has gone, so its marker goes too.
            foreach (string gone in avatars.Where(a => now - a.Value.seenAt > 3f).Select(a => a.Key).ToList())
            {
                Destroy(avatars[gone].marker);
                avatars.Remove(gone);
            }
            // Lobby drops a lobby its host has not pinged for 30 seconds.
            if (hosting && now >= nextHeartbeat)
            {
                nextHeartbeat = now + 15f;
                Heartbeat(lobbyId);
            }
        }

        static async void Heartbeat(string id)
        {
            try { await LobbyService.Instance.SendHeartbeatPingAsync(id); }
            catch (Exception e) { Debug.LogWarning("Lobby heartbeat failed: " + e.Message); }
        }

        void Receive(RelayPacket packet)
        {
            switch (packet?.type)
            {
                case "chat": SessionMessages.Add(new ChatMessage { sender = packet.user, text = packet.text }); break;
                case "players": hostPlayerCount = (int)packet.x; break;
                case "pos": ShowAvatar(packet); break;
                case "invite": case "sync": ReceivePiece(packet); break;
            }
        }

        void SendPlayerCount() => Send(new RelayPacket { type = "players", x = connections.Count + 1 });

        void Send(RelayPacket packet)
        {
            byte[] datagram = Encoding.UTF8.GetBytes(JsonUtility.ToJson(packet));
            foreach (NetworkConnection connection in connections) SendBytes(connection, datagram);
        }

        void SendBytes(NetworkConnection connection, byte[] datagram)
        {
            if (driver.BeginSend(connection, out DataStreamWriter writer) != 0) return;
            using var bytes = new NativeArray<byte>(datagram, Allocator.Temp);
            writer.WriteBytes(bytes);
            driver.EndSend(writer);
        }

        /// <summary>A world: its UTF-8 bytes in numbered pieces (x = index, y = count), tagged with the sender's key.</summary>
        void SendWorld(string kind, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            int count = Math.Max(1, (bytes.Length + PieceBytes - 1) / PieceBytes);
            for (int i = 0; i < count; i++)
                Send(new RelayPacket { type = kind, user = PlayerName, text = playerKey, world = Convert.ToBase64String(bytes, i * PieceBytes, Math.Min(PieceBytes, bytes.Length - i * PieceBytes)), x = i, y = count });
        }

        /// <summary>Pieces gather per sender and kind; a piece already held, or another count, starts a new world.</summary>
        void ReceivePiece(RelayPacket packet)
        {
            string key = packet.text + packet.type;
            int index = (int)packet.x, count = (int)packet.y;
            if (!pieces.TryGetValue(key, out string[] parts) || parts.Length != count || parts[index] != null) pieces[key] = parts = new string[count];
            parts[index] = packet.world;
            if (parts.Any(part => part == null)) return;
            pieces.Remove(key);
            string json = Encoding.UTF8.GetString(parts.SelectMany(Convert.FromBase64String).ToArray());
            if (packet.type == "invite") sandbox.ImportSessionWorld(json);
            else sandbox.ApplyRemoteWorldSync(json);
            // Loading someone else's world is not an edit of this player's, so it is not sent back.
            sentVersion = sandbox.WorldVersion;
        }

        void ShowAvatar(RelayPacket packet)
        {
            if (!avatars.TryGetValue(packet.text, out var avatar) || avatar.marker == null)
            {
                avatar.marker = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // The marker only shows where the other player is: it must not take this player's clicks.
                Destroy(avatar.marker.GetComponent<Collider>());
            }
            avatar.marker.name = "Remote Player: " + packet.user;
            avatar.marker.transform.position = new Vector3(packet.x, packet.y, packet.z);
            avatars[packet.text] = (avatar.marker, Time.unscaledTime);
        }
    }
}
