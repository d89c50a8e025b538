/*
 * Resolves a squad member's special ability in combat. ResolveAbility checks from the squad's kind
 * whether a cast can go ahead and works out a per-member damage value. It then either applies the
 * effect inline (shields, heals, mines, areas) or hands off to helpers that move the member,
 * strike enemies in a strip, or queue delayed siege rounds and hunter bolts. The same class keeps
 * timed shield layers, which ExpireShield strips once their time passes, and burn
 * damage-over-time: ApplyBurn sets it, TickBurns applies it in half-second steps and ClearBurn
 * resets it. Helpers fill shared buffers (shatterTargets, nearby, attackTargets) through Collect
 * and iterate each one right after filling it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Returns false when the cast did not happen, so the caller can treat the ability as not
        /// used; on success it sets EventMessage. Kinds without a case fall through with only the
        /// generic effect and message.
        /// </summary>
        private bool ResolveAbility(DefenderState d, MemberCombatState m, EnemyState target)
        {
            // Only these kinds can cast with no enemy: their branches work from the member's own
            // position, or from a road point for the Sapper. Every other branch dereferences
            // target.
            if (target == null && d.Squad.Kind != UnitKind.ShieldInfantry && d.Squad.Kind != UnitKind.DwarfEngineer
                && d.Squad.Kind != UnitKind.Paladin && d.Squad.Kind != UnitKind.SunTemplar && d.Squad.Kind != UnitKind.Sapper
                && d.Squad.Kind != UnitKind.DawnKnight && d.Squad.Kind != UnitKind.BattleCleric && d.Squad.Kind != UnitKind.IronrootAncient
                && d.Squad.Kind != UnitKind.Dawnwarden)
                return false;
            // Scouts flank only ground targets, so flying or missing targets cancel the cast.
            if (d.Squad.Kind == UnitKind.ScoutBrigade && (target == null || target.Flying))
                return false;
            UnitDef def = CouncilModel.Definitions[(int)d.Squad.Kind];
            // Per-member share of squad damage. For example, Damage 30, DamageScale 1 and 3
            // members give 10. A melee multiplier of 0.8 is raised to 1 by Max, so it never lowers
            // damage, while 1.5 gives 15.
            float normalDamage = def.Damage * d.DamageScale / d.Members.Length * (def.IsMelee ? Mathf.Max(1f, d.Bonuses.MeleeDamageMultiplier) : 1f);
            // The spot for the generic burst at the end. Target-free casts use the caster's
            // position.
            Vector3 center = target == null ? m.Position : target.Position;
            Color color = Amber;

            switch (d.Squad.Kind)
            {
                case UnitKind.ShieldInfantry:
                    // Raises the shieldwall layer to at least half max health and adds only the
                    // difference to ShieldHealth, so recasting never stacks. With max 100 and an
                    // existing wall of 30, the wall becomes 50 and the shield gains 20; a wall of
                    // 60 stays 60 and the shield gains 0.
                    float wall = Mathf.Max(m.ShieldwallHealth, m.MaxHealth * 0.5f);
                    m.ShieldHealth += wall - m.ShieldwallHealth;
                    m.ShieldwallHealth = wall;
                    m.ShieldUntil = Elapsed + 4f;
                    break;
                case UnitKind.Oathblade:
                    SwordLunge(d, m, target, normalDamage * 2.8f);
                    break;
                case UnitKind.DawnKnight:
                    // Heals with 20% of this member's max health, empowers the caster for 5 s and
                    // draws its own ring, so it is excluded from the generic burst below.
                    HealFormation(d, m.MaxHealth * 0.20f, 7f, true); m.HolyEmpowerUntil = Elapsed + 5f; center = m.Position;
                    AddEffect(center, center, Amber, .9f, 7f, 1, false, -1, default, 1, (int)d.Squad.Kind);
                    break;
                case UnitKind.BattleCleric:
                    HealFormation(d, normalDamage * 3.5f, 7f, true); center = m.Position;
                    AddEffect(center, center, new Color(0.65f, 0.95f, 0.58f), .9f, 7f, 1, false, -1, default, 1, (int)d.Squad.Kind);
                    break;
                case UnitKind.Pikeman:
                    PikeThrust(d, m, target, normalDamage * 2.2f);
                    break;
                case UnitKind.ScoutBrigade:
                    if (!ScoutFlank(d, m, target, normalDamage * 2f))
                        return false;
                    break;
                case UnitKind.DwarfGyrocopter:
                    // Against a flying target the gyrocopter asks GyroAttackTarget for another
                    // target and fails if there is none. It also fails if it is not facing the
                    // target or the siege queue refuses the shots.
                    if (target.Flying)
                    {
                        target = GyroAttackTarget(d, m, true);
                        if (target == null)
                            return false;
                    }
                    if (!GyroFacesTarget(m, target) || !QueueSiege(d, m, target, normalDamage * 2.4f, true))
                        return false;
                    break;
                case UnitKind.Ranger:
                    if (!QueueRangerVolley(d, m, target, normalDamage))
                        return false;
                    break;
                case UnitKind.BombardCannon:
                    if (!QueueSiege(d, m, target, normalDamage * 3f, true))
                        return false;
                    break;
                case UnitKind.FrostMage:
                    color = Ice;
                    // From star 2 on, even cast counts give the wider variant: radius 5.2 or 6.2
                    // (star 3), with 0.25× or 0.3× damage per hit. Otherwise it is a 4.2-radius
                    // area at 1.7×. The message at the end repeats this test to name the variant.
                    if (d.Squad.Star >= 2 && m.Casts % 2 == 0)
                    {
                        // Snaps the area to the ground, just above it, so it is not placed at the
                        // target's body height.
                        center.y = map.GroundHeight(center) + 0.04f;
                        QueueArea(d, m, center, d.Squad.Star == 3 ? 6.2f : 5.2f, normalDamage * (d.Squad.Star == 3 ? 0.3f : 0.25f), 0f, Elapsed + 0.5f, 0.5f, 8, 0.8f, d.Squad.Star == 3 ? 0.7f : 0.65f);
                    }
                    else
                        QueueArea(d, m, center, 4.2f, normalDamage * 1.7f, 1f, Elapsed + 0.5f, 0f, 1, 3.5f, 0.35f);
                    AddEffect(m.Position + Vector3.up * 1.2f, center + Vector3.up * 0.5f, Ice, 0.5f, 0.3f, 0, false, -1, default, 1, (int)d.Squad.Kind);
                    break;
                case UnitKind.DwarfEngineer:
                    foreach (DefenderState nearbyDefender in Defenders)
                    {
                        // 64 is 8 squared, so this reaches squads within 8 flat units. Dead squads
                        // are measured from their Anchor, and their living members can still be
                        // shielded. Siege squads are also healed by 28% of the engineer squad's
                        // max health split per member.
                        if (FlatSqr(nearbyDefender.Alive ? nearbyDefender.Position : nearbyDefender.Anchor, m.Position) > 64f) continue;
                        if (IsSiege(nearbyDefender.Squad.Kind)) HealFrom(d, nearbyDefender, d.MaxHealth * 0.28f / d.Members.Length, true);
                        foreach (MemberCombatState member in nearbyDefender.Members)
                        {
                            if (!member.Alive || member.FrozenForWave) continue;
                            // Stale layers are stripped first. Otherwise a lapsed OverclockShield
                            // would shrink the top-up below and stay inside ShieldHealth.
                            ExpireShield(member);
                            // Same top-up rule as the shieldwall: at least 12% of max health for 6
                            // s, adding only the increase.
                            float shield = Mathf.Max(member.OverclockShield, member.MaxHealth * .12f);
                            member.ShieldHealth += shield - member.OverclockShield;
                            member.OverclockShield = shield;
                            member.OverclockUntil = Elapsed + 6f;
                        }
                        if (nearbyDefender.Alive)
                            AddEffect(m.Position + Vector3.up, nearbyDefender.Position + Vector3.up, Amber, 0.65f, 0.3f, 0, false, -1, default, 1, (int)d.Squad.Kind);
                    }
                    break;
                case UnitKind.Paladin:
                    HealFormation(d, m.MaxHealth * .15f, 7f, true);
                    foreach (DefenderState nearbyDefender in Defenders)
                    {
                        // Range is 7 units (49 = 7²), measured strictly from the Paladin squad's
                        // position, not the casting member's, and only to living squads.
                        if (!nearbyDefender.Alive || FlatSqr(nearbyDefender.Position, d.Position) >= 49f) continue;
                        foreach (MemberCombatState member in nearbyDefender.Members)
                        {
                            if (!member.Alive || member.FrozenForWave) continue;
                            ExpireShield(member);
                            float bulwark = Mathf.Max(member.ShieldwallHealth, member.MaxHealth * .15f);
                            member.ShieldHealth += bulwark - member.ShieldwallHealth;
                            member.ShieldwallHealth = bulwark;
                            // Keeps the later expiry, so a longer shieldwall already running is
                            // not cut short.
                            member.ShieldUntil = Mathf.Max(member.ShieldUntil, Elapsed + 4f);
                        }
                    }
                    break;
                case UnitKind.Arbalest:
                    // A single direct hit at 4.5× damage on the current target.
                    Hit(target, normalDamage * 4.5f, d, m, false, true, true, 1f);
                    break;
                case UnitKind.Alchemist:
                    color = Corrosion;
                    // Removes this member's earlier Alchemist areas before placing a new one, so
                    // each member keeps at most one. Walking backward keeps RemoveAt from skipping
                    // entries.
                    for (int i = Areas.Count - 1; i >= 0; --i)
                        if (Areas[i].SourceKind == (int)d.Squad.Kind && Areas[i].OwnerMember == m.Id)
                            Areas.RemoveAt(i);
                    center.y = map.GroundHeight(center) + 0.04f;
                    // A lingering 3.3-radius pool at 0.4× damage per hit, starting 0.6 s from now.
                    QueueArea(d, m, center, 3.3f, normalDamage * 0.4f, 0f, Elapsed + 0.6f, 0.6f, 6, 0f, 0.35f);
                    AddEffect(center, center, Corrosion, 3.6f, 3.3f, 1, false, -1, default, 1, (int)d.Squad.Kind);
                    break;
                case UnitKind.MortarBattery:
                    if (!QueueSiege(d, m, target, normalDamage * 2.1f, true))
                        return false;
                    break;
                case UnitKind.WindrunnerSentinel:
                    // Hits up to 10 enemies within 3.8 of the target at 2.6×.
                    ArrowTorrent(d, m, center, normalDamage * 2.6f, 3.8f, 10, true);
                    break;
                case UnitKind.Geomancer:
                    // Flat aim line from caster to target. A near-zero vector falls back to world
                    // forward so Normalize has a direction.
                    Vector3 direction = center - m.Position;
                    direction.y = 0f;
                    if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
                    direction.Normalize();
                    for (int i = 0; i < 3; ++i)
                    {
                        // Three impacts along the line at offsets −2.2, 0 and +2.2 from the
                        // target. They land 0.15, 0.40 and 0.65 s from now, each scaled by the
                        // splash bonus.
                        Vector3 impact = center + direction * ((i - 1) * 2.2f);
                        impact.y = map.GroundHeight(impact) + 0.04f;
                        QueueArea(d, m, impact, 2.8f * d.Bonuses.SplashMultiplier, normalDamage * 0.7f, 1.2f,
                            Elapsed + 0.15f + i * 0.25f, 0f, 1, 0f, 0.35f);
                    }
                    break;
                case UnitKind.WyrmBane:
                    // Queues a 6× bolt against HunterPrey targets and 4× otherwise.
                    if (!QueueHunterBolt(d, m, target, normalDamage * (HunterPrey(target) ? 6 : 4), true))
                        return false;
                    break;
                case UnitKind.AetherColossus:
                    // Returns at once, so this kind never gets the generic burst or an
                    // EventMessage from here.
                    return QueueAetherShot(d, m, target, normalDamage * 2.8f, true);
                case UnitKind.Ironbound:
                    if (!CastIronbound(d, m, target, normalDamage)) return false;
                    break;
                case UnitKind.Dawnwarden:
                    if (!CastDawnwarden(d, m)) return false;
                    break;
                case UnitKind.IronrootAncient:
                    if (!CastIronrootBastion(d, m)) return false;
                    break;
                case UnitKind.TempestArchon:
                    if (!CastTempestStorm(d, m, target, normalDamage)) return false;
                    break;
                case UnitKind.SunTemplar:
                    // Damages in 4.5 around the caster at 2.4×, then heals the formation by 20% of
                    // squad max health divided per member.
                    DamageArea(d, m, m.Position, 4.5f, normalDamage * 2.4f, false, 0f, 0f); HealFormation(d, d.MaxHealth * 0.2f / d.Members.Length, 6f, true);
                    break;
                case UnitKind.Sapper:
                    // At most 128 mines exist; at the cap the oldest (index 0) goes before the new
                    // one is added. With no target the mine sits on the closest road point.
                    if (Mines.Count >= 128) Mines.RemoveAt(0);
                    Vector3 minePoint = target == null ? ClosestRoadPoint(m.Position) : target.Position;
                    Mines.Add(new BlastMine { Id = nextMineId++, OwnerSquad = d.Squad.Id, Position = minePoint, Radius = 3.8f, Damage = normalDamage * 4f, CreatedAt = Elapsed });
                    center = minePoint;
                    break;
            }
            // Kinds left out here either draw their own visuals or rely on queued rounds and
            // areas, so they get no generic burst.
            if (d.Squad.Kind != UnitKind.FrostMage && d.Squad.Kind != UnitKind.Alchemist && d.Squad.Kind != UnitKind.Geomancer
                && d.Squad.Kind != UnitKind.MortarBattery && d.Squad.Kind != UnitKind.BombardCannon && d.Squad.Kind != UnitKind.WindrunnerSentinel &&  d.Squad.Kind != UnitKind.DawnKnight
                && d.Squad.Kind != UnitKind.BattleCleric && d.Squad.Kind != UnitKind.DwarfGyrocopter
                && d.Squad.Kind != UnitKind.WyrmBane && d.Squad.Kind != UnitKind.Ranger
                && d.Squad.Kind != UnitKind.IronrootAncient && d.Squad.Kind != UnitKind.TempestArchon
                && d.Squad.Kind != UnitKind.Ironbound && d.Squad.Kind != UnitKind.Dawnwarden)
                AddEffect(center, center, color, .85f, 1.25f, 1, false, -1, default, 1, (int)d.Squad.Kind, false, 1f, 0, d.Squad.Star);
            // Uses the same even-cast test as the FrostMage branch so the message names the
            // variant actually cast.
            EventMessage = def.Name + " — " + (d.Squad.Kind == UnitKind.FrostMage && d.Squad.Star >= 2 && m.Casts % 2 == 0 ? "Blizzard" : def.AbilityName);
            return true;
        }

        /// <summary>
        /// Strikes up to cap enemies inside radius, in Collect's order, skipping any the squad
        /// cannot hit. Flying enemies take 1.35×. The final ring is drawn even when nothing was
        /// hit.
        /// </summary>
        private void ArrowTorrent(DefenderState d, MemberCombatState m, Vector3 aim, float damage, float radius, int cap, bool ability = false)
        {
            Collect(aim, radius, shatterTargets);
            int hit = 0;
            foreach (EnemyState enemy in shatterTargets)
            {
                if (!CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], enemy)) continue;
                AddEffect(m.Position + Vector3.up * 1.3f, enemy.Position + Vector3.up * 0.7f, Ice, 0.35f, 0.13f, 0, false, -1, default, 1, (int)d.Squad.Kind, ability);
                Hit(enemy, damage * (enemy.Flying ? 1.35f : 1f), d, m, false, true, true);
                if (++hit >= cap) break;
            }
            AddEffect(aim, aim, Ice, 0.65f, radius, 1, false, -1, default, 1, (int)d.Squad.Kind, ability);
        }

        /// <summary>
        /// Returns the nearest enemy that is neither flying nor burrowed, by flat squared distance
        /// from position, or null when there is none.
        /// </summary>
        private EnemyState SelectGroundTarget(DefenderState d, Vector3 position, float radius)
        {
            Collect(position, radius, nearby);
            EnemyState selected = null;
            float best = float.MaxValue;
            foreach (EnemyState enemy in nearby)
            {
                if (enemy.Flying || enemy.Burrowed) continue;
                float distance = FlatSqr(position, enemy.Position);
                if (distance < best) { best = distance; selected = enemy; }
            }
            return selected;
        }

        /// <summary>
        /// Hits a straight strip from the member toward the target: from 0.3 behind to 4.2 ahead,
        /// 0.85 to either side, within 1.6 height. Large enemies take 1.75× and, if they survive,
        /// get 0.65 s of control. Target must not be null.
        /// </summary>
        private void PikeThrust(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            Vector3 lane = target.Position - m.Position; lane.y = 0f; lane = lane.normalized;
            Collect(m.Position, 4.2f, attackTargets);
            foreach (EnemyState enemy in attackTargets)
            {
                if (enemy.Flying || enemy.Burrowed || Mathf.Abs(enemy.Position.y - m.Position.y) > 1.6f) continue;
                Vector3 offset = enemy.Position - m.Position; offset.y = 0f;
                float along = Vector3.Dot(offset, lane);
                // along is the distance down the lane; the squared term is the sideways distance
                // from the lane line.
                if (along < -0.3f || along > 4.2f || (offset - lane * along).sqrMagnitude > 0.85f * 0.85f) continue;
                Hit(enemy, damage * (LargeEnemy(enemy) ? 1.75f : 1f), d, m, false, true, true);
                if (enemy.Alive && LargeEnemy(enemy)) ApplyControl(enemy, 0.65f, 0f);
            }
            AddEffect(m.Position + Vector3.up, m.Position + lane * 4.2f + Vector3.up, Amber, 0.6f, .85f, 0, false, -1, default, 1, (int)d.Squad.Kind);
        }

        /// <summary>
        /// Moves the scout to one side of the target. Even and odd member indices take opposite
        /// sides, so pairs split around it. It returns false only when the target is almost on top
        /// of the scout.
        /// </summary>
        private bool ScoutFlank(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            Vector3 start = m.Position;
            Vector3 toTarget = target.Position - start; toTarget.y = 0f; if (toTarget.sqrMagnitude < 0.01f) return false;
            toTarget.Normalize();
            // Perpendicular to the aim. Facing (0,0,1) gives (1,0,0) for even indices and (−1,0,0)
            // for odd.
            Vector3 side = new Vector3(toTarget.z, 0f, -toTarget.x) * (m.Index % 2 == 0 ? 1 : -1);
            // Aims 1.8 past the target's side and limits the move to 4 units.
            Vector3 requested = target.Position + side * 1.8f - start; requested.y = 0f; requested = Vector3.ClampMagnitude(requested, 4f);
            Vector3 reached = start;
            // Walks the path in 8 equal steps and stops before any step that rises or falls more
            // than 0.55 or leaves the squad's leash radius. reached is the last good point.
            for (int i = 1; i <= 8; ++i)
            {
                Vector3 sample = start + requested * (i / 8f);
                float ground = map.GroundHeight(sample);
                if (Mathf.Abs(ground - reached.y) > 0.55f || FlatSqr(sample, d.Anchor) > LeashRadius(d.Squad.Kind) * LeashRadius(d.Squad.Kind)) break;
                sample.y = ground + 0.02f; reached = sample;
            }
            m.LungeFrom = start; m.LungeTo = reached; m.LungeUntil = Elapsed + .42f;
            m.Position = m.BodyPosition = reached; m.Displacement = Vector3.zero;
            m.Facing = Mathf.Atan2(target.Position.x - reached.x, target.Position.z - reached.z) * Mathf.Rad2Deg;
            // Strikes only if the scout ended within 4 flat units (16 = 4²) and 1.6 height of the
            // target.
            if (FlatSqr(reached, target.Position) <= 16f && Mathf.Abs(reached.y - target.Position.y) <= 1.6f)
                Hit(target, damage, d, m, false, true, true);
            AddEffect(start + Vector3.up, reached + Vector3.up, Ice, .42f, 1.1f, 0, false, -1, default, 1, (int)d.Squad.Kind);
            return true;
        }

        /// <summary>
        /// Dashes up to 4 units toward the target in 0.5 steps. It stops at the leash, at a spot
        /// where placement fails, or at a height jump above 0.65. It then strikes ground enemies in
        /// a 6-long, 1.15-wide strip measured from the starting point.
        /// </summary>
        private void SwordLunge(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            Vector3 start = m.Position;
            Vector3 direction = target.Position - start; direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) direction = Quaternion.Euler(0f, m.Facing, 0f) * Vector3.forward;
            direction.Normalize();
            Vector3 reached = start;
            for (float distance = 0.5f; distance <= 4f; distance += 0.5f)
            {
                Vector3 sample = start + direction * distance;
                if (FlatDistance(sample, d.Anchor) > LeashRadius(d.Squad.Kind) || !map.TryPlacement(sample, d.Squad.Kind, out Vector3 placed, out _, 1)
                    || Mathf.Abs(placed.y - reached.y) > 0.65f) break;
                reached = placed;
            }
            m.LungeFrom = start; m.LungeTo = reached; m.LungeUntil = Elapsed + 0.28f;
            m.BodyPosition = reached; m.Displacement = Vector3.zero; m.Facing = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            m.Position = reached;
            // The strip's far corners lie about 3.21 from its midpoint (√(3² + 1.15²)), inside
            // this 4.15 radius, so the buffer covers the whole strip.
            Collect(start + direction * 3f, 2.2f + 1.95f, attackTargets);
            foreach (EnemyState enemy in attackTargets)
            {
                if (enemy.Flying || enemy.Burrowed || !enemy.Alive) continue;
                Vector3 offset = enemy.Position - start;
                float along = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), direction);
                Vector3 across = offset - direction * along; across.y = 0f;
                if (along < 0f || along > 6f || across.sqrMagnitude > 1.15f * 1.15f || Mathf.Abs(offset.y) > 1.6f) continue;
                Hit(enemy, damage, d, m, false, true, true);
            }
            AddEffect(start + Vector3.up * 0.7f, start + direction * 6f + Vector3.up * 0.7f, Amber, 0.28f, 1.15f, 0, false, -1, default, 1, (int)d.Squad.Kind);
        }

        /// <summary>
        /// Charges toward a reachable ground target. funnel is the length of clear, placeable
        /// ground, up to 7. The body moves only as far as 5 units and the leash allow, but the hit
        /// strip spans the full funnel. Returns false if the target is invalid or the first 0.5
        /// step is blocked.
        /// </summary>
        private bool RoyalCharge(DefenderState d, MemberCombatState m, EnemyState target, float damage)
        {
            if (target == null || !CanHit(CouncilModel.Definitions[(int)d.Squad.Kind], target) || target.Flying || Mathf.Abs(target.Position.y - m.Position.y) > 1.6f) return false;
            Vector3 start = m.Position;
            Vector3 direction = target.Position - start; direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) direction = Quaternion.Euler(0f, m.Facing, 0f) * Vector3.forward;
            direction.Normalize();
            Vector3 reached = start, funnelEnd = start;
            float funnel = 0f;
            for (float distance = 0.5f; distance <= 7f; distance += 0.5f)
            {
                Vector3 sample = start + direction * distance;
                if (!map.TryPlacement(sample, d.Squad.Kind, out Vector3 placed, out _, 1) || Mathf.Abs(placed.y - funnelEnd.y) > 0.65f) break;
                funnel = distance;
                funnelEnd = placed;
                // Samples beyond 5 or outside the leash still lengthen the funnel but do not move
                // the body.
                if (distance <= 5f && FlatDistance(sample, d.Anchor) <= LeashRadius(d.Squad.Kind)) reached = placed;
            }
            if (funnel <= 0f) return false;
            m.LungeFrom = start; m.LungeTo = reached; m.LungeUntil = Elapsed + 0.4f;
            m.Position = m.BodyPosition = reached; m.Displacement = Vector3.zero;
            FaceSoldier(m, start + direction * 7f, 0.05f);
            // Centred on the strip's midpoint with its half-length plus the 1.15 width, so the
            // whole funnel is covered.
            Collect(start + direction * (funnel * 0.5f), funnel * 0.5f + 1.15f, attackTargets);
            foreach (EnemyState enemy in attackTargets)
            {
                if (!enemy.Alive || enemy.Flying || enemy.Burrowed) continue;
                Vector3 offset = enemy.Position - start;
                float along = Vector3.Dot(new Vector3(offset.x, 0f, offset.z), direction);
                Vector3 across = offset - direction * along; across.y = 0f;
                if (along < 0f || along > funnel || across.sqrMagnitude > 1.15f * 1.15f || Mathf.Abs(offset.y) > 1.6f) continue;
                // Control (0.7 s) goes only to enemies that Hit reported and that are still alive.
                if (Hit(enemy, damage, d, m, false, true, true) && enemy.Alive) ApplyControl(enemy, 0.7f, 0f);
            }
            AddEffect(start + Vector3.up * .9f, start + direction * funnel + Vector3.up * .9f, Amber, 0.4f, 1.15f, 0, false, -1, default, 1, (int)d.Squad.Kind);
            return true;
        }

        /// <summary>
        /// Removes each timed shield layer once its end time has passed and zeroes its bookkeeping.
        /// A time of 0 means inactive. The subtraction is clamped because damage may already have
        /// used up part of the layer.
        /// </summary>
        private void ExpireShield(MemberCombatState m)
        {
            if (m.OverclockUntil > 0f && m.OverclockUntil <= Elapsed)
            {
                m.ShieldHealth = Mathf.Max(0f, m.ShieldHealth - m.OverclockShield);
                m.OverclockShield = 0f; m.OverclockUntil = 0f;
            }
            if (m.ShieldUntil > 0f && m.ShieldUntil <= Elapsed)
            {
                m.ShieldHealth = Mathf.Max(0f, m.ShieldHealth - m.ShieldwallHealth);
                m.ShieldwallHealth = 0f; m.ShieldUntil = 0f;
            }
        }

        /// <summary>
        /// An enemy can be targeted when alive and not burrowed; flying ones need a definition that
        /// can target air.
        /// </summary>
        private bool CanHit(UnitDef def, EnemyState e) => e.Alive && !e.Burrowed && (!e.Flying || def.CanTargetAir);

        /// <summary>
        /// A burn at least as strong as the active one replaces it and resets its 3 s duration; a
        /// weaker one is ignored. For example, while 5 per tick is active, 4 is dropped and 6 takes
        /// over. A fresh burn ticks first after 0.5 s, while a refresh keeps the existing tick
        /// schedule.
        /// </summary>
        private void ApplyBurn(EnemyState enemy, float tickDamage, DefenderState source, MemberCombatState member)
        {
            if (!enemy.Alive || tickDamage <= 0f) return;
            bool active = enemy.BurnDamage > 0f && enemy.BurnUntil >= Elapsed;
            if (active && tickDamage + 0.0001f < enemy.BurnDamage) return;
            if (!active) enemy.BurnNextTick = Elapsed + 0.5f;
            enemy.BurnDamage = tickDamage;
            enemy.BurnUntil = Elapsed + 3f;
            enemy.BurnOwnerSquad = source.Squad.Id;
            enemy.BurnOwnerMember = member.Id;
            enemy.BurnSource = source; enemy.BurnMember = member;
        }

        private static void ClearBurn(EnemyState enemy)
        {
            // Resets every burn field so TickBurns skips the enemy (BurnDamage 0) and no squad or
            // member stays referenced.
            enemy.BurnUntil = enemy.BurnNextTick = enemy.BurnDamage = 0f;
            enemy.BurnOwnerSquad = enemy.BurnOwnerMember = -1;
            enemy.BurnSource = null; enemy.BurnMember = null;
        }

        /// <summary>
        /// Runs only for a non-replica simulation that is running in the combat phase. The while
        /// loop catches up on every tick that fell due, so long frames lose none. An unrefreshed
        /// burn ticks at +0.5 … +3.0, six times, and is cleared once the next tick passes
        /// BurnUntil.
        /// </summary>
        private void TickBurns()
        {
            if (replica || !Running || council.Phase != Phase.Combat) return;
            for (int i = 0; i < Enemies.Count; ++i)
            {
                EnemyState enemy = Enemies[i];
                if (enemy.BurnDamage <= 0f) continue;
                if (!enemy.Alive) { ClearBurn(enemy); continue; }
                DefenderState source = enemy.BurnSource; MemberCombatState member = enemy.BurnMember;
                // A burn whose source squad or member reference is gone is dropped rather than
                // ticked.
                if (source == null || member == null) { ClearBurn(enemy); continue; }
                while (enemy.Alive && enemy.BurnNextTick <= Elapsed + 0.0001f && enemy.BurnNextTick <= enemy.BurnUntil + 0.0001f)
                {
                    // Each tick counts as magic damage against the enemy's defense and is scaled
                    // by its weak point.
                    float tick = enemy.BurnDamage * CombatMatchups.DamageMultiplier(DamageSchool.Magic, CombatMatchups.EnemyDefense(enemy.Kind), 0f, 0f)
                        * WeakpointMultiplier(enemy);
                    enemy.BurnNextTick += 0.5f;
                    // Credits only the health actually removed, so overkill does not inflate wave
                    // stats.
                    WaveStats(source).Damage += Mathf.Min(enemy.Health, tick);
                    InterruptTrollRegeneration(enemy, Mathf.Min(enemy.Health, tick));
                    if (tick > 0f) RevealShadowAssassin(enemy);
                    enemy.Health = Mathf.Max(0f, enemy.Health - tick);
                    if (!enemy.Alive)
                    {
                        // A kill from a burn runs with ability effects marked as Alchemist. The
                        // try/finally puts the previous flags back even if the death handling
                        // throws.
                        bool oldProcEffects = abilityEffects; int oldKind = abilitySourceKind;
                        abilityEffects = true; abilitySourceKind = (int)UnitKind.Alchemist;
                        try { CompleteEnemyDeath(enemy, tick, tick, source, member, false, false, member.Position); }
                        finally { abilityEffects = oldProcEffects; abilitySourceKind = oldKind; }
                    }
                }
                if (enemy.BurnNextTick > enemy.BurnUntil + 0.0001f) ClearBurn(enemy);
            }
        }

        /// <summary>
        /// Flat distance divided by 14, clamped to 0.55–0.85 s. 7 units gives 0.5, raised to 0.55;
        /// 10 units gives about 0.71.
        /// </summary>
        public static float SapperFlightTime(Vector3 from, Vector3 to) => Mathf.Clamp(FlatDistance(from, to) / 14f, 0.55f, .85f);
        /// <summary>
        /// Gyrocopter uses /22 clamped to 0.45–0.85, mortar /16 clamped to 0.65–1.3, and others /24
        /// clamped to 0.3–0.8. A mortar at 16 units takes 1.0 s.
        /// </summary>
        public static float SiegeFlightTime(UnitKind kind, Vector3 from, Vector3 to) => kind == UnitKind.DwarfGyrocopter ? Mathf.Clamp(FlatDistance(from, to) / 22f, 0.45f, .85f)
            : kind == UnitKind.MortarBattery ? Mathf.Clamp(FlatDistance(from, to) / 16f, 0.65f, 1.3f) : Mathf.Clamp(FlatDistance(from, to) / 24f, 0.3f, 0.8f);
        /// <summary>
        /// Mortar and gyrocopter split damage over 3 rounds; other kinds fire one. Refuses when the
        /// target is null or the pending rounds would pass 2048. Every round aims at the target's
        /// position at queue time.
        /// </summary>
        private bool QueueSiege(DefenderState source, MemberCombatState member, EnemyState target, float damage, bool ability = false)
        {
            bool mortar = source.Squad.Kind == UnitKind.MortarBattery, gyro = source.Squad.Kind == UnitKind.DwarfGyrocopter;
            int shots = mortar || gyro ? 3 : 1;
            if (target == null || siegeRounds.Count + shots > 2048) return false;
            UnitDef def = CouncilModel.Definitions[(int)source.Squad.Kind];
            SiegeVolley volley = new SiegeVolley { Source = source, Member = member, Ability = ability };
            // Ability splash ignores the definition's radius. A mortar ability gets 3.3 × splash
            // bonus × 1.3 at star 3; with a bonus of 1 that is 4.29.
            float radius = (gyro ? 2.8f : ability ? (mortar ? 3.3f : 3.6f) : def.SplashRadius) * source.Bonuses.SplashMultiplier * (source.Squad.Star == 3 ? 1.3f : 1f);
            for (int i = 0; i < shots; ++i)
                siegeRounds.Add(new SiegeRound { Volley = volley, TargetEnemy = target.Id, Sequence = i, Landing = target.Position,
                    ReleaseAt = Elapsed + (mortar ? 0.2f + i * .32f : gyro ? 0.1f + i * 0.2f : .18f), Damage = damage / shots, Radius = radius });
            // Keeps the later attack end, so the member is held busy at least this long without
            // shortening a longer action.
            member.AttackUntil = Mathf.Max(member.AttackUntil, Elapsed + (mortar ? 1.1f : 0.5f));
            return true;
        }

        /// <summary>
        /// Queues a delayed bolt at a living target. Abilities release after 0.35 s and hold the
        /// member 0.65 s; normal shots use 0.22 and 0.45. Refuses once 256 bolts are pending.
        /// </summary>
        private bool QueueHunterBolt(DefenderState source, MemberCombatState member, EnemyState target, float damage, bool ability = false)
        {
            if (target == null || !target.Alive || hunterBolts.Count >= 256) return false;
            hunterBolts.Add(new HunterBolt { Source = source, Member = member, EnemyId = target.Id, Damage = damage, Ability = ability, ReleaseAt = Elapsed + (ability ? 0.35f : 0.22f) });
            member.AttackUntil = Mathf.Max(member.AttackUntil, Elapsed + (ability ? 0.65f : 0.45f));
            return true;
        }
    }
}
