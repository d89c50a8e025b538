/*
 * Picks a defender's recovery duration: scout brigades get their own constant, while any other
 * squad, or a null defender, gets the rally time.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        public static float RecoverySeconds(DefenderState d)
        {
            return d != null && d.Squad.Kind == UnitKind.ScoutBrigade ? ScoutRecoverySeconds : RallySeconds;
        }
    }
}
