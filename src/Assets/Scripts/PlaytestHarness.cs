/*
 * Runs an unattended networked playtest when the process is launched with relay host or join
 * arguments. Initialize starts the Run coroutine, which connects through the Relay coordinator and
 * waits for the required party. It then either plays the requested waves, issuing training,
 * muster, ping and ready orders, or, when the stress fixture is present, runs a timed benchmark
 * instead. Every stage calls Write, which stores game, network and benchmark state as JSON in the
 * --test-output folder next to PNG captures. Fields such as committedPosts, the benchmark record
 * and the party flags carry state between coroutine stages and the coordinator event handlers.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Pritanor {

/// <summary>
/// Automated acceptance path. It only runs when command-line arguments such as --relay-host
/// are present, so normal builds keep their manual interface.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class OnlinePlaytest : MonoBehaviour
{
    /// <summary>
    /// Serialized with JsonUtility in Write, so each public field becomes a JSON key and renaming
    /// one changes the output. A new instance is filled on every Write call.
    /// </summary>
    [Serializable]
    sealed class Report
    {
        /// <summary>
        /// status is the stage label passed to Write. notice prefers configurationError over the
        /// coordinator's notice, and training carries trainingNote.
        /// </summary>
        public string status, notice, phase, cloudProjectId, training;
        public int localSlot, players, wave, snapshots;
        public int spawned, killed, alive, staged, deployed, peak;
        /// <summary>
        /// Economy figures are copied from the local commander's last-wave values. The bounty and
        /// remainder fields are in the commander's own units, not whole gold.
        /// </summary>
        public int gold, level, xp, lastIncome, lastInterest, lastFlawless;
        public int lastRawBountyUnits, lastPaidBountyUnits, fractionalGoldUnits;
        /// <summary>
        /// returnedToStaging and retainedFieldPosts are derived checks, and both are forced false
        /// while the stress fixture is observed.
        /// </summary>
        public bool host, connected, returnedToStaging, retainedFieldPosts;
        public int committedPostCount, lastOutpostGold, lastOutpostXp, lastWaveXp;
        public float fps, meanStepMs, p95StepMs;
        public int snapshotBytes, snapshotParts;
        /// <summary>
        /// Describes the local commander's first squad and stays zero when it owns none.
        /// formationSquads and freePlacedSquads count active commanders only.
        /// </summary>
        public int firstSquadId, firstSquadSlot, formationSquads, freePlacedSquads;
        public int totalOwnedSquads, totalStagedSquads;
        public bool firstSquadFreePlaced;
        public bool hasWarFlag; public float flagX, flagZ; public float gateHealth;
        /// <summary>
        /// packets is the length of the battle's packet plan, or zero when there is no plan.
        /// </summary>
        public float battleElapsed, battleSpeed; public int packet, packets, leaked;
        /// <summary>
        /// Filled after construction by scanning living enemies and summing each defender member's
        /// cast count.
        /// </summary>
        public int twoStarEnemies, threeStarEnemies, specialCasts;
        public Rect cameraViewport;
        public float firstSquadX, firstSquadY, firstSquadZ;
        /// <summary>
        /// Indexed by commander Id and holding each active commander's deployed count. Inactive
        /// slots stay zero.
        /// </summary>
        public int[] formationOwnerCounts;
        public BenchmarkReport benchmark;
        public BattleRecap recap;
        /// <summary>
        /// Timing values copied from the coordinator's most recent snapshot encode, decode and
        /// apply.
        /// </summary>
        public double snapshotDecodeMs, snapshotApplyMs, snapshotEncodeMs, snapshotExportMs;
        public int coalescedSnapshots;
        public double snapshotCopyMs, snapshotJsonMs, snapshotCompressionMs;
        public int encodeWorkerThread, coalescedEncodes, encodesCompleted;
        /// <summary>
        /// The three sender values are masks taken from the coordinator's ping tracker.
        /// pingsObserved is its accepted count.
        /// </summary>
        public int pingSenders, pingLocationSenders, pingUnitSenders, pingsObserved;
        public CombatOrderTestReport combatOrders;
        public int expectedPlayers;
        public int controlTraceEvents;
        public bool incompletePartyCombatObserved;
        public string controlTraceError;
    }

    /// <summary>
    /// A single instance is filled in place by RunCombatOrderTest and embedded in every Report, so
    /// partial progress appears in earlier writes. passed requires every boolean check plus anchor
    /// drift under 0.001.
    /// </summary>
    [Serializable]
    public sealed class CombatOrderTestReport
    {
        public bool enabled, passed, moveAccepted, returnAccepted, focusAccepted, autoAccepted;
        public bool automaticRelease, wrongOwnerRejected, postsUnchanged;
        /// <summary>
        /// acceptedReplies and rejectedReplies are the coordinator's running totals after the
        /// latest order, not counts for one order.
        /// </summary>
        public int owner, squadId, focusId, protocol, acceptedReplies, rejectedReplies;
        /// <summary>
        /// observedTravel is the largest flat distance from the squad's starting position.
        /// maximumAnchorDrift is the largest movement of its anchor, which must stay below 0.001
        /// for a pass.
        /// </summary>
        public float observedTravel, maximumAnchorDrift;
        public string error;
        public string method = "Opt-in real Relay command/ack and replicated-pose checks against an ordinary purchased army. Uses production owner commands, no injected combat state or stats.";
    }

    /// <summary>
    /// Written once to debug-relay-validation.json by RunDebugRelayTest, separately from Write.
    /// passed holds only when every converged value matches what the setup commands produce.
    /// </summary>
    [Serializable]
    sealed class DebugRelayReport
    {
        public bool passed, host, connected, debugSession;
        public string utc, error;
        public int protocol, players, localSlot, revision, wave, gold, level, bench, snapshots;
        public float rawSpeed;
    }

    /// <summary>
    /// One JSON line appended to control-orders.jsonl for each traced start or speed order. stack
    /// locates the code that issued the order.
    /// </summary>
    [Serializable]
    sealed class ControlTrace
    {
        public string utc, command, origin, phase, stack;
        public int players, requiredPlayers, localSlot;
        public bool started;
        public float speed;
    }

    /// <summary>
    /// One instance lives for the whole run and is referenced by every Report, so each later Write
    /// shows the current peaks and statistics.
    /// </summary>
    [Serializable]
    sealed class BenchmarkReport
    {
        public bool enabled, fixtureAppliedByThisHost, fixtureObserved,
            stressStartedByThisHost, stressReplicaObserved, connectedThroughout,
            frameTimingEnabled, cpuTimingAvailable, gpuTimingAvailable, snapshotSizesAvailable;
        public string cpu, gpu, graphicsApi, unityVersion, captureError;
        public string fixture =
            "Explicit opt-in wave-25 fixture; four maximum-level commanders, validated explicit flags, 80 mixed three-star squads at legacy load-test anchors (not a legal campaign formation), 1000 gold each; stress gate damage scaled 0.001.";
        public string measurement =
            "Local process measurements during real Relay traffic; not a remote-latency or visible-window FPS proof. Wall/CPU frame time includes waits. Capture rendering is measured separately and excludes the game UI.";
        public string stepMeasurement =
            "Host simulation mean is the game's EMA; p95 covers its most recent 512 step samples. Step count derives from battle elapsed / 0.05. Clients do not simulate combat.";
        public string networkMeasurement =
            "Compressed snapshot bytes/parts are host-produced sizes, not confirmed delivered bandwidth. Clients report received snapshot counts and gaps.";
        /// <summary>
        /// requestedEnemies falls back to the battle total when no stress count was given. The peak
        /// fields are maxima over every ObservePeaks call.
        /// </summary>
        public int requestedEnemies, targetFrameRate, screenWidth, screenHeight;
        public int peakEnemies, peakSquads, peakSoldiers;
        public int frameSamples, cpuFrameSamples, gpuFrameSamples;
        public int simulationStepsFromElapsed, snapshotsDuringBenchmark;
        public int peakSnapshotBytes, peakSnapshotParts, sceneCaptures;
        public int theoreticalMaxSoldiers = 560;
        public float requestedSeconds, wallSeconds, simulatedSeconds;
        public float simulationMeanStepMsEma, simulationP95StepMsRecent512;
        /// <summary>
        /// Wall frame samples divided by wall seconds, computed in RefreshMetrics.
        /// </summary>
        public double measuredFramesPerSecond;
        public double wallMeanFrameMs, wallP95FrameMs, wallMaxFrameMs;
        public double cpuMeanFrameMs, cpuP95FrameMs, gpuMeanFrameMs, gpuP95FrameMs;
        public double maxSnapshotGapSeconds, sceneCaptureTotalMs;
    }

    ValeguardGame game;
    /// <summary>
    /// Reused for the whole run, and embedded by reference in each Report.
    /// </summary>
    readonly CombatOrderTestReport combatOrderTest = new CombatOrderTestReport();
    /// <summary>
    /// Result of the latest SendTestCombat. It is true only when the accepted counter rose before
    /// the wait ended.
    /// </summary>
    bool combatReplyAccepted;
    /// <summary>
    /// folder is the --test-output directory. pendingCapture passes a path to LateUpdate. Once
    /// configurationError is set, it replaces the notice in every later report.
    /// </summary>
    string folder, pendingCapture, configurationError, trainingNote;
    /// <summary>
    /// Defaults for when --test-players or --test-waves are absent; ReadOptions overwrites them.
    /// </summary>
    int testPlayers = 4, testWaves = 1;
    /// <summary>
    /// A stressCount of 0 means no stress fixture. A targetFps of -1 means uncapped.
    /// </summary>
    int stressCount, targetFps;
    float benchmarkSeconds = 30f;
    /// <summary>
    /// Holds Copy() results for every local squad with a slot at the moment ready was sent.
    /// RetainedPosts compares against them after the wave.
    /// </summary>
    List<SquadState> committedPosts = new List<SquadState>();
    bool fixtureApplied, fixtureObserved, stressStarted;
    /// <summary>
    /// The war flag captured together with committedPosts. RetainedPosts compares its coordinates
    /// by exact float equality.
    /// </summary>
    bool committedFlag;
    float committedFlagX, committedFlagZ;
    readonly BenchmarkReport benchmark = new BenchmarkReport();
    /// <summary>
    /// Per-frame samples in milliseconds collected by the benchmark loop, each list preallocated
    /// for 12000 entries.
    /// </summary>
    readonly List<double> wallFrames = new List<double>(12000);
    readonly List<double> cpuFrames = new List<double>(12000);
    readonly List<double> gpuFrames = new List<double>(12000);
    /// <summary>
    /// Single-element buffer reused for every FrameTimingManager.GetLatestTimings call.
    /// </summary>
    readonly FrameTiming[] frameTiming = new FrameTiming[1];
    /// <summary>
    /// Start timestamp of the last recorded frame timing, so the same frame is never added twice.
    /// </summary>
    ulong lastFrameTimestamp;
    /// <summary>
    /// The coordinator whose events Run subscribed to. It stays null if Run stops before
    /// subscribing, and OnDestroy relies on that.
    /// </summary>
    OnlineCoordinator traceOnline;
    /// <summary>
    /// harnessStarting is true only while StartRequiredParty sends start, which lets
    /// TraceControlOrder label the origin. incompletePartyCombatObserved latches once combat is
    /// seen without the full party.
    /// </summary>
    bool harnessStarting, incompletePartyCombatObserved;
    int controlTraceEvents;
    string controlTraceError;

    /// <summary>
    /// Sends one combat order and waits up to 8 real seconds for the accepted or rejected counter
    /// to change, or for the Relay to disconnect. A timeout or disconnect leaves
    /// combatReplyAccepted false. After the reply it waits a further 0.4 seconds before returning.
    /// </summary>
    System.Collections.IEnumerator SendTestCombat(int squad, CombatOrderKind kind, Vector3 point, int enemy = -1) {
        OnlineCoordinator net = game.Online;
        // Counter baselines are taken before sending, so any change afterwards counts as the reply
        // to this order.
        int accepted = net.CombatOrdersAccepted, rejected = net.CombatOrdersRejected;
        combatReplyAccepted = false;
        net.CombatOrder(squad, kind, point, enemy);
        // realtimeSinceStartup ignores Time.timeScale, so the timeout still runs when the game is
        // paused or slowed.
        float until = Time.realtimeSinceStartup + 8f;
        while (net.Relay.IsConnected && Time.realtimeSinceStartup < until
               && net.CombatOrdersAccepted == accepted && net.CombatOrdersRejected == rejected)
            yield return null;
        combatReplyAccepted = net.CombatOrdersAccepted > accepted;
        combatOrderTest.acceptedReplies = net.CombatOrdersAccepted;
        combatOrderTest.rejectedReplies = net.CombatOrdersRejected;
        yield return new WaitForSecondsRealtime(0.4f);
    }

    /// <summary>
    /// Runs after ready and waits up to 30 s for combat. It finds an owned ground squad with a
    /// clear 4 m route and attack-moves it, expecting travel and automatic release while the anchor
    /// stays put. It then checks return and auto orders, the rejection of an order on another
    /// owner's squad, and a focus order on an enemy already in reach. Early failures set error and
    /// return with passed false; Run treats that as a failure.
    /// </summary>
    System.Collections.IEnumerator RunCombatOrderTest() {
        var report = combatOrderTest;
        report.enabled = true;
        report.owner = game.Online.LocalSlot;
        report.protocol = 23;
        float ready = Time.realtimeSinceStartup + 30f;
        // Leaves the loop once the battle runs in combat phase, or after 30 seconds.
        while (Time.realtimeSinceStartup < ready && (!game.Battle.Running || game.Council.Phase != Phase.Combat))
            yield return null;
        if (!game.Battle.Running) { report.error = "Combat did not start for the command test."; yield break; }
        DefenderState squadState = null;
        Vector3 destination = Vector3.zero;
        // Skips squads of other owners, dead squads and friendly flying squads, because the route
        // check below tests ground segments.
        foreach (DefenderState candidate in game.Battle.Defenders) {
            if (candidate.Squad.Owner != report.owner || !candidate.Alive
                || BattleSimulation.IsFriendlyFlying(candidate.Squad.Kind)) continue;
            // Tries eight headings 45 degrees apart, each 4 m from the anchor. For example, angle
            // 2 rotates forward by 90 degrees, giving a point 4 m along world +X.
            for (int angle = 0; angle < 8; angle++) {
                Vector3 next = candidate.Anchor + Quaternion.Euler(0f, angle * 45f, 0f) * Vector3.forward * 4f;
                bool clear = true;
                // A heading is clear only if every member's path, from its current position to its
                // formation offset around the destination, passes CombatGroundSegment. The body
                // radius is scaled by 0.86. The first blocked member ends the loop.
                for (int member = 0; member < candidate.Members.Length && clear; member++) {
                    // The formation offset is rotated 180 degrees about Y before being added to
                    // the destination point.
                    Vector3 around = Quaternion.Euler(0f, 180f, 0f)
                        * BattleSimulation.MemberOffset(member, candidate.Members.Length, candidate.Squad.Kind);
                    clear = game.Map.CombatGroundSegment(candidate.Members[member].Position, next + around,
                        CanyonTerrain.MemberBodyRadius(candidate.Squad.Kind, candidate.Squad.Star) * 0.86f);
                }
                if (!clear) continue;
                squadState = candidate; destination = next; break;
            }
            if (squadState != null) break;
        }
        if (squadState == null) { report.error = "No owned army had a clear four-metre movement route."; yield break; }
        report.squadId = squadState.Squad.Id;
        Vector3 anchor = squadState.Anchor, start = squadState.Position;
        // Selects the squad through the game's SelectFieldSquad message so that the following UI
        // capture shows it selected. RequireReceiver makes Unity log an error if no receiver
        // handles it.
        game.SendMessage("SelectFieldSquad", squadState.Squad, SendMessageOptions.RequireReceiver);
        yield return SendTestCombat(report.squadId, CombatOrderKind.AttackMove, destination, -1);
        report.moveAccepted = combatReplyAccepted;
        if (!report.moveAccepted) { report.error = "The host rejected a prevalidated legal move."; yield break; }
        yield return CaptureFrame("combat-command-ui.png");
        // Watches for up to 14 seconds while combat lasts. Release counts only once the squad has
        // travelled more than 1 m and its combat order is no longer active.
        float deadline = Time.realtimeSinceStartup + 14f;
        while (Time.realtimeSinceStartup < deadline && game.Council.Phase == Phase.Combat) {
            DefenderState state = game.Battle.CombatDefender(report.squadId);
            if (state == null || !state.Alive) break;
            report.observedTravel = Mathf.Max(report.observedTravel, BattleSimulation.FlatDistance(start, state.Position));
            report.maximumAnchorDrift = Mathf.Max(report.maximumAnchorDrift,
                Vector3.Distance(anchor, state.Anchor));
            if (report.observedTravel > 1f && !state.CombatOrder.Active) { report.automaticRelease = true; break; }
            yield return null;
        }
        if (!report.automaticRelease) {
            report.error = "Movement did not produce a replicated pose and automatic release.";
            yield break;
        }
        // Return and auto results are recorded, but a rejection here does not stop the test. Both
        // are folded into passed at the end.
        yield return SendTestCombat(report.squadId, CombatOrderKind.Return, Vector3.zero, -1);
        report.returnAccepted = combatReplyAccepted;
        yield return SendTestCombat(report.squadId, CombatOrderKind.Auto, Vector3.zero, -1);
        report.autoAccepted = combatReplyAccepted;
        int foreignSquad = -1;
        // The first living squad of any other owner serves as the target for the ownership check.
        foreach (DefenderState foreignCandidate in game.Battle.Defenders) {
            if (foreignCandidate.Squad.Owner != report.owner && foreignCandidate.Alive) {
                foreignSquad = foreignCandidate.Squad.Id;
                break;
            }
        }
        if (foreignSquad < 0) { report.error = "No foreign deployed squad existed for the authority check."; yield break; }
        // Baseline for the ownership check. wrongOwnerRejected needs both a non-accepted reply and
        // a new rejection, so a plain timeout does not count.
        int rejected = game.Online.CombatOrdersRejected;
        yield return SendTestCombat(foreignSquad, CombatOrderKind.Return, Vector3.zero, -1);
        report.wrongOwnerRejected = !combatReplyAccepted && game.Online.CombatOrdersRejected > rejected;
        // Focus attempts repeat for up to 125 seconds, while combat, the connection and the lack
        // of an accepted focus all last.
        deadline = Time.realtimeSinceStartup + 125f;
        while (Time.realtimeSinceStartup < deadline && game.Council.Phase == Phase.Combat
               && game.Online.Relay.IsConnected && !report.focusAccepted) {
            int source = -1, target = -1;
            // Picks the first owned living squad and enemy where the enemy lies within the squad's
            // command radius of its anchor and at least one living member can already reach it.
            foreach (DefenderState claimant in game.Battle.Defenders) {
                if (claimant.Squad.Owner != report.owner || !claimant.Alive) continue;
                UnitDef claimantDefinition = CouncilModel.Definitions[(int)claimant.Squad.Kind];
                float range = BattleSimulation.CombatCommandRadius(claimant.Squad.Kind);
                foreach (EnemyState enemy in game.Battle.Enemies) {
                    // Burrowed enemies are never chosen. Flying enemies are chosen only for squads
                    // whose definition can target air.
                    if (!enemy.Alive || enemy.Burrowed || enemy.Flying && !claimantDefinition.CanTargetAir
                        || BattleSimulation.FlatDistance(enemy.Position, claimant.Anchor) > range) continue;
                    bool reached = false;
                    foreach (MemberCombatState member in claimant.Members) {
                        if (!member.Alive) continue;
                        // Scout brigades use their own rifle range; all other kinds use the
                        // battle's general range for the squad.
                        float rifleRange = claimant.Squad.Kind == UnitKind.ScoutBrigade
                            ? game.Battle.ScoutRifleRange(claimant)
                            : game.Battle.Range(claimant);
                        // Melee squads other than scouts also need a ground enemy within 1.6
                        // height units of the member. Ranged squads and scouts need only the flat
                        // distance.
                        if (BattleSimulation.FlatDistance(enemy.Position, member.Position) < rifleRange
                            && (!claimantDefinition.IsMelee || claimant.Squad.Kind == UnitKind.ScoutBrigade
                                || !enemy.Flying && Mathf.Abs(member.Position.y - enemy.Position.y) < 1.6f)) {
                            reached = true; break;
                        }
                    }
                    if (!reached) continue;
                    source = claimant.Squad.Id;
                    target = enemy.Id;
                    break;
                }
                if (target >= 0) break;
            }
            if (target >= 0) {
                yield return SendTestCombat(source, CombatOrderKind.Focus, Vector3.zero, target);
                // Retry through replication/authority timing instead of accepting a stale or race
                // rejection as a product failure. The final acknowledgement is still requested.
                if (combatReplyAccepted) {
                    report.focusAccepted = true;
                    report.focusId = target;
                    yield return SendTestCombat(source, CombatOrderKind.Auto, Vector3.zero, -1);
                    // &= makes autoAccepted require both the earlier auto order and this one to be
                    // accepted.
                    report.autoAccepted &= combatReplyAccepted;
                }
            }
            // Pauses half a second between unsuccessful focus rounds.
            if (!report.focusAccepted) yield return new WaitForSecondsRealtime(0.5f);
        }
        // Compares the local commander's posts and flag against the committedPosts and flag that
        // Run captured before ready.
        report.postsUnchanged = RetainedPosts(game.Council.Players[report.owner]);
        report.passed = report.moveAccepted && report.returnAccepted && report.focusAccepted
            && report.autoAccepted && report.automaticRelease && report.wrongOwnerRejected
            && report.postsUnchanged && report.maximumAnchorDrift < 0.001f;
        if (!report.passed) report.error =
            "Combat command acceptance, focus, ownership, pose or deployment persistence check failed; inspect individual receipt fields.";
        Write(report.passed ? "combat-orders-passed" : "combat-orders-failed");
    }
    /// <summary>
    /// Fixture squad ids start here, and IsStressFixture uses the threshold to recognize them. Each
    /// player gets a block of 20 ids, so player 2's squad from round 3 gets 100000 + 40 + 3 =
    /// 100043.
    /// </summary>
    const int testFixtureFirstId = 100000;

    /// <summary>
    /// Runs after a completed campaign. The host enables debug mode, issues debug-jump twice and
    /// sends two debug-grant commands per test player. Every peer then waits for debug revision 2
    /// and exactly two local squads, and checks that the council matches the expected fresh state.
    /// </summary>
    System.Collections.IEnumerator RunDebugRelayTest() {
        OnlineCoordinator net = game.Online;
        var report = new DebugRelayReport {
            utc = DateTime.UtcNow.ToString("O"), host = net.IsHost, protocol = 23
        };
        // A fixed 10-second settle comes before any command is sent.
        yield return new WaitForSecondsRealtime(10f);
        if (net.IsHost) {
            // Short-circuit evaluation stops at the first failed command, and the coordinator's
            // notice is attached to the error.
            if (!net.Command("debug-enable", 0, 0, 0f, 0f, 0f) ||
                !net.Command("debug-jump", 6, 250, 7f, 0f, 0f) ||
                !net.Command("debug-jump", 6, 250, 7f, 0f, 0f))
                report.error = "Host debug setup command failed: " + net.Notice;
            // The grant loop stops at the first error.
            for (int player = 0; player < testPlayers && report.error == null; player++) {
                if (!net.Command("debug-grant", 3, 2, player, 0f, 0f) ||
                    !net.Command("debug-grant", 16, 3, player, 0f, 0f))
                    report.error = "Host debug grant failed: " + net.Notice;
            }
        }
        float deadline = Time.realtimeSinceStartup + 45f;
        // Waits up to 45 s for the revision to reach 2 and for the local commander to hold exactly
        // two squads, ending early on disconnect.
        while (Time.realtimeSinceStartup < deadline && net.Relay.IsConnected && (net.DebugRevision < 2 ||
               game.Council.Players[net.LocalSlot].Squads.Count != 2))
            yield return null;
        yield return new WaitForSecondsRealtime(2f);
        CommanderState mine = game.Council.Players[net.LocalSlot];
        report.connected = net.Relay.IsConnected;
        report.debugSession = net.DebugSession;
        report.players = game.Council.ActivePlayerCount;
        report.localSlot = net.LocalSlot;
        report.revision = net.DebugRevision;
        report.wave = game.Council.Wave;
        report.gold = mine.Gold;
        report.level = mine.Level;
        report.bench = mine.BenchCount;
        report.rawSpeed = net.Speed;
        report.snapshots = net.SnapshotsReceived;
        // Checks squad order as well as kind and star: FrostMage at two stars first, then
        // DawnKnight at three.
        bool exact = mine.Squads.Count == 2 && mine.Squads[0].Kind == UnitKind.FrostMage &&
                     mine.Squads[0].Star == 2 && mine.Squads[1].Kind == UnitKind.DawnKnight &&
                     mine.Squads[1].Star == 3;
        // Besides the granted values, passing requires no flag, nothing deployed, council phase,
        // fortress health of 100, no running battle or recap, and speed 2.
        report.passed = report.error == null && report.connected && report.debugSession &&
                        report.players == testPlayers && report.revision == 2 && report.wave == 6 &&
                        report.gold == 250 && report.level == 7 && report.bench == 2 && exact &&
                        !mine.HasRally && mine.DeployedCount == 0 && game.Council.Phase == Phase.Council &&
                        game.Council.FortressHealth == 100f && !game.Battle.Running &&
                        game.Battle.LastRecap == null && net.Speed == 2f;
        if (!report.passed && report.error == null)
            report.error = "Fresh debug setup or exact-rank grants did not converge across Relay.";
        File.WriteAllText(Path.Combine(folder, "debug-relay-validation.json"),
            JsonUtility.ToJson(report, true));
        yield return CaptureFrame("debug-fresh-council.png");
    }

    /// <summary>
    /// Starts Run only when --relay-host is present or --relay-join is followed by a value.
    /// Otherwise the component stays idle.
    /// </summary>
    public void Initialize(ValeguardGame value) {
        game = value;
        if (Has("--relay-host") || Arg("--relay-join") != null) StartCoroutine(Run());
    }

    /// <summary>
    /// Returns the value after the first occurrence of key, or null when key is absent or is the
    /// last argument. For example, given --test-players 3 it returns "3".
    /// </summary>
    static string Arg(string key) {
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    /// <summary>
    /// Checks presence only; a following value is not required.
    /// </summary>
    static bool Has(string key) => Array.IndexOf(Environment.GetCommandLineArgs(), key) >= 0;

    /// <summary>
    /// Detaches the two handlers that Run attached. A null traceOnline means they were never
    /// attached.
    /// </summary>
    void OnDestroy() {
        if (traceOnline == null) return;
        traceOnline.LocalOrderSucceeded -= TraceControlOrder;
        traceOnline.StateChanged -= ObservePartyState;
    }

    /// <summary>
    /// Raised on every coordinator state change and also called before party checks. It sets the
    /// flag but never clears it.
    /// </summary>
    void ObservePartyState() {
        if (game.Council.Phase == Phase.Combat && game.Council.ActivePlayerCount != testPlayers)
            incompletePartyCombatObserved = true;
    }

    /// <summary>
    /// Handler for locally successful orders. It records at most 128 start or speed orders.
    /// </summary>
    void TraceControlOrder(string command) {
        // Only explicit lifecycle/speed controls are ownership-sensitive; the earlier Start probe
        // and all unrelated economy/squad orders stay out of the forensic trace.
        if ((command != "start" && command != "speed") || controlTraceEvents >= 128) return;
        OnlineCoordinator net = traceOnline;
        // Origin is playtest-party-gate when StartRequiredParty is sending start. Otherwise it is
        // other-local-caller on the host and client-acknowledgment elsewhere.
        var entry = new ControlTrace {
            utc = DateTime.UtcNow.ToString("O"), command = command,
            origin = harnessStarting ? "playtest-party-gate"
                : (net.IsHost ? "other-local-caller" : "client-acknowledgment"),
            players = game.Council.ActivePlayerCount, requiredPlayers = testPlayers,
            localSlot = net.LocalSlot, started = net.Started,
            phase = game.Council.Phase.ToString(), speed = net.Speed,
            stack = new StackTrace(1, true).ToString()
        };
        controlTraceEvents++;
        try {
            File.AppendAllText(Path.Combine(folder, "control-orders.jsonl"),
                JsonUtility.ToJson(entry) + Environment.NewLine);
        } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
            controlTraceError = error.Message;
        }
    }

    /// <summary>
    /// Host only. It sends start only when connected, not yet started, in council phase and with
    /// exactly testPlayers active, and returns false without sending otherwise.
    /// </summary>
    bool StartRequiredParty() {
        OnlineCoordinator net = game.Online;
        if (!net.IsHost || !net.Relay.IsConnected || net.Started
            || game.Council.Phase != Phase.Council || game.Council.ActivePlayerCount != testPlayers)
            return false;
        // The flag covers only the Command call, and finally resets it even if the call throws.
        harnessStarting = true;
        try {
            return game.Online.Command("start", 0, 0, 0f, 0f, 0f);
        } finally { harnessStarting = false; }
    }

    /// <summary>
    /// Stays true until the game has started, a local slot is assigned and the active count equals
    /// testPlayers.
    /// </summary>
    bool WaitingForRequiredParty() =>
        !game.Online.Started || game.Online.LocalSlot < 0 || game.Council.ActivePlayerCount != testPlayers;

    /// <summary>
    /// Returns true while the full party is intact. Otherwise it records the observed state in
    /// configurationError, writes a failure status and returns false, and every caller then exits.
    /// planning false permits any phase. For example, stage during-wave-2 with three active players
    /// writes party-invalid-during-wave-2.
    /// </summary>
    bool RequiredParty(string stage, bool planning = true) {
        OnlineCoordinator net = game.Online;
        // Refreshes the latch first, so a combat phase with the wrong player count fails at once.
        ObservePartyState();
        if (!incompletePartyCombatObserved && net.Relay.IsConnected && net.Started
            && net.LocalSlot >= 0 && net.LocalSlot < game.Council.Players.Length
            && game.Council.Players[net.LocalSlot].IsActive
            && game.Council.ActivePlayerCount == testPlayers
            && (!planning || game.Council.Phase == Phase.Council)) return true;
        configurationError = "Required " + testPlayers + " connected commanders " + stage
            + "; observed " + game.Council.ActivePlayerCount + ", slot " + net.LocalSlot
            + ", " + game.Council.Phase + (incompletePartyCombatObserved ? ". Combat began with an incomplete party." : ".");
        Write(incompletePartyCombatObserved ? "combat-started-before-required-party" : "party-invalid-" + stage);
        return false;
    }

    /// <summary>
    /// Parses the optional arguments into fields. Each invalid one overwrites configurationError,
    /// so the last failing check's message is the one reported. Returns true only if no check
    /// failed.
    /// </summary>
    bool ReadOptions(bool host) {
        // A failed TryParse also resets stressCount to 0, which later checks then see as no
        // stress.
        if (Has("--stress-count") && (!int.TryParse(Arg("--stress-count"), out stressCount)
            || stressCount < 1 || stressCount > 6000))
            configurationError = "--stress-count must be an integer from 1 to 6000.";
        // InvariantCulture makes a decimal point parse the same on every locale. NaN is rejected
        // explicitly because range comparisons with NaN are always false.
        if (Has("--benchmark-seconds") && (!float.TryParse(Arg("--benchmark-seconds"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out benchmarkSeconds)
            || float.IsNaN(benchmarkSeconds) || benchmarkSeconds < 5f || benchmarkSeconds > 180f))
            configurationError = "--benchmark-seconds must be from 5 to 180 seconds.";
        // The benchmark only runs inside the stress fixture, so the host must request a stress
        // count too.
        if (host && stressCount == 0 && Has("--benchmark-seconds"))
            configurationError = "The host must explicitly opt in with --stress-count before using --benchmark-seconds.";
        // Defaults to uncapped (-1) for a stress host and 45 otherwise; --test-fps overrides this.
        targetFps = host && stressCount > 0 ? -1 : 45;
        if (Has("--test-fps") && (!int.TryParse(Arg("--test-fps"), out targetFps)
                                  || targetFps < -1 || targetFps > 1000))
            configurationError = "--test-fps must be -1 or 0 for uncapped, or 1 through 1000.";
        // Normalizes 0 to -1, so both spellings reach Application.targetFrameRate as -1.
        if (targetFps == 0) targetFps = -1;
        if (Has("--test-players") && (!int.TryParse(Arg("--test-players"), out testPlayers) ||
                                      testPlayers < 1 || testPlayers > 4))
            configurationError = "--test-players must be1–4.";
        if (Has("--test-waves") && (!int.TryParse(Arg("--test-waves"), out testWaves) ||
                                    testWaves < 1 || testWaves > 5))
            configurationError = "--test-waves must be1–5.";
        // The fixture builds exactly four commanders, so any other player count is rejected.
        if (stressCount > 0 && testPlayers != 4)
            configurationError = "The explicit stress fixture requires4players.";
        return configurationError == null;
    }

    IEnumerator Run() {
        // Without --test-output nothing can be written, and the harness stops before subscribing
        // or connecting.
        folder = Arg("--test-output");
        if (folder == null) yield break;
        if (Has("--test-mute")) AudioListener.volume = 0f;
        Directory.CreateDirectory(folder);
        bool host = Has("--relay-host");
        OnlineCoordinator net = game.Online;
        // Configuration errors are reported before any network activity.
        if (!ReadOptions(host)) { Write("configuration-error"); ExitIfRequested(); yield break; }
        traceOnline = net;
        traceOnline.LocalOrderSucceeded += TraceControlOrder;
        traceOnline.StateChanged += ObservePartyState;
        // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is non-zero.
        Application.targetFrameRate = targetFps;
        QualitySettings.vSyncCount = 0;
        yield return CaptureFrame("lobby.png");
        // The host flag wins when both host and join are given. The returned Task is polled once
        // per frame instead of awaited.
        Task task = host ? net.Host("Amber Host") : net.Join(Arg("--relay-join"), Arg("--profile") ?? "Guest");
        while (!task.IsCompleted) yield return null;
        // Written as soon as the task completes; the next line decides whether the link is
        // actually up.
        Write("connected");
        if (!net.Relay.IsConnected) { Write("connection-failed"); ExitIfRequested(); yield break; }
        // Clients need this join code for --relay-join.
        if (host) File.WriteAllText(Path.Combine(folder, "join-code.txt"), net.Relay.JoinCode);
        // Waits up to 180 s for the party, also stopping on disconnect. RequiredParty afterwards
        // turns a timeout or disconnect into a failure status.
        float deadline = Time.realtimeSinceStartup + 180f;
        float nextPartyReport = 0f;
        while (Time.realtimeSinceStartup < deadline && net.Relay.IsConnected && WaitingForRequiredParty()) {
            ObservePartyState();
            if (incompletePartyCombatObserved) { RequiredParty("during-connection"); ExitIfRequested(); yield break; }
            // The host starts the game as soon as the full party is active. With a stress count it
            // then applies the fixture immediately, and a failed fixture ends the run.
            if (host && !net.Started && game.Council.ActivePlayerCount == testPlayers
                && StartRequiredParty() && stressCount > 0 && !ApplyStressFixture()) {
                Write("fixture-failed"); ExitIfRequested(); yield break;
            }
            // Writes a waiting status at most every 3 seconds.
            if (Time.realtimeSinceStartup >= nextPartyReport) {
                Write("waiting-for-party"); nextPartyReport = Time.realtimeSinceStartup + 3f;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        if (!RequiredParty("before-first-orders")) { ExitIfRequested(); yield break; }
        // Clients wait up to 60 s for the fixture to replicate. The host already holds it after
        // ApplyStressFixture.
        if (stressCount > 0) {
            deadline = Time.realtimeSinceStartup + 60f;
            while (!IsStressFixture() && Time.realtimeSinceStartup < deadline && net.Relay.IsConnected)
                yield return null;
            if (!IsStressFixture()) { Write("fixture-replica-timeout"); ExitIfRequested(); yield break; }
        }
        fixtureObserved = IsStressFixture();
        // The stress fixture replaces the campaign rounds with the benchmark.
        if (fixtureObserved) { yield return RunBenchmark(host); yield break; }
        for (int round = 1; round <= testWaves; round++) {
            if (game.Council.Phase == Phase.Defeat) break;
            if (!RequiredParty("before-purchases-" + round)) { ExitIfRequested(); yield break; }
            CommanderState mine = game.Council.Players[net.LocalSlot];
            // Training is skipped at level 9 or with fewer than 4 gold. Otherwise an xp order is
            // sent, and a rejected order ends the run.
            if (mine.Level >= 9) trainingNote = "Skipped: commander already at maximum level.";
            else if (mine.Gold < 4) trainingNote = "Skipped: fewer than4 gold available for training.";
            else {
                trainingNote = "Requested paid4-gold /4-XP training.";
                if (!net.Command("xp", 0, 0, 0f, 0f, 0f)) { Write("training-order-failed-" + round); ExitIfRequested(); yield break; }
            }
            yield return new WaitForSecondsRealtime(0.5f);
            if (!RequiredParty("before-muster-" + round)) { ExitIfRequested(); yield break; }
            mine = game.Council.Players[net.LocalSlot];
            // Muster is requested only below the deployment cap. A rejected muster ends the run
            // only when nothing at all is deployed.
            if (mine.DeployedCount < mine.DeploymentCap && !net.Command("muster", 0, 0, 0f, 0f, 0f)
                && mine.DeployedCount == 0) { Write("muster-order-failed-" + round); ExitIfRequested(); yield break; }
            // Waits up to 20 s for the host to confirm at least one deployed squad.
            float deployDeadline = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < deployDeadline) {
                if (!RequiredParty("during-deployment-" + round)) { ExitIfRequested(); yield break; }
                if (game.Council.Players[net.LocalSlot].DeployedCount > 0) break;
                yield return null;
            }
            if (!RequiredParty("after-deployment-" + round)) { ExitIfRequested(); yield break; }
            if (game.Council.Players[net.LocalSlot].DeployedCount == 0) {
                Write("deployment-confirmation-timeout-" + round); ExitIfRequested(); yield break;
            }
            if (round == 1) {
                mine = game.Council.Players[net.LocalSlot];
                SquadState pingSquad = null;
                // The first squad with a slot of 0 or more counts as deployed and becomes the ping
                // target.
                foreach (SquadState candidate in mine.Squads)
                    if (candidate.Slot >= 0) { pingSquad = candidate; break; }
                if (pingSquad == null) { Write("ping-no-deployed-target"); ExitIfRequested(); yield break; }
                Vector3 pingPoint = game.Map.GetSquadPosition(pingSquad);
                // Sends a location ping at the squad's map position, then 1.5 s later a unit ping
                // naming the squad id. The first numeric argument selects the ping form.
                if (!net.Command("ping", 0, 0, pingPoint.x, pingPoint.y, pingPoint.z)) {
                    Write("location-ping-order-failed"); ExitIfRequested(); yield break;
                }
                yield return new WaitForSecondsRealtime(1.5f);
                if (!net.Command("ping", 1, pingSquad.Id, 0f, 0f, 0f)) {
                    Write("unit-ping-order-failed"); ExitIfRequested(); yield break;
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return CaptureFrame($"council-{round}.png");
            // The full scene render is captured only in round 1, in addition to the screen frame
            // taken every round.
            if (round == 1) yield return Capture("council-scene.png");
            Write($"mustered-{round}");
            if (!RequiredParty("before-ready-" + round)) { ExitIfRequested(); yield break; }
            mine = game.Council.Players[net.LocalSlot];
            // Posts and the flag are recorded immediately before ready, so RetainedPosts can
            // detect any change the wave makes to them.
            committedPosts.Clear();
            foreach (SquadState squad in mine.Squads) if (squad.Slot >= 0) committedPosts.Add(squad.Copy());
            committedFlag = mine.HasRally; committedFlagX = mine.RallyX; committedFlagZ = mine.RallyZ;
            if (!net.Command("ready", 0, 0, 0f, 0f, 0f)) { Write("ready-order-failed-" + round); ExitIfRequested(); yield break; }
            // The combat order test runs only in round 1 and only with --test-combat-orders. A
            // failure ends the run with the test's error as the notice.
            if (round == 1 && Has("--test-combat-orders")) {
                yield return RunCombatOrderTest();
                if (!combatOrderTest.passed) {
                    configurationError = combatOrderTest.error;
                    Write("combat-order-test-failed"); ExitIfRequested(); yield break;
                }
            }
            // Polls every 3 s for up to 240 s while the wave number still equals the round. It
            // ends early on defeat or disconnect; a completed wave raises the wave number and ends
            // the loop.
            float start = Time.realtimeSinceStartup; bool captured = false;
            while (Time.realtimeSinceStartup - start < 240f && game.Council.Wave == round &&
                   game.Council.Phase != Phase.Defeat && net.Relay.IsConnected) {
                if (!RequiredParty("during-wave-" + round, false)) { ExitIfRequested(); yield break; }
                // Captures once per round, after 35 s of the matching wave's battle.
                if (!captured && game.Council.Phase == Phase.Combat && game.Battle.Running &&
                    game.Battle.WaveNumber == round && game.Battle.Elapsed > 35f) {
                    yield return CaptureFrame($"battle-{round}.png");
                    if (round == 1) yield return Capture("battle-scene.png");
                    captured = true;
                    // Host-only paused capture. It pauses, hides the HUD through the private
                    // hideHud field by reflection, captures, then restores the HUD and unpauses in
                    // finally.
                    if (host && Has("--test-pause-capture")) {
                        if (!net.Command("pause", 0, 0, 0f, 0f, 0f) || !net.Paused) {
                            Write("pause-capture-failed"); yield break;
                        }
                        // Looked up by name. If the field is renamed, GetField returns null and
                        // the GetValue call below throws.
                        var hudField = typeof(ValeguardGame).GetField("hideHud",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        bool priorHud = (bool)hudField.GetValue(game);
                        hudField.SetValue(game, true);
                        // One frame passes after hiding the HUD before the capture is taken.
                        try { yield return null; yield return CaptureFrame("pause-centered.png"); }
                        finally {
                            hudField.SetValue(game, priorHud);
                            if (net.Paused) net.Command("pause", 0, 0, 0f, 0f, 0f);
                        }
                    }
                }
                // Still in council 45 s after ready means combat never began, and the run ends.
                if (game.Council.Phase == Phase.Council && Time.realtimeSinceStartup - start > 45f) {
                    Write("combat-start-timeout-" + round); ExitIfRequested(); yield break;
                }
                Write((game.Council.Phase == Phase.Combat ? "battle-" : "awaiting-ready-") + round);
                yield return new WaitForSecondsRealtime(3f);
            }
            yield return CaptureFrame($"held-field-posts-{round}.png");
            if (!RequiredParty("after-wave-" + round, false)) { ExitIfRequested(); yield break; }
            // Posts are checked only when the wave advanced. A failed wave breaks out of the round
            // loop below without this check.
            if (game.Council.Wave > round && !RetainedPosts(game.Council.Players[net.LocalSlot])) {
                configurationError = "Wave completion changed an assigned field post or war flag.";
                Write("post-persistence-failed-" + round); ExitIfRequested(); yield break;
            }
            // A wave number above the round means the round was won.
            Write(game.Council.Wave > round ? "completed-round-" + round : "round-failed-" + round);
            if (game.Council.Wave <= round) break;
            yield return new WaitForSecondsRealtime(4f);
        }
        yield return Capture("held-army-scene.png");
        if (!RequiredParty("before-completion", false)) { ExitIfRequested(); yield break; }
        Write(game.Council.Wave > testWaves ? "completed-rounds" : "campaign-stopped");
        // The debug test runs only with --test-debug-flow and only after every requested wave is
        // completed.
        if (Has("--test-debug-flow") && game.Council.Wave > testWaves) yield return RunDebugRelayTest();
        yield return new WaitForSecondsRealtime(4f);
        ExitIfRequested();
    }

    /// <summary>
    /// Host only, in council phase with four active commanders. It rewrites an exported snapshot to
    /// wave 25, with level-9 commanders holding 1000 gold, and picks 20 three-star squads per
    /// player on the nearest free unlocked posts. It applies the snapshot with empty armies and
    /// broadcasts, places each commander's flag, then re-exports, attaches the squads, applies
    /// again and broadcasts. Any failure returns false with configurationError set.
    /// </summary>
    bool ApplyStressFixture() {
        if (stressCount <= 0 || !game.Online.IsHost || game.Council.Phase != Phase.Council ||
            game.Council.ActivePlayerCount != 4)
            return false;
        CouncilSnapshot fixture = game.Council.ExportSnapshot();
        fixture.Phase = Phase.Council;
        fixture.Wave = 25;
        fixture.WonWaves = 24;
        fixture.LostWaves = 0;
        fixture.FortressHealth = 100f;
        // Set above the largest fixture squad id, 100000 + 3 * 20 + 19 = 100079.
        fixture.NextId = 101000;
        fixture.LastMessage = "Explicit opt-in Relay stress fixture: maximum level, 80 three-star squads. Not earned campaign progress.";
        // Marks posts already assigned, so no two fixture squads share a post.
        bool[] used = new bool[game.Map.Slots.Length];
        var squads = new List<SquadState>[4];
        for (int player = 0; player < 4; player++) squads[player] = new List<SquadState>(20);
        Vector3 frontier = game.Map.CouncilFocus(25);
        // Interleaves 20 rounds with 4 players, so each player receives one squad per round. The
        // unit kind cycles through the definitions by round index.
        for (int wave = 0; wave < 20; wave++) {
            for (int player = 0; player < 4; player++) {
                UnitKind kind = (UnitKind)(wave % CouncilModel.Definitions.Length);
                int slot = -1; float best = float.MaxValue;
                for (int candidate = 0; candidate < used.Length; candidate++) {
                    // Skips used posts, posts locked at wave 25 and ridge posts for melee kinds.
                    if (used[candidate] || !game.Map.IsSlotUnlocked(candidate, 25) ||
                        (BattleSimulation.IsMelee(kind) && game.Map.SlotIsRidge[candidate])) continue;
                    // The score is the flat distance to the wave-25 council focus, minus 6 for
                    // ranged kinds on a ridge, plus 0.15 per unit of x offset from a player lane
                    // at (player - 1.5) * 7. Players 0 to 3 get lanes at x = -10.5, -3.5, 3.5 and
                    // 10.5. The lowest score wins, and ties keep the earlier post.
                    float score = BattleSimulation.FlatDistance(game.Map.Slots[candidate], frontier);
                    if (!BattleSimulation.IsMelee(kind) && game.Map.SlotIsRidge[candidate]) score -= 6f;
                    score += Mathf.Abs(game.Map.Slots[candidate].x - (player - 1.5f) * 7f) * 0.15f;
                    if (score >= best) continue;
                    best = score; slot = candidate;
                }
                if (slot < 0) { configurationError = "The map has too few legal unlocked posts for the fixture."; return false; }
                used[slot] = true;
                // Squad id is the base plus player * 20 plus round. WindrunnerSentinel squads get
                // the Air target priority and every other kind gets Close.
                squads[player].Add(new SquadState(testFixtureFirstId + player * 20 + wave, player,
                    kind, 3, slot, kind == UnitKind.WindrunnerSentinel ? TargetPriority.Air : TargetPriority.Close));
            }
        }
        // Two passes: first create every authoritative flag with empty armies, then seat this
        // identical 20-squad fixture.
        for (int player = 0; player < 4; player++) {
            // Commanders are activated, unreadied and given 1000 gold at level 9 with no squads,
            // so only the fixture armies exist after the second apply.
            var commander = fixture.Players[player];
            commander.IsActive = true; commander.Ready = false; commander.Gold = 1000;
            commander.Level = 9; commander.Xp = 0;
            commander.Squads = new SquadState[0];
        }
        // When ApplySnapshot returns false, its reason is left in LastMessage.
        if (!game.Council.ApplySnapshot(fixture)) { configurationError = game.Council.LastMessage; return false; }
        game.Map.SetWave(25);
        game.Online.BroadcastState();
        foreach (CommanderState commander in game.Council.Players) {
            bool flagPlaced = false;
            // Searches square rings around the commander's home at even offsets out to 24 units,
            // starting with ring 0. Interior points of each ring are skipped, so ring 2 tries the
            // eight points with x or z equal to ±2.
            for (int ring = 0; ring <= 24 && !flagPlaced; ring += 2)
                for (int x = -ring; x <= ring && !flagPlaced; x += 2)
                    for (int z = -ring; z <= ring && !flagPlaced; z += 2) {
                        if (Mathf.Abs(x) != ring && Mathf.Abs(z) != ring) continue;
                        // CanPlaceFlag supplies the position to use. If the council rejects it,
                        // the search moves on to the next point.
                        if (game.Online.CanPlaceFlag(commander.Id,
                                new Vector3(commander.HomeX + x, 0f, commander.HomeZ + z),
                                out Vector3 validFlag, out _))
                            flagPlaced = game.Council.PlaceFlag(commander.Id, validFlag.x, validFlag.z);
                    }
            if (!flagPlaced) {
                configurationError = "No legal explicit war flag found for stress commander " + commander.Id + ".";
                return false;
            }
        }
        // Re-exported so the second snapshot keeps the flags placed just now.
        fixture = game.Council.ExportSnapshot();
        for (int player = 0; player < 4; player++) fixture.Players[player].Squads = squads[player].ToArray();
        fixture.LastMessage = "Explicit opt-in Relay stress fixture:80 three-star squads at legacy load-test anchors; not earned or terrain-validated campaign placement.";
        if (!game.Council.ApplySnapshot(fixture)) { configurationError = game.Council.LastMessage; return false; }
        // On the host, applying the fixture also counts as observing it.
        fixtureApplied = fixtureObserved = true;
        game.FocusFrontier(95f);
        game.Online.BroadcastState();
        Write("fixture-prepared");
        return true;
    }

    /// <summary>
    /// Recognizes the fixture from replicated state alone, so clients detect it too. It requires
    /// wave 25 and four active commanders, each with a flag, level 9 and 20 three-star squads whose
    /// ids are in the fixture range and whose owner matches.
    /// </summary>
    bool IsStressFixture() {
        if (game.Council.Wave != 25 || game.Council.ActivePlayerCount != 4) return false;
        foreach (CommanderState commander in game.Council.Players) {
            if (!commander.HasRally || commander.Level != 9 || commander.Squads.Count != 20) return false;
            foreach (SquadState squad in commander.Squads)
                if (squad.Id < testFixtureFirstId || squad.Star != 3 || squad.Owner != commander.Id) return false;
        }
        return true;
    }

    /// <summary>
    /// Records the hardware, sends ready and waits up to 90 s for the stress battle. The host
    /// starts it with BeginStress once combat runs. It then samples frames for benchmarkSeconds,
    /// refreshing metrics and writing a status every 5 s, and stops early on disconnect.
    /// </summary>
    IEnumerator RunBenchmark(bool host) {
        OnlineCoordinator net = game.Online;
        benchmark.enabled = true; benchmark.requestedEnemies = stressCount;
        benchmark.requestedSeconds = benchmarkSeconds;
        benchmark.targetFrameRate = Application.targetFrameRate;
        benchmark.cpu = SystemInfo.processorType;
        benchmark.gpu = SystemInfo.graphicsDeviceName;
        benchmark.graphicsApi = SystemInfo.graphicsDeviceType.ToString();
        benchmark.unityVersion = Application.unityVersion;
        benchmark.screenWidth = Screen.width;
        benchmark.screenHeight = Screen.height;
        benchmark.frameTimingEnabled = FrameTimingManager.IsFeatureEnabled();
        // Only the host produces snapshots, so only it has sizes.
        benchmark.snapshotSizesAvailable = host;
        game.FocusFrontier(95f);
        yield return Capture("stress-council.png");
        Write("stress-mustered");
        if (!net.Command("ready", 0, 0, 0f, 0f, 0f)) {
            Write("stress-ready-order-failed"); ExitIfRequested(); yield break;
        }
        float deadline = Time.realtimeSinceStartup + 90f;
        while (Time.realtimeSinceStartup < deadline && net.Relay.IsConnected) {
            // The host starts the stress run once, after combat begins, and broadcasts the state
            // straight away.
            if (host && game.Council.Phase == Phase.Combat && game.Battle.Running && !stressStarted) {
                game.Battle.BeginStress(stressCount, true); stressStarted = true; net.BroadcastState();
            }
            // Requires 80 defenders in combat. The host relies on its own flag. A client needs the
            // stress prefix in the battle event message, or a peak alive count that reaches the
            // stress count, or 3000 when no count was given.
            if (game.Council.Phase == Phase.Combat && game.Battle.Defenders.Count == 80 &&
                (host ? stressStarted
                : (game.Battle.EventMessage != null &&
                   game.Battle.EventMessage.StartsWith("Simulation stress fixture:", StringComparison.Ordinal) ||
                   game.Battle.PeakAlive >= (stressCount > 0 ? stressCount : 3000)))) {
                benchmark.stressReplicaObserved = true; break;
            }
            yield return null;
        }
        if (!benchmark.stressReplicaObserved) {
            Write("stress-start-timeout"); ExitIfRequested(); yield break;
        }
        // A client without --stress-count reports the battle's own enemy total.
        if (stressCount == 0) benchmark.requestedEnemies = game.Battle.Total;
        ObservePeaks();
        yield return Capture("stress-start.png");
        // One extra frame passes so the first wall sample starts after the capture.
        yield return null;
        float start = Time.realtimeSinceStartup;
        float lastFrame = start, lastSnapshotAt = start, nextReport = start + 5f;
        int initialSnapshots = net.SnapshotsReceived, lastSnapshots = initialSnapshots;
        float initialElapsed = game.Battle.Elapsed;
        benchmark.connectedThroughout = true;
        while (Time.realtimeSinceStartup - start < benchmarkSeconds) {
            yield return null;
            float now = Time.realtimeSinceStartup;
            // Converts the real-time delta to milliseconds; for example, 0.0167 s becomes 16.7 ms.
            wallFrames.Add((now - lastFrame) * 1000.0);
            lastFrame = now;
            ObservePeaks();
            SampleFrameTimings();
            if (!net.Relay.IsConnected) { benchmark.connectedThroughout = false; break; }
            // Only clients track gaps between received snapshots.
            if (!host && net.SnapshotsReceived != lastSnapshots) {
                benchmark.maxSnapshotGapSeconds = Math.Max(benchmark.maxSnapshotGapSeconds, now - lastSnapshotAt);
                lastSnapshots = net.SnapshotsReceived; lastSnapshotAt = now;
            }
            if (now >= nextReport) {
                RefreshMetrics(now - start, initialElapsed, initialSnapshots);
                Write("benchmark-running"); nextReport = now + 5f;
            }
        }
        // Includes the tail gap after the last received snapshot, so a snapshot stall at the end
        // is still counted.
        if (!host)
            benchmark.maxSnapshotGapSeconds = Math.Max(benchmark.maxSnapshotGapSeconds,
                Time.realtimeSinceStartup - lastSnapshotAt);
        RefreshMetrics(Time.realtimeSinceStartup - start, initialElapsed, initialSnapshots);
        yield return Capture("stress-end.png");
        Write(benchmark.connectedThroughout ? "benchmark-completed" : "benchmark-disconnected");
        yield return new WaitForSecondsRealtime(4f);
        ExitIfRequested();
    }

    /// <summary>
    /// Folds current battle counts into running maxima. Snapshot sizes come only from the host.
    /// </summary>
    void ObservePeaks() {
        benchmark.peakEnemies = Mathf.Max(benchmark.peakEnemies, game.Battle.PeakAlive);
        benchmark.peakSquads = Mathf.Max(benchmark.peakSquads, game.Battle.Defenders.Count);
        int formation = 0;
        // Counts soldiers by summing member arrays, skipping defenders whose members are null.
        foreach (DefenderState defender in game.Battle.Defenders)
            if (defender.Members != null) formation += defender.Members.Length;
        benchmark.peakSoldiers = Mathf.Max(benchmark.peakSoldiers, formation);
        if (game.Online.IsHost) {
            benchmark.peakSnapshotBytes = Mathf.Max(benchmark.peakSnapshotBytes, game.Online.LastSnapshotBytes);
            benchmark.peakSnapshotParts = Mathf.Max(benchmark.peakSnapshotParts, game.Online.LastSnapshotParts);
        }
    }

    /// <summary>
    /// Samples CPU and GPU frame times only when frame timing is enabled.
    /// </summary>
    void SampleFrameTimings() {
        if (!benchmark.frameTimingEnabled) return;
        FrameTimingManager.CaptureFrameTimings();
        // The first sampled frames can include war-map/terrain generation and model
        // instantiation. Keep them out of every steady-state frame statistic.
        if (wallFrames.Count <= 4) return;
        // Skips when no timing is returned, or when the latest timing has the same frame start as
        // the one already recorded.
        if (FrameTimingManager.GetLatestTimings(1, frameTiming) == 0 ||
            frameTiming[0].frameStartTimestamp == lastFrameTimestamp) return;
        lastFrameTimestamp = frameTiming[0].frameStartTimestamp;
        double cpu = frameTiming[0].cpuFrameTime, gpu = frameTiming[0].gpuFrameTime;
        // Keeps only positive finite values, since a zero or invalid time means the measurement is
        // unavailable.
        if (cpu > 0.0 && !double.IsNaN(cpu) && !double.IsInfinity(cpu)) cpuFrames.Add(cpu);
        if (gpu > 0.0 && !double.IsNaN(gpu) && !double.IsInfinity(gpu)) gpuFrames.Add(gpu);
    }

    /// <summary>
    /// Recomputes every benchmark statistic from all samples so far. For example, 1500 wall samples
    /// over 30 s give 50 frames per second.
    /// </summary>
    void RefreshMetrics(float wallSeconds, float initialElapsed, int initialSnapshots) {
        benchmark.wallSeconds = wallSeconds;
        benchmark.simulatedSeconds = Mathf.Max(0f, game.Battle.Elapsed - initialElapsed);
        benchmark.frameSamples = wallFrames.Count;
        benchmark.cpuFrameSamples = cpuFrames.Count;
        benchmark.gpuFrameSamples = gpuFrames.Count;
        benchmark.cpuTimingAvailable = cpuFrames.Count > 0;
        benchmark.gpuTimingAvailable = gpuFrames.Count > 0;
        benchmark.measuredFramesPerSecond = wallSeconds <= 0f ? 0.0 : wallFrames.Count / (double)wallSeconds;
        benchmark.wallMeanFrameMs = Mean(wallFrames);
        benchmark.wallP95FrameMs = Percentile(wallFrames, 0.95);
        benchmark.wallMaxFrameMs = Percentile(wallFrames, 1.0);
        benchmark.cpuMeanFrameMs = Mean(cpuFrames);
        benchmark.cpuP95FrameMs = Percentile(cpuFrames, 0.95);
        benchmark.gpuMeanFrameMs = Mean(gpuFrames);
        benchmark.gpuP95FrameMs = Percentile(gpuFrames, 0.95);
        benchmark.snapshotsDuringBenchmark = game.Online.SnapshotsReceived - initialSnapshots;
        if (game.Online.IsHost) {
            // Step count assumes a 0.05 s step, so 30 simulated seconds give 600 steps. Only the
            // host simulates.
            benchmark.simulationStepsFromElapsed = Mathf.RoundToInt(benchmark.simulatedSeconds / 0.05f);
            benchmark.simulationMeanStepMsEma = game.MeanStepMs;
            benchmark.simulationP95StepMsRecent512 = game.P95StepMs;
        }
    }

    /// <summary>
    /// Returns 0 for an empty list.
    /// </summary>
    static double Mean(List<double> values) {
        double total = 0.0; foreach (double value in values) total += value;
        return values.Count <= 0 ? 0.0 : total / values.Count;
    }

    /// <summary>
    /// Nearest-rank percentile on a sorted copy. With 10 samples and 0.95, ceil(9.5) - 1 = 9
    /// selects the largest value. A fraction of 1.0 always yields the maximum, and an empty list
    /// yields 0.
    /// </summary>
    static double Percentile(List<double> values, double fraction) {
        if (values.Count == 0) return 0.0;
        double[] sorted = values.ToArray(); Array.Sort(sorted);
        int index = Math.Min(sorted.Length - 1, Math.Max(0, (int)Math.Ceiling(sorted.Length * fraction) - 1));
        return sorted[index];
    }

    /// <summary>
    /// Passes the path to LateUpdate and waits until it is cleared. LateUpdate clears it before
    /// saving, so the wait ends whether or not the save succeeds.
    /// </summary>
    IEnumerator Capture(string file) {
        pendingCapture = Path.Combine(folder, file);
        while (pendingCapture != null) yield return null;
    }

    /// <summary>
    /// Waits for the end of the frame, copies the screen into a temporary render texture, reads it
    /// back and writes a PNG. Exceptions are logged rather than thrown, and finally restores the
    /// active render texture and releases the resources.
    /// </summary>
    IEnumerator CaptureFrame(string file) {
        yield return new WaitForEndOfFrame();
        var target = RenderTexture.GetTemporary(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture priorTarget = RenderTexture.active;
        Texture2D image = null;
        try {
            ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
            RenderTexture.active = target;
            image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
            image.Apply();
            if (SystemInfo.graphicsUVStartsAtTop) {
                // GPU readback here is top-to-bottom while PNG encoding expects bottom-up image
                // data. Flip only this review artifact so the PNG matches the actual screen.
                Color32[] pixels = image.GetPixels32();
                int width = target.width, height = target.height;
                // Swaps row r with row height - 1 - r; for example, with height 4 it swaps rows 0
                // and 3, then 1 and 2. With an odd height the middle row stays in place.
                for (int row = 0; row < height / 2; row++)
                    for (int column = 0; column < width; column++) {
                        int first = row * width + column;
                        int second = (height - row - 1) * width + column;
                        Color32 swap = pixels[first]; pixels[first] = pixels[second]; pixels[second] = swap;
                    }
                image.SetPixels32(pixels);
                image.Apply();
            }
            File.WriteAllBytes(Path.Combine(folder, file), image.EncodeToPNG());
        } catch (Exception e) {
            UnityEngine.Debug.LogWarning("Playtest frame capture: " + e.Message);
        } finally {
            RenderTexture.active = priorTarget;
            RenderTexture.ReleaseTemporary(target);
            if (image != null) Destroy(image);
        }
    }

    /// <summary>
    /// Performs scene captures requested by Capture at 1600 by 1000 through SceneCapture. Elapsed
    /// time is added to the total even on failure, and captureError keeps only the latest error.
    /// </summary>
    void LateUpdate() {
        if (string.IsNullOrWhiteSpace(pendingCapture)) return;
        string output = pendingCapture;
        pendingCapture = null;
        long started = Stopwatch.GetTimestamp();
        try {
            if (Camera.main == null) throw new InvalidOperationException("No main camera is available.");
            SceneCapture.Save(Camera.main, output, 1600, 1000);
            benchmark.sceneCaptures++;
        } catch (Exception e) {
            benchmark.captureError = e.GetType().Name + ": " + e.Message;
        }
        benchmark.sceneCaptureTotalMs +=
            (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Quits only with --test-exit. Application.Quit has no effect inside the Unity editor.
    /// </summary>
    void ExitIfRequested() { if (Has("--test-exit")) Application.Quit(); }

    /// <summary>
    /// Returns false when nothing was committed or when the flag changed, by exact float
    /// comparison. Every committed squad must still exist with the same slot, placement mode,
    /// position, kind and star. Squads added since the commitment are ignored.
    /// </summary>
    bool RetainedPosts(CommanderState commander) {
        if (committedPosts.Count == 0 || !committedFlag || !commander.HasRally ||
            commander.RallyX != committedFlagX || commander.RallyZ != committedFlagZ)
            return false;
        foreach (SquadState post in committedPosts) {
            SquadState found = commander.Squads.Find(s => s.Id == post.Id);
            if (found == null || found.Slot != post.Slot || found.FreePlaced != post.FreePlaced ||
                found.X != post.X || found.Y != post.Y || found.Z != post.Z ||
                found.Kind != post.Kind || found.Star != post.Star) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a Report from the current state and writes it both to result.json, overwritten on
    /// every call, and to status-&lt;status&gt;.json. A repeated status overwrites its own file.
    /// </summary>
    void Write(string status) {
        OnlineCoordinator net = game.Online;
        CouncilModel lifecycle = game.Council;
        // The clamp keeps the index valid before a slot is assigned. A slot of -1 reads commander
        // 0.
        CommanderState mine = lifecycle.Players[Mathf.Clamp(net.LocalSlot, 0, lifecycle.Players.Length - 1)];
        benchmark.fixtureAppliedByThisHost = fixtureApplied;
        benchmark.fixtureObserved = fixtureObserved;
        benchmark.stressStartedByThisHost = stressStarted;
        var report = new Report {
            status = status, notice = configurationError ?? net.Notice,
            phase = lifecycle.Phase.ToString(),
            cloudProjectId = Application.cloudProjectId, training = trainingNote,
            localSlot = net.LocalSlot, players = lifecycle.ActivePlayerCount,
            wave = lifecycle.Wave, snapshots = net.SnapshotsReceived,
            gold = mine.Gold, level = mine.Level, xp = mine.Xp,
            lastIncome = mine.LastWaveIncome, lastInterest = mine.LastWaveInterest,
            lastFlawless = mine.LastWaveFlawless,
            lastRawBountyUnits = mine.LastWaveRawBountyUnits,
            lastPaidBountyUnits = mine.LastWaveBountyUnits,
            fractionalGoldUnits = mine.GoldRemainderUnits,
            spawned = game.Battle.Spawned, killed = game.Battle.Killed,
            alive = game.Battle.AliveCount, peak = game.Battle.PeakAlive,
            staged = mine.StagingCount, deployed = mine.DeployedCount,
            host = net.IsHost, connected = net.Relay.IsConnected,
            returnedToStaging = !fixtureObserved && lifecycle.Wave > 1 && mine.StagingCount > 0 && mine.DeployedCount == 0,
            retainedFieldPosts = !fixtureObserved && RetainedPosts(mine),
            committedPostCount = committedPosts.Count,
            lastOutpostGold = mine.LastWaveOutpostGold, lastOutpostXp = mine.LastWaveOutpostXp,
            lastWaveXp = mine.LastWaveXp, fps = game.FramesPerSecond,
            meanStepMs = game.MeanStepMs, p95StepMs = game.P95StepMs,
            snapshotBytes = net.LastSnapshotBytes, snapshotParts = net.LastSnapshotParts,
            combatOrders = combatOrderTest,
            expectedPlayers = testPlayers,
            controlTraceEvents = controlTraceEvents,
            controlTraceError = controlTraceError,
            incompletePartyCombatObserved = incompletePartyCombatObserved,
            formationOwnerCounts = new int[lifecycle.Players.Length],
            recap = game.Battle.LastRecap?.Copy(), benchmark = benchmark,
            snapshotDecodeMs = net.LastDecodeMs, snapshotApplyMs = net.LastApplyMs,
            snapshotEncodeMs = net.LastEncodeMs, snapshotExportMs = net.LastExportMs,
            coalescedSnapshots = net.CoalescedSnapshots, snapshotCopyMs = net.LastSnapshotCopyMs,
            snapshotJsonMs = net.LastJsonMs, snapshotCompressionMs = net.LastCompressionMs,
            encodeWorkerThread = net.LastEncodeThreadId, coalescedEncodes = net.CoalescedEncodes,
            encodesCompleted = net.EncodesCompleted,
            pingSenders = net.Pings.SeenSenderMask,
            pingLocationSenders = net.Pings.SeenLocationSenderMask,
            pingUnitSenders = net.Pings.SeenUnitSenderMask,
            pingsObserved = net.Pings.AcceptedCount,
            hasWarFlag = mine.HasRally, flagX = mine.RallyX, flagZ = mine.RallyZ,
            gateHealth = lifecycle.FortressHealth,
            battleElapsed = game.Battle.Elapsed, battleSpeed = net.Speed,
            packet = game.Battle.CurrentPacket,
            packets = game.Battle.PacketPlan == null ? 0 : game.Battle.PacketPlan.Length,
            leaked = game.Battle.Leaked,
            cameraViewport = Camera.main == null ? new Rect() : Camera.main.rect
        };
        // Counts two-star and three-star enemies among all entries in the battle's enemy
        // collection.
        foreach (EnemyState enemy in game.Battle.Enemies) {
            if (enemy.Star == 2) report.twoStarEnemies++;
            if (enemy.Star == 3) report.threeStarEnemies++;
        }
        foreach (DefenderState defender in game.Battle.Defenders)
            if (defender.Members != null)
                foreach (MemberCombatState member in defender.Members)
                    report.specialCasts += member.Casts;
        // Owned and staged totals include inactive commanders. Formation counts and free placement
        // cover active commanders only.
        foreach (CommanderState commander in lifecycle.Players) {
            report.totalOwnedSquads += commander.Squads.Count;
            report.totalStagedSquads += commander.StagingCount;
            if (!commander.IsActive) continue;
            report.formationOwnerCounts[commander.Id] = commander.DeployedCount;
            report.formationSquads += commander.DeployedCount;
            foreach (SquadState squad in commander.Squads) if (squad.Slot >= 0 && squad.FreePlaced) report.freePlacedSquads++;
        }
        // Only filled when the local commander owns at least one squad, so the first-squad fields
        // otherwise stay zero.
        if (mine.Squads.Count > 0) {
            SquadState first = mine.Squads[0];
            report.firstSquadId = first.Id; report.firstSquadSlot = first.Slot;
            report.firstSquadFreePlaced = first.FreePlaced; report.firstSquadX = first.X;
            report.firstSquadY = first.Y; report.firstSquadZ = first.Z;
        }
        string json = JsonUtility.ToJson(report, true);
        File.WriteAllText(Path.Combine(folder, "result.json"), json);
        File.WriteAllText(Path.Combine(folder, "status-" + status + ".json"), json);
    }
}

}
