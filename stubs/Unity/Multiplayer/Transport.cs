// Stand-in for Unity Transport (Unity.Networking.Transport, .Relay): a driver whose messages are UDP datagrams on 127.0.0.1; the Relay server of a session is the hosting player's own socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay.Models;

namespace Unity.Jobs
{
    /// <summary>The driver's update runs at once here, so there is nothing left to wait for.</summary>
    public struct JobHandle { public void Complete() { } }
}

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint
    {
        internal IPEndPoint address;
        public static NetworkEndpoint AnyIpv4 => default;
    }

    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal int id;
        public bool IsCreated => id != 0;
        public bool Equals(NetworkConnection other) => id == other.id;
        public override bool Equals(object other) => other is NetworkConnection c && Equals(c);
        public override int GetHashCode() => id;
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.id == b.id;
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.id != b.id;
    }

    public struct NetworkEvent { public enum Type { Empty, Data, Connect, Disconnect } }

    public struct NetworkSettings { internal RelayServerData? relay; }

    /// <summary>
    /// One UDP socket on 127.0.0.1. Each datagram starts with its kind (connect request, accept, data,
    /// disconnect). A background reader queues what arrives, so nothing is lost while the game is
    /// between frames; ScheduleUpdate turns the queue into the driver's events.
    /// </summary>
    public struct NetworkDriver : IDisposable
    {
        const byte KindConnect = 0, KindAccept = 1, KindData = 2, KindClose = 3;
        // Unity Transport's limit for one message, and its connect timing (connectTimeoutMS, maxConnectAttempts).
        const int MaxMessageSize = 1400, MaxConnectAttempts = 60;
        const float ConnectTimeout = 1f;

        sealed class Link
        {
            internal Socket socket;
            internal RelayServerData? relay;
            internal bool listening, closed;
            internal int nextId, pending, attempts;
            internal float retryAt;
            internal readonly ConcurrentQueue<(IPEndPoint from, byte[] data)> inbox = new ConcurrentQueue<(IPEndPoint, byte[])>();
            internal readonly Dictionary<int, IPEndPoint> peers = new Dictionary<int, IPEndPoint>();
            internal readonly Queue<NetworkConnection> accepted = new Queue<NetworkConnection>();
            internal readonly Queue<(NetworkEvent.Type type, int id, byte[] data)> events = new Queue<(NetworkEvent.Type, int, byte[])>();
            internal void Send(IPEndPoint to, byte kind, byte[] body = null, int length = 0)
            {
                byte[] datagram = new byte[length + 1];
                datagram[0] = kind;
                if (body != null) Array.Copy(body, 0, datagram, 1, length);
                try { socket.SendTo(datagram, to); } catch (SocketException) { }
            }
        }

        Link link;

        public bool IsCreated => link != null && !link.closed;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { link = new Link { relay = settings.relay } };

        /// <summary>The host of a Relay session takes the Relay server's address; anyone else a free port.</summary>
        public int Bind(NetworkEndpoint endpoint)
        {
            Link l = link;
            l.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The endpoint argument is ignored: Unity Transport binds the given endpoint, but here
            // only the Relay role decides the address.
            try { l.socket.Bind(l.relay is { isHost: true } relay ? relay.Endpoint.address : new IPEndPoint(IPAddress.Loopback, 0)); }
            catch (SocketException) { return -1; }
            new Thread(() => Receive(l)) { IsBackground = true, Name = "Transport receive" }.Start();
            return 0;
        }

        static void Receive(Link l)
        {
            var buffer = new byte[65536];
            while (!l.closed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try { int n = l.socket.ReceiveFrom(buffer, ref from); l.inbox.Enqueue(((IPEndPoint)from, buffer[..n])); }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return; }
            }
        }

        public int Listen() { link.listening = true; return 0; }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            Link l = link;
            // Only one connection attempt is tracked. A second Connect before the first is
            // accepted stops retrying the first, while Unity Transport handles several.
            l.pending = ++l.nextId;
            l.peers[l.pending] = endpoint.address;
            l.attempts = 0;
            l.retryAt = 0f;
            ScheduleUpdate();
            return new NetworkConnection { id = l.pending };
        }

        /// <summary>
        /// No heartbeats or disconnect timeout are kept here, so a peer that vanishes without a
        /// close message stays connected; Unity Transport drops it after its disconnect timeout.
        /// </summary>
        public JobHandle ScheduleUpdate()
        {
            Link l = link;
            while (l.inbox.TryDequeue(out var d))
            {
                if (d.data.Length == 0) continue;
                int id = l.peers.FirstOrDefault(p => p.Value.Equals(d.from)).Key;
                switch (d.data[0])
                {
                    // A repeated request is answered again: the first answer may have been lost.
                    case KindConnect when l.listening:
                        if (id == 0) { l.peers[id = ++l.nextId] = d.from; l.accepted.Enqueue(new NetworkConnection { id = id }); }
                        l.Send(d.from, KindAccept);
                        break;
                    case KindAccept when id != 0 && id == l.pending:
                        l.pending = 0;
                        l.events.Enqueue((NetworkEvent.Type.Connect, id, null));
                        break;
                    case KindData when id != 0 && id != l.pending:
                        l.events.Enqueue((NetworkEvent.Type.Data, id, d.data[1..]));
                        break;
                    case KindClose when id != 0:
                        l.peers.Remove(id);
                        if (id == l.pending) l.pending = 0;
                        l.events.Enqueue((NetworkEvent.Type.Disconnect, id, null));
                        break;
                }
            }
            if (l.pending != 0 && UnityEngine.Time.unscaledTime >= l.retryAt)
            {
                if (++l.attempts > MaxConnectAttempts)
                {
                    l.peers.Remove(l.pending);
                    l.events.Enqueue((NetworkEvent.Type.Disconnect, l.pending, null));
                    l.pending = 0;
                }
                else
                {
                    l.retryAt = UnityEngine.Time.unscaledTime + ConnectTimeout;
                    l.Send(l.peers[l.pending], KindConnect);
                }
            }
            return default;
        }

        public NetworkConnection Accept() => link.accepted.Count > 0 ? link.accepted.Dequeue() : default;

        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader)
        {
            connection = default;
            reader = default;
            if (link.events.Count == 0) return NetworkEvent.Type.Empty;
            var e = link.events.Dequeue();
            connection = new NetworkConnection { id = e.id };
            reader = new DataStreamReader { data = e.data ?? Array.Empty<byte>() };
            return e.type;
        }

        /// <summary>0 when the connection can take a message, a negative error otherwise.</summary>
        public int BeginSend(NetworkConnection connection, out DataStreamWriter writer)
        {
            writer = new DataStreamWriter { buffer = new byte[MaxMessageSize], target = connection.id };
            return link.peers.ContainsKey(connection.id) && connection.id != link.pending ? 0 : -1;
        }

        public int EndSend(DataStreamWriter writer)
        {
            if (writer.failed || !link.peers.TryGetValue(writer.target, out IPEndPoint to)) return -1;
            link.Send(to, KindData, writer.buffer, writer.length);
            return writer.length;
        }

        public int Disconnect(NetworkConnection connection)
        {
            if (!link.peers.Remove(connection.id, out IPEndPoint to)) return -1;
            if (connection.id == link.pending) link.pending = 0;
            link.Send(to, KindClose);
            return 0;
        }

        public void Dispose()
        {
            if (link == null) return;
            link.closed = true;
            link.socket?.Dispose();
            link = null;
        }
    }
}

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where the session's Relay server is, and whether this player hosts it.</summary>
    public struct RelayServerData
    {
        public NetworkEndpoint Endpoint;
        internal bool isHost;
        /// <summary>
        /// connectionType is ignored: messages always go as plain UDP, without the DTLS that Unity
        /// Transport uses for "dtls".
        /// </summary>
        public RelayServerData(Allocation allocation, string connectionType) : this(allocation.RelayServer, true) { }
        public RelayServerData(JoinAllocation allocation, string connectionType) : this(allocation.RelayServer, false) { }
        RelayServerData(RelayServer server, bool host)
        {
            Endpoint = new NetworkEndpoint { address = new IPEndPoint(IPAddress.Parse(server.IpV4), server.Port) };
            isHost = host;
        }
    }

    public static class RelayParameterExtensions
    {
        public static ref NetworkSettings WithRelayParameters(ref this NetworkSettings settings, ref RelayServerData serverData)
        {
            settings.relay = serverData;
            return ref settings;
        }
    }
}
