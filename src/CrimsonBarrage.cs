/*
 * Defines the fighter's skill states: a held punch barrage, a short foresight, the erasure
 * trigger, a short teleport and a delayed blood throw that blinds enemies along the aim. Each
 * state does its setup in OnEnter. The authority then ends it from FixedUpdate by returning to the
 * main state, either after a fixed age or when the input is released. Buffs, blinding and target
 * publishing run only where NetworkServer.active is true, while the teleport and its effects run
 * on the authority. All states reach shared erasure logic through TemporalController, and starting
 * a barrage can end an erasure through BreakForAttack.
 */
using EntityStates;
using LocalStandCombat;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    public sealed class CrimsonBarrage : CrimsonState
    {
        /// <summary>
        /// The first punch waits 0.12 s after entering. Later it is pushed back by the punch
        /// interval, or to 0.06 s ahead while no attack is possible.
        /// </summary>
        float nextPunch = 0.12f;
        /// <summary>
        /// The fixedAge after which the barrage voice may play again.
        /// </summary>
        float nextVoice;
        /// <summary>
        /// The fixedAge after which the server republishes the current target even if it has not
        /// changed.
        /// </summary>
        float nextSync;
        /// <summary>
        /// Compared each tick, so a target change is published at once instead of waiting for the
        /// 0.5 s refresh.
        /// </summary>
        HurtBox lastSent;
        StandPrimaryController stand;
        DiavoloPresentation visual;

        public override void OnEnter()
        {
            base.OnEnter();
            var temporal = GetComponent<TemporalController>();
            // An ordinary attack at its start can end an active erasure, but only on the server
            // and only when CombatRules allows it.
            if (temporal) temporal.BreakForAttack(TemporalAttack.Ordinary, AttackMoment.Start);
            stand = StandPrimaryController.Of(gameObject);
            stand.BeginContinuous(GetAimRay(), NetworkServer.active);
            visual = GetComponent<DiavoloPresentation>();
            if (visual) visual.SustainBarrage(true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // On a body carrying TimeEraseDecoy the barrage ends after 2 s regardless of input.
            // Otherwise it lasts while either the barrage key or gamepad move slot 2 is held. Only
            // the authority makes this decision.
            bool decoy = GetComponent<TimeEraseDecoy>() != null;
            if (isAuthority && (decoy ? fixedAge >= 2f
                : !ExtraGamepad.KeyHeld(Plugin.BarrageKey.Value)
                && !ExtraGamepad.Held(Plugin.GamepadMoves[2].Value)))
            {
                outer.SetNextStateToMain();
                return;
            }
            stand.TickContinuous(GetAimRay(), Time.fixedDeltaTime, NetworkServer.active);
            // Example: a publish at fixedAge 1.0 sets the next forced publish to 1.5, but a target
            // change at 1.2 is sent immediately.
            if (NetworkServer.active
                && (stand.Target != lastSent || fixedAge >= nextSync))
            {
                lastSent = stand.Target;
                nextSync = fixedAge + 0.5f;
                BarrageTargetMessage.Publish(gameObject, lastSent);
            }
            if (visual) visual.SustainBarrage(false);
            Ray strike = GetAimRay();
            // With an active stand, a punch happens only when TryAttackRay yields a ray. Without
            // one, punches happen only while the stand is not visible, and the strike falls back
            // to the aim ray.
            bool attack = stand.Active
                ? stand.TryAttackRay(out strike) : !stand.Visible;
            if (!stand.Active) strike = GetAimRay();
            // While no attack is possible, the next punch stays 0.06 s away, so resuming never
            // fires instantly.
            if (!attack) { nextPunch = fixedAge + 0.06f; return; }
            if (fixedAge >= nextVoice)
            {
                // The voice repeats after the longer of the two clip durations, never sooner than
                // 1 s; 2 is passed as the fallback to each lookup.
                nextVoice = fixedAge + Mathf.Max(1f,
                    Mathf.Max(DiavoloAudio.Duration("barrage_voice", 2f),
                    DiavoloAudio.Duration("barrage_sfx", 2f)));
                DiavoloAudio.Play(characterBody, "barrage");
            }
            if (fixedAge >= nextPunch)
            {
                // The interval is 0.12 s divided by the animation speed, floored at 0.06 s.
                // Example: speed 1 gives 0.12 s, and speed 3 gives 0.04, which clamps to 0.06.
                nextPunch = fixedAge + Mathf.Max(0.06f,
                    0.12f / StandPrimaryRules.AnimationSpeed(attackSpeedStat));
                // The third argument is 3.5 while the stand is active and 8 otherwise. Each punch
                // carries the one-second stun damage type.
                StrikeFrom(strike, 1.8f, stand.Active ? 3.5f : 8f,
                    1.8f,
                    DamageType.Stun1s);
            }
        }

        public override void OnExit()
        {
            // Stand, visuals and sound are stopped before base.OnExit, whatever the reason for
            // leaving.
            if (stand) stand.StopContinuous();
            if (visual) visual.StopAttack();
            DiavoloAudio.StopSfx(characterBody);
            base.OnExit();
        }
    }

    /// <summary>
    /// The foresight state. It lasts 0.1 s, and its effect depends on whether an erasure is
    /// running.
    /// </summary>
    public sealed class Epitaph : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation) presentation.Support(6f);
            var erasure = GetComponent<TemporalController>();
            // The voice is suppressed during an erasure.
            if (!erasure || !erasure.Erasing)
                DiavoloAudio.Play(characterBody, "epitaph");
            // On the server this opens a 6 s dodge window with 6 s of HiddenInvincibility, with or
            // without an erasure.
            if (erasure) erasure.BeginEpitaph();
            // During an erasure, foresight marks future enemy spots and skips the vision reveal.
            // Otherwise the authority client reveals EpitaphVision, adding the component if it is
            // missing.
            if (erasure && erasure.Erasing) { erasure.MarkFuture(); return; }
            if (isAuthority && NetworkClient.active)
            {
                var vision = GetComponent<EpitaphVision>();
                if (!vision) vision = gameObject.AddComponent<EpitaphVision>();
                vision.Reveal();
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.1f) outer.SetNextStateToMain();
        }
    }

    public sealed class TimeErase : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            // Assumes a TemporalController on this object. Begin does nothing unless it runs on
            // the server, no erasure is running and the body carries no TimeEraseDecoy.
            GetComponent<TemporalController>().Begin();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.1f) outer.SetNextStateToMain();
        }
    }

    public sealed class TimeSkip : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var erasure = GetComponent<TemporalController>();
            if (!erasure || !erasure.Erasing)
                DiavoloAudio.Play(characterBody, "skip");
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation) presentation.Support(0.4f);
            // 0.3 s of HiddenInvincibility covers the jump; only the server grants buffs.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.3f);
            TimeOverlay.Send(characterBody, 3);
            // The effects and the move run only on the authority. Effect bursts mark the start and
            // end positions.
            if (!isAuthority) return;
            CrimsonFx.Burst(characterBody.corePosition,
                "5dvl01_eff_timestep00_0", 4f, 0.4f);
            Ray aim = GetAimRay();
            // The body moves only when CursorSkip finds a destination. Velocity is then zeroed,
            // and SyncTransforms makes physics queries later in this step see the new position.
            if (CursorSkip.Destination(characterBody, aim, out Vector3 destination))
            {
                TeleportHelper.TeleportGameObject(gameObject, destination);
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                Physics.SyncTransforms();
            }
            CrimsonFx.Burst(characterBody.corePosition,
                "5dvl01_eff_trail00_0", 4f, 0.4f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.12f) outer.SetNextStateToMain();
        }
    }

    public sealed class BloodThrow : BaseSkillState
    {
        /// <summary>
        /// Guards the single throw, since FixedUpdate keeps running until the state exits.
        /// </summary>
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(1f, false);
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
            if (presentation) presentation.Attack("blood", 0.6f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // The throw happens at 0.18 s, and the earliest exit is 0.2 s, so it always fires
            // before leaving.
            if (!thrown && fixedAge >= 0.18f)
            {
                thrown = true;
                DiavoloPresentation presentation = GetComponent<DiavoloPresentation>();
                if (presentation) presentation.Blood(GetAimRay());
                if (NetworkServer.active)
                {
                    Ray ray = GetAimRay();
                    // Players and non-enemies are skipped; only enemy AI bodies can be blinded.
                    foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                    {
                        if (!TemporalController.IsEnemy(characterBody, body)
                            || body.isPlayerControlled) continue;
                        Vector3 local = body.corePosition - ray.origin;
                        // The hit zone is a cone along the aim: progress is the distance along the
                        // ray and must lie between 0 and 48. The allowed side distance grows 0.1
                        // per unit, plus the body radius capped at 3. Example: a radius-1 body 20
                        // units out is hit within 1.2 + 2 + 1 = 4.2 units of the ray.
                        float progress = Vector3.Dot(ray.direction, local);
                        float radius = 1.2f + progress * 0.1f
                            + Mathf.Min(3f, body.radius);
                        if (progress < 0f || progress > 48f
                            || (local - ray.direction * progress).sqrMagnitude
                            > radius * radius) continue;
                        // World geometry between the thrower and the target blocks the blind.
                        if (Physics.Linecast(ray.origin, body.corePosition,
                            LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)) continue;
                        // Blinds for 6 s, held at the target's current position and rotation.
                        BloodBlind.Lock(body, 6f,
                            body.transform.position, body.transform.rotation);
                        BloodFx.Impact(body.corePosition, ray.direction, false);
                    }
                }
            }

            // The exit comes after max(0.2, 0.6 / attack speed). Example: speed 2 exits at 0.3 s,
            // and speed 4 gives 0.15, which clamps to 0.2.
            if (isAuthority && fixedAge >= Mathf.Max(0.2f, 0.6f / attackSpeedStat))
                outer.SetNextStateToMain();
        }
    }
}
