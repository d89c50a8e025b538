using System; using System.Collections.Generic; using UnityEngine;
namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>Unit kinds whose physical arrows can lodge in shields and bodies.</summary>
        private static bool EmbeddableArrow(UnitKind kind)
        {
            return kind == UnitKind.Ranger || kind == UnitKind.WindrunnerSentinel || kind == UnitKind.Arbalest;
        }

        /// <summary>Finds the highest-star Phalanx whose active canopy covers this target.</summary>
        private EnemyState ShieldArrowCanopyBlocker(EnemyState target, UnitKind source,
            float reduction, bool physicalHit)
        {
            // Replicas never record impacts. Only physical hits with a positive reduction from an
            // arrow kind can be caught by a canopy.
            if (replica || !physicalHit || reduction <= 0f || !EmbeddableArrow(source))
                return null;
            EnemyState best = null;
            foreach (EnemyState e in canopyCandidates)
            {
                // A canopy covers targets within 3 units of height. Only a strictly higher star
                // replaces the current pick, so ties keep the first one found.
                if (!PhalanxCanopyActive(e, Elapsed) ||
                    Mathf.Abs(e.Position.y - target.Position.y) > 3f)
                    continue;
                if (best == null || e.Star > best.Star) best = e;
            }
            return best;
        }

        /// <summary>
        /// Records a blocked arrow. Direct shield blocks embed on the Phalanx itself;
        /// canopy blocks embed on the guarding Phalanx.
        /// </summary>
        private void RecordShieldArrowImpact(EnemyState target, UnitKind source,
            float incomingDamage, bool directShieldBlock, EnemyState canopyGuard,
            bool physicalHit = true)
        {
            // The arrow is treated as coming from one unit in front of the target.
            RecordArrowImpact(target, source, incomingDamage, directShieldBlock, canopyGuard, physicalHit,
                target != null ? target.Position + Quaternion.Euler(0f, target.Facing, 0f) * Vector3.forward : Vector3.zero);
        }

        /// <summary>
        /// Records a physical arrow that struck. Shield blocks stack on the Phalanx shield;
        /// other hits lodge up to two shafts in the body, facing the direction they came from.
        /// </summary>
        private void RecordArrowImpact(EnemyState target, UnitKind source,
            float incomingDamage, bool directShieldBlock, EnemyState canopyGuard,
            bool physicalHit, Vector3 arrowFrom)
        {
            if (replica || target == null || !target.Alive || !physicalHit ||
                incomingDamage <= 0f || !float.IsFinite(incomingDamage) || !EmbeddableArrow(source)) return;
            // A direct block on a non-Phalanx falls back to the canopy guard. If there is none,
            // the arrow is dropped rather than lodged in the body.
            EnemyState guard = directShieldBlock && target.Kind == EnemyKind.Phalanx ? target : canopyGuard;
            if (directShieldBlock || canopyGuard != null)
            {
                if (guard == null || guard.Kind != EnemyKind.Phalanx || !guard.Alive) return;
                // Shield stacks are capped at 8, and a negative count counts as zero.
                guard.EmbeddedArrowCount = Mathf.Min(8,
                    Mathf.Max(0, guard.EmbeddedArrowCount) + 1);
                guard.LastArrowEmbedAt = Elapsed;
                return;
            }
            int shafts = Mathf.Clamp(target.EmbeddedBodyArrowCount, 0, 2);
            // Once two shafts are lodged, further hits are ignored rather than replacing older
            // ones.
            if (shafts >= 2) return;
            Vector3 away = arrowFrom - target.Position; away.y = 0f;
            // Yaw is relative to facing, within -180..180. For example, facing 90 with the arrow
            // from +z gives -90.
            float yaw = away.sqrMagnitude > 0.0001f
                ? Mathf.DeltaAngle(target.Facing, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg)
                : 0f;
            if (shafts == 0) target.BodyArrowYaw0 = yaw; else target.BodyArrowYaw1 = yaw;
            target.EmbeddedBodyArrowCount = shafts + 1; target.LastBodyArrowEmbedAt = Elapsed;
        }

        /// <summary>Shield pose of a Phalanx corpse: attack recoil and whether the shield was held still.</summary>
        private Vector4 CorpseShieldMotion(EnemyState enemy)
        {
            if (enemy == null || enemy.Kind != EnemyKind.Phalanx) return Vector4.zero;
            bool still = enemy.EnemyShieldHealth > 0f && enemy.EnemyShieldUntil > Elapsed &&
                         enemy.StunnedUntil <= Elapsed && enemy.KnockbackVelocity.sqrMagnitude <= 0.05f;
            // Recoil fades over the last 0.6 s of an attack, so 0.3 s left gives 0.5.
            return new Vector4(0f,
                Mathf.Clamp01((enemy.AttackUntil - Elapsed) / 0.6f), 0f, still ? 3f : 1f);
        }
    }
}
