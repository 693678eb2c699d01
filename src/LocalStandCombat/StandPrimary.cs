/*
 * Moves a separate attack point from a rest spot beside the owner to a hostile hurtbox and back.
 * Acquire picks a target by aim cone and distance, or by nearness to the last target point while a
 * held lock is in force. Begin locks the target, Tick moves the point each step toward a standoff
 * spot before it, and Release starts the trip home that FixedUpdate carries out. StandAttackClock
 * and StandPrimaryRules let an attack state hold its swing until the point arrives. Update smooths
 * the facing and drives a tracking indicator for a local player.
 */
using System;
using RoR2;
using UnityEngine;

namespace LocalStandCombat
{
    // Tuning for the stand's primary pursuit: target range and aim cone, the
    // distance kept from the target, and travel speed limits.
    internal static class StandPrimaryRules
    {
        internal const float Range = 25f;
        internal const float AimAngle = 32f;
        internal const float Standoff = 1.3f; // Distance kept from the current point.
        internal const float MaxTravelSpeed = 34f;
        internal const float Acceleration = 100f;
        internal const float ComboGrace = 0.18f;

        /// <summary>
        /// Rejects a negative squared distance as well as anything beyond 25 units (625 squared).
        /// </summary>
        internal static bool InRange(float distanceSquared)
        {
            return distanceSquared >= 0f && distanceSquared <= Range * Range;
        }

        // True while the clock, moving forward, has reached the contact window's
        // start and had not yet passed its end.
        internal static bool CrossesContact(float previous, float current, float duration, float start, float end)
        {
            // With duration 0.5, start 0.4 and end 0.6, a step from 0.18 to 0.22 qualifies (0.22 ≥
            // 0.2 and 0.18 < 0.3), but a step from 0.3 to 0.35 does not; a zero duration never
            // does.
            return duration > 0f && current >= previous && current >= duration * start
                && previous < duration * end;
        }

        // Speed grows with the remaining distance, clamped between 3 and the
        // maximum travel speed.
        internal static float TravelSpeed(float distance)
        {
            // At 1 unit the speed is 12; it caps at 34 from about 2.83 units out and never drops
            // below 3 up close.
            return Math.Min(MaxTravelSpeed, Math.Max(3f, distance * 12f));
        }

        // Playback speed follows the square root of attack speed, clamped to 0.4-2.
        internal static float AnimationSpeed(float attackSpeed)
        {
            // Attack speed 4 gives 2, 1 gives 1, and anything below 0.16 floors at 0.4.
            return Math.Max(0.4f, Math.Min(2f, (float)Math.Sqrt(Math.Max(0.1f, attackSpeed))));
        }
    }

    // While tracking a target that has not arrived, the clock holds at 55% of the
    // contact time; the held time accumulates and times out after 1.5 s.
    internal sealed class StandAttackClock
    {
        internal float Age { get; private set; }
        internal float Previous { get; private set; }
        internal float Waited { get; private set; }
        internal bool TimedOut => Waited >= 1.5f;

        /// <summary>
        /// Returns the new age. Previous is stored first so callers can test the step with
        /// CrossesContact; a negative delta counts as zero.
        /// </summary>
        internal float Advance(float delta, float contact, bool tracking, bool arrived)
        {
            Previous = Age;
            float target = Age + Math.Max(0f, delta);
            if (tracking && !arrived && Age < contact)
            {
                // With contact 0.4, age 0.2 and delta 0.05 while still chasing, the limit is 0.22,
                // so age becomes 0.22 and 0.03 is added to Waited; an age already past 55% stays
                // put and the whole delta is waited.
                float pursuitLimit = Math.Max(Age, contact * 0.55f);
                float allowed = Math.Min(target, pursuitLimit);
                Waited += target - allowed;
                Age = allowed;
            }
            else Age = target;
            return Age;
        }
    }

    internal sealed class StandPrimaryController : MonoBehaviour
    {
        private CharacterBody body;
        private HurtBox target;
        /// <summary>
        /// Flat unit direction from owner to target taken at lock time; the standoff is measured
        /// back along it.
        /// </summary>
        private Vector3 approach;
        /// <summary>
        /// When set, this replaces the target's position as both the point to reach and the point
        /// to face.
        /// </summary>
        private Vector3? pointOverride;
        private float travelSpeed;
        private float returnStarts;
        private float nextSearch;
        /// <summary>
        /// Until this time, a recently released target is preferred again by Acquire and Begin.
        /// </summary>
        private float retainUntil;
        private HurtBox retainedTarget;
        /// <summary>
        /// Position at the previous fixed step, which RenderPosition blends from.
        /// </summary>
        private Vector3 previousPosition;
        private readonly BullseyeSearch search = new BullseyeSearch();
        private Vector3 renderDirection = Vector3.forward;
        private Indicator indicator;
        /// <summary>
        /// Candidate shown by the indicator while no pursuit is active.
        /// </summary>
        private HurtBox tracking;
        /// <summary>
        /// Set when a pursuit begins with the primary held or in continuous mode; it makes Acquire
        /// keep the old target and search all around the owner.
        /// </summary>
        private bool heldLock;
        private bool continuous;
        private Vector3 lastTargetPoint;
        private float nextRetarget;
        internal bool Continuous => continuous;
        private bool PrimaryHeld => body && body.inputBank && body.inputBank.skill1.down;
        internal bool Active { get; private set; }
        internal bool TargetedAction { get; private set; }
        internal bool Returning { get; private set; }
        internal bool Visible => Active || Returning;
        internal Vector3 Position { get; private set; }
        /// <summary>
        /// Blends by how far the render frame is into the current fixed step, so the drawn point
        /// moves smoothly between ticks.
        /// </summary>
        internal Vector3 RenderPosition => Vector3.Lerp(previousPosition, Position,
            Mathf.Clamp01((Time.time - Time.fixedTime) / Mathf.Max(0.001f, Time.fixedDeltaTime)));
        internal Vector3 Direction { get; private set; }
        internal Vector3 RenderDirection => renderDirection;
        internal bool ReturningHome => Returning && Time.time >= returnStarts;
        internal HurtBox Target => target;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        internal static StandPrimaryController Of(GameObject owner)
        {
            return owner.GetComponent<StandPrimaryController>() ?? owner.AddComponent<StandPrimaryController>();
        }

        internal bool ValidTarget(HurtBox candidate)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || !candidate)
                return false;
            HealthComponent health = candidate.healthComponent;
            if (!health || !health.alive || health == body.healthComponent || !health.body
                || !health.body.teamComponent || !body.teamComponent)
                return false;
            TeamIndex team = health.body.teamComponent.teamIndex;
            // Rejects the owner's own team, neutral, and none.
            if (team == body.teamComponent.teamIndex || team == TeamIndex.Neutral || team == TeamIndex.None)
                return false;
            Vector3 point = candidate.transform.position;
            // The target must also be within 25 units of the owner's core and not hidden behind
            // world geometry.
            return StandPrimaryRules.InRange((point - body.corePosition).sqrMagnitude)
                && !Physics.Linecast(body.corePosition, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        internal HurtBox Acquire(Ray aim)
        {
            if (!body || !body.teamComponent)
                return null;
            // While active, the current target is considered; after release, the retained one is
            // considered until retainUntil.
            HurtBox retained = Active ? target : Time.time < retainUntil ? retainedTarget : null;
            // It is kept regardless of aim while a held lock is in force, and otherwise only when
            // within about 33° of the aim (dot ≥ 0.84).
            if (ValidTarget(retained) && ((heldLock && (PrimaryHeld || continuous)) || Vector3.Dot((retained.transform.position - aim.origin).normalized, aim.direction.normalized) >= 0.84f))
                return retained;

            bool link = heldLock && (PrimaryHeld || continuous);
            search.teamMaskFilter = TeamMask.all;
            search.teamMaskFilter.RemoveTeam(body.teamComponent.teamIndex);
            search.teamMaskFilter.RemoveTeam(TeamIndex.Neutral);
            search.filterByLoS = true;
            // A held lock searches all around the owner; otherwise the search is a 32° cone from
            // the aim origin.
            search.searchOrigin = link ? body.corePosition : aim.origin;
            search.searchDirection = aim.direction;
            search.sortMode = BullseyeSearch.SortMode.Angle;
            // Adds the gap from aim origin to core, because ValidTarget measures range from the
            // core.
            search.maxDistanceFilter = StandPrimaryRules.Range + Vector3.Distance(aim.origin, body.corePosition);
            search.maxAngleFilter = link ? 180f : StandPrimaryRules.AimAngle;
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            HurtBox best = null;
            float score = float.PositiveInfinity;
            foreach (HurtBox candidate in search.GetResults())
            {
                if (!ValidTarget(candidate))
                    continue;
                Vector3 point = candidate.transform.position;
                // With a lock, the hurtbox nearest the last target point wins. Otherwise the score
                // is (1 − cos angle) × 400 + distance² × 0.012, so a target 10° off at 10 units
                // scores about 6.1 + 1.2.
                float next = link
                    ? (point - lastTargetPoint).sqrMagnitude
                    : (1f - Vector3.Dot((point - aim.origin).normalized, aim.direction.normalized)) * 400f
                        + (point - body.corePosition).sqrMagnitude * 0.012f;
                if (next < score)
                {
                    score = next;
                    best = candidate;
                }
            }
            return best;
        }

        private Vector3 Forward()
        {
            Vector3 forward = body && body.characterDirection
                ? body.characterDirection.forward
                : transform.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        private Vector3 Rest()
        {
            Vector3 forward = Forward();
            // The rest spot is 0.8 to the right, 0.8 behind and 0.3 above the core, relative to
            // flat facing.
            return body.corePosition + Vector3.Cross(Vector3.up, forward) * 0.8f - forward * 0.8f
                + Vector3.up * 0.3f;
        }

        // Locks onto the given target and starts pursuing it. A retained target
        // keeps its previous approach direction.
        internal bool Begin(HurtBox locked, Vector3 aim, float windup)
        {
            TargetedAction = true;
            if (!ValidTarget(locked))
            {
                Release();
                return false;
            }
            // A hidden point appears at the rest spot with no speed; a point already out keeps its
            // position and speed.
            if (!Visible) { Position = Rest(); travelSpeed = 0f; }
            previousPosition = Position;
            // Compared before retainedTarget is overwritten below.
            bool retained = locked == retainedTarget;
            target = locked;
            retainedTarget = locked;
            lastTargetPoint = locked.transform.position;
            heldLock = PrimaryHeld || continuous;
            retainUntil = Time.time + 0.85f;
            pointOverride = null;
            // A new target, or a missing approach, takes the flat owner-to-target direction,
            // falling back to facing when the target is straight overhead.
            if (!retained || approach.sqrMagnitude < 0.001f)
            {
                approach = locked.transform.position - body.corePosition;
                approach.y = 0f;
                approach = approach.sqrMagnitude > 0.001f ? approach.normalized : Forward();
            }
            Direction = approach;
            Active = true;
            Returning = false;
            return true;
        }

        // A locked target uses its own centre unless a point is supplied here.
        internal void SetPoint(Vector3 point)
        {
            pointOverride = point;
        }

        private Vector3 TargetPoint()
        {
            return pointOverride ?? target.transform.position;
        }

        private Vector3 Destination()
        {
            // With a target at (10,1,0) and approach +x, the goal is (8.7,1,0).
            Vector3 point = TargetPoint() - approach * StandPrimaryRules.Standoff;
            CharacterBody victim = target ? target.healthComponent.body : null;
            if (pointOverride == null && victim && victim.characterMotor)
                // Only for a locked target with a motor: stay above its feet.
                point.y = Mathf.Max(point.y, victim.footPosition.y + 1.4f);
            return point;
        }

        internal void Tick(float deltaTime)
        {
            if (!Active)
                return;
            if (!ValidTarget(target))
            {
                Release();
                return;
            }
            lastTargetPoint = target.transform.position;
            Vector3 goal = Destination();
            // Speed eases toward the distance-based value by at most Acceleration × delta, which
            // is 2 per 0.02 s step.
            travelSpeed = Mathf.MoveTowards(travelSpeed, StandPrimaryRules.TravelSpeed(Vector3.Distance(Position, goal)),
                StandPrimaryRules.Acceleration * deltaTime);
            Vector3 next = Vector3.MoveTowards(Position, goal, travelSpeed * deltaTime);
            Vector3 step = next - Position;
            // The point stops short of world geometry in its path.
            if (step.sqrMagnitude > 0.000001f && Physics.SphereCast(Position, 0.15f, step.normalized, out RaycastHit blocked,
                    step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                next = Position + step.normalized * Mathf.Max(0f, blocked.distance - 0.03f);
            previousPosition = Position;
            Position = next;
            // Faces the target point rather than the standoff spot.
            Vector3 aim = TargetPoint() - Position;
            if (aim.sqrMagnitude > 0.001f)
                Direction = aim.normalized;
        }

        /// <summary>
        /// True within 0.8 units of the standoff spot (0.64 squared).
        /// </summary>
        internal bool Arrived => Active && ValidTarget(target)
            && (Position - Destination()).sqrMagnitude <= 0.64f;

        internal bool TryAttackRay(out Ray ray)
        {
            ray = new Ray(Position, Direction);
            // The ray is filled in either way, but is reported usable only on arrival with a clear
            // line to the target centre.
            return Arrived && !Physics.Linecast(Position, target.transform.position,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        internal bool CanHit(HealthComponent health)
        {
            if (!health || !health.body)
                return false;
            // Health belonging to the locked target is checked through that hurtbox; any other
            // body is judged by its main hurtbox.
            HurtBox expected = target && target.healthComponent == health ? target : health.body.mainHurtBox;
            return Arrived && ValidTarget(expected)
                && !Physics.Linecast(Position, expected.transform.position,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        internal void Release()
        {
            if (Active)
            {
                Returning = true;
                // While the primary is held or in continuous mode, the trip home waits ComboGrace
                // (0.18 s) so a follow-up can lock on without the point turning back.
                returnStarts = Time.time + (PrimaryHeld || continuous ? StandPrimaryRules.ComboGrace : 0f);
                retainUntil = Time.time + 0.85f;
            }
            Active = false;
            target = null;
            pointOverride = null;
        }

        internal void BeginContinuous(Ray aim, bool selectTarget = true)
        {
            continuous = true;
            HurtBox first = selectTarget ? Acquire(aim) : null;
            if (first)
                Begin(first, aim.direction, 0f);
            // Retarget searches run at most once every 0.12 s.
            nextRetarget = Time.time + 0.12f;
        }

        internal void TickContinuous(Ray aim, float deltaTime, bool selectTarget = true)
        {
            if (!continuous)
                return;
            // A lost target is released every step, but a replacement is searched for only when
            // the retarget timer allows.
            if (!Active || !ValidTarget(target))
            {
                Release();
                if (selectTarget && Time.time >= nextRetarget)
                {
                    nextRetarget = Time.time + 0.12f;
                    HurtBox replacement = Acquire(aim);
                    if (replacement)
                        Begin(replacement, aim.direction, 0f);
                }
            }
            // Tick returns at once if no replacement was locked.
            Tick(deltaTime);
        }

        internal void FollowContinuous(HurtBox locked)
        {
            // Lets a caller impose a target during continuous mode; passing the current target
            // does nothing.
            if (!continuous || locked == target)
                return;
            if (ValidTarget(locked))
                Begin(locked, Direction, 0f);
            else
                Release();
        }

        internal void StopContinuous()
        {
            continuous = false;
            heldLock = false;
            retainedTarget = null;
            retainUntil = 0f;
            Release();
            // Overrides the combo grace that Release set, so the return begins immediately.
            returnStarts = Time.time;
        }

        internal void Cancel()
        {
            // Unlike Release, nothing travels home: the point hides at once and all locks are
            // dropped.
            Active = Returning = TargetedAction = continuous = heldLock = false;
            target = retainedTarget = null;
            pointOverride = null;
            travelSpeed = 0f;
        }

        private bool IsLocal()
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody == body)
                    return true;
            return false;
        }

        private void FixedUpdate()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Cancel();
                return;
            }
            // Only a held primary (or continuous mode) keeps the retained target.
            // Releasing it discards that target so the next pursuit searches anew.
            if (!PrimaryHeld && !continuous)
            {
                heldLock = false;
                retainedTarget = null;
                retainUntil = 0f;
            }
            else if (heldLock && retainedTarget)
                retainUntil = Time.time + 0.85f;
            if (ReturningHome)
            {
                previousPosition = Position;
                float distance = Vector3.Distance(Position, Rest());
                // Adding the owner's move speed lets the point catch up with a running owner.
                travelSpeed = Mathf.MoveTowards(travelSpeed,
                    StandPrimaryRules.TravelSpeed(distance) + body.moveSpeed,
                    StandPrimaryRules.Acceleration * Time.fixedDeltaTime);
                Position = Vector3.MoveTowards(Position, Rest(),
                    travelSpeed * Time.fixedDeltaTime);
                Direction = Forward();
                // Within 0.1 units of rest the return ends and the point is no longer visible.
                if ((Position - Rest()).sqrMagnitude < 0.01f)
                    Returning = TargetedAction = false;
            }
            else if (Returning)
                previousPosition = Position;
        }

        private void Update()
        {
            if (Visible && Direction.sqrMagnitude > 0.001f)
                renderDirection = Vector3.Lerp(renderDirection, Direction,
                    1f - Mathf.Exp(-14f * Time.deltaTime)).normalized;
            // The indicator and the tracking search run only for a body owned by a local user.
            if (!body || !body.inputBank || !IsLocal())
                return;
            if (indicator == null)
            {
                GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                if (prefab)
                    indicator = new Indicator(gameObject, prefab);
            }
            if (Time.time >= nextSearch)
            {
                // Searches for a tracking candidate every 0.1 s rather than every frame.
                nextSearch = Time.time + 0.1f;
                tracking = Acquire(new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection));
            }
            if (indicator != null)
            {
                HurtBox visibleTarget = Active ? target : tracking;
                indicator.targetTransform = visibleTarget ? visibleTarget.transform : null;
                // The indicator shows only while the displayed hurtbox passes ValidTarget.
                indicator.active = ValidTarget(visibleTarget);
            }
        }

        private void OnDisable()
        {
            Cancel();
            if (indicator != null)
                indicator.active = false;
        }

        private void OnDestroy()
        {
            if (indicator != null)
                indicator.active = false;
        }
    }
}
