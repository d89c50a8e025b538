/*
 * Draws siege shots frame by frame as rebuilt particle sets: DrawSiegeFlight for the shot in the
 * air and DrawSiegeImpact for the blast where it lands. Both take a progress value t and read the
 * effect's endpoints, source kind, source star and remaining life. Flight samples the path only
 * through SiegeProjectilePosition and uses it for position, heading and trail alike. Source kinds
 * 8 and 20 change the look; kind 20 gets no muzzle flash or launch debris and takes its own short
 * branch on impact.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        private void DrawSiegeFlight(BattleEffect effect, float t)
        {
            bool daybreak = effect.SourceKind == 8;
            bool dark = effect.SourceKind == 20;
            // Heading comes from a central difference of path samples 0.025 either side of t,
            // clamped to [0,1], so at t = 0 it becomes a one-sided difference and never reads off
            // the path.
            Vector3 position = SiegeProjectilePosition(effect, t);
            Vector3 tangent = SiegeProjectilePosition(effect, Mathf.Min(1f, t + 0.025f))
                - SiegeProjectilePosition(effect, Mathf.Max(0f, t - 0.025f));
            Quaternion rotation = tangent.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(tangent)
                : Quaternion.identity;
            int accent = SiegeStarAccent(effect.SourceStar);
            // Elapsed time is MaxLife minus Life, so the launch effects below are timed in life
            // units rather than path progress.
            float age = effect.MaxLife - effect.Life;
            // Flash shrinks linearly to nothing; for example, at age 0.18 a normal shot gives 1 -
            // 0.18/0.36 = 0.5.
            float muzzleFade = dark
                ? 0f
                : Mathf.Clamp01(1f - age / (daybreak ? 0.34f : 0.36f));
            if (muzzleFade > 0f)
            {
                Vector3 towardTarget = effect.To - effect.From;
                towardTarget.y = 0f;
                Quaternion targetRotation = towardTarget.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(towardTarget)
                    : Quaternion.identity;
                // Aims the flash along the first 2% of the path so it follows an arcing launch.
                // Daybreak instead uses a fixed pitch 82 degrees up from world forward, ignoring
                // the target. A zero-length direction falls back to the flat direction toward the
                // target.
                Vector3 flightDirection = SiegeProjectilePosition(effect, 0.02f) - effect.From;
                Quaternion launchRotation = daybreak
                    ? Quaternion.Euler(-82f, 0f, 0f)
                    : flightDirection.sqrMagnitude > 0.001f
                        ? Quaternion.LookRotation(flightDirection)
                        : targetRotation;
                Particle(accent, effect.From + launchRotation * Vector3.forward * 0.22f,
                    new Vector3(daybreak ? 0.52f : 0.78f, daybreak ? 0.52f : 0.7f, daybreak ? 0.9f : 1.5f)
                    * muzzleFade, launchRotation);
                Particle(12, effect.From + launchRotation * Vector3.forward * 0.18f,
                    new Vector3(0.26f, 0.26f, 0.64f) * muzzleFade, launchRotation);
                for (int ring = 0; ring < 5; ring++)
                {
                    // Five points stepped 2.4 radians apart lie on a small ellipse 0.35 ahead of
                    // the muzzle in the launch frame.
                    Particle(accent, effect.From + launchRotation * new Vector3(
                            Mathf.Sin(ring * 2.4f) * 0.32f, Mathf.Cos(ring * 2.4f) * 0.28f, 0.35f),
                        new Vector3(0.09f, 0.09f, 0.58f) * muzzleFade, launchRotation);
                }
            }
            if (!dark && age < 0.48f)
            {
                // Crater runs from 0 to 1 over the first 0.48 of age. Pieces travel outward and up
                // while the size factor (0.16 + 0.36c)(1 - 0.8c) goes from 0.16 at c = 0 to 0.104
                // at c = 1.
                float crater = age / 0.48f;
                Vector3 towardTarget = effect.To - effect.From;
                towardTarget.y = 0f;
                towardTarget = towardTarget.sqrMagnitude > 0.001f
                    ? towardTarget.normalized
                    : Vector3.forward;
                for (int piece = 0; piece < 4; piece++)
                {
                    // Daybreak throws pieces straight up; other kinds throw them flat toward the
                    // target, using world forward if the target is straight above or below.
                    Vector3 launchOffset = daybreak ? Vector3.up : towardTarget;
                    Vector3 crumble = effect.From
                        + launchOffset * (0.15f + crater * 0.72f) + Vector3.up * (crater * 0.38f);
                    crumble += new Vector3(
                        Mathf.Cos(piece * 2.4f), piece * 0.13f, Mathf.Sin(piece * 2.4f))
                        * (0.1f + crater * 0.18f);
                    Particle(piece % 2 == 0 ? 6 : 11, crumble, Vector3.one
                        * (0.16f + crater * 0.36f) * (1f - crater * 0.8f),
                        Quaternion.Euler(piece * 39, crater * 100f, piece * 27));
                }
            }
            // The ball gets a spinning body and a flattened shell oriented along the heading.
            float ballSize = daybreak || dark ? 0.3f : 0.42f;
            Particle(11, position, Vector3.one * ballSize, rotation
                * Quaternion.Euler(t * 360f, t * 200f, 45f));
            Particle(8, position, new Vector3(
                    ballSize * 0.86f, ballSize * 0.86f, ballSize * 0.32f), rotation);
            if (daybreak)
            {
                Particle(accent, position - tangent.normalized * 0.2f, Vector3.one * 0.11f, null);
            }
            for (int trail = 1; trail <= 5; trail++)
            {
                // Each trail point lags behind the ball in path progress. Near launch the lag
                // clamps to 0, so early on several points stack at the start. For example, at t =
                // 0.1 trail 5 of a normal shot gives 0.1 - 0.125, which clamps to 0.
                float trailT = Mathf.Max(
                    0f, t - trail * (daybreak ? 0.035f : 0.025f));
                Vector3 p = SiegeProjectilePosition(effect, trailT);
                // Trail size falls from 0.178 at trail 1 to 0.09 at trail 5. Only the nearest
                // point takes the star accent.
                Particle(trail < 2 ? accent : 6, p, Vector3.one * (0.2f - trail * 0.022f),
                    Quaternion.Euler(trail * 37, t * 190f, trail * 56));
            }
        }

        private void DrawSiegeImpact(BattleEffect effect, float t)
        {
            t = Mathf.Clamp01(t);
            // Size is floored at 0.8 so small effects still give a visible blast radius.
            float size = Mathf.Max(0.8f, effect.Size);
            float fade = 1f - t;
            // Kind 20 draws a short flash, then 18 sparks arcing outward, and returns before every
            // later layer.
            if (effect.SourceKind == 20)
            {
                if (t < 0.3f)
                {
                    Particle(10, effect.To + Vector3.up * 0.18f,
                        Vector3.one * (0.8f + t * size * 1.4f) * (1f - t / 0.3f), null);
                }
                for (int spark = 0; spark < 18; spark++)
                {
                    // 2.39996 radians is the golden angle, which spreads spark directions round
                    // the circle without lining up.
                    float angle = spark * 2.39996f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 p = effect.To + direction * (0.2f + size * t
                        * (0.6f + spark % 3 * 0.18f));
                    p.y += 0.12f + Mathf.Sin(t * Mathf.PI) * (0.65f + spark % 4 * 0.3f);
                    int block = spark % 4 == 0 ? 5 : spark % 3 == 0 ? 7 : 6;
                    Particle(block, p,
                        Vector3.one * (0.2f + spark % 3 * 0.07f) * fade,
                        Quaternion.Euler(t * 260f, spark * 47, t * 170f));
                    if (spark % 2 == 0)
                    {
                        Particle(11, effect.To + direction * (size * t * 0.55f)
                            + Vector3.up * (0.3f + t * 1.3f),
                            Vector3.one * (0.18f + t * 0.45f) * fade, null);
                    }
                }
                return;
            }
            Vector3 origin = effect.To;
            // Height and thickness scale with size/3, clamped. Size 3 gives 1, while the floored
            // size 0.8 gives 0.267, which clamps up to 0.65.
            float scale = Mathf.Clamp(size / 3f, 0.65f, 1.8f);
            // Ignition fades out by t = 0.27, for example 0.5 at t = 0.135.
            float ignition = Mathf.Clamp01(1f - t / 0.27f);
            if (ignition > 0f)
            {
                Particle(10, origin + Vector3.up * (0.48f + t * 0.9f) * scale,
                    new Vector3(1.8f, 1.15f, 1.8f) * scale * ignition,
                    Quaternion.Euler(0f, 25f, 0f));
                Particle(12, origin + Vector3.up * (0.95f + t * 0.8f) * scale,
                    new Vector3(1.05f, 1.3f, 1.05f) * scale * ignition,
                    Quaternion.Euler(0f, -20f, 12f));
            }
            float shieldFade = Mathf.Clamp01(1f - t / 0.62f);
            // Lift eases out along a quarter sine, reaching 1 at t = 0.62, the same moment
            // shieldFade reaches 0.
            float shieldLift = Mathf.Sin(Mathf.Min(1f, t / 0.62f) * Mathf.PI * 0.5f);
            if (shieldFade > 0f)
            {
                for (int shard = 0; shard < 6; shard++)
                {
                    float angle = shard * Mathf.PI / 3f + 0.24f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Six shards sit 60 degrees apart. Even shards rise to 1.2 and odd ones to
                    // 0.83 so the ring looks uneven.
                    Vector3 p = origin + direction * (size * (0.1f + shieldLift * 0.38f))
                        + Vector3.up * (0.34f + shieldLift * (shard % 2 == 0 ? 1.2f : 0.83f)) * scale;
                    float shieldScale = (0.66f + shieldLift * 0.74f) * scale * shieldFade;
                    Quaternion rotation = Quaternion.Euler(
                        shard * 17 + t * 75f, shard * 61, t * 83f);
                    Particle(5, p, new Vector3(shieldScale, shieldScale * 1.3f, shieldScale), rotation);
                    Particle(10, p - direction * shieldScale * 0.18f
                        + Vector3.up * shieldScale * 0.38f, Vector3.one * shieldScale * 0.58f,
                        rotation);
                }
            }
            float waveRadius = Mathf.Clamp01(t / 0.64f);
            // The ring radius eases out from 0.12 to 1 of size, finishing at t = 0.64. At t = 0.32
            // the wave is 0.5, so the factor is 0.12 + 0.88 × 0.75 = 0.78.
            float ground = size * Mathf.Lerp(0.12f, 1f,
                1f - (1f - waveRadius) * (1f - waveRadius));
            // The wave stays at full strength until t = 0.54 and is gone by t = 0.84.
            float waveFade = Mathf.Clamp01((0.84f - t) / 0.3f);
            if (waveFade > 0f)
            {
                for (int bead = 0; bead < 24; bead++)
                {
                    float angle = bead * Mathf.PI / 12f;
                    Vector3 p = origin + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ground;
                    // Beads follow the terrain height when lightingTerrain tests true, otherwise
                    // the impact height, plus a small hump that peaks mid-wave.
                    p.y = (lightingTerrain ? lightingTerrain.GroundHeight(p) : origin.y)
                        + 0.08f + 0.13f * Mathf.Sin(
                        waveRadius * Mathf.PI);
                    float beadScale = (0.16f + 0.14f * (1f - waveRadius)) * scale * waveFade;
                    int material = t < 0.22f ? 10 : 6;
                    // Depth is the arc between neighbouring beads (2π·ground/24) plus a little
                    // overlap. The yaw of minus the angle turns each bead's forward axis along the
                    // circle's tangent, so the beads join into a ring.
                    Particle(material, p, new Vector3(beadScale, 0.09f * scale * waveFade,
                        ground * Mathf.PI / 12f + 0.035f), Quaternion.Euler(
                        0f, -angle * Mathf.Rad2Deg, 0f));
                }
            }
            // Debris grows in smoothly between t = 0.06 and t = 0.3. The square root of fade keeps
            // it large longer than a linear fade would.
            float debrisStart = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.06f, 0.3f, t));
            if (debrisStart > 0f)
            {
                for (int piece = 0; piece < 10; piece++)
                {
                    float angle = piece * 2.39996f + t * 0.7f;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 p = origin + direction * size * (0.12f + t * (0.25f + piece % 3 * 0.08f));
                    p.y += (0.28f + t * (1.4f + piece % 3 * 0.65f)) * scale;
                    float pieceScale = (0.5f + t * 1.35f) * scale * debrisStart
                        * Mathf.Sqrt(fade);
                    Particle(piece % 3 == 0 ? 6 : 11, p,
                        new Vector3(
                            pieceScale, pieceScale * (1.05f + piece % 2 * 0.25f), pieceScale),
                        Quaternion.Euler(
                            piece * 31 + t * 78f, piece * 53, -t * 62f));
                }
            }
            for (int streak = 0; streak < 12; streak++)
            {
                float angle = streak * 2.39996f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 p = origin + direction * size * t
                    * (0.65f + streak % 3 * 0.16f);
                float surface = lightingTerrain ? lightingTerrain.GroundHeight(p) : origin.y;
                // Streak height never drops below the impact point even where the terrain sits
                // lower. Every third streak also gets a star-accent spark above it.
                p.y = Mathf.Max(origin.y, surface) + 0.14f
                    + Mathf.Sin(t * Mathf.PI) *
                    (1.1f + streak % 4 * 0.45f) * scale;
                float streakLength = (0.17f + streak % 3 * 0.055f) * scale * fade;
                Particle(streak % 3 == 0 ? 7 : 11, p, new Vector3(streakLength,
                    streakLength * 0.75f, streakLength * 1.8f),
                    Quaternion.Euler(streak * 33 + t * 380f, streak * 47, t * 270f));
                if (streak % 3 == 0)
                {
                    Particle(SiegeStarAccent(effect.SourceStar),
                        p + Vector3.up * 0.1f * scale, new Vector3(0.09f, 0.24f, 0.09f)
                            * scale * fade, Quaternion.Euler(0f, streak * 37, t * 180f));
                }
            }
        }
    }
}
