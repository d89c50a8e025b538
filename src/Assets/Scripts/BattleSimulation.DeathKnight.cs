/*
 * Runs several battle mechanics on the simulation's shared lists and clock. A friendly caster's
 * delayed buffet pushes nearby enemies away. A mass revive prayer brings back up to twelve fallen
 * soldiers. An enemy knight drains life, slams in melee and queues homing coils that hit and
 * frighten soldiers, and feared soldiers flee and then walk back to their post. The file also
 * resets per-encounter state, plans which critter spawns take side trails, and flies harpies along
 * an air corridor. Pending buffets, prayers and coils sit in lists that the tick methods scan from
 * the end, resolve when their time comes and remove.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Resolves queued buffets whose time has come. A buffet is dropped with no effect if its
        /// caster dies, is frozen, stunned or feared, or moves more than one flat unit from where
        /// the cast began. The caster's WingBuffetUntil is cleared only on that cancel path.
        /// </summary>
        void TickDawnBuffets()
        {
            // Walks backwards so that RemoveAt on the current entry does not shift entries still
            // to be visited.
            for (int index = dawnBuffets.Count - 1; index >= 0; index--)
            {
                DawnBuffet buffet = dawnBuffets[index];
                MemberCombatState caster = buffet.Caster;
                // The origin check compares squared flat distance against 1, so the caster may
                // drift at most 1 unit during the wind-up.
                if (!caster.Alive || caster.FrozenForWave || caster.StunnedUntil > Elapsed || caster.FearUntil > Elapsed || FlatSqr(caster.Position, buffet.Origin) > 1f)
                {
                    caster.WingBuffetUntil = 0f;
                    dawnBuffets.RemoveAt(index);
                    continue;
                }
                // Buffets still winding up stay queued; once due, the entry is removed before
                // resolving so it fires only once.
                if (Elapsed < buffet.At) continue;
                dawnBuffets.RemoveAt(index);
                int pushed = 0;
                foreach (EnemyState target in Enemies)
                {
                    // Targets must pass WingBuffetTarget, lie within 4.5 flat units and have a
                    // clear ground segment to the caster.
                    if (!WingBuffetTarget(target) || FlatSqr(caster.Position, target.Position) > 4.5f * 4.5f || !map.CombatGroundSegment(caster.Position, target.Position, 0.2f)) continue;
                    // The push damage is 5% of the definition's base damage times the source's
                    // scale. For example, a base of 40 at scale 1.5 gives 40 × 1.5 × 0.05 = 3.
                    float shove = CouncilModel.Definitions[24].Damage * buffet.Source.DamageScale * 0.05f;
                    if (Hit(target, shove, buffet.Source, caster, false, false, false, -1f))
                    {
                        // Recoil strength depends on size: 0.6 for large enemies, 1.3 for
                        // phalanxes and 2.4 for anything else.
                        StartGroundRecoil(target, caster.Position, 1f, LargeEnemy(target) ? 0.6f : target.Kind == EnemyKind.Phalanx ? 1.3f : 2.4f);
                        // Counts only targets that Hit reports as hit, and stops after the
                        // twelfth.
                        if (++pushed >= 12) break;
                    }
                }
                // The single | makes MendDawnFormation run even when enemies were pushed. The
                // caster gains an attack and basic mana if either the mend succeeded or at least
                // one enemy moved.
                if (MendDawnFormation(buffet.Source, caster) | pushed > 0)
                {
                    caster.Attacks++;
                    GrantBasicMana(buffet.Source, caster);
                }
                // The cone visual points along the caster's facing and plays whether or not
                // anything was hit.
                AddEffect(caster.Position, caster.Position + Quaternion.Euler(0f, caster.Facing, 0f) * Vector3.forward, Amber, 0.65f, 4.5f, 1, false, -1, default, 1, 24, false, 1f, 6, buffet.Source.Squad.Star);
            }
        }
        /// <summary>
        /// Clears pending prayers, the fallen-candidate buffer and every caster's retry cooldown.
        /// </summary>
        void ResetDaybreak()
        {
            daybreakPrayers.Clear();
            dawnFallen.Clear();
            daybreakRetryAt.Clear();
        }

        // Ranger scouts do not mourn inside their hideout. Everyone else
        // stands at the squad's permanent post. This returns the grave
        // captured at the actual casualty instead, so an optional dawn rescue
        // always means a body in the field rather than a link back to the
        // now-yielded hideout slot.
        Vector3 DaybreakPost(DefenderState squad, MemberCombatState member)
        {
            return squad.Squad.Kind == UnitKind.ScoutBrigade ? ScoutCasualtyPosition(member) : member.Post;
        }

        /// <summary>
        /// Refills dawnFallen with up to twelve revivable ground soldiers within 30 flat units of
        /// center. The list is kept sorted nearest first. Soldiers of flying squads are skipped.
        /// Distance is measured from DaybreakPost, so scouts count from where they fell.
        /// </summary>
        void FindDaybreakFallen(Vector3 center)
        {
            dawnFallen.Clear();
            foreach (DefenderState squad in Defenders)
            {
                if (IsFriendlyFlying(squad.Squad.Kind)) continue;
                foreach (MemberCombatState member in squad.Members)
                {
                    if (!CanReviveMember(member)) continue;
                    float range = FlatSqr(DaybreakPost(squad, member), center);
                    if (range > 30f * 30f) continue;
                    // Insertion sort by squared distance. The <= places a new member after any
                    // already-listed member at the same distance, so earlier squads win ties.
                    int index = 0;
                    while (index < dawnFallen.Count && FlatSqr(DaybreakPost(dawnFallen[index].Squad, dawnFallen[index].Member), center) <= range) index++;
                    // A slot at index 12 or beyond would fall off the list at once, so it is
                    // skipped. An insert into a full list pushes the farthest entry out at index
                    // 12, which keeps the count at twelve.
                    if (index >= 12) continue;
                    dawnFallen.Insert(index, new DawnFallen { Squad = squad, Member = member });
                    if (dawnFallen.Count > 12) dawnFallen.RemoveAt(12);
                }
            }
        }

        /// <summary>
        /// Starts the prayer only for a Dawnwarden squad of star 3 or higher whose caster is alive,
        /// free to act, not already praying, holding enough mana for the rank-3 cost and past any
        /// retry cooldown.
        /// </summary>
        bool TryStartDaybreak(DefenderState source, MemberCombatState caster)
        {
            if (source.Squad.Kind != UnitKind.Dawnwarden || source.Squad.Star < 3 || !caster.Alive || caster.FrozenForWave || caster.StunnedUntil > Elapsed || caster.FearUntil > Elapsed || caster.DaybreakUntil > Elapsed || caster.Mana < CouncilModel.Definitions[24].ManaCostAtRank(3) || (daybreakRetryAt.TryGetValue(caster, out float retryAt) && Elapsed < retryAt)) return false;
            FindDaybreakFallen(caster.Position);
            // Needs at least three revivable soldiers nearby; otherwise nothing is spent and the
            // caster keeps acting.
            if (dawnFallen.Count < 3) return false;
            // Mana is paid at the start. The caster is then locked out of casting and attacking
            // for the 3-second prayer, and the attack timer is pushed out to at least 3.
            caster.Mana -= CouncilModel.Definitions[24].ManaCostAtRank(3);
            caster.DaybreakUntil = caster.CastUntil = caster.AttackUntil = Elapsed + 3f;
            caster.AttackTimer = Mathf.Max(caster.AttackTimer, 3f);
            AddEffect(caster.Position, caster.Position, Amber, 3f, 30f, 1, false, -1, default, 1, 24, true, 1f, 5, 3);
            // The id of the last effect in the list is stored so the prayer visual can be removed
            // if the cast is interrupted.
            daybreakPrayers.Add(new DaybreakPrayer { Source = source, Caster = caster, At = caster.DaybreakUntil, Origin = caster.Position, EffectId = Effects[^1].Id });
            return true;
        }
        /// <summary>
        /// Finishes each prayer either by interruption or when its 3 seconds end. Both ways remove
        /// it and clear the caster's DaybreakUntil.
        /// </summary>
        void TickDaybreak()
        {
            for (int index = daybreakPrayers.Count - 1; index >= 0; index--)
            {
                DaybreakPrayer prayer = daybreakPrayers[index];
                MemberCombatState caster = prayer.Caster;
                // Uses the same interruption rules as the buffet, including the 1-unit drift limit
                // from the cast origin.
                bool interrupted = !caster.Alive || caster.FrozenForWave || caster.StunnedUntil > Elapsed || caster.FearUntil > Elapsed || FlatSqr(caster.Position, prayer.Origin) > 1f;
                if (!interrupted && Elapsed < prayer.At) continue;
                daybreakPrayers.RemoveAt(index);
                caster.DaybreakUntil = 0f;
                if (interrupted)
                {
                    // An interrupted caster is freed to act at once but must wait 6 seconds before
                    // praying again. Its lingering visual is removed by id.
                    caster.CastUntil = caster.AttackUntil = Elapsed;
                    daybreakRetryAt[caster] = Elapsed + 6f;
                    for (int effect = Effects.Count - 1; effect >= 0; effect--) if (Effects[effect].Id == prayer.EffectId) Effects.RemoveAt(effect);
                    continue;
                }
                // Candidates are searched again at the origin when the prayer ends, because
                // soldiers may have been revived, recovered or killed during the cast.
                FindDaybreakFallen(prayer.Origin);
                int revived = 0;
                foreach (DawnFallen target in dawnFallen)
                {
                    MemberCombatState member = target.Member;
                    // Each revived soldier returns at 60% health with a shield worth 35% of max
                    // health for 4 seconds. The squad's rally progress is reset.
                    RestoreRecoveredMember(target.Squad, member, member.MaxHealth * 0.6f);
                    member.ShieldHealth = member.ShieldwallHealth = member.MaxHealth * 0.35f;
                    member.ShieldUntil = Elapsed + 4f;
                    target.Squad.RallyProgress = 0f;
                    UpdateHealth(target.Squad);
                    revived++;
                    // Healing is credited with the health the soldier actually came back with,
                    // read after RestoreRecoveredMember.
                    WaveStats(prayer.Source).Healing += member.Health;
                    WaveStats(prayer.Source).RestoredSoldiers++;
                    AddEffect(prayer.Origin, member.Position, Amber, 1.1f, 2.8f, 1, false, -1, default, 1, 24, true, 1f, 4, 3);
                }
                // A prayer that found no one to revive still keeps its mana, but it sets the
                // 6-second retry cooldown.
                if (revived > 0) caster.Casts++;
                else daybreakRetryAt[caster] = Elapsed + 6f;
            }
        }
        /// <summary>
        /// Holy squads are immune to the knight's fear in ApplyDeathFear.
        /// </summary>
        public static bool IsHoly(UnitKind kind) => kind == UnitKind.Paladin || kind == UnitKind.DawnKnight || kind == UnitKind.SunTemplar || kind == UnitKind.BattleCleric;
        public int PendingDeathCoils => deathCoils.Count;

        /// <summary>
        /// Runs the knight's actions for one tick in priority order: a successful raise ends the
        /// tick; otherwise it drains life, then finishes a pending melee slam, then queues a death
        /// coil, and only then closes in or starts a new slam. A channel in progress or a coil
        /// queued this tick returns early.
        /// </summary>
        void TickDeathKnight(EnemyState knight, float dt)
        {
            if (TryDeathRaise(knight)) return;
            int mod = CouncilModel.Definitions.Length + 19;

            // Drain life from up to six nearby soldiers; anti-healing reduces
            // how much of it the knight regains.
            if (Elapsed >= knight.DeathDrainNextAt)
            {
                // The drain pulses every 0.8 seconds.
                knight.DeathDrainNextAt = Elapsed + .8f;
                float drained = 0f;
                int linkedSoldiers = 0;
                foreach (DefenderState defender in Defenders)
                {
                    if (!defender.Alive || IsFriendlyFlying(defender.Squad.Kind)) continue;
                    float squadReach = 5f + defender.MemberReach;
                    if (FlatSqr(defender.Position, knight.Position) > squadReach * squadReach) continue;
                    foreach (MemberCombatState member in defender.Members)
                    {
                        // A soldier is linked only if it stands within 5 flat units of the knight
                        // and within 1.6 height. Squads are pre-filtered with their member reach
                        // added to that radius. At most six soldiers are linked per pulse.
                        if (!member.Alive || Mathf.Abs(member.Position.y - knight.Position.y) > 1.6f || FlatSqr(member.Position, knight.Position) > 25f) continue;
                        float before = member.Health;
                        DamageSoldier(defender, member, 2.5f * CouncilModel.StarScale(knight.Star));
                        // Only health actually lost counts toward the drain, so overkill on a
                        // nearly dead soldier adds nothing.
                        drained += Mathf.Max(0f, before - member.Health);
                        AddEffect(member.Position + Vector3.up * .8f, knight.Position + Vector3.up * 1.6f, DeathViolet, .55f, .12f, 0, false, -1, default, 1, mod, true, 1f, 2, 1);
                        if (++linkedSoldiers >= 6) break;
                    }
                    if (linkedSoldiers >= 6) break;
                }
                // The knight heals 80% of what it drained, reduced by any active anti-heal clamped
                // to 0–1, and never above max health. Example: 10 drained with 0.5 anti-heal heals
                // 10 × 0.8 × 0.5 = 4.
                float antiHeal = knight.AntiHealUntil > Elapsed ? Mathf.Clamp01(knight.AntiHealAmount) : 0f;
                knight.Health = Mathf.Min(knight.MaxHealth, knight.Health + drained * .8f * (1f - antiHeal));
            }
            // A slam channel blocks all other actions. When it expires, it strikes an area of
            // radius 1.65 at the position telegraphed when it began, even if the target has moved.
            if (knight.ChannelUntil > 0f)
            {
                if (Elapsed < knight.ChannelUntil) return;
                knight.ChannelUntil = 0f;
                EnemyArea(knight.TelegraphPosition, 1.65f, 15f * CouncilModel.StarScale(knight.Star), true);
                AddEffect(knight.Position + Vector3.up * 1.6f, knight.TelegraphPosition + Vector3.up * .8f, DeathViolet, .35f, 1.65f, 1, false, -1, default, 1, mod, false, 1f, 3, 1);
                return;
            }
            // A coil is tried only when the ability clock is ready, the knight is not mid-attack,
            // and fewer than 64 coils are pending. Finding no defender within 14 retries after 0.5
            // seconds instead of 8.
            if (knight.AbilityClock <= Elapsed && knight.AttackUntil <= Elapsed && deathCoils.Count < 64)
            {
                DefenderTarget coilTarget = FindDefender(knight.Position, 14f, true);
                if (coilTarget.Member != null)
                {
                    knight.AbilityClock = Elapsed + 8f;
                    knight.TelegraphPosition = coilTarget.Member.Position;
                    Face(knight, coilTarget.Member.Position);
                    MarkEnemyAttack(knight, coilTarget.Member.Position);
                    knight.DeathCoilUntil = Elapsed + .8f;
                    deathCoils.Add(new DeathCoil { Source = knight, Squad = coilTarget.Squad, Member = coilTarget.Member, Landing = coilTarget.Member.Position + Vector3.up, ReleaseAt = Elapsed + .8f });
                    return;
                }
                else knight.AbilityClock = Elapsed + .5f;
            }
            // Melee approach: beyond 2.35 units the knight steps straight toward the soldier only
            // if the ground height changes by 0.45 or less. Otherwise it drops its melee target
            // and falls back to MoveGround.
            if (knight.AttackUntil > Elapsed) return;
            DefenderTarget target = TrollTarget(knight);
            if (target.Member == null) { MoveGround(knight, dt); return; }
            Face(knight, target.Member.Position);
            if (target.Distance > 2.35f) { Vector3 approach = Vector3.MoveTowards(knight.Position, target.Member.Position, EffectiveSpeed(knight) * dt); float g = map.GroundHeight(approach); if (Mathf.Abs(g - knight.Position.y) <= .45f) { approach.y = g; knight.Position = approach; } else { knight.MeleeTargetMemberId = -1; MoveGround(knight, dt); } return; }
            if (knight.Cooldown > 0f) return;
            // Starts a slam with a 2.2-second cooldown. The telegraph point is fixed now and
            // resolved by the channel branch 0.55 seconds later.
            knight.Cooldown = 2.2f; knight.TelegraphPosition = target.Member.Position; knight.ChannelUntil = Elapsed + .55f; MarkEnemyAttack(knight, knight.TelegraphPosition);
        }
        /// <summary>
        /// Advances coils in two stages, a wind-up before release and a homing flight until impact.
        /// Every pending coil is discarded outside live, non-replica combat.
        /// </summary>
        void TickDeathCoils()
        {
            if (replica || !Running || council.Phase != Phase.Combat) { deathCoils.Clear(); return; }
            int mod = CouncilModel.Definitions.Length + 19;
            for (int index = deathCoils.Count - 1; index >= 0; index--)
            {
                DeathCoil coil = deathCoils[index];
                if (!coil.Released)
                {
                    // Since && binds before ||, a coil is cancelled if its knight is dead, or
                    // stunned while not enraged.
                    if (!coil.Source.Alive || coil.Source.StunnedUntil > Elapsed && !coil.Source.Enraged) { coil.Source.DeathCoilUntil = 0f; deathCoils.RemoveAt(index); continue; }
                    // Release waits for ReleaseAt and for ReserveCreatureEffect to succeed; if it
                    // fails, the coil simply tries again next tick.
                    if (Elapsed < coil.ReleaseAt || !ReserveCreatureEffect()) continue;
                    if (coil.Member.Alive) coil.Landing = coil.Member.Position + Vector3.up;
                    // Flight time is flat distance divided by 12, clamped to 0.65–1.2 seconds. At
                    // 6 units it is 0.65, at 12 units 1.0, and at 18 units 1.2.
                    float travel = Mathf.Clamp(FlatDistance(coil.Source.Position, coil.Landing) / 12f, 0.65f, 1.2f);
                    Vector3 flightStart = coil.Source.Position + Vector3.up * 1.8f;
                    coil.Released = true;
                    coil.ImpactAt = Elapsed + travel;
                    ObserveIncomingFire(coil.Squad, coil.Source);
                    AddEffect(flightStart, coil.Landing, DeathViolet, travel, .36f, 0, false, -1, default, 1, mod, true, 1f, 1, 1);
                    // If no effect exists, the id is -1, so the homing update finds no visual to
                    // move.
                    coil.EffectId = Effects.Count > 0 ? Effects[^1].Id : -1;
                    continue;
                }
                // While the target lives, the coil and its visual follow it
                // until impact.
                if (coil.Member.Alive) { coil.Landing = coil.Member.Position + Vector3.up; for (int effect = Effects.Count - 1; effect >= 0; effect--) if (Effects[effect].Id == coil.EffectId) { BattleEffect visual = Effects[effect]; visual.To = coil.Landing; Effects[effect] = visual; break; } }
                // After a target dies, the coil keeps its last landing point and still lands
                // there, showing the impact visual without dealing damage.
                if (Elapsed < coil.ImpactAt) continue;
                // Deals 13 damage scaled by the knight's star, then applies fear radiating from
                // the knight's position at impact time, not at launch.
                if (coil.Member.Alive) { DamageSoldier(coil.Squad, coil.Member, 13f * CouncilModel.StarScale(coil.Source.Star)); ApplyDeathFear(coil.Squad, coil.Member, coil.Source.Position); }
                AddEffect(coil.Landing, coil.Landing, DeathViolet, .6f, 1f, 1, false, -1, default, 1, mod, true, 1f, 1, 1);
                deathCoils.RemoveAt(index);
            }
        }
        // Fear interrupts the soldier, releases its contact and starts a
        // withdrawal away from the source. Holy units are immune.
        void ApplyDeathFear(DefenderState squad, MemberCombatState member, Vector3 origin)
        {
            // Dead soldiers, holy squads and soldiers still inside their immunity window are not
            // affected. Immunity and the return walk both last until 4 seconds after the fear
            // ends.
            if (!member.Alive || IsHoly(squad.Squad.Kind) || member.FearImmuneUntil > Elapsed) return;
            member.FearFrom = origin;
            member.FearUntil = Elapsed + DeathFearSeconds;
            member.FearImmuneUntil = member.FearUntil + 4f;
            member.FearReturnUntil = member.FearUntil + 4f;
            // Ending attacks, casts and lunges now and clearing every target id stops the
            // soldier's current action in the same tick.
            member.AttackUntil = member.CastUntil = member.LungeUntil = Elapsed;
            member.TargetEnemyId = member.AttackTargetId = member.AwarenessTargetId = -1;
            ReleaseContact(squad, member);
        }

        /// <summary>
        /// Moves a soldier while it is feared or walking back. It returns false once both windows
        /// have passed, which leaves normal movement to the caller.
        /// </summary>
        bool MoveFear(DefenderState squad, MemberCombatState member, float dt)
        {
            bool active = member.FearUntil > Elapsed;
            if (!active && member.FearReturnUntil <= Elapsed) return false;
            Vector3 away = member.BodyPosition - member.FearFrom;
            away.y = 0f;
            // If the soldier stands on the fear origin, the flee direction would have no length,
            // so it falls back to world forward.
            if (away.sqrMagnitude < .01f) away = Vector3.forward;
            // While feared, the goal is always 3 units further from the origin, re-aimed each
            // tick, so the soldier keeps running until the timer ends. Afterwards it heads to its
            // post.
            Vector3 destination = active ? member.BodyPosition + away.normalized * 3f : member.Post;
            float speed = IsFriendlyFlying(squad.Squad.Kind) ? 7f : 3.2f;
            Vector3 next = Vector3.MoveTowards(member.BodyPosition, destination, speed * dt);
            float height = map.GroundHeight(next) + (IsFriendlyFlying(squad.Squad.Kind) ? 7f : 0.02f);
            // Flyers hold 7 units above ground at any height. Ground soldiers take the step only
            // if it rises or falls by 0.4 or less; otherwise they stay put that tick.
            if (IsFriendlyFlying(squad.Squad.Kind) || Mathf.Abs(height - member.BodyPosition.y) <= .4f) { next.y = height; member.BodyPosition = next; }
            // Leftover displacement decays toward zero at 3 units per second, so knockback offsets
            // fade during the flight.
            member.Displacement = Vector3.MoveTowards(member.Displacement, Vector3.zero, dt * 3f);
            member.Position = member.BodyPosition + member.Displacement;
            UpdateFriendlyCell(squad, member);
            FaceSoldier(member, destination, dt);
            // The return ends early once the soldier is within about 0.22 flat units of its post
            // (squared 0.05).
            if (!active && FlatSqr(member.BodyPosition, member.Post) < .05f) member.FearReturnUntil = 0f;
            return true;
        }
        /// <summary>
        /// Clears every per-encounter list, timer, counter and projectile so a new encounter starts
        /// empty. It also clears the replica and stress flags.
        /// </summary>
        void ResetEncounterState()
        {
            ClearLocalArrowCosmetics();
            ResetChampionRecruits();
            ResetBlackwake();
            ResetIronCounterBattery();
            // Cannon order times are set to -100, not zero.
            for (int i = 0; i < cannonOrderTimes.Length; i++) cannonOrderTimes[i] = -100f;
            foreach (ForwardOutpostState outpost in Outposts.States) ClearCannonOrder(outpost);
            revivalReadyAt.Clear();
            trollRegenerationReadyAt.Clear();
            holyHealingReadyAt.Clear();
            scoutCasualtyPositions.Clear();
            scoutRecoveryInterruptedAt.Clear();
            ResetWarbossCombat();
            ResetWurmEruptions();
            ResetOrcCatapults();
            warAirshipShells.Clear();
            ResetGarrisonEncounter();
            ResetCemeteryEncounter();
            ResetCombatOrders();
            trollWalks.Clear();
            trollSearchTick = -1f; trollSearches = 0;
            rangerArrows.Clear();
            waveStats.Clear();
            timberShells.Clear();
            Enemies.Clear(); Defenders.Clear(); Effects.Clear(); FrozenAreas.Clear(); Mines.Clear(); Areas.Clear(); sapperBombs.Clear(); siegeRounds.Clear();
            hunterBolts.Clear();
            mortarScorchHits.Clear();
            aetherShots.Clear(); enemyProjectiles.Clear(); broodProjectiles.Clear(); deathCoils.Clear(); boneRemnants.Clear(); deathRaises.Clear() ; mineHitWindows.Clear(); expiredMineWindows.Clear(); nextMineWindowCleanup = 0f; blastCanopy.Clear(); resolvingBlastCanopy = false;
            bridgebreakerPath = null; bridgebreakerWaypoint = 0; bridgebreakerChaseTime = bridgebreakerCommittedDistance = 0f; bridgebreakerPursuing = bridgebreakerReturning = false;
            pendingBirths.Clear(); PendingBirths = 0; Leaked = SelfDestructed = Killed = Spawned = PeakAlive = AliveCount = scheduledSpawned = nextEnemyId = skitterersSpawned = 0; Elapsed = spawnClock = nextFormationRefresh = 0f; replica = stressMode = false;
            phalanxesSpawned = 0; friendlyGridAt = float.NaN;
            exploredArmyCells.Clear();
            nextExplorationRefresh = 0f;
        }
        /// <summary>
        /// Rebuilds a blank session: it clears encounter state, wave bookkeeping and lookup caches,
        /// takes the wave number and player count from the council, restarts outposts and
        /// exploration, and posts a debug notice.
        /// </summary>
        public void DebugReset(bool authoritative = true)
        {
            ResetEncounterState(); Running = false; Total = 0; WaveNumber = council.Wave; WavePlayers = council.ActivePlayerCount; WaveSpawnRate = NextPacketAt = 0f; CurrentPacket = 0; InPacketBreak = false; PacketPlan = System.Array.Empty<WavePacket>(); schedule = System.Array.Empty<EnemySpawn>(); waveRoutes = System.Array.Empty<int>(); Contract = null; LastRecap = null; System.Array.Clear(waveCommanderNames, 0, waveCommanderNames.Length); nextEffectId = nextMineId = 0; abilityEffects = false; abilitySourceKind = -1;
            grid.Clear(); livingById.Clear(); friendlyGrid.Clear(); friendlyCells.Clear(); contactMasks.Clear(); friendlyGridCount = -1;
            nearby.Clear(); movementTargets.Clear(); shatterTargets.Clear(); attackTargets.Clear(); chainTargets.Clear(); warbosses.Clear(); livingWurms.Clear(); formationMembers.Clear(); recoveryTargets.Clear(); movementNeighbors.Clear(); contactNeighbors.Clear(); marchPlatoons.Clear(); marchFollowers.Clear(); canopyCandidates.Clear(); wolfFlanks.Clear(); harpyFlights.Clear(); System.Array.Clear(harpyRouteOrdinals, 0, harpyRouteOrdinals.Length); wolfFlankSchedule = System.Array.Empty<bool>();
            legendaryCandidates.Clear(); System.Array.Clear(legendaryTargets, 0, legendaryTargets.Length); ironrootFriends.Clear();
            Outposts.Begin(map);
            ResetExploration(authoritative);
            EventMessage = "DEBUG SESSION · Fresh army setup. No wave rewards were awarded.";
        }
        // Daring waves send these critter packs around visible valley or
        // hillside trails so defenders cannot fire only at the main lane.
        public static bool HasCritterFlanks(int wave)
        {
            // Critter flanks happen only on waves 2, 7, 8, 14 and 19.
            return wave == 2 || wave == 7 || wave == 8 || wave == 14 || wave == 19;
        }
        public static bool IsFlankingCritter(EnemyKind kind) { return kind == EnemyKind.Wolf || kind == EnemyKind.Skitterer; }
        // Forwards to the shared wolf-and-skitterer implementation.
        public static bool HasWolfFlanks(int wave) { return HasCritterFlanks(wave); }
        /// <summary>
        /// HasWolfFlanks and WolfFlankIndices are aliases that return the same results as the
        /// critter versions.
        /// </summary>
        public static bool[] WolfFlankIndices(int wave, int players, EnemySpawn[] army, int[] routes) { return CritterFlankIndices(wave, players, army, routes); }
        /// <summary>
        /// Returns one flag per spawn in army, marking the wolves and skitterers that take a side
        /// trail. Every flag stays false on waves without flanks. routes and the garrison
        /// assignments are indexed the same way as army.
        /// </summary>
        public static bool[] CritterFlankIndices(int wave, int players, EnemySpawn[] army, int[] routes)
        {
            bool[] flanks = new bool[army.Length];
            if (!HasCritterFlanks(wave)) return flanks;
            int[] assignments = GarrisonAssignments(wave, players, army);
            // Bound the sideshow to about a third of the eligible critters in
            // each packet, in groups of four or more per trail.
            foreach (WavePacket packet in BuildPacketPlan(wave, players))
            {
                var eligible = new List<int>[4];
                for (int r = 0; r < 4; r++) eligible[r] = new List<int>();
                int totalEligible = 0;
                // Eligible spawns are flanking critters on routes 0–3 that have no garrison
                // assignment, grouped by route in spawn order. The loop bound keeps a packet that
                // overruns the army inside the array.
                for (int i = packet.FirstSpawn; i < Mathf.Min(army.Length, packet.FirstSpawn + packet.Count); i++)
                    if (IsFlankingCritter(army[i].Kind) && routes[i] >= 0 && routes[i] < 4 && assignments[i] < 0) { eligible[routes[i]].Add(i); totalEligible++; }
                // The flank budget is whole groups of four: eligible count / 12, rounded, times 4.
                // For example, 20 eligible gives 1.67, which rounds to 2, giving 8 flankers, while
                // 5 eligible gives 0.
                int totalFlanks = Mathf.RoundToInt(totalEligible / 12f) * 4;
                int[] perTrail = new int[4];
                bool progressed = true;
                // Passes repeat until the budget falls below four or a full pass places nothing,
                // so a budget that no trail can meet does not loop forever.
                while (totalFlanks >= 4 && progressed)
                {
                    progressed = false;
                    for (int offset = 0; offset < 4 && totalFlanks >= 4; offset++)
                    {
                        // The starting trail rotates with the packet number, so successive packets
                        // favor different trails first.
                        int route = (packet.Number + offset) % 4;
                        var spawns = eligible[route];
                        // A group takes at most 8 spawns, no more than the remaining budget, and
                        // no more than the trail still has unassigned. Trails with fewer than 4
                        // left are skipped.
                        int count = Mathf.Min(8, Mathf.Min(totalFlanks, spawns.Count - perTrail[route]));
                        if (count < 4) continue;
                        int start = perTrail[route];
                        // Prefer a nearby window, up to three steps ahead, that
                        // mixes wolves and skitterers.
                        int bestStart = start;
                        // The upper bound spawns.Count - count keeps the window inside the list.
                        // Without a mixed window, the group starts at the trail's next free spawn.
                        for (int candidate = start; candidate <= Mathf.Min(start + 3, spawns.Count - count); candidate++)
                        {
                            bool wolves = false;
                            bool skitterers = false;
                            for (int offsetIndex = 0; offsetIndex < count; offsetIndex++)
                            {
                                wolves |= army[spawns[candidate + offsetIndex]].Kind == EnemyKind.Wolf;
                                skitterers |= army[spawns[candidate + offsetIndex]].Kind == EnemyKind.Skitterer;
                            }
                            if (wolves && skitterers) { bestStart = candidate; break; }
                        }
                        for (int pick = 0; pick < count; pick++) flanks[spawns[bestStart + pick]] = true;
                        // Leave a gap of four spawns before the next group on
                        // this trail.
                        perTrail[route] = bestStart + count + 4;
                        // Example: a trail with 14 eligible spawns and a budget of 8 marks spawns
                        // 0–7 and moves its next start to 12. Only 2 remain there, so a later pass
                        // skips that trail.
                        totalFlanks -= count;
                        progressed = true;
                    }
                }
            }
            return flanks;
        }
        /// <summary>
        /// Returns an empty string on waves without flanks, so it can be appended without a check.
        /// </summary>
        public static string FlankThreatHint(int wave) { return HasCritterFlanks(wave) ? " | CRITTER PACKS: amber trails cross the hills and valleys. Wolves hunt ranged nests; skitterers keep their acid pounce. Screen the trails with melee escorts" : ""; }
        void ResetFlankPlans()
        {
            // Rebuilds the flank flags from the current schedule and routes and drops all live
            // flank and harpy flight state.
            wolfFlanks.Clear(); harpyFlights.Clear(); System.Array.Clear(harpyRouteOrdinals, 0, harpyRouteOrdinals.Length); wolfFlankSchedule = CritterFlankIndices(WaveNumber, WavePlayers, schedule, waveRoutes);
        }
        /// <summary>
        /// Prepares a newly placed enemy for travel off the normal ground path: harpies get a
        /// flight plan on the air corridor, and scheduled flank critters get a side trail.
        /// </summary>
        void InitializeTraversalEnemy(EnemyState enemy, int scheduledIndex)
        {
            if (enemy.Kind == EnemyKind.Harpy)
            {
                // Each route keeps its own harpy counter, post-incremented, so successive harpies
                // on a route get different lanes. Altitude cycles through -0.6, 0 and 0.6, and
                // launch delays repeat every 14 harpies. An out-of-range route is clamped to a
                // valid slot.
                int ordinal = harpyRouteOrdinals[Mathf.Clamp(enemy.Route, 0, harpyRouteOrdinals.Length - 1)]++;
                HarpyFlight flight = new HarpyFlight { Lane = HarpyLanes[ordinal % HarpyLanes.Length], Altitude = (ordinal % 3 - 1) * .6f, Phase = ordinal * 2.399963f, WaitUntil = Elapsed + ordinal % 14 * HarpyLaunchStagger };
                enemy.Position = map.AirCorridorPoint(enemy.Route, WaveNumber, 0f, flight.Lane, flight.Altitude);
                harpyFlights[enemy.Id] = flight;
                Face(enemy, map.AirCorridorPoint(enemy.Route, WaveNumber, .01f, flight.Lane, flight.Altitude));
            }
            // A critter takes a trail only if it has no garrison site and the flank schedule flags
            // its scheduled index. A missing schedule, an out-of-range index, or a trail of one
            // point or fewer leaves it on its normal route.
            if (!IsFlankingCritter(enemy.Kind) || enemy.GarrisonSiteId >= 0 || wolfFlankSchedule == null || scheduledIndex < 0 || scheduledIndex >= wolfFlankSchedule.Length || !wolfFlankSchedule[scheduledIndex]) return;
            Vector3[] trail = map.CritterFlankPath(enemy.Route, WaveNumber);
            if (trail.Length <= 1) return;
            // The enemy's own route and segment are saved as home, and its spawn position starts
            // the recorded track.
            WolfFlank flank = new WolfFlank { Trail = trail, Index = 1, HuntStart = map.CritterFlankHuntStart(enemy.Route, WaveNumber), RejoinSegment = map.CritterFlankRejoinSegment(enemy.Route, WaveNumber), HomeRoute = enemy.Route, HomeSegment = enemy.Segment };
            flank.Track.Add(enemy.Position);
            wolfFlanks[enemy.Id] = flank;
        }

        /// <summary>
        /// Flies a harpy along its route's air corridor by progress from 0 to 1. Lane wobble and
        /// sideways separation from nearby harpies are added, and the harpy leaks once it reaches
        /// the route's final point.
        /// </summary>
        void TickHarpyFlock(EnemyState enemy, float dt)
        {
            // The reference line runs flat from the spawn point to the route's last point; side is
            // its horizontal perpendicular and is used to measure lane offset.
            Vector3 start = map.SpawnPosition(enemy.Route, WaveNumber, EnemyKind.Harpy), end = map.Routes[enemy.Route][^1], lineDelta = end - start; lineDelta.y = 0f; float lineLength = lineDelta.magnitude; Vector3 forward = lineDelta.normalized, side = new Vector3(-forward.z, 0f, forward.x);
            // A harpy with no flight record gets one from its current position: progress is its
            // projection along the line, and lane is its sideways offset clamped to ±4.8. The line
            // length is floored at 1 to avoid division by zero.
            if (!harpyFlights.TryGetValue(enemy.Id, out HarpyFlight flight)) harpyFlights[enemy.Id] = flight = new HarpyFlight { Progress = Mathf.Clamp01(Vector3.Dot(enemy.Position - start, forward) / Mathf.Max(1f, lineLength)), Lane = Mathf.Clamp(Vector3.Dot(enemy.Position - start, side), -4.8f, 4.8f), Phase = enemy.Id * 2.399963f };
            // Harpies wait in place until their staggered launch time.
            if (Elapsed < flight.WaitUntil) return;
            // When two harpies drift close together, each biases sideways
            // away from the other.
            float separation = 0f; int scanned = 0; int cellX = Mathf.FloorToInt(enemy.Position.x / 5f), cellZ = Mathf.FloorToInt(enemy.Position.z / 5f);
            // Scans the 3×3 block of 5-unit grid cells around the harpy, counting at most 24
            // harpies. Each one within 2.6 units adds up to 0.75 of sideways push, falling
            // linearly to zero at 2.6. Harpies lined up exactly along the line split by id.
            for (int x = cellX - 1; x <= cellX + 1 && scanned < 24; x++) for (int z = cellZ - 1; z <= cellZ + 1 && scanned < 24; z++) if (grid.TryGetValue(Key(x, z), out List<EnemyState> list)) foreach (EnemyState other in list) if (other != enemy && other.Alive && other.Kind == EnemyKind.Harpy) { if (++scanned > 24) break; Vector3 away = enemy.Position - other.Position; away.y = 0f; float distance = away.magnitude; if (distance > 2.6f) continue; float direction = Vector3.Dot(away, side); if (Mathf.Abs(direction) < .05f) direction = enemy.Id > other.Id ? 1f : -1f; separation += Mathf.Sign(direction) * (1f - distance / 2.6f) * .75f; }
            // Progress grows by speed × dt over 1.3 times the line length, so progress reaches 1
            // only after flying 1.3 line lengths at full speed.
            float speed = EffectiveSpeed(enemy); flight.Progress = Mathf.Min(1f, flight.Progress + speed * dt / Mathf.Max(1f, lineLength * 1.3f));
            // The lane adds a sine wobble of ±0.42 and separation clamped to ±0.55, and the result
            // is kept within ±5.5.
            float lane = Mathf.Clamp(flight.Lane + Mathf.Sin(Elapsed * .65f + flight.Phase) * .42f + Mathf.Clamp(separation, -.55f, .55f), -5.5f, 5.5f);
            Vector3 commit = map.AirCorridorPoint(enemy.Route, WaveNumber, flight.Progress, lane, flight.Altitude + Mathf.Sin(Elapsed * .8f + flight.Phase) * .18f), next = Vector3.MoveTowards(enemy.Position, commit, speed * dt);
            // The harpy leaks only after progress reaches 1 and it is within 0.35 flat units of
            // the route's end.
            if ((next - enemy.Position).sqrMagnitude > .000001f) Face(enemy, next); enemy.Position = next; if (flight.Progress >= 1f && FlatDistance(enemy.Position, end) < .35f) Leak(enemy);
        }
    }
}
