/*
 * Draws battle projectiles and their landing bursts by emitting many small Particle calls, shaped
 * from an effect's From and To points and a progress value t. DrawProjectile checks the effect's
 * SourceKind, IsAbility flag and SequenceIndex in a fixed order, and the first branch that matches
 * draws and returns. Anything not matched falls through to a shared arcing path, which then picks
 * a shape per unit kind. DrawSpellImpact draws the impact for a few source kinds and reports
 * through its return value whether it drew anything. DrawShadowStep and DrawSapperBomb serve
 * single kinds, and the sapper bomb and its smoke both sample SapperBombPoint, so they follow one
 * parabola.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Treats t as flight progress, 0 at effect.From and 1 at effect.To. Vector3.Lerp clamps
        /// it, but the sine, cosine and scale terms below use it raw. fallbackColor is used only by
        /// the final generic branch. The checks on exact SourceKind values run first, so they take
        /// priority over any per-unit handling further down.
        /// </summary>
        void DrawProjectile(BattleEffect effect, float t, int fallbackColor)
        {
            int kind = effect.SourceKind;
            // Kinds equal to FriendlyCount or offset from it are handled here. The cast to
            // UnitKind further down only accepts values from 0 up to FriendlyCount.
            if (kind == FriendlyCount)
            {
                DrawEnemyMissile(effect, t, EnemyKind.Orc);
                return;
            }
            // Needs both the kind and the sequence index to match. Kind 6 with any other index
            // falls through to the general per-unit branches.
            if (kind == 6 && effect.SequenceIndex == 91)
            {
                DrawGarrisonStake(effect, t);
                return;
            }
            if (kind == 14)
            {
                DrawSapperBomb(effect, t);
                return;
            }
            // With IsAbility set, the whole visual goes to DrawShadowStep. Otherwise three thin
            // blades chase each other along the path.
            if (kind == FriendlyCount + 17)
            {
                if (effect.IsAbility)
                {
                    DrawShadowStep(effect, t);
                    return;
                }

                Vector3 bladeDir = effect.To - effect.From;
                // The squared-length guard keeps LookRotation from getting a near-zero direction
                // when From and To coincide. The same guard recurs in the branches below.
                Quaternion bladeRot = bladeDir.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(bladeDir)
                    : Quaternion.identity;
                for (var bond = 0; bond < 3; bond++)
                {
                    // Each blade lags the one before by 0.1 of progress and moves 1.5 times as
                    // fast, so it arrives early and holds at To. At t = 0.5 blade 0 is 75% along
                    // and blade 2 is 55%, and blade 0 reaches To at about t = 0.67. All three
                    // shrink with (1 - t), and each blade after the first is shorter.
                    Particle(
                        bond == 0 ? 8 : 9,
                        Vector3.Lerp(effect.From, effect.To, Mathf.Clamp01(t * 1.5f - bond * 0.1f)),
                        new Vector3(0.055f, 0.045f, 0.4f - bond * 0.07f) * (1f - t),
                        bladeRot);
                }

                return;
            }
            if (kind == FriendlyCount + 16)
            {
                Vector3 airDir = effect.To - effect.From;
                Vector3 airPos = Vector3.Lerp(effect.From, effect.To, t);
                Quaternion airRot = airDir.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(airDir)
                    : Quaternion.identity;
                // IsAbility switches to a smaller core (0.19 instead of 0.34) and to different
                // indices for the core and the wisps.
                bool elite = effect.IsAbility;
                // The core spins on two axes at rates tied to t, so its spin follows progress
                // rather than wall time.
                Particle(elite ? 13 : 11, airPos,
                    Vector3.one * (elite ? 0.19f : 0.34f),
                    Quaternion.Euler(t * 300, t * 180, 45));
                // Eight wisps spiral on a circle of radius 0.18 around the core. airRot turns each
                // local offset so the negative z steps of 0.13 trail behind along the travel
                // direction, and each later wisp is 0.012 smaller.
                for (var wisp = 0; wisp < 8; wisp++)
                {
                    var angle = t * 14f + wisp * 0.86f;
                    Vector3 local = airRot * new Vector3(
                        Mathf.Cos(angle) * 0.18f, Mathf.Sin(angle) * 0.18f, -wisp * 0.13f);
                    Particle(elite ? 13 : 9, airPos + local,
                        Vector3.one * (0.14f - wisp * 0.012f));
                }

                return;
            }
            if (kind == FriendlyCount + 2)
            {
                // Height is removed so the rotation is a pure yaw and the ring stays level even
                // when From and To differ in height.
                Vector3 forwardFlat = effect.To - effect.From;
                forwardFlat.y = 0;
                Quaternion gyroHorizontal = forwardFlat.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(forwardFlat) : Quaternion.identity;
                // These particles are drawn around effect.To, not along the path. The angle starts
                // at -0.65π for phase 0 and sweeps about 1.1π over the effect's life, with each of
                // the six phases 0.08π further on. IsAbility swaps the level ring of radius 1.25
                // for an upright circle of radius 1.1 in the vertical plane facing the travel
                // direction.
                for (var phase = 0; phase < 6; phase++)
                {
                    var angle = (t * 1.1f + phase * 0.08f - 0.65f) * Mathf.PI;
                    Vector3 side = effect.IsAbility
                        ? new Vector3(0, Mathf.Cos(angle) * 1.1f, Mathf.Sin(angle) * 1.1f)
                        : new Vector3(Mathf.Sin(angle) * 1.25f, 0.2f, Mathf.Cos(angle) * 1.25f);
                    Particle(7, effect.To + gyroHorizontal * side,
                        new Vector3(0.14f, 0.1f, 0.36f) * (1 - t), gyroHorizontal);
                }

                // Daybreak Reversal: echo the descent and settling shockwave.
                if (effect.IsAbility)
                {
                    // Twelve echoes spaced 2.4 radians apart spread out to 2.5 units from To as t
                    // reaches 1. Their height starts 0.45 below To, peaks 0.25 above it at t = 0.5
                    // and sinks back.
                    for (var echo = 0; echo < 12; echo++)
                    {
                        var angle = echo * 2.4f;
                        Particle(6,
                            effect.To + new Vector3(Mathf.Cos(angle) * t * 2.5f,
                                Mathf.Sin(t * Mathf.PI) * 0.7f - 0.45f,
                                Mathf.Sin(angle) * t * 2.5f),
                            Vector3.one * 0.13f * (1f - t));
                    }
                }

                return;
            }

            // Any kind below zero, or at or above FriendlyCount, that gets this far is treated as
            // a Ranger from here on. Later checks add kind >= 0 to exclude negative kinds, but
            // kinds at or above FriendlyCount still pass those checks and draw like a Ranger shot.
            var raw = kind >= 0 && kind < FriendlyCount ? kind : (int)UnitKind.Ranger;
            var source = (UnitKind)raw;

            if (source == UnitKind.Pikeman && kind >= 0 && kind < FriendlyCount)
            {
                Vector3 stakeDir = effect.To - effect.From;
                Quaternion stakeRot = stakeDir.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(stakeDir) : Quaternion.identity;
                // Five tail segments each lag 0.09 of progress and move 1.55 times as fast, so the
                // head reaches To at about t = 0.65. The first segment uses a different index, and
                // each later one is 0.08 shorter.
                for (var tail = 0; tail < 5; tail++)
                    Particle(tail == 0 ? 12 : 8,
                        Vector3.Lerp(effect.From, effect.To, Mathf.Clamp01(t * 1.55f - tail * 0.09f)),
                        new Vector3(0.05f, 0.05f, 0.7f - tail * 0.08f) * (1f - t), stakeRot);

                return;
            }

            // Oathblade's melee sweep, swung forward in a left-right blade arc.
            if (effect.IsAbility && kind >= 0)
            {
                // Only these three unit kinds get the forward sweep when IsAbility is set. Other
                // ability kinds go on to the checks below.
                if (source == UnitKind.Oathblade || source == UnitKind.DawnKnight || source == UnitKind.ScoutBrigade)
                {
                    Vector3 sweepDir = effect.To - effect.From;
                    Quaternion sweepRot = sweepDir.sqrMagnitude > 0.001f
                        ? Quaternion.LookRotation(sweepDir) : Quaternion.identity;
                    for (var trail = 0; trail < 8; trail++)
                    {
                        // Eight streaks each lag 0.065 behind the previous and move 1.4 times as
                        // fast. Their width shrinks with (1 - t) and with streak index, their
                        // length drops by 0.07 per streak, and the first three use a different
                        // index.
                        float along = Mathf.Clamp01(t * 1.4f - trail * 0.065f);
                        float cut = (1f - t) * (0.12f - trail * 0.007f);
                        Particle(trail < 3 ? 10 : 8, Vector3.Lerp(effect.From, effect.To, along),
                            new Vector3(cut, 0.055f, 1f - trail * 0.07f), sweepRot);
                    }

                    return;
                }
            }

            // Normal melee striker attacks are instantaneous existing impacts;
            // their melee semantics should not invent a missile silhouette.
            if (kind >= 0 && kind < FriendlyCount &&
                (CouncilModel.Definitions[kind].IsMelee &&
                 source != UnitKind.ScoutBrigade ||
                 source == UnitKind.ScoutBrigade && effect.SequenceIndex == 0))
            {
                // The condition above groups as (melee definition and not ScoutBrigade) or
                // (ScoutBrigade with SequenceIndex 0). A ScoutBrigade effect with any other
                // sequence index skips the slash and draws as an airborne shot further down.
                // Slashes are centred 45% of the way from From to To, and height is dropped from
                // the direction so the arc stays level.
                Vector3 mid = Vector3.Lerp(effect.From, effect.To, 0.45f);
                Vector3 meleeDir = effect.To - effect.From;
                meleeDir.y = 0;
                Quaternion meleeRot = meleeDir.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(meleeDir) : Quaternion.identity;
                for (var slash = 0; slash < 4; slash++)
                {
                    // Four slashes sit on a half-circle of radius 0.65. The arc angle starts at
                    // -0.55π and sweeps 0.9π over the effect, each slash 0.12π ahead of the last,
                    // and each slash is also yawed by its own angle.
                    var arc = (t * 0.9f + slash * 0.12f - 0.55f) * Mathf.PI;
                    Particle(source == UnitKind.SunTemplar ? 10 : 8,
                        mid + meleeRot * new Vector3(Mathf.Sin(arc) * 0.65f, 0, Mathf.Cos(arc) * 0.65f),
                        new Vector3(0.08f, 0.05f, 0.25f) * (1f - t),
                        meleeRot * Quaternion.Euler(0, arc * Mathf.Rad2Deg, 0));
                }

                return;
            }

            // The three flags pick the trajectory. Each one requires kind >= 0 because negative
            // kinds were mapped to Ranger above.
            var bombard = kind >= 0 && (source == UnitKind.BombardCannon || source == UnitKind.MortarBattery ||
                source == UnitKind.Sapper);
            var ranged = kind >= 0 && (source == UnitKind.Ranger || source == UnitKind.Arbalest ||
                source == UnitKind.WindrunnerSentinel || source == UnitKind.WyrmBane);
            var airborne = kind >= 0 && (source == UnitKind.DwarfEngineer || source == UnitKind.ScoutBrigade ||
                source == UnitKind.DwarfGyrocopter);
            // Arc height: bombard rounds peak 3.6 above the straight line, ranged shots 0.32, and
            // airborne shots fly straight. Anything else, including negative kinds, uses 0.9. The
            // offset is sin(πt) times that height, which is zero at both ends and largest at t =
            // 0.5.
            float arcHeight = bombard ? 3.6f : ranged ? 0.32f : airborne ? 0f : 0.9f;
            Vector3 pos = Vector3.Lerp(effect.From, effect.To, t) +
                Vector3.up * Mathf.Sin(t * Mathf.PI) * arcHeight;
            // The vertical term is the derivative of the arc offset, π·h·cos(πt), so the facing
            // follows the curve's tangent. For a bombard round it points steeply up at launch,
            // level at the peak and down at impact.
            Vector3 dir = effect.To - effect.From + Vector3.up * Mathf.Cos(t * Mathf.PI) * arcHeight * Mathf.PI;
            Quaternion rot = dir.sqrMagnitude > 0.001f ? Quaternion.LookRotation(dir) : Quaternion.identity;
            if (ranged)
            {
                // Bolt length depends on the unit kind. The head sits half the length ahead of pos
                // and the fletching 0.4 of the length behind it.
                var length = source == UnitKind.WyrmBane ? 1.55f :
                    source == UnitKind.Arbalest ? 0.82f : 1.05f;
                Particle(6, pos, new Vector3(0.045f, 0.045f, length), rot);
                Particle(8, pos + rot * Vector3.forward * (length * 0.5f),
                    new Vector3(0.12f, 0.09f, 0.2f), rot);
                Particle(source == UnitKind.WindrunnerSentinel ? 4 : 12,
                    pos - rot * Vector3.forward * (length * 0.4f),
                    new Vector3(0.2f, 0.035f, 0.22f), rot);
                if (effect.IsAbility && source == UnitKind.WindrunnerSentinel)
                {
                    // Six extra bolts circle the main shot at radius 0.12, spinning with t. Each
                    // steps back a further 0.14 and is 10% smaller than the one before.
                    for (var volley = 0; volley < 6; volley++)
                    {
                        float side = volley * 1.65f + t * 12f;
                        Vector3 local = rot * new Vector3(
                            Mathf.Sin(side) * 0.12f, Mathf.Cos(side) * 0.12f, -0.2f - volley * 0.14f);
                        Particle(volley % 3 == 0 ? 12 : 4, pos + local,
                            new Vector3(0.055f, 0.045f, 0.27f) * (1f - volley * 0.1f), rot);
                    }
                }

                if (effect.IsAbility && source == UnitKind.Ranger)
                {
                    // The barrage head is placed at the bolt's tip, the same point as the head
                    // particle above.
                    Vector3 barrageHead = pos + rot * Vector3.forward * (length * 0.5f);
                    Particle(10, barrageHead, new Vector3(0.16f, 0.19f, 0.26f), rot);
                    // Six puffs trail the head in steps of 0.17 against the flight direction,
                    // rising 0.04 per step. The flicker uses Time.time plus the effect Id rather
                    // than t, so it keeps moving if t stalls and differs between effects.
                    for (var puff = 0; puff < 6; puff++)
                    {
                        float along = (puff + 1) * 0.17f;
                        float flicker = Mathf.Sin(Time.time * 25f + effect.Id + puff * 2.3f);
                        Vector3 puffPosition = barrageHead - dir.normalized * along +
                            Vector3.up * (0.04f * puff + flicker * 0.06f);
                        float puffSize = 0.18f - puff * 0.022f;
                        Particle(puff % 3 == 0 ? 10 : 5, puffPosition,
                            new Vector3(puffSize, puffSize * (1.1f + flicker * 0.2f), puffSize * 1.6f), rot);
                    }

                    // This is the only early exit in the ranged block. Other ranged shots finish
                    // by falling off the end of the method.
                    return;
                }
            }
            else
            {
                if (bombard)
                {
                    // Cannonballs, mortar rounds, and a sapper's explosive charge share a
                    // spinning black-iron round trailed by a puff of dark smoke.
                    var radius = source == UnitKind.MortarBattery
                        ? 0.38f
                        : source == UnitKind.BombardCannon ? 0.3f : 0.24f;
                    // The radius is 0.38 for MortarBattery, 0.3 for BombardCannon, and 0.24
                    // otherwise, which in this branch can only be Sapper. The core spins 600
                    // degrees about x over the flight, while the flattened band uses the flight
                    // rotation. The smoke puff sits 0.3 behind along the normalized direction.
                    Particle(11, pos, Vector3.one * radius,
                        Quaternion.Euler(t * 600, t * 180, 15));
                    Particle(8, pos, new Vector3(radius * 1.08f, radius * 0.2f, radius * 1.08f), rot);
                    Particle(10, pos + Vector3.up * radius * 0.65f,
                        Vector3.one * 0.09f);
                    Particle(6, pos - dir.normalized * 0.3f, Vector3.one * 0.1f);
                    return;
                }

                if (airborne)
                {
                    // An airborne shot is a dart plus a thinner, longer streak 0.36 behind it,
                    // both aligned with the flight. With an arc height of 0, they travel in a
                    // straight line.
                    Particle(10, pos, new Vector3(0.075f, 0.075f, 0.42f), rot);
                    Particle(12, pos - dir.normalized * 0.36f,
                        new Vector3(0.025f, 0.025f, 0.58f), rot);
                    return;
                }

                if (kind >= 0 && source == UnitKind.Alchemist)
                {
                    // The flask tumbles on two axes in step with t, and IsAbility scales every
                    // part by 1.55. The cap and top pieces are offset through the tumbling
                    // rotation, so they turn with the body.
                    Quaternion alchemistRotation = Quaternion.Euler(t * 560f, 0f, t * 300f);
                    float scale = effect.IsAbility ? 1.55f : 1f;
                    Particle(4, pos, new Vector3(0.23f, 0.27f, 0.23f) * scale, alchemistRotation);
                    Particle(13, pos + alchemistRotation * Vector3.down * 0.04f * scale,
                        new Vector3(0.19f, 0.18f, 0.25f) * scale, alchemistRotation);
                    Particle(6, pos + alchemistRotation * Vector3.up * 0.2f * scale,
                        new Vector3(0.11f, 0.11f, 0.11f) * scale, alchemistRotation);
                    // Three droplets trail at 0.15 steps behind the flask, bobbing up to 0.08 and
                    // shrinking by 0.018 each.
                    for (int droplet = 0; droplet < 3; droplet++)
                    {
                        Particle(13,
                            pos - dir.normalized * (droplet + 1) * 0.15f +
                                Vector3.up * Mathf.Sin(droplet + t * 12f) * 0.08f,
                            Vector3.one * (0.09f - droplet * 0.018f));
                    }

                    return;
                }

                if (kind >= 0 && source == UnitKind.FrostMage)
                {
                    // IsAbility enlarges the crystal and all of its shards by 1.65.
                    float scale = effect.IsAbility ? 1.65f : 1f;
                    Particle(4, pos, new Vector3(0.22f, 0.18f, 0.65f) * scale,
                        rot * Quaternion.Euler(0f, 0f, 45f));
                    Particle(12, pos + rot * Vector3.forward * 0.21f * scale,
                        new Vector3(0.1f, 0.1f, 0.32f) * scale, rot);
                    // Five shards sit 0.4π apart on a circle of 0.27 times the scale around the
                    // flight axis, 0.18 behind the head. They rotate 12 radians per unit of t, and
                    // each is rolled to its own angle.
                    for (var shard = 0; shard < 5; shard++)
                    {
                        var angle = shard * Mathf.PI * 0.4f + t * 12;
                        Vector3 shardOffset = rot * new Vector3(
                            Mathf.Sin(angle) * 0.27f * scale, Mathf.Cos(angle) * 0.27f * scale, -0.18f);
                        Particle(shard % 2 == 0 ? 4 : 8,
                            pos + shardOffset,
                            new Vector3(0.055f, 0.09f, 0.25f) * scale,
                            rot * Quaternion.Euler(0, 0, angle * Mathf.Rad2Deg));
                    }

                    // Four trail puffs at 0.24 spacing behind the crystal alternate indices and
                    // shrink from 0.118 to 0.052.
                    for (int trail = 1; trail <= 4; trail++)
                        Particle(trail % 2 == 0 ? 12 : 4,
                            pos - dir.normalized * (trail * 0.24f),
                            Vector3.one * (0.14f - trail * 0.022f));
                    return;
                }

                if (kind >= 0 && source == UnitKind.Geomancer)
                {
                    // The rock tumbles with t. Four fragments circle it on an ellipse 0.38 wide
                    // and 0.25 tall in world axes, not in the flight frame. Each fragment also has
                    // a small chip at 72% of its offset.
                    Quaternion rockRotation = Quaternion.Euler(t * 330f, t * 180f, 24f);
                    Particle(6, pos, new Vector3(0.4f, 0.34f, 0.54f), rockRotation);
                    Particle(11, pos + new Vector3(-0.09f, -0.07f, 0.06f), Vector3.one * 0.28f, rockRotation);
                    for (var fragment = 0; fragment < 4; fragment++)
                    {
                        var angle = fragment * Mathf.PI * 0.5f + t * 9;
                        Vector3 rockLocal = new Vector3(Mathf.Sin(angle) * 0.38f,
                            Mathf.Cos(angle) * 0.25f, 0);
                        Vector3 fragmentPosition = pos + rockLocal;
                        Particle(6, fragmentPosition,
                            new Vector3(0.12f, 0.14f, 0.16f), rockRotation);
                        Particle(4, pos + rockLocal * 0.72f, Vector3.one * 0.055f);
                    }

                    return;
                }

                if (kind >= 0 && source == UnitKind.AetherColossus)
                {
                    // A SourceStar of 3 makes the orb and everything around it 2.3 times the base
                    // size; any other value uses 1.3.
                    var radius = effect.SourceStar == 3 ? 2.3f : 1.3f;
                    Particle(9, pos, Vector3.one * 0.56f * radius,
                        Quaternion.Euler(t * 240, 45, t * 180));
                    // Five trail spheres each step 0.35·radius further back along the facing and
                    // shrink by 0.035·radius each, so the fifth is 0.145·radius.
                    for (var trail = 1; trail <= 5; trail++)
                        Particle(9, pos - rot * Vector3.forward * trail * 0.35f * radius,
                            Vector3.one * (0.32f - trail * 0.035f) * radius);
                    Particle(12, pos, Vector3.one * 0.22f * radius,
                        Quaternion.Euler(45, t * 320, 0));
                    // Twelve halo points π/6 apart form a full ring of 0.65·radius in the plane
                    // across the flight direction. The ring turns 7 radians per unit of t, and
                    // every third point uses a different index.
                    for (int halo = 0; halo < 12; halo++)
                    {
                        var angle = halo * Mathf.PI / 6 + t * 7;
                        Vector3 haloOffset = rot * new Vector3(Mathf.Cos(angle) * 0.65f * radius,
                            Mathf.Sin(angle) * 0.65f * radius, 0);
                        Particle(halo % 3 == 0 ? 12 : 9,
                            pos + haloOffset, new Vector3(0.09f, 0.09f, 0.16f) * radius, rot);
                    }

                    return;
                }

                // Negative kinds with a Size above 0.4 draw a tumbling cluster scaled by Size.
                // In-range kinds not matched above, and smaller negative ones, use the generic
                // pair below.
                if (kind < 0 && effect.Size > 0.4f)
                {
                    Particle(6, pos, Vector3.one * effect.Size,
                        Quaternion.Euler(t * 450, t * 260, t * 95));
                    Particle(13, pos + new Vector3(0.16f, 0.1f, 0.08f),
                        Vector3.one * effect.Size * 0.65f);
                    Particle(11, pos + new Vector3(-0.11f, -0.08f, 0.06f), Vector3.one * effect.Size * 0.5f);
                    return;
                }

                // The generic shot is a head of at least 0.09 plus a tail 0.22 behind of at least
                // 0.04, so a zero Size still shows. For example, Size 0.3 gives 0.3 and 0.15.
                Particle(fallbackColor, pos, Vector3.one * Mathf.Max(0.09f, effect.Size), rot);
                Particle(fallbackColor, pos - dir.normalized * 0.22f,
                    Vector3.one * Mathf.Max(0.04f, effect.Size * 0.5f));
            }
        }

        /// <summary>
        /// Returns true when it drew an impact and false when the source kind has no custom impact
        /// here and nothing was drawn.
        /// </summary>
        bool DrawSpellImpact(BattleEffect effect, float t)
        {
            // This sequence-index case is tested before the range check, so it takes priority over
            // any per-unit impact for that kind.
            if (effect.SourceKind == 6 && effect.SequenceIndex == 92)
            {
                DrawGarrisonStakeImpact(effect, t);
                return true;
            }
            if (effect.SourceKind < 0 || effect.SourceKind >= FriendlyCount)
                return false;
            var source = (UnitKind)effect.SourceKind;
            if (source == UnitKind.WindrunnerSentinel && effect.IsAbility)
            {
                // Eighteen rays 2.4 radians apart spread out to effect.Size from To as t reaches
                // 1. They rise to 1.0 above To at the midpoint, and each is yawed to its own angle
                // and shrinks with (1 - t).
                for (var ray = 0; ray < 18; ray++)
                {
                    var angle = ray * 2.4f;
                    Vector3 rayPos = effect.To + new Vector3(
                        Mathf.Cos(angle) * effect.Size * t, 0.2f + Mathf.Sin(t * Mathf.PI) * 0.8f,
                        Mathf.Sin(angle) * effect.Size * t);
                    Particle(ray % 3 == 0 ? 12 : 4, rayPos,
                        new Vector3(0.07f, 0.12f, 0.42f) * (1 - t),
                        Quaternion.Euler(0, -angle * Mathf.Rad2Deg, 30));
                }

                return true;
            }

            switch (source)
            {
                case UnitKind.FrostMage:
                case UnitKind.Alchemist:
                case UnitKind.Geomancer:
                case UnitKind.AetherColossus:
                    Vector3 impactCenter = effect.To;
                    // A floor of 0.7 keeps small or zero-size effects visible. With Size 2, the
                    // ring reaches 2.25 from the centre at t = 1, since the distance is 0.25 +
                    // t·radius.
                    float radius = Mathf.Max(0.7f, effect.Size);
                    float fade = 1f - t;
                    if (source == UnitKind.Geomancer)
                    {
                        // The first of five pillars stands at the centre and peaks at 2.7 tall.
                        // The others sit on a ring of half the radius at 2.4-radian spacing and
                        // peak at 1.7. Heights rise and fall as sin(πt), each pillar's centre is
                        // raised by half its height, and a thin cap sits 0.36 of the height above
                        // that centre.
                        for (var cone = 0; cone < 5; cone++)
                        {
                            float angle = cone * 2.4f;
                            float along = cone == 0 ? 0 : radius * 0.5f;
                            float height = Mathf.Sin(t * Mathf.PI) *
                                (cone == 0 ? 2.7f : 1.7f);
                            Vector3 pillar = impactCenter + new Vector3(
                                Mathf.Cos(angle) * along, height * 0.5f,
                                Mathf.Sin(angle) * along);
                            Particle(6, pillar, new Vector3(0.42f, height, 0.48f),
                                Quaternion.Euler(0, cone * 42, 5));
                            Particle(4, pillar + Vector3.up * height * 0.36f,
                                new Vector3(0.45f, 0.07f, 0.5f),
                                Quaternion.Euler(0, cone * 42, 5));
                        }

                        return true;
                    }

                    // This index is used for the AetherColossus shards and, when IsAbility is set,
                    // for the outer ring of all three remaining kinds. Geomancer has already
                    // returned by this point.
                    int impactPearl;
                    switch (source)
                    {
                        case UnitKind.Alchemist: impactPearl = 13; break;
                        case UnitKind.FrostMage: impactPearl = 4; break;
                        default: impactPearl = 9; break;
                    }

                    // Twelve shards π/6 apart move outward from 0.25 to 0.25 + radius. They lift
                    // by sin(πt) times 1.1, or 0.6 for Alchemist, while AetherColossus shards stay
                    // at a fixed 0.2.
                    for (var shard = 0; shard < 12; shard++)
                    {
                        float angle = shard * Mathf.PI / 6f;
                        Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                        Vector3 shardPosition = impactCenter + outward * (0.25f + t * radius);
                        float arc = Mathf.Sin(t * Mathf.PI) *
                            (source == UnitKind.Alchemist ? 0.6f : 1.1f);
                        if (source == UnitKind.FrostMage)
                        {
                            Particle(shard % 3 == 0 ? 12 : 4, shardPosition + Vector3.up * arc,
                                new Vector3(0.1f, 0.32f, 0.1f) * fade,
                                Quaternion.Euler(shard * 17, t * 210, 35));
                        }
                        else if (source == UnitKind.Alchemist)
                        {
                            Particle(13, shardPosition + Vector3.up * arc,
                                Vector3.one * (0.15f + shard % 3 * 0.04f) * fade);
                        }
                        else
                            Particle(impactPearl, shardPosition + Vector3.up * 0.2f,
                                new Vector3(0.22f, 0.09f, 0.36f) * fade,
                                Quaternion.Euler(0, -angle * Mathf.Rad2Deg, 0));

                        // IsAbility adds a second flat ring that expands from 60% to 100% of the
                        // radius.
                        if (effect.IsAbility)
                            Particle(impactPearl,
                                impactCenter + outward * (radius * (0.6f + t * 0.4f)) +
                                    Vector3.up * 0.09f,
                                new Vector3(0.26f, 0.035f, 0.12f) * fade,
                                Quaternion.Euler(0, -angle * Mathf.Rad2Deg, 0));
                    }

                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parabolic bomb path. Peak height is 0.19 of the From–To distance, clamped to 2.7..5.6,
        /// and 4t(1 - t) equals 1 at t = 0.5, which is the apex. A 10-unit throw peaks at 2.7 (1.9
        /// clamped up), a 20-unit throw at 3.8, and a 40-unit throw at 5.6.
        /// </summary>
        static Vector3 SapperBombPoint(BattleEffect effect, float t)
        {
            var height = Mathf.Clamp(Vector3.Distance(effect.From, effect.To) * 0.19f, 2.7f, 5.6f);
            return Vector3.Lerp(effect.From, effect.To, t) + Vector3.up * (4 * t * (1f - t) * height);
        }
        void DrawShadowStep(BattleEffect effect, float t)
        {
            // t is clamped here, unlike in DrawProjectile, so fade and copyScale stay within 0..1.
            t = Mathf.Clamp01(t);
            float fade = 1f - t;
            // Draws a burst at both ends, From and then To. An end is skipped whenever
            // FogOfWarPresentation.IsVisible returns false for it.
            for (var point = 0; point < 2; point++)
            {
                Vector3 origin = point == 0 ? effect.From : effect.To;
                if (!FogOfWarPresentation.IsVisible(origin))
                    continue;

                for (var particle = 0; particle < 8; particle++)
                {
                    // Eight particles per end are spaced 2.39996 radians apart, offset by 0.8 at
                    // the destination so the two bursts differ. They spread from 0.13 to 0.83 out
                    // and rise and fall with sin(πt).
                    var angle = particle * 2.39996f + point * 0.8f;
                    Vector3 offset = origin + new Vector3(
                        Mathf.Cos(angle) * (0.13f + t * 0.7f),
                        0.12f + Mathf.Sin(t * Mathf.PI) * (0.3f + particle * 0.035f),
                        Mathf.Sin(angle) * (0.13f + t * 0.7f));
                    float dotSize = (0.16f + particle % 3 * 0.035f) * fade;
                    Particle(particle % 3 == 0 ? 9 : 11,
                        offset, new Vector3(dotSize, dotSize * 1.25f, dotSize),
                        Quaternion.Euler(particle * 17, t * 160, particle * 29));
                }

                // An afterimage at the start point shrinks linearly to nothing by t = 0.5.
                // copyScale is 1 at t = 0 and 0.4 at t = 0.3.
                if (point == 0 && t < 0.5f)
                {
                    float copyScale = 1f - t * 2f;
                    Particle(11, origin + Vector3.up * 0.98f,
                        new Vector3(0.43f, 0.75f, 0.25f) * copyScale,
                        Quaternion.Euler(0, 0, -8));
                    Particle(11, origin + Vector3.up * 1.51f, Vector3.one * 0.31f * copyScale,
                        Quaternion.Euler(0, 45, 0));
                    Particle(9, origin + new Vector3(0, 0.73f, -0.18f),
                        new Vector3(0.34f, 0.85f, 0.09f) * copyScale);
                }
            }

            Vector3 directed = effect.To - effect.From;
            float distance = directed.magnitude;
            // When the endpoints coincide, only the end bursts are drawn. The guard also keeps
            // LookRotation and the 0.7 / distance term below away from zero.
            if (distance < 0.01f)
                return;

            Quaternion shadowRotation = Quaternion.LookRotation(directed);
            for (var streak = 0; streak < 6; streak++)
            {
                // Six streaks follow a head that reaches To at about t = 0.42. They are spaced by
                // 0.06 of the path or 0.7 world units, whichever is smaller: at distance 5 the
                // step is 0.06, at distance 20 it is 0.035. Streaks still behind From are skipped,
                // as are positions hidden by fog.
                float along = Mathf.Clamp01(t * 2.4f) - streak * Mathf.Min(0.06f, 0.7f / distance);
                if (along < 0)
                    continue;

                Vector3 position = Vector3.Lerp(effect.From, effect.To, along) +
                    Vector3.up * 0.75f;
                if (!FogOfWarPresentation.IsVisible(position))
                    continue;

                // fade is applied to the width twice, once here and once in the scale, so width
                // falls with (1 - t)² while length falls with (1 - t).
                float rootSize = (0.14f - streak * 0.015f) * fade;
                Particle(streak % 2 == 0 ? 9 : 11, position,
                    new Vector3(rootSize, rootSize * 0.75f, 0.38f) * fade,
                    shadowRotation);
            }
        }
        /// <summary>
        /// The bomb head, fuse and smoke all use SapperBombPoint, so they share the same parabola.
        /// IsAbility makes the bomb 0.54 instead of 0.44.
        /// </summary>
        void DrawSapperBomb(BattleEffect effect, float t)
        {
            t = Mathf.Clamp01(t);
            Vector3 position = SapperBombPoint(effect, t);
            float radius = effect.IsAbility ? 0.54f : 0.44f;
            // Including effect.Id in the yaw gives each bomb its own starting orientation. The
            // fuse points are placed along the spun up-axis, so they turn with the bomb.
            Quaternion spin = Quaternion.Euler(
                t * 520, effect.Id * 37 + t * 210, 20);
            Particle(11, position, Vector3.one * radius, spin);
            Particle(8, position, new Vector3(radius * 1.07f, radius * 0.18f, radius * 1.07f), spin);
            Particle(8, position, new Vector3(radius * 0.18f, radius * 1.07f, radius * 1.07f), spin);
            Vector3 fuseStart = position + spin * Vector3.up * radius * 0.53f;
            Vector3 fuseTip = position + spin * Vector3.up * radius * 0.7f;
            Particle(6, fuseStart, new Vector3(0.075f, 0.22f, 0.075f), spin);
            Particle(10, fuseTip, new Vector3(0.13f, 0.16f, 0.13f), spin);
            Particle(5, fuseTip + Vector3.up * 0.1f, new Vector3(0.1f, 0.17f, 0.1f), spin);
            // Smoke samples the path at earlier times, 0.045 apart. Lag grows with trail, so the
            // first negative time ends the loop; at t = 0.1 only trails 1 and 2 are drawn. Each
            // puff rises 0.028 more per step and sways along x with a per-effect flicker.
            for (var trail = 1; trail <= 8; trail++)
            {
                float lag = trail * 0.045f;
                float time = t - lag;
                if (time < 0)
                    break;

                Vector3 smokePosition = SapperBombPoint(effect, time) + Vector3.up * (0.1f + trail * 0.028f);
                float flicker = Mathf.Sin(effect.Id + trail * 2.4f + t * 24f);
                smokePosition.x += flicker * 0.045f;
                float puff = 0.075f + trail % 3 * 0.015f;
                Particle(trail < 3 ? 5 : 11, smokePosition, Vector3.one * puff,
                    Quaternion.Euler(0, trail * 31, 45));
                // Every third puff adds a small spark just above it.
                if (trail % 3 == 0)
                    Particle(10, smokePosition + Vector3.up * 0.09f, Vector3.one * 0.055f);
            }
        }
    }
}
