/*
 * Draws per-frame particle visuals for dark-army enemies, their combat effects and status markers,
 * and for the Dawnwarden's hover, halo and holy effects, all through the shared Particle call with
 * an index, position, size and optional rotation. DrawDarkArmyEffect routes an effect by
 * SourceKind offset from FriendlyCount to the warboss, predator or its own branches, while
 * DrawDarkArmyActor picks one branch by enemy kind and phase and adjusts the caller's body and
 * motion by ref. Acid markers share a per-frame counter, and HolyBeam and HolyHalo cap their
 * particle lists. The dawnAscents map, keyed by member Id, is written only by UpdateDawnwardenLift
 * and read by FriendlyBodyLift and DrawDaybreakHalo, so those two show whatever height the last
 * update stored.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Draws only Type 1 effects. SourceKind FriendlyCount + 1 gets a school and a scattering
        /// cloud, and every other kind gets a radial burst with ground stains sized by fx.Size.
        /// Sizes are written as (1 - t), so t runs as progress from 0 to 1, and each piece reaches
        /// its smallest size at t = 1.
        /// </summary>
        private void DrawPredatorEffect(BattleEffect fx, float t)
        {
            if (fx.Type != 1)
            {
                return;
            }
            if (fx.SourceKind == FriendlyCount + 1)
            {
                // Bat Swarm enters as a tight school over a scattering cloud.
                Vector3 direction = fx.To - fx.From;
                // Zeroing the height keeps the rotation a pure yaw, so a height gap between From
                // and To does not tilt the school.
                direction.y = 0f;
                // When From and To share the same ground position, the direction is near zero and
                // there is nothing to look along, so the rotation falls back to identity.
                Quaternion turn = direction.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(direction)
                    : Quaternion.identity;
                // Only sequence index 1 adds the three-piece school, and other indices draw just
                // the cloud.
                if (fx.SequenceIndex == 1)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // The middle piece uses index 12 and the outer two use 10, spaced 0.17
                        // apart sideways. Height climbs from -0.175 at t = 0 to +0.175 at t = 1,
                        // and length shrinks from 0.41 to 0.03.
                        Particle(i == 1 ? 12 : 10,
                            fx.To + turn * new Vector3((i - 1) * 0.17f,
                                (t - 0.5f) * 0.35f, 0f),
                            new Vector3(0.04f, 0.38f * (1f - t) + 0.03f, 0.04f),
                            turn * Quaternion.Euler(0f, 0f, -25f));
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    // Each index advances 2.39996 radians, so the eight pieces spread without
                    // lining up. They drift out to radius 0.8 at t = 1 and arc to their highest
                    // point, -0.32, at t = 0.5.
                    float angle = i * 2.39996f;
                    Particle(6, fx.To + new Vector3(Mathf.Cos(angle) * t * 0.8f,
                            -0.5f + Mathf.Sin(t * Mathf.PI) * 0.18f,
                            Mathf.Sin(angle) * t * 0.8f),
                        Vector3.one * (0.08f * (1f - t) + 0.015f));
                }
                return;
            }
            // Parasite Burst is a radial acid breach, not a projectile. Its
            // debris and ground stains fade with the effect's time.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 2.39996f;
                // The debris ring widens from 0.2 to 0.95 of fx.Size. With Size 2 and t = 0.5, the
                // radius is about 1.15.
                float radius = fx.Size * Mathf.Lerp(0.2f, 0.95f, t);
                // The lift is zero at both ends and peaks at t = 0.5, and i % 4 gives four height
                // tiers from 0.25 to 0.61.
                float lift = Mathf.Sin(t * Mathf.PI) * (0.25f + (i % 4) * 0.12f);
                Particle(13, fx.To + new Vector3(Mathf.Cos(angle) * radius,
                    lift + 0.04f, Mathf.Sin(angle) * radius),
                    Vector3.one * (0.13f * (1f - t) + 0.035f),
                    Quaternion.Euler(t * 160f, i * 30f, 20f));
            }
            // The eight stains stay at a fixed 0.58 of fx.Size and shrink to 30% of their size by
            // t = 1.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 2.39996f,
                    radius = fx.Size * 0.58f;
                // Every third stain (i = 0, 3, 6) uses index 11 and the rest use 13.
                Particle(i % 3 == 0 ? 11 : 13, fx.To + new Vector3(
                        Mathf.Cos(angle) * radius, 0.015f,
                        Mathf.Sin(angle) * radius),
                    new Vector3(0.28f, 0.025f, 0.2f) * (1f - t * 0.7f),
                    Quaternion.Euler(0f, i * 37f, 0f));
            }
        }

        /// <summary>
        /// Draws dripping acid over a living, visible member while AcidUntil lies ahead of elapsed.
        /// Members that fail those checks return early and are not counted against the per-frame
        /// budget.
        /// </summary>
        private void DrawParasiteAcid(MemberCombatState member, Vector3 point,
            float scale, float elapsed)
        {
            if (member.AcidUntil <= elapsed || !member.Alive ||
                !Visible(point, 2f))
            {
                return;
            }
            // The counter resets the first time this runs in a new frame, so the budget applies to
            // each rendered frame.
            if (acidStatusFrame != Time.frameCount)
            {
                acidStatusFrame = Time.frameCount;
                acidStatusMembers = 0;
            }
            // The post-increment lets the first 96 counted members in a frame draw, and the 97th
            // and later return.
            if (acidStatusMembers++ >= 96)
            {
                return;
            }
            // Six falling acid droplets and a ground stain.
            float strength = Mathf.Clamp01(
                (member.AcidUntil - elapsed) / 0.4f);
            // Strength scales the droplets and the stain and fades linearly over the last 0.4
            // seconds of the status. With 0.2 seconds left it is 0.5, and with more than 0.4 left
            // it is 1.
            for (int i = 0; i < 6; i++)
            {
                // Adding member.Id * 0.7 rotates each member's droplet ring, so neighbouring
                // members do not drip in step.
                float angle = i * 2.39996f + member.Id * 0.7f;
                // Each droplet repeats a fall every 1.25 seconds, offset by 0.31 of a cycle per
                // index. Its height falls from 0.93 to 0.08 times scale, then wraps back to the
                // top.
                float cycle = Mathf.Repeat(elapsed * 0.8f + i * 0.31f, 1f);
                Particle(13, point + new Vector3(Mathf.Cos(angle) * 0.25f,
                        (1f - cycle) * 0.85f + 0.08f,
                        Mathf.Sin(angle) * 0.25f) * scale,
                    new Vector3(0.055f, 0.11f, 0.055f) * scale * strength);
            }
            Particle(13, point + Vector3.up * 0.025f,
                new Vector3(0.52f, 0.025f, 0.45f) * scale * strength);
        }

        /// <summary>
        /// True for warboss combat effects and for five SourceKind offsets from FriendlyCount.
        /// DrawDarkArmyEffect handles the same set: +1 and +7 go to the predator drawing, +19 is
        /// the airship and +6 the carrier, and +4 takes its generic projectile and burst paths.
        /// </summary>
        private static bool DarkArmyEffect(BattleEffect fx)
        {
            return WarbossCombatEffect(fx) ||
                   fx.SourceKind == FriendlyCount + 4 ||
                   fx.SourceKind == FriendlyCount + 6 ||
                   fx.SourceKind == FriendlyCount + 19 ||
                   fx.SourceKind == FriendlyCount + 1 ||
                   fx.SourceKind == FriendlyCount + 7;
        }

        /// <summary>
        /// The first matching branch draws and returns, and kinds or phases without a branch leave
        /// body and motion unchanged. Several branches zero motion.x and set motion.y to a fixed or
        /// eased value, and the Death Knight branches also set motion.w to 30.
        /// </summary>
        private void DrawDarkArmyActor(EnemyState e, Vector3 shown, float elapsed,
            ref Vector3 body, ref Vector4 motion)
        {
            if (e.Kind == EnemyKind.Wolf || e.Kind == EnemyKind.Parasite)
            {
                DrawPredatorActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            if (e.Kind == EnemyKind.Warboss)
            {
                DrawWarbossActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            // A Wizard takes this path only while CreaturePhase is above zero.
            if (e.Kind == EnemyKind.Wizard && e.CreaturePhase > 0)
            {
                DrawCommandChargeActor(e, shown, elapsed, ref body, ref motion);
                return;
            }
            // A Troll shows its telegraph ring only while channelling and with Mana below 0.5.
            if (e.Kind == EnemyKind.Troll && e.ChannelUntil > elapsed &&
                e.Mana < 0.5f)
            {
                GroundThreat(e.TelegraphPosition, 4.8f,
                    10, 28);
                return;
            }
            // The Phalanx ring depends on the simulation's canopy check for that enemy at the same
            // elapsed time.
            if (e.Kind == EnemyKind.Phalanx &&
                BattleSimulation.PhalanxCanopyActive(e, elapsed))
            {
                GroundThreat(shown, 5.5f,
                    12, 14);
                return;
            }
            if (e.Kind == EnemyKind.Skitterer)
            {
                // Progress fills over the last 0.65 seconds of phase 1. With 0.325 seconds left it
                // is 0.5, so the body sinks 0.07 and the three particles rise 0.05.
                if (e.CreaturePhase == 1)
                {
                    float progress = Mathf.Clamp01(1f -
                        (e.CreaturePhaseUntil - elapsed) / 0.65f);
                    body.y -= 0.14f * progress;
                    motion.x = 0f;
                    motion.y = 0.7f;
                    GroundThreat(e.CreatureTo, 1.65f, 13,
                        12);
                    for (int i = 0; i < 3; i++)
                    {
                        Particle(13, shown + new Vector3((i - 1) * 0.15f,
                            0.35f + progress * 0.1f, 0f),
                            Vector3.one * (0.075f + 0.035f * progress));
                    }
                    return;
                }
                // Phase 2 draws one particle and holds the motion values for as long as the phase
                // lasts.
                if (e.CreaturePhase == 2)
                {
                    // A tight flying interval with its legs drawn in.
                    motion.x = 0f;
                    motion.y = 0.4f;
                    Particle(13, shown + Vector3.up * 0.18f,
                        Vector3.one * 0.16f);
                    return;
                }
            }
            if (e.Kind == EnemyKind.HuskCarrier && e.CreaturePhase == 1)
            {
                // Progress fills over the last 0.75 seconds of phase 1. It eases motion.y from
                // 0.98 to 0.48 and lifts the bundle 0.9 higher and 0.4 back in the carrier's
                // facing frame.
                float progress = Mathf.Clamp01(1f -
                    (e.CreaturePhaseUntil - elapsed) /
                    0.75f);
                motion.x = 0f;
                motion.y = Mathf.Lerp(0.98f, 0.48f, progress);
                Quaternion turn = Quaternion.Euler(0f, e.Facing, 0f);
                DrawBroodBundle(shown + turn * new Vector3(-0.35f,
                    1.35f + progress * 0.9f, 0.15f - progress * 0.4f), 0.5f,
                    elapsed);
                GroundThreat(e.CreatureTo, 1.5f, 13, 12);
                return;
            }
            if (e.Kind == EnemyKind.DeathKnight)
            {
                // The Death Knight always gets a 5-radius ring first. Its branches are then
                // checked in order, and the first that holds returns.
                GroundThreat(shown, 5f, 9, 24);
                // Phase 73 while channelling takes priority over the coil and the plain channel
                // and adds a 16-radius ring with 36 segments.
                if (e.CreaturePhase == 73 &&
                    e.ChannelUntil > elapsed)
                {
                    motion.x = 0f;
                    motion.y = 0.7f;
                    motion.w = 30f;
                    GroundThreat(shown, 16f, 9, 36);
                    return;
                }
                if (e.DeathCoilUntil > elapsed)
                {
                    motion.x = 0f;
                    motion.y = 0.65f;
                    motion.w = 30f;
                    Vector3 disk = shown + Quaternion.Euler(0f, e.Facing, 0f) *
                        new Vector3(-0.5f, 1.65f, 0.5f);
                    // The pulse stays at 0.16 while more than 0.8 seconds of coil remain and grows
                    // to 0.26 at expiry. The outer particle is drawn at twice that size.
                    float pulse = 0.16f + 0.1f *
                        Mathf.Clamp01(1f -
                            (e.DeathCoilUntil - elapsed) / 0.8f);
                    Particle(9, disk, Vector3.one * pulse * 2f);
                    Particle(12, disk, Vector3.one * pulse);
                    for (int i = 0; i < 6; i++)
                    {
                        // Six motes sit 60 degrees apart and orbit at 7 radians per second in the
                        // world XY plane, not turned by Facing.
                        float angle = elapsed * 7f + i * Mathf.PI / 3f;
                        Particle(13, disk + new Vector3(Mathf.Cos(angle) * 0.4f,
                            Mathf.Sin(angle) * 0.4f, 0f), Vector3.one * 0.06f);
                    }
                    return;
                }
                // The plain channel marks its telegraph position with a small ring only after the
                // two branches above have failed.
                if (e.ChannelUntil > elapsed)
                {
                    GroundThreat(e.TelegraphPosition,
                        1.65f, 9,
                        12);
                }
            }
        }

        /// <summary>
        /// Lays segments evenly spaced flat dashes on a circle, with 12 segments sitting 30 degrees
        /// apart. It is culled with a margin of radius + 1 around the centre.
        /// </summary>
        private void GroundThreat(Vector3 center, float radius, int color,
            int segments)
        {
            if (!Visible(center, radius + 1f))
            {
                return;
            }
            // The reticle is deliberately low and follows the terrain.
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius,
                    0f, Mathf.Sin(angle) * radius);
                // Each dash is lifted 0.1 above the terrain sampled at its own point, so the ring
                // follows slopes. Without lightingTerrain it uses the centre's height for every
                // dash.
                point.y = lightingTerrain != null
                    ? lightingTerrain.GroundHeight(point) + 0.1f
                    : center.y + 0.1f;
                Particle(color, point,
                    new Vector3(0.08f, 0.028f, 0.2f),
                    Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f));
            }
        }

        /// <summary>
        /// Airships use their own turn. Other enemies yaw by angle and then pitch about their own
        /// sideways axis. Skitterer phase 2 over 0.42 seconds and Wolf phase 2 over 0.4 seconds
        /// swing the pitch through a cosine, from -25 to +25 and from -18 to +18 degrees, passing
        /// zero at the midpoint.
        /// </summary>
        private static Quaternion DarkArmyBodyTurn(EnemyState e, float angle,
            float elapsed)
        {
            if (IsAirship(e.Kind))
            {
                return AirshipBodyTurn(e, angle, elapsed);
            }
            float pitch = 0f;
            if (e.Kind == EnemyKind.Skitterer && e.CreaturePhase == 2)
            {
                float progress = Mathf.Clamp01(1f -
                    (e.CreaturePhaseUntil - elapsed) / 0.42f);
                pitch = -25f * Mathf.Cos(progress * Mathf.PI);
            }
            if (e.Kind == EnemyKind.Wolf && e.CreaturePhase == 2)
            {
                float progress = Mathf.Clamp01(1f -
                    (e.CreaturePhaseUntil - elapsed) / 0.4f);
                pitch = -18f * Mathf.Cos(progress * Mathf.PI);
            }
            return Quaternion.Euler(0f, angle, 0f) * Quaternion.Euler(pitch, 0f, 0f);
        }

        /// <summary>
        /// The body spins 80 degrees per unit of time, and five young orbit at 0.55 of size, 2
        /// radians per unit, bobbing vertically at 1.7 times the orbit angle. Time is elapsed
        /// seconds for actors and t * MaxLife for thrown bundles.
        /// </summary>
        private void DrawBroodBundle(Vector3 center, float size, float time)
        {
            // One organic body with five orbiting young.
            Particle(7, center, new Vector3(1f, 0.8f, 0.9f) * size,
                Quaternion.Euler(12f, time * 80f, 18f));
            for (int i = 0; i < 5; i++)
            {
                float angle = i * 2.39996f + time * 2f;
                Vector3 child = center + new Vector3(
                    Mathf.Cos(angle) * size * 0.55f,
                    Mathf.Sin(angle * 1.7f) * size * 0.35f,
                    Mathf.Sin(angle) * size * 0.55f);
                // Even-indexed young use index 13 and odd ones 11, and each is tilted by its own
                // orbit angle with a sine wobble.
                Particle(i % 2 == 0 ? 13 : 11, child,
                    new Vector3(0.11f, 0.09f, 0.32f),
                    Quaternion.Euler(20f, angle * Mathf.Rad2Deg,
                        Mathf.Sin(time * 9f + i) * 30f));
            }
        }

        /// <summary>
        /// Checks in order: warboss effects, then the two predator kinds, then the airship's
        /// sequence 6, and then generic Type 0 travel or Type 1 bursts. Other types draw nothing.
        /// </summary>
        private void DrawDarkArmyEffect(BattleEffect fx, float t)
        {
            if (WarbossCombatEffect(fx))
            {
                DrawWarbossCombatEffect(fx, t);
                return;
            }
            if (fx.SourceKind == FriendlyCount + 1 ||
                fx.SourceKind == FriendlyCount + 7)
            {
                DrawPredatorEffect(fx, t);
                return;
            }
            if (fx.SourceKind == FriendlyCount + 19 && fx.SequenceIndex == 6)
            {
                GroundThreat(fx.To, 1.2f, 9, 12);
                for (int i = 0; i < 7; i++)
                {
                    float angle = i * 2.39996f;
                    // The flicker runs on Time.time rather than t, so it keeps moving at a steady
                    // rate. Its amplitude grows from 0.025 to 0.105 as t goes to 1.
                    float pulse = Mathf.Sin(Time.time * 32f + i * 3f) *
                        (0.025f + 0.08f * t);
                    Vector3 point = fx.To + new Vector3(Mathf.Cos(angle) * 0.75f,
                        pulse + 0.12f + t * t * 0.65f,
                        Mathf.Sin(angle) * 0.75f);
                    Particle(12, point,
                        new Vector3(0.13f, 0.12f, 0.38f),
                        Quaternion.Euler(t * 90f + i * 32f, i * 57f, 0f));
                    // Only the even indices (0, 2, 4, 6) add a rising beam, which gives four of
                    // the seven pieces.
                    if (i % 2 == 0)
                    {
                        LegendaryBeam(9, point,
                            point + Vector3.up * (0.3f + t * 0.6f), 0.035f);
                    }
                }
                return;
            }
            // Airship sequence 6 has already returned, so this flag covers the airship's other
            // sequences.
            bool airship = fx.SourceKind == FriendlyCount + 19;
            bool carrier = fx.SourceKind == FriendlyCount + 6;
            if (fx.Type == 0)
            {
                Vector3 point = Vector3.Lerp(fx.From, fx.To, t);
                if (carrier)
                {
                    // The carrier bundle arcs up to 3 units above the straight line at t = 0.5.
                    point.y += Mathf.Sin(t * Mathf.PI) * 3f;
                    DrawBroodBundle(point, 0.85f, t * fx.MaxLife);
                }
                else if (airship && fx.SequenceIndex == 2)
                {
                    // A broadside: four cannon balls share one staggered wave.
                    for (int i = 0; i < 4; i++)
                    {
                        // Each later ball lags 0.055 of t. At t = 0.1 the balls sit at 0.1, 0.045,
                        // 0 and 0, and each is about 13% smaller than the one before.
                        float cannonball = Mathf.Clamp01(t - i * 0.055f);
                        Particle(i == 0 ? 13 : 9,
                            Vector3.Lerp(fx.From, fx.To, cannonball) +
                            Vector3.up * Mathf.Sin(cannonball * Mathf.PI) * 0.4f,
                            Vector3.one * (0.08f * (1f - i * 0.13f)));
                    }
                }
                else
                {
                    // A canister with fins and a wavering tail.
                    Vector3 travel = (fx.To - fx.From).normalized;
                    // Normalizing a zero travel vector leaves it zero, so this check still catches
                    // the case where From equals To.
                    Quaternion turn = travel.sqrMagnitude > 0.001f
                        ? Quaternion.LookRotation(travel)
                        : Quaternion.identity;
                    Particle(9, point, Vector3.one * 0.52f, turn);
                    Particle(12, point + turn * new Vector3(0f, 0f, 0.24f),
                        new Vector3(0.3f, 0.32f, 0.2f), turn);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Particle(11, point + turn * new Vector3(side * 0.08f, 0.05f, 0.355f),
                            new Vector3(0.07f, 0.09f, 0.045f), turn);
                    }
                    for (int tail = 1; tail < 8; tail++)
                    {
                        // Tail piece k trails by 0.026 of t, held at From until t passes that lag.
                        // Sizes fall from 0.24 at piece 1 to 0.06 at piece 7.
                        float p = Mathf.Max(0f, t - tail * 0.026f);
                        Vector3 pos = Vector3.Lerp(fx.From, fx.To, p) + turn *
                            new Vector3(Mathf.Sin(t * 18f + tail) * 0.12f,
                                Mathf.Cos(t * 16f + tail) * 0.12f, 0f);
                        Particle(tail % 3 == 0 ? 13 : 9, pos,
                            Vector3.one * (0.27f * (1f - tail / 9f)));
                    }
                }
                return;
            }
            if (fx.Type != 1)
            {
                return;
            }
            // Airship impacts use index 9 and other impacts use 13.
            int burst = airship ? 9 : 13;
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 2.39996f;
                // The burst spreads outward linearly to fx.Size at t = 1, and the separately set
                // height arcs by tier.
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f,
                    Mathf.Sin(angle)) * fx.Size * t;
                offset.y = Mathf.Sin(t * Mathf.PI) * (0.3f + i % 4 * 0.14f);
                Particle(burst, fx.To + offset,
                    Vector3.one * (0.15f * (1f - t) + 0.025f),
                    Quaternion.Euler(t * 300f, i * 30f, 20f));
            }
            // Non-airship bursts leave a short-lived ground scar.
            if (!airship && t < 0.8f)
            {
                // The scar ring only shows during the first 80% of the effect's t.
                GroundThreat(fx.To, fx.Size, 13, 16);
            }
        }

        /// <summary>
        /// Acid is drawn first and on its own timer, so a member can show acid without fear.
        /// </summary>
        private void DrawFear(MemberCombatState member, Vector3 point,
            float scale, float elapsed)
        {
            DrawParasiteAcid(member, point, scale, elapsed);
            if (member.FearUntil <= elapsed)
            {
                return;
            }
            // A dark fear marker floats over the compact unit silhouette.
            Vector3 marker = point + Vector3.up * 2.25f * scale;
            for (int i = 0; i < 3; i++)
            {
                // Three pieces sit 120 degrees apart, circle at 4 radians per second with radius
                // 0.27, and bob twice per turn.
                float angle = elapsed * 4f + i * Mathf.PI * 2f / 3f;
                Particle(9, marker + new Vector3(Mathf.Cos(angle) * 0.27f,
                        Mathf.Sin(angle * 2f) * 0.07f,
                        Mathf.Sin(angle) * 0.27f),
                    new Vector3(0.09f, 0.18f, 0.07f));
            }
        }

        /// <summary>
        /// Only reads the stored hover height. It returns 0 for other kinds, a null member or a
        /// member with no entry, and stays stale until UpdateDawnwardenLift runs for that member.
        /// </summary>
        public float FriendlyBodyLift(UnitKind kind, MemberCombatState member)
        {
            if (kind != UnitKind.Dawnwarden || member == null ||
                !dawnAscents.TryGetValue(member.Id, out DawnAscent ascent))
            {
                return 0f;
            }
            // The simulation owns DaybreakUntil; this visual memory gives
            // touchdown time to play after its status ends.
            return ascent.Height;
        }

        /// <summary>
        /// Keeps each member's lift in dawnAscents. While Daybreak is active the hover is
        /// recomputed each call, and afterwards the lift eases down from the height last seen and
        /// the entry is removed once it is near zero. Members that never hovered return 0 and store
        /// nothing.
        /// </summary>
        private float UpdateDawnwardenLift(MemberCombatState member, float elapsed)
        {
            if (member == null)
            {
                return 0f;
            }
            bool known = dawnAscents.TryGetValue(member.Id, out DawnAscent a);
            if (member.Alive && member.DaybreakUntil > elapsed)
            {
                // Age counts up from the start of a 3-second status, floored at 0. With 2.25
                // seconds left, age is 0.75, the ramp is complete and the height is
                // DaybreakHoverHeight plus sin(2.25) times 0.08.
                float age = Mathf.Max(0f,
                    3f - (member.DaybreakUntil - elapsed));
                // A short liftoff ramp eases into a gently bobbing hover.
                a.Height = (DaybreakHoverHeight + Mathf.Sin(age * 3f) * 0.08f) *
                    Mathf.SmoothStep(0f, 1f, age / 0.75f);
                // Keeping Until lets the landing start from the status end even if this method is
                // next called later.
                a.Until = member.DaybreakUntil;
                a.Landing = false;
            }
            else if (known)
            {
                // Lock the drop when the status expires: later ticks only
                // advance the landing.
                if (!a.Landing)
                {
                    // The landing start and height are fixed once. Taking the minimum of elapsed
                    // and Until times the descent from expiry when updates arrive late.
                    a.Landing = true;
                    a.LandingAt = Mathf.Min(elapsed, a.Until);
                    a.LandingHeight = a.Height;
                }
                // The height eases to zero over DaybreakLandingSeconds after LandingAt, starting
                // from the frozen LandingHeight.
                a.Height = a.LandingHeight * (1f - Mathf.SmoothStep(0f, 1f,
                    (elapsed - a.LandingAt) / DaybreakLandingSeconds));
                if (a.Height <= 0.001f)
                {
                    // Near-zero heights drop the entry, so the next call with no active status
                    // takes the final branch and returns 0.
                    dawnAscents.Remove(member.Id);
                    return 0f;
                }
            }
            else
            {
                return 0f;
            }
            // Writes the record back under the member's Id, which also creates it on the first
            // hovering call.
            dawnAscents[member.Id] = a;
            return a.Height;
        }

        /// <summary>
        /// Draws the halo while Daybreak is active or while a landing lift above 0.001 remains.
        /// Because it reads the stored lift, it follows the last UpdateDawnwardenLift result.
        /// </summary>
        private void DrawDaybreakHalo(MemberCombatState member, Vector3 ground,
            Vector3 body, Quaternion turn, float scale, float elapsed)
        {
            if (member == null || !member.Alive)
            {
                return;
            }
            bool hovering = member.DaybreakUntil > elapsed;
            float lift = FriendlyBodyLift(UnitKind.Dawnwarden, member);
            if (!hovering && lift <= 0.001f)
            {
                return;
            }
            float age = 3f - (member.DaybreakUntil - elapsed);
            // While hovering, intensity ramps from 0.25 to 1 over the first 0.65 seconds of age.
            // While landing it follows the lift, so half the hover height gives 0.5.
            float intensity = hovering
                ? Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(age / 0.65f))
                : Mathf.Clamp01(lift / DaybreakHoverHeight);
            // A broad halo and two rings behind the head, framed by an arc of
            // short rays.
            Vector3 center = body + turn * new Vector3(0f, 3.13f, -0.09f) * scale;
            // The extra 90 degree pitch stands the flat halo particles upright in the unit's local
            // XY plane, facing along its forward axis.
            Quaternion level = turn * Quaternion.Euler(90f, 0f, 0f);
            // Only the broad outer halo scales with intensity, and the two rings keep a fixed
            // diameter.
            HolyHalo(center, 1.65f * scale *
                intensity, false, level);
            HolyHalo(center, 0.85f * scale, true, level);
            HolyHalo(center, 1.06f * scale, true, level);
            // Twenty-eight chords at pi/14 steps close a full circle of radius 0.415. Even steps
            // add 14 outward rays whose outer ends flicker by 0.08.
            for (int i = 0; i < 28; i++)
            {
                float angle = i * Mathf.PI / 14f;
                float next = (i + 1) * Mathf.PI / 14f;
                Vector3 a = center + turn * new Vector3(
                    Mathf.Cos(angle) * 0.415f, Mathf.Sin(angle) * 0.415f, -0.02f) * scale;
                Vector3 b = center + turn * new Vector3(
                    Mathf.Cos(next) * 0.415f, Mathf.Sin(next) * 0.415f, -0.02f) * scale;
                HolyBeam(a, b, 0.065f * scale * intensity);
                if (i % 2 == 0)
                {
                    Vector3 direction = turn * new Vector3(
                        Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    HolyBeam(center + direction * 0.55f * scale,
                        center + direction * (0.67f + 0.08f * Mathf.Sin(elapsed * 2f + i)) * scale,
                        0.035f * intensity);
                }
            }
            nightLights.AddHolyBlade(lightingTerrain, ground, center, member.Id, intensity);
        }

        /// <summary>
        /// Draws a flat rod from one point to another as one particle in list 19, with length equal
        /// to the distance and thickness 0.012. It skips near-zero paths and stops adding once the
        /// list holds 512.
        /// </summary>
        private void HolyBeam(Vector3 from, Vector3 to, float width)
        {
            Vector3 path = to - from;
            if (path.sqrMagnitude < 0.0001f ||
                particles[19].Count >= 512)
            {
                return;
            }
            Vector3 center = (from + to) * 0.5f;
            // Uses viewCamera when set, otherwise Camera.main, and world up when neither exists.
            Camera camera = viewCamera != null ? viewCamera : Camera.main;
            // The flat rod turns its face toward the camera.
            Vector3 towardCamera = camera != null
                ? camera.transform.position - center
                : Vector3.up;
            // When the path runs almost parallel to the up hint, LookRotation has no usable up, so
            // world right replaces it.
            if (Vector3.Cross(path, towardCamera).sqrMagnitude < 0.001f)
            {
                towardCamera = Vector3.right;
            }
            Particle(19, center, new Vector3(width, 0.012f,
                path.magnitude), Quaternion.LookRotation(path, towardCamera));
        }

        /// <summary>
        /// Rings go to list 21 and filled discs to list 20, each capped at 192 on its own. A null
        /// turn is passed through to Particle unchanged.
        /// </summary>
        private void HolyHalo(Vector3 point, float diameter, bool ring = false,
            Quaternion? turn = null)
        {
            int bounded = ring ? 21 : 20;
            if (particles[bounded].Count >= 192)
            {
                return;
            }
            Particle(bounded, point, new Vector3(diameter, 0.014f, diameter), turn);
        }

        /// <summary>
        /// Sequence indices 6, 5 and 4 are handled regardless of Type. After them come Type 0 with
        /// sequences 2 and 3 and Type 1 with sequence 1, and any other pairing draws nothing.
        /// </summary>
        private void DrawDawnwardenEffect(BattleEffect effect, float t)
        {
            // Star three gets the larger variants of each shape.
            int star = Mathf.Clamp(effect.SourceStar, 1, 3);
            bool masterStar = star == 3;
            // Dissipation stays at 1 until t = 0.62 and then eases to 0 at t = 1. At t = 0.81 it
            // is 0.5.
            float dissipation = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.62f, 1f, t));
            // The intro reaches full strength by t = 0.1, and at t = 0.05 it is 0.5.
            float introCurve = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 10f));
            if (effect.SequenceIndex == 6)
            {
                // Pilgrim Cross aims along the line from source to target:
                // two fanned wings of beams and a widening ring of embers.
                Vector3 forward = effect.To - effect.From;
                forward.y = 0f;
                Quaternion aim = forward.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(forward) : Quaternion.identity;
                Vector3 root = effect.From + Vector3.up * 0.12f;
                float opening = effect.Size * Mathf.SmoothStep(0f, 1f, t);
                // This fade rises with the intro and falls with (1 - t), peaking near 0.9 at t =
                // 0.1.
                float shapeFade = (1f - t) * introCurve;
                HolyHalo(root, opening * 2f, true);
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int bar = 0; bar < 7; bar++)
                    {
                        // The high point is the same for every bar, and each beam starts 35% of
                        // the way from it toward its own low point.
                        Vector3 high = effect.From + aim *
                            new Vector3(side * 0.5f, 2.5f, 0f);
                        // Low points fan outward with the bar index and with t. Bar 0 starts 1.8
                        // to the side and bar 6 starts 3.12, both double by t = 1, and they move
                        // forward from 1 to 3.
                        Vector3 low = effect.From + aim *
                            new Vector3(side * (1.8f + bar * 0.22f) * (1f + t),
                                2.8f - bar * 0.18f, 1f + t * 2f);
                        HolyBeam(Vector3.Lerp(high, low, 0.35f), low,
                            0.16f * shapeFade);
                    }
                }
                // Twenty embers sit every 18 degrees on the widening ring in three height tiers,
                // each drawn as a 0.7-long outward stroke. They are not turned by aim.
                for (int i = 0; i < 20; i++)
                {
                    float angle = i * Mathf.PI / 10f;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0f,
                        Mathf.Sin(angle));
                    Vector3 point = root + outward * opening +
                        Vector3.up * (0.35f + (i % 3) * 0.35f);
                    HolyBeam(point - outward * 0.7f, point, 0.12f * shapeFade);
                }
                return;
            }
            if (effect.SequenceIndex == 5)
            {
                Vector3 center = effect.To + Vector3.up * 0.13f;
                // Sequence 5 uses only the intro curve, so both halos stay full size until the
                // effect ends.
                HolyHalo(center, effect.Size * 2f * introCurve, true);
                HolyHalo(center, 4.5f * introCurve);
                return;
            }
            if (effect.SequenceIndex == 4)
            {
                // Absolution is deliberately narrow: a single pillar, two short
                // wings and a compact shrine halo.
                Vector3 shrine = effect.To + Vector3.up * 0.13f;
                // The pillar drops 12 units onto the shrine, with a width that rises with the
                // intro and falls with dissipation.
                HolyBeam(shrine + Vector3.up * 12f, shrine, 2.1f * dissipation * introCurve);
                HolyHalo(shrine, 5f * introCurve * dissipation);
                // The ring grows from 2.2 to 6.2 while dissipation shrinks it late in the effect.
                HolyHalo(shrine + Vector3.up * 0.02f, (2.2f + t * 4f) * dissipation, true);
                for (int wing = -1; wing <= 1; wing += 2)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 from = shrine + new Vector3(wing * 0.25f, 1.8f, 0f);
                        // Each wing draws four beams spreading wider and higher, with widths 0.2,
                        // 0.175, 0.15 and 0.125.
                        Vector3 to = shrine + new Vector3(wing * (1.1f + i * 0.3f),
                            2f + i * 0.45f, 0f);
                        HolyBeam(from, to, (0.2f - i * 0.025f) * dissipation);
                    }
                }
                return;
            }
            if (effect.Type == 0 && effect.SequenceIndex == 2)
            {
                Vector3 top = effect.To + Vector3.up * 0.12f;
                // Higher stars earn a thicker beam and more rising sparks.
                float baseWidth = (masterStar ? 1.55f :
                    star == 2 ? 1.1f : 0.8f) * introCurve * dissipation;
                HolyBeam(effect.From, top, baseWidth);
                HolyHalo(top, (masterStar ? 4.3f : 2.8f) * introCurve * dissipation);
                HolyHalo(top + Vector3.up * 0.015f,
                    (masterStar ? 3.5f : 2.2f) * (1f + 0.12f * t) * dissipation, true);
                HolyHalo(effect.From, 2f * introCurve * dissipation, true);
                if (masterStar)
                {
                    // Two flanking pillars mark the top star.
                    for (int pillar = -1; pillar <= 1; pillar += 2)
                    {
                        HolyBeam(effect.From + new Vector3(pillar * 0.95f, 0f, 0f),
                            top + new Vector3(pillar * 0.55f, 0f, 0f),
                            0.18f * dissipation * introCurve);
                    }
                }
                // Star 3 gets 12 sparks and other stars 6, and effect.Id offsets their angles. The
                // phase falls as t grows, so each spark descends 3.8 units per cycle and wraps
                // back to the top.
                for (int i = 0; i < (masterStar ? 12 : 6); i++)
                {
                    float angle = i * 2.399f + effect.Id;
                    float phase = Mathf.Repeat(i * 0.19f - t * 1.2f, 1f);
                    Vector3 point = top + new Vector3(Mathf.Cos(angle) * 0.65f,
                        phase * 3.8f, Mathf.Sin(angle) * 0.65f);
                    HolyBeam(point, point + Vector3.up * 0.2f, 0.07f * dissipation);
                }
                return;
            }
            if (effect.Type == 0 && effect.SequenceIndex == 3)
            {
                // The width is 0.34, 0.51 or 0.78 by star, scaled by dissipation and by a 6%
                // flicker at 25 radians per unit of t.
                float width = (masterStar ? 0.78f : star == 2 ? 0.51f : 0.34f) *
                    dissipation * (0.94f + 0.06f * Mathf.Sin(t * 25f));
                HolyBeam(effect.From, effect.To, width);
                Vector3 ray = effect.To - effect.From;
                // The extra 90 degree pitch lays the halos and spokes in the plane perpendicular
                // to the ray.
                Quaternion root = ray.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(ray) * Quaternion.Euler(90f, 0f, 0f)
                    : Quaternion.identity;
                HolyHalo(effect.From, 0.75f * dissipation, true, root);
                HolyHalo(effect.To, (masterStar ? 2.2f : 1.3f) * dissipation, false, root);
                if (masterStar)
                {
                    HolyHalo(effect.To, 1.6f * dissipation, true, root);
                }
                // Short spokes around the target read as an area hit.
                for (int i = 0; i < (masterStar ? 6 : 4); i++)
                {
                    // Four or six spokes are spread evenly from a 0.3 radian start and grow
                    // outward from 0.4 to 1.1. Each is drawn as its outer 35% only.
                    float angle = i * Mathf.PI * 2f / (masterStar ? 6 : 4) + 0.3f;
                    Vector3 spoke = effect.To + root * new Vector3(Mathf.Cos(angle), 0f,
                        Mathf.Sin(angle)) * (0.4f + t * 0.7f);
                    HolyBeam(Vector3.Lerp(effect.To, spoke, 0.65f), spoke, 0.065f * dissipation);
                }
                return;
            }
            if (effect.Type == 1 && effect.SequenceIndex == 1)
            {
                // A brief ring and a falling flash mark the hit.
                float brief = Mathf.Min(1f, (1f - t) * 6f);
                HolyHalo(effect.To + Vector3.up * 0.1f,
                    1.7f * brief, true);
                if (t < 0.12f)
                {
                    // The falling flash shows only for t below 0.12, thinning from 0.28 to
                    // nothing.
                    HolyBeam(effect.To + Vector3.up * 3f,
                        effect.To + Vector3.up * 0.2f,
                        0.28f * (1f - t / 0.12f));
                }
            }
        }
    }
}
