// Stand-in for Unity's audio types: keeps what is set and plays nothing; playback position follows the real-time DSP clock.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioSettings
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static double dspTime => clock.Elapsed.TotalSeconds;
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        // Made by asset loading when only the file's existence is known: one frame of silence keeps length/position math finite.
        AudioClip() { samples = 1; channels = 1; frequency = 44100; data = new float[1]; }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[(long)lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * channels;
            for (long i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (this.data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * channels;
            for (long i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        enum State { Stopped, Playing, Paused }
        AudioClip clipValue;
        State state;
        double startDsp;       // DSP time at which position startSample is (or will be) reached
        long startSample;      // position (in sample frames) at startDsp, or the held position while stopped/paused
        double oneShotsUntil;
        float volumeValue = 1f, pitchValue = 1f, pan, blend, doppler = 1f, spreadValue;
        int priorityValue = 128;

        public AudioClip clip { get => clipValue; set { if (!ReferenceEquals(clipValue, value)) { state = State.Stopped; startSample = 0; clipValue = value; } } }
        public float volume { get => volumeValue; set => volumeValue = Math.Clamp(value, 0f, 1f); }
        public float pitch { get => pitchValue; set { long pos = Position(); pitchValue = Math.Clamp(value, -3f, 3f); Rebase(pos); } }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float panStereo { get => pan; set => pan = Math.Clamp(value, -1f, 1f); }
        public float spatialBlend { get => blend; set => blend = Math.Clamp(value, 0f, 1f); }
        public int priority { get => priorityValue; set => priorityValue = Math.Clamp(value, 0, 256); }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get => doppler; set => doppler = Math.Clamp(value, 0f, 5f); }
        public float spread { get => spreadValue; set => spreadValue = Math.Clamp(value, 0f, 360f); }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }

        static double Now => AudioSettings.dspTime;
        double Rate => clipValue == null ? 0 : clipValue.frequency * (double)Math.Abs(pitchValue);

        // Current position in sample frames; ends a non-looping clip once it has run out.
        long Position()
        {
            if (state != State.Playing || clipValue == null) return startSample;
            double now = Now;
            if (now < startDsp) return startSample;
            long pos = startSample + (long)((now - startDsp) * Rate);
            if (clipValue.samples <= 0) return 0;
            if (loop) return pos % clipValue.samples;
            if (pos >= clipValue.samples) { state = State.Stopped; startSample = 0; return 0; }
            return pos;
        }
        void Rebase(long pos) { startSample = pos; if (state == State.Playing) startDsp = Math.Max(Now, startDsp); }

        public bool isPlaying
        {
            get
            {
                Position();
                return state == State.Playing || Now < oneShotsUntil;
            }
        }
        public int timeSamples
        {
            get => (int)Position();
            set
            {
                long pos = clipValue == null ? 0 : Math.Clamp(value, 0, Math.Max(0, clipValue.samples - 1));
                startSample = pos;
                if (state == State.Playing) startDsp = Math.Max(Now, startDsp);
            }
        }
        public float time
        {
            get => clipValue == null || clipValue.frequency <= 0 ? 0f : (float)Position() / clipValue.frequency;
            set => timeSamples = clipValue == null ? 0 : (int)(value * clipValue.frequency);
        }

        public void Play() => PlayScheduled(Now);
        public void PlayScheduled(double time)
        {
            if (clipValue == null) return;
            // A fresh play restarts from the set position (timeSamples), or from the start once a clip has finished.
            if (state == State.Playing) startSample = 0;
            state = State.Playing;
            startDsp = Math.Max(Now, time);
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// The volumeScale argument is ignored and nothing is heard. The call only keeps isPlaying
        /// true until the clip's length, divided by the current pitch, has passed. Unity's
        /// PlayOneShot mixes the clip in at volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            double until = Now + (clip.frequency > 0 ? clip.samples / (clip.frequency * (double)Math.Max(0.01f, Math.Abs(pitchValue))) : 0.0);
            if (until > oneShotsUntil) oneShotsUntil = until;
        }
        public void Stop() { state = State.Stopped; startSample = 0; oneShotsUntil = 0; }
        public void Pause() { if (state != State.Playing) return; startSample = Position(); if (state == State.Playing) state = State.Paused; }
        public void UnPause() { if (state != State.Paused) return; state = State.Playing; startDsp = Now; }
    }
}

// The game opens UnityEngine.Audio without calling into it; the namespace must exist.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}
