using UnityEngine;

namespace Pritanor
{
    public static class CommanderCameraBounds
    {
        public static readonly Vector3 Offset = new Vector3(22f, 65f, 80f);
        public static readonly Quaternion Rotation = Quaternion.LookRotation(-Offset);

        public const float MountainEdge = 252f;
        public const float MinimumZoom = 8f;
        public const float MaximumZoom = 80f;
        private const float FramingInset = 1f; // Keeps the view edge just inside the mountain edge.

        public static float GroundHalfWidth(float size, float aspect)
        {
            Vector3 right = Rotation * Vector3.right;
            Vector3 up = Rotation * Vector3.up;
            Vector3 forward = Rotation * Vector3.forward;
            // Slides the view's up axis along the view direction back onto the ground plane.
            // forward.y is nonzero because Offset has a positive y.
            Vector3 upGround = up - forward * (up.y / forward.y);
            // Horizontal offset from center is ground-x times size * aspect
            // plus the x component of the upward side's projected ground run.
            return size * (Mathf.Abs(right.x) *
                           Mathf.Max(0.01f, aspect) +
                           Mathf.Abs(upGround.x));
        }

        public static float ZoomLimit(float aspect)
        {
            // Half-width grows linearly with size, so size 1 gives the per-unit factor. Dividing
            // the edge minus the inset by it gives the widest zoom that still fits.
            float widthLimit = (MountainEdge - FramingInset) / GroundHalfWidth(1f, aspect);
            return Mathf.Min(MaximumZoom, widthLimit);
        }

        // Limit zoom to what this aspect can show inside the mountain edge,
        // then keep the focus far enough in that the view never crosses it.
        public static void Constrain(ref Vector3 focus, ref float size,
                                     float aspect)
        {
            float limit = ZoomLimit(aspect);
            // The lower bound drops below MinimumZoom when this aspect allows less than 8, so the
            // minimum never exceeds the maximum.
            size = Mathf.Clamp(size, Mathf.Min(MinimumZoom, limit), limit);
            // Zero when the view already spans the whole edge, which keeps the x range from
            // inverting.
            float maxX = Mathf.Max(0f,
                MountainEdge - FramingInset - GroundHalfWidth(size, aspect));
            focus.x = Mathf.Clamp(focus.x, -maxX, maxX);
            focus.z = Mathf.Clamp(focus.z, -265f, 180f);
            focus.y = 0f;
        }
    }
}
