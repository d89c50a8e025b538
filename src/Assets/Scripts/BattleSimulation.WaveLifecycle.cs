/*
 * Runs the life of one wave on the simulation side. Begin builds the spawn schedule, packet
 * timing, routes, an optional bounty contract and one defender per deployed squad. Tick then
 * advances everything in a fixed order until the fortress falls or the wave is cleared, and
 * EndWave settles the contract, outposts, council and recap. Two spatial hashes share a packed
 * cell key. The enemy grid is rebuilt from the living enemies around movement, and the friendly
 * grid is built once a step and patched as soldiers move. Enemies enter through AddEnemy, which
 * keeps the counters, id lookup and grid consistent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        // Base 1★ health and walking speed of each enemy kind, in EnemyKind order. The code fixes none of these;
        // they are plain values sized against the squads' authored damage and move speeds.
        private static readonly float[] EnemyHealth =
        {
            60f, 45f, 420f, 900f, 20f, 55f, 260f, 8f, 170f, 240f, 560f, 150f, 1400f, 1600f, 45f,
            320f, 130f, 150f, 2400f, 950f, 55f, 760f, 420f, 950f, 4200f, 520f, 190f, 220f, 70f, 3200f
        };
        /// <summary>
        /// Read by AddEnemy as the enemy's constant Speed.
        /// </summary>
        private static readonly float[] EnemySpeed =
        {
            2.1f, 4.2f, 1.7f, 1.4f, 3.2f, 3.4f, 1.6f, 3.6f, 1.65f, 3f, 1.9f, 1.7f, 1.9f, 2.6f, 2f,
            1.8f, 1.9f, 3f, 1.2f, 1.9f, 1.9f, 1.4f, 1.3f, 4.5f, 2.4f, 5f, 2f, 1.9f, 2f, 1.5f
        };
        // Mana for the shadow step and for veteran orcs' whirlwind; boss size and toughness (plain values).
        const float EnemyMaxMana = 100f, ContractBossScale = 1.6f, ContractBossHealth = 4f;
        /// <summary>
        /// Soldiers turn at 360° per second and may fire only at targets within 30° either side of
        /// where they face.
        /// </summary>
        const float SoldierTurnRate = 360f, SoldierFiringHalfAngle = 30f;
        /// <summary>
        /// Both refreshes run on simulated Elapsed time, once per second and twice per second
        /// respectively.
        /// </summary>
        const float FormationRefreshInterval = 1f, ExplorationRefreshInterval = .5f;

        public void Begin()
        {
            ResetEncounterState();
            // Setting friendlyGridCount to -1 forces EnsureFriendlySpace to rebuild on the first
            // step, even when Elapsed matches the last build.
            grid.Clear(); livingById.Clear(); friendlyGrid.Clear(); friendlyCells.Clear(); contactMasks.Clear(); friendlyGridCount = -1;
            abilityEffects = false; abilitySourceKind = -1; tyrantSpawned = false;
            WaveNumber = council.Wave; WavePlayers = council.ActivePlayerCount;
            // The packet plan must exist before the contract's spawn time is read from it below.
            // The schedule must exist before routes and garrisons are assigned from it.
            PacketPlan = BuildPacketPlan(WaveNumber, WavePlayers);
            schedule = RankedComposition(WaveNumber, WavePlayers);
            waveRoutes = RouteAssignments(WaveNumber, WavePlayers, schedule);
            garrisonSchedule = GarrisonAssignments(WaveNumber, WavePlayers, schedule);
            Total = schedule.Length; WaveSpawnRate = SpawnRate(WaveNumber, WavePlayers);
            CurrentPacket = 0; InPacketBreak = false; NextPacketAt = PacketPlan.Length > 0 ? PacketPlan[0].StartAt : 0f;
            ResetFlankPlans();
            InitializeMarchPlans();
            Contract = BountyContracts.Offer(WaveNumber, map);
            if (Contract != null)
            {
                // The council commits every milestone contract when the wave starts; the boss arrives with Assault 2.
                Contract.Status = BountyContractStatus.Active;
                // The boss spawns at the second packet's start. With one packet or none it spawns
                // at time 0.
                Contract.SpawnAt = PacketPlan.Length > 1 ? PacketPlan[1].StartAt : 0f;
            }
            for (int i = 0; i < waveCommanderNames.Length; i++)
                waveCommanderNames[i] = council.Players[i].IsActive ? council.Players[i].Name : null;
            Outposts.BeginWave(map, WaveNumber, WavePlayers);
            // Defenders are created before RefreshFormations, which pairs formationMembers[i] with
            // Defenders[i].
            foreach (SquadState squad in council.DeployedSquads()) Defenders.Add(CreateDefender(squad));
            RefreshFormations();
            nextFormationRefresh = FormationRefreshInterval;
            // The clue index is clamped, so wave 0 gets the first clue and any wave past the list
            // gets the last one.
            EventMessage = Clues[Mathf.Clamp(WaveNumber, 1, Clues.Length) - 1];
            Running = true;
            RefreshExploration();
        }

        private DefenderState CreateDefender(SquadState squad)
        {
            UnitDef def = CouncilModel.Definitions[(int)squad.Kind];
            int count = CouncilModel.MemberCount(squad.Kind, squad.Star);
            // Flying squads hover 7 above the ground; ground squads sit .02 above it.
            float health = CouncilModel.HealthPerMember(squad.Kind, squad.Star), lift = IsFriendlyFlying(squad.Kind) ? 7f : .02f;
            Vector3 anchor = map.GetSquadPosition(squad);
            anchor.y = map.GroundHeight(anchor);
            DefenderState d = new DefenderState
            {
                Squad = squad, Members = new MemberCombatState[count], Anchor = anchor, Position = anchor, Facing = 180f,
                DamageScale = CouncilModel.StarScale(squad.Star), CombatOrder = new CombatSquadOrder { TargetId = -1 }
            };
            for (int i = 0; i < count; i++)
            {
                // Formation offsets point toward the oncoming enemy, like the planning map's footprint.
                Vector3 post = anchor + Quaternion.Euler(0f, 180f, 0f) * MemberOffset(i, count, squad.Kind);
                post.y = map.GroundHeight(post) + lift;
                // Member ids step by 16 per squad, so squads never share ids while each has at
                // most 16 members. friendlyCells is keyed by these ids. AttackTimer starts at i ×
                // .1, staggering first shots by a tenth of a second per member.
                d.Members[i] = new MemberCombatState
                {
                    Id = squad.Id * 16 + i, Index = i, Post = post, Position = post, BodyPosition = post, Facing = 180f,
                    Health = health, MaxHealth = health, MaxMana = def.ManaCostAtRank(squad.Star),
                    RifleAmmo = squad.Kind == UnitKind.ScoutBrigade ? 3 : 0, AttackTimer = i * .1f, LastTurnAt = -1f
                };
            }
            // Squad Health and MaxHealth are sums over the members, filled in here once they all
            // exist.
            UpdateHealth(d);
            return d;
        }

        // Soldiers stand in one rank of up to three, otherwise in two ranks, spaced for the largest rank's bodies
        // with half a metre between them.
        public static Vector3 MemberOffset(int index, int count, UnitKind kind)
        {
            if (count <= 1) return Vector3.zero;
            float spacing = 2f * CanyonTerrain.MemberBodyRadius(kind, 3) + .5f;
            // Example with 5 members: 2 ranks of 3 per rank. Index 0 sits at x = -spacing, z = +.5
            // spacing, and index 3 sits in the short back rank of 2 at x = -.5 spacing, z = -.5
            // spacing. With 3 members there is one rank, with x at -spacing, 0 and +spacing, and z
            // at 0.
            int ranks = count <= 3 ? 1 : 2, perRank = (count + ranks - 1) / ranks, rank = index / perRank;
            int inRank = rank == ranks - 1 ? count - rank * perRank : perRank;
            return new Vector3((index % perRank - (inRank - 1) * .5f) * spacing, 0f, ((ranks - 1) * .5f - rank) * spacing);
        }

        public void Tick(float dt)
        {
            // Effects age even on a replica or after the wave ends, so visuals keep fading there.
            TickEffects(dt);
            if (replica || !Running) return;
            if (council.Phase != Phase.Combat) { Running = false; return; }
            Elapsed += dt;
            spawnClock += dt;
            // The grid and id lookup are rebuilt before spawning and enemy moves. AddEnemy then
            // adds each newcomer to the same grid.
            RebuildEnemyGrid();
            SpawnWave();
            warbosses.Clear(); livingWurms.Clear();
            foreach (EnemyState e in Enemies)
            {
                if (!e.Alive) continue;
                if (e.Kind == EnemyKind.Warboss) warbosses.Add(e);
                else if (e.Kind == EnemyKind.Wurm) livingWurms.Add(e);
            }
            // Frenzy is decided for every living enemy before any of them moves, so this step's
            // order within the list cannot change it.
            foreach (EnemyState e in Enemies) if (e.Alive) e.Enraged = IsFrenzied(e);
            // Enemies added during the pass (drops, raised dead) move from the next step.
            for (int i = 0, count = Enemies.Count; i < count; i++) TickEnemy(Enemies[i], dt);
            // A second rebuild puts the moved enemies, and any added during their pass, into their
            // new cells before defenders search for targets.
            RebuildEnemyGrid();
            EnsureFriendlySpace();
            foreach (DefenderState d in Defenders) TickDefender(d, dt);
            TickIronboundSlams(); TickAetherShots(); TickSiegeRounds(); TickSapperBombs(); TickRangerArrows();
            TickEnemyProjectiles(); TickBroodProjectiles(); TickDeathCoils(); TickDeathRaises(); TickOrcCatapultStones();
            TickTimberShells(); TickWarAirshipShells(); TickMines(); TickAreas(); TickBurns(); TickDrakeThaw(); TickBlackwake();
            TickGarrisonWeapons(dt);
            Outposts.Tick(council, this, map, dt);
            // The next refresh is set from the current Elapsed, so a long step yields one refresh,
            // not a burst of catch-ups.
            if (Elapsed >= nextFormationRefresh) { nextFormationRefresh = Elapsed + FormationRefreshInterval; RefreshFormations(); }
            if (Elapsed >= nextExplorationRefresh) { nextExplorationRefresh = Elapsed + ExplorationRefreshInterval; RefreshExploration(); }
            UpdatePackets();
            int alive = 0;
            foreach (EnemyState e in Enemies) if (e.Alive) alive++;
            AliveCount = alive; PeakAlive = Mathf.Max(PeakAlive, alive);
            bool fallen = council.FortressHealth <= 0f;
            // A wave counts as cleared only when every scheduled enemy has spawned, no parasite
            // births are queued, nothing is alive, and any active contract has already spawned its
            // boss. The boss's spawn time alone is not enough. A fallen fortress ends the wave as
            // a loss even if it was also cleared.
            bool cleared = scheduledSpawned >= schedule.Length && pendingBirths.Count == 0 && alive == 0 &&
                (Contract == null || Contract.Status != BountyContractStatus.Active || Contract.EnemyId >= 0);
            if (fallen || cleared) EndWave(!fallen);
        }

        private void EndWave(bool won)
        {
            // Any contract still active when the wave ends fails, whether the wave was won or
            // lost.
            if (Contract != null && Contract.Status == BountyContractStatus.Active)
                FinishContract(false, Contract.Name + " held the field when the gates fell.");
            // A settling pass pays the forward outposts held at the end of the wave.
            Outposts.Tick(council, this, map, .25f, true);
            Outposts.CompleteWave(won);
            council.CompleteWave(won);
            FinishRecap(won);
            Running = false;
            EventMessage = won ? "WAVE " + WaveNumber + " BROKEN — the council gathers." : "THE GATES HAVE FALLEN.";
        }

        private float ScheduledSpawnAt(int index)
        {
            // Spawns are spread evenly through their packet, the last one at its end. Example: a
            // packet from 10 to 20 with 5 spawns starting at index 0 puts index 0 at 12 and index
            // 4 at 20. An index past every packet waits for the last packet's end.
            foreach (WavePacket packet in PacketPlan)
                if (index < packet.FirstSpawn + packet.Count)
                    return packet.StartAt + (index - packet.FirstSpawn + 1f) / Mathf.Max(1, packet.Count) * (packet.EndAt - packet.StartAt);
            return PacketPlan.Length > 0 ? PacketPlan[PacketPlan.Length - 1].EndAt : 0f;
        }

        private void SpawnWave()
        {
            // Several enemies may spawn in one step. The loop stops when the schedule runs out,
            // the next spawn is not yet due, or the living count reaches the player-scaled limit.
            // A held spawn is retried on later steps.
            while (scheduledSpawned < schedule.Length && spawnClock >= ScheduledSpawnAt(scheduledSpawned) &&
                AliveCount < ScheduledPopulationLimit(WavePlayers))
            {
                int index = scheduledSpawned++;
                EnemySpawn spawn = schedule[index];
                int route = waveRoutes[index];
                EnemyState e = AddEnemy(spawn.Kind, route, map.SpawnPosition(route, WaveNumber, spawn.Kind),
                    map.StartSegment(route, WaveNumber) + 1, false, spawn.Star);
                // The centre column of a march's third row carries the axe throwers.
                e.ThrowsAxes = spawn.Kind == EnemyKind.OrcArcher && spawn.MarchGroup >= 0 && spawn.MarchRow == 2 && spawn.MarchColumn == 1;
                InitializeMarchingEnemy(e, spawn);
                InitializeGarrisonEnemy(e, index);
                InitializeTraversalEnemy(e, index);
                InitializeCemeteryEnemy(e);
                if (e.Kind == EnemyKind.OrcWarAirship) InitializeWarAirship(e);
                else if (e.Kind == EnemyKind.OrcLightGunship) InitializeLightGunship(e);
                else if (e.Kind == EnemyKind.OrcAirship) InitializeOrcAirship(e);
                else if (e.Kind == EnemyKind.TimberSiegeTank && WaveNumber == TimberBossWave && !tyrantSpawned)
                {
                    // The Ironwood Tyrant leads the wave-18 mechanized division.
                    tyrantSpawned = true;
                    MakeBoss(e, TimberBossWave);
                }
            }
            // Queued births are released oldest first while the count of enemies still on the
            // field stays under MaxConcurrentEnemies.
            while (pendingBirths.Count > 0 && Spawned - Killed - SelfDestructed - Leaked < MaxConcurrentEnemies)
            {
                Birth birth = pendingBirths.Dequeue();
                AddEnemy(EnemyKind.Parasite, birth.Route, birth.Position, birth.Segment, true, birth.Star);
            }
            PendingBirths = pendingBirths.Count;
            BountyContractState c = Contract;
            // The boss spawns once. Its EnemyId becomes non-negative here, which both stops
            // respawning and lets the clear check pass.
            if (c != null && c.Status == BountyContractStatus.Active && c.EnemyId < 0 && Elapsed >= c.SpawnAt)
            {
                EnemyState boss = AddEnemy(c.Kind, c.Route, map.SpawnPosition(c.Route, WaveNumber, c.Kind),
                    map.StartSegment(c.Route, WaveNumber) + 1, true, c.Star);
                MakeBoss(boss, WaveNumber);
                boss.ContractStandAndFight = c.StandAndFight;
                InitializeBridgebreaker(boss);
                c.EnemyId = boss.Id; c.StartedAt = Elapsed;
                EventMessage = c.Name.ToUpperInvariant() + " enters the valley. " + c.Objective;
            }
        }
        bool tyrantSpawned;

        private static void MakeBoss(EnemyState boss, int wave)
        {
            boss.ContractWave = wave; boss.ContractScale = ContractBossScale;
            // Example: 420 base health becomes 1680, and the enemy starts at full health.
            boss.Health = boss.MaxHealth = boss.MaxHealth * ContractBossHealth;
        }

        private void UpdatePackets()
        {
            int current = 0;
            while (current < PacketPlan.Length && Elapsed >= PacketPlan[current].StartAt) current++;
            CurrentPacket = current;
            InPacketBreak = current > 0 && current < PacketPlan.Length && Elapsed >= PacketPlan[current - 1].EndAt;
            NextPacketAt = current < PacketPlan.Length ? PacketPlan[current].StartAt : 0f;
        }

        private EnemyState AddEnemy(EnemyKind kind, int route, Vector3 position, int segment, bool extra, int star)
        {
            // Star is clamped to 1–3 before it scales health.
            star = Mathf.Clamp(star, 1, 3);
            // Example: an enemy with base health 60 at a star scale of 2 and a pressure multiplier
            // of 1 gets 120 health.
            float health = EnemyHealth[(int)kind] * CouncilModel.StarScale(star) * EnemyPressureHealthMultiplier(kind, WaveNumber, WavePlayers);
            // Enemy ids start at 1 and are never reused within the simulation.
            int id = ++nextEnemyId;
            EnemyState e = new EnemyState
            {
                Id = id, Kind = kind, Star = star, Route = route, Segment = segment, Position = position,
                Health = health, MaxHealth = health, Speed = EnemySpeed[(int)kind], Lane = (id * 7 % 11 - 5) * .25f,
                MaxMana = kind == EnemyKind.ShadowAssassin || kind == EnemyKind.Orc && star >= 2 ? EnemyMaxMana : 0f,
                // Every parasite, thrown or marching with the Blackwake, withers after its lifetime.
                ParasiteExpiresAt = kind == EnemyKind.Parasite ? Elapsed + ParasiteLifetime : 0f
            };
            Vector3[] road = map.Routes[route];
            Face(e, road[Mathf.Clamp(segment, 0, road.Length - 1)]);
            InitializeBlackwakeEnemy(e);
            Enemies.Add(e);
            livingById[e.Id] = e;
            AddToGrid(e);
            Spawned++;
            // Extra enemies (births and bosses) raise Total, so a wave's total grows past the
            // schedule length.
            if (extra) Total++;
            // AliveCount rises at once, so SpawnWave's population check sees each enemy in the
            // same pass.
            AliveCount++; PeakAlive = Mathf.Max(PeakAlive, AliveCount);
            return e;
        }

        private void ReleaseParasite(EnemyState carrier, Vector3 point)
        {
            // Births wait for the next step: carriers die while the enemy list is being walked.
            point.y = map.GroundHeight(point);
            // The birth keeps the carrier's route, segment and star, at the ground height of the
            // given point.
            pendingBirths.Enqueue(new Birth { Route = carrier.Route, Segment = carrier.Segment, Star = carrier.Star, Position = point });
            PendingBirths = pendingBirths.Count;
        }

        private void FinishContract(bool success, string outcome)
        {
            // Only the first resolution counts. Later calls, such as EndWave's after a success, do
            // nothing.
            if (Contract == null || Contract.Status != BountyContractStatus.Active) return;
            Contract.Status = success ? BountyContractStatus.Succeeded : BountyContractStatus.Failed;
            Contract.Outcome = outcome;
            EventMessage = (success ? "CONTRACT FULFILLED — " : "CONTRACT FAILED — ") + outcome;
            council.ResolveContract(success);
        }

        private void RefreshFormations()
        {
            formationMembers.Clear();
            foreach (DefenderState d in Defenders)
            {
                bool engaging = false;
                // A squad engages if at least one member is alive, not frozen for the wave and not
                // stunned at this moment.
                if (d.Alive && !d.FrozenForWave)
                    foreach (MemberCombatState m in d.Members)
                        if (m.Alive && !m.FrozenForWave && m.StunnedUntil <= Elapsed) { engaging = true; break; }
                formationMembers.Add(new FormationMember(d.Squad.Id, d.Squad.Kind, d.Squad.Owner, d.Squad.Star, d.Position.x, d.Position.z, engaging));
            }
            // formationMembers was filled in Defenders order, so index i refers to the same squad
            // in both lists. High ground is judged at the anchor, not the current position.
            for (int i = 0; i < Defenders.Count; i++)
                Defenders[i].Bonuses = FormationSynergies.GetBonuses(FormationSynergies.Evaluate(formationMembers[i], formationMembers),
                    map.IsHighGround(Defenders[i].Anchor));
        }

        /// <summary>
        /// x fills the upper bits and z the low 16, masked so negative z stays in range. Example: x
        /// = 2, z = -1 gives 0x2FFFF.
        /// </summary>
        private static int Key(int x, int z) => (x << 16) ^ (z & 0xffff);

        private void AddToGrid(EnemyState e)
        {
            int key = Key(Mathf.FloorToInt(e.Position.x / CellSize), Mathf.FloorToInt(e.Position.z / CellSize));
            // A missing cell gets a new bucket. Buckets are only ever cleared, not removed, so
            // grid.Count counts every cell that has ever held an enemy.
            if (!grid.TryGetValue(key, out List<EnemyState> bucket)) grid.Add(key, bucket = new List<EnemyState>(16));
            bucket.Add(e);
        }

        private void RebuildEnemyGrid()
        {
            foreach (List<EnemyState> bucket in grid.Values) bucket.Clear();
            livingById.Clear();
            foreach (EnemyState e in Enemies)
                if (e.Alive) { livingById[e.Id] = e; AddToGrid(e); }
        }

        private void Collect(Vector3 center, float radius, List<EnemyState> results)
        {
            results.Clear();
            float limit = radius * radius;
            int minX = Mathf.FloorToInt((center.x - radius) / CellSize), maxX = Mathf.FloorToInt((center.x + radius) / CellSize);
            int minZ = Mathf.FloorToInt((center.z - radius) / CellSize), maxZ = Mathf.FloorToInt((center.z + radius) / CellSize);
            // When the query rectangle spans more cells than there are buckets, scanning every
            // bucket is cheaper than probing each cell. The test is the same flat distance check
            // either way.
            if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > grid.Count)
            {
                foreach (List<EnemyState> bucket in grid.Values)
                    foreach (EnemyState e in bucket) if (e.Alive && FlatSqr(e.Position, center) <= limit) results.Add(e);
                return;
            }
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                    if (grid.TryGetValue(Key(x, z), out List<EnemyState> bucket))
                        foreach (EnemyState e in bucket) if (e.Alive && FlatSqr(e.Position, center) <= limit) results.Add(e);
        }

        private EnemyState SelectTarget(DefenderState d, Vector3 origin, float radius, TargetPriority priority)
        {
            UnitDef definition = CouncilModel.Definitions[(int)d.Squad.Kind];
            Collect(origin, radius, nearby);
            EnemyState best = null;
            float bestScore = float.MaxValue;
            foreach (EnemyState enemy in nearby)
            {
                if (!CanHit(definition, enemy) || enemy.ShadowConcealed) continue;
                // The lowest score wins, and the base score is squared flat distance. AirFirst
                // subtracts 100000, so a flyer within about 316 beats any ground target. Strongest
                // subtracts MaxHealth × 100: a 420-health enemy 10 away scores 100 - 42000.
                // Returns null when nothing in range can be hit or every candidate is concealed.
                float score = FlatSqr(origin, enemy.Position);
                if (priority == TargetPriority.AirFirst && enemy.Flying) score -= 100000f;
                if (priority == TargetPriority.Strongest) score -= enemy.MaxHealth * 100f;
                if (score < bestScore) { bestScore = score; best = enemy; }
            }
            return best;
        }

        private static int FriendlyKey(Vector3 p) => Key(Mathf.FloorToInt(p.x / FriendlyCellSize), Mathf.FloorToInt(p.z / FriendlyCellSize));

        // Indexes every soldier once a step; moves in between go through UpdateFriendlyCell.
        private void EnsureFriendlySpace()
        {
            // A rebuild runs at most once per Elapsed value unless a defender has been added since
            // the last one.
            if (friendlyGridAt == Elapsed && friendlyGridCount == Defenders.Count) return;
            friendlyGridAt = Elapsed; friendlyGridCount = Defenders.Count;
            foreach (List<FriendlyBody> bucket in friendlyGrid.Values) bucket.Clear();
            friendlyCells.Clear();
            foreach (DefenderState d in Defenders)
            {
                float radius = SoldierRadius(d);
                foreach (MemberCombatState m in d.Members)
                {
                    int key = FriendlyKey(m.Position);
                    if (!friendlyGrid.TryGetValue(key, out List<FriendlyBody> bucket)) friendlyGrid.Add(key, bucket = new List<FriendlyBody>(8));
                    bucket.Add(new FriendlyBody { Squad = d, Member = m, Radius = radius });
                    friendlyCells[m.Id] = key;
                }
            }
        }

        private void UpdateFriendlyCell(DefenderState d, MemberCombatState m)
        {
            int key = FriendlyKey(m.Position);
            // A member not indexed this step, or still in its cell, is left alone. Otherwise its
            // entry moves from the old bucket to the new one.
            if (!friendlyCells.TryGetValue(m.Id, out int previous) || previous == key) return;
            List<FriendlyBody> old = friendlyGrid[previous];
            for (int i = 0; i < old.Count; i++)
                if (old[i].Member == m) { old.RemoveAt(i); break; }
            if (!friendlyGrid.TryGetValue(key, out List<FriendlyBody> bucket)) friendlyGrid.Add(key, bucket = new List<FriendlyBody>(8));
            bucket.Add(new FriendlyBody { Squad = d, Member = m, Radius = SoldierRadius(d) });
            friendlyCells[m.Id] = key;
        }

        private static float SoldierRadius(DefenderState d) => CanyonTerrain.MemberBodyRadius(d.Squad.Kind, d.Squad.Star);

        // Contact slots are 45° apart around an enemy; a broad soldier also blocks the two beside its own.
        private static int SlotMask(DefenderState d, int slot)
        {
            if (slot < 0) return 0;
            // Slot 0 on a broad soldier (radius over .6) blocks slots 7, 0 and 1, a mask of 131.
            // Slot indices wrap modulo 8.
            int mask = 1 << (slot & 7);
            if (SoldierRadius(d) > .6f) mask |= 1 << ((slot + 1) & 7) | 1 << ((slot + 7) & 7);
            return mask;
        }

        private void FaceSoldier(MemberCombatState m, Vector3 point, float dt)
        {
            Vector3 direction = point - m.Position; direction.y = 0f;
            // A target almost on top of the soldier is ignored, so no facing comes from a
            // near-zero vector. Atan2(x, z) puts 0° along +z, and each call turns by at most
            // SoldierTurnRate × dt.
            if (direction.sqrMagnitude < .0001f) return;
            m.Facing = Mathf.MoveTowardsAngle(m.Facing, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, SoldierTurnRate * dt);
        }

        private static bool FacesTarget(MemberCombatState m, EnemyState target) =>
            target != null && Mathf.Abs(Mathf.DeltaAngle(m.Facing,
                Mathf.Atan2(target.Position.x - m.Position.x, target.Position.z - m.Position.z) * Mathf.Rad2Deg)) <= SoldierFiringHalfAngle;

        private static void UpdateHealth(DefenderState d)
        {
            float health = 0f, maximum = 0f;
            // The sum runs over every member, living or dead.
            foreach (MemberCombatState m in d.Members) { health += m.Health; maximum += m.MaxHealth; }
            d.Health = health; d.MaxHealth = maximum;
        }

        private static void UpdateMemberPositions(DefenderState d)
        {
            Vector3 sum = Vector3.zero;
            int alive = 0;
            foreach (MemberCombatState m in d.Members)
                if (m.Alive) { if (alive == 0) d.Facing = m.Facing; sum += m.Position; alive++; }
            if (alive > 0) d.Position = sum / alive;
        }

        // The spelling of AddEffect's tail that the garrison, legendary, cleric and volley effects use; the nullable
        // origin keeps every positional call on the main overload.
        private void AddEffect(Vector3? from, Vector3 to, Color color, float life, float size, int type = 0, bool explosion = false,
            int sourceKind = -1, int kind = -1, int effectIndex = -1, int sequence = 0, int effectSpriteOrdinal = 0,
            bool abilityEffects = false, bool effectSpriteControlsTiming = false, int star = 1)
        {
            // from must be non-null, since .Value throws on null. The source kind is the first
            // non-negative of sourceKind, kind and effectIndex. Either boolean sets the flag. A
            // zero sequence falls back to the sprite ordinal.
            AddEffect(from.Value, to, color, life, size, type, explosion, -1, default, 1,
                sourceKind >= 0 ? sourceKind : kind >= 0 ? kind : effectIndex, abilityEffects || effectSpriteControlsTiming, 1f,
                sequence != 0 ? sequence : effectSpriteOrdinal, star);
        }
    }
}
