/*
 * Measures characters for placement: a name-based test for flying bodies, the vertical distance
 * from a body's transform origin down to its lowest collision point, and a radius and height for
 * clearance checks. Each measure reads the motor's capsule first and falls back to rougher
 * sources.
 */
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace Diavolo {
public static class FateGrounding {
  public static bool IsFlyer(CharacterBody body) {
    // Matches by lowercase substring of the object name, so any name that contains one of the
    // markers counts.
    string n = body.name.ToLowerInvariant();
    string[] markers = { "vagrant", "wisp", "jellyfish", "roboball", "flyingvermin",
      "soluswing", "vulture", "greaterconstruct", "minorconstruct", "flyinglunar",
      "solusprobe", "drone" };
    foreach (string marker in markers) if (n.Contains(marker)) return true;
    return false;
  }
  public static float RootOffset(CharacterBody body) {
    CapsuleCollider c = body.characterMotor && body.characterMotor.Motor
      ? body.characterMotor.Motor.Capsule : body.GetComponent<CapsuleCollider>();
    if (c) {
      Vector3 scale = c.transform.lossyScale;
      // Half height uses the scale along the capsule's axis, and the radius uses the larger of the
      // other two scales; tilt is how vertical that axis is. An upright capsule of height 2 and
      // radius 0.5 at unit scale reaches 0.5·1 + 0.5 = 1 below its centre, while a lying one
      // reaches just the radius.
      float scaledHeight = c.height * 0.5f *
        Mathf.Abs(c.direction == 0 ? scale.x : c.direction == 2 ? scale.z : scale.y);
      Vector3 axis = c.direction == 0 ? c.transform.right :
        c.direction == 2 ? c.transform.forward : c.transform.up;
      float scaledRadius = c.radius * (c.direction == 0
        ? Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))
        : c.direction == 2 ? Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y))
        : Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
      float tilt = Mathf.Abs(axis.y), tiltedHalfHeight = tilt *
        Mathf.Max(0f, scaledHeight - scaledRadius) + scaledRadius;
      return body.transform.position.y -
             (c.transform.TransformPoint(c.center).y - tiltedHalfHeight);
    }
    if (body.characterMotor)
      return body.characterMotor.capsuleHeight * .5f - body.characterMotor.capsuleYOffset;
    // The next fallbacks use a solid collider's bounds, then the lowest renderer bounds among
    // those taller than 0.1, then footPosition.
    var collider = body.GetComponent<Collider>();
    if (collider && collider.enabled && !collider.isTrigger)
      return body.transform.position.y - collider.bounds.min.y;
    if (body.modelLocator && body.modelLocator.modelTransform) {
      var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
      float lowest = float.PositiveInfinity;
      if (model) foreach (var info in model.baseRendererInfos) {
        if (!info.renderer) continue;
        var bounds = info.renderer.bounds;
        if (bounds.size.y > .1f) lowest = Mathf.Min(lowest, bounds.min.y);
      }
      if (!float.IsInfinity(lowest)) return body.transform.position.y - lowest;
    }
    return body.transform.position.y - body.footPosition.y;
  }
  public static void Dimensions(CharacterBody body, out float radius, out float height) {
    CapsuleCollider c = body.characterMotor && body.characterMotor.Motor
      ? body.characterMotor.Motor.Capsule : body.GetComponent<CapsuleCollider>();
    // Body radius and a 2-unit height stand only until a capsule is found; its scaled size then
    // replaces them, floored at 0.2 and at twice the radius.
    radius = Mathf.Max(.35f, body.radius);
    height = Mathf.Max(2f, radius * 2f);
    if (c) {
      Vector3 s = c.transform.lossyScale;
      radius = Mathf.Max(.2f, c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)));
      height = Mathf.Max(radius * 2f, c.height * Mathf.Abs(s.y));
    }
  }
}
}
