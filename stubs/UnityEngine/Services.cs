// Stand-in for the Unity Gaming Services that RelaySession calls: Core, Authentication and Relay.
// Relay allocations are served on this machine: an allocation is a free TCP port on the address of the setting
// VALEGUARD_RELAY_ADDRESS (default the loopback, 127.0.0.1), and its six-letter join code carries that port, so a
// host and its joiners can run as separate players on one machine. Sign-in is anonymous and always succeeds.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Services.Relay.Models;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }
    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        /// <summary>
        /// Sets the state to Initialized at once without contacting any service, so it never fails
        /// here, unlike Unity, where initialization runs asynchronously and can throw.
        /// </summary>
        public static Task InitializeAsync() { State = ServicesInitializationState.Initialized; return Task.CompletedTask; }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }
    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new Anonymous();
        sealed class Anonymous : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }
            /// <summary>
            /// Once Core reports Initialized, this always succeeds without a network call and gives
            /// a new random player id on each call, whereas Unity's version contacts the
            /// authentication service and can fail.
            /// </summary>
            public Task SignInAnonymouslyAsync()
            {
                if (Core.UnityServices.State != Core.ServicesInitializationState.Initialized)
                    throw new InvalidOperationException("Unity Services are not initialized.");
                PlayerId = Guid.NewGuid().ToString("N");
                IsSignedIn = true;
                return Task.CompletedTask;
            }
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public sealed class RelayServer { public string IpV4; public int Port; }
    public sealed class Allocation { public Guid AllocationId; public RelayServer RelayServer; }
    public sealed class JoinAllocation { public Guid AllocationId; public RelayServer RelayServer; }
}

namespace Unity.Services.Relay
{
    public sealed class RelayServiceException : Exception { public RelayServiceException(string message) : base(message) { } }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new Loopback();

        sealed class Loopback : IRelayService
        {
            const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, int> ports = new System.Collections.Concurrent.ConcurrentDictionary<Guid, int>();

            static string Address => Environment.GetEnvironmentVariable("VALEGUARD_RELAY_ADDRESS") is { Length: > 0 } a ? a : IPAddress.Loopback.ToString();
            static void SignedIn()
            {
                if (!Authentication.AuthenticationService.Instance.IsSignedIn) throw new RelayServiceException("Relay requires a signed-in player.");
            }

            public Task<Allocation> CreateAllocationAsync(int maxConnections)
            {
                SignedIn();
                if (maxConnections < 1 || maxConnections > 100) throw new RelayServiceException("Relay allocations hold 1 to 100 connections.");
                var probe = new TcpListener(IPAddress.Parse(Address), 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var allocation = new Allocation { AllocationId = Guid.NewGuid(), RelayServer = new RelayServer { IpV4 = Address, Port = port } };
                ports[allocation.AllocationId] = port;
                return Task.FromResult(allocation);
            }

            /// <summary>
            /// Unlike Unity, which requires a signed-in player for Relay calls, this stub skips the
            /// sign-in check here and builds the code from the stored port alone.
            /// </summary>
            public Task<string> GetJoinCodeAsync(Guid allocationId)
            {
                if (!ports.TryGetValue(allocationId, out int port)) throw new RelayServiceException("Allocation not found.");
                int value = port << 10 | Check(port);
                char[] code = new char[6];
                for (int i = 5; i >= 0; i--) { code[i] = Alphabet[value & 31]; value >>= 5; }
                return Task.FromResult(new string(code));
            }

            public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
            {
                SignedIn();
                string code = (joinCode ?? "").Trim().ToUpperInvariant();
                int value = 0;
                foreach (char c in code)
                {
                    int digit = Alphabet.IndexOf(c);
                    if (digit < 0) { value = -1; break; }
                    value = value << 5 | digit;
                }
                int port = value >> 10;
                if (code.Length != 6 || value < 0 || port == 0 || (value & 1023) != Check(port))
                    throw new RelayServiceException("Join code not found. Check the code and try again.");
                return Task.FromResult(new JoinAllocation { AllocationId = Guid.NewGuid(), RelayServer = new RelayServer { IpV4 = Address, Port = port } });
            }

            static int Check(int port) => (port * 7919 + 613) % 1021;
        }
    }
}
