/*
 * Keeps a short list of tactical markers that commanders place on the battlefield, along with
 * per-commander cooldowns and counters of who has pinged. TryAdd checks a request, applies the
 * cooldown and both size caps, assigns an id and bumps Revision. Export refreshes unit-ping
 * positions from the live simulation and returns a snapshot, which Apply installs elsewhere only
 * if its revision is newer and every entry passes validation. Tick ages lifetimes by the time
 * elapsed between calls and drops expired markers. TryAdd and Apply both call Tick first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    // Short shared tactical markers. Unit pings follow their target's
    // current position on the battlefield.
    public sealed class BattlePings
    {
        public const int Capacity = 8;
        public const int PerCommanderCapacity = 2;
        public const float Lifetime = 6f;
        public const float Cooldown = 1.1f;
        private const int CommanderSlots = 4;

        private readonly List<BattlePingState> active = new List<BattlePingState>(Capacity);
        /// <summary>
        /// Earliest time each commander slot may ping again, indexed by sender 0 to 3.
        /// </summary>
        private readonly float[] nextAllowed = new float[CommanderSlots];
        /// <summary>
        /// Maps a ping id to the absolute time it expires locally, so a resent snapshot cannot
        /// lengthen a ping's life.
        /// </summary>
        private readonly Dictionary<int, float> observedExpiry = new Dictionary<int, float>();
        private float lastTick;
        private int nextId;
        /// <summary>
        /// Without a previous time, the first Tick after construction or Reset ages nothing.
        /// </summary>
        private bool hasTick;

        /// <summary>
        /// Starting at -1 lets Apply accept a first snapshot with revision 0 or higher.
        /// </summary>
        public int Revision { get; private set; } = -1;
        public IReadOnlyList<BattlePingState> Active => active;
        /// <summary>
        /// Bit n is set once commander n has had a ping observed; senders 0 and 2 give 5.
        /// </summary>
        public int SeenSenderMask { get; private set; }
        // Sender masks split by ping kind.
        public int SeenLocationSenderMask { get; private set; }
        public int SeenUnitSenderMask { get; private set; }
        public int AcceptedCount { get; private set; }

        public void Reset()
        {
            active.Clear();
            observedExpiry.Clear();
            System.Array.Clear(nextAllowed, 0, nextAllowed.Length);
            hasTick = false;
            lastTick = 0f;
            nextId = 0;
            Revision = -1;
            SeenSenderMask = SeenLocationSenderMask = SeenUnitSenderMask = 0;
            AcceptedCount = 0;
        }

        /// <summary>
        /// Unlike Reset, this keeps cooldowns, ids and recorded expiries, and bumps Revision so the
        /// empty list counts as a new version.
        /// </summary>
        public void Clear()
        {
            active.Clear();
            Revision++;
        }

        public bool Tick(float now, bool authoritative)
        {
            // A clock that runs backwards ages pings by zero rather than extending them.
            float delta = hasTick ? Mathf.Max(0f, now - lastTick) : 0f;
            lastTick = now;
            hasTick = true;
            bool changed = false;
            // Walks backwards so RemoveAt does not skip the element that shifts into place.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                BattlePingState ping = active[i];
                ping.SecondsRemaining -= delta;
                if (ping.SecondsRemaining <= 0f)
                {
                    active.RemoveAt(i);
                    changed = true;
                }
                else active[i] = ping;
            }
            // Only the authoritative side bumps Revision on expiry. A mirror keeps the revision it
            // received, so the next snapshot still compares as newer.
            if (changed && authoritative) Revision++;
            return changed;
        }

        public bool Ready(int sender, float now)
        {
            // Senders outside slots 0 to 3 are never ready.
            return sender >= 0 && sender < CommanderSlots && now >= nextAllowed[sender];
        }

        public bool TryAdd(int sender, BattlePingKind kind, int targetId, Vector3 desired, float now,
            CouncilModel council, BattleSimulation battle, CanyonTerrain map, out string reason)
        {
            reason = "";
            // Expiring old pings first keeps stale entries from counting toward the caps below.
            Tick(now, true);
            if (council == null || map == null || sender < 0 || sender >= council.Players.Length ||
                !council.Players[sender].IsActive)
            {
                reason = "This commander is not connected.";
                return false;
            }
            if (council.Phase != Phase.Rest && council.Phase != Phase.Combat)
            {
                reason = "Pings are available during the campaign.";
                return false;
            }
            if (!Ready(sender, now))
            {
                reason = "Give your allies a moment before pinging again.";
                return false;
            }
            // Kind must fall in the enum range from Location to Enemy.
            if (kind < BattlePingKind.Location || kind > BattlePingKind.Enemy || !Finite(desired))
            {
                reason = "Choose a visible unit or a position in the valley.";
                return false;
            }

            BattlePingState ping = new BattlePingState
            {
                Sender = sender,
                Kind = kind,
                TargetId = targetId,
                TargetOwner = -1,
                Wave = council.Wave,
                Position = desired,
                SecondsRemaining = Lifetime
            };
            // Location pings drop any target id and sit 0.12 above the ground height at the chosen
            // point.
            if (kind == BattlePingKind.Location)
            {
                if (!WithinMap(desired, map))
                {
                    reason = "Choose a position inside the valley.";
                    return false;
                }
                ping.TargetId = -1;
                ping.Position.y = map.GroundHeight(desired) + 0.12f;
            }
            else if (!ResolveTarget(ping, council, battle, map, out ping.Position, out ping.TargetOwner))
            {
                reason = "That unit is no longer on the battlefield.";
                return false;
            }
            // Also covers positions resolved from units, which the earlier check never saw.
            if (!Finite(ping.Position) || !WithinMap(ping.Position, map))
            {
                reason = "That target is outside the valley.";
                return false;
            }

            // The cooldown starts only after every check passes, so a rejected ping costs nothing.
            nextAllowed[sender] = now + Cooldown;
            // If the sender already has two pings, their earliest-added one is removed. The
            // list-wide cap of eight then evicts the oldest overall, so a full list stays at
            // eight.
            int count = 0;
            for (int i = 0; i < active.Count; i++)
                if (active[i].Sender == sender) count++;
            if (count >= PerCommanderCapacity)
            {
                for (int i = 0; i < active.Count; i++)
                    if (active[i].Sender == sender)
                    {
                        active.RemoveAt(i);
                        break;
                    }
            }
            if (active.Count >= Capacity) active.RemoveAt(0);
            // Ids start at 1, matching Apply's rejection of ids at or below zero.
            ping.Id = ++nextId;
            active.Add(ping);
            Revision++;
            Observe(ping);
            return true;
        }

        /// <summary>
        /// Unit pings whose target still resolves follow it. Location pings and lost targets keep
        /// their last position. The array is a separate copy of the list.
        /// </summary>
        public BattlePingState[] Export(CouncilModel council, BattleSimulation battle, CanyonTerrain map)
        {
            for (int i = 0; i < active.Count; i++)
            {
                BattlePingState ping = active[i];
                if (ResolveTarget(ping, council, battle, map, out Vector3 position, out int owner))
                {
                    ping.Position = position;
                    active[i] = ping;
                }
            }
            return active.ToArray();
        }

        /// <summary>
        /// Revision must be strictly newer. A malformed entry, a duplicate id, more than two pings
        /// per sender, or a lifetime outside (0, 6] rejects the whole snapshot.
        /// </summary>
        public bool Apply(int revision, BattlePingState[] pings, float now)
        {
            Tick(now, false);
            if (revision <= Revision)
                return false;
            if (pings == null || pings.Length > Capacity)
                return false;
            HashSet<int> identifiers = new HashSet<int>();
            int[] counts = new int[CommanderSlots];
            foreach (BattlePingState ping in pings)
                if (ping.Id <= 0 || !identifiers.Add(ping.Id) || ping.Sender < 0 || ping.Sender >= CommanderSlots ||
                    ++counts[ping.Sender] > PerCommanderCapacity || ping.Kind < BattlePingKind.Location || ping.Kind > BattlePingKind.Enemy || ping.Wave < 1 ||
                    !Finite(ping.Position) || !Finite(ping.SecondsRemaining) || ping.SecondsRemaining <= 0f || ping.SecondsRemaining > Lifetime)
                    return false;
            // Only ids above the highest seen before this call are observed, so each ping is
            // counted once.
            int previous = nextId;
            foreach (BattlePingState ping in pings)
                if (ping.Id > nextId)
                    Observe(ping);
            foreach (BattlePingState ping in pings)
                nextId = Mathf.Max(nextId, ping.Id);
            active.Clear();
            foreach (BattlePingState received in pings)
            {
                BattlePingState ping = received;
                // For example, id 5 recorded to expire at 10 but arriving at time 8 with 6 seconds
                // left keeps min(6, 2) = 2.
                if (observedExpiry.TryGetValue(ping.Id, out float expiry))
                    ping.SecondsRemaining = Mathf.Min(ping.SecondsRemaining, expiry - now);
                else if (ping.Id <= previous)
                    continue;
                if (ping.SecondsRemaining <= 0f)
                    continue;
                observedExpiry[ping.Id] = now + ping.SecondsRemaining;
                active.Add(ping);
            }
            // Beyond 32 entries, only the 32 most recent ids are kept; with nextId 40, ids below 9
            // are removed.
            if (observedExpiry.Count > Capacity * CommanderSlots)
                foreach (int id in new List<int>(observedExpiry.Keys))
                    if (id < nextId - Capacity * CommanderSlots + 1)
                        observedExpiry.Remove(id);
            // Adopts the incoming revision so equal or older snapshots are refused later.
            Revision = revision;
            return true;
        }

        private void Observe(BattlePingState ping)
        {
            AcceptedCount++;
            SeenSenderMask |= 1 << ping.Sender;
            if (ping.Kind == BattlePingKind.Location) SeenLocationSenderMask |= 1 << ping.Sender;
            else SeenUnitSenderMask |= 1 << ping.Sender;
        }

        /// <summary>
        /// Outputs default to the stored position and owner, and the result is false when the wave
        /// changed or for Location pings. Squads are looked up for every player and skipped with a
        /// negative slot. During combat, a matching defender's live position replaces the slot
        /// position.
        /// </summary>
        public static bool ResolveTarget(BattlePingState ping, CouncilModel council,
            BattleSimulation battle, CanyonTerrain map, out Vector3 position, out int owner)
        {
            position = ping.Position;
            owner = ping.TargetOwner;
            if (council == null || council.Wave != ping.Wave || map == null) return false;
            if (ping.Kind == BattlePingKind.Squad)
            {
                foreach (CommanderState player in council.Players)
                {
                    SquadState squad = council.FindSquad(player.Id, ping.TargetId);
                    if (squad == null || squad.Slot < 0) continue;
                    owner = player.Id;
                    position = map.GetSquadPosition(squad);
                    if (council.Phase == Phase.Combat && battle != null)
                        foreach (DefenderState defender in battle.Defenders)
                            if (defender.Squad != null && defender.Squad.Id == squad.Id)
                            {
                                position = defender.Position;
                                break;
                            }
                    return true;
                }
            }
            else if (ping.Kind == BattlePingKind.Enemy && battle != null && council.Phase == Phase.Combat)
            {
                foreach (EnemyState enemy in battle.Enemies)
                    if (enemy.Id == ping.TargetId && enemy.Alive && !enemy.Burrowed)
                    {
                        position = enemy.Position;
                        owner = -1;
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Checks x and z against the bounds; height is ignored.
        /// </summary>
        private static bool WithinMap(Vector3 p, CanyonTerrain map)
        {
            return p.x >= map.WorldBounds.min.x && p.x <= map.WorldBounds.max.x &&
                p.z >= map.WorldBounds.min.z && p.z <= map.WorldBounds.max.z;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
    }
}
