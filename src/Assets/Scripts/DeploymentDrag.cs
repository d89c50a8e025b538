using UnityEngine;

namespace Pritanor
{
    // Dragging a deployed squad to a new post: a press starts it, it counts as a move only once the pointer
    // has travelled the caller's pixel threshold, and the release hands back the squad to move (or -1).
    public sealed class DeploymentDrag
    {
        Vector2 start;

        public bool Active { get; private set; }
        public bool HasMoved { get; private set; }
        public int SquadId { get; private set; } = -1;

        public void Begin(int squadId, Vector3 mouseScreenPosition)
        {
            Active = true; HasMoved = false; SquadId = squadId;
            start = mouseScreenPosition;
        }

        public void Move(Vector3 mouseScreenPosition, float thresholdPixels)
        {
            if (Active && !HasMoved && ((Vector2)mouseScreenPosition - start).sqrMagnitude >= thresholdPixels * thresholdPixels)
                HasMoved = true;
        }

        public int Release(bool dropAllowed)
        {
            int squad = Active && HasMoved && dropAllowed ? SquadId : -1;
            Cancel();
            return squad;
        }

        public void Cancel()
        {
            Active = HasMoved = false; SquadId = -1;
        }
    }
}
