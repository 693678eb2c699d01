/*
 * Melee combo states. CrimsonState supplies the shared attack start, a server-only hitscan strike
 * and skill interrupt priority. CrimsonChain gets its step from a tracker on the authority and
 * sends it to other peers through serialization. Steps 0–2 play a timed swing whose single strike
 * fires partway through; steps 3 and 4 hand off at once to a chained GrabThrow or GroundSmash.
 * When a swing exits, the authority tells the tracker whether its strike fired.
 */
namespace Diavolo
{
    public abstract class CrimsonState : EntityStates.BaseSkillState
    {
        /// <summary>
        /// Breaks the temporal controller for an ordinary attack, plays the animation, and holds
        /// aim mode one second past the swing.
        /// </summary>
        protected void BeginAttack(string animation, float duration)
        {
            var temporal = GetComponent<TemporalController>();
            if (temporal) temporal.BreakForAttack(TemporalAttack.Ordinary, AttackMoment.Start);
            var presentation = GetComponent<DiavoloPresentation>();
            if (presentation) presentation.Attack(animation, duration);
            StartAimMode(duration + 1f);
        }
        protected void Strike(float coefficient, float reach, float radius, RoR2.DamageType type = RoR2.DamageType.Generic)
        {
            var ray = GetAimRay();
            // Only the server fires. It uses one zero-spread bullet of the given radius, up to
            // reach, stopped by world geometry.
            if (UnityEngine.Networking.NetworkServer.active) new RoR2.BulletAttack
            {
                owner = gameObject, weapon = gameObject, origin = ray.origin,
                aimVector = ray.direction, minSpread = 0, maxSpread = 0, bulletCount = 1,
                damage = damageStat * coefficient, force = 180, radius = radius, maxDistance = reach,
                isCrit = RollCrit(), procCoefficient = 1, falloffModel = RoR2.BulletAttack.FalloffModel.None,
                damageType = type, smartCollision = true, stopperMask = RoR2.LayerIndex.world.mask,
                hitEffectPrefab = null
            }.Fire();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }
    public sealed class CrimsonChain : CrimsonState
    {
        public int Step;
        float duration; bool fired; CrimsonChainTracker tracker;
        public override void OnEnter()
        {
            base.OnEnter(); tracker = GetComponent<CrimsonChainTracker>();
            // Only the authority creates a missing tracker; other peers keep their deserialized
            // Step.
            if (!tracker && isAuthority) tracker = gameObject.AddComponent<CrimsonChainTracker>();
            // Take hands out the next step of the tracker's sequence for the current time.
            if (isAuthority && tracker) Step = tracker.Sequence.Take(UnityEngine.Time.time);
            // Clamping to 0..4 keeps any value inside the branches below.
            Step = UnityEngine.Mathf.Clamp(Step, 0, 4);
            if (Step >= 3) return;
            // Step 2 has a base of .55 s and the others .36 s, divided by .85 × attack speed. For
            // example, attack speed 1 gives step 0 about .42 s.
            duration = (Step == 3 ? .48f : Step == 2 ? .55f : .36f) / (.85f * attackSpeedStat);
            BeginAttack(Step == 3 ? "chop" : "chain" + (Step + 1), duration);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Steps 3 and 4 do no swing here: the authority replaces the state with a chained
            // finisher on the first tick.
            if (Step >= 3) { if (isAuthority) outer.SetNextState(Step == 3 ? (EntityStates.EntityState)new GrabThrow { Chain = true } : new GroundSmash { Chain = true }); return; }
            // fired latches so the strike happens once, at 35% of the duration.
            if (!fired && fixedAge >= duration * (Step == 3 ? .25f : .35f)) { fired = true;
                // Damage coefficients are 3, 3.5 and 6 for steps 0, 1 and 2, with reach 8 and
                // radius 1.6.
                Strike(Step == 0 ? 3 : Step == 1 ? 3.5f : 6, 8, 1.6f, Step == 3 ? (RoR2.DamageType)1024 : RoR2.DamageType.Generic);
                DiavoloAudio.Impact(base.characterBody, Step == 3 ? "impact_chop" : Step == 2 ? "impact_heavy" : "impact_light"); }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Only swing steps report Finish, passing whether their strike fired.
        /// </summary>
        public override void OnExit() { if (isAuthority && tracker && Step < 3) tracker.Sequence.Finish(UnityEngine.Time.time, fired); base.OnExit(); }
        /// <summary>
        /// Step is serialized so non-authority peers play the same swing.
        /// </summary>
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Step); }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { base.OnDeserialize(reader); Step = reader.ReadInt32(); }
    }
}
