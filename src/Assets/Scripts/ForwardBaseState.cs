/*
 * Holds per-outpost data in ForwardOutpostState, which derives a build stage and whether it can be
 * targeted. ForwardBaseNotice lists the outposts that unlock in the current planning wave.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed class ForwardBaseNotice
    {
        readonly List<ForwardOutpostState> unlocked = new List<ForwardOutpostState>(2);
        public int Wave { get; private set; }
        public IReadOnlyList<ForwardOutpostState> Unlocked => unlocked;
        /// <summary>
        /// Resets when the game is not started or the wave goes backwards. It rebuilds the list
        /// only while planning a new wave, so after Dismiss the same wave's calls leave the list
        /// empty. At wave 3 planning it collects the sites with UnlockWave 3.
        /// </summary>
        public void Observe(bool started, int wave, bool planning, ForwardOutpostState[] sites)
        {
            if (!started) { Reset(); return; }
            if (wave < Wave) Reset();
            if (!planning || wave == Wave || sites == null) return;
            Wave = wave; unlocked.Clear();
            foreach (ForwardOutpostState site in sites) if (site != null && site.UnlockWave == wave) unlocked.Add(site);
        }
        public bool Contains(int id) { foreach (ForwardOutpostState site in unlocked) if (site.Id == id) return true; return false; }
        public void Dismiss() => unlocked.Clear();
        void Reset() { Wave = 0; unlocked.Clear(); }
    }

    [Serializable]
    public sealed class ForwardOutpostState
    {
        public int Id, UnlockWave, Gold, Xp, GuardingSquads, DistinctTypes, DestroyedWave,
            Kills, UpgradeLevel;
        public string Name;
        public Vector3 Position;
        public float SecureProgress, BuildProgress, Health, MaxHealth, AttackCooldown, AttackUntil, AttackFacing,
            DamageDealt, CannonCooldown, CannonAttackUntil, CannonFacing, LastDamagedAt = -100f;
        public int CannonTargetId = -1, CannonCommander = -1;
        public GarrisonCannonOrderKind CannonOrder;
        public Vector3 CannonOrderPoint;
        public bool Engaged, Contested, Secured, Built, Destroyed;
        /// <summary>
        /// Destroyed gives 0 and Built gives 3. Otherwise BuildProgress of 13.5 or more gives 2,
        /// any progress above 0 gives 1, and none gives 0.
        /// </summary>
        public int BuildStage => Destroyed ? 0 : !Built ? BuildProgress >= 13.5f ? 2 : BuildProgress > 0f ? 1 : 0 : 3;
        /// <summary>
        /// Requires some build progress and remaining health, besides not being destroyed.
        /// </summary>
        public bool Targetable => !Destroyed && BuildProgress > 0f && Health > 0f;
    }
}
