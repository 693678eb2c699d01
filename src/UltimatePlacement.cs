/*
 * Finds standable ground for two characters a set distance apart along the given forward
 * direction, plus three floor points near the victim. Ground drops a ray onto world geometry,
 * rejects steep surfaces and checks a capsule of the body's height for overlap. Find tries
 * seventeen owner positions and runs Ground for both bodies. It keeps the first candidate whose
 * feet are level, in line of sight and beside three flat floor samples.
 */
using UnityEngine;
using RoR2;

namespace Diavolo
{
    public struct FateMark
    {
        public CharacterBody Body;
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public static class UltimatePlacement
    {
        /// <summary>
        /// Returns false on no hit, steep ground or a blocked capsule. When no flat ground is hit,
        /// root and foot stay at the probe.
        /// </summary>
        public static bool Ground(CharacterBody body, Vector3 probe, out Vector3 root, out Vector3 foot)
        {
            root = probe;
            foot = probe;
            var collider = body.GetComponent<Collider>();
            var offset = FateGrounding.RootOffset(body);
            // The ray starts 8 units above the probe, so ground a little above it is still found.
            // A normal y below 0.7 means a slope steeper than about 45.6°.
            if (!Physics.Raycast(probe + Vector3.up * 8f, Vector3.down, out var hit,
                1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) return false;
            // Lifting the foot 0.03 puts the capsule's bottom just above the surface it stands on.
            // The root then sits FateGrounding.RootOffset above the foot.
            foot = hit.point + Vector3.up * 0.03f;
            root = foot + Vector3.up * offset;
            // For collider extents of 0.5 and 0.4 with height 2, the capsule spans foot+0.4 to
            // foot+1.6 with radius 0.376. The 0.94 factor stops a shape that merely touches a wall
            // from counting as blocked.
            var sampleRadius = collider ? Mathf.Max(0.2f, Mathf.Min(collider.bounds.extents.x, collider.bounds.extents.z)) : Mathf.Max(0.3f, body.radius);
            var capsuleHeight = Mathf.Max(sampleRadius * 2f, Height(body));
            return !Physics.CheckCapsule(foot + Vector3.up * sampleRadius,
                foot + Vector3.up * (capsuleHeight - sampleRadius), sampleRadius * 0.94f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        public static bool Find(CharacterBody owner, CharacterBody target, Vector3 forward,
            out Vector3 ownerRoot, out Vector3 victimRoot, out Vector3[] spikes)
        {
            ownerRoot = owner.transform.position;
            victimRoot = target.transform.position;
            spikes = null;
            var spikeSpacing = Mathf.Max(0.8f, target.radius * 2f);
            var ownerHalf = owner.radius;
            var victimHalf = target.radius;
            // Step 0 tests the owner's own spot, steps 1 to 8 ring it at 4 units every 45°, and
            // steps 9 to 16 ring it at 8 units. Step 3 rotates forward by 90° to 4 units along +x.
            for (var step = 0; step < 17; step++)
            {
                var direction = step == 0 ? Vector3.zero : Quaternion.Euler(0f, (step - 1) * 45f, 0f) * Vector3.forward * (step <= 8 ? 4f : 8f);
                if (!Ground(owner, owner.transform.position + direction, out var ownerCandidate, out var ownerFoot)) continue;
                // The victim is placed back along forward from the owner's foot. Radii of 1 and
                // 1.5 put it 5 units away.
                if (!Ground(target, ownerFoot - forward * (ownerHalf + victimHalf + 2.5f), out var victimCandidate, out var victimFoot)) continue;
                if (Mathf.Abs(ownerFoot.y - victimFoot.y) > 2f) continue;
                var ownerTorso = ownerFoot + Vector3.up;
                var victimTorso = victimFoot + Vector3.up;
                // Sight is tested between points one unit above each foot.
                if (Physics.Linecast(ownerTorso, victimTorso, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                var candidate = new Vector3[3]; var clear = true;
                for (var i = 0; i < 3; i++)
                {
                    // The samples sit at -1, 0 and +1 times 0.28 spacing along forward. A victim
                    // radius of 1 gives spacing 2, so the offsets are ±0.56. Each sample must land
                    // on flat floor within 0.6 of the victim's foot height.
                    var floor = victimFoot + forward * ((i - 1) * spikeSpacing * 0.28f);
                    if (!Physics.Raycast(floor + Vector3.up * 2f, Vector3.down, out var hit, 4f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f || Mathf.Abs(hit.point.y - victimFoot.y) > 0.6f)
                    { clear = false; break; }
                    candidate[i] = hit.point;
                }
                if (!clear) continue;
                // The outputs change only on success. A failed search leaves the current positions
                // and null spikes.
                ownerRoot = ownerCandidate; victimRoot = victimCandidate; spikes = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the collider's height, or twice the radius without a collider, and never returns
        /// less than 1.
        /// </summary>
        public static float Height(CharacterBody body)
        {
            var collider = body.GetComponent<Collider>();
            return collider ? Mathf.Max(1f, collider.bounds.size.y) : Mathf.Max(1f, body.radius * 2f);
        }
    }
}
