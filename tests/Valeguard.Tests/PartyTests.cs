using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // A host and a joiner through a wave, in one process on the loopback; the host steps the battle as ValeguardGame.Update does.
    public class PartyTests
    {
        /// <summary>
        /// Static because Frame and Until are static; the finally block clears it so a later test
        /// never steps a stale coordinator.
        /// </summary>
        static OnlineCoordinator host;

        // One frame of both players; the host begins the wave and steps it `steps` times while not paused.
        static void Frame(int steps = 1)
        {
            // Only the host's battle is ever begun or ticked here, so everything the joiner's
            // battle shows has to arrive from the host.
            if (host.Council.Phase == Phase.Combat && !host.Battle.Running) host.Battle.Begin();
            // Fixed 0.05 s steps, none while paused, so Elapsed stays frozen for the paused
            // comparisons below; a larger `steps` only makes long waits shorter.
            for (int i = 0; i < steps && !host.Paused && host.Battle.Running; i++) host.Battle.Tick(.05f);
            // Pumps both coordinators and their loopback traffic once per frame.
            PlayerLoop.Frame(1f / 60);
            // Gives the loopback transport a moment to deliver between frames.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Polls whole frames until `done` holds, failing after `seconds` of wall-clock time rather
        /// than after a frame count.
        /// </summary>
        static void Until(Func<bool> done, string what, int steps = 1, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Frame(steps);
            }
        }

        /// <summary>
        /// The task only advances while frames are pumped, so it is waited on through Until;
        /// GetResult then rethrows any failure of the task.
        /// </summary>
        static void Await(Task task, string what) { Until(() => task.IsCompleted, what); task.GetAwaiter().GetResult(); }

        [Fact]
        public void TheJoinerPingsPausesOrdersItsSquadAndSeesTheHostsWaveRecapAndRestart()
        {
            try
            {
                host = OnlineTests.Commander("Amber host");
                OnlineCoordinator guest = OnlineTests.Commander("Guest");
                Await(host.Host("Amber"), "the allocation");
                Await(guest.Join(host.Relay.JoinCode, "Guest"), "the connection");
                Until(() => guest.LocalSlot == 1, "the welcome");
                Assert.True(host.Command("start"));
                Until(() => guest.Started, "the council to open");
                Assert.True(guest.Command("muster"));
                Until(() => guest.Council.Players[1].DeployedCount > 0, "the joiner's army on the field");
                CommanderState joiner = guest.Council.Players[1];
                SquadState squad = joiner.Squads.First(s => s.Slot >= 0);

                // Alt+click pings: the joiner's on the ground, the host's on the joiner's squad; each reaches the other.
                Assert.True(guest.Command("ping", (int)BattlePingKind.Location, -1, joiner.RallyX, 0f, joiner.RallyZ));
                Until(() => host.Pings.Active.Any(p => p.Sender == 1 && p.Kind == BattlePingKind.Location), "the joiner's ping on the host");
                Assert.True(host.Command("ping", (int)BattlePingKind.Squad, squad.Id));
                Until(() => guest.Pings.Active.Any(p => p.Sender == 0 && p.Kind == BattlePingKind.Squad && p.TargetId == squad.Id), "the host's ping on the joiner");
                // Exactly the two pings: the joiner's own and the host's.
                Assert.Equal(2, guest.Pings.Active.Count);

                // Both ready: the host's wave reaches the joiner with the same wave, enemies and defenders.
                Assert.True(guest.Command("ready"));
                Until(() => host.Council.Players[1].Ready, "the joiner's ready");
                Assert.True(host.Command("ready"));
                // Four battle steps per frame make the wait for the wave's enemies shorter.
                Until(() => guest.Council.Phase == Phase.Combat && guest.Battle.Enemies.Count > 5, "enemies on the joiner's screen", 4);

                // Any commander may pause; while paused, the joiner's battle is the host's.
                Assert.True(guest.Command("pause"));
                Until(() => host.Paused && guest.Paused, "the joiner's pause");
                // The host stops ticking once paused, so equal clocks mean the joiner holds the
                // snapshot taken at the pause.
                Until(() => guest.Battle.Elapsed == host.Battle.Elapsed, "the paused snapshot");
                Assert.Equal(host.Battle.WaveNumber, guest.Battle.WaveNumber);
                Assert.Equal(host.Battle.Enemies.Where(e => e.Alive).Select(e => e.Id), guest.Battle.Enemies.Where(e => e.Alive).Select(e => e.Id));
                Assert.Equal(host.Battle.Defenders.Select(d => d.Squad.Id), guest.Battle.Defenders.Select(d => d.Squad.Id));

                // Only the host sets the pace.
                float speed = host.Speed;
                Assert.True(guest.Command("speed"));
                Until(() => guest.Notice == "Only the host sets battle speed.", "the refusal");
                Assert.Equal(speed, host.Speed);
                Assert.True(host.Command("speed"));
                Until(() => guest.Speed == host.Speed && host.Speed != speed, "the host's pace");

                // The joiner's combat order (given while paused, so it is still standing) goes through the host and comes back in the snapshot.
                Assert.True(guest.CombatOrder(squad.Id, CombatOrderKind.Return, Vector3.zero));
                Until(() => guest.CombatOrdersAccepted == 1, "the host's acknowledgement");
                Assert.Equal(CombatOrderKind.Return, host.Battle.CombatDefender(squad.Id).CombatOrder.Kind);
                Until(() => guest.Battle.CombatDefender(squad.Id).CombatOrder.Active, "the order in the snapshot");
                Assert.Equal(CombatOrderKind.Return, guest.Battle.CombatDefender(squad.Id).CombatOrder.Kind);
                Assert.True(guest.Command("pause"));
                Until(() => !host.Paused && !guest.Paused, "the joiner's resume");

                // The gates fall, as leaks wear them down: the wave ends in defeat and both commanders see the same recap.
                host.Council.DamageFortress(100f);
                // The third argument is the steps per frame, to reach the defeat quickly.
                Until(() => guest.Council.Phase == Phase.Defeat && guest.Battle.LastRecap != null, "the recap on the joiner", 40);
                BattleRecap recap = host.Battle.LastRecap, seen = guest.Battle.LastRecap;
                Assert.False(seen.Won);
                Assert.Equal(1, seen.Wave);
                Assert.Equal(recap.Kills, seen.Kills);
                Assert.Equal(recap.Leaks, seen.Leaks);
                Assert.Equal(recap.Squads.Select(s => s.SquadId), seen.Squads.Select(s => s.SquadId));
                Assert.Equal("Guest", seen.CommanderNames[1]);

                // The joiner waits for the host's restart, which brings both back to the first council.
                Assert.True(guest.Command("restart"));
                // The host is still in Defeat, so the joiner's request was refused, not carried
                // out.
                Until(() => guest.Notice == "Only the host can restart after the campaign ends.", "the joiner's refusal");
                Assert.Equal(Phase.Defeat, host.Council.Phase);
                Assert.True(host.Command("restart"));
                Until(() => guest.Council.Phase == Phase.Council && guest.Council.FortressHealth == 100f, "the restart on the joiner");
                Assert.Equal(1, guest.Council.Wave);
                Assert.True(guest.Council.Players[1].IsActive);
                Assert.Equal(0, guest.Council.Players[1].DeployedCount);
            }
            finally { host = null; PlayerLoop.Shutdown(); }
        }
    }
}
