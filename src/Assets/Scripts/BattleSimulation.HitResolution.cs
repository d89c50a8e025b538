/*
 * Advances the simulation's delayed projectiles and resolves the damage they deal. Hunter bolts,
 * siege rounds and sapper bombs each wait in a pending list until their release time. On release
 * they fix a launch point and landing point, and on a later tick they reach their impact time and
 * deal damage. Bolt impacts go straight to Hit, while rounds and bombs go through DamageArea,
 * which calls Hit once for each collected enemy. Hit passes killed enemies to CompleteEnemyDeath,
 * which can chain more Hits. The shared abilityEffects and abilitySourceKind fields are swapped in
 * around bolt and round impacts and restored in finally blocks, so everything below them sees the
 * projectile's ability state.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Each bolt has two phases. While unreleased it waits for ReleaseAt and then spawns a
        /// travelling effect. Once released it steers that effect onto the moving enemy and strikes
        /// when ImpactAt is reached.
        /// </summary>
        void TickHunterBolts()
        {
            // On a replica, when not running, or outside the combat phase, pending bolts are
            // discarded rather than paused, so nothing fires after combat ends.
            if (replica || !Running || council.Phase != Phase.Combat)
            {
                hunterBolts.Clear();
                return;
            }
            // The loop walks backwards so that RemoveAt never shifts an entry that has not been
            // visited yet.
            for (int index = hunterBolts.Count - 1; index >= 0; index--)
            {
                HunterBolt bolt = hunterBolts[index];
                // In either phase, a target that is missing, dead or burrowed cancels the bolt
                // outright, with no damage and no impact effect.
                if (!livingById.TryGetValue(bolt.EnemyId, out EnemyState enemy) ||
                    !enemy.Alive || enemy.Burrowed)
                {
                    hunterBolts.RemoveAt(index);
                    continue;
                }
                if (!bolt.Released)
                {
                    // The shooter's state only matters before release. A bolt already in the air
                    // still lands if its member dies, but mana is then withheld further down.
                    if (!bolt.Member.Alive || bolt.Member.FrozenForWave ||
                        bolt.Member.StunnedUntil > Elapsed)
                    {
                        hunterBolts.RemoveAt(index);
                        continue;
                    }
                    if (Elapsed < bolt.ReleaseAt)
                    {
                        continue;
                    }
                    Vector3 origin = bolt.Member.Position +
                        Vector3.up * 1.5f;
                    Vector3 target = enemy.Position + Vector3.up * 0.8f;
                    // Travel time is the flat distance divided by 32, clamped to the range 0.18 to
                    // 0.65 seconds. For example, 16 units gives 0.5 s, 4 units gives 0.125 s
                    // raised to 0.18 s, and 40 units gives 1.25 s capped at 0.65 s.
                    float travel = Mathf.Clamp(
                        FlatDistance(origin, target) / 32f,
                        .18f,
                        0.65f);
                    AddEffect(origin, target, Amber, travel,
                        bolt.Ability ? 0.34f : 0.25f, abilityEffects: bolt.Ability,
                        sourceKind: (int)UnitKind.HunterLodge);
                    // The last entry in Effects is taken as the effect just added, and its Id is
                    // kept so later ticks can find and retarget it. If Effects is empty, -1 is
                    // stored, which no search will match.
                    bolt.EffectId = Effects.Count > 0
                        ? Effects[Effects.Count - 1].Id : -1;
                    bolt.ImpactAt = Elapsed + travel;
                    bolt.Released = true;
                    // The updated bolt is written back into the list so the next tick sees
                    // Released, EffectId and ImpactAt.
                    hunterBolts[index] = bolt;
                    continue;
                }
                // While the bolt is in flight, the matching effect's endpoint follows the enemy
                // each tick so the visual homes onto a moving target. If the effect is no longer
                // in the list, nothing is updated.
                for (int effectIndex = Effects.Count - 1;
                     effectIndex >= 0; effectIndex--)
                {
                    if (Effects[effectIndex].Id == bolt.EffectId)
                    {
                        BattleEffect liveEffect = Effects[effectIndex];
                        liveEffect.To = enemy.Position + Vector3.up * 0.8f;
                        Effects[effectIndex] = liveEffect;
                        break;
                    }
                }
                if (Elapsed < bolt.ImpactAt)
                {
                    continue;
                }
                // The shared ability flags are replaced only for the duration of Hit, which reads
                // them to pick the damage school, and are then restored in the finally block even
                // if Hit throws.
                bool priorEffects = abilityEffects;
                int priorSource = abilitySourceKind;
                abilityEffects = bolt.Ability;
                abilitySourceKind = (int)UnitKind.HunterLodge;
                // Ability bolts pass a pierce override of 1. Basic bolts pass -1, which makes Hit
                // fall back to the unit definition's ArmorPierce.
                bool hit;
                try
                {
                    // Impact damage is applied as a burst when the bolt lands.
                    hit = Hit(enemy, bolt.Damage, bolt.Source, bolt.Member,
                        false, true, true, bolt.Ability ? 1 : -1);
                }
                finally
                {
                    abilityEffects = priorEffects;
                    abilitySourceKind = priorSource;
                }
                if (hit && bolt.Ability && enemy.Alive)
                {
                    // The weakpoint bonus grows with the star level, which is clamped to the range
                    // 1 to 3: star 1 gives 0.18, star 2 gives 0.22 and star 3 gives 0.26.
                    float weakpoint = .18f +
                        0.04f * (Mathf.Clamp(bolt.Source.Squad.Star, 1, 3) - 1);
                    // An expired bonus is zeroed first so an old larger value cannot resurface. A
                    // stronger active bonus is kept, and the duration is only ever extended, to at
                    // least five seconds from now.
                    if (enemy.WeakpointUntil <= Elapsed)
                    {
                        enemy.WeakpointDamageBonus = 0f;
                    }
                    enemy.WeakpointDamageBonus = Mathf.Max(
                        enemy.WeakpointDamageBonus, weakpoint);
                    enemy.WeakpointUntil = Mathf.Max(
                        enemy.WeakpointUntil, Elapsed + 5f);
                }
                // Only basic bolts that hit grant mana, and only when the shooting member is still
                // alive at impact.
                if (hit && !bolt.Ability && bolt.Member.Alive)
                {
                    GrantBasicMana(bolt.Source, bolt.Member);
                }
                Vector3 center = enemy.Position + Vector3.up * 0.8f;
                // The impact burst is added whether or not Hit succeeded.
                AddEffect(center, center, Amber, 0.5f, .9f, 1,
                    sourceKind: (int)UnitKind.HunterLodge,
                    abilityEffects: bolt.Ability);
                hunterBolts.RemoveAt(index);
            }
        }

        /// <summary>
        /// Siege rounds follow the same release-then-impact pattern as bolts, with per-round muzzle
        /// offsets, target leading, spread and optional minefields. Hunter bolts are ticked first,
        /// so callers advance both lists with one call.
        /// </summary>
        void TickSiegeRounds()
        {
            TickHunterBolts();
            if (replica || !Running || council.Phase != Phase.Combat)
            {
                siegeRounds.Clear();
                return;
            }
            for (int index = siegeRounds.Count - 1; index >= 0; index--)
            {
                SiegeRound shot = siegeRounds[index];
                SiegeVolley volley = shot.Volley;
                MemberCombatState member = volley.Member;
                UnitKind sourceKind = volley.Source.Squad.Kind;
                // mortarMultiplied marks mortar batteries. Only they get a sideways barrel offset
                // per sequence, the landing spread shared with gyrocopters, and the minefields
                // left at star 2 and above.
                bool mortarMultiplied = sourceKind == UnitKind.MortarBattery;
                if (!shot.Released)
                {
                    if (!member.Alive || member.FrozenForWave ||
                        member.StunnedUntil > Elapsed)
                    {
                        siegeRounds.RemoveAt(index);
                        continue;
                    }
                    // The spread delay is the release boundary; never begin
                    // travel before a delayed round actually leaves the barrel.
                    if (Elapsed + 0.0001f < shot.ReleaseAt)
                    {
                        continue;
                    }
                    // The star scale is 0.88 for star 1 or below, 1.08 for star 2 and 1.34 for
                    // star 3 or higher. It multiplies the whole muzzle offset.
                    float starScale = volley.Source.Squad.Star >= 3 ? 1.34f :
                        volley.Source.Squad.Star == 2 ? 1.08f : 0.88f;
                    // The muzzle offset is rotated by the member's yaw. For a mortar the sideways
                    // part is (Sequence - 1) * 0.675, so sequences 0, 1 and 2 fire from -0.675, 0
                    // and +0.675. A star-2 mortar round with sequence 2 leaves from (0.729, 1.717,
                    // 0.184) relative to the member.
                    shot.From = member.Position +
                        Quaternion.Euler(0f, member.Facing, 0f) *
                        new Vector3(mortarMultiplied ? (shot.Sequence - 1) *
                            0.675f : 0f,
                            mortarMultiplied ? 1.59f : 1.06f,
                            mortarMultiplied ? 0.17f : 1.38f) *
                            starScale;
                    // Gyrocopters replace the offset entirely with a low point set slightly behind
                    // the member and spaced 0.33 per sequence.
                    if (sourceKind == UnitKind.DwarfGyrocopter)
                    {
                        shot.From = member.Position +
                            Quaternion.Euler(0f, member.Facing, 0f) *
                            new Vector3((shot.Sequence - 1) * 0.33f,
                                .15f,
                                -0.33f) *
                                starScale;
                    }
                    // The default spread direction is the horizontal line from the muzzle to the
                    // planned landing point.
                    Vector3 travel = shot.Landing - shot.From;
                    travel.y = 0f;
                    // Leading only happens if the aimed enemy is still alive. Its horizontal
                    // velocity is clamped to max(1, Speed * 1.5), and the landing becomes its
                    // position plus that velocity times 90% of the flight time to where it stands
                    // now.
                    if (livingById.TryGetValue(shot.TargetEnemy, out EnemyState aimedTarget) &&
                        aimedTarget.Alive)
                    {
                        // Round fire anticipates where the target will be when
                        // this round lands.
                        Vector3 leadVelocity = aimedTarget.MovementVelocity;
                        leadVelocity.y = 0f;
                        leadVelocity = Vector3.ClampMagnitude(leadVelocity,
                            Mathf.Max(1f, aimedTarget.Speed * 1.5f));
                        float aimedTime = SiegeFlightTime(
                            sourceKind, shot.From, aimedTarget.Position);
                        shot.Landing = aimedTarget.Position + leadVelocity *
                            (aimedTime * .9f);
                        // A target moving faster than 0.5 units per second (squared magnitude
                        // above 0.25) makes the spread run along its path instead of along the
                        // firing line.
                        if (leadVelocity.sqrMagnitude > 0.25f)
                        {
                            travel = leadVelocity;
                        }
                    }
                    if (mortarMultiplied || sourceKind == UnitKind.DwarfGyrocopter)
                    {
                        // Multiple rounds released from one firing position
                        // land with a deterministic forward/back spread.
                        if (travel.sqrMagnitude > 0.01f)
                        {
                            // Rounds spread by 2.2 units per sequence step along the chosen
                            // direction, so sequence 0 lands 2.2 short and sequence 2 lands 2.2
                            // long. When the direction is nearly zero no spread is applied.
                            shot.Landing += travel.normalized *
                                ((shot.Sequence - 1) * 2.2f);
                        }
                    }
                    // The landing point is snapped just above the ground. The flight time is then
                    // recomputed from this final point, because the leading step only estimated it
                    // against the target's current position.
                    shot.Landing.y = map.GroundHeight(shot.Landing) + 0.05f;
                    float flight = SiegeFlightTime(
                        sourceKind, shot.From, shot.Landing);
                    shot.Released = true;
                    shot.ImpactAt = Elapsed + flight;
                    siegeRounds[index] = shot;
                    // The effect lasts exactly as long as the flight, so the visual arrives
                    // together with the damage.
                    AddEffect(shot.From, shot.Landing, Amber, flight,
                        mortarMultiplied ? 0.3f : 0.4f,
                        sourceKind: (int)sourceKind,
                        abilityEffects: volley.Ability, sequence: shot.Sequence,
                        star: volley.Source.Squad.Star);
                    continue;
                }
                // The small epsilon lets a round land on the tick whose time equals ImpactAt
                // despite float rounding.
                if (Elapsed + 0.0001f < shot.ImpactAt)
                {
                    continue;
                }
                // The ability flags stay swapped through both DamageArea and the minefield
                // QueueArea call.
                bool priorEffects = abilityEffects;
                int priorSource = abilitySourceKind;
                abilityEffects = volley.Ability;
                abilitySourceKind = (int)sourceKind;
                bool hit;
                try
                {
                    // Siege blasts are always resolved as heavy, which enables knockback in Hit
                    // and the OnImpact signal in DamageArea.
                    hit = DamageArea(volley.Source, member, shot.Landing, shot.Radius,
                    shot.Damage, true);
                // Mortar batteries at star 2 or higher leave a lingering field at each landing
                // point.
                if (mortarMultiplied && volley.Source.Squad.Star >= 2)
                {
                    // The count covers only fields whose SourceKind is this unit kind and whose
                    // OwnerMember is this member.
                    int activeMinefields = 0;
                    for (int areaIndex = Areas.Count - 1; areaIndex >= 0;
                         areaIndex--)
                    {
                        if (Areas[areaIndex].SourceKind == (int)sourceKind &&
                            Areas[areaIndex].OwnerMember == member.Id)
                        {
                            activeMinefields++;
                        }
                    }
                    // With three or more fields present, the first matching entry in list order is
                    // removed, so an owner at the cap drops back to two before the new field is
                    // queued.
                    if (activeMinefields >= 3)
                    {
                        // At the field cap the member's oldest field is
                        // removed first.
                        for (int areaIndex = 0; areaIndex < Areas.Count; areaIndex++)
                        {
                            if (Areas[areaIndex].SourceKind == (int)sourceKind &&
                                Areas[areaIndex].OwnerMember == member.Id)
                            {
                                Areas.RemoveAt(areaIndex);
                                break;
                            }
                        }
                    }
                    // The field covers 85% of the blast radius. Its damage argument is 12% of the
                    // round's damage at star 3 and 10% otherwise; for example, a 100-damage star-3
                    // round passes 12.
                    QueueArea(volley.Source, member, shot.Landing,
                        shot.Radius * .85f,
                        shot.Damage * (volley.Source.Squad.Star == 3 ?
                            .12f :
                            .10f),
                        0f, Elapsed + 0.5f, 0.5f,
                        6, 0f,
                        0.35f);
                }
                }
                finally
                {
                    abilityEffects = priorEffects;
                    abilitySourceKind = priorSource;
                }
                // The flag lives on the volley, so a volley of several rounds grants basic mana at
                // most once, on the first round that hits while its member is alive.
                if (hit && !volley.Ability && !volley.ManaGranted && member.Alive)
                {
                    volley.ManaGranted = true;
                    GrantBasicMana(volley.Source, member);
                }
                siegeRounds.RemoveAt(index);
            }
        }

        /// <summary>
        /// Sapper bombs are ticked separately from siege rounds and use the same release and impact
        /// gates, but with no spread and no swapping of the ability flags.
        /// </summary>
        void TickSapperBombs()
        {
            if (replica || !Running || council.Phase != Phase.Combat)
            {
                sapperBombs.Clear();
                return;
            }
            for (int index = sapperBombs.Count - 1; index >= 0; index--)
            {
                SapperBomb bomb = sapperBombs[index];
                if (!bomb.Released)
                {
                    if (!bomb.Member.Alive || bomb.Member.FrozenForWave ||
                        bomb.Member.StunnedUntil > Elapsed)
                    {
                        sapperBombs.RemoveAt(index);
                        continue;
                    }
                    // Match the ordinary cannon's release timing.
                    if (Elapsed + 0.0001f < bomb.ReleaseAt) continue;
                    // This uses the same star scaling as siege rounds: 0.88, 1.08 or 1.34.
                    float starScale = bomb.Source.Squad.Star >= 3 ? 1.34f :
                        bomb.Source.Squad.Star == 2 ? 1.08f : 0.88f;
                    // The bomb always leaves from a fixed point to the left of, above and in front
                    // of the member, rotated by its facing.
                    bomb.From = bomb.Member.Position +
                        Quaternion.Euler(0f, bomb.Member.Facing, 0f) *
                        new Vector3(
                            -0.44f,
                            1.04f,
                            0.55f) *
                            starScale;
                    // A living target is led by 85% of the flight time to its current position. If
                    // the target is gone, the stored landing point is kept unchanged.
                    if (livingById.TryGetValue(bomb.TargetEnemy, out EnemyState aimedTarget) &&
                        aimedTarget.Alive)
                    {
                        // Lead a living target at release.
                        float aimedTime = SapperFlightTime(
                            bomb.From, aimedTarget.Position);
                        Vector3 leadVelocity = aimedTarget.MovementVelocity;
                        leadVelocity.y = 0f;
                        leadVelocity = Vector3.ClampMagnitude(leadVelocity,
                            Mathf.Max(1f, aimedTarget.Speed * 1.5f));
                        bomb.Landing = aimedTarget.Position + leadVelocity *
                            (aimedTime * .85f);
                    }
                    bomb.Landing.y = map.GroundHeight(bomb.Landing) + 0.05f;
                    float flight = SapperFlightTime(bomb.From, bomb.Landing);
                    bomb.Released = true;
                    bomb.ImpactAt = Elapsed + flight;
                    sapperBombs[index] = bomb;
                    AddEffect(bomb.From, bomb.Landing, Amber, flight, 0.28f,
                        sourceKind: (int)UnitKind.Sapper);
                    continue;
                }
                // Detonate exactly on the presented landing boundary.
                if (Elapsed + 0.0001f < bomb.ImpactAt) continue;
                // Bombs resolve as non-heavy blasts. Each bomb that damages anything grants mana,
                // provided its member is still alive.
                bool manaGranted =
                    DamageArea(bomb.Source, bomb.Member, bomb.Landing,
                        bomb.Radius, bomb.Damage, false) &&
                    bomb.Member.Alive;
                if (manaGranted)
                {
                    GrantBasicMana(bomb.Source, bomb.Member);
                }
                sapperBombs.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns a damage scale from the ratio of distance to radius. Sappers fall from 1 at 25%
        /// of the radius to 0.45 at the edge, so a ratio of 0.625 gives 0.725. Bombards and mortars
        /// stay at 1 up to 85% of the radius and then fall to 0.55, so 0.925 gives 0.775.
        /// InverseLerp clamps, so points past the edge keep the minimum. Any other kind, or a
        /// radius of zero or less, gives 1.
        /// </summary>
        public static float SiegeBlastMultiplier(UnitKind kind, float distance,
            float radius)
        {
            if (kind == UnitKind.Sapper && radius > 0f)
            {
                return Mathf.Lerp(
                    1f,
                    0.45f,
                    Mathf.InverseLerp(0.25f, 1f, distance / radius));
            }
            if ((kind != UnitKind.BombardCannon && kind != UnitKind.MortarBattery) ||
                radius <= 0f)
            {
                return 1f;
            }
            return Mathf.Lerp(1f, 0.55f,
                Mathf.InverseLerp(.85f, 1f, distance / radius));
        }
        /// <summary>
        /// Collects enemies into the shared attackTargets list and records each one's canopy
        /// reduction in blastCanopy before any damage lands. It then calls Hit on each target with
        /// distance falloff, and adds the blast effect. Returns true if any Hit returned true.
        /// </summary>
        private bool DamageArea(DefenderState source, MemberCombatState member,
            Vector3 center, float radius, float damage, bool heavy,
            float stun = 0f, float slow = 0f)
        {
            Collect(center, radius, attackTargets);
            bool manaGranted = false;
            // The definition feeds CanHit, so unhittable targets are skipped before any falloff or
            // mine logic runs.
            UnitDef def = CouncilModel.Definitions[(int)source.Squad.Kind];
            DamageSchool damageSchool = CombatMatchups.FriendlySchool(
                source.Squad.Kind, abilityEffects, false);
            // blastCanopy is cleared both before filling and in the finally block, so no entries
            // carry over between blasts.
            blastCanopy.Clear();
            // Every target's canopy reduction is taken before any damage
            // applies, so the traversal order does not matter.
            foreach (EnemyState pooledTarget in attackTargets)
            {
                blastCanopy[pooledTarget.Id] = CanopyReduction(
                    pooledTarget, source, member, damageSchool);
            }
            // resolvingBlastCanopy stays true only while the targets are being hit, and is reset
            // even if a Hit throws.
            resolvingBlastCanopy = true;
            try
            {
                for (int i = 0; i < attackTargets.Count; i++)
                {
                    EnemyState e = attackTargets[i];
                    if (!CanHit(def, e)) continue;
                    // Gyrocopter shells never strike flying enemies.
                    if (source.Squad.Kind == UnitKind.DwarfGyrocopter &&
                        e.Flying)
                    {
                        continue;
                    }
                // Damage falls off with distance from the blast centre.
                float distanceMultiplier = SiegeBlastMultiplier(
                    source.Squad.Kind, FlatDistance(center, e.Position), radius);
                float pooledDamage = damage * distanceMultiplier;
                // Sapper mines resolve overlapping payloads per target.
                if (source.Squad.Kind == UnitKind.Sapper && abilityEffects)
                {
                    pooledDamage = ResolveMineOverlap(
                        source.Squad.Id, e.Id, pooledDamage);
                }
                if (pooledDamage <= 0f)
                {
                    continue;
                }
                // Basic control (the Frost Mage slow in Hit) is suppressed when the blast carries
                // its own stun or slow. The blast centre is passed as the origin for shield
                // direction and the death launch.
                manaGranted |= Hit(e, pooledDamage,
                    source, member, heavy, true, stun == 0f && slow == 0f,
                    -1f, center);
                // Control is only applied to survivors, since Hit has already run the death
                // handling for killed targets.
                if (!e.Alive)
                {
                    continue;
                }
                if (stun > 0f || slow > 0f)
                {
                    ApplyControl(e, stun, slow);
                }
                }
            }
            finally
            {
                resolvingBlastCanopy = false;
                blastCanopy.Clear();
            }
            // The blast visual is drawn even when no enemy was hit. Heavy and sapper blasts use
            // Amber and others use Ice. Only heavy blasts raise OnImpact.
            bool heavyEffect = heavy || source.Squad.Kind == UnitKind.Sapper;
            AddEffect(center, center, heavyEffect ? Amber : Ice, 0.65f, radius,
                1, heavyEffect,
                sourceKind: (int)source.Squad.Kind, star: source.Squad.Star);
            if (heavy) OnImpact?.Invoke(2);
            return manaGranted;
        }

        /// <summary>
        /// Applies one hit in a fixed order: the canopy reduction, the front-shield check for
        /// Phalanx, the school and armour multipliers with any weakpoint, then shield absorption,
        /// impact recording, the health change, on-hit statuses, and death handling. Returns false
        /// only when CanHit rejects the target, and true otherwise, even when the damage is zero.
        /// </summary>
        private bool Hit(EnemyState e, float damage, DefenderState source,
            MemberCombatState member, bool heavy = false, bool allowChain = true,
            bool basicControl = true, float pierceOverride = -1f,
            Vector3? blastOrigin = null)
        {
            UnitDef def = CouncilModel.Definitions[(int)source.Squad.Kind];
            if (!CanHit(def, e)) return false;
            // Scout Brigade members count as rifle fire for the school while their rifle window is
            // open, except during ability effects.
            DamageSchool school = CombatMatchups.FriendlySchool(source.Squad.Kind,
                abilityEffects,
                source.Squad.Kind == UnitKind.ScoutBrigade &&
                    member.RifleAttackUntil > Elapsed && !abilityEffects);
            // Single-target impacts receive the same centralized Canopy rule
            // as blasts, and every later modifier only sees the survivors.
            bool ignoresCanopy =
                CombatMatchups.BypassesPhalanxShields(source.Squad.Kind);
            float canopyReduction = ignoresCanopy ? 0f :
                CanopyReduction(e, source, member, school);
            // incomingDamage keeps the pre-canopy amount for RecordArrowImpact, while damage
            // itself is reduced in place.
            float incomingDamage = damage;
            EnemyState shieldBlocker = ShieldArrowCanopyBlocker(
                e, source.Squad.Kind, canopyReduction, allowChain);
            bool wardBlocked = false;
            // For example, a canopy reduction of 0.4 turns 50 damage into 30 before armour is
            // considered.
            damage *= 1f - canopyReduction;
            bool sapperMine = source.Squad.Kind == UnitKind.Sapper && abilityEffects;
            float armor = CombatMatchups.BaseArmor(e.Kind);
            float pierce = pierceOverride >= 0f ? pierceOverride : def.ArmorPierce;
            // Attackers that bypass shields also pierce armor fully.
            if (ignoresCanopy)
            {
                pierce = 1f;
            }
            // Active shred lowers armour but never below zero. Expired shred is ignored here
            // without being cleared.
            armor = Mathf.Max(0f, armor -
                (e.ShredUntil > Elapsed ? e.ArmorShred : 0f));
            // A Phalanx deflects only when the attack does not bypass canopy, is not a sapper mine
            // and is not Magic.
            if (!ignoresCanopy && !sapperMine &&
                school != DamageSchool.Magic && e.Kind == EnemyKind.Phalanx)
            {
                // Only ranged attacks and rifle fire can be deflected.
                bool stoppable = !def.IsMelee ||
                    (source.Squad.Kind == UnitKind.ScoutBrigade &&
                     member.RifleAttackUntil > Elapsed);
                // Heavy hits from high ground pass the shield.
                if (stoppable && (!heavy || !map.IsHighGround(source.Anchor)))
                {
                    // Ranger hits that carry a blast origin are judged from that point. Everything
                    // else is judged from the attacking member's position.
                    Vector3 toAttacker = (source.Squad.Kind ==
                        UnitKind.Ranger && blastOrigin.HasValue
                        ? blastOrigin.Value : member.Position) - e.Position;
                    toAttacker.y = 0f;
                    Vector3 frontAxis = Quaternion.Euler(0f, e.Facing, 0f) * Vector3.forward;
                    // A dot product above 0.2 means the attacker is within about 78 degrees of the
                    // Phalanx's facing. Those hits keep only 20% of their damage, so 30 becomes 6.
                    if (Vector3.Dot(frontAxis, toAttacker.normalized)  >
                        0.2f)
                    {
                        damage *= 0.2f;
                        wardBlocked = true;
                    }
                }
            }
            float attempted = damage * CombatMatchups.DamageMultiplier(
                    school, CombatMatchups.EnemyDefense(e.Kind), armor, pierce) *
                WeakpointMultiplier(e);
            // Positive damage breaks the enemy's march only when no canopy reduction applied to
            // this hit.
            if (attempted > 0f && canopyReduction <= 0f) BreakMarch(e);
            float beforeAbsorb = attempted;
            // Shield absorption is skipped for sapper mines and for
            // shield-bypassing attackers.
            if (!sapperMine && !ignoresCanopy)
            {
                attempted = AbsorbPhalanxShield(e, attempted, source, member,
                    school, heavy);
            }
            // The impact counts as blocked if the front shield deflected it or if shield
            // absorption took any of the damage.
            RecordArrowImpact(e, source.Squad.Kind, incomingDamage,
                wardBlocked || attempted < beforeAbsorb, shieldBlocker, allowChain,
                source.Squad.Kind == UnitKind.Ranger && blastOrigin.HasValue
                    ? blastOrigin.Value : member.Position);
            // actual is capped at the remaining health and drives stats, interrupts, reveals and
            // healing. Health itself is reduced by the full attempted amount and floored at zero.
            // With 20 health and 35 attempted, actual is 20 and health becomes 0.
            float actual = Mathf.Min(e.Health, attempted);
            // Physical melee hits from within 5 units (25 squared) that deal damage cancel an Orc
            // Catapult.
            if (actual > 0f && e.Kind == EnemyKind.OrcCatapult && def.IsMelee &&
                school == DamageSchool.Physical &&
                FlatSqr(member.Position, e.Position) <= 25f)
            {
                CancelOrcCatapult(e);
            }
            if (actual > 0f)
            {
                WaveStats(source).Damage += actual;
            }
            // The fixed-step model never interrupts on leftover fractions or
            // evasion: positive applied health damage is the observable cause.
            InterruptTrollRegeneration(e, actual);
            if (actual > 0f) RevealShadowAssassin(e);
            e.Health = Mathf.Max(0, e.Health - attempted);
            // Engineer shred is zeroed first if it had expired, raised to at least 0.12 and
            // renewed for four seconds. It shares the ArmorShred field with the bonus shred below,
            // so the larger value wins.
            if (source.Squad.Kind == UnitKind.DwarfEngineer)
            {
                // Engineer hits refresh a four-second armor shred.
                if (e.ShredUntil <= Elapsed)
                {
                    e.ArmorShred = 0f;
                }
                e.ArmorShred = Mathf.Max(e.ArmorShred,
                    .12f);
                e.ShredUntil = Elapsed + 4f;
            }
            // An empowered Dawn Knight member heals 25% of the damage actually dealt, capped at
            // its maximum. Only the amount really restored is recorded as healing.
            if (source.Squad.Kind == UnitKind.DawnKnight && member.Alive &&
                !member.FrozenForWave && member.HolyEmpowerUntil > Elapsed)
            {
                float beforeHeal = member.Health;
                member.Health = Mathf.Min(member.MaxHealth,
                    member.Health + actual * 0.25f);
                WaveStats(source).Healing += member.Health - beforeHeal;
                UpdateHealth(source);
            }
            // Any positive attempted damage, even against zero remaining health, makes the
            // assassin remember this member and search again at once.
            if (e.Kind == EnemyKind.ShadowAssassin && attempted > 0f)
            {
                e.LastAttackerMemberId = member.Id;
                e.LastAttackedAt = Elapsed;
                e.NextShadowSearch = 0f;
            }
            // Anti-heal follows the same pattern: it resets if expired, its timer is renewed for
            // four seconds, and the stronger amount is kept.
            if (def.AntiHeal > 0f)
            {
                if (e.AntiHealUntil <= Elapsed)
                {
                    e.AntiHealAmount = 0f;
                }
                e.AntiHealUntil = Elapsed + 4f;
                e.AntiHealAmount = Mathf.Max(e.AntiHealAmount, def.AntiHeal);
            }
            if (source.Bonuses.ArmorShred > 0f)
            {
                if (e.ShredUntil <= Elapsed)
                {
                    e.ArmorShred = 0f;
                }
                e.ShredUntil = Elapsed + 4f;
                e.ArmorShred = Mathf.Max(e.ArmorShred, source.Bonuses.ArmorShred);
            }
            // Basic Frost Mage hits slow the target.
            if (basicControl && source.Squad.Kind == UnitKind.FrostMage && e.Alive)
            {
                ApplyControlCore(e, 0f, 1.4f, 0.25f);
            }
            // e.Alive reflects the health change above. Surviving targets of heavy hits with no
            // canopy reduction are knocked back from the member's position.
            if (e.Alive)
            {
                // Heavy hits not reduced by a canopy knock the enemy back.
                if (heavy && canopyReduction <= 0f) ExplosiveKnockback(
                    e, member.Position, 4.5f);
                return true;
            }
            // damage here is the value after the canopy and front shield but before multipliers.
            // Chain hits scale from it, while the death launch uses attempted.
            CompleteEnemyDeath(e, damage, attempted, source, member, heavy,
                allowChain,
                blastOrigin.HasValue ? blastOrigin.Value : member.Position);
            return true;
        }

        /// <summary>
        /// Handles a kill: cancels enemy abilities, adds wreck and corpse effects, updates the
        /// counters, bounty and contract, releases the brood, and may trigger a chain. source may
        /// be null, and every use of it or of def is guarded.
        /// </summary>
        private void CompleteEnemyDeath(EnemyState e, float damage,
            float appliedDamage, DefenderState source, MemberCombatState member,
            bool heavy, bool allowChain, Vector3 origin)
        {
            if (e.Kind == EnemyKind.OrcCatapult)
            {
                CancelOrcCatapult(e);
            }
            if (e.Kind == EnemyKind.OrcWarAirship)
            {
                CancelWarAirshipSalvo(e);
                // Leave the wreck effect in place after the airship falls.
                AddEffect(e.Position, e.Position, Amber,
                    2.8f, 9f, 1, true,
                    sourceKind: CouncilModel.Definitions.Length +
                        (int)EnemyKind.OrcWarAirship, sequence: 9, star: 1);
            }
            if (e.Kind == EnemyKind.OrcAirship ||
                e.Kind == EnemyKind.OrcLightGunship)
            {
                // Cargo is lost with the hull.
                e.HuskBrood = 0;
                // Show the falling hull.
                AddEffect(e.Position, e.Position, Amber,
                    2.2f, 5f, 1, true,
                    sourceKind: CouncilModel.Definitions.Length + (int)e.Kind);
            }
            // def stays null without a source. It is only read in the chain step, which also
            // requires a source.
            UnitDef def = source == null ? null : CouncilModel.Definitions[(int)source.Squad.Kind];
            RememberSkeleton(e);
            ClearBurn(e);
            Killed++;
            if (source != null)
            {
                WaveStats(source).Kills++;
            }
            // The bounty is recorded for every kill, with or without a source.
            council.RecordBounty(BountyUnits(e.Kind));
            if (e.ContractWave != 0 && Contract != null && e.Id == Contract.EnemyId)
            {
                // Killing the contract target completes the contract.
                FinishContract(true, e.Kind.ToString() + " defeated by the defending army.");
            }
            Vector3 launch = DeathLaunch(e, appliedDamage, heavy, origin);
            AddEffect(e.Position, e.Position, heavy ? Amber :
                new Color(0.65f, 0.65f, 0.4f), 1.5f, 1f,
                2, heavy, (int)e.Kind, launch,
                e.Star, source != null
                ? (int)source.Squad.Kind : heavy ? 2 : 6,
                false, Mathf.Max(1f, e.ContractScale), 0, 1, e);
            // Husk carriers killed by non-heavy hits release their brood. Heavy kills zero the
            // count without spawning anything.
            if (e.Kind == EnemyKind.HuskCarrier && !heavy)
            {
                int released = e.HuskBrood;
                e.HuskBrood = 0;
                for (int i = 0; i < released; i++)
                {
                    // Eight-way footprint keeps eggs inside the carrier's body.
                    float angle = i * Mathf.PI * 0.25f;
                    ReleaseParasite(e, e.Position + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.55f);
                }
            }
            // A chain fires at most once per ChainCooldown for each source. Chained hits pass
            // allowChain false, so a kill they cause cannot start another chain.
            if (source != null && allowChain && source.Bonuses.ChainTargets > 0 &&
                Elapsed >= source.ChainReadyAt)
            {
                source.ChainReadyAt = Elapsed + source.Bonuses.ChainCooldown;
                Collect(e.Position, source.Bonuses.ChainRadius, chainTargets);
                int chained = 0;
                foreach (EnemyState extra in chainTargets)
                {
                    // The victim and any target that CanHit rejects are skipped and do not count
                    // toward ChainTargets.
                    if (extra == e || !CanHit(def, extra)) continue;
                    AddEffect(e.Position + Vector3.up, extra.Position + Vector3.up,
                        Ice, 0.35f, 0.25f, 0, false, -1, Vector3.zero,
                        1, -1);
                    Hit(extra, damage * source.Bonuses.ChainDamageFraction,
                        source, member, heavy: false, allowChain: false);
                    // The method returns as soon as ChainTargets extra hits have been made. Fewer
                    // candidates simply end the loop.
                    if (++chained >= source.Bonuses.ChainTargets) return;
                }
            }
        }

        /// <summary>
        /// Computes a corpse launch velocity from a hash of the victim's Id, nextEffectId and
        /// WaveNumber, so replays get identical bodies. Only explosive kills that pass a hashed
        /// chance are thrown hard; all others get a gentle push away from the origin.
        /// </summary>
        private Vector3 DeathLaunch(EnemyState victim, float appliedDamage, bool explosive,
            Vector3 origin)
        {
            // Each body gets a stable pseudo-random impulse; axes are derived
            // from event/rule state and never from Unity physics, wall time, or
            // shared random state.
            uint bits = unchecked((uint)(victim.Id * -1640531527 ^
                nextEffectId * -2048144789 ^ WaveNumber * -1028477387));
            // Alternating xor-shift and multiply steps spread the input bits across the whole
            // hash.
            bits ^= bits >> 16; bits *= 2146121005u;
            bits ^= bits >> 15; bits *= 2221713035u;
            bits ^= bits >> 16;
            Vector3 axis = victim.Position - origin;
            axis.y = 0f;
            // A victim standing on the origin has no direction, so the low 16 hash bits choose a
            // horizontal angle instead.
            if (axis.sqrMagnitude < 0.0001f)
            {
                float angle = (bits & 65535u) * 9.58738E-05f;
                axis = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            else
            {
                axis.Normalize();
            }
            // Applied damage relative to maximum health, and the corpse's
            // mass, scale the tumble.
            float damageFraction = Mathf.Max(0f, appliedDamage) /
                Mathf.Max(1f, victim.MaxHealth);
            // tumble scales with the damage dealt relative to maximum health and shrinks with the
            // square root of the corpse mass. A kill dealing exactly maximum health gives 0.752
            // for mass 1 and 0.376 for a troll of mass 4, and the result is capped at 0.95.
            float tumble = Mathf.Min(.95f,
                Mathf.Lerp(0.08f,
                    0.92f,
                    Mathf.Clamp01(damageFraction /
                        1.25f)) /
                Mathf.Sqrt(CorpseMass(victim.Kind, victim.ContractScale)));
            // bodySide is a fraction built from the upper hash bits. A hard launch happens only
            // when the kill is explosive and this fraction falls below tumble.
            float bodySide = (bits >> 8) * 5.9604645E-08f;
            if (!explosive || bodySide >= tumble)
            {
                return axis * 2.5f +
                    Vector3.up * 2f;
            }
            // Explosive kills launch harder the greater the overkill.
            float overkill = Mathf.Clamp01(damageFraction /
                1.5f);
            // Flight multiplies the launch by 0.9 plus up to 127 steps, giving a range from 0.9 to
            // about 1.1.
            float flight = .9f +
                (bits >> 1 & 127u) * 0.0015748031f;
            // Overkill is the damage fraction divided by 1.5, clamped. It lerps the horizontal
            // speed from 4 to 15 and the vertical speed from 4.5 to 13.
            return (axis * Mathf.Lerp(
                4f,
                15f,
                overkill) +
                Vector3.up * Mathf.Lerp(
                    4.5f,
                    13f,
                    overkill)) * flight;
        }
        // Corpse weight by enemy kind, scaled by the cube of the contract scale.
        internal static float CorpseMass(EnemyKind kind, float contractScale = 1f)
        {
            float singleMass = kind == EnemyKind.Ram ||
                kind == EnemyKind.TimberSiegeTank ||
                kind == EnemyKind.OrcCatapult ||
                kind == EnemyKind.OrcAirship ||
                kind == EnemyKind.OrcWarAirship ||
                kind == EnemyKind.OrcLightGunship ? 8f :
                    kind == EnemyKind.Troll || kind == EnemyKind.FrostDrake ||
                    kind == EnemyKind.SkeletonGiant ? 4f :
                    kind == EnemyKind.HuskCarrier || kind == EnemyKind.Warboss ||
                    kind == EnemyKind.Wurm ? 3f :
                    kind == EnemyKind.DeathKnight ? 2.2f :
                    kind == EnemyKind.OrcBrute ? 2.6f :
                    kind == EnemyKind.Charger ? 2f :
                    kind == EnemyKind.Parasite ? 0.4f :
                    kind == EnemyKind.Skitterer ? 0.55f : 1f;
            // A contract scale below 1 counts as 1. A troll at scale 1.5 weighs 4 * 3.375 = 13.5.
            float scale = Mathf.Max(1f, contractScale);
            return singleMass * scale * scale * scale;
        }

        /// <summary>
        /// Applies control with the default slow fraction of 0.35.
        /// </summary>
        private bool ApplyControl(EnemyState e, float stun, float slow)
        {
            return ApplyControlCore(e, stun, slow,
                0.35f);
        }

        /// <summary>
        /// Returns false when an enraged enemy ignores control or a Charger spends its one-time
        /// block. Otherwise it returns true, even when both stun and slow are zero.
        /// </summary>
        private bool ApplyControlCore(EnemyState e, float stun, float slow,
            float slowResistance)
        {
            if (e.Enraged) return false;
            // Chargers shrug off the first control effect.
            if (e.Kind == EnemyKind.Charger && !e.FirstCcBlocked)
            {
                e.FirstCcBlocked = true;
                AddEffect(e.Position, e.Position, Amber, 0.45f, 1.3f,
                    1, false, -1, Vector3.zero, 1,
                    -1);
                return false;
            }
            if (stun > 0f && e.Kind == EnemyKind.FrostDrake &&
                e.ChannelUntil > 0f)
            {
                // Stunning a channelling Frost Drake breaks its breath.
                e.ChannelUntil = 0f;
                // A broken Frost Drake breath also pushes its next ability five seconds out.
                e.AbilityClock = Elapsed + 5f;
            }
            if (stun > 0f && (e.Kind == EnemyKind.OrcBrute ||
                e.Kind == EnemyKind.Troll ||
                e.Kind == EnemyKind.OrcShaman ||
                e.Kind == EnemyKind.TimberSiegeTank ||
                e.Kind == EnemyKind.DeathKnight ||
                e.Kind == EnemyKind.SkeletonGiant))
            {
                // A stun interrupts a channel in progress.
                if (e.ChannelUntil > 0f)
                {
                    e.ChannelUntil = 0f;
                    e.AttackUntil = Elapsed;
                    // An interrupted channel gives at least a one-second cooldown. An Orc Shaman
                    // also has its ability delayed by at least seven seconds.
                    e.Cooldown = Mathf.Max(e.Cooldown,
                        1f);
                    if (e.Kind == EnemyKind.OrcShaman)
                    {
                        e.AbilityClock = Mathf.Max(e.AbilityClock,
                            Elapsed + 7f);
                    }
                }
            }
            if (stun > 0f && e.Kind == EnemyKind.ShadowAssassin)
            {
                // A stun cancels the assassin's stab and return.
                e.ChannelUntil = e.ShadowStabAt = 0f;
                e.AttackUntil = Elapsed;
                e.ShadowReturning = false;
                e.Cooldown = Mathf.Max(e.Cooldown, 0.8f);
                e.AbilityClock = Mathf.Max(e.AbilityClock, Elapsed + 1.5f);
            }
            // Stuns only ever extend: a zero or shorter stun leaves a later StunnedUntil
            // unchanged.
            e.StunnedUntil = Mathf.Max(e.StunnedUntil, Elapsed + stun);
            if (slow > 0f)
            {
                // A weaker slow never overrides a stronger running one; an
                // equal slow extends it.
                float remaining = e.SlowUntil > Elapsed
                    ? (e.SlowFraction > 0f
                        ? e.SlowFraction
                        : 0.35f)
                    : 0f;
                // A stronger fraction, or any slow applied once the old one has expired, replaces
                // the fraction and resets the end to now plus slow. A fraction within 0.001 of the
                // current one only extends the end time. A weaker fraction is ignored. With 0.25
                // running, 0.35 replaces it, another 0.25 extends it, and 0.2 is dropped.
                if (slowResistance > remaining + 0.001f ||
                    e.SlowUntil <= Elapsed)
                {
                    e.SlowFraction = slowResistance;
                    e.SlowUntil = Elapsed + slow;
                }
                else if (Mathf.Abs(slowResistance - remaining) <= 0.001f)
                {
                    e.SlowUntil = Mathf.Max(e.SlowUntil, Elapsed + slow);
                }
            }
            return true;
        }

        /// <summary>
        /// Flying, enraged and burrowed enemies are never pushed, and nothing is pushed if the
        /// short stun is refused.
        /// </summary>
        private void ExplosiveKnockback(EnemyState e, Vector3 origin, float force)
        {
            if (e.Flying || e.Enraged || e.Burrowed) return;
            // Knockback also applies a brief stun.
            if (!ApplyControl(e, .18f, 0f)) return;
            // Heavier bodies are pushed less.
            int mass = e.Kind == EnemyKind.Ram || e.Kind == EnemyKind.Warboss ||
                e.Kind == EnemyKind.TimberSiegeTank ? 10 :
                e.Kind == EnemyKind.Troll || e.Kind == EnemyKind.OrcBrute ||
                e.Kind == EnemyKind.SkeletonGiant ? 6 :
                e.Kind == EnemyKind.Phalanx || e.Kind == EnemyKind.Charger ? 3 : 1;
            // Push strength is divided by the mass tier of 10, 6, 3 or 1. A troll hit with force
            // 4.5 gains 0.75 horizontal and about 0.58 upward velocity, added to any knockback it
            // already has.
            Vector3 axis = e.Position - origin;
            axis.y = 0f;
            // An enemy sitting on the origin is pushed along world forward.
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.forward;
            e.KnockbackVelocity += axis.normalized * force / mass + Vector3.up * 3.5f / mass;
        }

        /// <summary>
        /// Returns the nearest living member strictly within radius of the point. If none
        /// qualifies, Distance stays at radius and no squad or member is set.
        /// </summary>
        private DefenderTarget FindDefender(Vector3 position, float radius,
            bool ignoreHeight = false, bool preferFlying = false)
        {
            // Flying defenders are only found with ignoreHeight; preferFlying
            // weights them as closer.
            DefenderTarget target = new DefenderTarget { Distance = radius };
            // Squads are first filtered coarsely with their MemberReach added to the radius, and
            // then each member is checked on its own.
            float bestWeight = radius;
            for (int i = 0; i < Defenders.Count; i++)
            {
                DefenderState defender = Defenders[i];
                if (!ignoreHeight && IsFriendlyFlying(defender.Squad.Kind)) continue;
                if (!defender.Alive ||
                    FlatSqr(defender.Position, position) >
                    (radius + defender.MemberReach) *
                    (radius + defender.MemberReach)) continue;
                for (int j = 0; j < defender.Members.Length; j++)
                {
                    MemberCombatState occupant = defender.Members[j];
                    if (!occupant.Alive) continue;
                    // Without ignoreHeight, members more than 1.6 units above or below the point
                    // are skipped.
                    if (!ignoreHeight && Mathf.Abs(occupant.Position.y -
                        position.y) > 1.6f) continue;
                    float ground = FlatDistance(position, occupant.Position);
                    // With preferFlying, a flying member's distance counts at 55%, so one at 10
                    // units beats a ground member at 6 (5.5 against 6). Its true distance must
                    // still be below radius.
                    float weight = ground * (preferFlying && IsFriendlyFlying(
                        defender.Squad.Kind) ? 0.55f : 1f);
                    if (ground >= radius || weight >= bestWeight) continue;
                    target.Squad = defender;
                    target.Member = occupant;
                    target.Distance = ground;
                    bestWeight = weight;
                }
            }
            return target;
        }

    }
}
