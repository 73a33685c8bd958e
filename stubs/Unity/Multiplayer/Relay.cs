// Stand-in for Unity Relay (Unity.Services.Relay): an allocation names a free UDP port on 127.0.0.1, and its join code is kept in the services folder, so another player on this machine finds it.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay.Models;
using UnityEngine.StandIn;

namespace Unity.Services.Relay
{
    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new LoopbackRelay();
    }

    sealed class LoopbackRelay : IRelayService
    {
        const string File = "relay.json", Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly ConcurrentDictionary<Guid, RelayServer> allocations = new ConcurrentDictionary<Guid, RelayServer>();

        static void RequireSignIn()
        {
            if (!AuthenticationService.Instance.IsSignedIn) throw new RelayServiceException("The player is not signed in.");
        }

        /// <summary>The port is the system's pick of a free one; the hosting player's driver binds it.</summary>
        public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
        {
            // maxConnections and region are ignored here, whereas Relay checks the connection
            // limit and allocates in the chosen region.
            RequireSignIn();
            return await Task.Run(() =>
            {
                using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var allocation = new Allocation { AllocationId = Guid.NewGuid(), RelayServer = new RelayServer { IpV4 = "127.0.0.1", Port = ((IPEndPoint)probe.LocalEndPoint).Port } };
                allocations[allocation.AllocationId] = allocation.RelayServer;
                return allocation;
            });
        }

        public async Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            RequireSignIn();
            if (!allocations.TryGetValue(allocationId, out RelayServer server)) throw new RelayServiceException("Allocation not found.");
            return await Task.Run(() => ServicesFolder.Change(File, codes =>
            {
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray());
                while (codes[code] != null);
                codes[code] = new JObject { ["ip"] = server.IpV4, ["port"] = server.Port };
                return code;
            }));
        }

        /// <summary>Codes are matched without case, as the service does.</summary>
        public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            RequireSignIn();
            return await Task.Run(() =>
            {
                JObject entry = ServicesFolder.Read(File)[joinCode.Trim().ToUpperInvariant()] as JObject ?? throw new RelayServiceException("Join code not found.");
                return new JoinAllocation { RelayServer = new RelayServer { IpV4 = (string)entry["ip"], Port = (int)entry["port"] } };
            });
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class RelayServer
    {
        public string IpV4 { get; set; }
        public int Port { get; set; }
    }

    public class Allocation
    {
        public Guid AllocationId { get; set; }
        public RelayServer RelayServer { get; set; }
    }

    /// <summary>
    /// Only the server address is filled in; Relay's join allocation also carries its own id, key
    /// and connection data.
    /// </summary>
    public class JoinAllocation
    {
        public RelayServer RelayServer { get; set; }
    }
}
