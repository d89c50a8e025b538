/*
 * Runs orc ground combat: the catapult's aim, windup and release cycle with stones that land
 * later, and the orc fighter's target search, approach trail, contact stations and body spacing.
 * During windup a catapult's chosen outpost id waits in catapultSites, and at release a
 * CatapultStone goes into catapultStones, which TickOrcCatapultStones resolves once ImpactAt
 * passes. Fighters pick a defender with a bounded, resumable grid scan, step toward a contact
 * point, and drop breadcrumbs in OrcTrail that ReturnOrcToApproach later retraces.
 * PrepareOrcContacts rebuilds the body, friendly and contact-claim grids at most once per Elapsed
 * value, and OrcStationUnclaimed and OrcBodyClear query those grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Clears a catapult's pending outpost target and, if a throw is underway (phase 1 or 2),
        /// returns it to idle, ends its attack now and raises its cooldown to at least 2.5 s. Other
        /// enemy kinds are ignored.
        /// </summary>
        private void CancelOrcCatapult(EnemyState enemy)
        {
            if (enemy.Kind != EnemyKind.OrcCatapult) return;
            catapultSites.Remove(enemy);
            // An idle catapult only loses its site entry, and its cooldown is left as it was.
            if (enemy.CreaturePhase == 0) return;
            enemy.CreaturePhase = 0; enemy.CreaturePhaseUntil = enemy.ChannelUntil = 0f;
            enemy.AttackUntil = Elapsed; enemy.Cooldown = Mathf.Max(enemy.Cooldown, 2.5f);
        }
        /// <summary>
        /// True as soon as any living, unfrozen, unstunned member of a ground melee squad is within
        /// 4 units flat (16 is 4 squared) and 1.6 in height, with a ground line to the catapult.
        /// </summary>
        private bool CatapultMeleePressure(EnemyState enemy)
        {
            foreach (DefenderState squad in Defenders)
            {
                if (!squad.Alive || !IsMelee(squad.Squad.Kind) || IsFriendlyFlying(squad.Squad.Kind)) continue;
                foreach (MemberCombatState member in squad.Members)
                    if (member.Alive && !member.FrozenForWave && member.StunnedUntil <= Elapsed && Mathf.Abs(member.Position.y - enemy.Position.y) < 1.6f && FlatSqr(member.Position, enemy.Position) <= 16f && map.CombatGroundSegment(enemy.Position, member.Position, 0.25f))
                        return true;
            }
            return false;
        }
        private void TickOrcCatapult(EnemyState enemy, float dt)
        {
            // Melee contact interrupts any phase. Max keeps the 2.5 s set by CancelOrcCatapult
            // when a throw was underway; otherwise the cooldown is at least 0.75 s.
            if (CatapultMeleePressure(enemy)) { CancelOrcCatapult(enemy); enemy.Cooldown = Mathf.Max(enemy.Cooldown, 0.75f); return; }
            if (enemy.CreaturePhase == 1)
            {
                // A phase-1 catapult whose ChannelUntil was cleared counts as an aborted windup.
                if (enemy.ChannelUntil <= 0f) { CancelOrcCatapult(enemy); return; }
                if (Elapsed < enemy.ChannelUntil) return;
                // The site id stored at aim time is read and then removed; -1 means the stone
                // damages no outpost.
                int targetId = catapultSites.TryGetValue(enemy, out int storedTarget) ? storedTarget : -1;
                catapultSites.Remove(enemy);
                enemy.ChannelUntil = 0f;
                // Phase 2 is the 0.7 s arm recovery animated by OrcCatapultArmAngle. Reload is set
                // before the launch checks, so a throw that fails to launch still costs the
                // reload.
                enemy.CreaturePhase = 2; enemy.CreaturePhaseUntil = Elapsed + 0.7f;
                enemy.Cooldown = OrcCatapultReload;
                // No more than 16 stones are in flight at once; a throw over that cap is spent
                // with nothing fired.
                if (catapultStones.Count >= 16) return;
                float scale = EnemyVisualScale(enemy.Star) * Mathf.Max(1f, enemy.ContractScale);
                // The stone leaves the cup at 65°, the arm angle at the end of the windup
                // animation.
                Vector3 cup = OrcCatapultCup(enemy.Position, enemy.Facing, scale, 65f);
                Vector3 impact = enemy.TelegraphPosition;
                float flight = OrcCatapultFlightSeconds(cup, impact);
                int effectCount = Effects.Count;
                AddEffect(cup, impact, new Color(.53f, .48f, .38f), flight, .74f, 0, false, -1, default, 1, 22 + CouncilModel.Definitions.Length, false, 1f, 0, 1, null);
                // If AddEffect added nothing, no stone is queued, so damage only comes with a
                // visible projectile.
                if (effectCount == Effects.Count) return;
                catapultStones.Add(new CatapultStone { Source = enemy, To = impact, Site = targetId, ImpactAt = Elapsed + flight, Damage = OrcCatapultDamage * CouncilModel.StarScale(enemy.Star), FortDamage = OrcCatapultFortDamage * CouncilModel.StarScale(enemy.Star) });
                // Defenders are warned of the 4-unit impact circle at launch, and again when the
                // stone lands.
                ObserveIncomingAreaFire(enemy, impact, 4f);
                return;
            }
            if (enemy.CreaturePhase == 2)
            {
                if (Elapsed < enemy.CreaturePhaseUntil) return;
                enemy.CreaturePhase = 0; enemy.CreaturePhaseUntil = 0f;
            }
            // With no target in reach, the catapult moves like other ground units: back to the
            // road, then the march, then plain ground movement.
            if (!CatapultTarget(enemy, out Vector3 target, out int siteId))
            {
                if (!ReturnTrollToRoad(enemy, dt) && !TickMarch(enemy, dt)) MoveGround(enemy, dt, 1f, null);
                return;
            }
            // With an escort the catapult may fire from up to 34 units; alone it must close to 18.
            float targetRangeBand = CatapultHasEscort(enemy) ? 34f : 18f;
            // && binds tighter than ||. Example, alone: a target 16 away with cooldown 1 gives 16
            // > 14, so it advances; with cooldown 0 it stays and fires, because 16 ≤ 18.
            if (enemy.Cooldown > 0f && FlatDistance(enemy.Position, target) > 14f || FlatDistance(enemy.Position, target) > targetRangeBand)
            {
                BreakMarch(enemy); AdvanceCatapult(enemy, target, dt); return;
            }
            Face(enemy, target);
            if (enemy.Cooldown > 0f) return;
            // At most 16 catapults can be winding up at once.
            if (catapultSites.Count >= 16) return;
            enemy.TelegraphPosition = target; enemy.CreatureFrom = enemy.Position; enemy.CreatureTo = target;
            // ChannelUntil decides the release in this method, and CreaturePhaseUntil drives the
            // arm animation; both end with the windup.
            enemy.CreaturePhase = 1; enemy.ChannelUntil = enemy.CreaturePhaseUntil = Elapsed + OrcCatapultWindup;
            catapultSites[enemy] = siteId;
            MarkEnemyAttack(enemy, target, 2.9f);
            EventMessage = "ORC CATAPULT — heavy stone aimed. Leave the circle or interrupt the crew before release.";
        }
        /// <summary>
        /// Heads for a spot 12 units short of the aim on the flat line from the aim to the engine,
        /// at ground height. The TrollWalk state is created on first use for each enemy id. If the
        /// ground move fails, it falls back to a road return and then to plain ground movement.
        /// </summary>
        private void AdvanceCatapult(EnemyState engine, Vector3 aim, float dt)
        {
            Vector3 away = engine.Position - aim; away.y = 0f;
            Vector3 firingPosition = aim + away.normalized * 12f; firingPosition.y = map.GroundHeight(firingPosition);
            if (!trollWalks.TryGetValue(engine.Id, out TrollWalk walk)) { walk = new TrollWalk(); trollWalks.Add(engine.Id, walk); }
            if (MoveTrollOnGround(engine, firingPosition, dt, walk, .8f)) walk.OffRoad = true;
            else if (!ReturnTrollToRoad(engine, dt)) MoveGround(engine, dt, 1f, null);
        }
        /// <summary>
        /// The escort answer is cached in Charging and refreshed at most every 0.75 s through
        /// NextShieldSearch. An escort is any other living ground enemy within 24 units flat that
        /// is not a catapult or siege tank.
        /// </summary>
        private bool CatapultHasEscort(EnemyState engine)
        {
            if (Elapsed < engine.NextShieldSearch) return engine.Charging;
            engine.NextShieldSearch = Elapsed + .75f; engine.Charging = false;
            foreach (EnemyState ally in Enemies) if (ally != engine && ally.Alive && !ally.Flying && ally.Kind != EnemyKind.OrcCatapult && ally.Kind != EnemyKind.TimberSiegeTank && FlatSqr(ally.Position, engine.Position) < 24f * 24f) { engine.Charging = true; break; }
            return engine.Charging;
        }
        /// <summary>
        /// Scores every target within 34 units flat and keeps the highest score. Outposts score 150
        /// minus distance, ranged members 100 minus distance, melee members minus distance.
        /// Example: an outpost at 30 scores 120, which beats an archer at 5 (95). Only an outpost
        /// sets siteId; picking a member resets it to -1.
        /// </summary>
        private bool CatapultTarget(EnemyState enemy, out Vector3 aim, out int siteId)
        {
            aim = default; siteId = -1; float best = float.NegativeInfinity;
            foreach (var site in Outposts.States) if (site.Targetable && site.UnlockWave <= WaveNumber) { float distance = FlatDistance(site.Position, enemy.Position); if (distance > 34f) continue; float score = 150f - distance; if (score > best) { best = score; aim = site.Position; siteId = site.Id; } }
            // Squads are pre-filtered by squad position with MemberReach added, before each member
            // is checked.
            foreach (DefenderState squad in Defenders) { if (!squad.Alive || IsFriendlyFlying(squad.Squad.Kind) || FlatSqr(squad.Position, enemy.Position) > (34f + squad.MemberReach) * (34f + squad.MemberReach)) continue; foreach (MemberCombatState member in squad.Members) { if (!member.Alive || member.FrozenForWave) continue; float distance = FlatDistance(member.Position, enemy.Position); if (distance > 34f) continue; float score = (IsMelee(squad.Squad.Kind) ? 0f : 100f) - distance; if (score > best) { best = score; aim = member.Position; siteId = -1; } } }
            // No candidate leaves best at negative infinity. The chosen aim is put just above the
            // ground.
            if (float.IsNegativeInfinity(best)) return false; aim.y = map.GroundHeight(aim) + .10f; return true;
        }
        /// <summary>
        /// During windup, time since the start is worked out from CreaturePhaseUntil. The arm eases
        /// back from 0 to -35° over the pull time, then swings to 65° over OrcCatapultRelease. In
        /// phase 2 it eases back to 0 over 0.7 s; example: 0.35 s left gives smoothstep(0.5) = 0.5,
        /// or 32.5°.
        /// </summary>
        public static float OrcCatapultArmAngle(EnemyState enemy, float clock)
        {
            if (enemy.CreaturePhase == 1)
            {
                float elapsed = Mathf.Clamp(OrcCatapultWindup - (enemy.CreaturePhaseUntil - clock), 0f, OrcCatapultWindup);
                float pullEnd = OrcCatapultWindup - OrcCatapultRelease;
                return elapsed < pullEnd ? Mathf.Lerp(0f, -35f, Mathf.SmoothStep(0f, 1f, elapsed / pullEnd)) : Mathf.Lerp(-35f, 65f, Mathf.SmoothStep(0f, 1f, (elapsed - pullEnd) / OrcCatapultRelease));
            }
            if (enemy.CreaturePhase != 2) return 0f; return Mathf.Lerp(65f, 0f, Mathf.SmoothStep(0f, 1f, 1f - (enemy.CreaturePhaseUntil - clock) / .7f));
        }
        /// <summary>
        /// Pitches the arm offset about a pivot 1.55 up, turns it by the facing yaw, scales it and
        /// adds it to the position.
        /// </summary>
        public static Vector3 OrcCatapultCup(Vector3 position, float facing, float scale, float angle) => position + Quaternion.Euler(0f, facing, 0f) * (new Vector3(0, 1.55f, 0) + Quaternion.Euler(angle, 0, 0) * new Vector3(0, 1.48f, -1.5f)) * scale;
        /// <summary>
        /// Example: a flat distance of 24 takes 2 s; 6 would give 0.5 s, which is clamped up to 1.1
        /// s.
        /// </summary>
        public static float OrcCatapultFlightSeconds(Vector3 from, Vector3 to) => Mathf.Clamp(FlatDistance(from, to) / 12f, 1.1f, 2.9f);
        /// <summary>
        /// The arc adds 4t(1-t) times an apex height, which peaks at t = 0.5. The apex is a quarter
        /// of the flat distance, clamped to 3–8.5; for example, 20 units gives an apex of 5.
        /// </summary>
        public static Vector3 OrcCatapultStonePosition(Vector3 from, Vector3 to, float progress)
        {
            float t = Mathf.Clamp01(progress);
            return Vector3.Lerp(from, to, t) + Vector3.up * (4f * t * (1f - t) * Mathf.Clamp(FlatDistance(from, to) * .25f, 3f, 8.5f));
        }
        private void TickOrcCatapultStones()
        {
            // Outside live combat, or on a replica, all stones in flight are dropped with no
            // damage.
            if (replica || !Running || council.Phase != Phase.Combat) { catapultStones.Clear(); return; }
            // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
            for (int i = catapultStones.Count - 1; i >= 0; i--)
            {
                CatapultStone stone = catapultStones[i];
                if (Elapsed < stone.ImpactAt) continue;
                ObserveIncomingAreaFire(stone.Source, stone.To, 4f);
                foreach (DefenderState squad in Defenders)
                {
                    if (!squad.Alive || IsFriendlyFlying(squad.Squad.Kind)) continue;
                    // Members within 4 units flat and 2 in height of the landing point take the
                    // stone's damage.
                    foreach (MemberCombatState member in squad.Members)
                        if (member.Alive && !member.FrozenForWave && FlatSqr(member.Position, stone.To) <= 16f && Mathf.Abs(member.Position.y - stone.To.y) < 2f) DamageSoldier(squad, member, stone.Damage, false);
                }
                // Outpost damage needs the stored site id to be in range, and that site to be
                // still targetable and within 4 units of the landing point.
                if (stone.Site >= 0 && stone.Site < Outposts.States.Length) { var site = Outposts.States[stone.Site]; if (site.Targetable && FlatSqr(site.Position, stone.To) <= 16f) Outposts.Damage(site.Id, stone.FortDamage, Elapsed, WaveNumber); }
                AddEffect(stone.To, stone.To, new Color(.67f, .57f, .39f), 1f, 4f, 1, true, -1, default, 1, 22 + CouncilModel.Definitions.Length, false, 1f, 0, 1, null); OnImpact?.Invoke(2);
                catapultStones.RemoveAt(i);
            }
        }
        /// <summary>
        /// Returns false only when ReturnOrcToApproach finds no trail left, so the caller can fall
        /// back to normal movement. Every other path returns true.
        /// </summary>
        private bool TickOrcCombat(EnemyState orc, float dt)
        {
            if (TickOrcCommandCharge(orc, dt)) return true;
            if (OrcHoldingWhirlwind(orc) && TickWhirlwind(orc, dt)) { PrepareOrcContacts(); BreakMarch(orc); marchFollowers.Remove(orc.Id); return true; }
            if (orc.OrcForceReturn) return ReturnOrcToApproach(orc, dt);
            DefenderTarget target = OrcCombatTarget(orc);
            if (target.Member == null) return ReturnOrcToApproach(orc, dt);
            if (TryStartOrcCommandCharge(orc, target)) return true;
            BreakMarch(orc); marchFollowers.Remove(orc.Id);
            // Melee needs a non-flying target within OrcMeleeRange and 1.6 in height. Axes are
            // thrown only when melee does not apply and the target is within OrcAxeRange.
            bool melee = target.Distance <= OrcMeleeRange && !IsFriendlyFlying(target.Squad.Squad.Kind)
                && Mathf.Abs(target.Member.Position.y - orc.Position.y) <= 1.6f;
            bool ranged = orc.ThrowsAxes && !melee && target.Distance <= OrcAxeRange;
            Face(orc, target.Member.Position);
            if (ranged) ReleaseOrcContact(orc);
            Vector3 contact = orc.Position;
            bool attackReady = !ranged && OrcContactReady(orc, target, dt, out contact);
            if (!attackReady && !ranged)
            {
                // The contact point equals the current position, so the orc holds still this tick.
                if (FlatSqr(contact, orc.Position) < 1e-7f) return true;
                // A breadcrumb is added when the next step would end more than 1.2 units from the
                // last one or lacks a ground line from it. This keeps every retrace step walkable.
                orc.OrcTrail ??= new List<Vector3>(16);
                var approach = orc.OrcTrail;
                if (approach.Count == 0) approach.Add(orc.Position);
                else if (FlatSqr(approach[approach.Count - 1], contact) > 1.2f * 1.2f
                    || !map.CombatGroundSegment(approach[approach.Count - 1], contact, 0.35f))
                {
                    // After 64 breadcrumbs the orc gives up its target and is forced to walk back.
                    if (approach.Count >= 64) { orc.OrcTarget = null; orc.OrcTargetSquad = null; orc.OrcForceReturn = true; return ReturnOrcToApproach(orc, dt); }
                    approach.Add(orc.Position);
                }
                orc.Position = contact;
                UpdateOrcBodyCell(orc);
                return true;
            }
            // Whirlwind handling comes before the basic swing, but only when contact is ready.
            if (attackReady && TickWhirlwind(orc, dt)) return true;
            if (orc.Cooldown > 0f) return true;
            // Each attack sets a 1.3 s cooldown and adds 15 mana, capped at MaxMana. Axes deal 8 ×
            // star scale and melee deals 3.2 × star scale.
            MarkEnemyAttack(orc, target.Member.Position, 0.75f);
            orc.Cooldown = 1.3f;
            if (ranged) QueueEnemyProjectile(orc, target, 8f * CouncilModel.StarScale(orc.Star), 0, -1f);
            else
            {
                DamageSoldier(target.Squad, target.Member, 3.2f * CouncilModel.StarScale(orc.Star), true);
                AddEffect(orc.Position + Vector3.up * .7f, target.Member.Position + Vector3.up, new Color(.94f, .34f, .2f), .2f, 0.14f, 0, false, -1, default, 1, -1, false, 1f, 0, 1, null);
            }
            orc.Mana = Mathf.Min(orc.MaxMana, orc.Mana + 15f);
            return true;
        }
        /// <summary>
        /// Gives up the contact claim, then walks back to the newest breadcrumb. Coming within 0.1
        /// units of it pops that breadcrumb and ends the tick. An empty trail clears OrcForceReturn
        /// and returns false.
        /// </summary>
        private bool ReturnOrcToApproach(EnemyState orc, float dt)
        {
            ReleaseOrcContact(orc);
            var approach = orc.OrcTrail;
            if (approach == null || approach.Count == 0) { orc.OrcForceReturn = false; return false; }
            Vector3 point = approach[approach.Count - 1];
            if (FlatSqr(orc.Position, point) < 0.01f) { approach.RemoveAt(approach.Count - 1); return true; }
            if (!trollWalks.TryGetValue(orc.Id, out TrollWalk walk))
            {
                walk = new TrollWalk();
                trollWalks.Add(orc.Id, walk);
            }
            MoveTrollOnGround(orc, point, Mathf.Max(0f, dt), walk, 0.35f);
            return true;
        }
        /// <summary>
        /// Keeps the current target while it stays valid within contact range (axe range, or 12).
        /// For melee orcs, ground reachability is rechecked at most every 0.4 s. Otherwise it runs
        /// the grid scan.
        /// </summary>
        private DefenderTarget OrcCombatTarget(EnemyState orc)
        {
            var member = orc.OrcTarget; var squad = orc.OrcTargetSquad;
            float contactRange = orc.ThrowsAxes ? OrcAxeRange : 12f;
            if (OrcOpponentValid(orc, squad, member, contactRange))
            {
                if (!orc.ThrowsAxes && Elapsed >= orc.OrcReachabilityAt && !OrcGroundReachable(orc, member))
                { /* Fall through and let the deliberately bounded cyclic frontier scan continue. */ }
                else return new DefenderTarget { Squad = squad, Member = member, Distance = FlatDistance(orc.Position, member.Position) };
            }
            // A target that just failed triggers a search at once. Otherwise searches are
            // throttled per orc; for example, id 7 waits 0.3 + 2 × 0.025 = 0.35 s.
            bool promptOpponentCheckFailed = member != null;
            orc.OrcTarget = null; orc.OrcTargetSquad = null;
            if (!promptOpponentCheckFailed && Elapsed < orc.OrcSearchAt) return default;
            orc.OrcSearchAt = Elapsed + 0.3f + (orc.Id % 5) * 0.025f;
            // The search radius is 11 under a commander, the axe range for axe throwers, and 8
            // otherwise.
            float desired = OrcCommander(orc) != null ? 11f : orc.ThrowsAxes ? OrcAxeRange : 8f;
            float range = desired; EnsureFriendlySpace();
            DefenderTarget best = default; int timeBudget = 0; int reachThrottle = 0;
            // Cells are 3 units wide and cover a square of half-width desired. Example: x = 10 and
            // desired = 8 give originX 0 and lastX 6, so 7 columns.
            int originX = Mathf.FloorToInt((orc.Position.x - desired) / 3f), lastX = Mathf.FloorToInt((orc.Position.x + desired) / 3f);
            int originZ = Mathf.FloorToInt((orc.Position.z - desired) / 3f), lastZ = Mathf.FloorToInt((orc.Position.z + desired) / 3f);
            int columns = lastX - originX + 1, rows = lastZ - originZ + 1, cellCount = columns * rows;
            // Cells are numbered column-major (column × rows + row). The scan starts at the orc's
            // own cell and wraps.
            int originCell = (Mathf.FloorToInt(orc.Position.x / 3f) - originX) * rows + Mathf.FloorToInt(orc.Position.z / 3f) - originZ;
            // Each call examines at most 96 bodies and makes 8 reachability checks. OrcScanCell
            // and OrcScanBody persist, so a later call resumes where the budget ran out. Each hit
            // shrinks range to its distance, so later picks must be no farther.
            for (int visited = 0; visited < cellCount && timeBudget < 96 && reachThrottle < 8;)
            {
                int cell = (originCell + orc.OrcScanCell) % cellCount;
                int cellX = originX + cell / rows, cellZ = originZ + cell % rows;
                if (friendlyGrid.TryGetValue(Key(cellX, cellZ), out var bodies) && orc.OrcScanBody < bodies.Count)
                {
                    timeBudget++;
                    var body = bodies[orc.OrcScanBody++];
                    // The body cursor has already moved on, so a rejected body is not seen again
                    // in this pass.
                    if (!OrcOpponentValid(orc, body.Squad, body.Member, range)) continue;
                    if (!orc.ThrowsAxes) { reachThrottle++; if (!OrcGroundReachable(orc, body.Member)) continue; }
                    range = FlatDistance(orc.Position, body.Member.Position);
                    best = new DefenderTarget { Squad = body.Squad, Member = body.Member, Distance = range };
                }
                else { orc.OrcScanBody = 0; orc.OrcScanCell = (orc.OrcScanCell + 1) % cellCount; visited++; }
            }
            // After a hit, the cursor resets so the next search starts at the orc's own cell.
            if (best.Member != null) orc.OrcScanBody = orc.OrcScanCell = 0;
            orc.OrcTarget = best.Member; orc.OrcTargetSquad = best.Squad;
            return best;
        }
        /// <summary>
        /// Valid means: the target is within range flat, within 12 of the first breadcrumb when a
        /// trail exists, and, for non-throwers, on the ground within 1.6 in height.
        /// </summary>
        private bool OrcOpponentValid(EnemyState orc, DefenderState squad, MemberCombatState member, float range) => squad != null && squad.Alive &&
            member != null && member.Alive && !member.FrozenForWave && FlatSqr(orc.Position, member.Position) <= range * range &&
            (orc.OrcTrail == null || orc.OrcTrail.Count == 0 || FlatSqr(orc.OrcTrail[0], member.Position) <= 12f * 12f) &&
            (orc.ThrowsAxes || (!IsFriendlyFlying(squad.Squad.Kind) && Mathf.Abs(member.Position.y - orc.Position.y) <= 1.6f));
        /// <summary>
        /// Also sets the next allowed reachability recheck for 0.4 s later.
        /// </summary>
        private bool OrcGroundReachable(EnemyState orc, MemberCombatState member)
        {
            orc.OrcReachabilityAt = Elapsed + 0.4f;
            return map.CombatGroundSegment(orc.Position, member.Position, 0.35f);
        }
        /// <summary>
        /// Contact claims use 2-unit cells and bodies use 1.6-unit cells; the query loops below use
        /// the same sizes.
        /// </summary>
        private static int OrcContactKey(Vector3 point) => Key(Mathf.FloorToInt(point.x / 2f), Mathf.FloorToInt(point.z / 2f));
        private static int OrcBodyKey(Vector3 point) => Key(Mathf.FloorToInt(point.x / 1.6f), Mathf.FloorToInt(point.z / 1.6f));
        private static bool OrcCastingWhirlwind(EnemyState orc) => orc.WhirlwindWindupUntil > 0f;
        private bool OrcHoldingWhirlwind(EnemyState orc) => OrcCastingWhirlwind(orc) || orc.WhirlwindUntil > Elapsed;
        /// <summary>
        /// Eight stations sit 45° apart at radius 1.65 around the target and are snapped to the
        /// ground; slot 2 (90°) lies on +z.
        /// </summary>
        private Vector3 OrcContactPoint(MemberCombatState target, int slot)
        {
            float angle = slot * Mathf.PI * 2f / 8f;
            Vector3 point = target.Position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.65f;
            point.y = map.GroundHeight(point);
            return point;
        }
        private void PrepareOrcContacts()
        {
            EnemyState population = Enemies.Count > 0 ? Enemies[0] : null;
            // The registry resets when the wave number or the first enemy reference changes. NaN
            // never equals Elapsed, so a reset forces a rebuild.
            if (orcContactsWave != WaveNumber || !ReferenceEquals(orcContactPopulation, population))
            {
                orcContacts.Clear(); orcContactsWave = WaveNumber; orcContactPopulation = population; orcContactsAt = float.NaN;
            }
            // Runs at most once per Elapsed value, however many orcs call it.
            if (orcContactsAt == Elapsed) return;
            orcContactsAt = Elapsed;
            staleOrcContacts.Clear();
            // Buckets are emptied but kept, so their storage is reused.
            foreach (var bucket in orcContactGrid.Values) bucket.Clear();
            foreach (var bucket in orcBodyGrid.Values) bucket.Bodies.Clear();
            foreach (var bucket in orcFriendlyGrid.Values) bucket.Bodies.Clear();
            orcBodyCells.Clear();
            foreach (EnemyState candidate in Enemies)
                if (candidate.Alive && !candidate.Flying && !candidate.Burrowed) UpdateOrcBodyCell(candidate);
            EnsureFriendlySpace();
            foreach (var bucket in friendlyGrid.Values)
                foreach (FriendlyBody body in bucket)
                    if (body.Member.Alive && !IsFriendlyFlying(body.Squad.Squad.Kind))
                    {
                        int key = OrcBodyKey(body.Member.Position);
                        if (!orcFriendlyGrid.TryGetValue(key, out OrcFriendlyBucket friendlies))
                        {
                            friendlies = new OrcFriendlyBucket();
                            orcFriendlyGrid.Add(key, friendlies);
                        }
                        friendlies.Add(body);
                    }
            foreach (var pair in orcContacts)
            {
                OrcContact contact = pair.Value;
                EnemyState owner = contact.Owner;
                bool holdingWhirlwind = owner.Alive && OrcHoldingWhirlwind(owner);
                // A claim is dropped when its owner dies. Unless the owner is whirlwinding, it is
                // also dropped when the owner is forced back, has retargeted, is stunned or
                // knocked back (speed² > 0.05), or when the target is dead or frozen.
                if (!owner.Alive || (!holdingWhirlwind && (owner.OrcForceReturn || !ReferenceEquals(owner.OrcTarget, contact.Target) || owner.StunnedUntil > Elapsed || owner.KnockbackVelocity.sqrMagnitude > 0.05f || !contact.Target.Alive || contact.Target.FrozenForWave)))
                { staleOrcContacts.Add(pair.Key); continue; }
                // Planted lasts only while the owner stays within 1.9 flat and 1.6 in height of
                // its target.
                contact.Planted = contact.Planted && FlatSqr(owner.Position, contact.Target.Position) <= 1.9f * 1.9f
                    && Mathf.Abs(owner.Position.y - contact.Target.Position.y) <= 1.6f;
                // Whirlwinding or planted orcs claim their own position; the others claim their
                // slot station.
                contact.Position = holdingWhirlwind || contact.Planted ? owner.Position : OrcContactPoint(contact.Target, contact.Slot);
                InsertOrcContact(contact);
            }
            // Removal waits until after the loop because a dictionary cannot change while it is
            // being enumerated.
            foreach (int key in staleOrcContacts) orcContacts.Remove(key);
        }
        /// <summary>
        /// Staying in the same cell only widens the bucket's Min and Max; the bounds never shrink
        /// here. Moving to a new cell takes the enemy out of its old bucket.
        /// </summary>
        private void UpdateOrcBodyCell(EnemyState enemy)
        {
            int key = OrcBodyKey(enemy.Position);
            if (orcBodyCells.TryGetValue(enemy.Id, out int previous))
            {
                if (previous == key) { var same = orcBodyGrid[key]; same.Min = Vector3.Min(same.Min, enemy.Position); same.Max = Vector3.Max(same.Max, enemy.Position); return; }
                orcBodyGrid[previous].Bodies.Remove(enemy);
            }
            if (!orcBodyGrid.TryGetValue(key, out OrcBodyBucket bucket)) { bucket = new OrcBodyBucket(); orcBodyGrid.Add(key, bucket); }
            bucket.Add(enemy);
            orcBodyCells[enemy.Id] = key;
        }
        private static float OrcBucketDistance(Vector3 point, OrcBodyBucket bucket) =>
            OrcBoundsDistance(point, bucket.Min, bucket.Max);
        /// <summary>
        /// Squared flat distance from a point to an XZ box, zero inside it. Example: box x from 0
        /// to 2 and point x = 3 give dx = 1.
        /// </summary>
        private static float OrcBoundsDistance(Vector3 point, Vector3 min, Vector3 max)
        {
            float dx = Mathf.Max(Mathf.Max(min.x - point.x, 0f), point.x - max.x);
            float dz = Mathf.Max(Mathf.Max(min.z - point.z, 0f), point.z - max.z);
            return dx * dx + dz * dz;
        }
        private void InsertOrcContact(OrcContact contact)
        {
            contact.Cell = OrcContactKey(contact.Position);
            if (!orcContactGrid.TryGetValue(contact.Cell, out List<OrcContact> bucket))
            {
                bucket = new List<OrcContact>(8);
                orcContactGrid.Add(contact.Cell, bucket);
            }
            bucket.Add(contact);
        }
        private void ReleaseOrcContact(EnemyState orc)
        {
            if (!orcContacts.TryGetValue(orc.Id, out OrcContact contact)) return;
            if (orcContactGrid.TryGetValue(contact.Cell, out List<OrcContact> bucket)) bucket.Remove(contact);
            orcContacts.Remove(orc.Id);
        }
        /// <summary>
        /// Looks for another living orc's claim within 0.8 flat and 1.6 in height across the 3×3
        /// contact cells. Seeing more than 96 claims counts as claimed.
        /// </summary>
        private bool OrcStationUnclaimed(EnemyState orc, Vector3 point)
        {
            int centerX = Mathf.FloorToInt(point.x / 2f), centerZ = Mathf.FloorToInt(point.z / 2f);
            int visited = 0;
            for (int x = centerX - 1; x <= centerX + 1; x++)
                for (int z = centerZ - 1; z <= centerZ + 1; z++)
                    if (orcContactGrid.TryGetValue(Key(x, z), out List<OrcContact> bucket))
                        foreach (OrcContact other in bucket)
                        {
                            if (++visited > 96) return false;
                            if (!ReferenceEquals(other.Owner, orc) && other.Owner.Alive
                                && Mathf.Abs(other.Position.y - point.y) < 1.6f && FlatSqr(other.Position, point) < 0.8f * 0.8f)
                                return false;
                        }
            return true;
        }
        /// <summary>
        /// Rejects a point within 0.8 of a ground enemy or within Radius + 0.4 of a defender. When
        /// escaping, a move may stay overlapped as long as it gets no closer to each body; overlap
        /// then adds up the depth.
        /// </summary>
        private bool OrcBodyClear(EnemyState orc, Vector3 point, bool escaping, out float overlap)
        {
            overlap = 0f;
            int visited = 0;
            int centerX = Mathf.FloorToInt(point.x / 1.6f), centerZ = Mathf.FloorToInt(point.z / 1.6f);
            for (int x = centerX - 1; x <= centerX + 1; x++)
                for (int z = centerZ - 1; z <= centerZ + 1; z++)
                    if (orcBodyGrid.TryGetValue(Key(x, z), out OrcBodyBucket bucket) && bucket.Bodies.Count > 0)
                    {
                        float currentDistance = OrcBucketDistance(orc.Position, bucket);
                        float candidateDistance = OrcBucketDistance(point, bucket);
                        // The bucket's bounding box rules out whole cells before bodies are
                        // checked one by one.
                        if (candidateDistance >= 0.8f * 0.8f || point.y > bucket.Max.y + 1.6f || point.y < bucket.Min.y - 1.6f) continue;
                        if (visited + bucket.Bodies.Count > 96)
                        {
                            // A dense cell larger than this step's budget cannot be classified exactly.
                            // Ordinary passing stops; misplaced creatures may escape only if the
                            // conservative whole-cell AABB bound is no closer than the current position.
                            if (!escaping || candidateDistance <= currentDistance + 1e-6f) return false;
                            overlap += 0.8f - Mathf.Sqrt(candidateDistance);
                            continue;
                        }
                        foreach (EnemyState other in bucket.Bodies)
                        {
                            ++visited;
                            if (ReferenceEquals(other, orc) || !other.Alive || other.Flying || other.Burrowed
                                || Mathf.Abs(other.Position.y - point.y) > 1.6f) continue;
                            float candidate = FlatSqr(point, other.Position), current = FlatSqr(orc.Position, other.Position);
                            if (candidate >= 0.8f * 0.8f) continue;
                            if (!escaping || candidate <= current + 1e-6f) return false;
                            overlap += 0.8f - Mathf.Sqrt(candidate);
                        }
                    }
            // The defender pass gets its own budget of 96 and looks across 5×5 cells.
            visited = 0;
            for (int x = centerX - 2; x <= centerX + 2; x++)
                for (int z = centerZ - 2; z <= centerZ + 2; z++)
                    if (orcFriendlyGrid.TryGetValue(Key(x, z), out OrcFriendlyBucket friends) && friends.Bodies.Count > 0)
                    {
                        // The bucket's Gap is the radius used for the whole-bucket check.
                        float limit = friends.Gap * friends.Gap;
                        float currentDistance = OrcBoundsDistance(orc.Position, friends.Min, friends.Max);
                        float candidateDistance = OrcBoundsDistance(point, friends.Min, friends.Max);
                        if (candidateDistance >= limit || point.y > friends.Max.y + 1.6f || point.y < friends.Min.y - 1.6f) continue;
                        if (visited + friends.Bodies.Count > 96)
                        {
                            if (!escaping || candidateDistance <= currentDistance + 1e-6f) return false;
                            overlap += friends.Gap - Mathf.Sqrt(candidateDistance);
                            continue;
                        }
                        foreach (FriendlyBody body in friends.Bodies)
                        {
                            ++visited;
                            if (!body.Member.Alive || Mathf.Abs(body.Member.Position.y - point.y) > 1.6f) continue;
                            float limitRadius = body.Radius + 0.4f;
                            float candidate = FlatSqr(point, body.Member.Position), current = FlatSqr(orc.Position, body.Member.Position);
                            if (candidate >= limitRadius * limitRadius) continue;
                            if (!escaping || candidate <= current + 1e-6f) return false;
                            overlap += limitRadius - Mathf.Sqrt(candidate);
                        }
                    }
            return true;
        }
    }
}
