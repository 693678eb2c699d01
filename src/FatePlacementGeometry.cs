/*
 * Decides where a character can stand and whether it can walk there. Ground snaps a point to
 * walkable floor, Fits checks clearance and footing around it, and Connected steps along a path
 * using both plus a swept capsule. All queries ignore triggers.
 */
using UnityEngine;

namespace Diavolo {
public static class FatePlacementGeometry {
  public static bool Ground(Vector3 nearFeet, float above, float below,
                            int mask, out Vector3 foot) {
    foot = nearFeet;
    if (!Physics.Raycast(nearFeet + Vector3.up * above, Vector3.down, out RaycastHit hit,
                         above + below, mask, QueryTriggerInteraction.Ignore) ||
        hit.normal.y < .72f) return false;
    foot = hit.point + Vector3.up * .04f;
    return true;
  }
  public static bool Fits(Vector3 foot, float radius, float height, int mask) {
    radius = Mathf.Max(.2f, radius); height = Mathf.Max(radius * 2f, height);
    if (Physics.CheckCapsule(foot + Vector3.up * radius, foot + Vector3.up * (height - radius),
                             radius * .92f, mask, QueryTriggerInteraction.Ignore)) return false;
    // Eight probes at 45° steps on 90% of the radius must each find ground within 0.65 of the foot
    // height.
    for (int i = 0; i < 8; i++) {
      float a = i * Mathf.PI * .25f;
      Vector3 sample = foot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * .9f;
      if (!Ground(sample, .65f, .8f, mask, out Vector3 ground) ||
          Mathf.Abs(ground.y - foot.y) > .65f) return false;
    }
    return true;
  }
  public static bool Connected(Vector3 from, Vector3 to, float radius,
                               float height, int mask) {
    // Takes about one sample per metre, so 3.4 m gives 4 steps; each step may rise or drop at most
    // 1, and the walk must end within 0.2 of the target.
    int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to)));
    Vector3 prev = from;
    for (int i = 1; i <= steps; i++) {
      if (!Ground(Vector3.Lerp(from, to, i / (float)steps), 1.25f,
                  1.25f, mask, out Vector3 point) ||
          Mathf.Abs(point.y - prev.y) > 1f) return false;
      if (!Fits(point, radius, height, mask)) return false;
      Vector3 d = point - prev;
      if (d.sqrMagnitude > 0.0001f &&
          Physics.CapsuleCast(prev + Vector3.up * (radius + .15f),
                              prev + Vector3.up * (Mathf.Max(height, radius * 2f) -
                                                    radius + .15f),
                              radius * .9f, d.normalized, d.magnitude, mask,
                              QueryTriggerInteraction.Ignore)) return false;
      prev = point;
    }
    return Vector3.Distance(prev, to) < .2f;
  }
}
}
