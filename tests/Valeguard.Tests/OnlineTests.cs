/*
 * Runs two OnlineCoordinators in one process: a host allocates a relay with a join code, a joiner
 * connects with it, and the tests follow seating, orders, snapshots and leaving across the pair,
 * or a refused join. Every wait steps the player loop in real time until its condition holds or 30
 * seconds pass.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Pritanor;
using UnityEngine;
using Xunit;

namespace Valeguard.Tests
{
    // A host and a joiner in one process on the loopback, each joined as ValeguardGame.Start joins them.
    public class OnlineTests
    {
        /// <summary>
        /// Builds one commander's world: a canyon map at wave 1 in planning, a fresh council, and a
        /// coordinator bound to that council, a battle over it and the map.
        /// </summary>
        internal static OnlineCoordinator Commander(string name)
        {
            var map = new GameObject("Canyon of the Last Light").AddComponent<CanyonTerrain>();
            map.Build(); map.SetWave(1); map.SetPlanning(true);
            var council = new CouncilModel(7319, 1);
            var online = new GameObject(name).AddComponent<OnlineCoordinator>();
            online.Initialize(council, new BattleSimulation(council, map), map);
            return online;
        }

        /// <summary>
        /// Steps 1/60-second frames with a 1 ms sleep between them, failing with the awaited
        /// thing's name on timeout.
        /// </summary>
        static void Until(Func<bool> done, string what, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                PlayerLoop.Frame(1f / 60);
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Waits for the task frame by frame rather than blocking, then GetResult rethrows any
        /// failure it ended with.
        /// </summary>
        static void Await(Task task, string what) { Until(() => task.IsCompleted, what); task.GetAwaiter().GetResult(); }

        [Fact]
        public void AJoinerTakesASeatOrdersThroughTheHostSeesItsStateAndLeaving()
        {
            try
            {
                OnlineCoordinator host = Commander("Amber host"), guest = Commander("Guest");
                Await(host.Host("Amber"), "the allocation");
                Assert.True(host.IsHost && host.Relay.IsConnected);
                // A join code is six characters from A–Z and 2–9.
                Assert.Matches("^[A-Z2-9]{6}$", host.Relay.JoinCode);

                Await(guest.Join(host.Relay.JoinCode, "Guest"), "the connection");
                // The joiner gets seat 1 once the host's welcome arrives, and each side then knows
                // the other's name.
                Until(() => guest.LocalSlot == 1, "the welcome");
                Assert.False(guest.IsHost);
                Assert.True(host.Council.Players[1].IsActive);
                Assert.Equal("Guest", host.Council.Players[1].Name);
                Assert.Equal("Amber", guest.Council.Players[0].Name);

                Assert.True(host.Command("start"));
                Until(() => guest.Started, "the council to open");
                string succeeded = null;
                guest.LocalOrderSucceeded += command => succeeded = command;
                int gold = host.Council.Players[1].Gold;
                // The joiner's buy is an order to the host: the host spends the seat's gold and
                // acknowledges, and the next council snapshot brings the joiner's copy level.
                Assert.True(guest.Command("buy", 0));
                Until(() => succeeded == "buy", "the host's acknowledgement");
                Assert.True(host.Council.Players[1].Gold < gold);
                Until(() => guest.Council.Players[1].Gold == host.Council.Players[1].Gold, "the council snapshot");

                // A battle this large goes out as a frame of several parts.
                host.Battle.BeginStress(2000);
                Until(() => host.LastSnapshotParts > 1 && guest.Battle.Enemies.Count == host.Battle.Enemies.Count, "the split battle snapshot");

                // Leaving frees the host's seat and sets the joiner's slot back to -1.
                guest.Leave();
                Until(() => !host.Council.Players[1].IsActive, "the seat to be freed");
                Assert.Equal(-1, guest.LocalSlot);
            }
            finally { PlayerLoop.Shutdown(); }
        }

        [Fact]
        public void AWrongJoinCodeFailsWithAMessage()
        {
            try
            {
                OnlineCoordinator guest = Commander("Guest");
                // An unknown code completes the join task without a connection and leaves the
                // reason in Notice.
                Await(guest.Join("ABCDEF", "Guest"), "the refusal");
                Assert.False(guest.Relay.IsConnected);
                Assert.Contains("Join code not found", guest.Notice);
            }
            finally { PlayerLoop.Shutdown(); }
        }
    }
}
