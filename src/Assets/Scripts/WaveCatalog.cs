/*
 * Returns authored per-wave data by wave number: a name, a time of day, a mist strength, a range
 * multiplier and a wave-dependent weight. Each lookup clamps a wave number outside the table to
 * the first or last wave. WaveIntroduction watches successive phase observations, reports the call
 * on which a combat wave begins and records that moment's time.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    /// <summary>Authored names and times of day for each wave.</summary>
    public static class WaveCatalog
    {
        private static readonly string[] Names =
        {
            "First Contact", "The Chittering Flood", "Wings over the Vale", "The Hollow Host",
            "Graves and Iron", "The Stonebreakers", "Dawn of the Trolls", "Dust beneath the Banners",
            "Blight at the Crossing", "Horns under the Moon", "The Double Envelopment", "The Ossuary March",
            "The Frenzy Standard", "Winter at Midnight", "The Anvil and Hammer", "Breach in the Dark", "The Withering Sky", "The Iron Invasion",
            "The Blackwake Opens", "The Hollowed Ancient", "The Spreading Wake", "The Underground Legion",
            "The Thing Beyond", "The Longest Watch", "The Fallen Host"
        };

        public const float NightRangeMultiplier = 0.95f;

        /// <summary>
        /// There is one entry per wave, in the same order as Names. Index is bounded by
        /// Names.Length, so this array must be at least as long.
        /// </summary>
        private static readonly ValeTimeOfDay[] Periods =
        {
            ValeTimeOfDay.Day, ValeTimeOfDay.Day,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Dusk,
            ValeTimeOfDay.Night, ValeTimeOfDay.Night,
            ValeTimeOfDay.Day, ValeTimeOfDay.Day,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Night,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Night,
            ValeTimeOfDay.Day, ValeTimeOfDay.Night,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Night,
            ValeTimeOfDay.Day, ValeTimeOfDay.Night,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Night,
            ValeTimeOfDay.Day, ValeTimeOfDay.Night,
            ValeTimeOfDay.Dusk, ValeTimeOfDay.Night, ValeTimeOfDay.Night
        };

        /// <summary>
        /// Clamps the wave to 1..25 and shifts it to zero-based: wave 0 or -3 reads entry 0, and
        /// wave 40 reads entry 24.
        /// </summary>
        private static int Index(int wave)
        {
            return Math.Max(1, Math.Min(Names.Length, wave)) - 1;
        }

        public static string Name(int wave)
        {
            return Names[Index(wave)];
        }

        public static ValeTimeOfDay TimeOfDay(int wave)
        {
            return Periods[Index(wave)];
        }

        public static bool IsNight(int wave)
        {
            return TimeOfDay(wave) == ValeTimeOfDay.Night;
        }

        public static float NightMistStrength(int wave)
        {
            // Only these seven waves have mist. Every other wave, including anything above 25
            // after the clamp, gets 0.
            switch (Math.Max(1, Math.Min(25, wave)))
            {
                case 5: return 0.65f;
                case 10: return 0.8f;
                case 12: return 1f;
                case 16: return 0.8f;
                case 18: return 1f;
                case 22: return 0.85f;
                case 24: return 1f;
                default: return 0f;
            }
        }

        public static float FriendlyRangeMultiplier(int wave)
        {
            return IsNight(wave) ? NightRangeMultiplier : 1f;
        }

        public static string TimeLabel(int wave)
        {
            return TimeOfDay(wave).ToString();
        }

        public static int ShadowAssassinWeight(int wave, int baseWeight)
        {
            // For a positive baseWeight, waves 6 and 10 return a fixed 10. Waves 12, 14 and 16
            // return 5 percent and the later listed waves 6 percent, rounded half up with a floor
            // of 1, using long math so large weights cannot overflow. For example, baseWeight 30
            // gives (150+50)/100 = 2 at wave 12, and 100 gives 5 at wave 12 and 6 at wave 18.
            if (baseWeight <= 0) return 0;
            switch (Math.Max(1, Math.Min(25, wave)))
            {
                case 6:
                case 10:
                    return 10;
                case 12:
                case 14:
                case 16:
                    return Math.Max(1, (int)((baseWeight * 5L + 50L) / 100L));
                case 18:
                case 20:
                case 22:
                case 24:
                case 25:
                    return Math.Max(1, (int)((baseWeight * 6L + 50L) / 100L));
                default:
                    return 0;
            }
        }
    }

    public sealed class WaveIntroduction
    {
        public const float Duration = 5.5f;
        private bool connected;
        private bool combat;
        public int Wave { get; private set; }
        /// <summary>
        /// -100 is the idle value. It is restored whenever started is false or the phase leaves
        /// Combat.
        /// </summary>
        public float Began { get; private set; } = -100f;

        /// <summary>
        /// Returns true on the call that enters Combat: the first observation after a reset, a
        /// switch from another phase, or a new wave number while still in combat. For example,
        /// Combat at wave 3 returns true, an identical second call returns false, a Council call
        /// clears Began, and Combat at wave 3 again returns true.
        /// </summary>
        public bool Observe(bool started, int wave, Phase phase, float now)
        {
            if (!started)
            {
                connected = false;
                combat = false;
                Wave = 0;
                Began = -100f;
                return false;
            }
            bool inCombat = phase == Phase.Combat;
            bool entered = inCombat && (!connected || !combat || Wave != wave);
            connected = true;
            combat = inCombat;
            if (entered)
            {
                Wave = wave;
                Began = now;
            }
            // Leaving combat clears Began but keeps Wave.
            if (!inCombat) Began = -100f;
            return entered;
        }
    }
}
