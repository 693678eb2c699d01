/*
 * Melee strike states for the entity state machine. Four of the five states start an attack
 * animation on entry, count fixedAge in FixedUpdate to land their hit at a point scaled by attack
 * speed, and let the authority return the machine to its main state when time runs out. Grab,
 * impale and smash damage is applied only where NetworkServer.active holds, while sounds and
 * presentation run on every copy. Grab and impale hold a struck body by re-locking it through
 * BloodBlind and teleporting it each server tick, then release it. Flags and points that other
 * copies need travel through OnSerialize and OnDeserialize.
 */
using EntityStates;
using EntityStates.Treebot.Weapon;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>
    /// Single heavy hit whose duration shrinks with attack speed: attackSpeedStat 2 gives 0.25 s,
    /// and the strike lands at 35% of that, about 0.09 s.
    /// </summary>
    public sealed class BarrageFinish : CrimsonState
    {
        /// <summary>
        /// Set when the strike lands so later ticks never strike again.
        /// </summary>
        bool fired;
        float duration;
        public override void OnEnter() { base.OnEnter(); duration = 0.5f / attackSpeedStat; BeginAttack("chain3", duration); }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.35f) { fired = true; Strike(6f, 9f, 2f, DamageType.Generic); DiavoloAudio.Impact(characterBody, "impact_heavy"); }
            // Only the authority advances the machine, once the full duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Grabs the nearest enemy body in front, holds it at chest height every server tick, then
    /// lands one punch and lets it go.
    /// </summary>
    public sealed class GrabThrow : CrimsonState
    {
        /// <summary>
        /// When set, every timing scales with attack speed and the chain sequence is told on exit
        /// whether the punch moment was reached.
        /// </summary>
        public bool Chain;
        CharacterBody target;
        bool punched, impactSound;
        /// <summary>
        /// Divisor for every timing in this state; stays 1 unless Chain.
        /// </summary>
        float speed = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.1 floor keeps the divisor above zero; attackSpeedStat 2 gives 1.7, so the
            // state lasts 1.2 / 1.7, about 0.71 s.
            speed = Chain ? Mathf.Max(0.1f, attackSpeedStat * 0.85f) : 1f;
            BeginAttack("grab", 1.2f / speed);
            // Only the server searches for a target; clients learn it from the TemporalMessage
            // sent below.
            if (!NetworkServer.active) return;
            // best starts at 11, so only cores closer than 11 units to the aim origin can be
            // chosen.
            Ray ray = GetAimRay(); float best = 11f;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!TemporalController.IsEnemy(characterBody, body) || body.isPlayerControlled) continue;
                Vector3 offset = body.corePosition - ray.origin;
                // A candidate must lie within 35 degrees of the aim, with no world geometry
                // between the aim origin and its core; the closest such body wins.
                if (offset.magnitude < best && Vector3.Angle(ray.direction, offset) <= 35f && !Physics.Linecast(ray.origin, body.corePosition, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { best = offset.magnitude; target = body; }
            }
            if (target)
            {
                if (GetComponent<DiavoloPresentation>() is { } display) display.SetGrabTarget(target);
                new TemporalMessage(gameObject, (byte)TemporalAttack.Grab, new List<FateMark> { new FateMark { Body = target } }).Send(NetworkDestination.Clients);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The sound plays at the same moment the punch lands, on every copy of the state.
            if (!impactSound && fixedAge >= 0.85f / speed) { impactSound = true; DiavoloAudio.Impact(characterBody, "impact_grab"); }
            if (NetworkServer.active && target && !punched && target.healthComponent.alive)
            {
                Vector3 facing = characterDirection.forward;
                // Hold point: 2.6 above the feet and 2.1 ahead along the facing.
                Vector3 chest = characterBody.footPosition + Vector3.up * 2.6f + facing * 2.1f;
                // Subtracting this root-to-core offset from the hold point gives the root
                // position; the extra min(0.5, radius) term leaves the placed core that far below
                // the hold point.
                Vector3 rootOffset = target.corePosition - target.transform.position + Vector3.up * Mathf.Min(0.5f, target.radius);
                Vector3 position = chest - rootOffset;
                // If world geometry lies between the target's core and the hold point, the body is
                // pulled back to the hit, 0.2 toward the user.
                if (Physics.Linecast(target.corePosition, position + rootOffset, out RaycastHit hit, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    position = hit.point - rootOffset - facing * 0.2f;
                Quaternion rotation = Quaternion.LookRotation(-facing);
                BloodBlind.Lock(target, 0.2f, position, rotation);
                TeleportHelper.TeleportGameObject(target.gameObject, position);
                // At 0.85 / speed the lock is released with zero velocity and one 24x hit is
                // applied with its on-hit events; clearing target stops any further holding.
                if (fixedAge >= 0.85f / speed)
                {
                    punched = true;
                    BloodBlind bind = target.GetComponent<BloodBlind>(); if (bind) bind.Release(Vector3.zero);
                    DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * 24f, crit = RollCrit(), procCoefficient = 1f, position = target.corePosition, force = Vector3.zero };
                    target.healthComponent.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info, target.gameObject); GlobalEventManager.instance.OnHitAll(info, target.gameObject); target = null;
                }
            }
            if (isAuthority && fixedAge >= 1.2f / speed) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Chain is written so other copies compute the same speed-scaled timings.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Chain); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Chain = r.ReadBoolean(); }
        public override void OnExit()
        {
            // If the state ends before the punch, target is still set, so the server releases the
            // held body here.
            if (NetworkServer.active && target && target.GetComponent<BloodBlind>() is { } fallback) fallback.Release(Vector3.zero);
            // The time test, not punched, tells the sequence whether the punch moment was reached,
            // even when nothing was grabbed.
            if (Chain && isAuthority && GetComponent<CrimsonChainTracker>() is { } tracker) tracker.Sequence.Finish(Time.time, fixedAge >= 0.85f / speed);
            base.OnExit();
        }
    }

    /// <summary>
    /// Impale thrust: contact at 0.18 / attackSpeedStat, then the server may hold the struck body
    /// until releaseAt and launch it.
    /// </summary>
    public sealed class ImpaleImpact : CrimsonState
    {
        public bool Charged;
        /// <summary>
        /// Contact is marked even on a miss, so a charged impale can be cancelled after that moment
        /// whether or not it hit.
        /// </summary>
        public bool CanPuttsunCancel => Charged && contacted;
        bool contacted, returned;
        CharacterBody launchTarget;
        /// <summary>
        /// Stays zero unless a charged impale hits an airborne body.
        /// </summary>
        Vector3 launchVelocity;
        /// <summary>
        /// releaseAt is the fixedAge at which the held body is launched; it is set only when a body
        /// is held.
        /// </summary>
        float holdDuration, releaseAt;
        public override void OnEnter()
        {
            base.OnEnter();
            // HoldingImpale is set only while erasing, and cleared at the pre-contact moment, at
            // contact and on exit.
            if (GetComponent<TemporalController>() is { Erasing: true } control) control.HoldingImpale = true;
            holdDuration = DiavoloAudio.Duration("impact_impale_sfx", 1.15f);
            if (GetComponent<DiavoloPresentation>() is { } display) display.Attack("impale", holdDuration + 0.5f / attackSpeedStat);
            StartAimMode(2f, false);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // ReleaseLaunch clears launchTarget, so after release neither branch acts on later
            // ticks.
            if (contacted && fixedAge >= releaseAt) ReleaseLaunch();
            else if (launchTarget) MoveHeldTarget();
            // At 0.08 / attackSpeedStat the controller breaks for the pre-contact moment;
            // SyncTransforms brings colliders up to date with moved transforms before the contact
            // queries.
            if (!returned && fixedAge >= 0.08f / attackSpeedStat)
            {
                returned = true; TemporalController control = GetComponent<TemporalController>();
                if (control) { control.HoldingImpale = false; control.BreakForAttack(TemporalAttack.Impale, AttackMoment.PreContact); }
                if (NetworkServer.active) Physics.SyncTransforms();
            }
            // Contact lands at 0.18 / attackSpeedStat; attack speed 1.5 gives 0.12 s.
            if (!contacted && fixedAge >= 0.18f / attackSpeedStat)
            {
                contacted = true; TemporalController control = GetComponent<TemporalController>(); if (control) control.HoldingImpale = false;
                if (control) control.BreakForAttack(TemporalAttack.Impale, AttackMoment.Contact);
                if (NetworkServer.active) { Physics.SyncTransforms(); Contact(); }
            }
            // Only the tail is scaled: with holdDuration 1.15 and attack speed 2, a charged impale
            // lasts 1.15 + 0.75 = 1.9 s.
            if (isAuthority && fixedAge >= holdDuration + (Charged ? 1.5f : 0.5f) / attackSpeedStat) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Range is 20 charged or 10, cut short at the first world hit along the aim; a 1.5-radius
        /// sphere cast then picks the nearest enemy hurtbox within that range.
        /// </summary>
        void Contact()
        {
            Ray ray = GetAimRay(); float range = Charged ? 20f : 10f;
            if (Physics.Raycast(ray, out RaycastHit scenery, range, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) range = scenery.distance;
            CharacterBody best = null; float bestDistance = range;
            foreach (RaycastHit hit in Physics.SphereCastAll(ray, 1.5f, range, (int)LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>(); CharacterBody body = box && box.healthComponent ? box.healthComponent.body : null;
                // With <=, a later hit at the same distance replaces an earlier one.
                if (TemporalController.IsEnemy(characterBody, body) && hit.distance <= bestDistance) { best = body; bestDistance = hit.distance; }
            }
            if (!best) return;
            // Charged hits deal 32x damageStat, bypassing armor and igniting; uncharged hits deal
            // 16x as generic damage.
            DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * (Charged ? 32f : 16f), crit = RollCrit(), procCoefficient = 1f, position = best.corePosition, damageType = Charged ? DamageType.BypassArmor | DamageType.IgniteOnHit : DamageType.Generic };
            best.healthComponent.TakeDamage(info); GlobalEventManager.instance.OnHitEnemy(info, best.gameObject); GlobalEventManager.instance.OnHitAll(info, best.gameObject);
            if (!info.rejected)
            {
                if (GetComponent<DiavoloPresentation>() is { } display) display.ImpaleContact(best);
                new TemporalMessage(gameObject, (byte)TemporalAttack.Impale, new List<FateMark> { new FateMark { Body = best } }).Send(NetworkDestination.Clients);
            }
            // Rejected hits, dead bodies and player-controlled bodies are never held.
            if (info.rejected || !best.healthComponent.alive || best.isPlayerControlled) return;
            // A body with no motor counts as airborne.
            bool airborne = !best.characterMotor || !best.characterMotor.isGrounded;
            launchTarget = best; releaseAt = fixedAge + holdDuration;
            // Only a charged impale on an airborne body is thrown: 55 along the aim plus 6 upward;
            // any other release carries zero velocity.
            launchVelocity = Charged && airborne ? ray.direction * 55f + Vector3.up * 6f : Vector3.zero;
            BloodBlind.Lock(best, holdDuration, best.transform.position, best.transform.rotation);
        }
        /// <summary>
        /// Each server tick, places the held body in front of the aim origin, clear of walls, above
        /// the floor and facing the user.
        /// </summary>
        void MoveHeldTarget()
        {
            if (!NetworkServer.active || !launchTarget || !launchTarget.healthComponent.alive) return;
            CharacterBody body = launchTarget; Ray ray = GetAimRay();
            // Clamped so sphere casts stay between 0.3 and 3 in radius.
            float radius = Mathf.Clamp(body.radius, 0.3f, 3f);
            // Present the torso toward the user while keeping the model above
            // the ground; this avoids camera occlusion without embedding feet.
            Vector3 focus = ray.origin + ray.direction * (3f + Mathf.Min(body.radius, 2f));
            // Scenery within reach pulls the focus to 0.1 short of the hit.
            if (Physics.SphereCast(ray.origin, radius, (focus - ray.origin).normalized, out RaycastHit sceneryHit, (focus - ray.origin).magnitude, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                focus = ray.origin + (focus - ray.origin).normalized * Mathf.Max(0f, sceneryHit.distance - 0.1f);
            // Keep the struck torso out of solid geometry without
            // changing its facing.
            Vector3 offset = focus - body.corePosition;
            // The size check skips the cast when the core already sits at the focus, where the
            // direction would be zero.
            if (offset.sqrMagnitude > 0.001f && Physics.SphereCast(body.corePosition, radius, offset.normalized, out sceneryHit, offset.magnitude, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                focus = body.corePosition + offset.normalized * Mathf.Max(0, sceneryHit.distance - 0.1f);
            // Turns the desired core point into a root position.
            Vector3 position = focus - (body.corePosition - body.transform.position);
            float rootOffset = FateGrounding.RootOffset(body);
            // Casts down from 2 above; when ground is found, the root is kept at least rootOffset
            // + 0.04 above it.
            if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit ground, rootOffset + 4f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                position.y = Mathf.Max(position.y, ground.point.y + rootOffset + 0.04f);
            // Aiming straight up or down flattens this to almost nothing, so the current rotation
            // is kept.
            Vector3 bodyForward = Vector3.ProjectOnPlane(-ray.direction, Vector3.up);
            Quaternion rotation = bodyForward.sqrMagnitude > 0.001f ? Quaternion.LookRotation(bodyForward) : body.transform.rotation;
            // The lock runs until release, floored at 0.02 s so it is never zero or negative.
            BloodBlind.Lock(body, Mathf.Max(0.02f, releaseAt - fixedAge), position, rotation);
            TeleportHelper.TeleportGameObject(body.gameObject, position);
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Charged); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Charged = reader.ReadBoolean(); }
        /// <summary>
        /// Hands launchVelocity to the body through its BloodBlind if present, else its motor, else
        /// a non-kinematic rigidbody; clearing launchTarget makes repeat calls do nothing.
        /// </summary>
        void ReleaseLaunch()
        {
            if (!NetworkServer.active || !launchTarget) return;
            if (launchTarget.GetComponent<BloodBlind>() is { } bind) bind.Release(launchVelocity);
            else if (launchTarget.characterMotor) launchTarget.characterMotor.velocity = launchVelocity;
            else if (launchTarget.GetComponent<Rigidbody>() is { isKinematic: false } body) body.velocity = launchVelocity;
            launchTarget = null;
        }
        public override void OnExit()
        {
            if (GetComponent<TemporalController>() is { } control) control.HoldingImpale = false;
            // Running the release here means an interrupted impale still lets the held body go.
            ReleaseLaunch();
            if (GetComponent<DiavoloPresentation>() is { } display) display.StopAttack();
            base.OnExit();
        }
    }

    /// <summary>
    /// Ground slam that breaks the floor a few units ahead and hits everything around that point.
    /// </summary>
    public sealed class GroundSmash : CrimsonState
    {
        public bool Chain;
        float duration;
        bool fired, ground;
        Vector3 point;
        public override void OnEnter()
        {
            base.OnEnter();
            // A chain smash uses 85% of attack speed: at speed 1 it takes 0.9 / 0.85, about 1.06
            // s.
            duration = 0.9f / (attackSpeedStat * (Chain ? 0.85f : 1f));
            // Only authority and server aim the smash; serialization carries point and ground to
            // other copies.
            if (isAuthority || NetworkServer.active)
            {
                Vector3 direction = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
                // The normalized vector is either unit length or zero, so this catches a vertical
                // aim and falls back to the facing.
                if (direction.sqrMagnitude < 0.1f) direction = characterDirection.forward;
                Vector3 hit = characterBody.corePosition + direction * 4.5f;
                // The point sits 4.5 ahead of the core, or 0.5 short of a wall in the way.
                if (Physics.Linecast(characterBody.corePosition, hit, out RaycastHit pre, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) hit = pre.point - direction * 0.5f;
                ground = Physics.Raycast(hit + Vector3.up * 2f, Vector3.down, out RaycastHit floor, 12f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Without a floor within 12 below, nothing is fired, and the point is only used
                // for presentation.
                point = ground ? floor.point : hit - Vector3.up;
            }
            BeginAttack("groundsmash", duration);
            if (GetComponent<DiavoloPresentation>() is { } display) display.SetSmashTarget(point);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The impact comes at 60% of the duration and fires only when ground was found.
            if (!fired && fixedAge >= duration * 0.6f)
            {
                fired = true;
                if (ground)
                {
                    DiavoloAudio.Impact(characterBody, "impact_ground");
                    // Send acts only on the server, so remote clients see the debris through its
                    // message.
                    GroundBreakFx.Send(point, 6f);
                    if (NetworkServer.active)
                        new BlastAttack
                        {
                            attacker = gameObject,
                            inflictor = gameObject,
                            teamIndex = characterBody.teamComponent.teamIndex,
                            position = point,
                            radius = 6f,
                            baseDamage = damageStat * 12f, baseForce = 1200f, bonusForce = Vector3.up * 1600f,
                            crit = RollCrit(), procCoefficient = 1f, damageType = DamageType.Stun1s, falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf
                        }.Fire();
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // fired means the impact moment was reached, even when no ground was hit.
            if (Chain && isAuthority && GetComponent<CrimsonChainTracker>() is { } tracker) tracker.Sequence.Finish(Time.time, fired);
            base.OnExit();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Chain); writer.Write(point); writer.Write(ground); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Chain = reader.ReadBoolean(); point = reader.ReadVector3(); ground = reader.ReadBoolean(); }
    }

    /// <summary>
    /// Plays the cancel sound and returns to main on the first authority tick.
    /// </summary>
    public sealed class PuttsunCancel : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); DiavoloAudio.Play(characterBody, "cancel"); }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority) outer.SetNextStateToMain(); }
    }
}
