/*
 * Shared base for the stand attack states. It starts an attack by interrupting the temporal
 * controller and playing an animation on the presentation component, and it passes primary-pose
 * timing on to that component. It also fires single hitscan strikes that only the server resolves.
 * Subclasses call BeginAttack on entry, then Strike or StrikeFrom once their hit moment arrives.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Diavolo;
public abstract class CrimsonState : BaseSkillState
{
    protected void UpdatePrimaryPose(float previous,float age,float duration){DiavoloPresentation p=GetComponent<DiavoloPresentation>();if(p)p.PrimaryTime(previous,age,duration);}
    protected void EndPrimaryPose(){DiavoloPresentation p=GetComponent<DiavoloPresentation>();if(p)p.EndPrimary();}

    protected void BeginAttack(string animation,float duration,bool aimUser=true)
    {
        TemporalController time=GetComponent<TemporalController>();
        if(time)time.BreakForAttack(TemporalAttack.Ordinary,AttackMoment.Start);
        DiavoloPresentation p=GetComponent<DiavoloPresentation>();if(p)p.Attack(animation,duration,!aimUser);
        // When the user is aimed, aim mode lasts one second longer than the attack. Otherwise the
        // presentation gets the inverted flag and aim mode is left alone.
        if(aimUser)StartAimMode(duration+1f);
    }
    protected void Strike(float coefficient,float reach,float radius,DamageType type=DamageType.Generic)
    {StrikeFrom(GetAimRay(),coefficient,reach,radius,type);}
    protected void StrikeFrom(Ray aim,float coefficient,float reach,float radius,DamageType type=DamageType.Generic)
    {
        // Clients run the same state, but only the server fires the bullet, so damage is applied
        // once.
        if(!NetworkServer.active)return;
        new BulletAttack{owner=gameObject,weapon=gameObject,origin=aim.origin,aimVector=aim.direction,
            minSpread=0,maxSpread=0,bulletCount=1,damage=damageStat*coefficient,force=180f,radius=radius,
            maxDistance=reach,isCrit=RollCrit(),procCoefficient=1f,falloffModel=BulletAttack.FalloffModel.None,damageType=type,smartCollision=true,stopperMask=LayerIndex.world.mask,hitEffectPrefab=null}.Fire();
    }
    public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
}
