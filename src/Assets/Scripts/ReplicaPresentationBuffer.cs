/*
 * Smooths unit positions and facings between battle snapshots. Receive keys each living enemy by
 * -Id-1 and each defender member by its own id. For each unit it starts a short blend from where
 * that unit is currently drawn to its new pose, then drops units missing from the snapshot.
 * Position and Facing sample that blend at a given time and return the fallback for unknown ids.
 * Elapsed runs the battle clock forward between snapshots, and a new wave or a clock that goes
 * backwards clears all poses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed class ReplicaPresentationBuffer
    {
        private struct Pose
        {
            public Vector3 From;
            public Vector3 To;
            public float FromFacing;
            public float ToFacing;
            public float Started;
            public float Duration;
        }

        /// <summary>
        /// Enemy keys are -Id-1, so enemy 0 becomes -1; an enemy with a non-negative id always gets
        /// a negative key.
        /// </summary>
        private readonly Dictionary<int, Pose> poses = new Dictionary<int, Pose>(6500);
        /// <summary>
        /// Holds the ids seen during the current Receive, so that units absent from the snapshot
        /// can be removed afterwards.
        /// </summary>
        private readonly HashSet<int> present = new HashSet<int>();
        private readonly List<int> removed = new List<int>();
        private float receivedAt, elapsed, speed = 1f;
        private bool running, paused;
        private int wave = -1;

        public int Count
        {
            get { return poses.Count; }
        }

        public void Reset()
        {
            poses.Clear();
            present.Clear();
            removed.Clear();
            wave = -1;
            running = false;
            elapsed = 0f;
        }

        public void Receive(BattleSnapshot snapshot, int nextWave, float now, float interval, float simulationSpeed, bool isPaused)
        {
            if (snapshot == null || !snapshot.Running)
            {
                Reset();
                if (snapshot != null) elapsed = snapshot.Elapsed;
                return;
            }
            // The 0.01 tolerance lets small clock jitter through. A new wave, or a snapshot older
            // than that, discards every pose so that no unit blends from stale data.
            if (nextWave != wave || snapshot.Elapsed < elapsed - 0.01f) Reset();
            wave = nextWave;
            elapsed = snapshot.Elapsed;
            receivedAt = now;
            speed = BattlePace.Normalize(simulationSpeed);
            paused = isPaused;
            running = true;
            present.Clear();
            // The blend length follows the send interval but stays between 0.08 and 0.3 seconds;
            // an interval of 0.5 gives 0.3.
            float duration = Mathf.Clamp(interval, 0.08f, 0.3f);
            if (snapshot.Enemies != null)
            {
                foreach (EnemyState enemy in snapshot.Enemies)
                {
                    if (enemy == null || !enemy.Alive) continue;
                    // The attack facing is used while an attack is still running. A channelling
                    // ShadowAssassin snaps to its new pose instead of sliding.
                    Add(-enemy.Id - 1, enemy.Position, enemy.AttackUntil > elapsed ? enemy.AttackFacing : enemy.Facing, now, duration,
                        enemy.Kind == EnemyKind.ShadowAssassin && enemy.ChannelUntil > elapsed);
                }
            }
            if (snapshot.Defenders != null)
            {
                foreach (DefenderState defender in snapshot.Defenders)
                {
                    if (defender == null || defender.Members == null) continue;
                    foreach (MemberCombatState member in defender.Members)
                        if (member != null) Add(member.Id, member.Position, member.Facing, now, duration, false);
                }
            }
            // Keys are gathered first because entries cannot be removed from the dictionary while
            // it is being enumerated.
            removed.Clear();
            foreach (KeyValuePair<int, Pose> entry in poses)
                if (!present.Contains(entry.Key)) removed.Add(entry.Key);
            foreach (int id in removed) poses.Remove(id);
        }

        private void Add(int id, Vector3 position, float facing, float now, float duration, bool teleporting)
        {
            present.Add(id);
            Vector3 from = position;
            float fromFacing = facing;
            if (poses.TryGetValue(id, out Pose old))
            {
                // The blend starts from the pose currently drawn, so a snapshot that arrives
                // mid-blend does not make the unit jump back.
                float alpha = Mathf.Clamp01((now - old.Started) / old.Duration);
                from = Vector3.Lerp(old.From, old.To, alpha);
                fromFacing = Mathf.LerpAngle(old.FromFacing, old.ToFacing, alpha);
                // A move of more than 14 units (196 is 14 squared) or a height change of more than
                // 4 snaps straight to the new pose.
                if (teleporting || (position - old.To).sqrMagnitude > 196f || Mathf.Abs(position.y - old.To.y) > 4f)
                {
                    from = position;
                    fromFacing = facing;
                }
            }
            poses[id] = new Pose { From = from, To = position, FromFacing = fromFacing, ToFacing = facing, Started = now, Duration = duration };
        }

        public Vector3 Position(int id, Vector3 fallback, float now)
        {
            return poses.TryGetValue(id, out Pose pose)
                ? Vector3.Lerp(pose.From, pose.To, Mathf.Clamp01((now - pose.Started) / pose.Duration))
                : fallback;
        }

        public float Facing(int id, float fallback, float now)
        {
            return poses.TryGetValue(id, out Pose pose)
                ? Mathf.LerpAngle(pose.FromFacing, pose.ToFacing, Mathf.Clamp01((now - pose.Started) / pose.Duration))
                : fallback;
        }

        public float Elapsed(float now)
        {
            // The clock runs on at the normalized speed for at most 0.35 seconds past the last
            // snapshot. With speed 2 and 0.5 seconds gone, it adds 0.7.
            return running && !paused ? elapsed + Mathf.Clamp(now - receivedAt, 0f, 0.35f) * speed : elapsed;
        }
    }
}
