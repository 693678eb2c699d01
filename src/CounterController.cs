/*
 * Runs a counter stance, timed dodges, erasure immunity, a frontal block and a doubled ambush hit
 * by patching the game's damage and suicide handling, then delivers the counter strike itself.
 * Install adds Intercept as a prefix to HealthComponent.TakeDamageProcess, adds Ambush and
 * FinishAmbush around the same method, and adds InterceptDeath to Suicide overloads. CounterPose
 * calls Begin to open a 2.5 second window. A hit inside that window calls Trigger, which teleports
 * behind a target and schedules a strike. FixedUpdate delivers that strike on the server 0.16
 * seconds later, and the chop flag picks its multiplier and bleed.
 */
using EntityStates;
using HarmonyLib;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo {
    public sealed class CounterController : MonoBehaviour {
        /// <summary>
        /// Time.time at which the pose lapses; FixedUpdate clears Posing after it.
        /// </summary>
        private float expires;
        /// <summary>
        /// attacker holds the body waiting for the delayed strike; it is cleared when the strike
        /// fires or the component is disabled.
        /// </summary>
        private CharacterBody body, attacker;
        private float strikeAt;
        private bool chop;
        public bool Posing { get; private set; }

        internal static void Install() {
            Harmony harmony = new Harmony("local.diavolo.damage");
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) }), prefix: new HarmonyMethod(typeof(CounterController), nameof(Intercept)));
            // Priority.Last orders Ambush after other prefixes such as Intercept, so it sees any
            // rejected flag Intercept set; the postfix receives Ambush's __state.
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) }), prefix: new HarmonyMethod(typeof(CounterController), nameof(Ambush)) { priority = Priority.Last }, postfix: new HarmonyMethod(typeof(CounterController), nameof(FinishAmbush)));
            foreach (MethodInfo method in typeof(HealthComponent).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                ParameterInfo[] p = method.GetParameters();
                // Patches every instance overload named Suicide whose first parameter is a
                // GameObject, which arrives as __0 in InterceptDeath.
                if (method.Name == "Suicide" && p.Length > 0 && p[0].ParameterType == typeof(GameObject)) harmony.Patch(method, prefix: new HarmonyMethod(typeof(CounterController), nameof(InterceptDeath)));
            }
        }
        /// <summary>
        /// Returning false skips the Suicide call: decoy bodies never die this way, and an active
        /// dodge is spent instead. With a killer object, a bare zero-damage DamageInfo is run
        /// through Intercept so a live counter pose can also absorb the kill.
        /// </summary>
        private static bool InterceptDeath(HealthComponent __instance, GameObject __0) {
            if (!NetworkServer.active || !__instance || !__instance.body) return true;
            if (__instance.body.GetComponent<TimeEraseDecoy>()) return false;
            TemporalController time = __instance.body.GetComponent<TemporalController>();
            if (time && time.Dodging) { time.Dodge(); return false; }
            if (!__0) return true;
            return Intercept(__instance, new DamageInfo { attacker = __0 });
        }
        /// <summary>
        /// Checks run in order (decoys, dodge, counter pose, erasure, then block), so a pose fires
        /// before erasure or block is considered. A decoy on either side zeroes damage and proc and
        /// rejects the hit; a posing decoy still triggers its counter.
        /// </summary>
        private static bool Intercept(HealthComponent __instance, DamageInfo damageInfo) {
            if (!NetworkServer.active || !__instance || !__instance.body || damageInfo == null) return true;
            if (__instance.body.GetComponent<TimeEraseDecoy>() || damageInfo.attacker && damageInfo.attacker.GetComponent<TimeEraseDecoy>()) {
                CounterController counter = __instance.body.GetComponent<CounterController>();
                if (__instance.body.GetComponent<TimeEraseDecoy>() && counter && counter.Posing) counter.Trigger(damageInfo.attacker);
                damageInfo.damage = 0f; damageInfo.procCoefficient = 0f; damageInfo.rejected = true; return false;
            }
            CharacterBody self = __instance.body;
            TemporalController time = self.GetComponent<TemporalController>();
            if (time && time.Dodging) { damageInfo.rejected = true; time.Dodge(); return false; }
            CounterController pose = self.GetComponent<CounterController>();
            if (pose && pose.Posing && Time.time <= pose.expires) { damageInfo.rejected = true; pose.Trigger(damageInfo.attacker); return false; }
            if (time && time.Erasing) { damageInfo.rejected = true; return false; }
            StandDefense guard = self.GetComponent<StandDefense>();
            // Blocking ignores damage over time and hits flagged BypassBlock.
            if (guard && guard.Blocking && damageInfo.dotIndex == DotController.DotIndex.None && (DamageType)(damageInfo.damageType & DamageType.BypassBlock) == 0) {
                Vector3 from = damageInfo.attacker ? damageInfo.attacker.transform.position - self.corePosition : damageInfo.position - self.corePosition;
                // The source must lie more than 0.1 m from the core and within about 75 degrees of
                // the aim direction (dot at least 0.25); a 100 damage hit then becomes 15.
                if (from.sqrMagnitude > .01f && Vector3.Dot(self.inputBank.aimDirection, from.normalized) >= .25f) damageInfo.damage *= .15f;
            }
            return true;
        }
        /// <summary>
        /// Doubles only direct, positive, proc-capable hits from an enemy whose TemporalController
        /// grants an ambush, and hands that controller to FinishAmbush through __state.
        /// </summary>
        private static void Ambush(HealthComponent __instance, DamageInfo damageInfo, out TemporalController __state) {
            __state = null;
            if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || damageInfo.damage <= 0f || damageInfo.dotIndex != DotController.DotIndex.None || damageInfo.procCoefficient <= 0f || !damageInfo.attacker) return;
            TemporalController attackerTime = damageInfo.attacker.GetComponent<TemporalController>();
            if (!attackerTime || !TemporalController.IsEnemy(damageInfo.attacker.GetComponent<CharacterBody>(), __instance.body) || !attackerTime.TakeAmbush()) return;
            damageInfo.damage *= 2f;
            __state = attackerTime;
        }
        private static void FinishAmbush(DamageInfo damageInfo, TemporalController __state) {
            // If the hit was rejected after doubling, damage is halved back (50 to 100 to 50) and
            // the ambush is restored so it is not spent.
            if (__state && damageInfo.rejected) { damageInfo.damage *= .5f; __state.RestoreAmbush(); }
            if (!NetworkServer.active || damageInfo.rejected || damageInfo.damage <= 0f || damageInfo.dotIndex != DotController.DotIndex.None || damageInfo.procCoefficient <= 0f || !damageInfo.attacker) return;
            DiavoloPresentation presentation = damageInfo.attacker.GetComponent<DiavoloPresentation>();
            if (!presentation || damageInfo.attacker.GetComponent<TimeEraseDecoy>()) return;
            string move = presentation.CurrentMove;
            if (string.IsNullOrEmpty(move)) return;
            if (move == "barrage") DiavoloAudio.Impact(presentation.GetComponent<CharacterBody>(), "barrage_hit");
            // The last argument selects the heavier blood effect for impale and chop hits.
            BloodFx.Impact(damageInfo.position, damageInfo.position - damageInfo.attacker.transform.position, move == "impale" || move == "chop");
        }
        private void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// The 2.5 seconds matches CounterPose's own time limit.
        /// </summary>
        public void Begin() { Posing = true; expires = Time.time + 2.5f; }
        public void StopPose() { Posing = false; }
        /// <summary>
        /// Resolves the attacker's body directly or through its CharacterMaster. If that is not an
        /// enemy, the nearest enemy strictly under 60 m is used. With no target, only the animation
        /// and client message play, and chop keeps its previous value.
        /// </summary>
        private void Trigger(GameObject source) {
            Posing = false;
            CharacterBody target = source ? source.GetComponent<CharacterBody>() : null;
            if (!target && source) { CharacterMaster master = source.GetComponent<CharacterMaster>(); if (master) target = master.GetBody(); }
            if (!TemporalController.IsEnemy(body, target)) { target = null; float best = 60f; foreach (CharacterBody other in CharacterBody.readOnlyInstancesList) { if (!TemporalController.IsEnemy(body, other)) continue; float distance = Vector3.Distance(body.corePosition, other.corePosition); if (distance < best) { best = distance; target = other; } } }
            body.GetComponent<TemporalController>().BreakForAttack(TemporalAttack.Ordinary, AttackMoment.Start);
            TimeOverlay.Send(body, 2);
            if (target) {
                Vector3 heading = target.characterDirection ? target.characterDirection.forward : target.transform.forward; heading.y = 0f; heading.Normalize();
                // Stands behind the target's flattened facing at both radii plus 1 m; radii 1 and
                // 0.5 give 2.5 m.
                Vector3 place = target.transform.position - heading * (target.radius + body.radius + 1f);
                Vector3 path = place - target.corePosition;
                // A sphere cast from the target's core toward that spot stops the teleport 0.2 m
                // short of any world geometry.
                if (Physics.SphereCast(target.corePosition, Mathf.Max(.25f, body.radius), path.normalized, out RaycastHit blocked, path.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) place = target.corePosition + path.normalized * Mathf.Max(0f, blocked.distance - .2f);
                TeleportHelper.TeleportGameObject(gameObject, place);
                Vector3 toward = (target.corePosition - body.corePosition).normalized; body.inputBank.aimDirection = toward; if (body.characterDirection) body.characterDirection.forward = toward;
                float userHeight = Height(body), victimHeight = Height(target);
                chop = CombatRules.CounterUsesChop(userHeight, victimHeight);
                attacker = target; strikeAt = Time.time + .16f;
                if (!target.isPlayerControlled) BloodBlind.Lock(target, .35f, target.transform.position, target.transform.rotation);
                // The 0.45 second invincibility outlasts the 0.16 second delay before the strike
                // lands.
                if (NetworkServer.active) body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, .45f);
            }
            ShowCounter(chop);
            new TemporalMessage(gameObject, (byte)(chop ? 4 : 3), new List<FateMark>()).Send(NetworkDestination.Clients);
        }
        /// <summary>
        /// Clears Posing and plays the chop or impale animation for 0.6 seconds.
        /// </summary>
        internal void ShowCounter(bool useChop) { Posing = false; DiavoloPresentation presentation = GetComponent<DiavoloPresentation>(); if (presentation) presentation.Attack(useChop ? "chop" : "impale", .6f); }
        /// <summary>
        /// Prefers a capsule height scaled by world Y scale, then hurtbox bounds, then twice the
        /// radius with a minimum of 1, so radius 0.3 gives 1.
        /// </summary>
        private static float Height(CharacterBody target) {
            CapsuleCollider capsule = target.GetComponent<CapsuleCollider>();
            if (capsule) return capsule.height * Mathf.Abs(capsule.transform.lossyScale.y);
            if (target.mainHurtBox) {
                Collider hurtBox = target.mainHurtBox.GetComponent<Collider>();
                if (hurtBox) return hurtBox.bounds.size.y;
            }
            return Mathf.Max(1f, target.radius * 2f);
        }
        /// <summary>
        /// Pose expiry runs on every instance, but the strike runs only on the server. attacker is
        /// cleared before the alive checks, so each trigger strikes at most once.
        /// </summary>
        private void FixedUpdate() {
            if (Time.time > expires) Posing = false;
            if (!NetworkServer.active || !attacker || Time.time < strikeAt) return;
            CharacterBody struck = attacker; attacker = null;
            if (!body.healthComponent.alive || !struck.healthComponent || !struck.healthComponent.alive) return;
            // A chop deals 12 times body damage with bleed and an impale deals 18 times, so body
            // damage 20 gives 240 or 360.
            DamageInfo strike = new DamageInfo {
                attacker = gameObject, inflictor = gameObject,
                damage = body.damage * (chop ? 12f : 18f), crit = body.RollCrit(), procCoefficient = 1f,
                position = struck.corePosition, damageType = chop ? DamageType.BleedOnHit : DamageType.Generic
            };
            struck.healthComponent.TakeDamage(strike);
            // TakeDamage does not run the on-hit events, so both are raised here to let items
            // proc.
            GlobalEventManager.instance.OnHitEnemy(strike, struck.gameObject);
            GlobalEventManager.instance.OnHitAll(strike, struck.gameObject);
        }
        private void OnDisable() { Posing = false; attacker = null; }
    }

    /// <summary>
    /// Holds the character in place while the counter window is open, and returns to main after 2.5
    /// seconds or once a counter consumes the pose.
    /// </summary>
    public sealed class CounterPose : BaseSkillState {
        public override void OnEnter() {
            base.OnEnter(); GetComponent<CounterController>().Begin();
            DiavoloPresentation presentation = GetComponent<DiavoloPresentation>(); if (presentation) presentation.Attack("counter", 2.5f);
        }
        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only horizontal velocity is zeroed, so gravity and falling still apply.
            if (isAuthority && characterMotor) { Vector3 velocity = characterMotor.velocity; velocity.x = 0f; velocity.z = 0f; characterMotor.velocity = velocity; }
            if (isAuthority && (fixedAge >= 2.5f || !GetComponent<CounterController>().Posing)) outer.SetNextStateToMain();
        }
        public override void OnExit() { GetComponent<CounterController>().StopPose(); base.OnExit(); }
        /// <summary>
        /// Death priority means only death-level interrupts can end the pose early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Gives each body its own combo sequence instance for other code to read.
    /// </summary>
    public sealed class CrimsonChainTracker : MonoBehaviour {
        public readonly ComboSequence Sequence = new ComboSequence();
    }
}
