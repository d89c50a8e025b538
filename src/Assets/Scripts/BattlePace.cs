/*
 * Clamps a battle speed into the 1–4 range, steps it through fixed speeds, and formats it as a
 * multiple of the default speed.
 */
using System;
using System.Globalization;

namespace Pritanor
{
    // Battle tempo steps. Labels are shown relative to the default pace.
    public static class BattlePace
    {
        public const float Default = 2f;
        public const float Minimum = 1f;
        public const float Maximum = 4f;

        public static float Normalize(float speed)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed))
                return Default;
            return Math.Max(Minimum, Math.Min(Maximum, speed));
        }

        /// <summary>
        /// Steps 2, 3, 4, then wraps to 1; any speed below 2 steps to the default.
        /// </summary>
        public static float Next(float speed)
        {
            if (speed < 2f) return Default;
            if (speed < 3f) return 3f;
            if (speed < 4f) return 4f;
            return Minimum;
        }

        public static string Label(float speed)
        {
            // Speed 3 reads "1.5×" and 1 reads "0.5×".
            return (Normalize(speed) / Default).ToString("0.#", CultureInfo.InvariantCulture) + "×";
        }
    }
}
