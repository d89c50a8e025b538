/*
 * Animates the commander XP bar by turning level, XP and reinforcements into one cumulative XP
 * total. Observe is called with each new state; it either snaps to the new total or eases toward
 * it, and it sets pulse and level-flash timers. Shown and Bar then read that animated total at a
 * given time, and Bar turns it back into a level and a partial bar.
 */
using UnityEngine;

namespace Pritanor
{
    /// <summary>Transient UI animator for the commander XP bar.</summary>
    public sealed class CommanderXpFeedback
    {
        public const float Duration = 0.65f;
        /// <summary>
        /// An owner of -1 means no commander is being tracked; the other fields hold the last
        /// observed state.
        /// </summary>
        int owner = -1;
        int wave;
        int knownLevel = 1;
        int knownReinforcements;
        float from, target, started;
        float pulseUntil, levelUntil;

        /// <summary>
        /// Pulse timers are set to now + 0.85, so the pulse starts at 1 and fades linearly to 0.
        /// </summary>
        public float Pulse(float now) { return Mathf.Clamp01((pulseUntil - now) / 0.85f); }
        public bool LevelFlash(float now) { return now < levelUntil; }

        public float Shown(float now)
        {
            return Mathf.Lerp(from, target, Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((now - started) / Duration)));
        }

        public static float Total(int level, int xp, int reinforcements = 0)
        {
            float total = 0f;
            // Level 3 sums the requirements of levels 1 and 2; any level above 9 counts as 9.
            for (int l = 1; l < Mathf.Clamp(level, 1, 9); l++) total += CouncilModel.XpRequirement(l);
            for (int r = 0; r < reinforcements; r++) total += CouncilModel.ReinforcementXp(r);
            return total + Mathf.Max(0, xp);
        }

        /// <summary>Returns true only for a genuine upward level-up.</summary>
        public bool Observe(int nextOwner, int nextWave, int level, int xp,
            float now, bool purchased = false, int reinforcements = 0)
        {
            if (nextOwner < 0)
            {
                // No commander yet: clear pulses so none carry over to the
                // next commander.
                owner = -1; pulseUntil = levelUntil = 0f; return false;
            }
            float next = Total(level, xp, reinforcements);
            // A different commander, an earlier wave or a smaller total snaps the bar instead of
            // animating it backward.
            bool reset = owner != nextOwner || nextWave < wave || next < target;
            bool leveled = !reset && (level > knownLevel ||
                                      reinforcements > knownReinforcements);
            // Backdating the start by Duration makes Shown return the new total at once.
            if (reset) { from = target = next; started = now - Duration; pulseUntil = levelUntil = 0f; }
            else if (next > target)
            {
                // Starting from the currently shown value keeps an interrupted animation from
                // jumping.
                from = Shown(now); target = next; started = now;
                pulseUntil = now + Duration + 0.20f;
                if (leveled) levelUntil = now + Duration + 0.40f;
            }
            if (purchased) pulseUntil = now + Duration + 0.20f; // Never silent.
            owner = nextOwner;
            wave = nextWave; knownLevel = level; knownReinforcements = reinforcements;
            return leveled;
        }

        public void Bar(float now, out int level, out float xp,
            out int needed, out float fraction)
        {
            int ignored;
            Bar(now, out level, out xp, out needed, out fraction, out ignored);
        }

        public void Bar(float now, out int level, out float xp,
            out int needed, out float fraction, out int reinforcements)
        {
            xp = Shown(now); level = 1; reinforcements = 0;
            // Subtracts each level's requirement in turn; reinforcements count only at level 9 and
            // stop at 12.
            while (level < 9 && xp >= CouncilModel.XpRequirement(level))
            { xp -= CouncilModel.XpRequirement(level); level++; }
            while (level == 9 && reinforcements < 12 &&
                   xp >= CouncilModel.ReinforcementXp(reinforcements))
            { xp -= CouncilModel.ReinforcementXp(reinforcements); reinforcements++; }
            needed = level < 9 ? CouncilModel.XpRequirement(level)
                               : CouncilModel.ReinforcementXp(reinforcements);
            // A zero requirement shows the bar as full instead of dividing by zero.
            fraction = needed == 0 ? 1f : Mathf.Clamp01(xp / needed);
        }
    }
}
