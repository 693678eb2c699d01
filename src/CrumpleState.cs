/*
 * Holds a hit character in a short stagger for Duration seconds, a value synced to peers. If the
 * animator has a Hurt, Stun or Stunned state on layer 0, it cross-fades to the first one found.
 * Otherwise the model is tilted forward and lowered by code, then restored on exit.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
namespace Diavolo;
public sealed class CrumpleState:BaseState
{
    public float Duration=1;
    Transform model;Quaternion originalRotation;Vector3 originalPosition;
    bool authoredAnimation;
    public override void OnEnter()
    {
        base.OnEnter();
        model=GetModelTransform();
        if(model){originalRotation=model.localRotation;originalPosition=model.localPosition;}
        var animator=GetModelAnimator();
        if(animator)foreach(var name in new[]{"Hurt","Stun","Stunned"})
        {
            int hash=Animator.StringToHash(name);
            if(!animator.HasState(0,hash))continue;
            animator.CrossFade(hash,.05f,0);
            // Returning after the first match means later names are tried only when the earlier
            // ones are missing.
            authoredAnimation=true;return;
        }
    }
    public override void Update()
    {
        base.Update();
        if(!model||authoredAnimation)return;
        // fraction ramps in over the first 0.2 s and out over the last 0.2 s. With Duration 1 at
        // 0.1 s it is 0.5, which gives a 27.5° tilt and a 0.175 drop.
        float fraction=Mathf.Min(Mathf.Clamp01(age/.2f),Mathf.Clamp01((Duration-age)/.2f));
        model.localRotation=originalRotation*Quaternion.Euler(55*fraction,0,0);
        model.localPosition=originalPosition-Vector3.up*.35f*fraction;
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if(isAuthority&&fixedAge>=Duration)outer.SetNextStateToMain();
    }
    public override void OnExit()
    {
        if(model&&!authoredAnimation)
        {
            model.localRotation=originalRotation;
            model.localPosition=originalPosition;
        }
        base.OnExit();
    }
    /// <summary>
    /// Only a Death-priority interrupt can cut the stagger short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.Death;
    public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Duration);}
    public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Duration=reader.ReadSingle();}
}
