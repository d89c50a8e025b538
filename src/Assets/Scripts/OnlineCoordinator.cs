/*
 * Runs a networked council game in which the host holds the authoritative council, battle and map,
 * and joiners send numbered commands that the host checks in Execute and answers with an ack or an
 * error. After a change the host exports a snapshot with State on the main thread and passes it to
 * a background task. That task serialises it to JSON, UTF-8 and Deflate, and SendState splits the
 * result into fragments that each peer receives as one batch. A joiner reassembles the fragments
 * in Assemble, decodes large enveloped states on a task, and applies them on the main thread
 * through ProcessMessage. Both tasks record wireGeneration when they start, so work that finishes
 * after a reset or a debug jump is dropped. Initialize must run before Host or Join, and Update
 * must run every frame to pump both tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Pritanor
{
    public sealed class OnlineCoordinator : MonoBehaviour
    {
    /// <summary>
    /// Starting battle pace; Host restores it, and joiners replace it with the normalised speed
    /// carried in each snapshot.
    /// </summary>
    public const float DefaultBattleSpeed = 2f;
    /// <summary>
    /// Incremented by ResetWireState and by a debug jump; an encode or decode whose recorded
    /// generation no longer matches is discarded when pumped.
    /// </summary>
    private int wireGeneration;
    /// <summary>
    /// The wireGeneration value captured when the current decode task was started.
    /// </summary>
    private int decodeGeneration;
    /// <summary>
    /// At most one decode runs at a time; payloads that arrive meanwhile wait in pendingDecode.
    /// </summary>
    private Task<DecodedState> decodeTask;
    /// <summary>
    /// Holds only the newest waiting payload; each one it replaces adds to CoalescedSnapshots.
    /// </summary>
    private byte[] pendingDecode;
    /// <summary>
    /// At most one encode runs at a time; newer snapshots wait in pendingEncode.
    /// </summary>
    private Task<SnapshotEncodingResult> encodeTask;
    /// <summary>
    /// Newest snapshot waiting to be encoded; a replaced one adds to CoalescedEncodes.
    /// </summary>
    private SessionMessage pendingEncode;
    /// <summary>
    /// The wireGeneration value captured by StartEncode for the running encode.
    /// </summary>
    private int encodeGeneration;
    /// <summary>
    /// Hash of a new GUID, so each campaign gets an unpredictable seed that can be any int,
    /// including a negative one.
    /// </summary>
    internal static int FreshCampaignSeed()
    {
        return Guid.NewGuid().GetHashCode();
    }

    /// <summary>Sends a garrison cannon order to the host.</summary>
    public bool CannonOrder(int site, GarrisonCannonOrderKind kind, Vector3 point, int target = -1)
    {
        // The wire fields are site in A, kind in B, point.x in X, target in Y and point.z in Z;
        // the target travels as a float, so the host must check that it is a whole number.
        return Command("cannon-order", site, (int)kind, point.x, target, point.z);
    }

    /// <summary>
    /// Runs on the host through Execute; the owner is the sender's council slot and not its relay
    /// peer id.
    /// </summary>
    private bool ExecuteCannonOrder(int owner, SessionMessage command)
    {
        // Y is rejected if it is NaN, infinite, outside the int range or fractional before the
        // cast; for example 3.5 fails because Floor gives 3.
        if (float.IsNaN(command.Y) || float.IsInfinity(command.Y) ||
            command.Y < int.MinValue || command.Y > int.MaxValue ||
            command.Y != Mathf.Floor(command.Y)) return Fail("Invalid cannon target.");
        string err;
        var ok = Battle.TryCannonOrder(owner, command.A,
            (GarrisonCannonOrderKind)command.B, new Vector3(command.X, 0, command.Z),
            (int)command.Y, Time.unscaledTime, out err);
        // Notice takes the simulation's message even on success, so the ack sent back to a joiner
        // carries it.
        Notice = err;
        if (!ok) return false;
        // A successful order is broadcast at once instead of waiting for the next snapshot
        // interval.
        BroadcastState();
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Combat orders the host confirmed.</summary>
    public int CombatOrdersAccepted { get; private set; }

    /// <summary>Combat orders the host rejected.</summary>
    public int CombatOrdersRejected { get; private set; }

    /// <summary>
    /// Counts only combat-order outcomes: the host's own results from Command and, on a joiner, the
    /// matching ack or error.
    /// </summary>
    private void ObserveCombatReply(string command, bool accepted)
    {
        if (command != "combat-order") return;
        if (accepted) ++CombatOrdersAccepted; else ++CombatOrdersRejected;
    }

    /// <summary>True while this peer may send a combat command.</summary>
    public bool CanCombatOrder
    {
        get
        {
            // LocalSlot stays -1 until a welcome arrives, so a peer that is connected but has no
            // seat cannot send combat orders.
            return Relay != null && Relay.IsConnected && Started &&
                   Council.Phase == Phase.Combat && LocalSlot >= 0;
        }
    }

    public bool CombatOrder(int squadId, CombatOrderKind kind, Vector3 point, int targetId = -1)
    {
        // Uses the same wire layout as CannonOrder: squad in A, kind in B and target id in Y as a
        // float.
        return Command("combat-order", squadId, (int)kind, point.x, targetId, point.z);
    }

    /// <summary>
    /// Host-side handler, reached from Execute before the council-phase lock, so it runs during
    /// combat.
    /// </summary>
    private bool ExecuteCombatOrder(int owner, SessionMessage command)
    {
        // The target id goes through the same integer check as the cannon target before the cast.
        if (float.IsNaN(command.Y) || float.IsInfinity(command.Y) ||
            command.Y < int.MinValue || command.Y > int.MaxValue ||
            command.Y != Mathf.Floor(command.Y)) return Fail("Invalid combat target.");
        string err;
        var ok = Battle.TryCombatOrder(owner, command.A, (CombatOrderKind)command.B,
            new Vector3(command.X, 0, command.Z), (int)command.Y,
            Time.unscaledTime, out err);
        Notice = err;
        if (!ok) return false;
        BroadcastState();
        StateChanged?.Invoke();
        return true;
    }
    /// <summary>
    /// Replicated in every snapshot; only the host can turn it on, and a wire reset turns it off.
    /// </summary>
    public bool DebugSession { get; private set; }
    /// <summary>
    /// Incremented by each debug jump; joiners compare it with their own value to know when to
    /// rebuild.
    /// </summary>
    public int DebugRevision { get; private set; }

    /// <summary>
    /// Handles three commands: debug-enable, debug-grant, and any other command routed here, which
    /// is treated as a fresh-setup jump with wave, gold and level arguments.
    /// </summary>
    private bool ExecuteDebug(int owner, SessionMessage command)
    {
        // Debug controls are reserved for the host.
        if (!IsHost || owner != 0) return Fail("Only the host can control debug mode.");
        if (command.Command == "debug-enable")
        {
            DebugSession = true;
            Notice = "DEBUG SESSION · The host enabled stage and economy testing for this council.";
            BroadcastState();
            StateChanged?.Invoke();
            return true;
        }
        // Grant and jump both require debug mode; enable can be sent again without effect beyond
        // the notice.
        if (!DebugSession) return Fail("Enable debug mode before using test controls.");
        if (command.Command == "debug-grant")
        {
            // X carries the recipient's slot as a float and must be a whole index inside Players.
            if (float.IsNaN(command.X) || float.IsInfinity(command.X) ||
                command.X != Mathf.Floor(command.X) ||
                command.X < 0 || command.X >= Council.Players.Length)
                return Fail("Choose an active commander to receive the unit.");
            var recipient = (int)command.X;
            // A slot in pendingDepartures is still active but its player has disconnected, so it
            // cannot receive units.
            if (!Council.Players[recipient].IsActive ||
                pendingDepartures.Contains(recipient))
                return Fail("That commander is no longer connected.");
            if (!Council.DebugGrantUnit(recipient, (UnitKind)command.A, command.B))
                return Fail(Council.LastMessage);
            Notice = Council.LastMessage;
            BroadcastState();
            StateChanged?.Invoke();
            return true;
        }
        // A jump needs wave A in 1–25, gold B in 0–9999 and a whole commander level X in 1–9.
        if (command.A < 1 || command.A > 25 || command.B < 0 || command.B > 9999 ||
            float.IsNaN(command.X) || float.IsInfinity(command.X) ||
            command.X != Mathf.Floor(command.X) || command.X < 1 || command.X > 9)
            return Fail("Choose wave 1–25, gold 0–9999 and commander level 1–9.");
        // Bumping the generation before the rebuild drops any in-flight encode of the old setup;
        // pendingEncode is cleared for the same reason.
        wireGeneration++; pendingEncode = null;
        if (!Council.DebugFreshSetup(command.A, command.B, (int)command.X))
            return Fail(Council.LastMessage);
        // Homes are reset for the new wave and homesWave is recorded, so EnsurePlanningHomes does
        // not reset them again this wave.
        RemoveDepartures(); CommanderInfluence.ResetHomes(Council); homesWave = Council.Wave;
        Map.Build(); Map.SetForecastParty(Council.ActivePlayerCount);
        Map.SetWave(Council.Wave);
        Map.SetPlanning(true); Battle.DebugReset(true);
        Presentation.Reset();
        SnapshotGeneration++;
        // Incrementing DebugRevision is what makes joiners rebuild in ApplyDebugState; pings are
        // cleared and tagged with the new wave.
        Pings.Clear(); pingsWave = Council.Wave; Paused = false; DebugRevision++;
        Notice = Council.LastMessage; BroadcastState(); StateChanged?.Invoke(); return true;
    }

    /// <summary>
    /// Called on joiners after the council snapshot is applied, so Council.Wave is already the new
    /// wave. A rebuild happens only when the session is on and the revision differs, for example
    /// local 2 and incoming 3. A first welcome into a session with revision above 0 also rebuilds,
    /// because ResetWireState set the local revision to 0.
    /// </summary>
    private void ApplyDebugState(SessionMessage message)
    {
        var changed = message.DebugSession && message.DebugRevision != DebugRevision;
        var enabled = message.DebugSession && !DebugSession;
        DebugSession = message.DebugSession;
        DebugRevision = message.DebugRevision;
        if (changed)
        {
            Map.Build(); Battle.DebugReset(false);
            Presentation.Reset();
            // Orders sent against the old setup cannot be matched to the new one, so they are
            // forgotten.
            pendingLocalOrders.Clear();
            Notice = "DEBUG SESSION · The host prepared a fresh setup for wave " + Council.Wave + ".";
        }
        else if (enabled)
        {
            Notice = "DEBUG SESSION · The host enabled stage and economy testing.";
        }
    }

    /// <summary>
    /// A wave of -1 makes the host's next TickPings clear the pings and rebroadcast.
    /// </summary>
    private void ResetPings()
    {
        Pings.Reset();
        pingsWave = -1;
    }

    /// <summary>
    /// Runs every frame and before each snapshot. On the host a wave change clears all pings, and
    /// any change, whether from expiry or clearing, is sent to peers on its own; joiners only age
    /// their local copy.
    /// </summary>
    private void TickPings()
    {
        var changed = Pings.Tick(Time.unscaledTime, IsHost);
        if (IsHost && Council != null && pingsWave != Council.Wave)
        {
            pingsWave = Council.Wave; Pings.Clear(); changed = true;
        }
        if (IsHost && changed) BroadcastPings();
    }

    private bool ExecutePing(int owner, SessionMessage command)
    {
        // Ticking first removes expired pings before TryAdd checks the new one.
        TickPings();
        string reason;
        if (!Pings.TryAdd(owner, (BattlePingKind)command.A, command.B,
                new Vector3(command.X, command.Y, command.Z), Time.unscaledTime, Council,
                Battle, Map, out reason))
            return Fail(reason);
        Notice = Council.Players[owner].Name + " marked " +
                 (command.A == (int)BattlePingKind.Position ? "a position." : "a unit.");
        // A ping sends only the ping list and skips BroadcastState, so it adds no full snapshot
        // encode.
        BroadcastPings();
        return true;
    }

    /// <summary>Pings are sent on their own, without a full battle snapshot.</summary>
    private void BroadcastPings()
    {
        // Only the host sends pings; the same packet goes to every mapped peer, including peers
        // still waiting for a welcome.
        if (Relay == null || !Relay.IsConnected || !IsHost) return;
        // The type is not "state", so Pack adds no envelope marker and the joiner decodes this
        // inline.
        var packet = Pack(new SessionMessage { Type = "pings", PingRevision = Pings.Revision,
            Pings = Pings.Export(Council, Battle, Map) });
        foreach (var pair in peers) Relay.SendToPeer(pair.Key, packet);
    }

    private void ApplyPings(SessionMessage message)
    {
        if (LocalSlot < 0) return; // a connection confirmation, not an actual joiner yet
        Pings.Apply(message.PingRevision, message.Pings, Time.unscaledTime);
    }
        /// <summary>
        /// Created by Initialize on the same GameObject; null before then, which makes IsHost and
        /// every send guard false.
        /// </summary>
        public RelaySession Relay { get; private set; }
        public CouncilModel Council { get; private set; }
        public BattleSimulation Battle { get; private set; }
        public CanyonTerrain Map { get; private set; }
        /// <summary>
        /// -1 means no seat, 0 is the host, and a joiner's slot comes from the welcome message.
        /// </summary>
        public int LocalSlot { get; private set; }
        public bool Started { get; private set; }
        public bool Paused { get; private set; }
        /// <summary>
        /// On joiners this follows the host's value through BattlePace.Normalize.
        /// </summary>
        public float Speed { get; private set; } = DefaultBattleSpeed;
        public string Notice { get; private set; } = "Host a War Council or join your friends with their Relay code.";
        /// <summary>
        /// Counts council snapshots a joiner applied, welcomes included; cleared on reset and on
        /// Join.
        /// </summary>
        public int SnapshotsReceived { get; private set; }
        /// <summary>
        /// On the host, the byte length of the last published encoded state.
        /// </summary>
        public int LastSnapshotBytes { get; private set; }
        /// <summary>
        /// Fragment count of the last packet given to SendState; 1 when it fits in a single part.
        /// </summary>
        public int LastSnapshotParts { get; private set; }
        /// <summary>Local realtime arrival time and cadence estimate for replicated visuals.</summary>
        public float LastSnapshotReceivedAt { get; private set; }
        /// <summary>
        /// A smoothed gap between received snapshots; 0.12 matches the host's cadence for battles
        /// with 800 or fewer live units.
        /// </summary>
        public float SnapshotInterval { get; private set; } = 0.12f;
        /// <summary>
        /// Incremented on each applied snapshot, each debug jump and each wire reset.
        /// </summary>
        public int SnapshotGeneration { get; private set; }
        /// <summary>
        /// The Ms values are timings of the last decode, apply, encode and export, and of the
        /// encode's copy, JSON, UTF-8 and compression stages, used by the host performance log.
        /// </summary>
        public double LastDecodeMs { get; private set; }
        public double LastApplyMs { get; private set; }
        public double LastEncodeMs { get; private set; }
        public double LastExportMs { get; private set; }
        public double LastSnapshotCopyMs { get; private set; }
        public double LastJsonMs { get; private set; }
        public double LastUtf8Ms { get; private set; }
        public double LastCompressionMs { get; private set; }
        public int LastEncodeThreadId { get; private set; }
        /// <summary>
        /// Counts snapshots replaced in pendingEncode plus broadcasts skipped while an encode was
        /// running.
        /// </summary>
        public int CoalescedEncodes { get; private set; }
        public int EncodesCompleted { get; private set; }
        public int CoalescedSnapshots { get; private set; }

        /// <summary>
        /// Accepts only "state" messages. The worker gets the result of SnapshotWireCopy.Copy,
        /// whose cost is timed here on the main thread, and not the message State built. If
        /// encodeTask is set but already finished and not yet pumped, the copy waits as pending and
        /// starts on the next Update.
        /// </summary>
        private void QueueEncode(SessionMessage state)
        {
            if (state == null || state.Type != "state")
                throw new ArgumentException("Only combat state can be coalesced.");
            var copyTimer = System.Diagnostics.Stopwatch.StartNew();
            var detached = SnapshotWireCopy.Copy(state);
            copyTimer.Stop();
            LastSnapshotCopyMs = copyTimer.Elapsed.TotalMilliseconds;
            if (encodeTask != null)
            {
                if (pendingEncode != null) CoalescedEncodes++;
                pendingEncode = detached;
                return;
            }
            StartEncode(detached);
        }

        /// <summary>
        /// Records the generation so PumpEncodedState can drop a result that finishes after a
        /// reset.
        /// </summary>
        private void StartEncode(SessionMessage detached)
        {
            encodeGeneration = wireGeneration;
            encodeTask = Task.Run(() => PackMeasured(detached));
        }

        /// <summary>
        /// Called from the host's Update. A finished result is sent only if no reset happened, the
        /// host is still connected and its sequence is newer than the last one published. Worker
        /// exceptions surface from GetResult and are logged. The pending snapshot then starts if it
        /// is still newer.
        /// </summary>
        private void PumpEncodedState()
        {
            if (encodeTask == null || !encodeTask.IsCompleted) return;
            var task = encodeTask;
            encodeTask = null;
            try
            {
                var result = task.GetAwaiter().GetResult();
                // The sequence test stops an older encode from going out after a welcome; for
                // example, a welcome with sequence 12 was sent directly, so an encode result with
                // sequence 11 is dropped.
                if (encodeGeneration == wireGeneration && Relay != null && Relay.IsConnected && IsHost &&
                    result.Sequence > lastPublishedStateSequence)
                {
                    LastEncodeMs = result.TotalMs;
                    LastJsonMs = result.JsonMs;
                    LastUtf8Ms = result.Utf8Ms;
                    LastCompressionMs = result.CompressionMs;
                    LastEncodeThreadId = result.ThreadId; LastSnapshotBytes = result.Packet.Length;
                    lastPublishedStateSequence = result.Sequence;
                    EncodesCompleted++;
                    // Peer -1 sends to every peer except those still waiting for their welcome.
                    SendState(result.Packet, result.Sequence, -1);
                }
            }
            catch (Exception exception) { Debug.LogWarning("Could not encode network state: " + exception.Message); }
            // The pending snapshot is started even when the finished result was dropped, provided
            // it is newer than the last one published.
            if (pendingEncode != null)
            {
                var latest = pendingEncode; pendingEncode = null;
                if (Relay != null && Relay.IsConnected && IsHost && latest.Sequence > lastPublishedStateSequence)
                    StartEncode(latest);
            }
        }

        /// <summary>
        /// Runs on joiners for large enveloped states. Unpack on the task allows up to 6000000
        /// expanded bytes; if a decode is already running, only the newest payload is kept.
        /// </summary>
        private void QueueDecode(byte[] payload)
        {
            if (decodeTask != null)
            {
                if (pendingDecode != null) CoalescedSnapshots++;
                pendingDecode = payload;
                return;
            }
            decodeGeneration = wireGeneration;
            decodeTask = Task.Run(() =>
            {
                var timer = System.Diagnostics.Stopwatch.StartNew();
                var message = Unpack(payload, 6000000);
                timer.Stop();
                return new DecodedState
                {
                    Message = message,
                    Milliseconds = timer.Elapsed.TotalMilliseconds
                };
            });
        }

        /// <summary>
        /// Called from a joiner's Update. The decoded message is applied through ProcessMessage as
        /// if it came from peer 0, on the main thread, and only if no reset happened since the
        /// decode started. Exceptions thrown during decode surface here and are logged.
        /// </summary>
        private void PumpDecodedState()
        {
            if (decodeTask == null || !decodeTask.IsCompleted) return;
            var task = decodeTask;
            decodeTask = null;
            try
            {
                var result = task.GetAwaiter().GetResult();
                // A decode started before a reset must not be applied to the current connection.
                if (decodeGeneration == wireGeneration && Relay != null && Relay.IsConnected && !IsHost)
                {
                    LastDecodeMs = result.Milliseconds;
                    ProcessMessage(0, result.Message);
                }
            }
            catch (Exception exception) { Debug.LogWarning("Rejected network message: " + exception.Message); }
            // The newest waiting payload starts decoding as soon as the previous decode has been
            // consumed.
            if (pendingDecode != null && Relay != null && Relay.IsConnected && !IsHost)
            {
                var payload = pendingDecode; pendingDecode = null;
                QueueDecode(payload);
            }
        }

        /// <summary>
        /// Result of a background decode: the message and how long Unpack took.
        /// </summary>
        private sealed class DecodedState
        {
            public SessionMessage Message;
            public double Milliseconds;
        }

        /// <summary>
        /// Returned by PackMeasured; Sequence is copied from the message so the pump can refuse to
        /// publish older frames.
        /// </summary>
        public sealed class SnapshotEncodingResult
        {
            public byte[] Packet;
            public int Sequence;
            public int ThreadId;
            /// <summary>
            /// UTF-8 length of the JSON before compression.
            /// </summary>
            public int ExpandedBytes;
            public double JsonMs;
            public double Utf8Ms;
            public double CompressionMs;
            public double TotalMs;
        }
        public bool LastTrainingLeveledUp { get; private set; }
        public bool IsHost { get { return Relay != null && Relay.IsHost; } }
        /// <summary>
        /// Council orders need a connected relay, a started council, the Council phase and a seat.
        /// </summary>
        public bool CanOrder { get { return Relay != null && Relay.IsConnected && Started && Council.Phase == Phase.Council && LocalSlot >= 0; } }
        public event Action StateChanged;
        /// <summary>
        /// Raised with the command name when a host order succeeds locally or when a joiner's ack
        /// matches a pending order.
        /// </summary>
        public event Action<string> LocalOrderSucceeded;

        /// <summary>
        /// Must run once before Host or Join. It adds the relay session component to this
        /// GameObject and routes its message, connect and disconnect events into this class.
        /// </summary>
        public void Initialize(CouncilModel council, BattleSimulation battle, CanyonTerrain map)
        {
            Council = council; Battle = battle; Map = map;
            LocalSlot = -1;
            Relay = gameObject.AddComponent<RelaySession>();
            Relay.MessageReceived += Receive;
            Relay.PeerConnected += Connected;
            Relay.PeerDisconnected += Disconnected;
        }

        /// <summary>
        /// Clears wire state before allocating. The council is reset with a fresh seed and the host
        /// takes slot 0 only after the relay start succeeds. On failure Notice shows the exception
        /// message and the previous council is left as it was; StateChanged fires in both cases.
        /// </summary>
        public async Task Host(string name)
        {
            ResetWireState(); Notice = "Creating a Relay allocation…";
            try
            {
                await Relay.StartHostAsync(name);
                Council.Reset(FreshCampaignSeed(), 1); Council.SetPlayerActive(0, true, Clean(name));
                Battle.Outposts.Begin(Map);
                Battle.ResetExploration(true);
                CommanderInfluence.ResetHomes(Council); homesWave = Council.Wave;
                LocalSlot = 0; Started = false; Paused = false; Speed = DefaultBattleSpeed;
                // Sequence counters restart at 0, so the first command and the first snapshot both
                // carry sequence 1.
                peers.Clear(); lastCommands.Clear(); pendingDepartures.Clear(); sequence = stateSequence = 0;
                Notice = "War Council open. Share the join code with up to three friends.";
            }
            catch (Exception exception) { Notice = exception.Message; }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// The joiner stays without a seat until the host's welcome arrives. The hello goes to peer
        /// 0, the host, and has no envelope, so the host decodes it within its 4096-byte limit.
        /// </summary>
        public async Task Join(string code, string name)
        {
            ResetWireState();
            Battle.Outposts.Begin(Map);
            Battle.ResetExploration(false);
            Notice = "Joining the War Council…";
            try
            {
                // -1 lets the first snapshot, with sequence 1 or higher, pass the staleness check.
                LocalSlot = -1; lastStateSequence = -1; SnapshotsReceived = 0;
                await Relay.JoinAsync(code, name);
                Relay.SendToPeer(0, Pack(new SessionMessage { Type = "hello", Name = Clean(name) }));
                Notice = "Connected to Relay. Waiting for the host’s council state…";
            }
            catch (Exception exception) { Notice = exception.Message; }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Returns to a local offline council: the relay is left, the seat cleared and the council
        /// reset with a fixed seed at wave 1, with an empty battle and a rebuilt map.
        /// </summary>
        public void Leave()
        {
            Relay.Leave();
            Started = false; LocalSlot = -1; Paused = false;
            ResetWireState();
            Council.Reset(7319, 1);
            Battle.ApplySnapshot(new BattleSnapshot());
            Map.Build(); Map.SetWave(1);
            Battle.Outposts.Begin(Map);
            Battle.ResetExploration(true);
            peers.Clear(); pendingDepartures.Clear();
            Notice = "You left the War Council."; StateChanged?.Invoke();
        }

        /// <summary>A restarted session must reject stale transport/order work.</summary>
        private void ResetWireState()
        {
            DebugSession = false; DebugRevision = 0;
            ResetPings();
            wireGeneration++; pendingDecode = null; pendingEncode = null;
            lastPublishedStateSequence = -1; EncodesCompleted = CoalescedEncodes = 0;
            Presentation.Reset();
            SnapshotGeneration++;
            LastSnapshotReceivedAt = 0;
            SnapshotInterval = 0.12f;
            CoalescedSnapshots = 0;
            // Dropping the partial frame keeps fragments of the old session from joining a new
            // one.
            incomingState = -1; incomingParts = null; incomingBytes = incomingCount = 0;
            incomingDeadline = 0; lastStateSequence = -1; stateSequence = sequence = 0; clock = 0;
            SnapshotsReceived = 0;
            lastCommands.Clear(); commandWindow.Clear(); commandCount.Clear(); pendingWelcomes.Clear();
            pendingLocalOrders.Clear();
            // With 0 here, EnsurePlanningHomes resets homes at the next planning check unless the
            // council wave is 0.
            homesWave = 0;
            LastTrainingLeveledUp = false;
        }

        /// <summary>
        /// A new peer starts with last command -1, so its first command, numbered 1, is accepted.
        /// </summary>
        private void Connected(int peer)
        {
            if (Relay.IsHost) lastCommands[peer] = -1;
        }

        /// <summary>
        /// On a joiner any disconnect ends the session and clears its seat. On the host a seated
        /// peer's slot is moved to pendingDepartures: RemoveDepartures frees it at once during the
        /// Council phase, and otherwise the host's Update frees it once the phase returns to
        /// Council.
        /// </summary>
        private void Disconnected(int peer)
        {
            pendingWelcomes.Remove(peer);
            commandWindow.Remove(peer); commandCount.Remove(peer);
            if (!Relay.IsHost)
            {
                pendingLocalOrders.Clear(); Started = false; LocalSlot = -1;
                Notice = "The host disconnected. This council has ended.";
            }
            else if (peers.TryGetValue(peer, out var slot))
            {
                peers.Remove(peer); lastCommands.Remove(peer);
                pendingDepartures.Add(slot);
                // A disconnected commander remains a neutral reservation during battle.
                // Apply the departure at the next War Council, not mid-front.
                Notice = Council.Players[slot].Name + " disconnected. Their command is held until the next council.";
                RemoveDepartures();
                BroadcastState();
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Works only in the Council phase, so a slot stays active during battle; Update calls this
        /// every host frame.
        /// </summary>
        private void RemoveDepartures()
        {
            if (Council.Phase != Phase.Council) return;
            foreach (var slot in pendingDepartures) Council.SetPlayerActive(slot, false);
            pendingDepartures.Clear();
        }

        /// <summary>
        /// Ages pings every frame, then drops pending orders older than 15 seconds. A joiner only
        /// pumps its decode. The host pumps encodes, logs performance at most every 10 seconds
        /// during battles with at least 600 live units, frees departed slots, fixes homes, and on
        /// each snapshot interval retries pending welcomes before broadcasting.
        /// </summary>
        private void Update()
        {
            // Keep ping TTLs correct even while a battle has no host snapshots due this frame.
            TickPings();
            if (Relay == null || !Relay.IsConnected) return;
            if (pendingLocalOrders.Count > 0)
            {
                // A copy is iterated so entries can be removed from the live dictionary during the
                // loop.
                foreach (var pair in new Dictionary<int, PendingOrder>(pendingLocalOrders))
                    if (Time.unscaledTime - pair.Value.SentAt > 15f) pendingLocalOrders.Remove(pair.Key);
            }
            if (!Relay.IsHost)
            {
                PumpDecodedState();
                return;
            }
            PumpEncodedState();
            if (Battle.AliveCount >= 600 && Time.unscaledTime >= nextPerformanceLog)
            {
                nextPerformanceLog = Time.unscaledTime + 10f;
                var game = GetComponent<ValeguardGame>();
                Debug.Log("VALEGUARD_HOST_PERF wave=" + Council.Wave +
                    " alive=" + Battle.AliveCount +
                    " frameMs=" + (Time.unscaledDeltaTime * 1000f).ToString("F1") +
                    " simStepMs=" + ((game != null ? game.MeanStepMs : 0f)).ToString("F1") +
                    " exportMs=" + LastExportMs.ToString("F1") +
                    " copyMs=" + LastSnapshotCopyMs.ToString("F1") +
                    " encodeMs=" + LastEncodeMs.ToString("F1") +
                    " snapshotKiB=" + (LastSnapshotBytes / 1024f).ToString("F1") +
                    " skippedSnapshots=" + CoalescedEncodes +
                    " transportGapMs=" + (Relay.MaximumTransportGap * 1000).ToString("F1") +
                    " gc0=" + GC.CollectionCount(0));
            }
            RemoveDepartures(); EnsurePlanningHomes();
            clock += Time.unscaledDeltaTime;
            // Use a lighter snapshot cadence for large battles.
            var snapshotInterval = Battle.AliveCount > 800 ? 0.25f : 0.12f;
            if (clock >= snapshotInterval)
            {
                clock = 0;
                if (pendingWelcomes.Count > 0)
                    foreach (var pair in new Dictionary<int, int>(pendingWelcomes)) SendWelcome(pair.Key, pair.Value);
                BroadcastState();
            }
        }

        /// <summary>
        /// Entry point for local orders. The sequence is incremented on every call that passes the
        /// connection check. The host runs the order at once as slot 0, while a joiner sends it and
        /// records it as pending until an ack or error with the same sequence and command arrives.
        /// </summary>
        public bool Command(string command, int a = 0, int b = 0, float x = 0, float y = 0, float z = 0)
        {
            // Clear the training result before each training order.
            if (command == "xp") LastTrainingLeveledUp = false;
            if (Relay == null || !Relay.IsConnected || LocalSlot < 0)
            {
                Notice = "Connect to an online council first.";
                return false;
            }
            var message = new SessionMessage { Type = "command", Command = command, A = a, B = b, X = x, Y = y, Z = z, Sequence = ++sequence };
            if (IsHost)
            {
                // Deployment cap before the order is compared afterwards to detect a level-up; for
                // example, xp taking the cap from 3 to 4 sets LastTrainingLeveledUp.
                var rankBefore = Council.Players[0].DeploymentCap;
                var hostAccepted = Execute(0, message);
                ObserveCombatReply(command, hostAccepted);
                if (hostAccepted)
                {
                    LastTrainingLeveledUp = command == "xp" && Council.Players[0].DeploymentCap > rankBefore;
                    LocalOrderSucceeded?.Invoke(command);
                }
                return hostAccepted;
            }
            // Up to 64 unconfirmed orders may be pending; expired ones are dropped by Update after
            // 15 seconds.
            if (pendingLocalOrders.Count >= 64)
            {
                Notice = "Wait for the host to confirm your pending orders.";
                return false;
            }
            var sent = Relay.SendToPeer(0, Pack(message));
            // Only orders the relay accepted are tracked, so a failed send can never be matched by
            // a reply.
            if (sent)
                pendingLocalOrders[message.Sequence] = new PendingOrder { Command = command, SentAt = Time.unscaledTime };
            Notice = sent ? "Order sent to host…" : "Connection busy; your order was not sent. Try again.";
            return sent;
        }

        /// <summary>
        /// Place sends the full point including Y; PlaceFlag sends 0 for the squad and kind fields.
        /// </summary>
        public bool Place(int squadId, Vector3 point) { return Command("place", squadId, 0, point.x, point.y, point.z); }
        public bool PlaceFlag(Vector3 point) { return Command("flag", 0, 0, point.x, point.y, point.z); }

        /// <summary>
        /// Checks run in this order: commander influence, valley bounds, map placement using a
        /// star-1 Ranger footprint, then unlock for the current wave. The reason for an influence
        /// failure depends on whether the owner still has squads deployed. TryPlacement may move
        /// the returned position.
        /// </summary>
        public bool CanPlaceFlag(int owner, Vector3 desired, out Vector3 position, out string reason)
        {
            position = desired;
            if (!CommanderInfluence.CanPlaceFlag(Council, owner, desired.x, desired.z))
            {
                reason = owner >= 0 && owner < Council.Players.Length && Council.Players[owner].DeployedCount > 0
                    ? "Recall your entire field army before moving the war flag."
                    : "Plant the war flag inside your growing opening border.";
                return false;
            }
            if (!CouncilModel.IsDeploymentPositionValid(desired.x, desired.y, desired.z)) { reason = "Choose ground inside the valley."; return false; }
            if (!Map.TryPlacement(desired, UnitKind.Ranger, out position, out reason, 1)) return false;
            if (!Map.IsPositionUnlocked(position, Council.Wave)) { reason = "This ground opens as the campaign advances."; return false; }
            reason = "Clear ground — click to plant your war flag.";
            return true;
        }
        /// <summary>
        /// Tries the exact spot first. On failure it samples rings around it, and the first ring
        /// with any valid candidate within 0.8 height of the request wins with its nearest point.
        /// If every ring fails, the exact-spot reason is returned.
        /// </summary>
        public bool TryFindPlacement(SquadState squad, Vector3 desired, out Vector3 position, out string reason)
        {
            if (CanPlace(squad, desired, out position, out reason)) return true;
            if (squad == null || !CouncilModel.IsDeploymentPositionValid(desired.x, desired.y, desired.z)) return false;
            var original = reason;
            // Exact clear ground is preferred. If the cursor leaves even a few
            // centimetres from a shared outpost, look outward on small rings and
            // choose the nearest valid, same-height placement rather than rejecting
            // a deployment the player intended to make.
            for (var ring = 1; ring <= 6; ring++)
            {
                // Ring 1 has 12 points 0.3 apart from the centre, ring 6 has 32 points at 1.8, and
                // the spacing is 30 degrees on ring 1.
                var radius = ring * 0.3f;
                var best = float.MaxValue;
                var points = 8 + ring * 4;
                var found = false;
                var snapped = position;
                for (var i = 0; i < points; i++)
                {
                    var angle = i * Mathf.PI * 2 / points;
                    var candidate = desired + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                    if (!CanPlace(squad, candidate, out var valid, out _)) continue;
                    if (Mathf.Abs(valid.y - desired.y) > 0.8f) continue;
                    var distance = (valid - desired).sqrMagnitude;
                    if (distance < best) { best = distance; snapped = valid; found = true; }
                }
                if (found) { position = snapped; reason = "Snapped to nearby clear ground — click to deploy."; return true; }
            }
            reason = original;
            return false;
        }

        /// <summary>
        /// Checks valley bounds, the owner's flag, map placement, unlock, influence and formation
        /// overlap in that order. replacingId names a squad that leaves during a swap, so both the
        /// influence and overlap checks ignore it.
        /// </summary>
        public bool CanPlace(SquadState squad, Vector3 desired, out Vector3 position, out string reason, int replacingId = -1)
        {
            position = desired;
            if (squad == null || !CouncilModel.IsDeploymentPositionValid(desired.x, desired.y, desired.z)) { reason = "Choose clear ground within the valley."; return false; }
            if (squad.Owner < 0 || squad.Owner >= Council.Players.Length || !Council.Players[squad.Owner].HasRally) { reason = "Plant your war flag before deploying squads."; return false; }
            if (!Map.TryPlacement(desired, squad.Kind, out position, out reason, squad.Star)) return false;
            if (!Map.IsPositionUnlocked(position, Council.Wave)) { reason = "This ground opens as the campaign advances."; return false; }
            // Swapping exchanges the squad at this post, so remove the squad
            // that will return to staging before testing the entrant's territory.
            var territoryCouncil = Council;
            if (replacingId >= 0 && replacingId != squad.Id)
            {
                // The live council is copied through an export and apply into a throwaway model,
                // and the leaving squad is removed only there, so the real council is never
                // changed by this check.
                territoryCouncil = new CouncilModel(1, 1);
                if (!territoryCouncil.ApplySnapshot(Council.ExportSnapshot()))
                {
                    reason = "The council is not ready for that exchange.";
                    return false;
                }
                foreach (var player in territoryCouncil.Players)
                    player.Squads.RemoveAll(s => s.Id == replacingId);
            }
            if (!CommanderInfluence.Contains(territoryCouncil, squad.Owner, position.x, position.z,
                    CanyonTerrain.FootprintRadius(squad.Kind, squad.Star), squad.Id)) { reason = "Deploy near your war flag, an unlocked garrison, or your own connected squads."; return false; }
            // Overlap is tested against every placed squad in the live council, skipping the squad
            // itself and the one being replaced.
            foreach (var player in Council.Players) foreach (var other in player.Squads)
            {
                if (other.Slot < 0 || other.Id == squad.Id || other.Id == replacingId) continue;
                var otherPosition = Map.GetSquadPosition(other);
                if (CanyonTerrain.FormationsOverlap(squad.Kind, squad.Star, position,
                        other.Kind, other.Star, otherPosition))
                { reason = "Leave enough room for both squad formations."; return false; }
            }
            reason = "Clear ground — click to deploy.";
            return true;
        }

        /// <summary>
        /// Every payload from the relay arrives here; any exception rejects that one message and is
        /// logged.
        /// </summary>
        private void Receive(int peer, byte[] payload)
        {
            try
            {
                // The host rate-limits each peer's messages.
                if (IsHost)
                {
                    // The host counts messages per peer in fixed one-second windows; the 26th
                    // message inside a window is dropped without reply.
                    var now = Time.unscaledTime;
                    if (!commandWindow.ContainsKey(peer) || now - commandWindow[peer] >= 1f)
                    { commandWindow[peer] = now; commandCount[peer] = 0; }
                    if (++commandCount[peer] > 25) return;
                }
                // Joiners assemble fragments only from the host; null means the frame is still
                // incomplete, stale or a duplicate.
                if (!IsHost && peer == 0 && IsPart(payload))
                {
                    payload = Assemble(payload); if (payload == null) return;
                }
                // Host commands remain bounded; large fragments may only arrive from the host.
                if (IsHost && (payload == null || payload.Length > 4096)) return;
                // A seated joiner decodes enveloped states larger than 4096 bytes on a task;
                // welcomes have no envelope and are always decoded inline.
                if (!IsHost && peer == 0 && Application.isPlaying &&
                    LocalSlot >= 0 && IsStateEnvelope(payload) && payload.Length > 4096)
                {
                    QueueDecode(payload);
                    return;
                }
                ProcessMessage(peer, Unpack(payload, IsHost ? 4096 : 6000000));
            }
            catch (Exception exception) { Debug.LogWarning("Rejected network message: " + exception.Message); }
        }

        /// <summary>
        /// Messages with a protocol other than 23 are refused. The host handles hello and command
        /// messages; a joiner handles welcome, state, pings, ack and error messages, and only from
        /// peer 0.
        /// </summary>
        private void ProcessMessage(int peer, SessionMessage message)
        {
            if (message == null) return;
            if (message.Protocol != 23)
            {
                if (IsHost) Error(peer, "Different game builds. All commanders need the same updated build.");
                else Notice = "Different game builds. Update to the host's version before joining.";
                return;
            }
            if (IsHost)
            {
                if (message.Type == "hello")
                {
                    // A repeated hello from a seated peer is ignored.
                    if (peers.ContainsKey(peer)) return;
                    if (Council.Phase != Phase.Council) { Error(peer, "A battle is underway. Join again during the next War Council."); return; }
                    var freeSlot = -1;
                    // The search starts at 1 because slot 0 is the host; slots held by departed
                    // players are skipped until they are freed.
                    for (var i = 1; i < Council.Players.Length; i++)
                        if (!Council.Players[i].IsActive && !pendingDepartures.Contains(i)) { freeSlot = i; break; }
                    if (freeSlot < 0) { Error(peer, "The War Council is full (four commanders)."); return; }
                    // peers maps the relay peer id to the council slot used for all of that peer's
                    // commands.
                    peers[peer] = freeSlot; Council.SetPlayerActive(freeSlot, true, Clean(message.Name));
                    EnsureJoiningHome(freeSlot);
                    // If the welcome cannot be sent now, it is queued and retried on the next
                    // snapshot interval.
                    SendWelcome(peer, freeSlot);
                    BroadcastState();
                    StateChanged?.Invoke();
                    return;
                }
                if (message.Type == "command" && peers.TryGetValue(peer, out var slot))
                {
                    // Commands with a sequence at or below the last one seen are dropped without
                    // reply; for example, after 7, sequences 7 and 5 are ignored and 8 runs.
                    if (lastCommands.TryGetValue(peer, out var previous) && message.Sequence <= previous) return;
                    lastCommands[peer] = message.Sequence;
                    var trainingBefore = Council.Players[slot].DeploymentCap;
                    // The error echoes the command and sequence so the joiner can match and clear
                    // that pending order; the ack carries the Notice and whether xp raised the
                    // cap.
                    if (!Execute(slot, message)) Error(peer, Notice, message.Command, message.Sequence);
                    else
                    {
                        Relay.SendToPeer(peer, Pack(new SessionMessage {
                            Type = "ack", Message = Notice, Command = message.Command,
                            Sequence = message.Sequence,
                            TrainingLeveledUp = message.Command == "xp" &&
                                Council.Players[slot].DeploymentCap > trainingBefore
                        }));
                    }
                }
                return;
            }
            if (peer != 0) return;
            // The seat is set before the snapshot is applied, so the welcome itself marks the
            // joiner as seated.
            if (message.Type == "welcome") { LocalSlot = message.Slot; Notice = "Your commander is connected."; }
            if (message.Type == "state" || message.Type == "welcome")
            {
                // Welcomes skip the sequence check, but states at or below the last applied
                // sequence are stale and ignored.
                if (message.Sequence <= lastStateSequence && message.Type != "welcome") return;
                var decodeTimer = System.Diagnostics.Stopwatch.StartNew();
                // If the council snapshot fails, nothing else from the message is applied and the
                // sequence is not advanced.
                if (message.Council == null || !Council.ApplySnapshot(message.Council))
                { Notice = "Invalid council snapshot rejected."; return; }
                lastStateSequence = message.Sequence; SnapshotsReceived++;
                var receivedTime = Time.unscaledTime;
                if (LastSnapshotReceivedAt > 0)
                    SnapshotInterval = Mathf.Clamp(Mathf.Lerp(SnapshotInterval, receivedTime - LastSnapshotReceivedAt, 0.35f), 0.08f, 0.30f);
                LastSnapshotReceivedAt = receivedTime;
                SnapshotGeneration++;
                ApplyDebugState(message); Started = message.Started; Paused = message.Paused; Speed = BattlePace.Normalize(message.Speed);
                // The presentation buffer gets the battle before Battle.ApplySnapshot, along with
                // the smoothed interval and pace.
                Presentation.Receive(message.Battle, Council.Wave, receivedTime, SnapshotInterval, Speed, Paused);
                Battle.ApplySnapshot(message.Battle); ApplyPings(message);
                // If the host's barrier is intact but the local one is broken, the map is rebuilt
                // before the wave is set; breaking happens after, so the wave is applied to the
                // rebuilt map.
                if (!message.BarrierBroken && Map.BarrierBroken) Map.Build();
                Map.SetWave(Council.Wave);
                if (message.BarrierBroken && !Map.BarrierBroken) Map.BreakBarrier();
                Map.SetPlanning(Council.Phase == Phase.Council);
                StateChanged?.Invoke();
                decodeTimer.Stop();
                // The timer started after the decode, so this measures applying only.
                LastApplyMs = decodeTimer.Elapsed.TotalMilliseconds;
            }
            if (message.Type == "pings") ApplyPings(message);
            if (message.Type == "ack")
            {
                // Never accept a stale or re-targeted acknowledgement from the network.
                if (!pendingLocalOrders.TryGetValue(message.Sequence, out var acknowledged) ||
                    acknowledged.Command != message.Command)
                    return;
                pendingLocalOrders.Remove(message.Sequence);
                Notice = message.Message; ObserveCombatReply(message.Command, true); StateChanged?.Invoke();
                // Uses the host's level-up flag; Command had cleared it when the xp order was
                // sent.
                LastTrainingLeveledUp = message.Command == "xp" && message.TrainingLeveledUp;
                LocalOrderSucceeded?.Invoke(message.Command);
            }
            if (message.Type == "error")
            {
                // Errors with sequence 0 come from protocol, full-council or battle-underway
                // refusals and are always shown.
                if (message.Sequence > 0)
                {
                    // Host errors must never claim to be local refusals or consume an
                    // unrelated pending order. Snapshot/welcome errors have no sequence.
                    if (!pendingLocalOrders.TryGetValue(message.Sequence, out var rejected) ||
                        rejected.Command != message.Command)
                    {
                        return;
                    }
                    pendingLocalOrders.Remove(message.Sequence);
                    ObserveCombatReply(message.Command, false);
                    if (message.Command == "xp") LastTrainingLeveledUp = false;
                }
                Notice = message.Message;
                StateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Authoritative handler for every order, the host's own included. The sender must be an
        /// active slot. Start, debug, ping, combat, cannon, pause, speed and restart are handled
        /// before the Council-phase lock; all other orders need the Council phase. Returns whether
        /// state changed, and only a change triggers a broadcast.
        /// </summary>
        private bool Execute(int owner, SessionMessage m)
        {
            if (m == null || owner < 0 || owner >= Council.Players.Length || !Council.Players[owner].IsActive)
                return Fail("This commander is not part of the active council.");
            EnsurePlanningHomes();
            var changed = false;
            string buyNotice = null;
            if (m.Command == "start")
            {
                // Start needs slot 0 and an unstarted council; homes are reset for the opening
                // wave.
                if (owner != 0 || Started) return Fail("Only the host can open the first War Council.");
                CommanderInfluence.ResetHomes(Council);
                homesWave = Council.Wave;
                Started = true; Notice = "Commanders, muster the guard."; BroadcastState(); return true;
            }
            if (!Started) return Fail("Wait for the host to open the War Council.");
            if (m.Command == "debug-enable" || m.Command == "debug-jump" || m.Command == "debug-grant") return ExecuteDebug(owner, m);
            if (m.Command == "ping") return ExecutePing(owner, m);
            if (m.Command == "combat-order") return ExecuteCombatOrder(owner, m);
            if (m.Command == "cannon-order") return ExecuteCannonOrder(owner, m);
            // Any active commander can toggle pause.
            if (m.Command == "pause") { Paused = !Paused; BroadcastState(); return true; }
            if (m.Command == "speed") { if (owner != 0) return Fail("Only the host sets battle speed."); Speed = BattlePace.Next(Speed); BroadcastState(); return true; }
            if (m.Command == "restart")
            {
                // && binds tighter than ||, so this fails when the sender is not the host or when
                // the phase is neither Defeat nor Victory.
                if (owner != 0 || Council.Phase != Phase.Defeat && Council.Phase != Phase.Victory)
                    return Fail("Only the host can restart after the campaign ends.");
                Pings.Clear();
                Council.Reset(FreshCampaignSeed()); CommanderInfluence.ResetHomes(Council); homesWave = Council.Wave; Map.Build();
                Map.SetWave(1); Battle.ApplySnapshot(new BattleSnapshot());
                Battle.Outposts.Begin(Map);
                Battle.ResetExploration(true);
                Paused = false; BroadcastState(); return true;
            }
            if (Council.Phase != Phase.Council) return Fail("Orders are locked during battle.");
            switch (m.Command)
            {
                case "flag":
                    // The flag goes at the position CanPlaceFlag returned, which may differ from
                    // the requested point.
                    if (!CanPlaceFlag(owner, new Vector3(m.X, m.Y, m.Z), out var flagPoint, out var flagReason))
                        return Fail(flagReason);
                    changed = Council.PlaceFlag(owner, flagPoint.x, flagPoint.z); break;
                case "buy": changed = BuyAndValidateFusion(owner, m.A, out buyNotice); break;
                case "contract": changed = Council.ToggleContractConsent(owner); break;
                case "claim": changed = BuyAndValidateFusion(owner, 0, out buyNotice, true); break;
                case "reroll": changed = Council.Reroll(owner); break;
                case "lock": changed = Council.ToggleLock(owner); break;
                case "xp": changed = Council.BuyXp(owner); break;
                case "garrison-upgrade": changed = Council.UpgradeGarrison(owner, Battle.Outposts, m.A, m.B); break;
                case "ready": changed = Council.ToggleReady(owner); break;
                case "sell": changed = Council.Sell(owner, m.A); break;
                case "stage": changed = Council.BenchSquad(owner, m.A); break;
                case "reserve": changed = Council.ReserveSquad(owner, m.A); break;
                case "swap":
                    var first = Council.FindSquad(owner, m.A); var second = Council.FindSquad(owner, m.B);
                    if (first == null || second == null) return Fail("Both squads must belong to your commander.");
                    // If the second squad is placed, the first must fit at the second's spot with
                    // the second excluded; after a successful swap the first takes that exact
                    // position as a free placement.
                    var exchangeSecond = second.Slot >= 0;
                    var exchangePosition = Vector3.zero;
                    string exchangeReason;
                    if (exchangeSecond && !CanPlace(first, Map.GetSquadPosition(second), out exchangePosition, out exchangeReason, second.Id))
                        return Fail(exchangeReason);
                    changed = Council.SwapReserve(owner, m.A, m.B);
                    if (changed && exchangeSecond)
                    {
                        first.FreePlaced = true;
                        first.X = exchangePosition.x;
                        first.Y = exchangePosition.y;
                        first.Z = exchangePosition.z;
                    }
                    break;
                case "priority": changed = Council.SetTargetPriority(owner, m.A, (TargetPriority)m.B); break;
                case "place":
                    var dragged = Council.FindSquad(owner, m.A); if (dragged == null) return Fail("Choose one of your own squads.");
                    if (!CanPlace(dragged, new Vector3(m.X, m.Y, m.Z), out var preview, out var reason)) return Fail(reason);
                    changed = Council.DeployAt(owner, m.A, preview.x, preview.y, preview.z); break;
                case "deploy":
                    var squad = Council.FindSquad(owner, m.A);
                    if (squad == null) return Fail("This squad belongs to another commander or no longer exists.");
                    // The slot index must be inside Map.Slots and unlocked for the current wave;
                    // melee squads may not take ridge slots.
                    if (m.B < 0 || m.B >= Map.Slots.Length || !Map.IsSlotUnlocked(m.B, Council.Wave)) return Fail("That outpost has not been secured yet.");
                    if (BattleSimulation.IsMelee(squad.Kind) && Map.SlotIsRidge[m.B]) return Fail("Melee squads need a road post. Use the ridge for ranged units.");
                    if (!CanPlace(squad, Map.Slots[m.B], out var slotPosition, out reason)) return Fail(reason);
                    changed = Council.DeployAt(owner, m.A, slotPosition.x, slotPosition.y, slotPosition.z); break;
                case "muster": changed = Muster(owner); break;
                default: return Fail("Unknown order rejected.");
            }
            Notice = buyNotice ?? Council.LastMessage;
            // After orders that move, add or remove squads, squads no longer connected to the
            // owner's influence are sent back to staging and the count is added to the notice.
            if (changed && Council.Phase == Phase.Council && (m.Command == "place" || m.Command == "deploy" || m.Command == "stage" || m.Command == "reserve" || m.Command == "sell" || m.Command == "swap" || m.Command == "buy" || m.Command == "claim" || m.Command == "muster")) Notice += RecallDisconnected(owner);
            if (changed) { BroadcastState(); StateChanged?.Invoke(); }
            return changed;
        }

        /// <summary>
        /// Records the stars of placed squads, then buys or claims. Any placed squad whose star
        /// rose and whose new footprint no longer fits at its spot is benched and named in the
        /// notice. For example, squad 5 fusing from star 1 to star 2 while overlapping a neighbour
        /// is benched.
        /// </summary>
        private bool BuyAndValidateFusion(int owner, int card, out string notice, bool claim = false)
        {
            notice = null;
            var previousStars = new Dictionary<int, int>();
            if (owner >= 0 && owner < Council.Players.Length)
                foreach (var existing in Council.Players[owner].Squads)
                    if (existing.Slot >= 0) previousStars[existing.Id] = existing.Star;
            var purchased = claim ? Council.ClaimContractReward(owner) : Council.Buy(owner, card);
            if (!purchased) return false;
            notice = Council.LastMessage;
            var bumped = new List<string>();
            foreach (var squad in Council.Players[owner].Squads)
            {
                if (squad.Slot >= 0 && previousStars.TryGetValue(squad.Id, out var oldStar) && squad.Star > oldStar
                    && !CanPlace(squad, Map.GetSquadPosition(squad), out _, out _)
                    && Council.BenchSquad(owner, squad.Id))
                    bumped.Add(CouncilModel.Definitions[(int)squad.Kind].Name);
            }
            if (bumped.Count > 0)
                notice += " Upgraded formations need more room and returned to army staging: " +
                          string.Join(", ", bumped) + ".";
            notice += RecallDisconnected(owner);
            return true;
        }

        private string RecallDisconnected(int owner)
        {
            // Returns an empty string outside the Council phase or for an invalid owner, so
            // callers can always append the result.
            if (Council.Phase != Phase.Council || owner < 0 || owner >= Council.Players.Length)
                return "";
            var connected = CommanderInfluence.GetConnectedSquadIds(Council, owner);
            var recalled = 0;
            foreach (var squad in Council.Players[owner].Squads)
                if (squad.Slot >= 0 && !connected.Contains(squad.Id) && Council.BenchSquad(owner, squad.Id)) recalled++;
            if (recalled == 0) return "";
            // For example, two recalled squads give " 2 disconnected squads returned to army
            // staging. All units and upgrades are retained."
            return " " + recalled + " disconnected " + (recalled == 1 ? "squad returned" : "squads returned") +
                   " to army staging. All units and upgrades are retained.";
        }

        /// <summary>
        /// Host only: resets homes once per wave during a started Council phase, tracked through
        /// homesWave.
        /// </summary>
        private void EnsurePlanningHomes()
        {
            if (!IsHost || !Started || Council.Phase != Phase.Council || homesWave == Council.Wave) return;
            CommanderInfluence.ResetHomes(Council);
            homesWave = Council.Wave;
        }

        /// <summary>Gives a joining commander without a home the offered position
        /// farthest from the homes of the other active commanders.</summary>
        private void EnsureJoiningHome(int slot)
        {
            var commander = Council.Players[slot];
            if (commander.HasHome) return;
            var offers = new[] { -30f, 30f, -10f, 10f, 0f, -22f, 22f };
            var best = 0f; var bestDistance = -1f;
            foreach (var offer in offers)
            {
                var distance = float.MaxValue;
                foreach (var other in Council.Players)
                {
                    if (other.Id == slot || !other.IsActive || !other.HasHome) continue;
                    distance = Mathf.Min(distance, Mathf.Abs(other.HomeX - offer));
                }
                if (distance > bestDistance) { bestDistance = distance; best = offer; }
            }
            // Every joining home is placed at Z 125.
            commander.HomeX = best; commander.HomeZ = 125;
            commander.HasHome = true;
        }

        /// <summary>Plants the war flag if needed and deploys squads up to the cap.</summary>
        private bool Muster(int owner)
        {
            var commander = Council.Players[owner];
            var passes = 0; var changed = false;
            if (!commander.HasRally)
            {
                // Plant the war flag automatically.
                var planted = false;
                // Search outward from the commander's home in square rings.
                for (var radius = 0; radius <= 24 && !planted; radius += 2)
                    for (var dx = -radius; dx <= radius && !planted; dx += 2)
                        for (var dz = -radius; dz <= radius && !planted; dz += 2)
                        {
                            // Only points on a ring's edge are tested, so inner points are not
                            // tried again at larger radii.
                            if (Mathf.Abs(dx) != radius && Mathf.Abs(dz) != radius) continue;
                            if (!CanPlaceFlag(owner, new Vector3(commander.HomeX + dx, 0, commander.HomeZ + dz), out var flag, out _)) continue;
                            planted = Council.PlaceFlag(owner, flag.x, flag.z);
                        }
                if (!planted) return Fail("No clear place for your war flag was found. Plant it manually first.");
                changed = true;
            }
            // The 45-pass limit stops the loop when purchases or rerolls keep succeeding without
            // any squad being deployed.
            while (commander.DeployedCount < commander.DeploymentCap && passes++ < 45)
            {
                SquadState rescued = null;
                // Squads with slot -2 go first, then staged squads.
                foreach (var squad in commander.Squads) if (squad.Slot == -2) { rescued = squad; break; }
                if (rescued == null) foreach (var squad in commander.Squads) if (squad.Slot == -1) { rescued = squad; break; }
                if (rescued == null)
                {
                    var bought = false;
                    // Cards 0 to 4 are tried in order and the first purchase wins; if none
                    // succeeds, a reroll is tried, and the loop ends when that also fails.
                    for (var card = 0; card < 5; card++) { if (BuyAndValidateFusion(owner, card, out _)) { bought = true; changed = true; break; } }
                    if (!bought)
                    {
                        if (!Council.Reroll(owner))
                        {
                            // Nothing could be bought or rerolled.
                            break;
                        }
                        continue;
                    }
                    // A purchase can fuse into an existing squad and leave no undeployed squad, so
                    // the loop tries again.
                    foreach (var squad in commander.Squads) if (squad.Slot < 0) { rescued = squad; break; }
                    if (rescued == null) continue;
                }
                // Try each outpost and points stepping toward the nearest active road.
                var found = false;
                var bestPosition = Vector3.zero; var bestScore = float.MaxValue;
                // Waves up to 4 aim at the fixed point (0, 0, 115); later waves use the map's
                // council focus.
                var focus = Council.Wave <= 4 ? new Vector3(0, 0, 115) : Map.CouncilFocus(Council.Wave);
                var routes = BattleSimulation.ActiveRoutes(Council.Wave, Council.ActivePlayerCount);
                for (var post = 0; post < Map.Slots.Length; post++)
                {
                    // The flattened direction from a post to its nearest active road. If the post
                    // lies on the road, Normalize leaves a zero vector and all three depths test
                    // the post itself.
                    var road = NearestActiveRoad(Map.Slots[post], routes) - Map.Slots[post];
                    road.y = 0; road.Normalize();
                    for (var depth = 0; depth < 3; depth++)
                    {
                        // Candidates are 0, 2.8 and 5.6 units from the post toward the road.
                        var candidate = Map.Slots[post] + road * (depth * 2.8f);
                        if (!TryMusterPosition(rescued, candidate, routes, focus, out var validPosition, out var score)) continue;
                        if (score >= bestScore) continue;
                        bestScore = score; bestPosition = validPosition; found = true;
                    }
                }
                if (!found)
                {
                    // If no outpost is usable, search around the rally point.
                    var localRallyRadius = (int)CommanderInfluence.FlagRadius(Council.Wave);
                    // Falls back to a grid with step 2 covering the flag radius around the rally
                    // point.
                    for (var x = -localRallyRadius; x <= localRallyRadius; x += 2)
                        for (var z = -localRallyRadius; z <= localRallyRadius; z += 2)
                        {
                            var candidate = new Vector3(commander.RallyX + x, 0, commander.RallyZ + z);
                            if (!TryMusterPosition(rescued, candidate, routes, focus, out var validPosition, out var score) ||
                                score >= bestScore) continue;
                            bestScore = score; bestPosition = validPosition; found = true;
                        }
                }
                // Stops when no spot is valid or the council refuses the deployment, so a blocked
                // squad cannot loop forever.
                if (!found || !Council.DeployAt(owner, rescued.Id, bestPosition.x, bestPosition.y, bestPosition.z))
                    break;
                changed = true;
            }
            return changed;
        }

        /// <summary>Scores one candidate position for muster; lower scores are better.</summary>
        private bool TryMusterPosition(SquadState squad, Vector3 candidate, int[] activeRoutes, Vector3 focus,
            out Vector3 position, out float score)
        {
            position = candidate; score = float.MaxValue;
            if (!CommanderInfluence.Contains(Council, squad.Owner, candidate.x, candidate.z,
                CanyonTerrain.FootprintRadius(squad.Kind, squad.Star), squad.Id)) return false;
            if (!CanPlace(squad, candidate, out position, out _)) return false;
            var def = CouncilModel.Definitions[(int)squad.Kind];
            var ridge = Map.IsHighGround(position);
            if (def.IsMelee && ridge) return false;
            var road = BattleSimulation.FlatDistance(position, NearestActiveRoad(position, activeRoutes));
            var threatPadding = def.IsMelee
                ? BattleSimulation.AggroRadius(squad.Kind) - 0.25f
                : BattleSimulation.EffectiveRange(squad.Kind, Council.Wave, ridge) - 0.4f;
            if (road > threatPadding) return false;
            score = BattleSimulation.FlatDistance(position, focus) + road * 0.45f;
            if (!def.IsMelee && ridge) score -= 3f;
            return true;
        }

        /// <summary>
        /// Projects the position onto every segment of the given routes in the XZ plane, with the
        /// parameter clamped to 0–1, and returns the closest point. A segment shorter than 0.01
        /// uses its start point, and with no segments the position itself is returned.
        /// </summary>
        private Vector3 NearestActiveRoad(Vector3 position, int[] routes)
        {
            var best = float.MaxValue; var point = position;
            foreach (var route in routes)
                for (var i = 0; i < Map.Routes[route].Length - 1; i++)
                {
                    var a = Map.Routes[route][i];
                    var delta = Map.Routes[route][i + 1] - a; delta.y = 0;
                    var offset = position - a; offset.y = 0;
                    var score = delta.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(offset, delta) / delta.sqrMagnitude) : 0;
                    var nearest = a + delta * score;
                    var distance = BattleSimulation.FlatDistance(position, nearest);
                    if (distance < best) { best = distance; point = nearest; }
                }
            return point;
        }

        /// <summary>
        /// Sets Notice and returns false, so handlers can return its result directly.
        /// </summary>
        private bool Fail(string message) { Notice = message; return false; }
        /// <summary>
        /// Commands pass their command and sequence so the joiner can clear the matching pending
        /// order; other errors use sequence 0.
        /// </summary>
        private void Error(int peer, string message, string command = null, int commandSequence = 0)
        {
            Relay.SendToPeer(peer, Pack(new SessionMessage{
                Type = "error", Message = message, Command = command, Sequence = commandSequence
            }));
        }

        /// <summary>
        /// Ages pings and refreshes exploration before exporting. Each call, welcomes included,
        /// takes the next stateSequence, so snapshot numbers rise by one per export.
        /// </summary>
        private SessionMessage State(string type = "state", int slot = -1)
        {
            TickPings();
            Battle.RefreshExploration();
            return new SessionMessage
            {
                Type = type, Sequence = ++stateSequence,
                Slot = slot, Council = Council.ExportSnapshot(), Battle = Battle.ExportSnapshot(),
                DebugSession = DebugSession, DebugRevision = DebugRevision,
                Started = Started, Paused = Paused, Speed = Speed,
                BarrierBroken = Map.BarrierBroken,
                PingRevision = Pings.Revision, Pings = Pings.Export(Council, Battle, Map)
            };
        }

        /// <summary>
        /// A welcome has no envelope, so the joiner decodes it inline. On success its sequence
        /// becomes the published floor, so older encodes are not sent after it; on failure the peer
        /// and slot are kept for retry in Update.
        /// </summary>
        private void SendWelcome(int peer, int slot)
        {
            var welcome = State("welcome", slot);
            if (SendState(Pack(welcome), welcome.Sequence, peer))
            { lastPublishedStateSequence = Math.Max(lastPublishedStateSequence, welcome.Sequence); pendingWelcomes.Remove(peer); }
            else pendingWelcomes[peer] = slot;
        }

        /// <summary>
        /// Does nothing without peers. If an encode is still running the export is skipped and
        /// counted, so the next interval's broadcast carries the latest state instead.
        /// </summary>
        public void BroadcastState()
        {
            if (!IsHost || !Relay.IsConnected || peers.Count == 0) return;
            if (encodeTask != null && !encodeTask.IsCompleted) { CoalescedEncodes++; return; }
            EnsurePlanningHomes();
            var exportTimer = System.Diagnostics.Stopwatch.StartNew();
            var state = State();
            exportTimer.Stop();
            LastExportMs = exportTimer.Elapsed.TotalMilliseconds;
            QueueEncode(state);
        }

        /// <summary>Send one logical frame. Several independent fragments keep WebGL memory bounded.</summary>
        private bool SendState(byte[] packet, int frame, int peer)
        {
            // The 524288-byte limit also limits fragments to ceil(524288 / 49152) = 11, matching
            // MaxStateParts.
            if (packet.Length > MaxStateBytes) { Debug.LogError("State exceeds the bounded snapshot budget."); return false; }
            LastSnapshotParts = (packet.Length + PartBytes - 1) / PartBytes;
            // Each frame is split once and its fragments are handed to the Relay
            // as a single batch per peer.
            var parts = new List<byte[]>(LastSnapshotParts);
            // A packet that fits in one part is sent without a header, because Assemble rejects
            // totals below 2.
            if (packet.Length <= PartBytes)
            {
                parts.Add(packet); // A small state ships as a single packet.
            }
            else
            for (var offset = 0; offset < LastSnapshotParts; offset++)
            {
                var length = Math.Min(PartBytes, packet.Length - offset * PartBytes);
                using (var itemMemory = new MemoryStream(length + 16))
                using (var item = new BinaryWriter(itemMemory))
                {
                    item.Write(PartMagic); item.Write(frame); item.Write((ushort)offset);
                    item.Write((ushort)LastSnapshotParts); item.Write(length); item.Write(packet, offset * PartBytes, length);
                    parts.Add(itemMemory.ToArray());
                }
            }
            // A broadcast skips peers waiting for a welcome and returns false if any batch send
            // failed.
            if (peer >= 0) return Relay.SendBatchToPeer(peer, parts);
            var all = true;
            foreach (var pair in peers)
                if (!pendingWelcomes.ContainsKey(pair.Key))
                    all &= Relay.SendBatchToPeer(pair.Key, parts);
            return all;
        }

        /// <summary>
        /// A fragment is at least its 16-byte header and starts with PartMagic.
        /// </summary>
        private static bool IsPart(byte[] packet)
        { return packet != null && packet.Length >= 16 && BitConverter.ToUInt32(packet, 0) == PartMagic; }

        /// <summary>Returns a completed state once. Partial or too-old state must be discarded.</summary>
        private byte[] Assemble(byte[] packet)
        {
            using (var source = new MemoryStream(packet))
            using (var reader = new BinaryReader(source))
            {
                reader.ReadUInt32();
                var frame = reader.ReadInt32(); var index = reader.ReadUInt16(); var total = reader.ReadUInt16();
                var length = reader.ReadInt32();
                // Header checks: 2 to 11 parts, index inside total, and a length of 1 to 49152
                // that matches the bytes after the header.
                if (total < 2 || total > MaxStateParts || index >= total || length < 1 || length > PartBytes || length != packet.Length - 16)
                    throw new InvalidDataException("Invalid state fragment");
                if (frame <= lastStateSequence) return null;
                if (frame < incomingState) return null;
                if (frame != incomingState || incomingParts == null || Time.unscaledTime > incomingDeadline)
                {
                    incomingState = frame; incomingParts = new byte[total][]; incomingBytes = incomingCount = 0;
                    incomingDeadline = Time.unscaledTime + 3f;
                }
                // All fragments of one frame must agree on their count.
                if (incomingParts.Length != total) throw new InvalidDataException("Changed fragment count");
                if (incomingParts[index] != null) return null;
                incomingParts[index] = reader.ReadBytes(length); incomingCount++; incomingBytes += length;
                // The running total is checked as parts arrive, so the buffer never exceeds the
                // state size limit.
                if (incomingBytes > MaxStateBytes) throw new InvalidDataException("State fragments too large");
                if (incomingCount != total) return null;
                var complete = new byte[incomingBytes]; var destination = 0;
                foreach (var part in incomingParts) { Buffer.BlockCopy(part, 0, complete, destination, part.Length); destination += part.Length; }
                incomingParts = null; incomingCount = 0;
                return complete;
            }
        }

        /// <summary>
        /// Removes angle brackets and line breaks, trims, uses "Commander" for null or empty, and
        /// keeps at most 22 characters; for example " &lt;b&gt;Scout&lt;/b&gt; " becomes
        /// "bScout/b".
        /// </summary>
        private static string Clean(string name)
        {
            name = (name ?? "Commander").Replace("<", "").Replace(">", "").Replace("\n", "").Replace("\r", "").Trim();
            if (name.Length == 0) name = "Commander";
            return name.Length <= 22 ? name : name.Substring(0, 22);
        }

        public static byte[] Pack(SessionMessage message)
        {
            return PackMeasured(message).Packet;
        }

        /// <summary>
        /// Runs inline for Pack or on a worker from StartEncode, timing the JSON, UTF-8 and Deflate
        /// stages and recording the thread. Only "state" messages get the 4-byte envelope marker;
        /// all other types are plain Deflate data.
        /// </summary>
        public static SnapshotEncodingResult PackMeasured(SessionMessage message)
        {
            var result = new SnapshotEncodingResult
            {
                Sequence = message.Sequence,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId
            };
            var total = System.Diagnostics.Stopwatch.StartNew();
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var json = JsonUtility.ToJson(message);
            timer.Stop(); result.JsonMs = timer.Elapsed.TotalMilliseconds;
            timer.Restart();
            var input = Encoding.UTF8.GetBytes(json);
            timer.Stop(); result.Utf8Ms = timer.Elapsed.TotalMilliseconds;
            result.ExpandedBytes = input.Length;
            timer.Restart();
            using (var memory = new MemoryStream())
            {
                var compressed = CompressionLevel.Fastest;
                // The stream is left open so the compressed bytes can still be read after
                // disposing the Deflate stream, which writes out its final block.
                using (var stream = new DeflateStream(memory, compressed, true)) stream.Write(input, 0, input.Length);
                var deflated = memory.ToArray();
                if (message.Type != "state") { result.Packet = deflated; }
                else
                {
                    // Full state carries a marker so receivers can recognise and decode it separately.
                    using (var wrapped = new MemoryStream(deflated.Length + 4))
                    using (var writer = new BinaryWriter(wrapped))
                    {
                        writer.Write(StateEnvelopeMagic); writer.Write(deflated);
                        result.Packet = wrapped.ToArray();
                    }
                }
            }
            timer.Stop(); result.CompressionMs = timer.Elapsed.TotalMilliseconds;
            total.Stop(); result.TotalMs = total.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Enveloped states are recognised by their first four bytes; the payload must be longer
        /// than the marker.
        /// </summary>
        private static bool IsStateEnvelope(byte[] data)
        {
            return data != null && data.Length > 4 && BitConverter.ToUInt32(data, 0) == StateEnvelopeMagic;
        }

        /// <summary>
        /// Rejects input over MaxStateBytes, skips the marker if present, then inflates in
        /// 4096-byte chunks and throws once the output would exceed maxExpandedBytes. With the
        /// host's 4096 limit, a command expanding to 5000 bytes fails on its second chunk. An
        /// enveloped payload must decode to a "state" message.
        /// </summary>
        public static SessionMessage Unpack(byte[] data, int maxExpandedBytes = 6000000)
        {
            if (data == null || data.Length > MaxStateBytes) throw new InvalidDataException("Invalid packet size");
            var enveloped = IsStateEnvelope(data);
            using (var input = new MemoryStream(data, enveloped ? 4 : 0, data.Length - (enveloped ? 4 : 0)))
            using (var stream = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[4096]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + count > maxExpandedBytes) throw new InvalidDataException("Expanded packet too large");
                    output.Write(buffer, 0, count);
                }
                var message = JsonUtility.FromJson<SessionMessage>(Encoding.UTF8.GetString(output.ToArray()));
                if (enveloped && (message == null || message.Type != "state"))
                    throw new InvalidDataException("Non-state message in replaceable snapshot envelope");
                return message;
            }
        }

        /// <summary>
        /// The two marker constants differ, so fragments and enveloped states can be told apart by
        /// their first four bytes.
        /// </summary>
        private const int PartBytes = 49152;
        public const int MaxStateBytes = 524288;
        public const int MaxStateParts = 11;
        private const uint PartMagic = 1347635030u;
        private const uint StateEnvelopeMagic = 961759062u;
        /// <summary>
        /// Joiner orders awaiting a reply, keyed by command sequence; a reply must match both the
        /// sequence and the command name.
        /// </summary>
        private readonly Dictionary<int, PendingOrder> pendingLocalOrders = new Dictionary<int, PendingOrder>();
        private struct PendingOrder { public string Command; public float SentAt; }
        /// <summary>
        /// Host only: relay peer id to council slot for seated joiners.
        /// </summary>
        private readonly Dictionary<int, int> peers = new Dictionary<int, int>();
        /// <summary>
        /// Highest command sequence accepted per peer, used to drop repeats and out-of-order
        /// commands.
        /// </summary>
        private readonly Dictionary<int, int> lastCommands = new Dictionary<int, int>();
        /// <summary>
        /// Slots of disconnected players, kept active until the next Council phase.
        /// </summary>
        private readonly HashSet<int> pendingDepartures = new HashSet<int>();
        /// <summary>
        /// Start time of each peer's current one-second rate window and the count of messages
        /// inside it.
        /// </summary>
        private readonly Dictionary<int, float> commandWindow = new Dictionary<int, float>();
        private readonly Dictionary<int, int> commandCount = new Dictionary<int, int>();
        /// <summary>
        /// Peers whose welcome failed to send, with the slot to welcome them into; broadcasts skip
        /// them.
        /// </summary>
        private readonly Dictionary<int, int> pendingWelcomes = new Dictionary<int, int>();
        public readonly BattlePings Pings = new BattlePings();
        /// <summary>
        /// sequence numbers local commands, stateSequence numbers exported snapshots, and
        /// lastPublishedStateSequence is the newest one actually sent.
        /// </summary>
        private int sequence, stateSequence, lastPublishedStateSequence = -1;
        /// <summary>
        /// Wave the host's pings belong to; a different council wave clears them.
        /// </summary>
        private int pingsWave = -1;
        public readonly ReplicaPresentationBuffer Presentation =
            new ReplicaPresentationBuffer();
        /// <summary>
        /// lastStateSequence is the newest snapshot a joiner applied; homesWave is the wave the
        /// host last reset homes for.
        /// </summary>
        private int lastStateSequence = -1, homesWave;
        /// <summary>
        /// Host time accumulated toward the next snapshot interval.
        /// </summary>
        private float clock;
        /// <summary>
        /// Frame being assembled, its parts by index, how many have arrived, their total bytes and
        /// when collection restarts.
        /// </summary>
        private int incomingState = -1;
        private byte[][] incomingParts;
        private int incomingCount, incomingBytes;
        private float incomingDeadline;
        /// <summary>
        /// Unscaled time before which the host performance log stays silent.
        /// </summary>
        private float nextPerformanceLog;
    }
}
