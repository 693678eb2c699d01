/*
 * Finds where a body can skip to along an aim ray within Range units. It passes the body's scaled
 * capsule footprint to SkipPlacementGeometry.Find and converts the point it returns back into a
 * transform position.
 */
namespace Diavolo
{
    public static class CursorSkip
    {
        public const float Range = 80f;
        public static bool Destination(RoR2.CharacterBody body, UnityEngine.Ray aim, out UnityEngine.Vector3 destination)
        {
            // On failure, destination stays at the current position.
            destination = body.transform.position;
            var motor = body.characterMotor;
            var capsule = motor && motor.Motor ? motor.Motor.Capsule : body.GetComponent<UnityEngine.CapsuleCollider>();
            // The radius scales with the larger of the two horizontal scales. Without a capsule it
            // falls back to body.radius, with a floor of .3.
            float radius = capsule ? capsule.radius * UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(capsule.transform.lossyScale.x), UnityEngine.Mathf.Abs(capsule.transform.lossyScale.z)) : UnityEngine.Mathf.Max(.3f, body.radius);
            float height = capsule ? UnityEngine.Mathf.Max(radius * 2f, capsule.height * UnityEngine.Mathf.Abs(capsule.transform.lossyScale.y)) : radius * 2f + 1f;
            var centre = capsule ? capsule.transform.TransformPoint(capsule.center) : body.corePosition;
            // This is the offset from the transform to the capsule's bottom centre. Find receives
            // that bottom point rather than the transform, so its result is shifted back by the
            // same offset.
            var centreOffset = centre - UnityEngine.Vector3.up * height * .5f - body.transform.position;
            if (!SkipPlacementGeometry.Find(body.transform.position + centreOffset, aim, Range, radius, height, RoR2.LayerIndex.world.mask, RoR2.LayerIndex.entityPrecise.mask, out var point)) return false;
            destination = point - centreOffset;
            return true;
        }
    }
}
