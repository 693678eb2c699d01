/*
 * Two-bone arm helpers that work inside a space that may be scaled. VisualPosition maps a bone's
 * world position outward by the space's x scale, and Arm maps its target back by the inverse
 * before solving a two-bone reach, so both use the same scaled frame. Arm rotates the hand's
 * grandparent and parent in place, and it changes nothing when a bone is missing or any length is
 * near zero.
 */
namespace Diavolo
{
    public static class CrimsonPose
    {
        public static UnityEngine.Vector3 VisualPosition(UnityEngine.Transform space, UnityEngine.Transform bone)
        {
            // The offset from the space origin is multiplied by the absolute x scale. For example,
            // a space at the origin with scale 2 and a bone at (1,0,0) gives (2,0,0). With no
            // space, the raw bone position is returned.
            return !space ? bone.position : space.position + (bone.position - space.position) * UnityEngine.Mathf.Abs(space.lossyScale.x);
        }

        public static void Arm(UnityEngine.Transform hand, UnityEngine.Transform space, UnityEngine.Vector3 target, UnityEngine.Vector3 bend)
        {
            if (!hand || !hand.parent || !hand.parent.parent) return;
            var lower = hand.parent; var upper = lower.parent;
            // This is the inverse of VisualPosition, dividing where it multiplies. The .0001 floor
            // keeps a zero scale from dividing by zero.
            if (space) target = space.position + (target - space.position) / UnityEngine.Mathf.Max(.0001f, UnityEngine.Mathf.Abs(space.lossyScale.x));
            var shoulder = upper.position; var offset = target - shoulder;
            float upperLength = UnityEngine.Vector3.Distance(shoulder, lower.position), lowerLength = UnityEngine.Vector3.Distance(lower.position, hand.position);
            if (upperLength < .00001f || lowerLength < .00001f || offset.sqrMagnitude < .00001f) return;
            // Clamping into the open range between the length difference and the length sum keeps
            // the triangle solvable. An out-of-reach target therefore gives a straight arm
            // pointing at it.
            float distance = UnityEngine.Mathf.Clamp(offset.magnitude, UnityEngine.Mathf.Abs(upperLength - lowerLength) + .00001f, upperLength + lowerLength - .00001f);
            var axis = offset.normalized;
            // Law of cosines gives the elbow's foot along the shoulder-to-target axis. With
            // lengths 3 and 4 and distance 5: (9-16+25)/10 = 1.8, and the elbow's height off the
            // axis is sqrt(9-3.24) = 2.4.
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            var plane = UnityEngine.Vector3.ProjectOnPlane(bend, axis);
            // The bend hint, projected off the axis, picks the side the elbow goes to. When the
            // hint is nearly parallel to the axis, axis×up is used instead.
            var direction = plane.sqrMagnitude < .01f ? UnityEngine.Vector3.Cross(axis, UnityEngine.Vector3.up).normalized : plane.normalized;
            var elbow = shoulder + axis * along + direction * UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0, upperLength * upperLength - along * along));
            // The upper bone is rotated first, so the lower and hand positions read next have
            // already moved with it.
            upper.rotation = UnityEngine.Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation;
            // The forearm aims at the clamped reach point, not at the raw target.
            lower.rotation = UnityEngine.Quaternion.FromToRotation(hand.position - lower.position, shoulder + axis * distance - lower.position) * lower.rotation;
        }
    }
}
