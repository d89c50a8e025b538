/*
 * Serializable value type holding one squad order; Active is true for every Kind other than None.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    [Serializable]
    public struct CombatSquadOrder
    {
        public CombatOrderKind Kind;
        public Vector3 Destination;
        public int TargetId;
        public int Revision;
        public float IssuedAt;
        public float ExpiresAt;
        public bool Active => Kind != CombatOrderKind.None;
    }
}
