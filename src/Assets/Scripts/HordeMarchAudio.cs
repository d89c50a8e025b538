/*
 * Builds a fixed eight-second mono footstep loop once, at construction, and drives one non-spatial
 * looping AudioSource from the battle's enemy list. Tick runs every frame and rescans every 0.2
 * seconds. Each scan samples at most ScanLimit enemies and weights each one IsMarcher accepts by
 * its squared closeness to the focus. DensityVolume turns the summed weights into a target volume,
 * and the sideways offsets give a target pan. On every unpaused frame Tick eases mix volume, pan
 * and pitch toward those targets and starts or stops playback. Stop resets the fade state, and
 * Dispose also destroys the generated clip and its emitter object.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// Mixes footstep recordings into an eight-second mono loop whose volume, pan and pitch
    /// follow the weighted number of marching enemies around the listening focus.
    /// </summary>
    public sealed class HordeMarchAudio : IDisposable
    {
        /// <summary>
        /// Above this many enemies the scan samples with a stride, and the summed weight is
        /// multiplied by that stride to estimate the full count.
        /// </summary>
        public const int ScanLimit = 384;
        public const float MaximumVolume = 0.24f;
        /// <summary>
        /// Weighted counts at or below this give silence, and full volume is reached 90 above it.
        /// </summary>
        public const float MinimumDensity = 6f;

        private readonly AudioSource source;
        private readonly AudioClip loop;
        /// <summary>
        /// Scan deadline in the same clock as Tick's now argument; Stop sets it to zero so the next
        /// combat Tick scans at once.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Fractional start position of the sampling grid, moved by a golden-ratio step each scan
        /// so that strided scans reach different enemies over time.
        /// </summary>
        private float sampleOffset;
        private float targetVolume;
        private float targetPan;
        /// <summary>
        /// Smoothed gain passed to ApplySfxGain each frame; Volume reads source.volume, which can
        /// differ from it.
        /// </summary>
        private float mixVolume;
        private bool paused;

        /// <summary>
        /// Estimated number of full-weight marchers near the focus, already scaled by the sampling
        /// stride.
        /// </summary>
        public float WeightedMarchers { get; private set; }
        public float Volume => source == null ? 0f : source.volume;
        public float MixVolume => mixVolume;
        public AudioSource Source => source;

        public HordeMarchAudio(Transform parent, AudioClip[] footsteps)
        {
            var emitter = new GameObject("Distant horde march");
            emitter.transform.SetParent(parent, false);
            source = emitter.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            // Fully 2D, so direction is heard only through the panStereo value Tick sets.
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 100;
            source.volume = 0f;
            source.bypassReverbZones = true;
            loop = MakeLoop(footsteps);
            source.clip = loop;
        }

        /// <summary>
        /// Rejects dead, flying, burrowed, near-stationary, stunned, attacking, channelling and
        /// knocked-back enemies, Trolls and OrcBrutes on cooldown, and Trolls with a melee target.
        /// Of the remaining kinds, only the eight listed ground kinds count as marching.
        /// </summary>
        public static bool IsMarcher(EnemyState enemy, float elapsed)
        {
            if (enemy == null || !enemy.Alive || enemy.Flying || enemy.Burrowed ||
                enemy.Speed <= .1f || enemy.StunnedUntil > elapsed || enemy.AttackUntil > elapsed ||
                enemy.ChannelUntil > elapsed || enemy.KnockbackVelocity.sqrMagnitude > .05f ||
                ((enemy.Kind == EnemyKind.Troll || enemy.Kind == EnemyKind.OrcBrute) && enemy.Cooldown > 0f) ||
                (enemy.Kind == EnemyKind.Troll && enemy.MeleeTargetMemberId >= 0))
                return false;
            switch (enemy.Kind)
            {
                case EnemyKind.Orc:
                case EnemyKind.Troll:
                case EnemyKind.HuskCarrier:
                case EnemyKind.Phalanx:
                case EnemyKind.Warboss:
                case EnemyKind.Skeleton:
                case EnemyKind.OrcBrute:
                case EnemyKind.OrcShaman:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Smoothstepped ramp, e.g. 51 gives (51-6)/90 = 0.5, smoothstep 0.5, so 0.12; 6 or less
        /// gives 0, and 96 or more gives 0.24.
        /// </summary>
        public static float DensityVolume(float weightedCount)
        {
            var density = Mathf.Clamp01((weightedCount - MinimumDensity) / 90f);
            return MaximumVolume * Mathf.SmoothStep(0f, 1f, density);
        }

        public void Tick(BattleSimulation battle, bool combat, bool muted, bool shouldPause,
            Vector3 focus, Vector3 right, float audibleRadius, float now, float dt)
        {
            if (source == null) return;
            // Applied before the pause check so a change to muted reaches the source even on
            // paused frames, which return early.
            ValeguardAudioSettings.ApplySfxGain(source, mixVolume, muted);
            if (paused != shouldPause)
            {
                if (shouldPause) source.Pause(); else source.UnPause();
                paused = shouldPause;
            }
            // Outside combat the target drops to zero, so the mix fades out at 0.19 per second and
            // playback stops once it is silent.
            if (!combat)
            {
                targetVolume = 0f;
                WeightedMarchers = 0f;
            }
            else if (!shouldPause && now >= nextScan)
            {
                nextScan = now + .2f;
                // Scan radius, e.g. audibleRadius 60 gives 87, while 20 gives 29, which is clamped
                // up to 50.
                var radius = Mathf.Clamp(audibleRadius * 1.45f, 50f, 180f);
                var density = 0f;
                var roar = 0f;
                var count = battle.Enemies.Count;
                var samples = Mathf.Min(ScanLimit, count);
                // With 1000 enemies, 384 samples give a stride of about 2.6, so each sampled enemy
                // stands for about 2.6.
                var stride = samples == 0 ? 1f : count / (float)samples;
                sampleOffset = Mathf.Repeat(sampleOffset + .618034f, 1f);
                for (var slot = 0; slot < samples; slot++)
                {
                    // The Min keeps the index inside the list when offset and stride round up at
                    // the last slot.
                    var enemy = battle.Enemies[Mathf.Min(count - 1, (int)((slot + sampleOffset) * stride))];
                    if (!IsMarcher(enemy, battle.Elapsed)) continue;
                    var offset = enemy.Position - focus;
                    // Height is ignored, so distance and sideways offset are horizontal.
                    offset.y = 0f;
                    var distance = offset.magnitude;
                    if (distance >= radius) continue;
                    var weight = 1f - distance / radius;
                    // Squared falloff: an enemy at half the radius adds 0.25, and one at the edge
                    // adds nothing.
                    weight *= weight;
                    density += weight;
                    // The sideways share is clamped to ±0.65, so no cluster pans the loop hard to
                    // one side.
                    roar += weight * Mathf.Clamp(Vector3.Dot(offset, right) / radius, -.65f, .65f);
                }
                WeightedMarchers = density * stride;
                targetVolume = DensityVolume(WeightedMarchers);
                // Weighted average of clamped sideways shares, so it stays within ±0.65 and is
                // centred when nobody counted.
                targetPan = density > .001f ? roar / density : 0f;
            }

            if (shouldPause) return;
            // Fades in at 0.085 per second and out at 0.19, so silence to 0.24 takes about 2.8 s
            // and back about 1.3 s.
            mixVolume = Mathf.MoveTowards(mixVolume, targetVolume, dt * (targetVolume > mixVolume ? .085f : .19f));
            ValeguardAudioSettings.ApplySfxGain(source, mixVolume, muted);
            source.panStereo = Mathf.MoveTowards(source.panStereo, targetPan, dt * .5f);
            // Pitch drifts from 0.94 with no marchers to 1.005 at 192 or more, at 0.025 per
            // second.
            source.pitch = Mathf.MoveTowards(source.pitch,
                .94f + .065f * Mathf.Clamp01(WeightedMarchers / 192f), dt * .025f);
            // Stops only after the fade is done and the target is still zero, so a crowd that is
            // growing again is not cut.
            if (mixVolume > .001f && !source.isPlaying) source.Play();
            else if (mixVolume <= .001f && targetVolume == 0f && source.isPlaying) source.Stop();
        }

        /// <summary>
        /// Leaves sampleOffset, targetPan and pitch as they are.
        /// </summary>
        public void Stop()
        {
            if (source != null)
            {
                source.Stop();
                source.volume = 0f;
            }
            WeightedMarchers = 0f;
            targetVolume = 0f;
            mixVolume = 0f;
            nextScan = 0f;
            paused = false;
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in the editor, where Destroy is not
        /// allowed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            if (loop != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(loop);
                else UnityEngine.Object.DestroyImmediate(loop);
            }
            if (source != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(source.gameObject);
                else UnityEngine.Object.DestroyImmediate(source.gameObject);
            }
        }

        /// <summary>
        /// Expects a non-empty array, since impacts cycle through it by modulo on its length.
        /// </summary>
        private static AudioClip MakeLoop(AudioClip[] footsteps)
        {
            // 176,400 samples, which is eight seconds at the 22,050 Hz rate the clip is created
            // with.
            float[] beds = new float[4 * 44100];
            var samples = new float[footsteps.Length][];
            for (var clip = 0; clip < samples.Length; clip++)
            {
                if (footsteps[clip].loadState != AudioDataLoadState.Loaded) footsteps[clip].LoadAudioData();
                samples[clip] = new float[footsteps[clip].samples * footsteps[clip].channels];
                // A failed read leaves that buffer zeroed, so the recording adds silence.
                if (!footsteps[clip].GetData(samples[clip], 0))
                    Debug.LogWarning("Could not read marching footstep recording: " + footsteps[clip].name);
            }
            // Fixed seed, so every instance builds the same loop.
            var random = new System.Random(60427);
            const int impactLimit = 84;
            for (var impact = 0; impact < impactLimit; impact++)
            {
                var sourceIndex = impact % footsteps.Length;
                var clipData = footsteps[sourceIndex];
                var playback = samples[sourceIndex];
                // Impacts sit at even spacing plus up to 1.5% jitter, e.g. impact 42 starts near
                // sample 88,200.
                var start = (int)(((impact / (float)impactLimit) + random.NextDouble() * .015d) * beds.Length) % beds.Length;
                var speed = .78f + (float)random.NextDouble() * .29f;
                // Resampled length in output samples, capped at 11,025 (half a second); a
                // 22,050-sample 44.1 kHz clip at speed 0.78 gives 14,134, so it is capped.
                var outputLength = Mathf.Min(11025, Mathf.CeilToInt(clipData.samples * 22050f / clipData.frequency / speed));
                var gain = .07f + (float)random.NextDouble() * .09f;
                for (var output = 0; output < outputLength; output++)
                {
                    // Takes the nearest earlier source frame without interpolation; speeds above 1
                    // shorten and raise the step.
                    var source = Mathf.Min(clipData.samples - 1, (int)(output * speed * clipData.frequency / 22050f));
                    var mono = 0f;
                    for (var channel = 0; channel < clipData.channels; channel++)
                        mono += playback[source * clipData.channels + channel];
                    // Linear fade-in over 90 samples and fade-out over the last 240 avoid clicks
                    // at each impact's edges.
                    var envelope = Mathf.Clamp01(output / 90f) * Mathf.Clamp01((outputLength - output - 1) / 240f);
                    // Writes wrap past the end to the start, so impacts that straddle the end keep
                    // the loop seamless.
                    beds[(start + output) % beds.Length] += (mono / clipData.channels) * gain * envelope;
                }
            }
            var left = 0f;
            var right = 0f;
            // Two chained one-pole low-pass stages run twice around the buffer; the first pass
            // only warms the filter, so the written start already carries the end's tail.
            for (var repeat = 0; repeat < beds.Length * 2; repeat++)
            {
                var index = repeat % beds.Length;
                left += .18f * (beds[index] - left);
                right += .18f * (left - right);
                if (repeat >= beds.Length) beds[index] = right;
            }
            // The floor avoids division by zero if every sample is silent.
            var peak = .001f;
            for (var sample = 0; sample < beds.Length; sample++)
                peak = Mathf.Max(peak, Mathf.Abs(beds[sample]));
            for (var sample = 0; sample < beds.Length; sample++)
                beds[sample] *= .58f / peak;
            var loopClip = AudioClip.Create("Valeguard distant marching crowd", beds.Length, 1, 22050, false);
            loopClip.SetData(beds, 0);
            return loopClip;
        }
    }
}
