/*
 * Drives two off-road enemy behaviours and the phalanx canopy shield. Flanking enemies registered
 * in wolfFlanks follow a trail, break off to fight nearby melee guards, hunt reachable ranged
 * squads on high ground, then path back to a road; AdvanceWolf moves them and records the ground
 * covered for the retreat. For marching waves, ArrangeMarchingAssaults first reorders each spawn
 * packet into per-lane formations. InitializeMarchPlans then builds one MarchPlatoon per group,
 * which InitializeMarchingEnemy needs before any marcher is placed, and TickMarch or
 * TickMarchFollower moves members in lockstep until a disruption breaks the whole platoon.
 * Phalanxes raise a timed shield when blockable fire is about to land near them or sheltered
 * allies, and AbsorbPhalanxShield soaks damage with it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
public sealed partial class BattleSimulation
{
    /// <summary>
    /// Returns false only when the enemy has no flank state; otherwise it returns true, having
    /// moved or held the enemy this tick. Each tick the priority is: a nearby melee guard, the
    /// current hunt target, a new nest search, the return path, then the trail.
    /// </summary>
    bool TickWolfFlank(EnemyState enemy, float dt)
    {
        if (!wolfFlanks.TryGetValue(enemy.Id, out var flank)) return false;
        // Skitterers never escort, hunt or return; they walk the trail and rejoin the home route
        // at its end.
        if (enemy.Kind == EnemyKind.Skitterer) {
            if (AdvanceWolf(enemy, flank.Trail, ref flank.Index, dt)) FinishCritterTrail(enemy, flank);
            return true;
        }
        // Hunting latches on once the trail index reaches HuntStart and is never cleared here.
        if (flank.Index >= flank.HuntStart) flank.Hunting = true;
        var guarded = WolfEscort(enemy, flank);
        if (guarded.Member != null) {
            // Each new guard gets a fresh WolfFlank used only to chase that guard, so the main
            // flank's trail, chase and target survive the interruption.
            if (flank.Escort == null || flank.EscortTarget != guarded.Member.Id) {
                flank.Escort = new WolfFlank();
                flank.EscortTarget = guarded.Member.Id;
            }
            EngageWolf(enemy, flank.Escort, guarded, dt);
            return true;
        }
        // The guard is gone, so restore the interrupted activity: restart the return, force a
        // repath to the hunt target, splice back onto the trail, or head home if the trail is
        // unreachable.
        if (flank.Escort != null) {
            flank.Escort = null;
            flank.EscortTarget = -1;
            if (flank.Returning) BeginWolfReturn(enemy, flank);
            else if (flank.Target >= 0) {
                flank.Chase = null;
                flank.RepathAt = 0;
            } else if (map.TryCreatureGroundPath(enemy.Position, flank.Trail[Mathf.Min(flank.Index, flank.Trail.Length - 1)], out var guardedRoad)) {
                // Splice a path back onto the remaining trail after the
                // escort interruption.
                var merged = new List<Vector3>(guardedRoad);
                // Old trail points after Index follow the new ground path, so old index k lands at
                // guardedRoad.Length + k - Index - 1.
                for (int stop = flank.Index + 1; stop < flank.Trail.Length; stop++) merged.Add(flank.Trail[stop]);
                // HuntStart is remapped by the same shift: with a 4-point road, Index 5 and
                // HuntStart 8 it becomes 4 + 8 - 5 - 1 = 6, where old point 8 now sits; Max keeps
                // it at least 1.
                flank.HuntStart = Mathf.Max(1, guardedRoad.Length + flank.HuntStart - flank.Index - 1);
                flank.Trail = merged.ToArray();
                // Index 1 skips the first point of the spliced path.
                flank.Index = 1;
            } else BeginWolfReturn(enemy, flank);
        }
        // The hunt target is only kept within 26 m; an empty DefenderTarget means no target.
        var target = flank.Target >= 0 ? ShadowMember(enemy, flank.Target, 26f, true) : new DefenderTarget();
        // A target that can no longer be shadowed ends the hunt and sends the wolf home.
        if (flank.Target >= 0 && target.Member == null) {
            flank.Target = -1;
            BeginWolfReturn(enemy, flank);
        }
        if (!flank.Returning && flank.Hunting && target.Member == null
            && Elapsed >= flank.SearchAt) {
            // Nest searches run at most every 1.2 s because each one may try up to three ground
            // paths.
            flank.SearchAt = Elapsed + 1.2f;
            target = WolfNest(enemy, flank);
            if (target.Member != null) {
                flank.Target = target.Member.Id;
                flank.Returning = false;
            }
        }
        if (target.Member != null) {
            EngageWolf(enemy, flank, target, dt);
            return true;
        }
        // While returning, a null Chase means BeginWolfReturn found no path; it is retried after
        // RepathAt, and the wolf stands still until then.
        if (flank.Returning) {
            if (flank.Chase == null) {
                if (Elapsed >= flank.RepathAt) BeginWolfReturn(enemy, flank);
                return true;
            }
            // At the end of the return path the enemy resumes road movement at the route and
            // segment BeginWolfReturn chose, and its flank state is dropped.
            if (AdvanceWolf(enemy, flank.Chase, ref flank.ChaseIndex, dt)) {
                enemy.Route = flank.ReturnRoute;
                enemy.Segment = flank.ReturnSegment;
                wolfFlanks.Remove(enemy.Id);
            }
            return true;
        }
        // Neither fighting nor returning: keep walking the trail and rejoin the home route once it
        // is used up.
        if (AdvanceWolf(enemy, flank.Trail, ref flank.Index, dt)) FinishCritterTrail(enemy, flank);
        return true;
    }
    /// <summary>
    /// Hands the enemy back to road movement at HomeRoute and RejoinSegment and removes its flank
    /// entry, so TickWolfFlank returns false from the next tick.
    /// </summary>
    void FinishCritterTrail(EnemyState enemy, WolfFlank flank)
    {
        enemy.Route = flank.HomeRoute;
        enemy.Segment = flank.RejoinSegment;
        wolfFlanks.Remove(enemy.Id);
    }
    DefenderTarget WolfEscort(EnemyState enemy, WolfFlank flank)
    {
        // Assignment is sticky while the current guard stays within the
        // short leash window and reachable over the ground.
        if (flank.EscortTarget >= 0) {
            // Keeping the current guard uses the same 3.6 m reach as a fresh search but skips the
            // height check.
            var current = ShadowMember(enemy, flank.EscortTarget, 3.6f, false);
            if (current.Member != null && IsMelee(current.Squad.Squad.Kind)
                && map.CreatureGroundSegment(enemy.Position, current.Member.Position)) return current;
        }
        var best = new DefenderTarget();
        // Starting bestDistance at 3.6 lets the strict comparison below also act as the range
        // limit.
        float bestDistance = 3.6f;
        foreach (var squad in Defenders) {
            // Squads whose centre lies beyond 3.6 m plus MemberReach are skipped before their
            // members are tested one by one.
            if (!squad.Alive || !IsMelee(squad.Squad.Kind)
                || FlatSqr(enemy.Position, squad.Position) > (3.6f + squad.MemberReach) * (3.6f + squad.MemberReach)) continue;
            foreach (var member in squad.Members) {
                float distance = FlatDistance(enemy.Position, member.Position);
                // A candidate must be alive, not frozen for the wave, within 1.5 m of height and
                // joined by a ground segment; the nearest one wins.
                if (!member.Alive || member.FrozenForWave || distance >= bestDistance
                    || Mathf.Abs(member.Position.y - enemy.Position.y) > 1.5f
                    || !map.CreatureGroundSegment(enemy.Position, member.Position)) continue;
                bestDistance = distance;
                best = new DefenderTarget { Squad = squad, Member = member, Distance = distance };
            }
        }
        return best;
    }
    DefenderTarget WolfNest(EnemyState enemy, WolfFlank flank)
    {
        // A prowler only commits to a nest it can reach. Try paths to the
        // three nearest candidates only.
        var targets = new List<DefenderTarget>();
        foreach (var squad in Defenders) {
            // Only ranged, non-flying squads anchored on high ground within 18 m plus member reach
            // count as nests.
            if (!squad.Alive || IsMelee(squad.Squad.Kind) || IsFriendlyFlying(squad.Squad.Kind)
                || !map.IsHighGround(squad.Anchor)
                || FlatSqr(enemy.Position, squad.Position) > (18f + squad.MemberReach) * (18f + squad.MemberReach)) continue;
            foreach (var member in squad.Members) {
                if (member.Alive && !member.FrozenForWave
                    && FlatSqr(enemy.Position, member.Position) < 18 * 18) targets.Add(new DefenderTarget { Squad = squad, Member = member, Distance = FlatDistance(enemy.Position, member.Position) });
            }
        }
        // Sorting by flat distance sends the three path attempts to the nearest members first.
        targets.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        for (int n = 0; n < Mathf.Min(3, targets.Count); n++)
            if (map.TryCreatureGroundPath(enemy.Position, targets[n].Member.Position, out var path)) {
                // Success also primes the chase path, destination and repath time, so EngageWolf
                // can use them without a second path search.
                flank.Chase = path; flank.ChaseIndex = 1;
                flank.Destination = targets[n].Member.Position;
                flank.RepathAt = Elapsed + 1.2f;
                return targets[n];
            }
        // When no nest is reachable, the flank is left untouched.
        return new DefenderTarget();
    }
    void EngageWolf(EnemyState enemy, WolfFlank flank, DefenderTarget target, float dt)
    {
        // A pounce, when TryWolfPounce takes one, replaces both the bite and the movement for this
        // tick.
        if (TryWolfPounce(enemy, target)) return;
        // Bite range is 1.75 m flat and 1.4 m of height, over a ground segment.
        if (FlatDistance(enemy.Position, target.Member.Position) <= 1.75f
            && Mathf.Abs(target.Member.Position.y - enemy.Position.y) <= 1.4f
            && map.CreatureGroundSegment(enemy.Position, target.Member.Position)) {
            Face(enemy, target.Member.Position);
            if (enemy.Cooldown <= 0) {
                MarkEnemyAttack(enemy, target.Member.Position, 0.6f);
                // Bites land at most every 0.85 s, and damage is 3.2 scaled by the wolf's star.
                enemy.Cooldown = 0.85f;
                DamageSoldier(target.Squad, target.Member,
                    3.2f * CouncilModel.StarScale(enemy.Star), true);
            }
            return;
        }
        // The temporary path names its target explicitly, so recompute the
        // journey when the target has moved away from the cached destination
        // or the path has been used up.
        if (flank.Chase == null
            || FlatSqr(flank.Destination, target.Member.Position) > 4f
            || (Elapsed >= flank.RepathAt && flank.ChaseIndex >= flank.Chase.Length)) {
            // Repaths are throttled to one every 1.2 s, and until then the wolf stays put rather
            // than follow a stale path. The 4 in the test above is 2 squared, so a target more
            // than 2 m from the cached destination forces a repath.
            if (Elapsed < flank.RepathAt) return;
            flank.RepathAt = Elapsed + 1.2f;
            if (!map.TryCreatureGroundPath(enemy.Position, target.Member.Position, out var path)) {
                // Only a hunt target is abandoned when no path exists; an escort guard is retried
                // after the throttle.
                if (flank.Target == target.Member.Id) {
                    flank.Target = -1;
                    BeginWolfReturn(enemy, flank);
                }
                return;
            }
            flank.Chase = path;
            flank.ChaseIndex = 1;
            flank.Destination = target.Member.Position;
        }
        AdvanceWolf(enemy, flank.Chase, ref flank.ChaseIndex, dt);
    }
    bool AdvanceWolf(EnemyState enemy, Vector3[] path, ref int index, float dt)
    {
        // A missing or empty path counts as finished, like a completed trail.
        if (path == null || path.Length == 0) return true;
        // The budget is this tick's travel distance and is spent across successive waypoints, so
        // the wolf does not stall at corners.
        float budget = EffectiveSpeed(enemy) * dt;
        // At most eight iterations per tick, skipped waypoints included, bound the work on dense
        // paths.
        for (int steps = 0; index < path.Length && budget > 0 && steps++ < 8; ) {
            // A splice may place the same waypoint twice; skip a waypoint
            // that has already been reached.
            var next = path[index];
            float distance = Vector3.Distance(enemy.Position, next);
            if (distance < 0.025f) { index++; continue; }
            var moved = Vector3.MoveTowards(enemy.Position, next, budget);
            float step = Vector3.Distance(enemy.Position, moved);
            // Never face along a zero-length step.
            if (step > 0.0001f) Face(enemy, moved);
            enemy.Position = moved;
            budget -= step;
            // Reaching the waypoint, within a small tolerance, advances the index so leftover
            // budget carries on to the next one.
            if (step >= distance - 0.0001f) index++;
        }
        // Record the ground actually covered so the wolf can retrace it home.
        if (wolfFlanks.TryGetValue(enemy.Id, out var tracked) && !tracked.Returning
            && tracked.Track.Count < 2048
            && (tracked.Track.Count == 0
                || Vector3.Distance(tracked.Track[tracked.Track.Count - 1], enemy.Position) > 0.55f)) {
            // The track is recorded only while outbound, capped at 2048 points spaced more than
            // 0.55 m apart, and it uses the main flank entry even while moving along an escort
            // path.
            tracked.Track.Add(enemy.Position);
        }
        // True once the index has passed the last waypoint.
        return index >= path.Length;
    }
    void BeginWolfReturn(EnemyState enemy, WolfFlank flank)
    {
        // Head for the nearest reachable road waypoint; failing that, retrace
        // the recorded track.
        flank.Returning = true;
        // Returning overrides any hunt. RepathAt, 2 s ahead, is when TickWolfFlank retries if
        // neither search below finds a path.
        flank.Target = -1;
        flank.Chase = null;
        flank.RepathAt = Elapsed + 2f;
        var candidates = new List<Vector3Int>();
        // Samples every third interior waypoint of every route within 65 m; first and last
        // waypoints are never candidates.
        for (int r = 0; r < map.Routes.Length; r++)
            for (int i = 1; i < map.Routes[r].Length - 1; i += 3) {
                float d = FlatDistance(enemy.Position, map.Routes[r][i]);
                // Distance is packed into z as whole centimetres, so candidates sort by an
                // integer, with the route in x and the waypoint in y; for example 12.346 m becomes
                // 1235.
                if (d < 65) candidates.Add(new Vector3Int(r, i, Mathf.RoundToInt(d * 100)));
            }
        candidates.Sort((a, b) => a.z.CompareTo(b.z));
        // Only the twelve nearest candidates get a path search.
        for (int c = 0; c < Mathf.Min(12, candidates.Count); c++) {
            var candidate = candidates[c];
            var anchor = map.Routes[candidate.x][candidate.y];
            if (!map.TryCreatureGroundPath(enemy.Position, anchor, out var path)) continue;
            flank.Chase = path;
            flank.ChaseIndex = 1;
            flank.ReturnRoute = candidate.x;
            // The segment is one past the anchor, so road movement heads onward from it rather
            // than back to it.
            flank.ReturnSegment = candidate.y + 1;
            return;
        }
        // Approach the latest reachable track point within eight metres and
        // walk the track backwards from there.
        for (int point = flank.Track.Count - 1; point >= 0; point--)
            if (FlatDistance(enemy.Position, flank.Track[point]) <= 8f
                && map.TryCreatureGroundPath(enemy.Position, flank.Track[point], out var approach)) {
                // The recall path is the approach followed by older track points in reverse,
                // ending at the track's first point.
                var recallPath = new List<Vector3>(approach);
                for (int reverse = point - 1; reverse >= 0; reverse--)
                    recallPath.Add(flank.Track[reverse]);
                flank.Chase = recallPath.ToArray();
                flank.ChaseIndex = 1;
                // Retracing hands back to the home route and segment rather than to a sampled
                // waypoint.
                flank.ReturnRoute = flank.HomeRoute;
                flank.ReturnSegment = flank.HomeSegment;
                return;
            }

    }
    public static float PhalanxCoverReduction(int star)
    {
        // Star 3 or higher gives 0.8, star 2 gives 0.72, and any other value, 0 and 1 included,
        // gives 0.65.
        return star >= 3 ? 0.8f : (star == 2 ? 0.72f : 0.65f);
    }
    public static bool HasMarchingAssault(int wave)
    {
        // A fixed set of waves, two of them given by named constants, have marching assaults.
        return wave == 5 || wave == 6 || wave == 8 || wave == WarAirshipWave
            || wave == 15 || wave == TimberBossWave || wave == 22 || wave == 25;
    }
    public static string MarchingHint(int wave)
    {
        // Returns a hint suffix that starts with a separator for marching waves, and nothing
        // otherwise.
        return HasMarchingAssault(wave)
            ? " | MARCHING VANGUARDS: raised shield canopies screen nearby allies"
              + " from arrows and bombs. Melee, stuns and magic open the advance"
            : "";
    }
    static bool MarchKind(EnemyKind kind)
    {
        // Phalanx, Footman and Troll count as march kinds.
        return kind == EnemyKind.Phalanx || kind == EnemyKind.Footman || kind == EnemyKind.Troll;
    }
    static int TakeMarchTroop(List<EnemySpawn> reserve, EnemyKind preferred, bool infantryOnly)
    {
        // An exact kind match comes first. Otherwise the first footman or phalanx is taken, and
        // trolls are also allowed when infantryOnly is false, since && binds tighter than ||.
        // Returns -1 when nothing fits.
        for (int i = 0; i < reserve.Count; i++) if (reserve[i].Kind == preferred) return i;
        for (int i = 0; i < reserve.Count; i++)
            if (reserve[i].Kind == EnemyKind.Footman || reserve[i].Kind == EnemyKind.Phalanx
                || !infantryOnly && reserve[i].Kind == EnemyKind.Troll) return i;
        return -1;
    }
    static void ArrangeMarchingAssaults(List<EnemySpawn> army, int wave, int players)
    {
        // Arrange each packet into lane formations. A packet that fills fewer
        // than twelve formation slots keeps its original order.
        if (!HasMarchingAssault(wave)) return;
        foreach (var packet in BuildPacketPlan(wave, players)) {
            // Works on a copy of the packet's slice; the army list is rewritten only once the
            // formation is accepted.
            var reserve = army.GetRange(packet.FirstSpawn, packet.Count);
            var rows = new List<EnemySpawn>(40);
            // Rows 0 to 2 use all three columns and rows 3 and 4 only the centre column, across
            // four lanes: 36 + 8 = 44 slots, filled row by row with lanes innermost.
            for (int row = 0; row < 5; row++)
                for (int column = 0; column < 3; column++)
                    for (int lane = 0; lane < 4; lane++) {
                    if (row >= 3 && column != 1) continue;
                    // Row preferences are shields in front, footmen behind, archers in the centre
                    // of row 2 flanked by footmen, then trolls and a warboss at the rear.
                    EnemyKind preferred = row == 0 ? EnemyKind.Phalanx
                        : row == 1 ? EnemyKind.Footman
                        : row == 2 ? (column == 1 ? EnemyKind.OrcArcher : EnemyKind.Footman)
                        : row == 3 ? EnemyKind.Troll : EnemyKind.Warboss;
                    // Rows 0 to 2 accept infantry fallbacks; rows 3 and 4 take only an exact troll
                    // or warboss and stay empty otherwise.
                    int found = TakeMarchTroop(reserve, preferred, row < 3);
                    if (found < 0 || row == 3 && reserve[found].Kind != EnemyKind.Troll
                        || row == 4 && reserve[found].Kind != EnemyKind.Warboss) continue;
                    var typed = reserve[found];
                    reserve.RemoveAt(found);
                    // Each lane of each packet gets its own group, four per packet: packet 2, lane
                    // 3 becomes 7.
                    typed.MarchGroup = (packet.Number - 1) * 4 + lane;
                    typed.MarchRoute = lane;
                    typed.MarchRow = row;
                    typed.MarchColumn = column;
                    rows.Add(typed);
                }
            // With fewer than twelve troops placed, for example a packet of ten footmen, the army
            // slice keeps its order.
            if (rows.Count < 12) continue;
            // Formation troops are written first and leftovers after them, into the same slice, so
            // the packet keeps its size and position.
            int write = packet.FirstSpawn;
            foreach (var typed in rows) army[write++] = typed;
            foreach (var spawn in reserve) army[write++] = spawn;
        }
    }

    void InitializeMarchPlans()
    {
        PrepareRoadShoulders();
        // Clearing both maps drops the platoons and followers of the previous wave.
        marchPlatoons.Clear();
        marchFollowers.Clear();
        foreach (var packet in PacketPlan) {
            for (int i = packet.FirstSpawn; i < packet.FirstSpawn + packet.Count; i++) {
                var spawn = schedule[i];
                // Only spawns given a group by ArrangeMarchingAssaults build platoons.
                if (spawn.MarchGroup < 0) continue;
                if (!marchPlatoons.TryGetValue(spawn.MarchGroup, out var platoon)) {
                    // The first spawn seen for a group creates its platoon on that lane's route
                    // and this wave's start segment.
                    platoon = new MarchPlatoon { Route = spawn.MarchRoute, Start = map.StartSegment(spawn.MarchRoute, WaveNumber) };
                    marchPlatoons.Add(spawn.MarchGroup, platoon);
                }
                // Every member overwrites ReadyAt, so it ends as the packet-window time of the
                // group's last spawn: with StartAt 10, EndAt 30, Count 20 and the last member at
                // offset 14, it is 10 + 15/20 * 20 = 25.
                platoon.ReadyAt = packet.StartAt + (i - packet.FirstSpawn + 1)
                    / (float)packet.Count * (packet.EndAt - packet.StartAt);
            }
        }
    }
    void InitializeMarchingEnemy(EnemyState enemy, EnemySpawn spawn)
    {
        // A spawn with no group may still join a platoon as a follower.
        if (spawn.MarchGroup < 0) { InitializeMarchFollower(enemy); return; }
        if (!marchPlatoons.TryGetValue(spawn.MarchGroup, out var platoon)) return;
        // Spawn spacing is MarchRowSpacing from wave ten when the platoon starts at segment 0, and
        // otherwise the per-wave spacing used while ticking.
        float spacing = WaveNumber >= 10 && platoon.Start == 0 ? MarchRowSpacing : MarchRowsAtWave(WaveNumber);
        enemy.MarchGroup = spawn.MarchGroup;
        enemy.MarchRow = spawn.MarchRow;
        // Columns 0, 1 and 2 give lateral offsets of minus one, zero and plus one column width.
        enemy.Lane = (spawn.MarchColumn - 1) * MarchColumnsAtWave(WaveNumber);
        // Each row spawns its row spacing times its row number behind the start point, so the
        // front row stands at the start and later rows queue back along the road.
        enemy.Position = MarchPoint(platoon, -spawn.MarchRow * spacing, enemy.Lane, out int segment);
        enemy.Segment = segment;
        platoon.Members.Add(enemy);
        // The marcher faces a point one metre further along its own lane.
        var forward = MarchPoint(platoon, 1f - spawn.MarchRow * spacing, enemy.Lane, out _);

        Face(enemy, forward);
    }
    /// <summary>
    /// Converts a distance along the platoon route, measured from its start waypoint, plus a
    /// lateral lane offset, into a ground point and the index of the segment's end waypoint.
    /// </summary>
    Vector3 MarchPoint(MarchPlatoon platoon, float distance, float lane, out int segment)
    {
        // A road-shoulder point takes precedence when TryShoulderMarchPoint provides one.
        if (TryShoulderMarchPoint(platoon, distance, lane, out var shoulder, out segment)) return shoulder;
        // From wave ten the frontage must never widen. The segment step in
        // TickMarch uses the same clamp, so a marcher cannot snap to a wider
        // footprint.
        if (WaveNumber >= 10) lane = Mathf.Clamp(lane, -1.25f, 1.25f);
        var route = map.Routes[platoon.Route];
        int start = platoon.Start;
        // The default segment is the first one after the start, clamped to the last waypoint.
        segment = Mathf.Min(start + 1, route.Length - 1);
        var direction = route[segment] - route[start];
        direction.y = 0;
        direction.Normalize();
        // Negative distances extend the first segment backwards from the start waypoint, and the
        // left perpendicular (-z, x) carries the lane offset.
        if (distance < 0) {
            var point = route[start] + direction * distance
                + new Vector3(-direction.z, 0, direction.x) * lane;
            point.y = map.GroundHeight(point);
            return point;
        }
        // Positive distances walk the segments, subtracting each length: with lengths 4 and 6, a
        // distance of 7 lands 3 m into the second segment and reports that segment's end index.
        for (int i = start + 1; i < route.Length; i++) {
            var delta = route[i] - route[i - 1];
            delta.y = 0;
            float length = delta.magnitude;
            // Near-zero segments are skipped, so the division below never uses a zero length.
            if (length < 0.001f) continue;
            // On the last segment the distance is capped at its length, so points never pass the
            // route end.
            if (distance <= length || i == route.Length - 1) {
                segment = i;
                direction = delta / length;
                var point = route[i - 1] + direction * Mathf.Min(distance, length)
                    + new Vector3(-direction.z, 0, direction.x) * lane;
                point.y = map.GroundHeight(point);
                return point;
            }
            distance -= length;
        }
        // Reached only when no usable segment remains, and no lane offset or ground snap is
        // applied.
        return route[route.Length - 1];
    }
    /// <summary>
    /// One member breaking dissolves its whole platoon. Every member's MarchGroup becomes -1, so
    /// TickMarch sends them to TickMarchFollower, and TryMarchRear finds no formation member.
    /// </summary>
    void BreakMarch(EnemyState enemy)
    {
        MarchPlatoon platoon;
        if (enemy.MarchGroup >= 0) {
            if (!marchPlatoons.TryGetValue(enemy.MarchGroup, out platoon)) return;
        } else if (!marchFollowers.TryGetValue(enemy.Id, out platoon)) {
            return;
        }
        // A platoon breaks only once.
        if (platoon.Broken) return;
        platoon.Broken = true;
        foreach (var member in platoon.Members) member.MarchGroup = -1;
    }
    bool TickMarch(EnemyState enemy, float dt)
    {
        if (enemy.MarchGroup < 0) return TickMarchFollower(enemy, dt);
        if (!marchPlatoons.TryGetValue(enemy.MarchGroup, out var platoon)) return false;
        // A shaman leaves the march when a defender is within 10.5 m (12 * 0.875).
        var shamanTarget = enemy.Kind == EnemyKind.OrcShaman
            && FindDefender(enemy.Position, 12 * 0.875f, true, true).Member != null;
        // Any stun, slow, knockback, defender within 9 m, broken barrier or already broken platoon
        // breaks the march for all members.
        if (platoon.Broken || shamanTarget
            || enemy.StunnedUntil > Elapsed || enemy.SlowUntil > Elapsed || enemy.KnockbackVelocity.sqrMagnitude > 0.05f
            || FindDefender(enemy.Position, 9, false, false).Member != null || map.BarrierBroken) {
            BreakMarch(enemy);
            return false;
        }
        // Stride is how far the front row has marched at 1.65 m/s since ReadyAt, and it is zero
        // before then; each row trails it by its row spacing.
        float stride = Mathf.Max(0, Elapsed - platoon.ReadyAt) * 1.65f;
        if (enemy.Kind == EnemyKind.Phalanx
            && TickColumnCover(enemy, platoon, stride, dt)) return true;
        float rowSpacing = MarchRowsAtWave(WaveNumber);
        if (TickShoulderMarch(enemy, platoon, stride - enemy.MarchRow * rowSpacing, enemy.Lane, dt, null)) return true;
        var target = MarchPoint(platoon, stride - enemy.MarchRow * rowSpacing, enemy.Lane, out int segment);
        // A target on a later segment than the marcher's means it is rounding a corner.
        bool progressed = segment > enemy.Segment;
        if (progressed) {
            var route = map.Routes[enemy.Route];
            // Instead of cutting the corner, it aims at the end of its current segment offset by
            // its lane, clamped to 1.25 m from wave ten as in MarchPoint.
            int clamp = Mathf.Clamp(enemy.Segment, platoon.Start + 1, route.Length - 1);
            var direction = route[clamp] - route[clamp - 1];
            direction.y = 0;
            direction.Normalize();
            float preservedLane = WaveNumber >= 10 ? Mathf.Clamp(enemy.Lane, -1.25f, 1.25f) : enemy.Lane;
            target = route[clamp] + new Vector3(-direction.z, 0, direction.x) * preservedLane;
            target.y = map.GroundHeight(target);
        }
        var forward = progressed ? target
            : MarchPoint(platoon, stride - enemy.MarchRow * rowSpacing + 1, enemy.Lane, out _);

        Face(enemy, forward);
        // Marchers move at the same fixed 1.65 m/s that defines stride, not at EffectiveSpeed,
        // which keeps the rows in lockstep.
        enemy.Position = Vector3.MoveTowards(enemy.Position, target, 1.65f * dt);
        // 0.04 is 0.2 squared: within 0.2 m of the corner point the marcher moves on to the next
        // segment.
        if (progressed && FlatSqr(enemy.Position, target) < 0.04f) enemy.Segment = Mathf.Min(enemy.Segment + 1, map.Routes[enemy.Route].Length - 1);
        // 2.25 is 1.5 squared: within 1.5 m of the route end the formation breaks.
        if (FlatSqr(enemy.Position, map.Routes[enemy.Route][map.Routes[enemy.Route].Length - 1]) < 2.25f) BreakMarch(enemy);
        return true;
    }
    void InitializeMarchFollower(EnemyState enemy)
    {
        // Footmen and phalanxes spawned in a marching packet trail behind
        // their lane's formation while it holds together.
        if (enemy.Route >= 4 || enemy.Kind != EnemyKind.Footman && enemy.Kind != EnemyKind.Phalanx) return;
        // Only footmen and phalanxes on routes 0 to 3 get this far; scheduledSpawned - 1 serves as
        // this spawn's schedule index for finding its packet.
        int spawnIndex = scheduledSpawned - 1;
        int group = -1;
        foreach (var packet in PacketPlan)
            if (spawnIndex >= packet.FirstSpawn && spawnIndex < packet.FirstSpawn + packet.Count) {
                // Same group formula as ArrangeMarchingAssaults, with the enemy's route used as
                // the lane.
                group = (packet.Number - 1) * 4 + enemy.Route;
                break;
            }
        if (group < 0 || !marchPlatoons.TryGetValue(group, out var platoon) || platoon.Broken)
            return;
        // A platoon with no live member still in formation takes no followers.
        if (!TryMarchRear(platoon, out float rear)) return;
        marchFollowers[enemy.Id] = platoon;
        // Dead cover followers are pruned before the cap check so they do not hold slots.
        for (int n = platoon.CoverFollowers.Count - 1; n >= 0; n--)
            if (!platoon.CoverFollowers[n].Alive) platoon.CoverFollowers.RemoveAt(n);
        if (platoon.CoverFollowers.Count < MaxColumnCoverMembers) platoon.CoverFollowers.Add(enemy);
        // The follower is placed 3 m behind the rearmost member, but never ahead of the start
        // point at distance 0.
        enemy.Position = MarchPoint(platoon, Mathf.Min(0, rear - 3), enemy.Lane, out int segment);
        enemy.Segment = segment;
    }
    bool TickMarchFollower(EnemyState enemy, float dt)
    {
        if (!marchFollowers.TryGetValue(enemy.Id, out var platoon)) return false;
        // A follower drops out without breaking anything when its platoon is broken or has no
        // formation member left.
        if (platoon.Broken || !TryMarchRear(platoon, out float rear)) { marchFollowers.Remove(enemy.Id); return false; }
        // Its own disruption breaks the whole platoon, and axe throwers react to defenders at 10 m
        // instead of 9.
        if (enemy.StunnedUntil > Elapsed || enemy.SlowUntil > Elapsed || enemy.KnockbackVelocity.sqrMagnitude > 0.05f
            || FindDefender(enemy.Position, enemy.ThrowsAxes ? 10 : 9, false, false).Member != null
            || map.BarrierBroken) {
            BreakMarch(enemy); marchFollowers.Remove(enemy.Id); return false;
        }
        float stride = Mathf.Max(0, Elapsed - platoon.ReadyAt) * 1.65f;
        if (enemy.Kind == EnemyKind.Phalanx
            && TickColumnCover(enemy, platoon, stride, dt)) return true;
        // Hold three metres behind the formation's rearmost member.
        float targetDistance = rear - 3 - MarchPathDistance(platoon, enemy);
        float speed = EffectiveSpeed(enemy) * dt;
        // The speed fraction is the gap divided by one tick's travel, clamped to 0..1: at 0.05 m
        // per tick a 0.02 m gap gives 0.4, and a follower at or past the hold point gets 0.
        MoveGround(enemy, dt, (speed > 1e-5f ? Mathf.Clamp01(targetDistance / speed) : 0), null);
        return true;
    }
    bool TryMarchRear(MarchPlatoon platoon, out float distance)
    {
        // The rear is the smallest route distance among live members still in formation; the
        // method returns false when there are none.
        distance = float.PositiveInfinity;
        foreach (var member in platoon.Members)
            if (member.Alive && member.MarchGroup >= 0) distance = Mathf.Min(distance, MarchPathDistance(platoon, member));
        return !float.IsPositiveInfinity(distance);
    }
    float MarchPathDistance(MarchPlatoon platoon, EnemyState enemy)
    {
        // Route distance from the platoon start is the full length of the segments before the
        // current one plus the projection onto the current one. With segments 4 and 6 and the
        // enemy 2 m into the second, it is 6, and it goes negative behind the start.
        var route = map.Routes[platoon.Route];
        // Clamping keeps the segment inside the route and after the start.
        int clamp = Mathf.Clamp(enemy.Segment, platoon.Start + 1, route.Length - 1);
        float distance = 0;
        for (int i = platoon.Start + 1; i < clamp; i++) distance += FlatDistance(route[i - 1], route[i]);
        var direction = route[clamp] - route[clamp - 1]; direction.y = 0; direction.Normalize();
        var offset = enemy.Position - route[clamp - 1]; offset.y = 0;
        return distance + Vector3.Dot(offset, direction);
    }
    void TickPhalanxShield(EnemyState e)
    {
        // Stun and knockback physically interrupt an enemy. A shield they
        // were carrying disappears with that movement rather than remaining
        // stored beneath the crowd-control state.
        bool interrupted = e.StunnedUntil > Elapsed || e.KnockbackVelocity.sqrMagnitude > 0.05f;
        // An expired or interrupted shield is zeroed, and interruption also blocks raising a new
        // one.
        if (e.EnemyShieldUntil <= Elapsed || interrupted) e.EnemyShieldHealth = 0f;
        if (interrupted) return;
        if (e.EnemyShieldHealth > 0) {
            // A defender within 2.5 m drops a raised canopy.
            if (FindDefender(e.Position, 2.5f, false, false).Member != null)
                e.EnemyShieldHealth = 0f;
            return;
        }
        // AbilityClock gives an 8 s cooldown from the moment of raising, and searches are
        // throttled to one every 0.1 s.
        if (Elapsed < e.AbilityClock || Elapsed < e.NextShieldSearch) return;
        e.NextShieldSearch = Elapsed + 0.1f;
        if (FindDefender(e.Position, 2.5f, false, false).Member != null) return;
        if (!IncomingPhalanxFire(e)) return;
        // The shield holds PhalanxShieldHp scaled by star for 5 s, so the next one can rise 3 s
        // after it expires.
        e.EnemyShieldHealth = PhalanxShieldHp * CouncilModel.StarScale(e.Star);
        e.EnemyShieldUntil = Elapsed + 5f;
        e.AbilityClock = Elapsed + 8f;
    }
    /// <summary>True while a live shot that the canopy can block is about to land near the guard or an ally it shelters.</summary>
    bool IncomingPhalanxFire(EnemyState guard)
    {
        // Only live type-0 effects from a known unit kind with distinct endpoints count as shots.
        for (int i = Effects.Count - 1; i >= 0; i--) {
            var shot = Effects[i];
            if (shot.Type != 0 || shot.Life <= 0 || shot.SourceKind < 0
                || shot.SourceKind >= CouncilModel.Definitions.Length || FlatSqr(shot.From, shot.To) < 0.01f) continue;
            var kind = (UnitKind)shot.SourceKind;
            var definition = CouncilModel.Definitions[shot.SourceKind];
            // Sequence index 1 of a scout brigade counts as its ranged blaster shot, which the
            // melee skip below lets through.
            bool scoutBlaster = kind == UnitKind.ScoutBrigade && shot.SequenceIndex == 1;
            // Shots the canopy cannot stop are ignored: shield-bypassing kinds, engineers, other
            // melee, magic and sapper abilities.
            if (CombatMatchups.BypassesPhalanxShields(kind)
                || kind == UnitKind.DwarfEngineer || definition.IsMelee && !scoutBlaster
                || CombatMatchups.FriendlySchool(kind, shot.IsAbility, scoutBlaster) == DamageSchool.Magic
                || kind == UnitKind.Sapper && shot.IsAbility) continue;
            // Burst radius is 3.3 for mortar abilities, 2.8 for gyrocopter abilities, and
            // otherwise the splash radius; star 3 or higher multiplies it by 1.3, and it is never
            // below 0.85.
            float burst = kind == UnitKind.MortarBattery ? shot.IsAbility ? 3.3f : definition.SplashRadius
                : kind == UnitKind.DwarfGyrocopter && shot.IsAbility ? 2.8f : definition.SplashRadius;
            if (shot.SourceStar >= 3) burst *= 1.3f;
            float burstRadius = Mathf.Max(.85f, burst);
            // Detection adds 2.5 m, and guardRadius adds the 5.5 m shelter radius of
            // PhalanxShotThreatens as a cheap cull: splash 2 at star 3 gives 2.6, 5.1 and 10.6.
            float detection = burstRadius + 2.5f;
            float guardRadius = 5.5f + detection;
            if (FlatSqr(guard.Position, shot.To) > guardRadius * guardRadius
                || Mathf.Abs(guard.Position.y - shot.To.y) > 5f) continue;
            if (PhalanxShotThreatens(guard, guard, shot.To, burstRadius)) return true;
            // Walks the 5 m grid cells covering the impact plus detection; an impact at x 12 with
            // detection 5.1 spans cells 1 to 3.
            for (int x = Mathf.FloorToInt((shot.To.x - detection) / 5f); x <= Mathf.FloorToInt((shot.To.x + detection) / 5f); x++)
                for (int z = Mathf.FloorToInt((shot.To.z - detection) / 5f); z <= Mathf.FloorToInt((shot.To.z + detection) / 5f); z++)
                    if (grid.TryGetValue(Key(x, z), out var neighbors))
                        foreach (var ally in neighbors)
                            if (PhalanxShotThreatens(guard, ally, shot.To, burstRadius)) return true;
        }
        return false;
    }
    static bool PhalanxShotThreatens(EnemyState guard, EnemyState ally, Vector3 impact, float reach)
    {
        // An ally counts only if alive and grounded, within 3 m of height and 5.5 m flat of the
        // guard, and within 2 m of height of the impact.
        if (!ally.Alive || ally.Flying || ally.Burrowed
            || Mathf.Abs(ally.Position.y - guard.Position.y) > 3f
            || FlatSqr(guard.Position, ally.Position) > 5.5f * 5.5f
            || Mathf.Abs(ally.Position.y - impact.y) > 2) return false;
        // The larger of the burst reach and the ally's ranger target radius decides whether the
        // impact reaches it.
        float damageReach = Mathf.Max(reach, RangerTargetRadius(ally));
        return FlatSqr(ally.Position, impact) <= damageReach * damageReach;
    }
    float AbsorbPhalanxShield(EnemyState e, float damage, DefenderState source, MemberCombatState member, DamageSchool school, bool heavy)
    {
        // Only phalanxes carry canopies, and bypassing kinds always deal full damage.
        if (e.Kind != EnemyKind.Phalanx || CombatMatchups.BypassesPhalanxShields(source.Squad.Kind)) return damage;
        // Melee contact and engineers break the canopy outright.
        bool shieldBroken = CouncilModel.Definitions[(int)source.Squad.Kind].IsMelee
            && (source.Squad.Kind != UnitKind.ScoutBrigade || member.RifleAttackUntil <= Elapsed);
        // A scout brigade counts as melee only once its rifle window has passed. The canopy is
        // zeroed before absorption, so the hit that breaks it passes at full strength.
        if (e.EnemyShieldUntil <= Elapsed
            || shieldBroken || source.Squad.Kind == UnitKind.DwarfEngineer) e.EnemyShieldHealth = 0f;
        // Magic and heavy fire from high ground pass through the canopy.
        if (school == DamageSchool.Magic || heavy && map.IsHighGround(source.Anchor)) return damage;
        // With shield 5 and damage 8, 5 is absorbed and 3 passes through; negative shield health
        // counts as zero.
        float absorbed = Mathf.Min(Mathf.Max(0, e.EnemyShieldHealth), damage);
        e.EnemyShieldHealth -= absorbed;
        return damage - absorbed;
    }
    /// <summary>True only while the animation should expose the heater canopy.</summary>
    public static bool PhalanxCanopyActive(EnemyState e, float elapsed)
    {
        // Mirrors the shield rules above: a live phalanx with health left that has not expired, is
        // not stunned and is not knocked back; null gives false.
        return e != null && e.Alive && e.Kind == EnemyKind.Phalanx
            && e.EnemyShieldHealth > 0 && e.EnemyShieldUntil > elapsed
            && e.StunnedUntil <= elapsed && e.KnockbackVelocity.sqrMagnitude <= 0.05f;
    }
}
}
