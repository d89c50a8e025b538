/*
 * Plays one looping score as up to six sample-aligned AudioSource voices, one per arrangement, and
 * crossfades their volumes so that only the arrangement chosen for the current game state is
 * heard. Tick schedules the voices, chooses Council, Contract, the Orc March or a day/dusk/night
 * combat arrangement, and then turns the mix weights into volumes. Arrangement changes are
 * committed only on two-beat boundaries read from the base voice's playback position. Initialize
 * and RecoverExistingVoices build or reclaim the child voices, including after a script reload. A
 * second component blends sun and trilight ambient lighting toward each wave's palette, drives the
 * terrain shaft and atmosphere helpers, and puts the original lighting back on Shutdown.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    /// <summary>General muted music: Council management, active combat, active Contracts, then day/dusk/night.</summary>
    [DisallowMultipleComponent]
    public sealed class ValeguardMusic : MonoBehaviour
    {
        public const string ResourcePath = "Audio/Music/EmbersOfTheVale";
        /// <summary>
        /// Indexed by (int)ValeMusicArrangement, in the same order as Suffixes. Index 0 is the base
        /// stem, which every other voice is measured against, and an entry stays null when its clip
        /// failed validation.
        /// </summary>
        [SerializeField, HideInInspector] private AudioSource[] sources = new AudioSource[6];
        /// <summary>
        /// BeatSeconds is 60/86 ≈ 0.698 s, a beat at 86 BPM, so a crossfade lasts two beats, about
        /// 1.395 s.
        /// </summary>
        public const float CouncilVolume = .26f, CombatVolume = .25f, ContractVolume = .38f, OrcMarchVolume = .33f, BeatSeconds = 60f / 86f, CrossfadeSeconds = BeatSeconds * 2;
        public ValeMusicArrangement RequestedArrangement => requested;
        private bool suspended, begun;
        [SerializeField, HideInInspector] private float[] weights = new float[6], fadeFrom = new float[6];
        [SerializeField, HideInInspector] private bool[] voiceStarted = new bool[6];
        /// <summary>
        /// -1 can never equal a real cue, so the first AdvanceMix call always evaluates a switch.
        /// </summary>
        private int lastCue = -1;
        private float fade = 1;
        private bool selected;
        private bool councilTransition;
        private bool voiceStartStateInitialized;
        private ValeMusicArrangement requested = ValeMusicArrangement.Council;
        public static readonly string[] Suffixes = { "", "_Council", "_Dusk", "_Night", "_Contract", "_OrcMarch" };
        public ValeMusicArrangement Arrangement { get; private set; } = ValeMusicArrangement.Council;
        public AudioSource Source => sources[0];
        public AudioSource GetVoice(ValeMusicArrangement arrangement) => sources[(int)arrangement];
        public int VoiceCount { get; private set; }
        public double ScheduledStart { get; private set; }
        public float MixWeight(ValeMusicArrangement arrangement) => weights[(int)arrangement];
        /// <summary>
        /// Shared by all instances and indexed as [wave 1..25, players 1..4]. A value of 0 means
        /// not yet computed, 1 means an Orc army and -1 means not an army.
        /// </summary>
        private static readonly sbyte[,] orcWaveCache = new sbyte[26, 5];
        /// <summary>Council and Contract orchestration always have priority; combat chooses day, dusk, night or the Orc-war March.</summary>
        public static ValeMusicArrangement SelectArrangement(bool combat, int wave, BountyContractStatus contract, int players = 1)
        {
            // Checks run in priority order: outside combat the answer is Council, then an active
            // contract wins, then an Orc-army wave, and only then the wave's time of day.
            if (!combat) return ValeMusicArrangement.Council;
            if (contract == BountyContractStatus.Active) return ValeMusicArrangement.Contract;
            if (IsOrcArmyWave(wave, players)) return ValeMusicArrangement.OrcMarch;
            var timeOfDay = WaveCatalog.TimeOfDay(wave);
            return timeOfDay == ValeTimeOfDay.Night ? ValeMusicArrangement.Night
                : (timeOfDay == ValeTimeOfDay.Dusk ? ValeMusicArrangement.Dusk : ValeMusicArrangement.Day);
        }
        /// <summary>True once a majority of the wave's total descriptor-ordered roster is mundane Orc infantry.</summary>
        public static bool IsOrcArmyWave(int wave, int players = 1)
        {
            // Waves 1 to 4 never count as an Orc army and are not cached.
            if (wave < 5) return false;
            // RankedComposition validates both bounds; clamp first so malformed application data cannot walk off the fixed memo table.
            wave = Mathf.Clamp(wave, 1, 25);
            players = Mathf.Clamp(players, 1, 4);
            // A cached verdict skips rebuilding the roster on every Tick.
            if (orcWaveCache[wave, players] != 0) return orcWaveCache[wave, players] > 0;
            // This immutable autoscaled roster already includes every call and Horde Set; score the same rank as the battle sheet so the armoured-host march selects from count one.
            EnemySpawn[] roster = BattleSimulation.RankedComposition(wave, players);
            int orcs = 0;
            foreach (EnemySpawn spawn in roster)
                if (spawn.Kind == EnemyKind.Grunt || spawn.Kind == EnemyKind.Phalanx || spawn.Kind == EnemyKind.OrcBrute
                    || spawn.Kind == EnemyKind.OrcShaman || spawn.Kind == EnemyKind.Warboss
                    || spawn.Kind == EnemyKind.OrcCatapult || spawn.Kind == EnemyKind.TimberSiegeTank
                    || spawn.Kind == EnemyKind.OrcAirship || spawn.Kind == EnemyKind.OrcLightGunship || spawn.Kind == EnemyKind.Ram)
                    orcs++;
            // Ties count as a majority. For example, 10 Orc-type spawns out of 20 gives 20 >= 20,
            // which is an army. An empty roster compares 0 against 1 and is not an army.
            bool isArmy = orcs * 2 >= Mathf.Max(1, roster.Length);
            orcWaveCache[wave, players] = isArmy ? (sbyte)1 : (sbyte)-1;
            return isArmy;
        }

        public void Initialize(bool muted)
        {
            // Reclaiming surviving child voices first lets the loop below skip any index that is
            // already filled.
            RecoverExistingVoices();
            var stem = UnityEngine.Resources.Load<AudioClip>(ResourcePath);
            // If the base stem is missing, no voices are created, and Tick then does nothing
            // because Source stays null.
            if (stem == null) { Debug.LogWarning("Valeguard music is missing: " + ResourcePath); return; }
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null) continue;
                // Every Arrangement is generated from one correlated master score, so separately exported clips
                // cannot drift apart. Missing variants fail closed instead of playing cyclic offsets.
                var arrangementClip = i == 0 ? stem : Resources.Load<AudioClip>(ResourcePath + Suffixes[i]);
                if (arrangementClip == null || arrangementClip.samples != stem.samples || arrangementClip.frequency != stem.frequency)
                {
                    Debug.LogWarning("Valeguard music arrangement is missing or misaligned: " + Suffixes[i]);
                    continue;
                }
                // Loading is only requested here; TrySchedule holds a voice back until its clip
                // reports Loaded.
                if (arrangementClip.loadState != AudioDataLoadState.Loaded) arrangementClip.LoadAudioData();
                var go = new GameObject("Embers / " + (ValeMusicArrangement)i);
                go.transform.SetParent(transform, false);
                var source = go.AddComponent<AudioSource>();
                sources[i] = source;
                VoiceCount++;
                source.clip = arrangementClip;
                source.loop = true;
                source.playOnAwake = false;
                source.spatialBlend = 0;
                source.dopplerLevel = 0;
                // A lower number means higher priority for Unity audio sources, which keeps the
                // music ahead of most effects when voices are limited.
                source.priority = 32;
                // Voices start silent and take their real volume from Tick's weights.
                source.volume = 0;
                source.mute = muted || ValeguardAudioSettings.MusicMuted;
                source.bypassReverbZones = true;
            }
            // An initial cross-fade from "no arrangement" would stay silent forever.
            if (!begun) weights[(int)ValeMusicArrangement.Council] = 1;
            // Playback may not start here if any clip is still loading; Tick retries every frame.
            TrySchedule();
        }

        /// <summary>
        /// Reconciles the serialized arrays and child AudioSources with a live hierarchy, so that a
        /// reload neither duplicates voices nor zeroes an audible mix.
        /// </summary>
        private void RecoverExistingVoices()
        {
            var length = Suffixes.Length;
            // Serialized arrays may have a different length, so each is resized to one slot per
            // suffix before anything is indexed.
            if (sources == null || sources.Length != length) Array.Resize(ref sources, length);
            if (weights == null || weights.Length != length) Array.Resize(ref weights, length);
            if (fadeFrom == null || fadeFrom.Length != length) Array.Resize(ref fadeFrom, length);
            if (voiceStarted == null || voiceStarted.Length != length) Array.Resize(ref voiceStarted, length);
            if (!voiceStartStateInitialized && begun)
                // Assemblies created before each voice owned its start flag had one linked Initialize pair. Treat
                // every already-alive voice as started so old gameplay observers cannot replay a scheduled start.
                for (int i = 0; i < length; i++)
                    if (sources[i] != null) voiceStarted[i] = true;
            // Set after the migration above, so the migration runs at most once per component
            // instance.
            voiceStartStateInitialized = true;

            // Script assemblies can reload while Play Mode is running. Recover existing voices rather than
            // instantiating duplicates or freshly zeroing cross-fades.
            bool recoveredAnyVoice = false;
            // Children are matched by exact clip name to an arrangement slot. The first match
            // claims a slot; later duplicates and unknown names are silenced and stopped.
            foreach (Transform child in transform)
            {
                var source = child.GetComponent<AudioSource>();
                if (source == null || source.clip == null || !source.clip.name.StartsWith("EmbersOfTheVale", StringComparison.Ordinal)) continue;
                int arrangement = -1;
                for (int i = 0; i < Suffixes.Length; i++)
                    if (source.clip.name == "EmbersOfTheVale" + Suffixes[i]) { arrangement = i; break; }
                if (arrangement >= 0 && sources[arrangement] == null)
                {
                    sources[arrangement] = source;
                    // A reclaimed voice counts as started if playback had already begun or the
                    // source is still playing, so TrySchedule will not start it a second time.
                    voiceStarted[arrangement] = begun || source.isPlaying;
                    recoveredAnyVoice = true;
                }
                else if (arrangement < 0 || sources[arrangement] != source)
                {
                    source.volume = 0;
                    source.mute = true;
                    source.Stop();
                }
            }
            // Recounted from the slots so that reclaimed and newly created voices are both
            // included.
            VoiceCount = 0;
            foreach (var source in sources)
                if (source != null) VoiceCount++;
            // Weights are left untouched unless at least one voice was actually reclaimed.
            if (!recoveredAnyVoice) return;
            // A nonzero ScheduledStart shows that a shared start time was already set, so new
            // voices join it instead of starting a new schedule.
            if (VoiceCount > 0 && ScheduledStart > 0) begun = true;
            float totalWeight = 0;
            foreach (float weight in weights) totalWeight += weight;
            if (totalWeight < .001f)
            {
                // A previous assembly was unloaded before it could fade itself back in. Never leave every arrangement
                // at zero after recovery; take one full deterministic frame at the next musical cue.
                weights[(int)Arrangement] = 1;
                fade = 1;
                selected = false;
                // Copying the weights into fadeFrom makes the next AdvanceMix blend start from the
                // restored full weight rather than from stale values.
                for (int i = 0; i < weights.Length; i++) fadeFrom[i] = weights[i];
            }
        }

        /// <summary>
        /// Before the first start, waits until every present voice is loaded and then schedules
        /// them all at the same DSP time. After that, any voice that arrives late joins in phase
        /// with the base voice.
        /// </summary>
        private void TrySchedule()
        {
            if (suspended) return;
            if (begun)
            {
                for (int i = 0; i < sources.Length; i++)
                {
                    var source = sources[i];
                    // Voices that are unloaded or already started are skipped, and the next Tick
                    // retries them.
                    if (source == null || voiceStarted[i] || source.clip.loadState != AudioDataLoadState.Loaded) continue;
                    double now = AudioSettings.dspTime;
                    // The start time is at least 0.2 s ahead so that PlayScheduled has time to
                    // take effect.
                    double start = Math.Max(now + .2, ScheduledStart);
                    // The late voice is seeked to where the base voice will be at the start time.
                    // For example, at 44100 Hz with the base voice at sample 44100 and a 0.2 s
                    // lead, it starts at 44100 + 8820 = 52920, wrapped by the clip length.
                    source.timeSamples = Source.isPlaying
                        ? (Source.timeSamples + Mathf.RoundToInt((float)(start - now) * source.clip.frequency)) % source.clip.samples
                        : 0;
                    source.PlayScheduled(start);
                    voiceStarted[i] = true;
                }
                return;
            }
            // One unloaded voice delays the start of every voice, which keeps all stems on one
            // shared clock.
            foreach (var source in sources) if (source != null && source.clip.loadState != AudioDataLoadState.Loaded) return;
            // The 0.3 s lead gives every PlayScheduled call the same future timestamp.
            ScheduledStart = AudioSettings.dspTime + .3;
            for (int i = 0; i < sources.Length; i++)
                if (sources[i] != null) { sources[i].PlayScheduled(ScheduledStart); voiceStarted[i] = true; }
            begun = true;
        }

        public void Tick(bool combat, bool muted, BattleSimulation battle = null, int wave = 1)
        {
            if (Source == null || !isActiveAndEnabled) return;
            // Calling Tick is what ends a Suspend: paused voices resume before scheduling and
            // mixing.
            if (suspended) { foreach (var source in sources) if (source != null) source.UnPause(); suspended = false; }
            TrySchedule();
            // With no battle or no contract, the default status is used, which is not Active.
            var contract = battle?.Contract?.Status ?? default(BountyContractStatus);
            // Counts two-beat units, not single beats. At 44100 Hz one unit is about 61535
            // samples, so sample 123070 gives cue 2. The cue also changes when the loop wraps back
            // to 0.
            int elapsedBeats = (int)(Source.timeSamples / (Source.clip.frequency * BeatSeconds * 2d));
            AdvanceMix(SelectArrangement(combat, wave, contract, battle?.WavePlayers ?? 1), elapsedBeats, Time.unscaledDeltaTime);

            float gain = ValeguardAudioSettings.MusicGain;
            for (int i = 0; i < sources.Length; i++)
            {
                var source = sources[i];
                if (source == null) continue;
                source.mute = muted || ValeguardAudioSettings.MusicMuted;
                float arrangementGain = i switch
                {
                    (int)ValeMusicArrangement.Council => CouncilVolume,
                    (int)ValeMusicArrangement.Contract => ContractVolume,
                    (int)ValeMusicArrangement.OrcMarch => OrcMarchVolume,
                    _ => CombatVolume
                };
                // The square root of the weight gives an equal-power crossfade: two voices at
                // weight 0.5 each play at about 0.707 of their gain. For example, Council at
                // weight 1 with a music gain of 1 plays at volume 0.26.
                source.volume = Mathf.Sqrt(Mathf.Max(0, weights[i])) * arrangementGain * gain;
            }
        }

        /// <summary>Musical-cue-gated arrangement crossfade.</summary>
        public void AdvanceMix(ValeMusicArrangement next, int musicalCue, float dt)
        {
            // The request is stored on every call, but Arrangement changes only when the cue
            // differs from the last one, so switches land on two-beat boundaries.
            requested = next;
            if (!selected || musicalCue != lastCue)
            {
                selected = true;
                lastCue = musicalCue;
                if (Arrangement != requested)
                {
                    // Transitions into or out of Council, or with any Council weight still
                    // audible, use the two-stage dip below instead of a direct blend.
                    councilTransition = Arrangement == ValeMusicArrangement.Council || requested == ValeMusicArrangement.Council || weights[(int)ValeMusicArrangement.Council] > .00001f;
                    Arrangement = requested;
                    fade = 0;
                    // The weights at the moment of switching become the starting point, so a
                    // switch in the middle of a fade continues from the current mix.
                    for (int i = 0; i < weights.Length; i++) fadeFrom[i] = weights[i];
                }
            }
            if (!float.IsFinite(dt)) dt = 0;
            // A non-finite or negative dt adds nothing. About 1.395 s of dt takes fade from 0 to
            // 1.
            fade = Mathf.Min(1, fade + Mathf.Max(0, dt) / CrossfadeSeconds);
            float smooth = Mathf.SmoothStep(0, 1, fade);
            // In a Council transition, the first half scales every old weight down to silence and
            // the second half raises only the new arrangement. For example, smooth 0.25 leaves old
            // weights at half, and smooth 0.75 puts the target at 0.5 with all others at 0. Other
            // transitions lerp each weight directly toward 1 or 0.
            for (int i = 0; i < weights.Length; i++)
                weights[i] = councilTransition
                    ? (smooth < .5f
                        ? fadeFrom[i] * (1 - smooth * 2)
                        : (i == (int)Arrangement ? (smooth - .5f) * 2 : 0))
                    : Mathf.Lerp(fadeFrom[i], i == (int)Arrangement ? 1 : 0, smooth);
        }

        /// <summary>Local threat intensity in [0,1]: ground raider mass and defender doctrine, then drama beside a Warboss or crashing Ram.</summary>
        public static Vector2 ThreatIntensity(BattleSimulation battle)
        {
            if (battle == null) return Vector2.zero;
            int raiders = 0; float trolls = 0, boss = 0, doctrine = 0;
            // At most the first 6000 enemies are scanned per call.
            int count = Mathf.Min(battle.Enemies.Count, 6000);
            for (int i = 0; i < count; i++)
            {
                var enemy = battle.Enemies[i];
                if (!enemy.Alive || enemy.Burrowed) continue;
                if (!enemy.Flying) raiders++;
                // The else-if chain gives each enemy at most one role, so a Warboss adds no troll
                // weight. Any contract enemy scaled above 1.4 forces full drama regardless of its
                // kind.
                if (enemy.Kind == EnemyKind.Warboss || enemy.Kind == EnemyKind.FrostDrake) boss = 1;
                else if (enemy.Kind == EnemyKind.Ram) boss = Mathf.Max(boss, .7f);
                else if (enemy.Kind == EnemyKind.Troll) trolls += .25f;
                else if (enemy.Kind == EnemyKind.OrcBrute) trolls += .14f;
                if (enemy.ContractWave > 0 && enemy.ContractScale > 1.4f) boss = 1;
            }
            foreach (var defender in battle.Defenders)
            {
                // Defenders that are dead or have no squad add no doctrine.
                if (!defender.Alive || defender.Squad == null) continue;
                switch (defender.Squad.Kind)
                {
                    case UnitKind.AetherColossus: doctrine += .3f; break;
                    case UnitKind.DawnKnight: doctrine += .16f; break;
                    case UnitKind.Geomancer:
                    case UnitKind.WyrmBane: doctrine += .1f; break;
                }
            }
            // Strength is the larger of ground mass and doctrine. Mass runs from 0 at 150 raiders
            // to 1 at 350, so 250 raiders gives 0.5, and doctrine can add at most 0.4.
            float strength = Mathf.Max(Mathf.Clamp01((raiders - 150) / 200f), Mathf.Min(.4f, doctrine));
            // Drama is the larger of the boss level and troll weight above 0.18 spread over 1.2.
            // For example, four Trolls give (1.0 − 0.18) / 1.2 ≈ 0.683.
            float drama = Mathf.Max(boss, Mathf.Clamp01((trolls - .18f) / 1.2f));
            return new Vector2(strength, drama);
        }

        /// <summary>
        /// The global music mute in ValeguardAudioSettings overrides the argument.
        /// </summary>
        public void SetMuted(bool muted) { foreach(var source in sources) if (source != null) source.mute = muted || ValeguardAudioSettings.MusicMuted; }

        /// <summary>Pause the stems while the music is suspended.</summary>
        public void Suspend()
        {
            // Has no effect before playback has been scheduled, or if the voices are already
            // paused, so Tick's unpause matches exactly one pause.
            if (!Source || suspended || !begun) return;
            foreach (var source in sources) if (source != null) source.Pause();
            suspended = true;
        }

        private void OnEnable()
        {
            RecoverExistingVoices();
            // After re-enabling, the stored mute state of the base voice is reused and scheduling
            // resumes.
            if (Source != null) Initialize(Source.mute);
        }
        /// <summary>
        /// Disabling only pauses the voices; a later Tick resumes them from where they stopped.
        /// </summary>
        private void OnDisable() { Suspend(); }
        private void OnDestroy() { foreach (var source in sources) if (source != null) source.Stop(); }
    }

    /// <summary>
    /// Day, dusk and night lighting for the Vale of old Gundolin,
    /// following each wave's time of day.
    /// </summary>
    public sealed class ValeguardTimeOfDay : MonoBehaviour
    {
        /// <summary>
        /// A palette change takes this many unscaled seconds, shaped by SmoothStep.
        /// </summary>
        public const float TransitionSeconds = 2.4f;

        public struct Lighting
        {
            public Color sun, sky, equator, ground, shafts;
            public float intensity, shadows, shaftStrength, shaftWidth, nightEcology, nightMist;
            public Quaternion rotation;
        }

        public int Wave { get; private set; } = 1;
        public ValeTimeOfDay TargetPeriod { get; private set; }
        public Light Sun => sun;
        public ValleySunShafts SunShafts { get; private set; }
        public ValleyNightAtmosphere NightAtmosphere { get; private set; }
        public ValleyEnvironmentDetails EnvironmentDetails { get; private set; }

        public void Initialize(Light directional, int wave = 1, CanyonTerrain terrain = null)
        {
            if (directional == null) throw new ArgumentNullException("directional");
            // Re-initializing with the same light does nothing. A different light first restores
            // everything captured for the previous one.
            if (initialized && sun == directional) return;
            if (initialized) Shutdown();
            sun = directional;
            // The previous RenderSettings sun, ambient mode and light state are captured before
            // the first Apply, so Restore can put them back.
            previousSun = RenderSettings.sun;
            previousAmbientMode = RenderSettings.ambientMode;
            original = Read();
            initialized = true;
            Wave = Mathf.Clamp(wave, 1, 25);
            TargetPeriod = WaveCatalog.TimeOfDay(Wave);
            from = current = target = WavePalette(Wave);
            // Starting with elapsed already full means the initial palette shows at once, without
            // a blend.
            elapsed = TransitionSeconds;
            Apply(current);
            // Without an explicit terrain, fall back to the game's map.
            var game = GetComponent<ValeguardGame>();
            // An explicit terrain takes precedence over the game's map. With neither, the shaft
            // and atmosphere helpers stay null and their ticks are skipped.
            terrain = terrain != null ? terrain : game != null ? game.Map : null;
            if (terrain != null) {
                SunShafts = new ValleySunShafts(terrain);
                NightAtmosphere = new ValleyNightAtmosphere(terrain);
                EnvironmentDetails = new ValleyEnvironmentDetails(terrain, NightAtmosphere);
                UpdateShafts(0);
            }
        }

        public void Tick(int wave) { Tick(wave, Time.unscaledDeltaTime); }

        public void Tick(int wave, float deltaTime)
        {
            if (!initialized || sun == null) return;
            int clamped = Mathf.Clamp(wave, 1, 25);
            var period = WaveCatalog.TimeOfDay(clamped);
            // A change of wave or period retargets from the current blended state, so a switch in
            // the middle of a blend continues without a jump.
            if (clamped != Wave || period != TargetPeriod)
            {
                Wave = clamped;
                TargetPeriod = period;
                from = current;
                target = WavePalette(Wave);
                elapsed = 0;
            }
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0;
            elapsed = Mathf.Min(TransitionSeconds, elapsed + Mathf.Max(0, deltaTime));
            // For example, 1.2 s into a 2.4 s transition SmoothStep returns 0.5, so current lies
            // halfway between the two palettes.
            current = Blend(from, target, Mathf.SmoothStep(0, 1, elapsed / TransitionSeconds));
            Apply(current);
            UpdateShafts(deltaTime);
        }

        public static Lighting Palette(ValeTimeOfDay period)
        {
            // Only the Night palette sets nightEcology; Day and Dusk leave it at 0. nightMist is
            // filled in per wave by WavePalette.
            if (period == ValeTimeOfDay.Night)
                return new Lighting
                {
                    sun = new Color(.55f, .70f, 1f),
                    intensity = .78f,
                    shadows = .65f,
                    rotation = Quaternion.Euler(48, -28, 0),
                    sky = new Color(.17f, .23f, .34f),
                    equator = new Color(.11f, .16f, .25f),
                    ground = new Color(.075f, .11f, .16f),
                    shafts = new Color(.54f, .73f, 1f),
                    shaftStrength = .040f,
                    shaftWidth = 1.05f,
                    nightEcology = 1f
                };
            if (period == ValeTimeOfDay.Dusk)
                return new Lighting
                {
                    sun = new Color(1f, .71f, .48f),
                    intensity = 1.65f,
                    shadows = .78f,
                    rotation = Quaternion.Euler(29, -52, 0),
                    sky = new Color(.56f, .49f, .50f),
                    equator = new Color(.39f, .37f, .35f),
                    ground = new Color(.20f, .21f, .20f),
                    shafts = new Color(1f, .68f, .31f),
                    shaftStrength = .078f,
                    shaftWidth = 1.55f
                };
            return new Lighting
            {
                sun = new Color(1f, .88f, .70f),
                intensity = 2f,
                shadows = 1f,
                rotation = Quaternion.Euler(48, -35, 0),
                sky = new Color(.48f, .64f, .67f),
                equator = new Color(.30f, .40f, .40f),
                ground = new Color(.15f, .20f, .18f),
                shafts = new Color(1f, .94f, .77f),
                shaftStrength = .052f,
                shaftWidth = 1.25f
            };
        }

        static Lighting WavePalette(int wave)
        {
            // The time-of-day palette is combined with the wave's own mist strength, so two waves
            // in the same period can still differ in mist.
            var palette = Palette(WaveCatalog.TimeOfDay(wave));
            palette.nightMist = WaveCatalog.NightMistStrength(wave);
            return palette;
        }

        static Lighting Blend(Lighting a, Lighting b, float t) => new Lighting
        {
            sun = Color.Lerp(a.sun, b.sun, t),
            sky = Color.Lerp(a.sky, b.sky, t),
            equator = Color.Lerp(a.equator, b.equator, t),
            ground = Color.Lerp(a.ground, b.ground, t),
            intensity = Mathf.Lerp(a.intensity, b.intensity, t),
            shadows = Mathf.Lerp(a.shadows, b.shadows, t),
            rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
            shafts = Color.Lerp(a.shafts, b.shafts, t),
            shaftStrength = Mathf.Lerp(a.shaftStrength, b.shaftStrength, t),
            shaftWidth = Mathf.Lerp(a.shaftWidth, b.shaftWidth, t),
            nightEcology = Mathf.Lerp(a.nightEcology, b.nightEcology, t),
            nightMist = Mathf.Lerp(a.nightMist, b.nightMist, t)
        };

        Lighting from, current, target, original;
        Light sun, previousSun;
        AmbientMode previousAmbientMode;
        float elapsed;
        bool initialized;

        void UpdateShafts(float deltaTime) {
            SunShafts?.Tick(current.rotation, current.shafts, current.shaftStrength, current.shaftWidth, deltaTime);
            NightAtmosphere?.Tick(current.nightEcology, deltaTime, current.nightMist);
            EnvironmentDetails?.Tick(current.nightEcology, deltaTime);
        }
        /// <summary>
        /// Captures only the sun and ambient fields. The shaft and night values stay at zero
        /// because Restore never uses them.
        /// </summary>
        Lighting Read() => new Lighting
        {
            sun = sun.color,
            intensity = sun.intensity,
            shadows = sun.shadowStrength,
            rotation = sun.transform.rotation,
            sky = RenderSettings.ambientSkyColor,
            equator = RenderSettings.ambientEquatorColor,
            ground = RenderSettings.ambientGroundColor
        };
        void Apply(Lighting value)
        {
            sun.color = value.sun;
            sun.intensity = value.intensity;
            sun.shadowStrength = value.shadows;
            sun.transform.rotation = value.rotation;
            RenderSettings.sun = sun;
            // Trilight is forced so that the sky, equator and ground colors set next actually
            // light the scene.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = value.sky;
            RenderSettings.ambientEquatorColor = value.equator;
            RenderSettings.ambientGroundColor = value.ground;
        }
        void Restore()
        {
            if (!initialized) return;
            if (sun != null)
            {
                sun.color = original.sun;
                sun.intensity = original.intensity;
                sun.shadowStrength = original.shadows;
                sun.transform.rotation = original.rotation;
            }
            // Render settings are restored only if this light is still the scene sun, which leaves
            // alone any sun another owner has installed since.
            if (RenderSettings.sun == sun)
            {
                RenderSettings.sun = previousSun;
                RenderSettings.ambientMode = previousAmbientMode;
                RenderSettings.ambientSkyColor = original.sky;
                RenderSettings.ambientEquatorColor = original.equator;
                RenderSettings.ambientGroundColor = original.ground;
            }
            // Clearing the flag turns Tick into a no-op until Initialize is called again.
            initialized = false;
        }
        public void Shutdown() {
            // EnvironmentDetails was built with NightAtmosphere, and the helpers are disposed in
            // the reverse of their construction order before the lighting is restored.
            EnvironmentDetails?.Dispose();
            EnvironmentDetails = null;
            NightAtmosphere?.Dispose();
            NightAtmosphere = null;
            SunShafts?.Dispose();
            SunShafts = null;
            Restore();
        }
        void OnDestroy() { Shutdown(); }
    }
}
