/*
 * Turns the state of a running battle simulation, plus a few interface actions, into short
 * one-shot sounds and looping hymn voices. Tick is the per-frame entry point. It detects wave
 * resets and pause changes, reapplies gain, drives the horde march and the hymn loops, then reads
 * new effect records, shield arrow impacts, frost landings and frost areas, and runs a throttled
 * movement scan; each of these ends in TryPlay. TryPlay and PlayUi share one fixed pool of sixteen
 * AudioSource voices, and per-family cooldowns, per-family voice caps, a token budget and
 * weight-based stealing decide which sounds get through. Clips are loaded from Resources where
 * present and otherwise synthesized once per family and variant in Initialize, which Tick and
 * PlayUi call on first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// Plays battle and interface sounds derived from simulation records, using
    /// recorded clips where present and synthesized ones otherwise.
    /// </summary>
    public sealed class BattleAudio : MonoBehaviour
    {
        /// <summary>
        /// Families of sound. Count sizes the per-family arrays. The duration table in Synthesize
        /// is indexed by the position of each member before DawnHymn, and Synthesize sends the
        /// members from DawnHymn to DawnWings to SynthesizeDawn. Reordering or inserting members
        /// therefore changes which duration and which generator each family gets.
        /// </summary>
        private enum Sound
        {
            Sword, Shield, Bow, Crossbow, Gun, Blast, Magic, Foot, Wing, Grunt, Coin, Page,
            WarCry, RankSilver, RankGold, ClubSlam, Training, TrainingLevel, CannonShot,
            MortarWhistle, Healing, Burrow, FrostCast, FrostImpact, FrostBlizzard,
            ArrowBlock, ArrowDeflect, AetherCharge, AetherDischarge, AetherImpact,
            DawnHymn, DawnResurrection, DawnBeam, DawnWings, Count
        }

        /// <summary>
        /// Counts of clips found under Resources and of clips built in code; GeneratedClips also
        /// gains one for the horde march object created in Initialize.
        /// </summary>
        public int RecordedClips { get; private set; }
        /// <summary>
        /// Voices playing as of the last Tick or TryPlay; TryPlay sets it from its own count plus
        /// one, capped at VoiceLimit.
        /// </summary>
        public int ActiveVoices { get; private set; }
        public int GeneratedClips { get; private set; }
        public int PlayedSounds { get; private set; }
        /// <summary>
        /// Incremented when TryPlay refuses a sound for lack of tokens, for a full family cap, or
        /// because no voice is worth stealing. Refusals for cooldown or low audibility are not
        /// counted.
        /// </summary>
        public int DroppedSounds { get; private set; }
        /// <summary>
        /// Number of looping hymn voices. TickDawnHymns keeps at most this many singers, and
        /// FamilyVoiceLimit reuses it as the cap for beam and wing cues.
        /// </summary>
        public const int DawnHymnVoiceLimit = 2;
        public int ActiveDawnHymns { get; private set; }
        /// <summary>
        /// Hymn slots are created lazily in TickDawnHymns and reused across waves; a null slot has
        /// not been needed yet.
        /// </summary>
        private readonly HymnVoice[] dawnHymns = new HymnVoice[DawnHymnVoiceLimit];
        /// <summary>
        /// Rebuilt on every TickDawnHymns call, with index 0 holding the most audible singer and
        /// index 1 the runner-up.
        /// </summary>
        private readonly MemberCombatState[] dawnSingers = new MemberCombatState[DawnHymnVoiceLimit];
        /// <summary>
        /// Enemies examined per tick by ScanShieldArrowImpacts, and the number of enemy ids whose
        /// last embed time is remembered before the oldest is evicted.
        /// </summary>
        private const int ShieldAudioScanLimit = 384;
        private const int ShieldAudioHistoryLimit = 512;
        private readonly Dictionary<int,float> shieldArrowHistory=new();
        private readonly Queue<int> shieldArrowOrder=new();
        /// <summary>
        /// Largest embed time among evicted entries. An impact at or below it is recorded but not
        /// played, so an enemy that drops out of the history cannot replay an old arrow when it is
        /// seen again.
        /// </summary>
        private float retiredShieldImpact=-1f;
        /// <summary>
        /// Round-robin position into battle.Enemies, carried between ticks so that a large army is
        /// covered over several frames.
        /// </summary>
        private int shieldArrowCursor;
        /// <summary>
        /// Both read zero until Initialize has created the horde march.
        /// </summary>
        public float MarchingDensity => hordeMarch==null?0f:hordeMarch.WeightedMarchers;
        public float MarchingVolume => hordeMarch==null?0f:hordeMarch.Volume;
        /// <summary>
        /// Only clips built in code are listed here, so OnDestroy destroys these and leaves clips
        /// loaded from Resources alone.
        /// </summary>
        private readonly List<AudioClip> synthesizedClips=new();
        /// <summary>
        /// Size of the shared one-shot pool; it also caps how many defenders one movement scan
        /// samples.
        /// </summary>
        public const int VoiceLimit = 16;
        /// <summary>
        /// Clip variants per family; selection avoids playing the same variant twice in a row.
        /// </summary>
        private const int Variants = 3;
        /// <summary>
        /// Mono sample rate for every synthesized clip: sample index i maps to time i/22050
        /// seconds.
        /// </summary>
        private const int SampleRate = 22050;
        private const double TAU = Math.PI*2;
        /// <summary>
        /// Fixed seed, so variant choices, pitch jitter and random cue rolls repeat for the same
        /// sequence of calls.
        /// </summary>
        private readonly System.Random variation=new(94127);
        // The effect buffer contains only uniquely identified presentation records.
        // Never rebuild a set from the bounded queue: a late identifier can be
        // evicted as soon as it is inserted, causing its own record to replay.
        private readonly HashSet<int> seenEffects=new();
        /// <summary>
        /// Insertion order of seenEffects. When it grows past SeenEffectLimit, the oldest id leaves
        /// the set and raises retiredEffect.
        /// </summary>
        private readonly Queue<int> effectOrder=new();
        private const int SeenEffectLimit=4096;
        /// <summary>
        /// Largest evicted effect id; RememberEffect treats every id at or below it as already
        /// seen.
        /// </summary>
        private int retiredEffect=-1;
        /// <summary>
        /// Last AttackUntil recorded per enemy id, so an attack is voiced once when it starts
        /// rather than on every scan while it lasts.
        /// </summary>
        private readonly Dictionary<int,float> enemyAttacks=new();
        /// <summary>
        /// FIFO of enemy ids in first-seen order; ScanMovementAndEnemies drops the oldest entry
        /// from enemyAttacks once more than EnemyHistoryLimit ids are tracked.
        /// </summary>
        private readonly Queue<int> enemyOrder=new();
        private const int EnemyHistoryLimit=512;
        /// <summary>
        /// Last sampled position per defender squad id, compared on the next visit to decide
        /// whether the squad is moving. The whole map is cleared when a new id would arrive while
        /// it already holds 128 entries.
        /// </summary>
        private readonly Dictionary<int,Vector3> defenderPositions=new();
        /// <summary>
        /// Pending frost projectile landings in simulation seconds; PlayEffect stops adding entries
        /// once 32 are waiting.
        /// </summary>
        private readonly List<FrostArrival> frostArrivals=new(32);
        /// <summary>
        /// First-seen frost area ids, with a FIFO of 256 and a retired-id watermark: the same
        /// scheme RememberEffect uses for effects.
        /// </summary>
        private readonly HashSet<int> seenFrostAreas=new();
        private readonly Queue<int> frostAreaOrder=new();
        private int retiredFrostArea=-1;
        /// <summary>
        /// Earliest unscaled time at which each family may start again, set from FamilyGap after
        /// every successful TryPlay.
        /// </summary>
        private readonly float[] nextFamily=new float[(int)Sound.Count];
        /// <summary>
        /// Variant last used per family; Initialize sets each entry to -1 so the first pick is
        /// unconstrained.
        /// </summary>
        private readonly int[] previousVariant=new int[(int)Sound.Count];
        /// <summary>
        /// Camera that supplies the pan axis and, when orthographic, the audible radius.
        /// </summary>
        private Camera view;
        private Voice[] voices;
        private AudioClip[][] clips;
        private HordeMarchAudio hordeMarch;
        /// <summary>
        /// Starting at -1 makes the first Tick with any non-negative wave run ClearWave.
        /// </summary>
        private int lastWave=-1;
        private int enemyCursor;
        private int defenderCursor;
        /// <summary>
        /// Simulation time seen at the last Tick. It is used to detect a rewound battle and serves
        /// as the clock for frost landings and frost areas.
        /// </summary>
        private float lastElapsed;
        /// <summary>
        /// Unscaled time of the previous Tick, from which dt is derived.
        /// </summary>
        private float lastTick;
        /// <summary>
        /// Next unscaled time at which ScanMovementAndEnemies may run; Tick spaces scans 0.1 s
        /// apart.
        /// </summary>
        private float nextScan;
        private float nextMovement;
        private float nextEnemyVoice;
        /// <summary>
        /// Separate UI cooldowns for the coin, page, fusion and training sounds, in unscaled
        /// seconds.
        /// </summary>
        private float nextPurchase;
        private float nextReroll;
        private float nextFusion;
        private float nextCavalryCue;
        private float nextTraining;
        private float nextBurrowCue;
        /// <summary>
        /// Whether the last accepted training cue was the level-up one. A level-up may bypass the
        /// training cooldown only when the previous cue was not a level-up.
        /// </summary>
        private bool lastTrainingLeveled;
        /// <summary>
        /// Budget from which TryPlay spends one per sound. Tick refills it at 20 per second up to
        /// 6, and ClearWave resets it to 5.
        /// </summary>
        private float tokens=5f;
        private bool initialized;
        private bool wasCombat;
        /// <summary>
        /// Pause state last applied to the battle voices; TryPlay also refuses to start anything
        /// while it is set.
        /// </summary>
        private bool wasPaused;
        /// <summary>
        /// Mute flag copied from the latest Tick, so TryPlay can refuse sounds requested outside
        /// Tick.
        /// </summary>
        private bool isMuted;
        /// <summary>
        /// Ground point from which Audibility and panning measure; Audibility uses only its x and
        /// z.
        /// </summary>
        private Vector3 focus;
        /// <summary>
        /// Camera right vector flattened onto the ground; its dot product with an offset gives the
        /// left-right pan.
        /// </summary>
        private Vector3 panRight=Vector3.right;
        /// <summary>
        /// Ground distance at which Audibility reaches zero; it stays at 65 for a perspective
        /// camera.
        /// </summary>
        private float audibleRadius=65f;

        /// <summary>
        /// One slot of the one-shot pool. Started and Weight decide which slot TryPlay may steal.
        /// MixVolume is reapplied through the global gain every Tick, so volume setting changes
        /// reach sounds that are already playing. Family feeds the per-family voice count.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource Source;
            public float Started;
            /// <summary>
            /// Set to audibility × volume × (1 + priority) by TryPlay and to 100 by PlayUi; TryPlay
            /// compares it when choosing a voice to steal.
            /// </summary>
            public float Weight;
            public float MixVolume;
            public bool IsUi;
            public Sound Family;
        }
        /// <summary>
        /// State of one looping hymn slot. MemberId -1 means the slot is free, Wanted marks a slot
        /// assigned during this tick, Volume is the ramped level, and Paused mirrors the pause
        /// applied to the source.
        /// </summary>
        private sealed class HymnVoice
        {
            public AudioSource Source;
            public float Volume;
            public bool Wanted;
            public bool Paused;
            public int MemberId=-1;
        }
        /// <summary>
        /// One scheduled contact in the coin clip: start time in seconds, base frequency of its
        /// partials, and amplitude.
        /// </summary>
        private struct CoinImpact
        {
            public float Time;
            public float Frequency;
            public float Gain;
        }
        /// <summary>
        /// A frost bolt landing. At is in simulation seconds and is compared against lastElapsed.
        /// </summary>
        private struct FrostArrival
        {
            public float At;
            public Vector3 Point;
        }

        /// <summary>
        /// Maps an AetherColossus effect to a family, gain and pitch. It returns false for other
        /// sources, for Type 2, and for any type other than 0 or 1 unless SequenceIndex is 86;
        /// PlayEffect then continues to its later checks. SequenceIndex 86 takes precedence over
        /// the type checks. The out values are always assigned: the default is discharge at gain
        /// .27, with pitch .94 for a three-star source and 1.03 otherwise. Impacts replace the
        /// pitch with .79 for abilities and .96 otherwise.
        /// </summary>
        private static bool AetherCue(BattleEffect effect,out Sound family,out float gain,out float pitch)
        {
            family=Sound.AetherDischarge;gain=.27f;
            pitch=effect.SourceStar==3?.94f:1.03f;
            if(effect.SourceKind!=(int)UnitKind.AetherColossus||effect.Type==2)return false;
            if(effect.SequenceIndex==86)
            {
                family=Sound.AetherCharge;gain=.14f;
                return true;
            }
            if(effect.Type==0)return true;
            if(effect.Type==1)
            {
                family=Sound.AetherImpact;
                gain=effect.IsAbility?.34f:.28f;
                pitch=effect.IsAbility?.79f:.96f;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Per-sample generator for the three aether families, given time t, the variant tuning and
        /// the noise signals from Synthesize. The whole result is multiplied by a 9 ms linear
        /// attack.
        /// </summary>
        private static float AetherSample(Sound sound,float t,float tuning,float white,float low,float body)
        {float attack=Mathf.Clamp01(t/.009f);
            if(sound==Sound.AetherCharge)
            {// A rising swell, long enough to be readable before the
             // weapon arrives at the target.
                var a=TAU*tuning*(180f*t+510f*t*t);
                // Half a sine over 0.46 s: silent at the start, loudest at 0.23 s, and zero from
                // 0.46 s onward.
                float headroom=Mathf.Sin(Mathf.Clamp01(t/.46f)*Mathf.PI);
                return((float)Math.Sin(a)*.24f+(float)Math.Sin(a*1.503)*.11f+low*.18f)*headroom;
            }
            bool impact=sound==Sound.AetherImpact;
            // Instantaneous frequency is 48 + 12·k·e^(-12t) Hz before tuning, with k = 7 or 10. An
            // impact therefore starts near 132 Hz and a discharge near 168 Hz, and both fall
            // toward 48 Hz.
            double phase=TAU*tuning*(48f*t+(impact?7:10)*(float)(1-Math.Exp(-t*12)));
            float strike=(float)Math.Sin(phase)*(impact?.52f:.42f)*Mathf.Exp(-t*(impact?5:7));
            strike+=body*(impact?2.7f:1.5f)*Mathf.Exp(-t*6)+low*.45f*Mathf.Exp(-t*18)+white*.14f*Mathf.Exp(-t*85);
            // Three delayed copies start at 0, 135 and 270 ms; d is the time since each copy
            // began, and copies that have not started yet are skipped.
            for(int i=0;i<3;i++)
            {float d=t-i*.135f;if(d<0)continue;
                // Each copy starts 240 Hz above its resting pitch of 165 Hz (impact) or 235 Hz
                // (discharge) and glides down to it.
                var a=TAU*tuning*((impact?165:235)*d+16*(float)(1-Math.Exp(-d*15)));
                // The reflections form a short sequence rather than a
                // lengthy reverberation.  Each is quieter than the last.
                strike+=((float)Math.Sin(a)*.26f+(float)Math.Sin(a*1.498)*.15f
                    +(float)Math.Sin(a*2.407)*.075f)
                    *Mathf.Clamp01(d/.012f)*Mathf.Exp(-d*(impact?3.9f:5.2f))*Mathf.Pow(.39f,i);
            }
            return strike*attack;
        }

        /// <summary>
        /// Maps a Dawnwarden effect's SequenceIndex to a cue. Index 5 and any unlisted index give
        /// false. Indexes 1 and 2 reuse the healing family, at a quieter, lower pitch and a higher
        /// pitch respectively.
        /// </summary>
        private static bool DawnCue(BattleEffect effect,out Sound family,out float gain,out float pitch)
        {
            family=Sound.Healing;gain=.16f;pitch=1;
            if(effect.SourceKind!=(int)UnitKind.Dawnwarden)return false;
            switch(effect.SequenceIndex)
            {
                // The continuous hymn loop already covers this emission.
                case 5:return false;
                case 4:family=Sound.DawnResurrection;gain=.44f;return true;
                case 3:family=Sound.DawnBeam;gain=.26f;return true;
                case 6:family=Sound.DawnWings;gain=.34f;return true;
                case 2:gain=.14f;pitch=1.08f;return true;
                case 1:gain=.1f;pitch=.85f;return true;
                default:return false;
            }
        }
        /// <summary>
        /// Keeps up to two looping hymn sources on the two most audible Dawnwarden members whose
        /// DaybreakUntil is still ahead and who are not frozen, stunned or afraid. Singers are
        /// chosen first, then matched to slots, and then every slot ramps its volume toward its
        /// target. Only slots left with no singer fade out and are released. Outside combat no
        /// singer is chosen.
        /// </summary>
        private void TickDawnHymns(BattleSimulation battle,bool combat,bool muted,
            bool paused,float dt)
        {Array.Clear(dawnSingers,0,dawnSingers.Length);
            // The two most audible active Dawnwardens each hold a looping hymn voice.
            if(combat)foreach(var defender in battle.Defenders)
            {
                if(defender.Squad.Kind!=UnitKind.Dawnwarden)continue;
                foreach(var member in defender.Members)
                {
                    if(!member.Alive||member.DaybreakUntil<=battle.Elapsed||
                        member.FrozenForWave||member.StunnedUntil>battle.Elapsed||
                        member.FearUntil>battle.Elapsed)continue;
                    // Members below audibility .025 are ignored, the same floor TryPlay uses.
                    float score=Audibility(member.Position);
                    if(score<.025f)continue;
                    // Insertion into a two-place ranking: a new leader pushes the old leader down
                    // to second place.
                    if(dawnSingers[0]==null||score>Audibility(dawnSingers[0].Position))
                    {dawnSingers[1]=dawnSingers[0];dawnSingers[0]=member;}
                    else if(dawnSingers[1]==null||score>Audibility(dawnSingers[1].Position))
                        dawnSingers[1]=member;
                }
            }
            // Every slot starts unwanted; the loop below marks the ones that still have a singer.
            foreach(var hymn in dawnHymns)if(hymn!=null)hymn.Wanted=false;
            for(int i=0;i<dawnSingers.Length;i++)
            {var member=dawnSingers[i];if(member==null)continue;
                int slot=-1;
                // A singer keeps the slot already playing for its id, so its loop continues
                // without restarting.
                for(int j=0;j<dawnHymns.Length;j++)
                    if(dawnHymns[j]!=null&&dawnHymns[j].MemberId==member.Id){slot=j;break;}
                // Otherwise the singer takes a slot that is empty, or that is unclaimed this tick
                // and not owned by either current singer. This stops singer 0 from taking the slot
                // singer 1 is about to reclaim.
                if(slot<0)for(int j=0;j<dawnHymns.Length;j++)
                    if(dawnHymns[j]==null||(!dawnHymns[j].Wanted&&
                        (dawnSingers[0]==null||dawnHymns[j].MemberId!=dawnSingers[0].Id)&&
                        (dawnSingers[1]==null||dawnHymns[j].MemberId!=dawnSingers[1].Id)))
                    {slot=j;break;}
                // With no free slot, this singer stays silent for the tick.
                if(slot<0)continue;
                var hymn=dawnHymns[slot];
                if(hymn==null)
                {
                    // The first use of a slot creates a child source that loops, is non-spatial
                    // and starts silent. Its priority of 35 makes the mixer favour it over battle
                    // one-shots, which use 60 and above.
                    var child=new GameObject($"Daybreak choir {slot}");
                    child.transform.SetParent(transform,false);
                    var source=child.AddComponent<AudioSource>();
                    source.playOnAwake=false;source.loop=true;
                    source.spatialBlend=0;source.dopplerLevel=0;source.priority=35;
                    source.volume=0;source.ignoreListenerPause=false;
                    dawnHymns[slot]=hymn=new HymnVoice{Source=source};
                }
                // A new singer restarts the source from volume zero, with a variant chosen from
                // the member id, so a given member gets the same hymn variant each time.
                if(hymn.MemberId!=member.Id)
                {
                    hymn.Source.Stop();hymn.Volume=0;hymn.Paused=false;
                    hymn.MemberId=member.Id;
                    hymn.Source.clip=clips[(int)Sound.DawnHymn][Mathf.Abs(member.Id)%Variants];
                    hymn.Source.pitch=1;
                    hymn.Source.Play();
                }
                // The stored position is read back by Audibility and by panning; with spatialBlend
                // 0, Unity does not place the sound from it.
                hymn.Wanted=true;hymn.Source.transform.position=member.Position;
            }
            ActiveDawnHymns=0;
            foreach(var hymn in dawnHymns)
            {if(hymn==null)continue;
                // Pause and resume follow the shared flag; while paused, volumes are held where
                // they are.
                if(paused!=hymn.Paused)
                {if(paused)hymn.Source.Pause();else hymn.Source.UnPause();hymn.Paused=paused;}
                if(!paused)
                {float target=hymn.Wanted?.34f*Audibility(hymn.Source.transform.position):0;
                    hymn.Volume=Mathf.MoveTowards(hymn.Volume,target,dt*(hymn.Wanted?1.3f:2.4f));
                    // Once a released slot is effectively silent, it stops and frees its member id
                    // for reuse.
                    if(!hymn.Wanted&&hymn.Volume<=.001f)
                    {hymn.Source.Stop();hymn.MemberId=-1;}
                }
                // Gain is reapplied on every tick, paused or not, so mute and settings changes
                // reach the hymns.
                ValeguardAudioSettings.ApplySfxGain(hymn.Source,hymn.Volume,muted);
                // Pan uses the same projection as TryPlay but is clamped to ±.65 rather than ±.8.
                hymn.Source.panStereo=Mathf.Clamp(Vector3.Dot(hymn.Source.transform.position-focus,
                    panRight)/Mathf.Max(1,audibleRadius*.65f),-.65f,.65f);
                if(hymn.Wanted)ActiveDawnHymns++;}
        }
        /// <summary>
        /// Silences every hymn slot at once and clears its claim; the sources are kept for reuse.
        /// </summary>
        private void StopDawnHymns()
        {foreach(var hymn in dawnHymns)if(hymn!=null)
        {hymn.Source.Stop();hymn.MemberId=-1;hymn.Volume=0;hymn.Wanted=hymn.Paused=false;}
            ActiveDawnHymns=0;}

        /// <summary>
        /// Builds one dawn clip. Wings are filtered noise gusts. The other three are additive
        /// chords whose partials are shaped by fixed spectral peaks; the non-hymn cues add bell
        /// rings, and all three get seven echo taps. Every dawn clip then gets a short fade and is
        /// normalised to a peak of .88. Cost grows with notes × voices × partials × samples, and
        /// the hymn is four seconds long.
        /// </summary>
        private static AudioClip SynthesizeDawn(Sound sound,int variant)
        {var duration=sound==Sound.DawnHymn?4f:sound==Sound.DawnResurrection?2.5f
                :sound==Sound.DawnBeam?.88f:.64f;
            // Lengths are 4 s for the hymn, 2.5 s for resurrection, .88 s for the beam and .64 s
            // otherwise; at 22050 Hz the hymn holds 88200 samples.
            float[] samples=new float[Mathf.CeilToInt(duration*SampleRate)];
            // Variants 0, 1 and 2 detune by factors of .997, 1 and 1.003, far less than the
            // retuning in Synthesize, so the chords stay consonant.
            double tone=1+(variant-1)*.003;
            if(sound==Sound.DawnWings)
            {var random=new System.Random(8521+variant*157);
                float low=0,high=0;
                for(int i=0;i<samples.Length;i++)
                {float t=i/(float)SampleRate;
                    float white=(float)random.NextDouble()*2-1;
                    // Two one-pole lowpasses of the same noise; high minus low gives the band
                    // between their two responses.
                    low+=.058f*(white-low);high+=.29f*(white-high);
                    // Two Gaussian envelopes centred at 0.1 s and 0.25 s give two wing beats, the
                    // second wider and brighter.
                    float gust=Mathf.Exp(-Mathf.Pow((t-.1f)/.068f,2));
                    float and=Mathf.Exp(-Mathf.Pow((t-.25f)/.1f,2));
                    samples[i]=(low*1.3f+(high-low)*.55f)*gust+
                        (high*.43f+white*.045f)*and*(.8f+.2f*Mathf.Sin(t*86));
                }}
            else{
                bool hymn=sound==Sound.DawnHymn,resurrection=sound==Sound.DawnResurrection;
                // Chord notes in Hz: five for the hymn, four for resurrection and two for the
                // beam.
                var notes=hymn?new double[]{146.832,220,293.665,369.994,440}
                    :resurrection?new double[]{293.665,369.994,440,587.33}
                    :new double[]{587.33,880};
                // Hymn and resurrection stack three voices per note, detuned 0.33% apart; the beam
                // uses one voice.
                for(int note=0;note<notes.Length;note++)for(int voice=0;voice<(hymn||resurrection?3:1);voice++)
                {double fundamental=notes[note]*tone*(1+(voice-1)*.0033);
                    // Up to 18 harmonics per voice, stopping early once a harmonic would reach
                    // 6500 Hz.
                    for(int partial=1;partial<=18&&fundamental*partial<6500;partial++)
                    {double frequency=fundamental*partial;
                        // A weak falling slope plus Gaussian peaks at 760, 1180 and 2650 Hz weight
                        // each harmonic by where its frequency lands. Dividing by the square root
                        // of the partial number, the note count and the voice count keeps the
                        // summed chord in range before the final normalisation.
                        double gain=(.05*Math.Exp(-partial*.22)+.7*Math.Exp(
                            -Math.Pow((frequency-760)/270,2))+.38*Math.Exp(
                            -Math.Pow((frequency-1180)/220,2))+.13*Math.Exp(
                            -Math.Pow((frequency-2650)/450,2)))/(Math.Sqrt(partial)*
                            notes.Length*(hymn||resurrection?3:1));
                        for(int n=0;n<samples.Length;n++)
                        {double s=n/(double)SampleRate;
                            // The hymn sustains with a slow swell; the other cues strike and decay.
                            double attack=Math.Min(1,s/(hymn?.46:resurrection?.09:.025));
                            // The hymn fades linearly over its last 0.38 s so the loop boundary is
                            // quiet; the other cues decay exponentially with time constants of
                            // 0.67 s (resurrection) or 0.23 s.
                            double release=hymn?Math.Min(1,(duration-s)/.38)
                                :Math.Exp(-s/(resurrection?.67:.23));
                            // Vibrato of .025 rad at about 4.7 Hz, offset per voice and per note
                            // so the voices do not move together. It is scaled by the partial
                            // number so all harmonics bend in proportion.
                            double vibrato=.025*Math.Sin(2*Math.PI*(4.7+voice*.23)*s+note);
                            samples[n]+=(float)(Math.Sin(2*Math.PI*frequency*s
                                +vibrato*partial+voice*.6)*gain*attack*release);
                        }
                    }}
                // Bell rings, each three semitones above the previous one. Resurrection starts at
                // 1174.66 Hz with four rings 45 ms apart; the beam starts at 880 Hz with two rings
                // 12 ms apart.
                if(!hymn) for(int ring=0;ring<(resurrection?4:2);ring++)for(int n=0;n<samples.Length;n++)
                {double s=n/(double)SampleRate-ring*(resurrection?.045:.012);
                    if(s<0)continue;double ringFrequency=(resurrection?1174.66:880)
                        *Math.Pow(2,ring/12f*3)*tone,ringGain=Math.Min(1,s/.009)
                        *Math.Exp(-s/(resurrection?.48:.16));
                    // The second term runs at 2.007 times the ring frequency (4.014π = 2π ×
                    // 2.007), adding a slightly sharp octave that is quieter than the ring itself.
                    samples[n]+=(float)((Math.Sin(s*ringFrequency*2*Math.PI)*.1
                        +Math.Sin(s*ringFrequency*4.014*Math.PI)*.035)*ringGain);
                }
                // Add short echoes inside the same clip so variants retain
                // a distant reverberation.
                var original=(float[])samples.Clone();
                // Taps read from the dry copy rather than from samples, so echoes do not feed back
                // into later echoes.
                var delays=new[]{.073f,.113f,.181f,.257f,.349f,.463f,.617f};
                for(int i=0;i<delays.Length;i++)
                {int delay=Mathf.RoundToInt(delays[i]*SampleRate);float gain=.19f*Mathf.Pow(.78f,i);
                    for(int n=delay;n<samples.Length;n++)samples[n]+=original[n-delay]*gain;
                }
            }
            float peak=0;
            for(int i=0;i<samples.Length;i++)
            {samples[i]*=Mathf.Min(1,Mathf.Min(i/220.5f,(samples.Length-1-i)/661.5f));
                peak=Mathf.Max(peak,Mathf.Abs(samples[i]));}
            // Normalises the peak to .88; a near-silent clip is left unscaled rather than
            // amplified.
            float gainScale=peak>.001f?.88f/peak:1;
            for(int i=0;i<samples.Length;i++)samples[i]*=gainScale;
            var clip=AudioClip.Create($"Valeguard {sound} {variant}",
                samples.Length,1,SampleRate,false);clip.SetData(samples,0);return clip;
        }

        /// <summary>
        /// Plays an arrow-block sound when a Phalanx enemy's LastArrowEmbedAt moves forward. Each
        /// tick visits at most 384 enemies round-robin and records the newest embed time per id in
        /// a bounded history. It plays only impacts that are newer than every evicted one and
        /// between -1 ms and 0.75 s old. The history is updated even while muted or paused, so
        /// those impacts are consumed silently rather than played later.
        /// </summary>
        private void ScanShieldArrowImpacts(BattleSimulation battle,bool muted,bool paused,float now)
        {int live=battle.Enemies.Count;if(live==0){shieldArrowCursor=0;return;}
            int scanned=Mathf.Min(live,ShieldAudioScanLimit);
            for(int i=0;i<scanned;i++)
            {var enemy=battle.Enemies[shieldArrowCursor++%live];
                if(enemy.Kind!=EnemyKind.Phalanx||enemy.EmbeddedArrowCount<=0)continue;
                float impact=enemy.LastArrowEmbedAt;
                if(!float.IsFinite(impact)||impact<0)continue;
                bool known=shieldArrowHistory.TryGetValue(enemy.Id,out var previous);
                // An embed time that is unchanged or older has already been handled.
                if(known&&previous>=impact)continue;
                if(!known)
                {if(shieldArrowHistory.Count>=ShieldAudioHistoryLimit)
                    {int old=shieldArrowOrder.Dequeue();
                        // The evicted time raises the watermark, so that enemy cannot replay it if
                        // it later returns to the history.
                        retiredShieldImpact=Mathf.Max(retiredShieldImpact,shieldArrowHistory[old]);
                        shieldArrowHistory.Remove(old);}
                    shieldArrowOrder.Enqueue(enemy.Id);
                }
                shieldArrowHistory[enemy.Id]=impact;
                float age=battle.Elapsed-impact;
                if(impact>retiredShieldImpact&&age>=-.001f&&age<=.75f&&!muted&&!paused)
                    TryPlay(Sound.ArrowBlock,enemy.Position+Vector3.up,.29f,2,now,1f);
            }
            // Wraps the cursor so it stays small across ticks.
            shieldArrowCursor%=live;}
        /// <summary>
        /// Forgets all shield impact history for a new wave.
        /// </summary>
        private void ClearShieldArrowAudio()
        {shieldArrowHistory.Clear();shieldArrowOrder.Clear();shieldArrowCursor=0;
            retiredShieldImpact=-1f;}
        /// <summary>
        /// Shield arrow sample made of three decaying metallic partials at 143, 237 and 391 Hz
        /// times tuning, a burst of filtered noise, and a glancing ring at 1837 and 2861 Hz. A
        /// deflection keeps that ring at .25 and a block at .035.
        /// </summary>
        private static float ShieldArrowSample(float t,float tuning,float white,
            float low,float body,bool deflected)
        {float angular=tuning*Mathf.PI*2,tone=Mathf.Sin(t*angular*143)*.48f*Mathf.Exp(-t*40)
                +Mathf.Sin(t*angular*237)*.29f*Mathf.Exp(-t*48)
                +Mathf.Sin(t*angular*391)*.15f*Mathf.Exp(-t*63);
            float noise=low*.82f*Mathf.Exp(-t*90)+white*.06f*Mathf.Exp(-t*200);
            float surface=(low-body)*.13f*Mathf.Exp(-t*31);
            float glance=Mathf.Sin(t*angular*1837)*Mathf.Exp(-t*46)
                +Mathf.Sin(t*angular*2861)*.38f*Mathf.Exp(-t*66);
            return tone+noise+surface+glance*(deflected?.25f:.035f);}

        /// <summary>
        /// Records the camera on every call but builds the voice pool and the clip table only once.
        /// For each family and variant it loads Audio/{family}{variant} from Resources, for example
        /// Audio/Sword0, and synthesizes anything missing, so recorded clips can replace
        /// synthesized ones one variant at a time.
        /// </summary>
        public void Initialize(Camera camera)
        {
            view=camera;
            if(initialized)return;
            voices=new Voice[VoiceLimit];
            for(int i=0;i<voices.Length;i++)
            {
                var child=new GameObject($"Battle voice {i+1}");child.transform.SetParent(transform,false);
                var source=child.AddComponent<AudioSource>();source.playOnAwake=false;source.loop=false;
                // Non-spatial, no doppler, and silent until a sound is assigned; TryPlay and
                // PlayUi set the pan themselves.
                source.spatialBlend=0;source.dopplerLevel=0;source.priority=120;source.volume=0;
                voices[i]=new Voice{Source=source};
            }
            clips=new AudioClip[(int)Sound.Count][];
            for(int i=0;i<clips.Length;i++)
            {
                clips[i]=new AudioClip[Variants];previousVariant[i]=-1;
                for(int v=0;v<Variants;v++)
                {
                    var loaded=Resources.Load<AudioClip>($"Audio/{(Sound)i}{v}");
                    if(loaded!=null){clips[i][v]=loaded;RecordedClips++;}
                    else
                    {
                        clips[i][v]=Synthesize((Sound)i,v);synthesizedClips.Add(clips[i][v]);
                        GeneratedClips++;
                    }
                }
            }
            // The marching horde reuses the footstep clips.
            hordeMarch=new HordeMarchAudio(transform,clips[(int)Sound.Foot]);
            GeneratedClips++;
            initialized=true;
            // Starting lastTick here keeps the first Tick's dt small.
            lastTick=Time.unscaledTime;
        }
        /// <summary>
        /// Each UI entry point funnels into PlayUi with a fixed family.
        /// </summary>
        public void PlayPurchase(bool muted)=>PlayUi(Sound.Coin,muted);
        public void PlayReroll(bool muted)=>PlayUi(Sound.Page,muted);
        /// <summary>
        /// A fusion below two stars is silent; three stars or more uses the gold chime.
        /// </summary>
        public void PlayFusion(int star,bool muted)
        {if(star>=2)PlayUi(star>=3?Sound.RankGold:Sound.RankSilver,muted);}
        public void PlayTraining(bool leveled,bool muted)
            =>PlayUi(leveled?Sound.TrainingLevel:Sound.Training,muted);
        /// <summary>
        /// Plays an interface sound from the shared pool, independent of battle pause. Each kind
        /// has its own cooldown: 45 ms for coins and 80 ms for the others. A training level-up may
        /// cut through the training cooldown when the previous training cue was not a level-up.
        /// </summary>
        private void PlayUi(Sound sound,bool muted)
        {if(!isActiveAndEnabled||muted||ValeguardAudioSettings.SfxGain<=0)return;
            // Lazily initializes against the main camera when a UI sound arrives first.
            if(!initialized)Initialize(Camera.main);var now=Time.unscaledTime;
            bool fusion=sound==Sound.RankSilver||sound==Sound.RankGold;
            bool training=sound==Sound.Training||sound==Sound.TrainingLevel;
            if(training?(now<nextTraining&&(sound!=Sound.TrainingLevel||lastTrainingLeveled)):
                sound==Sound.Coin?now<nextPurchase:fusion?now<nextFusion:now<nextReroll)return;
            if(training){nextTraining=now+.08f;lastTrainingLeveled=sound==Sound.TrainingLevel;}
            else if(sound==Sound.Coin)nextPurchase=now+.045f;
            else if(fusion)nextFusion=now+.08f;
            else nextReroll=now+.08f;
            // One pass finds the first idle voice, the oldest UI voice along with the number of
            // active UI voices, and the lowest-weight battle voice.
            Voice empty=null,oldestUi=null,battle=null;int activeUi=0;
            foreach(var voice in voices)
                if(!voice.Source.isPlaying)empty??=voice;
                else if(voice.IsUi){activeUi++;if(oldestUi==null||voice.Started<oldestUi.Started)oldestUi=voice;}
                else if(battle==null||voice.Weight<battle.Weight)battle=voice;
            // With fewer than three UI sounds playing, this takes an idle voice, otherwise steals
            // the weakest battle voice, otherwise the oldest UI voice. With three or more playing,
            // it replaces the oldest UI sound, so UI sounds stop at three voices.
            var target=activeUi<3?empty??battle??oldestUi:oldestUi;if(target==null)return;target.Source.Stop();
            // If the random pick repeats the last variant, it steps to the next one; unlike
            // TryPlay, this step is deterministic.
            int variant=variation.Next(Variants);if(variant==previousVariant[(int)sound])variant=(variant+1)%Variants;
            previousVariant[(int)sound]=variant;target.Source.clip=clips[(int)sound][variant];
            // Pitch jitter of ±2%, narrower than the battle jitter.
            target.Source.pitch=.98f+(float)variation.NextDouble()*.04f;
            // Fixed mix level per UI sound, for example .44 for a gold fusion and .19 for a
            // reroll.
            target.MixVolume=sound==Sound.TrainingLevel?.24f:sound==Sound.Training?.19f
                :sound==Sound.Coin?.24f:sound==Sound.RankGold?.44f:sound==Sound.RankSilver?.36f:.19f;
            // Mute is passed as false because muted calls returned earlier; the next Tick
            // reapplies the gain with the current mute flag.
            ValeguardAudioSettings.ApplySfxGain(target.Source,target.MixVolume,false);
            // Centre pan. Priority 10 for fusion and 20 for the other UI sounds keeps UI above
            // every battle one-shot, which uses 60 to 150.
            target.Source.panStereo=0;target.Source.priority=fusion?10:20;
            // UI sounds ignore listener pause, so they keep playing while battle audio is paused.
            target.Source.ignoreListenerPause=true;target.Source.mute=false;
            // Weight 100 marks a UI voice; TryPlay skips UI voices when stealing regardless of
            // weight.
            target.Source.Play();target.Started=now;target.Weight=100;
            target.IsUi=true;
            PlayedSounds++;
        }

        /// <summary>
        /// Per-frame driver, where the order of steps matters. Wave and combat transitions reset
        /// state before anything reads it, pause is applied before gain, the loops are updated even
        /// outside combat, and one-shot scanning runs only in combat. groundFocus is the listening
        /// point on the simulation plane.
        /// </summary>
        public void Tick(CouncilModel council,BattleSimulation battle,bool muted,
            bool paused,Vector3 groundFocus)
        {
            if(!initialized)Initialize(Camera.main);
            if(council==null||battle==null)return;
            float now=Time.unscaledTime;
            // dt is clamped to 0–0.25 s, so a hitch cannot refill tokens or advance hymn fades by
            // more than a quarter second.
            float dt=Mathf.Clamp(now-lastTick,0,.25f);
            lastTick=now;
            // Audibility is measured on the simulation plane; the render camera
            // remains the listener.
            focus=groundFocus;
            isMuted=muted;
            if(view!=null)
            {
                // Flattened to the ground so that camera pitch does not shrink the pan.
                panRight=view.transform.right;panRight.y=0;panRight.Normalize();
                // For an orthographic camera the radius is 1.65 × orthographicSize, clamped to
                // 32–135, so a size of 40 gives 66; a perspective camera keeps 65.
                audibleRadius=view.orthographic
                    ?Mathf.Clamp(view.orthographicSize*1.65f,32,135)
                    :65;
            }
            bool combat=council.Phase==Phase.Combat&&battle.Running;
            // Resets state when the wave number changes, when simulation time runs backwards by
            // more than 1 ms, or when combat begins. This stops ids and timestamps from an earlier
            // battle from suppressing or replaying sounds.
            if(lastWave!=council.Wave||
                battle.Elapsed+.001f<lastElapsed||(combat&&!wasCombat))
            {
                ClearWave();lastWave=council.Wave;
            }
            lastElapsed=battle.Elapsed;
            // Leaving combat stops battle one-shots and hymns but keeps UI voices.
            if(!combat&&wasCombat)StopVoices(false);wasCombat=combat;
            // UI voices are skipped here because they ignore listener pause.
            if(paused!=wasPaused)
            {foreach(var voice in voices)
                {if(voice.IsUi)continue;
                    // Pause all battle voices, including ones whose rolloff makes
                    // them inaudible from the current camera.
                    if(paused)voice.Source.Pause();else voice.Source.UnPause();
                    }
                wasPaused=paused;}
            ActiveVoices=0;
            // Reapplies each voice's stored mix volume through the global SFX gain with the
            // current mute flag, and counts the playing voices.
            foreach(var voice in voices)
            {ValeguardAudioSettings.ApplySfxGain(voice.Source,voice.MixVolume,muted);
                if(voice.Source.isPlaying)ActiveVoices++;
            }
            hordeMarch.Tick(battle,combat,muted,paused,focus,panRight,audibleRadius,now,dt);
            TickDawnHymns(battle,combat,muted,paused,dt);
            if(!combat)return;
            // Refills at 20 tokens per second up to 6, which limits bursts. Priority 3 sounds need
            // one token and lower priorities 1.7, and each play spends one.
            tokens=Mathf.Min(6,tokens+dt*20);
            // At most the first 512 effect records are considered per tick.
            int effects=Mathf.Min(512,battle.Effects.Count);
            for(int i=0;i<effects;i++)
            {
                var effect=battle.Effects[i];
                // RememberEffect runs before the mute and pause checks, so effects seen while
                // silent are consumed and do not play late.
                if(!RememberEffect(effect.Id)||muted||paused)continue;
                // Skips records with no life left, or with less than 20% of a positive MaxLife
                // remaining, so a record first noticed near its end stays silent.
                if(effect.Life<=0||(effect.MaxLife>0&&effect.Life<effect.MaxLife*.2f))continue;
                PlayEffect(effect,now);
            }
            ScanShieldArrowImpacts(battle,muted,paused,now);TickFrostArrivals(muted,paused,now);
            ScanFrostAreas(battle,muted,paused,now);
            // The movement scan is throttled to ten times a second and skipped while paused.
            if(paused||now<nextScan)return;
            nextScan=now+.1f;
            ScanMovementAndEnemies(battle,now);
        }
        /// <summary>
        /// Returns true only the first time an id is seen. Ids at or below the watermark are
        /// rejected, so the scheme relies on effect ids increasing within a wave; ClearWave resets
        /// it. Example: after 4097 distinct ids from 1 to 4097, id 1 is evicted and retiredEffect
        /// becomes 1.
        /// </summary>
        private bool RememberEffect(int id)
        {
            if(id<=retiredEffect||!seenEffects.Add(id))return false;
            effectOrder.Enqueue(id);
            if(effectOrder.Count>SeenEffectLimit)
            {
                int old=effectOrder.Dequeue();seenEffects.Remove(old);
                retiredEffect=Mathf.Max(retiredEffect,old);
            }
            return true;
        }
        /// <summary>
        /// Chooses the cue for one new effect. Branches are tested in order and the first match
        /// returns, so specific unit rules come before the death, explosion and generic mappings.
        /// Source kinds at or beyond CouncilModel.Definitions.Length are identified by fixed
        /// offsets from that length. Every cue goes through TryPlay, whose cooldowns and caps may
        /// still drop it.
        /// </summary>
        private void PlayEffect(BattleEffect effect,float now)
        {
            // Type 0 aether effects play at From and the others at To; abilities get priority 3.
            if(AetherCue(effect,out var aetherFamily,out float aetherGain,out float aetherPitch))
            {TryPlay(aetherFamily,effect.Type==0?effect.From:effect.To,aetherGain,
                effect.IsAbility?3:2,now,aetherPitch);return;}
            // For the kinds at offsets 12 and 0 past the definitions, only sequence indexes 41/42
            // and 43/44 are voiced here; their other effects fall through.
            int summoner=CouncilModel.Definitions.Length+12;
            if(effect.SourceKind==summoner&&(effect.SequenceIndex==41||effect.SequenceIndex==42))
            {
                bool begin=effect.SequenceIndex==41;
                TryPlay(begin?Sound.WarCry:Sound.ClubSlam,effect.From,
                    begin?.26f:.34f,3,now,begin?.68f:.74f);
                return;
            }
            int airship=CouncilModel.Definitions.Length;
            if(effect.SourceKind==airship&&(effect.SequenceIndex==43||effect.SequenceIndex==44))
            {
                bool begin=effect.SequenceIndex==43;
                TryPlay(begin?Sound.WarCry:Sound.Shield,begin?effect.From:effect.To,
                    .17f,2,now,begin?1.1f:.78f);
                return;
            }
            // Type 3 effects from an Oathblade play a deflection at the target.
            if(effect.Type==3&&
                effect.SourceKind==(int)UnitKind.Oathblade)
            {TryPlay(Sound.ArrowDeflect,effect.To,.23f,2,now,1.08f);return;}
            if(effect.Type==(int)EffectType.Death)
            {
                // Deaths with a negative victim kind are silent.
                if(effect.VictimKind<0)return;
                bool prominent=effect.VictimKind==(int)UnitKind.SylvanRegular||
                    effect.VictimKind==(int)UnitKind.AetherColossus||
                    effect.VictimKind==(int)UnitKind.SylvanBrave;
                // Ordinary deaths play one time in nine; the three listed kinds always request a
                // grunt, at higher volume and priority.
                if(!prominent&&variation.Next(9)!=0)return;
                // Pitch drops by .1 per star above one and by .2 more for prominent victims,
                // within .65–1.1. A one-star ordinary victim gives 1.05, and a three-star
                // prominent one gives .65.
                TryPlay(Sound.Grunt,effect.To,prominent?.19f:.1f,prominent?2:0,now,
                    Mathf.Clamp(1.05f-(effect.VictimStar-1)*.1f-(prominent?.2f:0),.65f,1.1f));
                return;
            }
            if(effect.SourceKind==(int)UnitKind.Pikeman&&
                (effect.SequenceIndex==91||effect.SequenceIndex==92))
            {
                bool first=effect.SequenceIndex==91;
                TryPlay(first?Sound.Crossbow:Sound.ArrowBlock,first?effect.From:effect.To,.28f,2,now,
                    first?.62f:.66f);
                // The second stage adds a quiet, low footstep at the target.
                if(!first)TryPlay(Sound.Foot,effect.To,.12f,1,now,.7f);
                return;
            }
            // WallFortress explosions play a burrow rumble plus a faint shield clang; any other
            // WallFortress effect plays a club slam.
            if(effect.SourceKind==(int)UnitKind.WallFortress)
            {
                bool impact=effect.Type==(int)EffectType.Explosion;
                TryPlay(impact?Sound.Burrow:Sound.ClubSlam,effect.To,impact?.24f:.16f,2,now,.72f);
                if(impact)TryPlay(Sound.Shield,effect.To,.09f,1,now,.8f);
                return;
            }
            // Dawnwarden effects never reach the later branches, even when DawnCue declines them;
            // index 2 plays at the target and index 4 at priority 3.
            if(effect.SourceKind==(int)UnitKind.Dawnwarden)
            {
                if(DawnCue(effect,out var dawnFamily,out float dawnGain,out float dawnPitch))
                    TryPlay(dawnFamily,effect.SequenceIndex==2?effect.To:effect.From,dawnGain,
                        effect.SequenceIndex==4?3:2,now,dawnPitch);
                return;
            }
            // Arcanist explosions are placed at From and other Arcanist effects at To, the reverse
            // of most branches.
            if(effect.SourceKind==(int)UnitKind.Arcanist)
            {
                bool impact=effect.Type==(int)EffectType.Explosion;
                TryPlay(Sound.Magic,impact?effect.From:effect.To,impact?.23f:.12f,2,now,
                    impact?.65f:1.28f);
                return;
            }
            if(effect.SourceKind==(int)UnitKind.IceSister)
            {
                if(effect.Type==(int)EffectType.Projectile)
                {
                    TryPlay(Sound.FrostCast,effect.From,effect.IsAbility?.21f:.17f,
                        effect.IsAbility?2:1,now,effect.IsAbility?.94f:1f);
                    // Non-ability frost projectiles also schedule an impact at the simulation time
                    // the bolt should land; TickFrostArrivals reads it back.
                    if(!effect.IsAbility&&frostArrivals.Count<32)
                        frostArrivals.Add(new FrostArrival{At=lastElapsed+Mathf.Max(0,effect.Life),
                            Point=effect.To});
                }
                else if(effect.Type==(int)EffectType.Explosion)
                    TryPlay(Sound.FrostImpact,effect.To,.25f,3,now,.84f);
                return;
            }
            if(effect.SourceKind==(int)UnitKind.SylvanRegular&&
                effect.Type==(int)EffectType.Projectile)
            {TryPlay(Sound.CannonShot,effect.From,.32f,3,now,.9f);return;}
            if(effect.SourceKind==CouncilModel.Definitions.Length+18)
            {
                if(effect.Type==(int)EffectType.Projectile)
                    TryPlay(Sound.CannonShot,effect.From,.37f,3,now,.7f);
                else if(effect.Type==(int)EffectType.Explosion)
                    TryPlay(Sound.Blast,effect.To,.3f,3,now,.8f);
                return;
            }
            if(effect.SourceKind==CouncilModel.Definitions.Length+22)
            {
                if(effect.Type==(int)EffectType.Projectile)
                {TryPlay(Sound.Crossbow,effect.From,.32f,3,now,.48f);return;}
                if(effect.Type==(int)EffectType.Explosion)
                {TryPlay(Sound.ClubSlam,effect.To,.35f,3,now,.58f);
                    TryPlay(Sound.Burrow,effect.To,.15f,2,now,.8f);}
                return;
            }
            // Two adjacent offsets share a cannon cue, which is deeper when the shot is an
            // ability.
            if(effect.SourceKind==CouncilModel.Definitions.Length+24||
                effect.SourceKind==CouncilModel.Definitions.Length+25)
            {
                if(effect.Type==(int)EffectType.Projectile)
                {TryPlay(Sound.CannonShot,effect.From,.4f,3,now,
                    effect.IsAbility?.55f:.72f);return;}
                if(effect.Type==(int)EffectType.Explosion)
                    TryPlay(Sound.Blast,effect.To,.36f,3,now,.65f);
                return;
            }
            // Here the effect size, not its type, picks between a blast and a bolt.
            if(effect.SourceKind==CouncilModel.Definitions.Length+23)
            {if(effect.Size>=5)TryPlay(Sound.Blast,effect.To,.38f,3,now,.65f);
                else TryPlay(Sound.Crossbow,effect.From,.28f,2,now,.45f);
                return;}
            if(effect.SourceKind==CouncilModel.Definitions.Length+20)
            {if(effect.Type==(int)EffectType.Projectile)TryPlay(Sound.Bow,effect.From,.13f,1,now,.8f);
                return;}
            if(effect.SourceKind==CouncilModel.Definitions.Length+21)
            {if(effect.Type==(int)EffectType.Explosion)TryPlay(Sound.ClubSlam,effect.To,.34f,3,now,.62f);
                return;}
            // Mortar projectiles pair a gun report with a whistle whose pitch is 1.25 / MaxLife,
            // with MaxLife floored at .5 and the result clamped to .8–1.6. A 1.25 s flight gives 1
            // and a 2.5 s flight gives .8; TryPlay later clamps to 1.35. Non-projectile effects
            // from these sources continue to later branches.
            if(effect.SourceKind==(int)UnitKind.MortarBattery||
                (effect.SourceKind==(int)UnitKind.SteamMechanism&&effect.IsAbility))
            {
                if(effect.Type==(int)EffectType.Projectile)
                {TryPlay(Sound.Gun,effect.From,.17f,1,now,.65f);
                    TryPlay(Sound.MortarWhistle,effect.From,.15f,2,now,
                        Mathf.Clamp(1.25f/Mathf.Max(.5f,effect.MaxLife),.8f,1.6f));
                    return;}
            }
            // Healing cue at the target, louder and lower for explosions.
            if(effect.SourceKind==(int)UnitKind.SunTemplar||
                (effect.SourceKind==(int)UnitKind.Paladin&&effect.IsAbility))
            {TryPlay(Sound.Healing,effect.To,effect.Type==(int)EffectType.Explosion?.22f:.13f,1,now,
                    effect.Type==(int)EffectType.Explosion?.85f:1.1f);return;}
            if(effect.SourceKind==(int)UnitKind.DwarfPaladin && effect.IsAbility)
            {TryPlay(Sound.Shield,effect.To,.13f,1,now,1.35f);
                TryPlay(Sound.Magic,effect.From,.09f,1,now,.63f);return;}
            if(effect.SourceKind==CouncilModel.Definitions.Length+10&&
                effect.Type==(int)EffectType.Explosion)
            {TryPlay(Sound.Burrow,effect.To,.27f,3,now,.8f);
                TryPlay(Sound.ClubSlam,effect.To,.18f,2,now,.7f);return;}
            // Any remaining explosion plays a blast whose pitch falls with size: 1.15 − .055 ×
            // Size within .68–1.05, so size 4 gives .93.
            if(effect.Explosion)
            {TryPlay(Sound.Blast,effect.To,.32f,3,now,
                    Mathf.Clamp(1.15f-effect.Size*.055f,.68f,1.05f));return;}
            if(effect.Type==(int)EffectType.Projectile&&
                effect.SourceKind==CouncilModel.Definitions.Length+2)
            {TryPlay(effect.IsAbility?Sound.ClubSlam:Sound.Foot,
                    effect.To,effect.IsAbility?.32f:.105f,effect.IsAbility?3:1,
                    now,effect.IsAbility?.9f:.72f);return;}
            // Sources outside the council definitions play only a magic cue, and only for
            // projectiles whose blue channel exceeds red by 10%; anything else is silent. This
            // check also keeps the enum cast below in range.
            if(effect.SourceKind<0||effect.SourceKind>=CouncilModel.Definitions.Length)
            {if(effect.Type==(int)EffectType.Projectile&&effect.Color.b>effect.Color.r*1.1f)
                    TryPlay(Sound.Magic,effect.From,.11f,1,now,.85f);
                return;}
            var kind=(UnitKind)effect.SourceKind;
            // Generic mapping from unit kind to family; kinds not listed get Magic.
            var sound=kind==UnitKind.ShieldInfantry?Sound.Shield
                :kind==UnitKind.Oathblade||kind==UnitKind.Pikeman?Sound.Sword
                :kind==UnitKind.ScoutBrigade?(effect.SequenceIndex==1&&!effect.IsAbility?Sound.Gun:Sound.Sword)
                :kind==UnitKind.DwarfGyrocopter?Sound.Gun
                :kind==UnitKind.DawnKnight?Sound.Sword
                :kind==UnitKind.Paladin||kind==UnitKind.SunTemplar?(effect.Type==(int)EffectType.Projectile?Sound.Sword:Sound.Magic)
                :kind==UnitKind.Ranger||kind==UnitKind.WindrunnerSentinel||kind==UnitKind.WyrmBane?Sound.Bow
                :kind==UnitKind.Arbalest?Sound.Crossbow
                :kind==UnitKind.DwarfEngineer?(effect.Type==(int)EffectType.Projectile?Sound.Gun:Sound.Magic)
                :kind==UnitKind.BombardCannon||kind==UnitKind.MortarBattery||kind==UnitKind.Sapper?(effect.Type==(int)EffectType.Projectile?Sound.Gun:Sound.Blast)
                :Sound.Magic;
            float gain=sound==Sound.Blast?.28f:sound==Sound.Gun?.18f:.15f;
            float pitch=kind==UnitKind.MortarBattery||kind==UnitKind.WyrmBane
                ||kind==UnitKind.AetherColossus?.8f:1;
            // Projectiles sound at their origin and other effects at their target; blasts get
            // priority 3 and everything else 1.
            TryPlay(sound,effect.Type==(int)EffectType.Projectile?effect.From:effect.To,
                gain,sound==Sound.Blast?3:1,now,pitch);
            // Mounted knights add hooves and armour to an ability charge.
            if(kind==UnitKind.DawnKnight&&effect.IsAbility&&
                effect.Type==(int)EffectType.Projectile&&now>=nextCavalryCue)
            {nextCavalryCue=now+.45f;
                // These cavalry layers are spaced at least 0.45 s apart, and the gap starts even
                // if TryPlay drops them.
                TryPlay(Sound.Foot,effect.From,.11f,2,now,.8f);
                TryPlay(Sound.Shield,effect.From,.075f,1,now,1.15f);
            }
        }

        /// <summary>
        /// Runs at most ten times a second from Tick. It visits up to 64 enemies and up to 16
        /// defenders round-robin, voices burrowed enemies and newly started enemy attacks, and
        /// picks the single most audible moving unit for one footstep or wing cue.
        /// </summary>
        private void ScanMovementAndEnemies(BattleSimulation battle,float now)
        {
            Vector3 bestPoint=Vector3.zero;float bestScore=0;bool flying=false,heavy=false;
            int liveEnemies=battle.Enemies.Count;
            for(int i=0;i<Mathf.Min(64,liveEnemies);i++)
            {
                // The cursor wraps against the current count because the enemy list can shrink
                // between scans.
                if(enemyCursor>=liveEnemies)enemyCursor=0;
                var enemy=battle.Enemies[enemyCursor++];
                if(!enemy.Alive)continue;
                // Burrowed enemies produce only a shared burrow cue, at most every 0.65 s and only
                // above audibility .08, and are left out of the attack and movement choices.
                if(enemy.Burrowed)
                {if(now>=nextBurrowCue&&Audibility(enemy.Position)>.08f)
                    {TryPlay(Sound.Burrow,enemy.Position,.13f,1,now,.9f);nextBurrowCue=now+.65f;}
                    continue;
                }
                float score=Audibility(enemy.Position);
                // A missing entry leaves known at 0, so an enemy's first attack counts as new when
                // its AttackUntil is positive and still ahead of the clock.
                if(!enemyAttacks.TryGetValue(enemy.Id,out var known))
                {
                    enemyOrder.Enqueue(enemy.Id);
                    // The history is FIFO: the oldest tracked id is forgotten, and if that enemy
                    // attacks again later the attack is treated as new.
                    if(enemyOrder.Count>EnemyHistoryLimit)enemyAttacks.Remove(enemyOrder.Dequeue());
                }
                enemyAttacks[enemy.Id]=enemy.AttackUntil;
                // An attack is new when it ends in the future and later than the last recorded
                // end. All enemy voices share one 0.38 s gap, which starts only if the main cue
                // plays.
                if(enemy.AttackUntil>battle.Elapsed&&enemy.AttackUntil>known+.001f&&score>.03f&&now>=nextEnemyVoice)
                {
                    bool big=enemy.Kind==EnemyKind.Troll||enemy.Kind==EnemyKind.Warboss
                        ||enemy.Kind==EnemyKind.Ram||enemy.Kind==EnemyKind.OrcBrute;
                    bool orc=enemy.Kind==EnemyKind.Agitator||enemy.Kind==EnemyKind.OrcBrute
                        ||enemy.Kind==EnemyKind.Warboss;
                    if(orc)
                    {
                        TryPlay(Sound.Sword,enemy.Position,.12f,big?2:1,now,big?.76f:.95f);
                        // Orc kinds add a blade swing and, one time in six, a war cry, which
                        // FamilyGap further limits to once every 5.5 s.
                        if(variation.Next(6)==0)TryPlay(Sound.WarCry,enemy.Position,.21f,2,now,big?.82f:1);
                    }
                    // Phalanx and Ram voice a shield hit and other enemies a grunt; big enemies
                    // are louder, lower and at higher priority.
                    if(TryPlay(enemy.Kind==EnemyKind.Phalanx||enemy.Kind==EnemyKind.Ram?Sound.Shield:Sound.Grunt,
                        enemy.Position,big?.18f:.1f,big?2:0,now,big?.73f:1.07f))
                        nextEnemyVoice=now+.38f;
                }
                // Candidates for the movement cue must move faster than .1 and be neither
                // attacking nor stunned.
                if(score>bestScore&&enemy.Speed>.1f&&enemy.AttackUntil<=battle.Elapsed&&enemy.StunnedUntil<=battle.Elapsed)
                {bestScore=score;bestPoint=enemy.Position;flying=enemy.Flying;
                    heavy=enemy.Kind==EnemyKind.Troll||enemy.Kind==EnemyKind.Ram||enemy.Kind==EnemyKind.Warboss;}
            }
            int liveDefenders=battle.Defenders.Count;
            for(int i=0;i<Mathf.Min(VoiceLimit,liveDefenders);i++)
            {
                if(defenderCursor>=liveDefenders)defenderCursor=0;
                var defender=battle.Defenders[defenderCursor++];
                if(!defender.Alive||defender.Squad==null)continue;
                bool known=defenderPositions.TryGetValue(defender.Squad.Id,out var previous);
                // When a new squad arrives and the map already holds 128 entries, the whole map is
                // dropped, and every squad then needs one more visit before it can count as
                // moving.
                if(!known&&defenderPositions.Count>=128)defenderPositions.Clear();
                defenderPositions[defender.Squad.Id]=defender.Position;
                float score=Audibility(defender.Position);
                // A defender competes only if it was seen before, is louder than the best enemy,
                // and has moved more than about .16 units (squared distance .025) since its last
                // sample.
                if(!known||score<=bestScore||(defender.Position-previous).sqrMagnitude<=.025f)continue;
                var squad=defender.Squad;
                // Only melee squads make footsteps.
                if(!CouncilModel.Definitions[(int)squad.Kind].IsMelee)continue;
                if(!defender.FrozenForWave&&defender.StunnedUntil<=battle.Elapsed)
                {bestScore=score;bestPoint=defender.Position;flying=false;heavy=false;}
            }
            // One movement cue at priority 0, every .47 s for footsteps or .7 s for wings, plus up
            // to .12 s of random delay; heavy walkers are louder and pitched down to .7.
            if(now>=nextMovement&&bestScore>.03f)
            {TryPlay(flying?Sound.Wing:Sound.Foot,bestPoint,heavy?.105f:.065f,0,now,heavy?.7f:1);
                nextMovement=now+(flying?.7f:.47f)+(float)variation.NextDouble()*.12f;}
        }
        /// <summary>
        /// Plays the landings scheduled by PlayEffect once simulation time reaches them. Muting or
        /// pausing discards all pending landings rather than deferring them.
        /// </summary>
        private void TickFrostArrivals(bool muted,bool paused,float now)
        {if(muted||paused)
            {frostArrivals.Clear();return;}
            // Iterates backwards so RemoveAt does not skip entries.
            for(int i=frostArrivals.Count-1;i>=0;i--)
            {var arrival=frostArrivals[i];if(lastElapsed<arrival.At)continue;
                frostArrivals.RemoveAt(i);
                // Skip arrivals that are already long past.
                if(lastElapsed-arrival.At<.5f)
                    TryPlay(Sound.FrostImpact,arrival.Point,.19f,2,now);
            }}
        /// <summary>
        /// Plays a blizzard cue once per newly seen frost area with a positive pulse interval,
        /// scanning at most 256 areas per tick. The id is remembered even when the cue does not
        /// play, so the area is not reconsidered.
        /// </summary>
        private void ScanFrostAreas(BattleSimulation battle,bool muted,bool paused,float now)
        {for(int i=0;i<Mathf.Min(256,battle.Areas.Count);i++)
            {var area=battle.Areas[i];if(area.SourceKind!=(int)UnitKind.IceSister||area.Interval<=0||
                area.Id<=retiredFrostArea||!seenFrostAreas.Add(area.Id))continue;
                frostAreaOrder.Enqueue(area.Id);
                if(frostAreaOrder.Count>256)
                {int old=frostAreaOrder.Dequeue();seenFrostAreas.Remove(old);
                    retiredFrostArea=Mathf.Max(retiredFrostArea,old);}
                // The cue plays only while the area still has pulses left, has not expired, and
                // its next pulse is no more than 0.3 s overdue.
                if(!muted&&!paused&&area.PulsesLeft>0&&area.ExpiresAt>lastElapsed&&
                    area.NextAt>lastElapsed-.3f)
                    TryPlay(Sound.FrostBlizzard,area.Position,.23f,3,now);
            }}

        /// <summary>
        /// Plays the ground impact of an airship drop.
        /// </summary>
        public void PlayAirshipGroundImpact(Vector3 position,bool boss)
        {TryPlay(Sound.Blast,position,boss?.65f:.48f,3,Time.unscaledTime,boss?.55f:.68f);}

        /// <summary>
        /// Loudness factor from 0 to 1 based on the ground distance to focus, ignoring height: (1 −
        /// d/radius)^1.65. Half the radius gives about .32, and the .025 floor used by callers is
        /// reached near 89% of the radius, about 58 units for the default of 65.
        /// </summary>
        private float Audibility(Vector3 position)
        {float dx=position.x-focus.x,dz=position.z-focus.z;
            float ground=Mathf.Sqrt(dx*dx+dz*dz)/Mathf.Max(1,audibleRadius);
            return Mathf.Pow(Mathf.Clamp01(1-ground),1.65f);}
        /// <summary>
        /// Starts a battle one-shot only if it passes, in order: the mute, pause and gain gates,
        /// the .025 audibility floor, the family cooldown, the token budget, the family voice cap,
        /// and voice selection. Returns true only when a sound starts; callers use that to start
        /// their own cooldowns.
        /// </summary>
        private bool TryPlay(Sound family,Vector3 point,float volume,int priority,float now,float pitch=1)
        {if(isMuted||wasPaused||ValeguardAudioSettings.SfxGain<=0)return false;
            var audibility=Audibility(point);
            if(audibility<.025f||now<nextFamily[(int)family]){return false;}
            // Priority 3 needs one token and lower priorities 1.7, so under load only
            // high-priority sounds get through.
            if(tokens<(priority>=3?1f:1.7f)){DroppedSounds++;return false;}
            // One pass picks the first idle voice and counts active voices and active voices of
            // this family. Until an idle voice is found, it also tracks the lowest weight among
            // battle voices older than 70 ms.
            Voice target=null;float weakest=float.MaxValue;int active=0,familyCount=0;
            foreach(var voice in voices)
            {
                if(!voice.Source.isPlaying){target??=voice;continue;}
                active++;if(!voice.IsUi&&voice.Family==family)familyCount++;
                if(!voice.IsUi&&target==null&&now-voice.Started>.07f&&voice.Weight<weakest)
                    weakest=voice.Weight;
            }
            // The family cap counts only battle voices and applies even when an idle voice exists.
            if(familyCount>=FamilyVoiceLimit(family)){DroppedSounds++;return false;}
            if(target==null)
            {
                // To steal, the new sound's weight must exceed 1.5 times that of the weakest
                // battle voice older than 70 ms. Example: audibility .5, volume .3 and priority 3
                // give a weight of .6, which can replace a voice whose weight is below .4.
                float candidate=audibility*volume*(1+priority);
                foreach(var voice in voices)
                    if(!voice.IsUi&&now-voice.Started>.07f&&voice.Weight<=weakest
                        &&candidate>voice.Weight*1.5f)
                    {target=voice;break;}
                if(target==null){DroppedSounds++;return false;}
                target.Source.Stop();
            }
            int variant=variation.Next(Variants);
            // A repeat of the last variant is shifted by one or two steps, so one of the other two
            // variants is chosen at random.
            if(variant==previousVariant[(int)family])
                variant=(variant+1+variation.Next(Variants-1))%Variants;
            previousVariant[(int)family]=variant;
            target.Source.clip=clips[(int)family][variant];
            // The dawn family is a harmonic swell; avoid the ordinary impact
            // jitter so the notes stay in tune.
            bool dawn=family==Sound.DawnResurrection||family==Sound.DawnBeam;
            // Non-dawn sounds get ±6% pitch jitter, and the result is clamped to .55–1.35, so a
            // requested pitch of 1.6 still plays at 1.35.
            target.Source.pitch=Mathf.Clamp(pitch*(dawn?1:.94f+(float)variation.NextDouble()*.12f),.55f,1.35f);
            // Volume is divided by 1 + .14 per active voice: volume .3 at full audibility with
            // five voices already playing gives .3/1.7 ≈ .18.
            target.MixVolume=Mathf.Clamp01(volume*audibility/(1+active*.14f));
            // Mute is passed as false because muted calls returned at the top.
            ValeguardAudioSettings.ApplySfxGain(target.Source,target.MixVolume,false);
            // Pan is the signed distance along the flattened camera right, divided by 65% of the
            // radius and clamped to ±.8; a point 21 units to the right with radius 65 gives about
            // .5.
            target.Source.panStereo=Mathf.Clamp(Vector3.Dot(point-focus,panRight)
                /Mathf.Max(1,audibleRadius*.65f),-.8f,.8f);
            // Unity priority, where lower is more important: requested priority 0 maps to 150 and
            // priority 3 to 60.
            target.Source.priority=150-priority*30;target.Source.mute=false;
            target.IsUi=false;target.Family=family;target.Source.ignoreListenerPause=false;
            // With spatialBlend 0, Unity does not use this position for panning or attenuation.
            target.Source.transform.position=point;
            target.Source.Play();target.Started=now;
            target.Weight=audibility*volume*(1+priority);
            // Spends a token and sets the family's next allowed start time.
            tokens--;nextFamily[(int)family]=now+FamilyGap(family);
            // ActiveVoices counts the voices playing before this one plus this one, capped at
            // VoiceLimit.
            PlayedSounds++;ActiveVoices=Mathf.Min(VoiceLimit,active+1);return true;
        }

        /// <summary>
        /// Minimum seconds between starts of the same family. WarCry at 5.5 s and FrostBlizzard at
        /// 1.6 s are the longest gaps, and unlisted families use 65 ms.
        /// </summary>
        private static float FamilyGap(Sound family)
        {
            switch(family)
            {
                case Sound.Foot:return .43f;case Sound.Wing:return .65f;
                case Sound.Grunt:return .75f;case Sound.WarCry:return 5.5f;
                case Sound.Blast:return .17f;case Sound.ClubSlam:return .55f;
                case Sound.CannonShot:return .22f;case Sound.MortarWhistle:return .28f;
                case Sound.Healing:return .27f;
                case Sound.DawnResurrection:return .8f;case Sound.DawnBeam:return .18f;
                case Sound.DawnWings:return .25f;
                case Sound.Burrow:return .6f;case Sound.Shield:return .11f;
                case Sound.ArrowBlock:return .095f;case Sound.ArrowDeflect:return .12f;
                case Sound.Gun:return .1f;
                case Sound.Magic:return .11f;
                case Sound.AetherCharge:return .18f;
                case Sound.AetherDischarge:return .2f;
                case Sound.AetherImpact:return .22f;
                case Sound.FrostCast:return .18f;case Sound.FrostImpact:return .22f;
                case Sound.FrostBlizzard:return 1.6f;default:return .065f;
            }
        }
        /// <summary>
        /// Maximum number of simultaneous battle voices per family; families not listed are bounded
        /// only by the 16-voice pool.
        /// </summary>
        private static int FamilyVoiceLimit(Sound family)
        {
            if(family==Sound.DawnResurrection)return 1;
            if(family==Sound.DawnBeam||family==Sound.DawnWings)return DawnHymnVoiceLimit;
            if(family==Sound.AetherCharge)return 2;
            if(family==Sound.AetherDischarge||family==Sound.AetherImpact)return 3;
            if(family==Sound.ArrowBlock||family==Sound.ArrowDeflect)return 2;
            if(family==Sound.FrostBlizzard)return 1;
            if(family==Sound.FrostCast||family==Sound.FrostImpact)return 2;
            return int.MaxValue;
        }
        /// <summary>
        /// Drops all per-wave memory: effect ids, enemy attack and defender position histories,
        /// shield and frost tracking, cursors, tokens, scan timers and family cooldowns. It then
        /// stops battle voices, hymns and the horde march. UI voices and UI cooldowns are kept, so
        /// a purchase sound survives a wave change.
        /// </summary>
        private void ClearWave()
        {seenEffects.Clear();effectOrder.Clear();retiredEffect=-1;enemyAttacks.Clear();enemyOrder.Clear();defenderPositions.Clear();
            ClearShieldArrowAudio();
            frostArrivals.Clear();seenFrostAreas.Clear();frostAreaOrder.Clear();retiredFrostArea=-1;
            enemyCursor=defenderCursor=0;tokens=5;nextScan=nextMovement=nextEnemyVoice=nextCavalryCue=0;
            Array.Clear(nextFamily,0,nextFamily.Length);StopVoices(false);hordeMarch?.Stop();}
        /// <summary>
        /// Stops the hymns and the one-shots. ClearWave and the end of combat pass false to spare
        /// UI voices, while OnDisable and OnDestroy stop every voice.
        /// </summary>
        private void StopVoices(bool includeUi=true)
        {
            StopDawnHymns();
            if(voices!=null)foreach(var voice in voices)
            {if(voice.Source!=null){if(includeUi||!voice.IsUi)voice.Source.Stop();}}
            ActiveVoices=0;
        }
        /// <summary>
        /// Disabling silences all voices, and PlayUi also returns early while the component is
        /// inactive.
        /// </summary>
        private void OnDisable(){StopVoices();hordeMarch?.Stop();}
        /// <summary>
        /// Destroys the synthesized clips and the one-shot voice objects; clips loaded from
        /// Resources are not destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            StopVoices();hordeMarch?.Dispose();hordeMarch=null;
            foreach(var clip in synthesizedClips)if(clip!=null)Destroy(clip);
            if(voices!=null)foreach(var voice in voices)
                if(voice.Source!=null)Destroy(voice.Source.gameObject);
        }

        /// <summary>
        /// Builds one clip for a non-dawn family. Each sample comes from a family-specific formula
        /// of time, a per-variant tuning, and two filtered versions of seeded white noise. After a
        /// short fade and a tanh soft clip, which the page rustle skips, the clip is normalised to
        /// a fixed peak.
        /// </summary>
        private static AudioClip Synthesize(Sound sound,int variant)
        {
            // Families from DawnHymn to DawnWings use their own generator and do not index the
            // duration table below.
            if((int)sound>=(int)Sound.DawnHymn&&sound<=Sound.DawnWings)return SynthesizeDawn(sound,variant);
            // One base duration per family before DawnHymn, in enum order, scaled by .94, 1 or
            // 1.06 for variants 0, 1 and 2.
            float seconds=new[]{.20f,.36f,.18f,.20f,.24f,.85f,.48f,.16f,.34f,.40f,.70f,.58f,.55f,1.05f,1.65f,.56f,.62f,.96f,.95f,1.25f,.95f,1.10f,.50f,.83f,1.9f,.28f,.32f,.46f,1.15f,1.55f}[(int)sound]*(1+(variant-1)*.06f);
            float[] samples=new float[Mathf.CeilToInt(seconds*SampleRate)];
            // Seeded from family and variant, so each clip is identical on every run.
            var random=new System.Random(3719+(int)sound*173+variant*31);
            // Coin clips compute their bounce schedule once, outside the sample loop.
            var coinStrikes=sound==Sound.Coin?CoinCascade(variant):null;
            // phase accumulates frequency sample by sample, so gliding tones stay continuous;
            // whichever case needs it uses it.
            double phase=0;float lowQuiet=0,high=0;
            // Each variant is slightly retuned so repeats do not sound identical.
            float tone=.93f+variant*.07f;
            // Filter states for the page rustle.
            float pageHead=0,pageTail=0,pageAir=0;
            for(int i=0;i<samples.Length;i++)
            {
                // t is time in seconds and u is the fraction of the clip elapsed, from 0 to 1.
                float t=i/(float)SampleRate,u=t/seconds;
                float white=(float)random.NextDouble()*2-1;
                // Two one-pole lowpasses of the same noise: lowQuiet follows it with coefficient
                // .16 and high with .025, so high is the smoother and darker of the two.
                lowQuiet+=.16f*(white-lowQuiet);high+=.025f*(white-high);
                float x;
                switch(sound)
                {
                    // The aether and shield-arrow families delegate to their own sample functions,
                    // passing the shared tone and noise signals.
                    case Sound.AetherCharge:case Sound.AetherDischarge:
                    case Sound.AetherImpact:
                        x=AetherSample(sound,t,tone,white,lowQuiet,high);break;
                    case Sound.ArrowBlock:case Sound.ArrowDeflect:
                        // Metallic partials, a short body and a glancing ring;
                        // the deflection keeps more of the ring.
                        x=ShieldArrowSample(t,tone,white,lowQuiet,high,
                            sound==Sound.ArrowDeflect);break;
                    case Sound.Sword:{
                        // Glides from 1800 Hz toward 280 Hz, reaching 280 Hz at about 71% of the
                        // clip.
                        double f=Mathf.Lerp(1800,280,Mathf.Clamp01(u*1.4f));phase+=f*tone*TAU/SampleRate;
                        x=(lowQuiet*1.1f+white*.18f+(float)Math.Sin(phase)*.07f)*Mathf.Exp(-t*16)
                            *Mathf.Clamp01(t/.014f);break;}
                    // Three decaying partials at 530, 877 and 1373 Hz times tone, an untuned 103
                    // Hz body and a short noise click.
                    case Sound.Shield:x=(float)Math.Sin(t*tone*530*TAU)*.40f*Mathf.Exp(-t*17)
                            +(float)Math.Sin(t*tone*877*TAU)*.23f*Mathf.Exp(-t*25)
                            +(float)Math.Sin(t*tone*1373*TAU)*.12f*Mathf.Exp(-t*35)
                            +(float)Math.Sin(t*103*TAU)*.22f*Mathf.Exp(-t*30)+white*.25f*Mathf.Exp(-t*90);break;
                    // Partials at 163 and 489 Hz times tone, with a short burst of filtered noise.
                    case Sound.Bow:x=((float)Math.Sin(t*tone*163*TAU)*.38f+(float)Math.Sin(t*tone*489*TAU)*.1f)*Mathf.Exp(-t*30)
                            +lowQuiet*.9f*Mathf.Exp(-t*45);break;
                    case Sound.Crossbow:x=white*.6f*Mathf.Exp(-t*95)+lowQuiet*.8f*Mathf.Exp(-t*36)
                            +(float)Math.Sin(t*tone*310*TAU)*.3f*Mathf.Exp(-t*34);break;
                    // A thump gliding from 155 Hz to 60 Hz over the first third of the clip, under
                    // a fast noise crack.
                    case Sound.Gun:{double f=Mathf.Lerp(155,60,Mathf.Clamp01(u*3));phase+=f*tone*TAU/SampleRate;
                            x=white*.7f*Mathf.Exp(-t*100)+lowQuiet*1.2f*Mathf.Exp(-t*31)+(float)Math.Sin(phase)*.55f*Mathf.Exp(-t*28);break;}
                    // A tone gliding from 72 Hz to 30 Hz over the first half of the clip, with
                    // long low noise and a short crack.
                    case Sound.Blast:{double f=72-42*Mathf.Clamp01(u*2);phase+=f*tone*TAU/SampleRate;
                            x=high*3.8f*Mathf.Exp(-t*4.5f)+lowQuiet*.95f*Mathf.Exp(-t*12)+white*.4f*Mathf.Exp(-t*75)
                                +(float)Math.Sin(phase)*.46f*Mathf.Exp(-t*9);break;}
                    case Sound.CannonShot:
                        // A short downward residual tone plus overpressure gives a
                        // soft artillery discharge distinct from gunfire and blasts.
                        {double f=45+76*Mathf.Exp(-t*12);phase+=f*tone*TAU/SampleRate;
                            // The frequency starts at 121 Hz and settles toward 45 Hz.
                            x=(float)Math.Sin(phase)*.75f*Mathf.Exp(-t*7)
                                +high*4f*Mathf.Exp(-t*5)+lowQuiet*.9f*Mathf.Exp(-t*16)
                                +white*.3f*Mathf.Exp(-t*80);}break;
                    case Sound.MortarWhistle:
                        // One sine sweeps from a high to a lower note with a slight wobble.
                        phase+=(Mathf.Lerp(1450,430,u)+18*Mathf.Sin(t*23))*tone*TAU/SampleRate;
                        // The glide runs from 1450 Hz to 430 Hz with an 18 Hz wobble, and a
                        // sine-shaped envelope fades it in and out over the whole clip.
                        x=((float)Math.Sin(phase)*.29f+(float)Math.Sin(phase*2.01)*.035f+lowQuiet*.08f)*Mathf.Pow(Mathf.Sin(u*Mathf.PI),.8f);break;
                    case Sound.Healing:x=0;
                        // A short rising triad.
                        for(int n=0;n<3;n++){float d=t-n*.075f;if(d<0)continue;
                            // Notes 0, 7 and 12 semitones above 523.25 Hz, about 523, 784 and 1047
                            // Hz, starting 75 ms apart.
                            float f=523.251f*Mathf.Pow(2,(n==1?7f:n==2?12f:0)/12);
                            x+=(float)Math.Sin(d*f*tone*Mathf.PI*2)*.25f*Mathf.Exp(-d*5.5f)*Mathf.Clamp01(d/.025f);}break;
                    // A 38 Hz tone wobbling by ±7 Hz under heavy smoothed noise, swelling over the
                    // whole clip.
                    case Sound.Burrow:phase+=(38+7*Mathf.Sin(t*9))*tone*TAU/SampleRate;
                            x=(high*4.5f+(float)Math.Sin(phase)*.27f+lowQuiet*.16f)*Mathf.Pow(Mathf.Sin(u*Mathf.PI),.7f)*
                                (1+.14f*Mathf.Sin(t*27));break;
                    // Glides from 260 Hz to 1150 Hz, quadratic in u, so most of the rise comes
                    // late.
                    case Sound.Magic:{double f=Mathf.Lerp(260,1150,u*u);phase+=f*tone*TAU/SampleRate;
                            x=(lowQuiet*.8f+(float)Math.Sin(phase)*.18f+(float)Math.Sin(phase*1.414)*.1f)*Mathf.Exp(-t*7)*Mathf.Clamp01(t/.018f);break;}
                    case Sound.FrostCast:
                            // Partials at 980 and 1421 Hz over quiet noise, with a 20 ms attack.
                            x=(lowQuiet*.4f+(float)Math.Sin(t*tone*980*TAU)*.24f
                                +(float)Math.Sin(t*tone*1421*TAU)*.11f)*Mathf.Exp(-t*10)
                                *Mathf.Clamp01(t/.02f);break;
                    case Sound.FrostImpact:
                        // Brittle high ice plus a short low component: distinct from the
                        // artillery blast and from sword contact.
                        x=(high*1.8f+lowQuiet*.6f)*Mathf.Exp(-t*14)
                            +(float)Math.Sin(t*tone*430*TAU)*.24f*Mathf.Exp(-t*17)
                            +(float)Math.Sin(t*tone*1771*TAU)*.12f*Mathf.Exp(-t*10)
                            *(1+.3f*Mathf.Sin(t*91));break;
                    case Sound.FrostBlizzard:
                        // Wind noise with a soft swell instead of a percussive attack.
                        x=(lowQuiet*.75f+high*1.7f+(float)Math.Sin(t*tone*117*TAU)*.05f)
                            *Mathf.Pow(Mathf.Max(0,Mathf.Sin(u*Mathf.PI)),.8f)
                            *(.75f+.2f*Mathf.Sin(t*7.3f));break;
                    // A short noise thud with an 86 Hz body.
                    case Sound.Foot:x=lowQuiet*1.7f*Mathf.Exp(-t*45)+high*1.8f*Mathf.Exp(-t*27)+(float)Math.Sin(t*tone*86*TAU)*.25f*Mathf.Exp(-t*42);break;
                    case Sound.Wing:
                        // Noise swelled by sin² over the clip, with a 32 rad/s flutter.
                        x=(high*2.2f+lowQuiet*.6f)*Mathf.Pow(Mathf.Sin(u*Mathf.PI),2)*(.7f+.3f*Mathf.Sin(t*32));break;
                    case Sound.Coin:
                        x=0;
                        // Sums all fifteen scheduled strikes; CoinStrike returns 0 outside each
                        // strike's 130 ms window.
                        foreach(var strike in coinStrikes)x+=CoinStrike(t-strike.Time,
                            strike.Frequency,white,lowQuiet)*strike.Gain;
                        break;
                    case Sound.Page:
                    {
                        // Noise through two filter stages whose cutoff follows the
                        // page motion, with a slight flutter and a soft settle.
                        float motion=Mathf.Max(0,Mathf.Sin(u*Mathf.PI));
                        float cutoff=Mathf.Lerp(950,2350,motion);
                        // One-pole coefficient for the cutoff: about .24 at 950 Hz and .49 at 2350
                        // Hz.
                        float alpha=1-Mathf.Exp(-Mathf.PI*2*cutoff/SampleRate);
                        pageHead+=alpha*(white-pageHead);
                        // Two cascaded stages steepen the lowpass. pageAir is a very slow average
                        // that is subtracted to remove drift, and a little of it is added back
                        // near 81% of the clip.
                        pageTail+=alpha*(pageHead-pageTail);
                        pageAir+=.035f*(pageTail-pageAir);
                        float roll=1+.045f*Mathf.Sin(t*8*Mathf.PI*2)+.025f*Mathf.Sin(t*13*Mathf.PI*2);
                        float settle=Mathf.Exp(-Mathf.Pow((u-.81f)/.095f,2));
                        x=(pageTail-pageAir)*Mathf.Pow(motion,1.6f)*roll+pageAir*settle*.1f;
                        break;
                    }
                    case Sound.RankSilver:case Sound.RankGold:
                        // Rank sounds sum the chime arpeggio and a noisy low bloom.
                        x=RankChime(t,sound==Sound.RankGold,tone)
                            +RankEmpowerment(t,sound==Sound.RankGold,lowQuiet,high);break;
                    case Sound.ClubSlam:{
                        // A low drop and rapid decay, unlike ordinary steel.
                        double f=53+57*Mathf.Exp(-t*20);phase+=f*tone*TAU/SampleRate;
                        // A tone dropping from 110 Hz to 53 Hz, plus a 271 Hz knock and smoothed
                        // noise.
                        x=(float)Math.Sin(phase)*.75f*Mathf.Exp(-t*10)
                            +(float)Math.Sin(t*tone*271*TAU)*.17f*Mathf.Exp(-t*27)
                            +high*3.1f*Mathf.Exp(-t*9)+lowQuiet*.52f*Mathf.Exp(-t*28);break;}
                    case Sound.Training:case Sound.TrainingLevel:
                        // Training cues delegate to TrainingChime, with the two noise signals
                        // passed as paper and body.
                        x=TrainingChime(t,sound==Sound.TrainingLevel,tone,
                            lowQuiet,high);break;
                    // Grunt and WarCry have no case above and fall here: a 91 Hz tone wobbling by
                    // ±9 Hz, with two overtones and some noise.
                    default:{double f=(91+Mathf.Sin(t*38)*9)*tone;phase+=f*TAU/SampleRate;
                            x=((float)Math.Sin(phase)*.44f+(float)Math.Sin(phase*2.03)*.2f+(float)Math.Sin(phase*3.11)*.08f
                                +lowQuiet*.35f)*Mathf.Exp(-t*7)*Mathf.Clamp01(t/.015f);break;}
                }
                // A 2.5 ms fade-in and a 25 ms fade-out avoid clicks.
                float edge=Mathf.Clamp01(t/.0025f)*Mathf.Clamp01((seconds-t)/.025f);
                // The page rustle skips the soft saturation.
                samples[i]=(sound==Sound.Page?x:(float)Math.Tanh(x*1.4f))*edge;
            }
            // Normalises to a peak of .72 for a training level-up, .62 for page and training, and
            // .82 otherwise; a near-silent clip is left unscaled.
            float peak=0;
            foreach(float sample in samples)peak=Mathf.Max(peak,Mathf.Abs(sample));
            float scale=peak>.001f?(sound==Sound.TrainingLevel?.72f:
                sound==Sound.Page||sound==Sound.Training?.62f:.82f)/peak:1;
            for(int i=0;i<samples.Length;i++)samples[i]*=scale;
            // Names of synthesized clips number variants from 1.
            var clip=AudioClip.Create($"Valeguard {sound} {variant+1}",samples.Length,1,
                SampleRate,false);
            clip.SetData(samples,0);
            return clip;
        }

        // A short rising chime for training; leveling uses a lower, three-note phrase.
        private static float TrainingChime(float t,bool leveled,float tuning,float paper,float body)
        {
            // A soft desk tap gives the phrase a human action rather than only a
            // synthetic bell tail.
            float tap=Mathf.Exp(-Mathf.Pow((t-.075f)/.046f,2));
            // The tap is a Gaussian around 75 ms, built from the two noise inputs.
            float x=(paper*.14f+body*.18f)*tap;
            int notes=leveled?3:2;
            for(int i=0;i<notes;i++)
            {
                // Notes start at 50 ms and follow every 140 ms, or every 115 ms for the level-up.
                float d=t-(.05f+i*(leveled?.115f:.14f));if(d<0)continue;
                // Semitone offsets 0, 4 and 12. From 523.25 Hz this gives about 523 and 659 Hz;
                // the level-up, from 392 Hz, gives about 392, 494 and 784 Hz.
                int semitone=i==0?0:i==1?4:12;
                // The tuning of .93–1.07 moves pitch by only about ±0.07%, because it enters as
                // .99 + tuning × .01.
                float frequency=(leveled?392:523.251f)*Mathf.Pow(2,semitone/12f)
                    *(.99f+tuning*.01f);
                double phase=d*frequency*Math.PI*2;
                // An 18 ms smooth attack followed by exponential decay, which lasts longer for the
                // level-up.
                float gate=Mathf.SmoothStep(0,1,Mathf.Clamp01(d/.018f))
                    *Mathf.Exp(-d*(leveled?6.2f:9.2f));
                x+=((float)Math.Sin(phase)*.26f+(float)Math.Sin(phase*2.003)*.065f
                    *Mathf.Exp(-d*15))*gate;
            }
            // The level-up adds a soft 196 Hz undertone from the start.
            if(leveled)x+=(float)Math.Sin(t*196*Math.PI*2)*.045f
                *Mathf.Clamp01(t/.04f)*Mathf.Exp(-t*5.5f);
            return x;
        }
        /// <summary>
        /// A noise bloom and a low sine at 64 Hz (gold) or 92 Hz (silver), under a 12 ms attack;
        /// gold decays more slowly.
        /// </summary>
        private static float RankEmpowerment(float t,bool gold,float crackle,float rumble)
        {float gate=Mathf.Clamp01(t/.012f),tail=Mathf.Exp(-t*(gold?4.2f:7));
            float ignition=(float)Math.Sin(TAU*(gold?64:92)*t)*.16f;
            float bloom=crackle*.7f*Mathf.Exp(-t*22)+rumble*(gold?1.7f:1.1f)*tail;
            return gate*(bloom+ignition*tail);}
        // A rising arpeggio; gold uses lower tones, more notes and a longer decay.
        private static float RankChime(float t,bool gold,float tuning)
        {
            // Silver plays three notes 85 ms apart from 587.33 Hz; gold plays six notes 105 ms
            // apart from 293.665 Hz.
            float x=0;int notes=gold?6:3;
            for(int i=0;i<notes;i++)
            {
                float d=t-i*(gold?.105f:.085f);if(d<0)continue;
                // Semitones 0, 7, 12, 16, 19 and 24. For gold this gives about 294, 440, 587, 740,
                // 880 and 1175 Hz; silver uses the first three steps, about 587, 880 and 1175 Hz.
                int semitone=i==0?0:i==1?7:i==2?12:i==3?16:i==4?19:24;
                float f=(gold?293.665f:587.33f)*Mathf.Pow(2,semitone/12f)*(.99f+tuning*.01f);
                double p=d*f*Math.PI*2;
                float env=Mathf.Clamp01(d/.009f)*Mathf.Exp(-d*(gold?4.8f:7.4f));
                // Two inharmonic overtones, at 2.006 and 3.982 times the note, die away faster
                // than the fundamental.
                x+=((float)Math.Sin(p)*.34f+(float)Math.Sin(p*2.006)*.105f*Mathf.Exp(-d*9)
                    +(float)Math.Sin(p*3.982)*.033f*Mathf.Exp(-d*16))*env;
            }
            return x;
        }

        /// <summary>
        /// Returns fifteen strikes, five per coin, with seeded timing so each variant is fixed.
        /// </summary>
        private static CoinImpact[] CoinCascade(int variant)
        {
            // Three coins each land and then bounce several times, each bounce
            // sooner and quieter than the last.
            var random=new System.Random(8149+variant*379);
            var strikes=new CoinImpact[15];
            for(int i=0;i<3;i++)
            {
                // Coins start about 52 ms apart, with up to 12 ms of jitter.
                float time=.009f+i*.052f+(float)random.NextDouble()*.012f;
                float gap=.16f+(float)random.NextDouble()*.045f;
                float frequency=1030+(float)random.NextDouble()*700;
                // Later coins start quieter: .9, .77 and .64.
                float gain=.9f-i*.13f;
                for(int n=0;n<5;n++)
                {
                    strikes[i*5+n]=new CoinImpact{Time=time,Gain=gain,
                        Frequency=frequency*(.95f+(float)random.NextDouble()*.1f)};
                    // Each bounce shrinks the gap to 61% and the gain to 60%. With a first gap of
                    // .16 s, a coin starting at 9 ms strikes at about .009, .169, .267, .326 and
                    // .362 s, with gains of .9, .54, .32, .19 and .12.
                    time+=gap;gap*=.61f;gain*=.6f;
                }
            }
            return strikes;
        }

        private static float CoinStrike(float time,float frequency,float noise,float surfaceNoise)
        {
            // Silent before the strike and more than 130 ms after it.
            if(time<0||time>.13f)return 0;
            // Inharmonic partials give the metallic ring; filtered noise and a
            // low tone supply the contact with the counter.
            double p=time*frequency*Math.PI*2;
            float ring=(float)Math.Sin(p)*.30f*Mathf.Exp(-time*65)
                +(float)Math.Sin(p*2.137)*.25f*Mathf.Exp(-time*88)
                +(float)Math.Sin(p*3.481)*.18f*Mathf.Exp(-time*115)
                +(float)Math.Sin(p*5.273)*.08f*Mathf.Exp(-time*150);
            // The contact noise and the 187 Hz knock fade within roughly 10 to 20 ms.
            float contact=(noise*.36f+surfaceNoise*.85f)*Mathf.Exp(-time*210)
                +(float)Math.Sin(time*187*Math.PI*2)*.16f*Mathf.Exp(-time*130);
            // A 0.6 ms linear attack avoids a click at the start of each strike.
            return (ring+contact)*Mathf.Clamp01(time/.0006f);
        }
    }
}
