/*
 * Runs the battle code tied to outposts and the special enemies and heroes around them. Enemy
 * strikes on outposts are queued in garrisonStrikes and resolved over time, and outpost ballista
 * bolts wait in garrisonBolts until they land. It also covers cemetery skeletons rising from grave
 * plots, the boss-wave spawn order, flyer patrol tours, drake freezes, and the contract-wave-10
 * boss counter-strike against a cannon outpost. The legendary attacks all use
 * SelectLegendaryTargets, which fills the shared legendaryTargets buffer; each caller must read
 * that buffer right away, before the next selection overwrites it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor
{
public sealed partial class BattleSimulation
{
    /// <summary>
    /// Each tick runs three passes in order: queued enemy strikes against outposts, then bolts
    /// whose flight has ended, then each eligible outpost's cannon and ballista volley. The two
    /// queues are walked backwards, so RemoveAt(i) never skips the next entry.
    /// </summary>
    private void TickGarrisonWeapons(float dt)
    {
        RefreshGarrisonRaids();
        for (var i = garrisonStrikes.Count - 1; i >= 0; i--)
        {
            var strike = garrisonStrikes[i];
            // A site index beyond the outpost array can no longer be resolved, so the strike is
            // dropped.
            if (strike.Site >= Outposts.States.Length) { garrisonStrikes.RemoveAt(i); continue; }
            var site = Outposts.States[strike.Site];
            // For kinds where UndeadGarrisonHeavy is true (harpy below), the wind-up is also
            // cancelled if the enemy stops channelling, is knocked back, or has a defender within
            // 6 units.
            var harpy = UndeadGarrisonHeavy(strike.Enemy.Kind);
            // An untargetable site cancels any strike. The other checks apply only before launch,
            // because once a projectile is in flight only the site matters. Range is compared
            // squared. A cancelled harpy strike also clears the channel and ends the attack pose
            // at once.
            if (!site.Targetable || (!strike.Launched && (!strike.Enemy.Alive ||
                strike.Enemy.StunnedUntil > strike.StartedAt ||
                FlatSqr(strike.Enemy.Position, site.Position) > strike.Range * strike.Range ||
                harpy && (strike.Enemy.ChannelUntil <= 0f ||
                          strike.Enemy.KnockbackVelocity.sqrMagnitude > 0.05f ||
                          FindDefender(strike.Enemy.Position, 6f, false, false).Member != null))))
            { if (harpy) { strike.Enemy.ChannelUntil = 0f; strike.Enemy.AttackUntil = Elapsed; } garrisonStrikes.RemoveAt(i); continue; }
            // ImpactAt first marks the end of the wind-up; after launch it marks the projectile's
            // arrival.
            if (Elapsed < strike.ImpactAt) continue;
            // Strikes with a flight time resolve in two steps: first a projectile is spawned and
            // ImpactAt moves forward by Flight. For example, ImpactAt 10 with Flight 1.5 launches
            // at 10 and deals damage at 11.5. Strikes with zero Flight skip straight to damage.
            if (strike.Flight > 0f && !strike.Launched)
            {
                // A TimberSiegeTank throws from 4 units up; other kinds throw from 2.
                var from = strike.Enemy.Position + Vector3.up * (strike.Enemy.Kind == EnemyKind.TimberSiegeTank ? 4f : 2f);
                var added = Effects.Count;
                AddEffect(
                    from,
                    site.Position + Vector3.up * 2f,
                    new Color(.92f, .52f, .25f), strike.Flight,
                    .5f,
                    effectIndex: CouncilModel.Definitions.Length + (int)strike.Enemy.Kind);
                // If AddEffect added no effect, the strike is dropped, so its damage never lands
                // without a visible projectile.
                if (Effects.Count == added) { garrisonStrikes.RemoveAt(i); continue; }
                MarkEnemyAttack(strike.Enemy, site.Position, .7f);
                strike.Launched = true; strike.ImpactAt = Elapsed + strike.Flight;
                // The updated strike is stored back and stays queued until its new ImpactAt.
                garrisonStrikes[i] = strike; continue;
            }
            garrisonStrikes.RemoveAt(i);
            if (harpy) strike.Enemy.ChannelUntil = 0f;
            // Outposts.Damage reports whether this hit destroyed the site, and that choice drives
            // the effect, message and impact strength below.
            var destroyed = Outposts.Damage(strike.Site, strike.Damage, Elapsed, WaveNumber);
            // A harpy strike lands on the spot it telegraphed, not on the outpost itself.
            var impact = harpy ? strike.Enemy.TelegraphPosition
                               : site.Position + Vector3.up * 2f;
            var siege = IsGarrisonSiegeWeapon(strike.Enemy.Kind);
            // The effect picks its look in priority order: destroyed, then harpy, then siege, then
            // plain. For example, the scale is 5, 3.6, 2.5 or 1.
            AddEffect(impact, impact,
                      destroyed ? Amber : siege ? new Color(.94f, .51f, .2f) : new Color(.66f, .49f, .29f),
                      destroyed ? 1.4f : (siege || harpy) ? .8f : .35f,
                      destroyed ? 5f : harpy ? 3.6f : siege ? 2.5f : 1f,
                      1, destroyed || siege || harpy,
                      effectIndex: CouncilModel.Definitions.Length + (int)strike.Enemy.Kind,
                      effectSpriteControlsTiming: harpy);
            // A fallen outpost sends impact strength 3. Trolls, siege weapons and harpies send 2.
            // Other strikes send none.
            if (destroyed) { EventMessage = site.Name.ToUpperInvariant() + " HAS FALLEN — its assault now advances toward the city gates. Rebuild next wave."; OnImpact?.Invoke(3); }
            else if (strike.Enemy.Kind == EnemyKind.Troll || siege || harpy) OnImpact?.Invoke(2);
        }
        // Bolts whose time has come are removed before any checks, so a bolt whose site or target
        // is gone simply vanishes.
        for (var i = garrisonBolts.Count - 1; i >= 0; i--)
        {
            var bolt = garrisonBolts[i];
            if (Elapsed < bolt.ImpactAt) continue;
            garrisonBolts.RemoveAt(i);
            if (bolt.Site >= Outposts.States.Length) continue;
            var site = Outposts.States[bolt.Site];
            // The target is looked up again by Id, so a bolt aimed at an enemy that has died or
            // left does nothing.
            if (!site.Built || site.Destroyed ||
                !livingById.TryGetValue(bolt.Target, out var enemy) || !enemy.Alive) continue;
            // Bolt damage is scaled by CombatMatchups for piercing damage against this enemy
            // kind's defense and base armor.
            var hit = bolt.Damage * CombatMatchups.DamageMultiplier(
                DamageSchool.Piercing, CombatMatchups.EnemyDefense(enemy.Kind),
                CombatMatchups.BaseArmor(enemy.Kind), .45f);
            // affordable keeps the value before facing and shield cuts, so RecordArrowImpact can
            // be told whether the Phalanx blocked part of the hit.
            var affordable = hit;
            if (enemy.Kind == EnemyKind.Phalanx)
            {
                // A bolt from inside the Phalanx's front arc does only 20% damage; the front arc
                // is a dot product above .2 between its facing and the flat direction to the
                // tower. An active enemy shield then soaks what is left. For example, 50 becomes
                // 10, and a shield with 6 health takes 6 and lets 4 through.
                var tower = bolt.Origin - enemy.Position; tower.y = 0f;
                if (Vector3.Dot(Quaternion.Euler(0f, enemy.Facing, 0f) * Vector3.forward,
                                tower.normalized) > .2f) hit *= .2f;
                if (enemy.EnemyShieldUntil > Elapsed && enemy.EnemyShieldHealth > 0f)
                { var soaked = Mathf.Min(hit, enemy.EnemyShieldHealth); enemy.EnemyShieldHealth -= soaked; hit -= soaked; }
            }
            RecordArrowImpact(enemy, UnitKind.Arbalest, bolt.Damage, hit < affordable, null, true, bolt.Origin);
            // Credited damage is capped at the remaining health. For example, health 8 and hit 20
            // credits the site with 8, while health is clamped at 0.
            var amount = Mathf.Min(enemy.Health, hit);
            site.DamageDealt += amount;
            enemy.Health = Mathf.Max(0f, enemy.Health - hit);
            InterruptTrollRegeneration(enemy, amount);
            AddEffect(bolt.Origin, enemy.Position + Vector3.up, new Color(.85f, .72f, .43f), .4f, .7f, 1,
                      effectIndex: 6, effectSpriteOrdinal: GarrisonBoltImpactSequence);
            // The kill goes to the outpost. A surviving enemy that took real damage has its march
            // broken.
            if (!enemy.Alive) { site.Kills++; CompleteEnemyDeath(enemy, hit, hit, null, null, false, false, bolt.Origin); }
            else if (amount > 0f) BreakMarch(enemy);
        }
        foreach (var site in Outposts.States)
        {
            // Only outposts that are built, intact, alive and unlocked by this wave tick their
            // cannon or fire bolts.
            if (!site.Built || site.Destroyed || site.Health <= 0f || site.UnlockWave > WaveNumber) continue;
            TickGarrisonCannon(site, dt);
            site.AttackCooldown -= dt;
            if (site.AttackCooldown > 0f) continue;
            // Candidates within 24 units are sorted by flat distance, with ties broken by Id, so
            // volleys target the same enemies in the same order every time.
            Collect(site.Position, 24f, garrisonTargets);
            garrisonTargets.Sort((a, b) =>
            {
                var distance = FlatSqr(a.Position, site.Position)
                    .CompareTo(FlatSqr(b.Position, site.Position));
                return distance == 0 ? a.Id.CompareTo(b.Id) : distance;
            });
            var fired = 0;
            foreach (var enemy in garrisonTargets)
            {
                // Burrowed or concealed enemies are skipped, and no new bolt is fired while 48 are
                // already in flight across all outposts.
                if (!enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed || garrisonBolts.Count >= 48) continue;
                var target = enemy.Position + Vector3.up;
                site.AttackFacing = Mathf.Atan2(target.x - site.Position.x, target.z - site.Position.z) * Mathf.Rad2Deg;
                site.AttackUntil = Elapsed + .35f;
                // Every ballista fires from its own mounting. Upgraded paired
                // posts fire from the second tower rather than doubling the same bolt.
                var mounting = site.UpgradeLevel > 0
                    ? new Vector3(fired % 2 == 0 ? -2.2f : 2.2f, 6.3f,
                                  fired < 2 ? -1.9f : 1.9f)
                    : new Vector3(fired == 0 ? -1.9f : 1.9f, 6.08f, -1.25f);
                // Each bolt starts at its mounting point, plus an offset 1.56 forward and .33 up,
                // turned to the current aim.
                var origin = site.Position + mounting
                    + Quaternion.Euler(0f, site.AttackFacing, 0f) * new Vector3(0f, 0.33f, 1.56f);
                // Flight time is distance over 29, clamped to .22–.95 seconds. For example, 14.5
                // units gives .5 s, and 40 units is capped at .95 s.
                var flight = Mathf.Clamp(Vector3.Distance(origin, target) / 29f,
                                         .22f, .95f);
                var damage = GarrisonBallistaDamage(site.Id);
                AddEffect(origin, target, new Color(.84f, .78f, .57f), flight, .58f,
                          effectIndex: 6,
                          effectSpriteOrdinal: GarrisonBoltFlightSequence);
                garrisonBolts.Add(new GarrisonBolt { Site = site.Id, Target = enemy.Id,
                    Origin = origin, Damage = damage, ImpactAt = Elapsed + flight });
                // A volley fires at most 2 bolts, or 4 when upgraded. Each bolt goes to a
                // different enemy, nearest first.
                if (++fired == (site.UpgradeLevel > 0 ? 4 : 2)) break;
            }
            // After a volley the outpost waits 3.6 s. If nothing could be shot, it retries after
            // .3 s.
            site.AttackCooldown = fired > 0 ? 3.6f : .3f;
        }
        TickGarrisonShells();
    }
    /// <summary>
    /// The empty array forces InitializeCemeteryEnemy to reallocate reservations to match the plot
    /// count.
    /// </summary>
    private void ResetCemeteryEncounter()
    {
        graveSlotsFreeAt = Array.Empty<float>();
        cemeterySkeletons = 0;
    }
    private void InitializeCemeteryEnemy(EnemyState enemy)
    {
        // Only route-4 skeletons that belong to no garrison site and no march group are counted
        // for grave rises.
        if (enemy.Kind != EnemyKind.Skeleton || enemy.Route != 4 ||
            enemy.GarrisonSiteId >= 0 || enemy.MarchGroup >= 0) return;
        var index = cemeterySkeletons++;
        // Every second skeleton rises from a free grave plot and walks out to
        // join the cemetery route; each plot stays reserved until it has left.
        if (index % 2 != 0) return;
        var plots = map.CemeteryPlots;
        if (plots.Count == 0) return;
        // A new array is made when the plot count changes, which also clears every reservation.
        if (graveSlotsFreeAt.Length != plots.Count)
            graveSlotsFreeAt = new float[plots.Count];
        for (var offset = 0; offset < plots.Count; offset++)
        {
            // The search starts at plot index/2, wrapping around. For example, with 3 plots and
            // index 4 it tries 2, 0, then 1. If all plots are reserved, the skeleton is left as
            // spawned.
            var index0 = (index / 2 + offset) % plots.Count;
            if (graveSlotsFreeAt[index0] > Elapsed) continue;
            var plot = plots[index0];
            enemy.Position = enemy.GraveRisePosition = plot.Origin;
            enemy.GraveRiseStartedAt = Elapsed;
            enemy.GraveRiseUntil = Elapsed + 3.6f;
            enemy.GraveWalkout = plot.Walkout; enemy.GraveWalkoutIndex = 0;
            enemy.Segment = plot.JoinSegment;
            var bootstrap = plot.Join - plot.Origin;
            // The skeleton faces from the plot toward its join point, or 0 if the two points
            // nearly coincide.
            enemy.Facing = enemy.AttackFacing = bootstrap.sqrMagnitude > .001f
                ? Mathf.Atan2(bootstrap.x, bootstrap.z) * Mathf.Rad2Deg : 0f;
            // The plot stays reserved for the rise, the walkout time at the skeleton's speed
            // (floored at .1), plus 1 s. For example, a rise ending at 13.6 with length 8 and
            // speed 2 frees it at 18.6.
            graveSlotsFreeAt[index0] = enemy.GraveRiseUntil
                + plot.WalkoutLength / Mathf.Max(.10f, enemy.Speed) + 1f;
            return;
        }
    }
    /// <summary>
    /// Returns true while it is driving the skeleton along its walkout waypoints. It returns false
    /// once they are used up, and clears the list so later calls fall through at once.
    /// </summary>
    private bool MoveGraveWalkout(EnemyState enemy, float dt, float factor)
    {
        if (enemy.GraveWalkout == null) return false;
        if (enemy.GraveWalkoutIndex >= enemy.GraveWalkout.Length)
        { enemy.GraveWalkout = null; return false; /* resume the existing NavMesh path */ }
        var target = enemy.GraveWalkout[enemy.GraveWalkoutIndex];
        Face(enemy, target);
        enemy.Position = Vector3.MoveTowards(enemy.Position, target,
            EffectiveSpeed(enemy) * factor * dt);
        // Height is snapped to the ground after every step, and a waypoint counts as reached
        // within .12 flat units.
        enemy.Position.y = map.GroundHeight(enemy.Position);
        if (FlatDistance(enemy.Position, target) < .12f) enemy.GraveWalkoutIndex++;
        return true;
    }
    /// <summary>
    /// The four enemy kinds that ArrangeInvasion spreads over the boss wave's tail.
    /// </summary>
    private static bool InvasionVehicle(EnemyKind kind) =>
        kind == EnemyKind.TimberSiegeTank || kind == EnemyKind.OrcAirship ||
        kind == EnemyKind.OrcLightGunship || kind == EnemyKind.OrcCatapult;
    /// Reorder the boss wave so its vehicles are spread evenly over the army's
    /// tail, starting at the fourth packet's first spawn.
    private static void ArrangeInvasion(List<EnemySpawn> army, int wave, int players)
    {
        // Splitting into two queues keeps the original order within vehicles and within infantry.
        if (wave != TimberBossWave) return;
        var vehicles = new Queue<EnemySpawn>();
        var infantry = new Queue<EnemySpawn>();
        foreach (var spawn in army)
            (InvasionVehicle(spawn.Kind) ? vehicles : infantry).Enqueue(spawn);
        var plan = BuildPacketPlan(wave, players);
        // Vehicles cannot come before the first spawn of packet index 3.
        var firstVehicle = plan[3].FirstSpawn;
        var vehicleCount = vehicles.Count;
        for (var i = 0; i < army.Count; i++)
        {
            // Take a vehicle once the tail has fallen behind its even share,
            // and whenever the infantry queue is empty.
            var chooseVehicles = i >= firstVehicle
                && (i - firstVehicle + 1) * vehicleCount / (army.Count - firstVehicle)
                    > vehicleCount - vehicles.Count && vehicles.Count > 0
                || infantry.Count == 0;
            // The integer share formula spaces vehicles evenly. For example, with 20 spawns,
            // firstVehicle 10 and 5 vehicles, vehicles land at slots 11, 13, 15, 17 and 19. An
            // empty infantry queue forces a vehicle.
            var selected = chooseVehicles ? vehicles.Dequeue() : infantry.Dequeue();
            // Every spawn leaves this loop with MarchGroup and MarchRoute at -1 before
            // ArrangeMarchingAssaults runs.
            selected.MarchGroup = -1; selected.MarchRoute = -1; army[i] = selected;
        }
        ArrangeMarchingAssaults(army, wave, players);
    }
    private Vector3[] AirBattlefieldTour(EnemyState flyer)
    {
        // The starting side comes from the sign of x; x exactly 0 counts as the positive side.
        var side = flyer.Position.x < 0f ? -1f : 1f;
        var points = new List<Vector3>();
        if (flyer.ContractWave == 0)
        {
            // Outside contracts, Frost Drakes and light gunships fly a short
            // three-point sweep down their own flank.
            if (flyer.Kind == EnemyKind.FrostDrake ||
                flyer.Kind == EnemyKind.OrcLightGunship)
            {
                // threat is 115, 138 or 161 depending on Id % 3. For example, Id 5 on the negative
                // side gives (-161,18,-90), (-149,18,24), (-55,18,88).
                var threat = 115 + flyer.Id % 3 * 23;
                return new[] { new Vector3(side * threat, 18f, -90f),
                               new Vector3(side * (threat - 12f), 18f, 24f),
                               new Vector3(side * 55f, 18f, 88f) };
            }
        }
        // Other flyers get four points. For example, starting on side 1: (95,-30), (-95,-30),
        // (-95,50), (95,50), so the second pass crosses back.
        foreach (var z in new[] { -30f, 50f })
        {
            // Cross the field at two depths, alternating sides.
            points.Add(new Vector3(side * 95f, 18f, z));
            points.Add(new Vector3(-side * 95f, 18f, z));
            side = -side;
        }
        return points.ToArray();
    }
    /// <summary>
    /// Builds the tour on first use. Returns false once every waypoint is done; AirPatrol stays
    /// set, so the tour is not rebuilt.
    /// </summary>
    private bool TickFlyingPatrol(EnemyState flyer, float dt)
    {
        if (flyer.AirPatrol == null)
        {
            flyer.AirPatrol = AirBattlefieldTour(flyer);
            flyer.AirPatrolIndex = 0;
        }
        if (flyer.AirPatrolIndex >= flyer.AirPatrol.Length) return false;
        var target = flyer.AirPatrol[flyer.AirPatrolIndex];
        // The tour's height of 18 is replaced with 8 above the ground, but never below 10.
        target.y = Mathf.Max(10f, map.GroundHeight(target) + 8f);
        if (FlatDistance(flyer.Position, target) < 7f)
        {
            // A patrol hovers over each waypoint before committing to the
            // next leg.
            if (flyer.AirPatrolUntil <= 0f) flyer.AirPatrolUntil = Elapsed + 12f;
            if (Elapsed >= flyer.AirPatrolUntil)
            {
                // The tick that advances to the next waypoint moves nothing but still reports that
                // the patrol is active.
                flyer.AirPatrolIndex++; flyer.AirPatrolUntil = 0f; return true;
            }
            // While hovering, the target circles 6 units around the waypoint, with the phase
            // offset by Id so that flyers drift apart.
            var loiter = (Elapsed + flyer.Id) * .28f;
            target += new Vector3(Mathf.Cos(loiter) * 6f, 0f, Mathf.Sin(loiter) * 6f);
        }
        // War airships turn at most 22 degrees per second; other flyers turn at once through Face.
        if (flyer.Kind == EnemyKind.OrcWarAirship)
        {
            var facing = target - flyer.Position;
            flyer.Facing = Mathf.MoveTowardsAngle(flyer.Facing,
                Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg,
                22f * dt);
        }
        else Face(flyer, target);
        flyer.Position = Vector3.MoveTowards(flyer.Position, target, EffectiveSpeed(flyer) * dt);
        // Movement may lower the flyer toward its target, but never below 8 units above the
        // ground.
        flyer.Position.y = Mathf.Max(flyer.Position.y, map.GroundHeight(flyer.Position) + 8f);
        return true;
    }
    private void FreezeByDrake(MemberCombatState member)
    {
        // A member is frozen at most once until it thaws, and not again within the grace window
        // that TickDrakeThaw sets.
        if (member.FrozenForWave || Elapsed < member.DrakeThawGraceUntil) return;
        member.FrozenForWave = true;
        member.DrakeFrozenUntil = Elapsed + 12f;
    }
    private void TickDrakeThaw()
    {
        for (var i = FrozenAreas.Count - 1; i >= 0; i--)
            if (Elapsed >= FrozenAreas[i].CreatedAt + 12f) FrozenAreas.RemoveAt(i);
        foreach (var unit in Defenders)
            foreach (var member in unit.Members)
            {
                if (!member.FrozenForWave || Elapsed < member.DrakeFrozenUntil) continue;
                member.FrozenForWave = false;
                // Thawed members get 4 s in which FreezeByDrake ignores them.
                member.DrakeThawGraceUntil = Elapsed + 4f;
            }
    }
    private void ResetIronCounterBattery()
    {
        // -1 means no site is noted or targeted; 0 means no wind-up or cooldown is pending.
        ironCannonSite = ironCounterSite = -1;
        ironCounterAt = ironCounterReadyAt = 0f;
    }
    private void NoticeIronCannonHit(EnemyState boss, int site)
    {
        // Only the latest cannon hit on a live contract-wave-10 boss is kept; each later hit
        // replaces the site.
        if (boss.ContractWave == 10 && boss.Alive) ironCannonSite = site;
    }
    /// Resolve the boss's counter-strike on the outpost whose cannon hit it
    /// once the wind-up ends. Return true while that strike is occupying the
    /// boss's cast slot.
    private bool TickIronCounterBattery(EnemyState boss)
    {
        if (boss.ContractWave != 10 || !boss.Alive) return false;
        var effectIndex = CouncilModel.Definitions.Length + (int)boss.Kind;
        var crackle = new Color(1f, .34f, .12f);
        // A positive ironCounterAt means a wind-up is in progress; otherwise the code checks
        // whether to start one.
        if (ironCounterAt > 0f)
        {
            if (boss.ChannelUntil <= 0f || boss.StunnedUntil > Elapsed ||
                boss.KnockbackVelocity.sqrMagnitude > .05f)
            {
                // A staggered/knocked-back charge is an ordinary failed cast.
                ironCounterAt = 0f; ironCounterSite = -1; boss.ChannelUntil = 0f;
                // An interrupted wind-up leaves a 4 s cooldown and returns false, freeing the boss
                // for other actions.
                ironCounterReadyAt = Elapsed + 4f; return false;
            }
            if (Elapsed < ironCounterAt) return true;
            ironCounterAt = 0f; boss.ChannelUntil = 0f;
            // A site that is missing, untargetable or beyond 42 units at release wastes the
            // strike, and the 10 s cooldown set at the start still applies.
            if (ironCounterSite < 0 || ironCounterSite >= Outposts.States.Length) return false;
            var site = Outposts.States[ironCounterSite]; ironCounterSite = -1;
            if (!site.Targetable || FlatSqr(boss.Position, site.Position) > 42f * 42f) return false;
            // Damage rises 20% per player past the first, with players clamped to 1–4. For
            // example, 4 players deal 1.6x.
            var counterDamage = IronCounterDamage
                * (1f + .2f * (Mathf.Clamp(WavePlayers, 1, 4) - 1));
            var destroyed = Outposts.Damage(site.Id, counterDamage, Elapsed, WaveNumber);
            // Six ground sparks run from the boss to the outpost at sixths of the distance; the
            // last one sits on the site.
            for (var step = 1; step <= 6; step++)
            {
                var point = Vector3.Lerp(boss.Position, site.Position, step / 6f);
                point.y = map.GroundHeight(point) + .10f;
                AddEffect(point, point, crackle, .6f, 1.6f, 1, true, effectIndex: effectIndex,
                          effectSpriteControlsTiming: true);
            }
            AddEffect(boss.Position + Vector3.up * 3f, site.Position + Vector3.up * 1.5f,
                      crackle, .5f, .7f, 0,
                      effectIndex: effectIndex, effectSpriteControlsTiming: true);
            AddEffect(site.Position, site.Position, crackle, .85f, 4.6f, 1, true, effectIndex: effectIndex,
                      effectSpriteControlsTiming: true);
            OnImpact?.Invoke(3);
            EventMessage = destroyed ? site.Name.ToUpperInvariant() + " FALLS TO THE IRON CHALLENGER."
                : "SIEGE QUAKE — " + site.Name + " takes a heavy blow. Interrupt the next wind-up.";
            return true;
        }
        // A new wind-up needs a noted site, an expired cooldown, and a boss that is free: not
        // channelling, attacking or stunned, with no contract cast pending.
        if (ironCannonSite < 0 || ironCannonSite >= Outposts.States.Length ||
            Elapsed < ironCounterReadyAt || boss.ChannelUntil > 0f ||
            boss.AttackUntil > Elapsed || boss.StunnedUntil > Elapsed ||
            (Contract != null && Contract.BossCastAt > 0f)) return false;
        var occupied = Outposts.States[ironCannonSite];
        // If the noted outpost is not eligible, the note is dropped, so only a later cannon hit
        // can trigger a counter.
        if (!occupied.Targetable || occupied.UnlockWave > WaveNumber ||
            FlatSqr(boss.Position, occupied.Position) > 42f * 42f)
        { ironCannonSite = -1; return false; }
        // The noted site becomes the target. Release comes after 1.6 s, and the next wind-up can
        // start no earlier than 10 s from now.
        ironCounterSite = ironCannonSite; ironCannonSite = -1;
        ironCounterAt = Elapsed + 1.6f;
        ironCounterReadyAt = Elapsed + 10f;
        boss.ChannelUntil = ironCounterAt;
        boss.TelegraphPosition = occupied.Position;
        MarkEnemyAttack(boss, occupied.Position, 1.95f);
        AddEffect(occupied.Position, occupied.Position, crackle, 1.6f, 4.6f, 1,
                  effectSpriteControlsTiming: true, effectIndex: effectIndex);
        EventMessage = "SIEGE QUAKE — the Iron Challenger targets " +
            occupied.Name + ". Interrupt the raised glaive!";
        return true;
    }
    /// Fill legendaryTargets with up to `cap` hittable enemies nearest to the
    /// center, nearest first, and return how many were selected.
    private int SelectLegendaryTargets(Vector3 center, float radius, UnitDef def,
                                       int cap, bool groundOnly,
                                       EnemyState excludeA = null,
                                       EnemyState excludeB = null,
                                       float maxHeight = float.PositiveInfinity)
    {
        // The buffer is cleared so entries past the returned count are null, and cap cannot exceed
        // the buffer's length.
        for (var i = 0; i < legendaryTargets.Length; i++) legendaryTargets[i] = null;
        cap = Mathf.Clamp(cap, 0, legendaryTargets.Length);
        var selected = 0;
        Collect(center, radius, legendaryCandidates);
        foreach (var enemy in legendaryCandidates)
        {
            // maxHeight limits the absolute vertical gap to the center, so Ironroot skips enemies
            // well above or below.
            if (ReferenceEquals(enemy, excludeA) || ReferenceEquals(enemy, excludeB) ||
                !CanHit(def, enemy) || groundOnly && enemy.Flying ||
                Mathf.Abs(enemy.Position.y - center.y) > maxHeight) continue;
            var distance = FlatSqr(enemy.Position, center);
            var insert = 0;
            // This is an insertion sort limited to cap entries. For example, with cap 2 holding
            // distances [4, 9], a new 1 inserts at 0, 4 shifts to slot 1 and 9 drops out; selected
            // stays 2.
            while (insert < selected)
            {
                var other = legendaryTargets[insert];
                var otherDistance = FlatSqr(other.Position, center);
                if (distance < otherDistance || distance == otherDistance && enemy.Id < other.Id) break;
                insert++;
            }
            if (insert >= cap) continue;
            for (var move = Mathf.Min(selected, cap - 1); move > insert; move--)
                legendaryTargets[move] = legendaryTargets[move - 1];
            legendaryTargets[insert] = enemy;
            selected = Mathf.Min(cap, selected + 1);
        }
        return selected;
    }
    /// Tempest opens at its normal fire volume, then chains through up to two
    /// more enemies at 60% and 36%. Ironroot hits a ground target and splashes
    /// up to two nearby ground enemies for half damage.
    private bool LegendaryBasic(DefenderState source, MemberCombatState member,
                                EnemyState target, float damage)
    {
        if (replica || target == null || !target.Alive) return false;
        var def = CouncilModel.Definitions[(int)source.Squad.Kind];
        if (source.Squad.Kind == UnitKind.TempestArchon)
        {
            // The Tempest chain damage goes 100% → 60% → 36%, because damage is multiplied by .6
            // after each jump.
            member.AttackUntil = Mathf.Max(member.AttackUntil, Elapsed + .5f);
            var previous = target; EnemyState secondary = null;
            var origin = TempestStaffTip(source, member);
            var hit = false;
            for (var jump = 0; jump < 3 && target != null; jump++)
            {
                var next = target.Position + Vector3.up * .65f;
                AddEffect(origin, next, TempestColor, .6f, .16f,
                          effectSpriteOrdinal: LegendaryChainSequence,
                          effectIndex: (int)source.Squad.Kind, star: source.Squad.Star);
                // Each segment starts where the previous one ended.
                hit |= Hit(target, damage, source, member, false, jump == 0, false, -1f, origin);
                origin = next; damage *= .6f;
                if (jump == 1) secondary = target;
                // The next link is the nearest hittable enemy within 4.5 units of the current one.
                // It excludes the first target and, from the second jump on, the second target as
                // well. Its index 0 is read at once because the buffer is shared.
                target = SelectLegendaryTargets(target.Position, 4.5f, def, 1,
                                                false, previous, secondary) > 0
                    ? legendaryTargets[0] : null;
            }
            return hit;
        }
        // Any other kind, or a flying target for Ironroot, gets no legendary basic attack.
        if (source.Squad.Kind != UnitKind.IronrootAncient || target.Flying) return false;
        member.AttackUntil = Mathf.Max(member.AttackUntil, Elapsed + .8f);
        var center = target.Position;
        var hitCenter = Hit(target, damage, source, member, false, true);
        // Up to two ground enemies within the splash radius and 2.5 units vertically, other than
        // the main target, each take half damage.
        var splash = SelectLegendaryTargets(center, def.SplashRadius, def, 2, true,
                                            target, null, 2.5f);
        for (var i = 0; i < splash; i++)
            hitCenter |= Hit(legendaryTargets[i], damage * .5f, source, member);
        AddEffect(member.Position + Vector3.up * 1.4f, center + Vector3.up * .7f,
                  IronrootColor, .6f, def.SplashRadius,
                  effectSpriteOrdinal: IronrootCleaveSequence,
                  effectIndex: (int)source.Squad.Kind, star: source.Squad.Star);
        return hitCenter;
    }
    private bool CastIronrootBastion(DefenderState source, MemberCombatState member)
    {
        if (replica || !member.Alive || member.FrozenForWave) return false;
        var rootDef = CouncilModel.Definitions[(int)UnitKind.IronrootAncient];
        // This roots up to IronrootRootTargets ground enemies within 6 units and 2.5 units
        // vertically.
        for (int i = SelectLegendaryTargets(member.Position, 6f, rootDef,
            IronrootRootTargets, true, null, null, 2.5f), j = 0; j < i; j++)
            ApplyControlCore(legendaryTargets[j], 0f, 3f, 1f);
        // The caster is always first in the list. Allies within 6 units (36 squared) are sorted in
        // after it by distance, then Id, and the list is trimmed to IronrootShieldTargets.
        ironrootFriends.Clear(); ironrootFriends.Add(member);
        foreach (var unit in Defenders)
        {
            if (!unit.Alive || unit.Members == null) continue;
            foreach (var friend in unit.Members)
            {
                if (ReferenceEquals(friend, member) || !friend.Alive || friend.FrozenForWave) continue;
                var distance = FlatSqr(friend.Position, member.Position);
                if (distance > 36f) continue;
                var index = 1; while (index < ironrootFriends.Count)
                {
                    var other = ironrootFriends[index];
                    var otherDistance = FlatSqr(other.Position, member.Position);
                    if (distance < otherDistance || distance == otherDistance && friend.Id < other.Id) break;
                    index++;
                }
                if (index >= IronrootShieldTargets) continue;
                ironrootFriends.Insert(index, friend);
                if (ironrootFriends.Count > IronrootShieldTargets)
                    ironrootFriends.RemoveAt(IronrootShieldTargets);
            }
        }
        foreach (var friend in ironrootFriends)
        {
            ExpireShield(friend);
            // The shieldwall part is raised to at least 25% of max health, and only the increase
            // is added to ShieldHealth, so other shielding is kept. For example, MaxHealth 200,
            // shieldwall 20 and ShieldHealth 30 become 50 and 60.
            var shield = Mathf.Max(friend.ShieldwallHealth, .25f * friend.MaxHealth);
            friend.ShieldHealth += shield - friend.ShieldwallHealth;
            friend.ShieldwallHealth = shield;
            // The shield lasts at least 4 s more, and a longer existing timer is kept.
            friend.ShieldUntil = Mathf.Max(friend.ShieldUntil, Elapsed + 4f);
        }
        AddEffect(member.Position, member.Position, IronrootColor, 4f, 6f, 1,
                  effectSpriteOrdinal: IronrootBastionSequence,
                  effectIndex: (int)source.Squad.Kind, effectSpriteControlsTiming: true,
                  star: source.Squad.Star);
        return true;
    }
    private bool CastTempestStorm(DefenderState source, MemberCombatState member,
                                  EnemyState target, float damage)
    {
        if (replica || target == null ||
            !CanHit(CouncilModel.Definitions[(int)source.Squad.Kind], target)) return false;
        // Removing this member's earlier Tempest areas means each member has at most one storm at
        // a time.
        for (var i = Areas.Count - 1; i >= 0; i--)
            if (Areas[i].SourceKind == (int)UnitKind.TempestArchon && Areas[i].OwnerMember == member.Id)
                Areas.RemoveAt(i);
        // The storm is placed on the ground under the target, passing 55% of the cast damage to
        // QueueArea.
        var point = target.Position; point.y = map.GroundHeight(point) + .06f;
        QueueArea(source, member, point, 5.5f, damage * .55f, .35f,
                  Elapsed + .45f, .5f, 6, .7f, .35f);
        // The storm effect travels from the staff tip to the target point.
        AddEffect(TempestStaffTip(source, member), point, TempestColor,
                  .45f, 5.5f, 1, effectSpriteOrdinal: TempestStormSequence,
                  effectIndex: (int)source.Squad.Kind, effectSpriteControlsTiming: true,
                  star: source.Squad.Star);
        return true;
    }
    /// <summary>
    /// The staff offset turns with the member's facing and grows with the squad's star-based scale.
    /// </summary>
    private static Vector3 TempestStaffTip(DefenderState source, MemberCombatState member) =>
        member.Position + Quaternion.Euler(0f, member.Facing, 0f)
            * new Vector3(.7f, 3.08f, .3f)
            * BattlePresentation.FriendlyScale(source.Squad.Star);
}
}
