/*
 * Serializable session message that carries fields for several message kinds. Protocol defaults to
 * CurrentProtocol, so each new message is stamped with version 23 unless it is overwritten.
 */
using System;

namespace Pritanor
{
    [Serializable]
    public sealed class SessionMessage
    {
        public int Protocol = CurrentProtocol;
        public string Type;
        public string Name;
        public string Command;
        public string Message;
        public int Slot;
        public int A;
        public int B;
        public int Sequence;
        public const int CurrentProtocol = 23;
        public bool Started;
        public bool Paused;
        public bool BarrierBroken;
        public bool TrainingLeveledUp;
        public bool DebugSession;
        public int DebugRevision;
        public float Speed;
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Defaults to -1 until a ping revision is assigned.
        /// </summary>
        public int PingRevision = -1;
        public CouncilSnapshot Council;
        public BattleSnapshot Battle;
        public BattlePingState[] Pings;
    }
}
