/*
 * Runs the orc warboss command charge, the wurm eruption with its knockback recoil, and the
 * end-of-wave recap, and declares the simulation's public counters and the collections and scratch
 * buffers it shares. An orc command charge holds in a wind-up phase until its time runs out, then
 * dashes toward CreatureTo and ends on the first defender it hits, on a blocked path or on
 * timeout. A wurm eruption ranks nearby ground defenders by distance into a fixed buffer, damages
 * them, and stuns and pushes back those off cooldown. StartWurmRecoil records each push in
 * wurmRecoils, and MoveWurmRecoil then moves the member out, holds it and walks it back on later
 * ticks. FinishRecap builds one BattleRecap per wave from waveStats, outposts, commander income
 * and contract state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Advances one orc's command charge for this tick. It returns false when the orc has no
        /// charge or the charge is cancelled before the orc moves. It returns true whenever the
        /// charge uses this tick, even when the charge ends during the tick.
        /// </summary>
        private bool TickOrcCommandCharge(EnemyState orc, float dt)
        {
            if (!orcCommandCharges.TryGetValue(orc, out OrcCommandCharge command)) return false;
            // A dead or stunned orc, or one still being knocked back faster than about 0.22 units
            // per second (the square root of .05), loses its charge. The tick is then not
            // consumed.
            if (!orc.Alive || orc.StunnedUntil > Elapsed || orc.KnockbackVelocity.sqrMagnitude > .05f) { CancelWarbossAction(orc); return false; }
            if (orc.CreaturePhase == 1)
            {
                // Phase 1 is the wind-up, and it needs the commander alive and within 12 flat
                // units of the orc (144 is that distance squared).
                if (!command.Commander.Alive || FlatSqr(orc.Position, command.Commander.Position) > 144f) { CancelWarbossAction(orc); return false; }
                // While the wind-up timer runs, the orc stays in place but the tick still counts
                // as used.
                if (Elapsed < orc.CreaturePhaseUntil) return true;
                orc.CreaturePhase = 2;
                orc.Charging = true;
                // The dash deadline is the travel time at 9 units per second plus 0.15 s of slack.
                // For example, 18 units to CreatureTo gives 18 / 9 + .15 = 2.15 s.
                orc.CreaturePhaseUntil = Elapsed + FlatDistance(orc.Position, orc.CreatureTo) / 9f + .15f;
            }
            // The dash speed is 9 units per second, and negative dt is clamped to no movement.
            // With dt = 0.1 the orc covers 0.9 units toward its destination this tick.
            Vector3 point = Vector3.MoveTowards(orc.Position, orc.CreatureTo, 9f * Mathf.Max(0f, dt));
            point.y = map.GroundHeight(point);
            // A blocked segment for a body of radius .35 ends the charge without moving the orc.
            // True is returned because the tick was spent on the charge.
            if (!map.CombatGroundSegment(orc.Position, point, .35f)) { CancelWarbossAction(orc); return true; }
            // The orc's body cell is refreshed right after the move, so the defender search below
            // and later grid lookups see its new position.
            orc.Position = point;
            UpdateOrcBodyCell(orc);
            DefenderTarget body = FindDefender(orc.Position, 1.35f, false, false);
            if (body.Member != null)
            {
                // Each hit deals 8 damage scaled by the orc's star level.
                DamageSoldier(body.Squad, body.Member, 8f * CouncilModel.StarScale(orc.Star), true);
                // The commanded target is always stunned. Any other member hit is stunned only if
                // it has no stun cooldown entry or its 5 s cooldown has passed.
                if (body.Member == command.Target.Member ||
                    !orcCommandStunReadyAt.TryGetValue(body.Member, out float ready) || Elapsed >= ready)
                {
                    // Mathf.Max keeps a longer stun that is already running. The stun lasts 1 s
                    // from now.
                    body.Member.StunnedUntil = Mathf.Max(body.Member.StunnedUntil, Elapsed + 1f);
                    orcCommandStunReadyAt[body.Member] = Elapsed + 5f;
                }
                AddEffect(orc.Position, body.Member.Position, Amber, .4f, 1.1f, 1, false, -1,
                    default(Vector3), 1, CouncilModel.Definitions.Length, true, 1f, OrcChargeImpactSequence, 1, null);
                // The first body hit ends the charge, so one dash strikes at most one member.
                CancelWarbossAction(orc);
                return true;
            }
            // The charge also ends once the orc is within 0.1 units of CreatureTo (.01 squared) or
            // past its deadline.
            if (FlatSqr(orc.Position, orc.CreatureTo) < .01f || Elapsed >= orc.CreaturePhaseUntil) CancelWarbossAction(orc);
            return true;
        }
        /// <summary>
        /// Clears all wurm eruption cooldowns and active recoils and empties the target buffer, so
        /// nothing carries over into the next use.
        /// </summary>
        private void ResetWurmEruptions()
        {
            wurmEruptionReadyAt.Clear();
            wurmRecoils.Clear();
            Array.Clear(wurmEruptionTargets, 0, wurmEruptionTargets.Length);
        }

        /// <summary>
        /// Collects the nearest living, unfrozen, non-flying members within 4.5 flat units and 1.6
        /// units of height of the wurm, up to the buffer length of 12. Each of them takes damage,
        /// and those still alive and off cooldown are stunned, have their actions cancelled and are
        /// pushed back.
        /// </summary>
        private void ResolveWurmEruption(EnemyState wurm)
        {
            int count = 0;
            foreach (DefenderState squad in Defenders)
            {
                if (!squad.Alive || IsFriendlyFlying(squad.Squad.Kind)) continue;
                foreach (MemberCombatState member in squad.Members)
                {
                    if (!member.Alive || member.FrozenForWave || Mathf.Abs(member.Position.y - wurm.Position.y) > 1.6f) continue;
                    float distance = FlatDistance(member.Position, wurm.Position);
                    if (distance > 4.5f) continue;
                    // An insertion sort keeps the buffer ordered by distance. While the buffer has
                    // room, the new member goes into a fresh slot at the end. When it is full, the
                    // farthest entry is replaced, and only if the new member is strictly closer.
                    // For example, a full buffer whose last entry is at 4.0 accepts a member at
                    // 2.0 and drops the one at 4.0.
                    int slot = count;
                    if (slot == wurmEruptionTargets.Length)
                    {
                        slot--;
                        if (distance >= wurmEruptionTargets[slot].Distance) continue;
                    }
                    else count++;
                    // Farther entries shift one slot right until the new distance fits. The strict
                    // > keeps members at equal distance in the order they were found.
                    while (slot > 0 && wurmEruptionTargets[slot - 1].Distance > distance)
                    {
                        wurmEruptionTargets[slot] = wurmEruptionTargets[slot - 1];
                        slot--;
                    }
                    wurmEruptionTargets[slot] = new DefenderTarget { Squad = squad, Member = member, Distance = distance };
                }
            }
            for (int i = 0; i < count; i++)
            {
                DefenderTarget target = wurmEruptionTargets[i];
                MemberCombatState member = target.Member;
                DamageSoldier(target.Squad, member, 8f * CouncilModel.StarScale(wurm.Star), true);
                // The stun is skipped if the damage just killed the member or its 4 s eruption
                // cooldown is still running. Once 4096 members have cooldown entries, members not
                // already tracked are also skipped, which keeps the dictionary from growing
                // further.
                if (!member.Alive ||
                    wurmEruptionReadyAt.TryGetValue(member, out float ready) && Elapsed < ready ||
                    wurmEruptionReadyAt.Count >= 4096 && !wurmEruptionReadyAt.ContainsKey(member)) continue;
                wurmEruptionReadyAt[member] = Elapsed + 4f;
                member.StunnedUntil = Mathf.Max(member.StunnedUntil, Elapsed + WurmEruptionStun);
                // Setting these timers to now ends any attack, cast, lunge or target commitment in
                // progress. The -1 ids below drop both of the member's targets.
                member.AttackUntil = member.CastUntil = member.LungeUntil = Elapsed;
                member.TargetCommitUntil = Elapsed;
                member.TargetEnemyId = member.AttackTargetId = -1;
                ReleaseContact(target.Squad, member);
                StartWurmRecoil(target.Squad, member, wurm.Position);
            }
            // Only the slots used this call are cleared, which drops their squad and member
            // references. The rest of the buffer was already cleared by earlier calls or by
            // ResetWurmEruptions.
            Array.Clear(wurmEruptionTargets, 0, count);
        }

        /// <summary>
        /// Plans a push of up to 2 units away from the wurm for one member. Nothing is recorded if
        /// the member is already recoiling, if 128 recoils are active, or if it is already
        /// displaced by more than 0.1 units.
        /// </summary>
        private void StartWurmRecoil(DefenderState squad, MemberCombatState member, Vector3 center)
        {
            if (wurmRecoils.ContainsKey(member) || wurmRecoils.Count >= 128 ||
                member.Displacement.sqrMagnitude > .01f) return;
            Vector3 body = member.Position;
            body.y = map.GroundHeight(body) + .02f;
            // A member more than .25 units above or below the ground under it is left alone.
            if (Mathf.Abs(body.y - member.Position.y) > .25f) return;
            Vector3 direction = body - center;
            direction.y = 0f;
            // When the member stands almost exactly on the wurm's center, the member Id times
            // 137.508 degrees picks a direction. Members with different ids therefore spread out
            // around the wurm instead of all going one way.
            if (direction.sqrMagnitude < .001f)
            {
                float angle = member.Id * 137.508f * Mathf.Deg2Rad;
                direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            direction.Normalize();
            Vector3 destination = body;
            // The clearance radius is 86% of the member's body radius, with a minimum of .25.
            float radius = Mathf.Max(.25f, CanyonTerrain.MemberBodyRadius(squad.Squad.Kind, squad.Squad.Star) * .86f);
            if (!map.CombatGroundClear(body, radius)) return;
            // The push is probed in eight steps of .25 units. It stops at the first blocked
            // segment, so the destination is the last clear step. If step 5 is blocked, the member
            // travels 1.0 unit.
            for (int step = 1; step <= 8; step++)
            {
                Vector3 candidate = body + direction * (2f * step / 8f);
                candidate.y = map.GroundHeight(candidate) + .02f;
                if (!map.CombatGroundSegment(destination, candidate, radius)) break;
                destination = candidate;
            }
            // A push shorter than 0.05 units is dropped.
            if (FlatSqr(body, destination) < .0025f) return;
            // BodyPosition is stored so MoveWurmRecoil can cancel the recoil if the member's body
            // position is reassigned during it.
            wurmRecoils.Add(member, new WurmRecoil { Origin = body, Destination = destination, Body = member.BodyPosition, StartedAt = Elapsed });
        }

        /// <summary>
        /// Drives a member's position while a recoil is active and returns true only in that case.
        /// The recoil is dropped, and false returned, if the member dies, is frozen, belongs to a
        /// flying squad, or its BodyPosition has moved more than 0.1 units from the recorded one.
        /// </summary>
        private bool MoveWurmRecoil(DefenderState squad, MemberCombatState member, float dt)
        {
            if (!wurmRecoils.TryGetValue(member, out WurmRecoil recoil)) return false;
            if (!member.Alive || member.FrozenForWave || IsFriendlyFlying(squad.Squad.Kind) ||
                (member.BodyPosition - recoil.Body).sqrMagnitude > .01f)
            {
                wurmRecoils.Remove(member);
                return false;
            }
            float elapsed = Elapsed - recoil.StartedAt;
            Vector3 point;
            // For the first 0.3 s the member slides linearly from Origin to Destination. At 0.15 s
            // it is halfway.
            if (elapsed < .3f) point = Vector3.Lerp(recoil.Origin, recoil.Destination, Mathf.Clamp01(elapsed / .3f));
            else
            {
                if (member.StunnedUntil <= Elapsed) recoil.Returning = true;
                // Until Returning is set the member holds at Destination. If Returning is set
                // while the member is stunned, it stays where it is. Otherwise it walks back
                // toward Origin at 2.2 units per second.
                point = !recoil.Returning ? recoil.Destination
                    : member.StunnedUntil > Elapsed ? member.Position
                    : Vector3.MoveTowards(member.Position, recoil.Origin, 2.2f * Mathf.Max(0f, dt));
            }
            point.y = map.GroundHeight(point) + .02f;
            // Displacement is the horizontal offset of the shown position from BodyPosition.
            // StartWurmRecoil reads it to refuse a new push while one is visible.
            member.Displacement = point - member.BodyPosition;
            member.Displacement.y = 0f;
            member.Position = point;
            UpdateFriendlyCell(squad, member);
            // The recoil ends once the slide is over, the stun has expired and the member is
            // within 0.01 units of Origin. The member is then snapped exactly back onto
            // BodyPosition.
            if (elapsed >= .3f && member.StunnedUntil <= Elapsed &&
                FlatSqr(point, recoil.Origin) < .0001f)
            {
                member.Displacement = Vector3.zero;
                member.Position = member.BodyPosition;
                wurmRecoils.Remove(member);
            }
            return true;
        }
        public int Spawned { get; private set; }
        public int Total { get; private set; }
        public int Killed { get; private set; }
        public int SelfDestructed { get; private set; }
        public int Leaked { get; private set; }
        public int AliveCount { get; private set; }
        public int PeakAlive { get; private set; }
        public float Elapsed { get; private set; }
        public bool Running { get; private set; }
        public BattleRecap LastRecap { get; private set; }
        public int WavePlayers { get; private set; }
        public int WaveNumber { get; private set; }
        public float WaveSpawnRate { get; private set; }
        public WavePacket[] PacketPlan { get; private set; }
        public int CurrentPacket { get; private set; }
        public bool InPacketBreak { get; private set; }
        public float NextPacketAt { get; private set; }
        public int PendingBirths { get; private set; }
        public string EventMessage { get; private set; }
        public BountyContractState Contract { get; private set; }
        public int PendingEnemyProjectiles { get { return enemyProjectiles.Count; } }
        /// <summary>
        /// Siege rounds and hunter bolts are counted together here.
        /// </summary>
        public int PendingSiegeRounds { get { return siegeRounds.Count + hunterBolts.Count; } }
        public int PendingSapperBombs { get { return sapperBombs.Count; } }
        /// <summary>
        /// The base range is 22, plus any bonus, plus 4 on high ground, and the sum is scaled by
        /// the wave's friendly range multiplier. For example, a bonus of 2 on high ground gives 28
        /// times that multiplier.
        /// </summary>
        public static float ScoutRifleRange(int wave, bool highGround = false, float bonus = 0f)
        {
            return (22f + bonus + (highGround ? 4f : 0f)) * WaveCatalog.FriendlyRangeMultiplier(wave);
        }
        public float ScoutRifleRange(DefenderState d)
        {
            // A defender counts as on high ground when the terrain height at its position is above
            // 1.5.
            return ScoutRifleRange(council.Wave, map.GroundHeight(d.Position) > 1.5f, d.RangeBonus);
        }
        /// <summary>
        /// Gives recovery progress between 0 and 1 and returns 0 for a null defender.
        /// </summary>
        public static float RecoveryFraction(DefenderState d)
        {
            return d == null ? 0f : Mathf.Clamp01(d.RallyProgress / RecoverySeconds(d));
        }
        /// <summary>
        /// Returns the stats entry for a squad id, creating it on first use. Owner, kind and star
        /// are copied in only at creation, so later changes to the squad do not update them.
        /// </summary>
        private SquadWaveStats WaveStats(DefenderState defender)
        {
            int id = defender.Squad.Id;
            if (!waveStats.TryGetValue(id, out SquadWaveStats stats))
            {
                stats = new SquadWaveStats
                {
                    SquadId = id,
                    Owner = defender.Squad.Owner,
                    Kind = defender.Squad.Kind,
                    Star = defender.Squad.Star
                };
                waveStats.Add(id, stats);
            }
            return stats;
        }
        /// <summary>
        /// Builds the wave recap at most once per wave. It does nothing on a replica or when
        /// LastRecap already belongs to the current wave. Squad stats are copied and sorted by
        /// owner, then squad id, so the order does not depend on dictionary order.
        /// </summary>
        private void FinishRecap(bool won)
        {
            if (replica || (LastRecap != null && LastRecap.Wave == WaveNumber)) return;
            SquadWaveStats[] squads = new SquadWaveStats[waveStats.Count];
            int index = 0;
            foreach (SquadWaveStats item in waveStats.Values) squads[index++] = item.Copy();
            Array.Sort(squads, delegate(SquadWaveStats a, SquadWaveStats b)
            {
                if (a.Owner != b.Owner) return a.Owner.CompareTo(b.Owner);
                return a.SquadId.CompareTo(b.SquadId);
            });
            CommanderWaveEarnings[] earnings = new CommanderWaveEarnings[4];
            int captured = 0;
            int available = 0;
            // Only outposts already unlocked by this wave count as available, and the secured ones
            // among them count as captured.
            foreach (ForwardOutpostState outpost in Outposts.States)
            {
                if (outpost.UnlockWave > WaveNumber) continue;
                available++;
                if (outpost.Secured) captured++;
            }
            // All four commander slots get an entry, so Earnings always has four items. Slots
            // without a commander name stay empty.
            for (int i = 0; i < earnings.Length; i++)
            {
                CommanderWaveEarnings item = earnings[i] = new CommanderWaveEarnings();
                if (string.IsNullOrEmpty(waveCommanderNames[i])) continue;
                CommanderState player = council.Players[i];
                if (won)
                {
                    item.Gold = player.LastWaveIncome;
                    item.BaseGold = player.LastWaveBaseIncome;
                    item.Interest = player.LastWaveInterest;
                    item.FlawlessGold = player.LastWaveFlawless;
                    item.OutpostGold = player.LastWaveOutpostGold;
                    // Bounty gold is whatever income is left after the other parts. For example,
                    // 50 total minus 30 base, 5 interest, 5 flawless and 5 outpost leaves 5.
                    item.BountyGold = item.Gold - item.BaseGold - item.Interest - item.FlawlessGold - item.OutpostGold;
                    item.Xp = player.LastWaveXp;
                    item.OutpostXp = player.LastWaveOutpostXp;
                }
                // Contract rewards are filled in whether or not the wave was won. They need a
                // contract for this wave marked Succeeded and the council's success flag. The
                // recruit shown is the last pending contract reward.
                if (Contract != null && Contract.Wave == WaveNumber &&
                    Contract.Status == BountyContractStatus.Succeeded && council.ContractSucceeded)
                {
                    item.BossXp = CouncilModel.ContractRewardXp(WaveNumber);
                    if (player.PendingContractRewards.Count > 0)
                        item.BossRecruit = player.PendingContractRewards[player.PendingContractRewards.Count - 1];
                }
            }
            LastRecap = new BattleRecap
            {
                Wave = WaveNumber,
                Won = won,
                Duration = Elapsed,
                GateHealth = council.FortressHealth,
                Kills = Killed,
                Leaks = Leaked,
                SelfDestructed = SelfDestructed,
                CommanderNames = (string[])waveCommanderNames.Clone(),
                Squads = squads,
                Earnings = earnings,
                ForwardBasesSecured = captured,
                ForwardBasesAvailable = available
            };
        }
        public readonly List<EnemyState> Enemies = new List<EnemyState>(5000);
        public readonly List<DefenderState> Defenders = new List<DefenderState>(80);
        public SharedExploration Exploration { get; } = new SharedExploration();
        public ForwardOutposts Outposts { get; } = new ForwardOutposts();
        public readonly List<BattleEffect> Effects = new List<BattleEffect>(512);
        public readonly List<FrozenArea> FrozenAreas = new List<FrozenArea>(32);
        public readonly List<BlastMine> Mines = new List<BlastMine>(128);
        public readonly List<BattleArea> Areas = new List<BattleArea>(256);
        /// <summary>
        /// A fixed seed makes System.Random produce the same sequence on every run.
        /// </summary>
        private readonly System.Random random = new System.Random(7319);
        private readonly Dictionary<int, List<EnemyState>> grid = new Dictionary<int, List<EnemyState>>();
        private readonly Dictionary<int, EnemyState> livingById = new Dictionary<int, EnemyState>();
        private readonly Dictionary<int, MortarScorchHit> mortarScorchHits = new Dictionary<int, MortarScorchHit>(256);
        private readonly List<EnemyState> nearby = new List<EnemyState>(160);
        private readonly List<EnemyState> movementTargets = new List<EnemyState>(160);
        private readonly List<EnemyState> shatterTargets = new List<EnemyState>(16);
        private readonly List<EnemyState> attackTargets = new List<EnemyState>(160);
        private readonly List<EnemyState> chainTargets = new List<EnemyState>(32);
        private readonly List<SapperBomb> sapperBombs = new List<SapperBomb>(256);
        private readonly List<SiegeRound> siegeRounds = new List<SiegeRound>(256);
        private readonly List<HunterBolt> hunterBolts = new List<HunterBolt>(128);
        private readonly List<AetherShot> aetherShots = new List<AetherShot>(32);
        private readonly Dictionary<int, AutoResponse> autoResponses = new Dictionary<int, AutoResponse>();
        private readonly List<EnemyProjectile> enemyProjectiles = new List<EnemyProjectile>(128);
        private readonly List<BlackwakeShot> blackwakeShots = new List<BlackwakeShot>(28);
        private readonly float[] cannonOrderTimes = { -100f, -100f, -100f, -100f };
        private readonly List<DawnInvocation> dawnInvocations = new List<DawnInvocation>(8);
        private readonly List<DawnPatient> dawnPatients = new List<DawnPatient>(5);
        private readonly List<IronboundSlam> ironboundSlams = new List<IronboundSlam>(12);
        private readonly Dictionary<MemberCombatState, float> championReady = new Dictionary<MemberCombatState, float>();
        private readonly List<EnemyState> warbosses = new List<EnemyState>(16);
        private readonly List<EnemyState> livingWurms = new List<EnemyState>(64);
        private readonly List<FormationMember> formationMembers = new List<FormationMember>(80);
        private readonly List<int> staleColumnStations = new List<int>(6);
        private readonly Dictionary<int, SquadNavigation> combatNavigation = new Dictionary<int, SquadNavigation>();
        private readonly float[] combatOrderTimes = { -100f, -100f, -100f, -100f };
        private readonly List<BroodProjectile> broodProjectiles = new List<BroodProjectile>(64);
        private readonly int[] harpyRouteOrdinals = new int[10];
        private readonly List<DawnBuffet> dawnBuffets = new List<DawnBuffet>(8);
        private readonly List<DaybreakPrayer> daybreakPrayers = new List<DaybreakPrayer>(8);
        private readonly List<DawnFallen> dawnFallen = new List<DawnFallen>(12);
        private readonly Dictionary<MemberCombatState, float> daybreakRetryAt = new Dictionary<MemberCombatState, float>();
        private readonly List<EnemyState> canopyCandidates = new List<EnemyState>(64);
        private readonly Dictionary<int, float> blastCanopy = new Dictionary<int, float>(64);
        private readonly Dictionary<int, MarchPlatoon> marchPlatoons = new Dictionary<int, MarchPlatoon>();
        private readonly Dictionary<int, MarchPlatoon> marchFollowers = new Dictionary<int, MarchPlatoon>();
        private readonly List<DeathCoil> deathCoils = new List<DeathCoil>(32);
        private float[] graveSlotsFreeAt = Array.Empty<float>();
        private int ironCannonSite = -1;
        private int ironCounterSite = -1;
        private readonly List<EnemyState> legendaryCandidates = new List<EnemyState>(64);
        private readonly EnemyState[] legendaryTargets = new EnemyState[16];
        private readonly List<MemberCombatState> ironrootFriends = new List<MemberCombatState>(32);
        private readonly Dictionary<int, LocalArrowActor> localArrowActors = new Dictionary<int, LocalArrowActor>();
        private readonly Dictionary<long, List<LocalArrowActor>> localArrowCells = new Dictionary<long, List<LocalArrowActor>>();
        private readonly Stack<List<LocalArrowActor>> localArrowBucketPool = new Stack<List<LocalArrowActor>>();
        private readonly List<int> localArrowExpired = new List<int>();
        private readonly HashSet<int> localArrowEffects = new HashSet<int>();
        private readonly Queue<int> localArrowEffectOrder = new Queue<int>();
        private int localArrowWave = -1;
        private int localArrowRetiredEffect = -1;
        private float localArrowElapsed = -1f;
        private readonly Dictionary<long, MineHitWindow> mineHitWindows = new Dictionary<long, MineHitWindow>(128);
        private readonly List<long> expiredMineWindows = new List<long>(128);
        private readonly List<BoneRemnant> boneRemnants = new List<BoneRemnant>(256);
        private readonly List<DeathRaise> deathRaises = new List<DeathRaise>(24);
        private readonly List<CatapultStone> catapultStones = new List<CatapultStone>(8);
        private readonly Dictionary<EnemyState, int> catapultSites = new Dictionary<EnemyState, int>(8);
        private readonly Dictionary<int, OrcContact> orcContacts = new Dictionary<int, OrcContact>();
        private readonly Dictionary<int, List<OrcContact>> orcContactGrid = new Dictionary<int, List<OrcContact>>();
        private readonly Dictionary<int, OrcBodyBucket> orcBodyGrid = new Dictionary<int, OrcBodyBucket>();
        private readonly Dictionary<int, OrcFriendlyBucket> orcFriendlyGrid = new Dictionary<int, OrcFriendlyBucket>();
        private readonly Dictionary<int, int> orcBodyCells = new Dictionary<int, int>();
        private readonly List<int> staleOrcContacts = new List<int>();
        /// <summary>
        /// NaN compares unequal to every float, so it never equals a real time until a value is
        /// assigned.
        /// </summary>
        private float orcContactsAt = float.NaN;
        private int orcContactsWave = -1;
        private readonly List<WarAirshipShell> warAirshipShells = new List<WarAirshipShell>(8);
        private readonly List<RangerArrow> rangerArrows = new List<RangerArrow>(128);
        private readonly List<EnemyState> garrisonTargets = new List<EnemyState>(80);
        private readonly Dictionary<int, GarrisonRaid> garrisonRaids = new Dictionary<int, GarrisonRaid>(64);
        private readonly Dictionary<int, float> nextGarrisonSearch = new Dictionary<int, float>(256);
        private readonly HashSet<int> garrisonColumnMembers = new HashSet<int>();
        private readonly List<int> expiredGarrisonOrders = new List<int>(64);
        private int garrisonPathBudget = 8;
        private readonly Dictionary<EnemyState, GarrisonRecoil> garrisonRecoils =
            new Dictionary<EnemyState, GarrisonRecoil>(64);
        private readonly List<EnemyState> expiredGarrisonRecoils = new List<EnemyState>(64);
        private int[] garrisonSchedule = Array.Empty<int>();
        private readonly int[] garrisonAttackers = new int[6];
        private readonly List<GarrisonBolt> garrisonBolts = new List<GarrisonBolt>(24);
        private readonly List<GarrisonStrike> garrisonStrikes = new List<GarrisonStrike>(64);
        private readonly List<GarrisonShell> garrisonShells = new List<GarrisonShell>(12);
        private readonly List<EnemyState> garrisonBlastTargets = new List<EnemyState>(32);
        private readonly Dictionary<int, WolfFlank> wolfFlanks = new Dictionary<int, WolfFlank>();
        private readonly Dictionary<int, HarpyFlight> harpyFlights = new Dictionary<int, HarpyFlight>();
        private readonly Dictionary<EnemyState, ShoulderWalker> shoulderWalkers = new Dictionary<EnemyState, ShoulderWalker>(2048);
        private readonly ShoulderRoad[] shoulderRoads = new ShoulderRoad[4];
        private int shoulderWave = -1;
        private readonly Dictionary<EnemyState, float> trollRegenerationReadyAt = new Dictionary<EnemyState, float>();
        private readonly Dictionary<int, TrollWalk> trollWalks = new Dictionary<int, TrollWalk>();
        private float trollSearchTick = -1f;
        private readonly List<TimberShell> timberShells = new List<TimberShell>(8);
        /// <summary>
        /// The charge state lives here while it is active. TickOrcCommandCharge reads it each tick
        /// and CancelWarbossAction is called whenever the charge ends.
        /// </summary>
        private readonly Dictionary<EnemyState, OrcCommandCharge> orcCommandCharges =
            new Dictionary<EnemyState, OrcCommandCharge>();
        private readonly Dictionary<EnemyState, float> orcCommandReadyAt = new Dictionary<EnemyState, float>();
        /// <summary>
        /// This per-member stun cooldown lets one member be stunned by a charge it was not targeted
        /// by at most once every 5 s.
        /// </summary>
        private readonly Dictionary<MemberCombatState, float> orcCommandStunReadyAt =
            new Dictionary<MemberCombatState, float>();
        private readonly List<EnemyState> expiredCommandCharges = new List<EnemyState>(6);
        /// <summary>
        /// The eruption stun cooldown for each member is set 4 s ahead. New entries stop being
        /// added once 4096 members are tracked.
        /// </summary>
        private readonly Dictionary<MemberCombatState, float> wurmEruptionReadyAt =
            new Dictionary<MemberCombatState, float>(256);
        /// <summary>
        /// Active recoils are keyed by member, with at most 128 at once.
        /// </summary>
        private readonly Dictionary<MemberCombatState, WurmRecoil> wurmRecoils =
            new Dictionary<MemberCombatState, WurmRecoil>(64);
        /// <summary>
        /// This fixed scratch buffer, sorted nearest first, caps one eruption at 12 targets.
        /// </summary>
        private readonly DefenderTarget[] wurmEruptionTargets = new DefenderTarget[12];
        private readonly List<EnemyState> recoveryTargets = new List<EnemyState>(48);
        private readonly Dictionary<MemberCombatState, float> revivalReadyAt = new Dictionary<MemberCombatState, float>();
        private readonly Dictionary<MemberCombatState, float> holyHealingReadyAt = new Dictionary<MemberCombatState, float>();
        private readonly Dictionary<MemberCombatState, Vector3> scoutCasualtyPositions = new Dictionary<MemberCombatState, Vector3>();
        private readonly Dictionary<DefenderState, float> scoutRecoveryInterruptedAt = new Dictionary<DefenderState, float>();
        private readonly Dictionary<int, List<FriendlyBody>> friendlyGrid = new Dictionary<int, List<FriendlyBody>>();
        private readonly Dictionary<int, int> friendlyCells = new Dictionary<int, int>();
        private readonly Dictionary<int, int> contactMasks = new();
        private readonly List<FriendlyBody> movementNeighbors = new List<FriendlyBody>(64);
        private readonly List<FriendlyBody> contactNeighbors = new List<FriendlyBody>(64);
        private readonly List<EnemyState> meleeBodyNeighbors = new List<EnemyState>(24);
        private float friendlyGridAt = float.NaN;
        private int friendlyGridCount = -1;
        private readonly Queue<Birth> pendingBirths = new Queue<Birth>();
        /// <summary>
        /// The four slots follow the order of council.Players, and FinishRecap treats an empty name
        /// as an empty slot.
        /// </summary>
        private readonly string[] waveCommanderNames = new string[4];
        private readonly Dictionary<int, SquadWaveStats> waveStats = new Dictionary<int, SquadWaveStats>(80);
        private int abilitySourceKind = -1;
        private readonly Dictionary<int, int> exploredArmyCells = new Dictionary<int, int>();
        /// <summary>
        /// Council and map are assigned before RefreshExploration runs, so they are already set
        /// when it is called.
        /// </summary>
        public BattleSimulation(CouncilModel model, CanyonTerrain terrain)
        {
            council = model;
            map = terrain;
            RefreshExploration();
        }
    }
}
