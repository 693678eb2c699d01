/*
 * Runs a timed impale attack whose steps scale with attack speed: a pre-contact signal, then a
 * contact tick that on the server finds, damages and pins one enemy, then a hold in which the
 * pinned body is placed ahead of the aim each tick until it is let go with its launch velocity.
 * Contact, holding and release act only on the server, while the authority decides when to leave
 * the state. The TemporalController's HoldingImpale flag is raised on entry only while Erasing,
 * and lowered at pre-contact, at contact and on exit. Charged travels with the state over the
 * network and sets range, damage, the launch and the time before exit.
 */
using System.Collections.Generic;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>Pierce the single target named by the center crosshair, throughout its full range.</summary>
    public sealed class ImpaleImpact : CrimsonState
    {
        /// <summary>
        /// Chooses the charged variant: range 20 instead of 10, damage 32 instead of 16 times
        /// damageStat, bleed and armour bypass, a possible launch, and a 1.5 instead of 0.5 tail
        /// before exit.
        /// </summary>
        public bool Charged;

        /// <summary>Gate for Det Puttsun: true once the charged impact has landed.</summary>
        public bool CanPuttsunCancel => Charged && contacted;

        /// <summary>
        /// Latched once, at 0.18 / attackSpeedStat seconds, on every peer; it keeps the contact
        /// block from running again and arms the release check.
        /// </summary>
        bool contacted;
        /// <summary>
        /// Latched at 0.08 / attackSpeedStat seconds so the pre-contact break is raised only once.
        /// </summary>
        bool returned;
        /// <summary>
        /// Server-only: the enemy pinned by Contact, cleared by ReleaseLaunch; null means nothing
        /// is held.
        /// </summary>
        CharacterBody launchTarget;
        Vector3 launchVelocity;
        /// <summary>
        /// holdDuration comes from the impact sound's duration and is both how long a target stays
        /// pinned and the base of the exit time; releaseAt is the fixedAge at which the pin ends.
        /// </summary>
        float holdDuration;
        float releaseAt;

        public override void OnEnter()
        {
            base.OnEnter();
            var temporal = GetComponent<TemporalController>();
            if (temporal && temporal.Erasing)
                temporal.HoldingImpale = true;
            holdDuration = DiavoloAudio.Duration("impact_impale_sfx", 1.15f);
            GetComponent<DiavoloPresentation>()?.Attack("impale", holdDuration + 0.5f / attackSpeedStat);
            StartAimMode(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Release is checked before moving, so the tick that reaches releaseAt launches the
            // target instead of placing it again; when Contact pinned nothing, releaseAt stays 0
            // and ReleaseLaunch returns at once.
            if (contacted && fixedAge >= releaseAt)
                ReleaseLaunch();
            else if (launchTarget)
                MoveHeldTarget();
            // 0.08 is below 0.18, so pre-contact always runs first, even when both thresholds pass
            // in one tick; with attackSpeedStat 2 they fall at 0.04 s and 0.09 s.
            if (!returned && fixedAge >= 0.08f / attackSpeedStat)
            {
                returned = true;
                var temporal = GetComponent<TemporalController>();
                if (temporal) temporal.HoldingImpale = false;
                if (temporal) temporal.BreakForAttack(TemporalAttack.Impale, AttackMoment.PreContact);
                // Pushes moved transforms into the physics scene so the server's casts that follow
                // see bodies where their transforms now are.
                if (NetworkServer.active)
                    Physics.SyncTransforms();
            }

            if (!contacted && fixedAge >= 0.18f / attackSpeedStat)
            {
                contacted = true;
                var controller = GetComponent<TemporalController>();
                if (controller) controller.HoldingImpale = false;
                // Raise on cast contact, not after enemy damage/VFX has run.
                if (controller) controller.BreakForAttack(TemporalAttack.Impale, AttackMoment.Contact);
                // Only the server casts and deals damage; other peers just mark contact.
                if (NetworkServer.active)
                {
                    Physics.SyncTransforms();
                    Contact();
                }
            }

            // With holdDuration 1.15 and attackSpeedStat 2, a charged impale leaves at 1.15 + 0.75
            // = 1.9 s and an uncharged one at 1.4 s; OnExit then releases any target still held.
            if (isAuthority && fixedAge >= holdDuration + (Charged ? 1.5f : 0.5f) / attackSpeedStat)
                outer.SetNextStateToMain();
        }

        /// <summary>Pierces the nearest enemy along the aim (forward sphere tolerance) and holds it
        /// for the impact; a charged hit on an airborne target launches it on release.</summary>
        void Contact()
        {
            var ray = GetAimRay();
            float range = Charged ? 20f : 10f;
            // The crosshair ray is thin, so forgive a short radius around it.
            const float aimRadius = 1.5f;
            // A world hit shortens the reach, so enemies behind a wall are not picked.
            if (Physics.Raycast(ray, out RaycastHit wall, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                range = wall.distance;

            CharacterBody target = null;
            float nearest = range;
            // Keeps the candidate with the smallest sweep distance; a later hit at an equal
            // distance replaces the earlier one, and bodies failing IsEnemy are skipped.
            foreach (var hit in Physics.SphereCastAll(ray, aimRadius, range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var box = hit.collider.GetComponent<HurtBox>();
                var body = box && box.healthComponent ? box.healthComponent.body : null;
                if (!TemporalController.IsEnemy(characterBody, body) || hit.distance > nearest)
                    continue;
                target = body;
                nearest = hit.distance;
            }
            if (!target)
                return;

            // Damage is applied straight to the health component, so the global hit events are
            // raised by hand right after it.
            var info = new DamageInfo
            {
                attacker = gameObject,
                inflictor = gameObject,
                damage = damageStat * (Charged ? 32f : 16f),
                crit = RollCrit(),
                procCoefficient = 1f,
                position = target.corePosition,
                damageType = Charged ? DamageType.BleedOnHit | DamageType.BypassArmor : DamageType.Generic
            };
            target.healthComponent.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
            GlobalEventManager.instance.OnHitAll(info, target.gameObject);
            // Presentation and the client message go out only for a hit that was not rejected.
            if (!info.rejected)
            {
                GetComponent<DiavoloPresentation>()?.ImpaleContact(target);
                new TemporalMessage(gameObject, 8,
                    new List<FateMark> { new FateMark { Body = target } }).Send(NetworkDestination.Clients);
            }
            // Rejected hits, kills and player-controlled bodies stop here, so only a living
            // non-player enemy gets pinned.
            if (info.rejected || !target.healthComponent.alive || target.isPlayerControlled)
                return;

            // A body without a character motor counts as airborne, so a charged hit can launch it.
            bool airborne = !target.characterMotor || !target.characterMotor.isGrounded;
            launchTarget = target;
            releaseAt = fixedAge + holdDuration;
            // Uncharged hits and grounded targets get zero velocity, so release just lets them go
            // where they are.
            launchVelocity = Charged && airborne
                ? ray.direction * 55f + Vector3.up * 6f
                : Vector3.zero;

            // Locks the target in place for the whole hold; MoveHeldTarget then locks it again
            // each tick at its new spot.
            BloodBlind.Lock(target, holdDuration, target.transform.position,
                target.transform.rotation);
        }

        void MoveHeldTarget()
        {
            // A target that died mid-hold is no longer moved but stays referenced, so
            // ReleaseLaunch still runs at releaseAt.
            if (!NetworkServer.active || !launchTarget || !launchTarget.healthComponent.alive)
                return;

            var body = launchTarget;
            var ray = GetAimRay();
            // The cast radius follows the body's size, kept between 0.3 and 3.
            float radius = Mathf.Clamp(body.radius, 0.3f, 3f);
            // The hold point sits 3 units plus up to 2 of the body's radius along the aim: a body
            // of radius 1 is held 4 units out, any radius of 2 or more 5 units out.
            Vector3 core = ray.origin + ray.direction *
                           (3f + Mathf.Min(body.radius, 2f));
            var reach = core - ray.origin;
            // Pulls the hold point back to 0.1 short of any wall between the player and that
            // point.
            if (Physics.SphereCast(ray.origin, radius, reach.normalized, out var hit,
                                   reach.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                core = ray.origin + reach.normalized *
                       Mathf.Max(0f, hit.distance - 0.1f);

            // Sweep the body from where it is to the held point so it stops short of walls.
            var delta = core - body.corePosition;
            // Moves shorter than about 0.03 units (squared length 1e-3) are not swept.
            if (delta.sqrMagnitude > 1e-3f)
            {
                Vector3 from = body.corePosition;
                if (Physics.SphereCast(from, radius, delta.normalized, out hit,
                                       delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    core = from + delta.normalized * Mathf.Max(0f, hit.distance - 0.1f);
            }
            // Turns the held core point into a transform position by keeping the body's current
            // offset between core and root.
            var root = core - (body.corePosition -
                               body.transform.position);
            float halfHeight = FateGrounding.RootOffset(body);
            var feetOrigin = root + Vector3.up * 2f;
            // Casts down from 2 units above the root; on a hit it lifts the root to at least
            // halfHeight plus 0.04 above the ground, and it never lowers it.
            if (Physics.Raycast(feetOrigin, Vector3.down, out hit,
                                halfHeight + 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                root.y = Mathf.Max(root.y, hit.point.y + halfHeight + 0.04f);
            // Turns the body back toward the player on the horizontal plane; when aiming straight
            // up or down the flattened vector vanishes and the current rotation is kept.
            var aimRotation = Vector3.ProjectOnPlane(-ray.direction, Vector3.up);
            var rotation = aimRotation.sqrMagnitude > 1e-3f
                ? Quaternion.LookRotation(aimRotation)
                : body.transform.rotation;

            // The lock covers only what is left of the hold, with a 0.02 floor so it is never zero
            // or negative.
            BloodBlind.Lock(body, Mathf.Max(0.02f, releaseAt - fixedAge), root, rotation);
            TeleportHelper.TeleportGameObject(body.gameObject, root);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Charged is written after the base data, and OnDeserialize reads it back in the same
            // order.
            writer.Write(Charged);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Charged = reader.ReadBoolean();
        }
        void ReleaseLaunch()
        {
            // Only the server releases; clearing launchTarget at the end makes later calls, such
            // as the one in OnExit, do nothing.
            if (!NetworkServer.active || !launchTarget)
                return;

            // Velocity goes to the first of these that exists: BloodBlind's own release, the
            // character motor, or a non-kinematic rigidbody; a kinematic rigidbody gets none.
            var blind = launchTarget.GetComponent<BloodBlind>();
            if (blind)
                blind.Release(launchVelocity);
            else if (launchTarget.characterMotor)
                launchTarget.characterMotor.velocity = launchVelocity;
            else
            {
                var rigid = launchTarget.GetComponent<Rigidbody>();
                if (rigid && !rigid.isKinematic)
                    rigid.velocity = launchVelocity;
            }
            // A charged hit that did not launch its target (it was grounded) crumples it.
            if (Charged && launchVelocity == Vector3.zero && launchTarget.healthComponent.alive)
                EntityStateMachine.FindByCustomName(launchTarget.gameObject, "Body")
                    ?.SetInterruptState(new CrumpleState(), InterruptPriority.Pain);
            launchTarget = null;
        }

        public override void OnExit()
        {
            // Clears the hold flag and releases any pinned target even when the state is cut short
            // before releaseAt.
            var temporal = GetComponent<TemporalController>();
            if (temporal) temporal.HoldingImpale = false;
            ReleaseLaunch();
            GetComponent<DiavoloPresentation>()?.StopAttack();
            base.OnExit();
        }
    }

    /// <summary>Det Puttsun: plays the cancel sound and returns to the main state at once.</summary>
    public sealed class PuttsunCancel : EntityStates.BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            DiavoloAudio.Play(characterBody, "cancel");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority changes state, on its first fixed tick after the sound starts.
            if (isAuthority)
                outer.SetNextStateToMain();
        }
    }
}
