/*
 * Picks a landing point for a short-range teleport of a capsule-shaped body whose bottom sits at
 * the given feet position. Find casts the aim against world and target layers to get an anchor.
 * When aiming upward, it drops rays at up to seven points beyond that anchor and takes the first
 * walkable surface that is in range, supported under its rim, free of overlap, and reachable by a
 * direct sweep or by rising over the obstruction. Otherwise it sweeps the capsule toward the
 * anchor and steps back toward the feet in twentieths until the capsule fits.
 */
using UnityEngine;

namespace Diavolo
{
    // Finds where a short-range skip may place the player's capsule. Upward aims
    // probe several points ahead for a walkable surface that can be reached either
    // directly or over an obstruction. Otherwise the straight approach is swept and
    // stepped back until the capsule fits.
    public static class SkipPlacementGeometry
    {
        /// <summary>
        /// Returns false, with destination left at feet, when nothing fits. The world mask is used
        /// for floors and sweeps, while targets only widens the first aim raycast, so aiming at an
        /// enemy anchors on it.
        /// </summary>
        public static bool Find(Vector3 feet, Ray aim, float range, float radius, float height, int world, int targets, out Vector3 destination)
        {
            destination = feet;
            // Normalising keeps GetPoint(range) exactly range units away even when the caller's
            // direction is not unit length.
            aim.direction = aim.direction.normalized;
            bool hit = Physics.Raycast(aim, out RaycastHit centre, range, world | targets, QueryTriggerInteraction.Ignore);
            Vector3 anchor = hit ? centre.point : aim.GetPoint(range);
            Vector3 flat = Vector3.ProjectOnPlane(aim.direction, Vector3.up).normalized;
            // A y component above 0.08 counts as aiming up; only then are six probes beyond the
            // anchor tried, otherwise the anchor alone.
            bool upward = aim.direction.y > 0.08f;
            for (int i = 0; i < (upward ? 7 : 1); i++)
            {
                // Probe 0 sits on the anchor, and later probes step outward along the flat aim:
                // with radius 0.5 they lie 1.5, 4.5, 7.5 … 16.5 units past it.
                float offset = i == 0 ? 0f : radius + 1f + (i - 1) * 3f;
                Vector3 probe = anchor + flat * offset;
                // The downward ray starts 32 above the higher of feet and anchor when aiming up (3
                // otherwise), but never more than range above the feet.
                probe.y = Mathf.Min(feet.y + range, Mathf.Max(feet.y, anchor.y) + (upward ? 32f : 3f));
                // The ray reaches down to the higher of 24 below the feet and 48 (or 24) below the
                // anchor; a non-positive length skips the probe.
                float depth = probe.y - Mathf.Max(feet.y - 24f, anchor.y - (upward ? 48f : 24f));
                if (depth <= 0f || !Physics.Raycast(probe, Vector3.down, out RaycastHit surface, depth, world, QueryTriggerInteraction.Ignore) || surface.normal.y < 0.6f)
                    continue;

                // The slight lift keeps the overlap and sweep checks from counting the floor
                // itself.
                Vector3 landing = surface.point + Vector3.up * 0.08f;
                // Landings must lie between 0.5 and range from the feet; the over-the-top route is
                // tried only for upward aims that land at least half a unit higher.
                if ((landing - feet).sqrMagnitude <= range * range && (landing - feet).sqrMagnitude >= 0.25f && Supported(landing, radius, world) && Free(landing, radius, height, world)
                    && (Clear(feet, landing, radius, height, world) || (upward && landing.y > feet.y + 0.5f && OverTop(feet, landing, radius, height, world))))
                {
                    destination = landing;
                    return true;
                }
            }

            // Aims half a height below the anchor and, on a hit, pushes radius plus 0.2 out along
            // the surface normal.
            Vector3 target = anchor - Vector3.up * (height * 0.5f) + (hit ? centre.normal * (radius + 0.2f) : Vector3.zero);
            Vector3 desired = Vector3.ClampMagnitude(target - feet, range);
            if (desired.sqrMagnitude < 0.01f) return false;

            // Sweep the capsule along the straight approach and stop short of the
            // first obstruction.
            Capsule(feet, radius, height, out Vector3 bottom, out Vector3 top);
            // Stops 0.15 short of the first obstruction so the end position is not touching it.
            if (Physics.CapsuleCast(bottom, top, radius * 0.97f, desired.normalized, out RaycastHit blocked, desired.magnitude, world, QueryTriggerInteraction.Ignore))
                desired = desired.normalized * Mathf.Max(0f, blocked.distance - 0.15f);

            Vector3 approach = feet + desired;
            for (int i = 0; i < 20; i++)
            {
                // With an approach 10 units out, candidates fall at 10, 9.5, 9 and so on toward
                // the feet.
                Vector3 candidate = Vector3.Lerp(approach, feet, i / 20f);
                // Once the candidate is within 0.5 of the feet, the skip is abandoned.
                if ((candidate - feet).sqrMagnitude < 0.25f) return false;
                if (Free(candidate, radius, height, world))
                {
                    destination = candidate;
                    return true;
                }
            }
            return false;
        }

        // The centre and four points around the rim must each land on a walkable
        // normal just below the feet.
        private static bool Supported(Vector3 feet, float radius, int world)
        {
            // Ring 0 is the centre; rings 1 to 4 sit at 0°, 90°, 180° and 270°, at 0.85 of the
            // radius.
            for (int ring = 0; ring < 5; ring++)
            {
                Vector3 offset = ring == 0 ? Vector3.zero : new Vector3(Mathf.Cos((ring - 1) * Mathf.PI * 0.5f), 0f, Mathf.Sin((ring - 1) * Mathf.PI * 0.5f)) * radius * 0.85f;
                // Each ray starts 0.4 above the point and reaches 1.2 down, so the floor must lie
                // no more than 0.8 below the feet.
                if (!Physics.Raycast(feet + offset + Vector3.up * 0.4f, Vector3.down, out RaycastHit floor, 1.2f, world, QueryTriggerInteraction.Ignore) || floor.normal.y < 0.6f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Bottom and top are the centres of the end spheres, so the capsule spans from feet to
        /// feet plus height.
        /// </summary>
        private static void Capsule(Vector3 feet, float radius, float height, out Vector3 bottom, out Vector3 top)
        {
            bottom = feet + Vector3.up * radius;
            top = feet + Vector3.up * (height - radius);
        }

        private static bool Free(Vector3 feet, float radius, float height, int world)
        {
            Capsule(feet, radius, height, out Vector3 bottom, out Vector3 top);
            // The 0.97 radius keeps resting contacts from counting as overlap.
            return !Physics.CheckCapsule(bottom, top, radius * 0.97f, world, QueryTriggerInteraction.Ignore);
        }

        private static bool Clear(Vector3 from, Vector3 to, float radius, float height, int world)
        {
            Vector3 direction = to - from;
            // A zero-length move counts as clear.
            if (direction.sqrMagnitude < 0.0001f) return true;
            Capsule(from, radius, height, out Vector3 bottom, out Vector3 top);
            return !Physics.CapsuleCast(bottom, top, radius * 0.97f, direction.normalized, direction.magnitude, world, QueryTriggerInteraction.Ignore);
        }

        // An obstruction may block the direct path while the body can still pass
        // over it: sweep up, across and back down.
        private static bool OverTop(Vector3 from, Vector3 to, float radius, float height, int world)
        {
            // The raised path runs radius plus one unit above the higher endpoint.
            float ceiling = Mathf.Max(from.y, to.y) + radius + 1f;
            Vector3 raisedFrom = new Vector3(from.x, ceiling, from.z);
            Vector3 raisedTo = new Vector3(to.x, ceiling, to.z);
            return Clear(from, raisedFrom, radius, height, world)
                && Clear(raisedFrom, raisedTo, radius, height, world)
                && Clear(raisedTo, to, radius, height, world);
        }
    }
}
