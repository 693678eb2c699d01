/*
 * Find first raycasts the aim against world and target layers to get an aimed point. It then
 * probes downward for ground, making one probe, or seven stepped further along an upward aim. A
 * ground candidate is accepted only if Supported and Free, and reachable by a straight capsule
 * sweep (Clear) or a path over the top (OverTop). Failing that, it sweeps the capsule toward the
 * aimed point and walks back toward the feet until a free spot appears. The helpers share one
 * capsule shape from Capsule, shrunk to 97% of the radius.
 */
using UnityEngine;

namespace Diavolo;

/// <summary>
/// Finds a Time Skip destination that the body's capsule can occupy,
/// preferring supported, walkable ground near the aimed point and falling
/// back to the furthest free spot along the aim.
/// </summary>
public static class SkipPlacementGeometry
{
	public static bool Find(
		Vector3 feet,
		Ray aim,
		float range,
		float radius,
		float height,
		int world,
		int targets,
		out Vector3 destination
	)
	{
		// A false result leaves destination at the starting feet.
		destination = feet;
		aim.direction = aim.direction.normalized;
		var hasHit = Physics.Raycast(aim, out var hit, range, world | targets, QueryTriggerInteraction.Ignore);
		var target = hasHit ? hit.point : aim.GetPoint(range);
		var horizontal = Vector3.ProjectOnPlane(aim.direction, Vector3.up).normalized;
		var upward = aim.direction.y > 0.08f;

		for (var offset = 0; offset < (upward ? 7 : 1); offset++)
		{
			// Probes move past the target along the aim's horizontal direction. With radius 0.5
			// the offsets are 0, 1.5, 4.5, 7.5 and so on.
			var setback = offset == 0 ? 0f : radius + 1f + (offset - 1) * 3f;
			var probe = target + horizontal * setback;
			// With feet.y 0, target.y 10, range 30 and an upward aim: min(30, 42) = 30.
			probe.y = Mathf.Min(
				feet.y + range,
				Mathf.Max(feet.y, target.y) + (upward ? 32f : 3f)
			);

			// Sample downward from above the aimed point for walkable ground.
			var above = probe.y - Mathf.Max(feet.y - 24f, target.y - (upward ? 48f : 24f));
			if (
				above <= 0f
				|| !Physics.Raycast(probe, Vector3.down, out var ground, above, world, QueryTriggerInteraction.Ignore)
				|| ground.normal.y < 0.6f
			)
				continue;

			var candidate = ground.point + Vector3.up * 0.08f;
			// Rejects candidates beyond range or within 0.5 units of the feet.
			if ((candidate - feet).sqrMagnitude > range * range || (candidate - feet).sqrMagnitude < 0.25f)
				continue;
			if (!Supported(candidate, radius, world) || !Free(candidate, radius, height, world))
				continue;

			if (Clear(feet, candidate, radius, height, world) || (upward && candidate.y > feet.y + 0.5f && OverTop(feet, candidate, radius, height, world)))
			{
				destination = candidate;
				return true;
			}
		}

		// Fallback: aim the feet half a height below the target, pushed off any hit surface by
		// radius + 0.2.
		var wanted = target - Vector3.up * (height * 0.5f);
		if (hasHit)
			wanted += hit.normal * (radius + 0.2f);
		var delta = Vector3.ClampMagnitude(wanted - feet, range);
		if (delta.sqrMagnitude < 0.01f)
			return false;

		Capsule(feet, radius, height, out var bottom, out var top);
		// Stops 0.15 short of the first blocker.
		if (Physics.CapsuleCast(bottom, top, radius * 0.97f, delta.normalized, out var blocker, delta.magnitude, world, QueryTriggerInteraction.Ignore))
			delta = delta.normalized * Mathf.Max(0f, blocker.distance - 0.15f);
		var desired = feet + delta;

		// Steps back toward the feet in 5% increments, giving up once within 0.5 units.
		for (var i = 0; i < 20; i++)
		{
			var candidate = Vector3.Lerp(desired, feet, i / 20f);
			if ((candidate - feet).sqrMagnitude < 0.25f)
				return false;
			if (Free(candidate, radius, height, world))
			{
				destination = candidate;
				return true;
			}
		}
		return false;
	}

	private static bool Supported(Vector3 feet, float radius, int world)
	{
		// Tests the centre and four points at 0°, 90°, 180° and 270°, at 0.85 radius. Each needs
		// ground within 0.8 below the feet and a normal.y of at least 0.6, a slope of about 53° or
		// less.
		for (var i = 0; i < 5; i++)
		{
			var offset = i == 0
				? Vector3.zero
				: new Vector3(Mathf.Cos((i - 1) * Mathf.PI * 0.5f), 0f, Mathf.Sin((i - 1) * Mathf.PI * 0.5f)) * radius * 0.85f;
			if (!Physics.Raycast(
				feet + offset + Vector3.up * 0.4f,
				Vector3.down,
				out var hit,
				1.2f,
				world,
				QueryTriggerInteraction.Ignore
			) || hit.normal.y < 0.6f)
				return false;
		}
		return true;
	}

	private static void Capsule(Vector3 feet, float radius, float height, out Vector3 bottom, out Vector3 top)
	{
		// Sphere centres of the capsule: radius 0.5 and height 2 give 0.5 and 1.5 above the feet.
		bottom = feet + Vector3.up * radius;
		top = feet + Vector3.up * (height - radius);
	}

	private static bool Free(Vector3 feet, float radius, float height, int world)
	{
		Capsule(feet, radius, height, out var bottom, out var top);
		return !Physics.CheckCapsule(bottom, top, radius * 0.97f, world, QueryTriggerInteraction.Ignore);
	}

	private static bool Clear(Vector3 from, Vector3 to, float radius, float height, int world)
	{
		var delta = to - from;
		// A near-zero move counts as clear.
		if (delta.sqrMagnitude < 0.0001f)
			return true;
		Capsule(from, radius, height, out var bottom, out var top);
		return !Physics.CapsuleCast(bottom, top, radius * 0.97f, delta.normalized, delta.magnitude, world, QueryTriggerInteraction.Ignore);
	}

	private static bool OverTop(Vector3 from, Vector3 to, float radius, float height, int world)
	{
		// Three sweeps: up to radius + 1 above the higher end, across, then down.
		var lift = Mathf.Max(from.y, to.y) + radius + 1f;
		var a = new Vector3(from.x, lift, from.z);
		var b = new Vector3(to.x, lift, to.z);
		return Clear(from, a, radius, height, world) && Clear(a, b, radius, height, world) && Clear(b, to, radius, height, world);
	}
}
