/*
 * A stagger state. It crossfades to the first of Hurt, Stun or Stunned found on the model's base
 * animator layer; otherwise it tips the model forward and down by hand and restores its local pose
 * on exit. The authority returns to the main state after Duration, which is serialized so all
 * peers use the same value.
 */
namespace Diavolo
{
    public sealed class CrumpleState : EntityStates.BaseState
    {
        public float Duration = 1f;
        UnityEngine.Transform model; UnityEngine.Quaternion originalRotation; UnityEngine.Vector3 originalPosition; bool authoredAnimation;
        public override void OnEnter()
        {
            base.OnEnter(); model = GetModelTransform();
            if (model) { originalRotation = model.localRotation; originalPosition = model.localPosition; }
            var animator = GetModelAnimator();
            // The search stops at the first state found, so Hurt takes priority.
            if (animator) foreach (var name in new[] { "Hurt", "Stun", "Stunned" })
            {
                int hash = UnityEngine.Animator.StringToHash(name);
                if (animator.HasState(0, hash)) { animator.CrossFade(hash, .05f, 0); authoredAnimation = true; return; }
            }
        }
        public override void Update()
        {
            base.Update();
            if (model && !authoredAnimation)
            {
                // The pose ramps in over the first .2 s and out over the last .2 s. With Duration
                // 1 at age .9, phase is .5: a 27.5° tilt and a .175 drop.
                float phase = UnityEngine.Mathf.Min(UnityEngine.Mathf.Clamp01(age / .2f), UnityEngine.Mathf.Clamp01((Duration - age) / .2f));
                model.localRotation = originalRotation * UnityEngine.Quaternion.Euler(55f * phase, 0, 0);
                model.localPosition = originalPosition - UnityEngine.Vector3.up * .35f * phase;
            }
        }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= Duration) outer.SetNextStateToMain(); }
        public override void OnExit() { if (model && !authoredAnimation) { model.localRotation = originalRotation; model.localPosition = originalPosition; } base.OnExit(); }
        /// <summary>
        /// Only interruptions of Death priority or higher can replace this state.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.Death;
        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Duration); }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { base.OnDeserialize(reader); Duration = reader.ReadSingle(); }
    }
}
