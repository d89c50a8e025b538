/*
 * Gives the War Council a link through Unity Relay, after an anonymous sign-in. The host opens an
 * allocation, and a background loop accepts joiners. Joiners connect to the relay endpoint over
 * TCP. Each peer gets one thread that sends from a bounded queue and one thread that reads
 * length-prefixed frames into a shared concurrent queue. Update drains that queue on the main
 * thread and raises the events there. Every queued item carries the link generation that was
 * current when its link opened. Leave bumps the generation, so Update skips items left over from
 * an earlier link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// The War Council's link: signs in, hosts or joins a Relay allocation, and carries each message reliably and in
    /// order per peer. The host is peer 0 for joiners; joiners are peers 1, 2, 3 for the host. Events are raised on the
    /// main thread, from Update.
    /// </summary>
    public sealed class RelaySession : MonoBehaviour
    {
        /// <summary>
        /// Sets the number of joiners asked of the Relay allocation. Update also uses it to turn
        /// away extra joiners.
        /// </summary>
        private const int MaxJoiners = 3;
        /// <summary>
        /// Caps each peer's pending sends. SendBatchToPeer rejects a whole batch that would exceed
        /// this cap, so Add never blocks the caller.
        /// </summary>
        private const int MaxQueuedMessages = 256;
        /// <summary>
        /// Payloads over 1 MiB are refused when sent. A frame header over this size ends the read
        /// loop, which drops that peer.
        /// </summary>
        private const int MaxMessageBytes = 1 << 20;
        private const int ConnectTimeoutMs = 10000;

        private sealed class Peer
        {
            public int Id;
            public TcpClient Client;
            public NetworkStream Stream;
            public readonly BlockingCollection<byte[]> Outgoing = new BlockingCollection<byte[]>(MaxQueuedMessages);
        }

        private enum LinkEvent { Data, Disconnected }

        private readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Filled by the reader threads and drained only by Update. The generation tag lets Update
        /// ignore data and disconnects from links that Leave already tore down.
        /// </summary>
        private readonly ConcurrentQueue<(int generation, LinkEvent kind, int peer, byte[] data)> incoming =
            new ConcurrentQueue<(int, LinkEvent, int, byte[])>();
        private readonly ConcurrentQueue<(int generation, TcpClient client)> accepted = new ConcurrentQueue<(int, TcpClient)>();
        private TcpListener listener;
        private int generation;
        /// <summary>
        /// Joiner ids start at 1 and only go up, so a joiner that drops does not free its id until
        /// Leave resets the counter.
        /// </summary>
        private int nextPeer = 1;
        /// <summary>
        /// A value of -1 means there is no earlier connected frame to measure a gap from.
        /// </summary>
        private float lastPump = -1f;

        public event Action<int, byte[]> MessageReceived;
        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;

        public bool IsHost { get; private set; }
        public bool IsConnected { get; private set; }
        public bool IsBusy { get; private set; }
        public string JoinCode { get; private set; } = "";
        /// <summary>
        /// The longest real time between two connected Update calls. It is reset to 0 when each
        /// host or join attempt finishes.
        /// </summary>
        public float MaximumTransportGap { get; private set; }

        public async Task StartHostAsync(string name)
        {
            if (IsBusy) throw new InvalidOperationException("Relay is already connecting.");
            // Tears down any earlier link before starting, so old peers and queued events do not
            // carry over.
            Leave();
            IsBusy = true;
            try
            {
                await SignIn();
                var allocation = await RelayService.Instance.CreateAllocationAsync(MaxJoiners);
                string code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
                var bound = new TcpListener(IPAddress.Parse(allocation.RelayServer.IpV4), allocation.RelayServer.Port);
                bound.Start();
                listener = bound;
                IsHost = IsConnected = true;
                JoinCode = code;
                // Captures the generation that Leave set, so the accepted clients are tagged with
                // this link.
                int link = generation;
                _ = Task.Run(() => AcceptLoop(bound, link));
            }
            catch (Exception exception) when (!(exception is RelayServiceException))
            {
                Leave();
                throw new Exception("Could not open a Relay allocation: " + exception.Message, exception);
            }
            finally { IsBusy = false; MaximumTransportGap = 0f; lastPump = -1f; }
        }

        public async Task JoinAsync(string code, string name)
        {
            if (IsBusy) throw new InvalidOperationException("Relay is already connecting.");
            Leave();
            IsBusy = true;
            try
            {
                await SignIn();
                var allocation = await RelayService.Instance.JoinAllocationAsync(code);
                var client = new TcpClient { NoDelay = true };
                Task connect = client.ConnectAsync(IPAddress.Parse(allocation.RelayServer.IpV4), allocation.RelayServer.Port);
                // Races the connect against a 10-second delay. If the delay wins, the client is
                // disposed and a timeout is thrown.
                if (await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)) != connect)
                {
                    client.Dispose();
                    throw new TimeoutException("the host did not answer in time.");
                }
                // Awaits the connect itself, so a failed connect raises its exception here.
                await connect;
                JoinCode = code.Trim().ToUpperInvariant();
                IsHost = false; IsConnected = true;
                // A joiner always sees the host as peer 0.
                Open(0, client, generation);
            }
            catch (RelayServiceException) { Leave(); throw; }
            catch (Exception exception)
            {
                Leave();
                throw new Exception("Could not reach the War Council: " + exception.Message, exception);
            }
            finally { IsBusy = false; MaximumTransportGap = 0f; lastPump = -1f; }
        }

        private static async Task SignIn()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized) await UnityServices.InitializeAsync();
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        public bool SendToPeer(int peer, byte[] payload)
        {
            // A single payload is size-checked and then sent as a one-part batch, so the queue
            // limit applies the same way.
            return payload != null && payload.Length <= MaxMessageBytes && SendBatchToPeer(peer, new List<byte[]> { payload });
        }

        /// <summary>All parts are queued, or none.</summary>
        public bool SendBatchToPeer(int peer, List<byte[]> parts)
        {
            if (!IsConnected || parts == null || !peers.TryGetValue(peer, out var link)) return false;
            // The lock makes the capacity check and the adds atomic against other senders. Each
            // part is cloned, so changing the caller's array later cannot alter the queued bytes.
            lock (link.Outgoing)
            {
                if (link.Outgoing.IsAddingCompleted || link.Outgoing.Count + parts.Count > MaxQueuedMessages) return false;
                foreach (var part in parts) link.Outgoing.Add((byte[])part.Clone());
            }
            return true;
        }

        public void Leave()
        {
            // Bumping the generation marks every queued event and accepted client from this link
            // as stale. Stopping the listener makes the pending accept throw, which ends
            // AcceptLoop.
            generation++;
            listener?.Stop(); listener = null;
            foreach (var peer in peers.Values) Close(peer);
            peers.Clear();
            while (incoming.TryDequeue(out _)) { }
            IsHost = IsConnected = false;
            JoinCode = "";
            nextPeer = 1;
        }

        /// <summary>
        /// Runs on the thread pool and only enqueues clients. Update does the opening, so peers
        /// stays on the main thread.
        /// </summary>
        private async Task AcceptLoop(TcpListener bound, int link)
        {
            while (true)
            {
                TcpClient client;
                try { client = await bound.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                accepted.Enqueue((link, client));
            }
        }

        private void Open(int id, TcpClient client, int link)
        {
            var peer = new Peer { Id = id, Client = client, Stream = client.GetStream() };
            peers[id] = peer;
            new Thread(() => WriteLoop(peer)) { IsBackground = true, Name = "Relay send " + id }.Start();
            new Thread(() => ReadLoop(peer, link)) { IsBackground = true, Name = "Relay receive " + id }.Start();
        }

        private static void Close(Peer peer)
        {
            // CompleteAdding lets WriteLoop's enumeration end. Closing the client makes the
            // blocked read in ReadLoop fail, so ReadLoop then posts Disconnected.
            peer.Outgoing.CompleteAdding();
            try { peer.Client.Close(); } catch (Exception) { }
        }

        private static void WriteLoop(Peer peer)
        {
            try
            {
                foreach (var payload in peer.Outgoing.GetConsumingEnumerable())
                {
                    // Each frame is a 4-byte length in BitConverter byte order, followed by the
                    // payload. ReadLoop decodes the header the same way.
                    peer.Stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                    peer.Stream.Write(payload, 0, payload.Length);
                }
            }
            catch (Exception) { try { peer.Client.Close(); } catch (Exception) { } }
        }

        /// <summary>
        /// Any end of the stream, read error or out-of-range length leaves the loop. Exactly one
        /// Disconnected item is posted afterwards.
        /// </summary>
        private void ReadLoop(Peer peer, int link)
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    if (!ReadExactly(peer.Stream, header)) break;
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 0 || length > MaxMessageBytes) break;
                    var payload = new byte[length];
                    if (!ReadExactly(peer.Stream, payload)) break;
                    incoming.Enqueue((link, LinkEvent.Data, peer.Id, payload));
                }
            }
            catch (Exception) { }
            incoming.Enqueue((link, LinkEvent.Disconnected, peer.Id, null));
        }

        private static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                // Read may return fewer bytes than asked for, so the loop keeps filling. A zero
                // return means the remote side closed. A zero-length buffer returns true at once.
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            if (IsConnected && lastPump >= 0f) MaximumTransportGap = Mathf.Max(MaximumTransportGap, now - lastPump);
            lastPump = IsConnected ? now : -1f;
            while (accepted.TryDequeue(out var joiner))
            {
                // Turns away clients from an old generation, or beyond three peers, by closing
                // them.
                if (joiner.generation != generation || peers.Count >= MaxJoiners) { joiner.client.Close(); continue; }
                Open(nextPeer, joiner.client, generation);
                PeerConnected?.Invoke(nextPeer++);
            }
            while (incoming.TryDequeue(out var item))
            {
                if (item.generation != generation) continue;
                switch (item.kind)
                {
                    case LinkEvent.Data:
                        // Drops data from a peer that was already removed by an earlier
                        // Disconnected item.
                        if (peers.ContainsKey(item.peer)) MessageReceived?.Invoke(item.peer, item.data);
                        break;
                    case LinkEvent.Disconnected:
                        if (!peers.TryGetValue(item.peer, out var gone)) break;
                        Close(gone); peers.Remove(item.peer);
                        // A joiner's only link is the host, so losing it ends the connection. The
                        // host stays connected to the remaining joiners.
                        if (!IsHost) IsConnected = false;
                        PeerDisconnected?.Invoke(item.peer);
                        break;
                }
                // If a handler called Leave or started a new link, the generation has changed, so
                // dispatching stops for this frame.
                if (item.generation != generation) break;
            }
        }

        private void OnDestroy() { Leave(); }
    }
}
