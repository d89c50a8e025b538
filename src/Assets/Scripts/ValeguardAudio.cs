/*
 * Keeps sound-effect and music volume and mute choices in PlayerPrefs, loads them lazily on first
 * property access, and caches them in static fields. Setters update the cache and write
 * PlayerPrefs but do not flush it; Save flushes, and Reset hooks Save to quitting and focus loss.
 * The gain properties fold mute into volume, and ApplySfxGain pushes the result onto an
 * AudioSource.
 */
using UnityEngine;

namespace Pritanor
{
    /// <summary>Player-controlled loudness and mute preferences. Volumes are 0 through 1; mute stores the value.</summary>
    public static class ValeguardAudioSettings
    {
        const string Prefix = "Valeguard.Audio.";
        static bool loaded, sfxMuted, musicMuted;
        static float sfxVolume = 1f, musicVolume = 1f;

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            // Stored values are clamped when loaded, so an edited preference cannot leave the 0 to
            // 1 range. Missing keys mean full volume and unmuted.
            sfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "SfxVolume", 1f));
            musicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + "MusicVolume", 1f));
            sfxMuted = PlayerPrefs.GetInt(Prefix + "SfxMuted", 0) != 0;
            musicMuted = PlayerPrefs.GetInt(Prefix + "MusicMuted", 0) != 0;
        }

        /// <summary>
        /// Clamp01 lets NaN through, so NaN is replaced with full volume before it is stored.
        /// </summary>
        public static float SfxVolume { get { Load(); return sfxVolume; } set { Load(); sfxVolume = float.IsNaN(value) ? 1f : Mathf.Clamp01(value); PlayerPrefs.SetFloat(Prefix + "SfxVolume", sfxVolume); } }
        public static float MusicVolume { get { Load(); return musicVolume; } set { Load(); musicVolume = float.IsNaN(value) ? 1f : Mathf.Clamp01(value); PlayerPrefs.SetFloat(Prefix + "MusicVolume", musicVolume); } }
        public static bool SfxMuted { get { Load(); return sfxMuted; } set { Load(); sfxMuted = value; PlayerPrefs.SetInt(Prefix + "SfxMuted", value ? 1 : 0); } }
        public static bool MusicMuted { get { Load(); return musicMuted; } set { Load(); musicMuted = value; PlayerPrefs.SetInt(Prefix + "MusicMuted", value ? 1 : 0); } }

        public static float SfxGain => SfxMuted ? 0f : SfxVolume;
        public static float MusicGain => MusicMuted ? 0f : MusicVolume;

        public static void ApplySfxGain(AudioSource source, float mixVolume, bool masterMuted = false)
        {
            if (source == null) return;
            // A mix of 0.8 with an SFX volume of 0.5 gives 0.4. The mute flag also honours a
            // master mute without changing the volume.
            source.volume = Mathf.Clamp01(mixVolume) * SfxGain;
            source.mute = masterMuted || SfxMuted;
        }

        public static void Save() { PlayerPrefs.Save(); }
        static void FocusChanged(bool focused) { if (!focused) Save(); }

        /// <summary>
        /// This runs before each play start, so with domain reload disabled the cache is reread.
        /// Each handler is removed before being added so that it is registered once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            loaded = false;
            Application.quitting -= Save;
            Application.quitting += Save;
            Application.focusChanged -= FocusChanged;
            Application.focusChanged += FocusChanged;
        }
    }
}
