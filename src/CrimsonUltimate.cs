/*
 * Runs the time-skip finisher. On entry the server picks a target, first along the aim ray,
 * otherwise by an angle and distance score with clear line of sight, and broadcasts phase 0. At
 * 0.35 s it checks distance, sight and placement before grabbing, and the grabbed victim is locked
 * every tick. At 0.8 s both bodies are teleported, the victim takes 60× damage, and phases 1 and 2
 * are broadcast. UltimateMessage carries each phase to clients; the sender plays the sounds.
 */
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Diavolo;
public sealed class CrimsonUltimate:CrimsonState
{
    CharacterBody target;bool grabbed,resolved;Vector3 forward;
    public override void OnEnter()
    {
        base.OnEnter();BeginAttack("ultimate",1.5f);
        if(!NetworkServer.active)return;
        var aim=GetAimRay();
        // In the fallback search, the lowest score wins.
        double bestScore=double.PositiveInfinity;
        forward=Vector3.ProjectOnPlane(aim.direction,Vector3.up).normalized;
        // Aiming straight up or down leaves no horizontal direction, so the body's facing is used
        // instead.
        if(forward.sqrMagnitude<.01f)forward=characterDirection.forward;
        float distance=UltimateAimRules.Range;
        // World geometry shortens the ray search, so enemies behind a wall on the aim line are
        // ignored.
        if(Physics.Raycast(aim,out var world,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))distance=world.distance;
        foreach(var hit in Physics.RaycastAll(aim,distance,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
        {var h=hit.collider.GetComponent<HurtBox>();var b=h&&h.healthComponent?h.healthComponent.body:null;if(TemporalController.IsEnemy(characterBody,b)&&!b.isPlayerControlled&&hit.distance<=distance){distance=hit.distance;target=b;}}
        if(!target)foreach(var b in CharacterBody.readOnlyInstancesList)
        {
            if(!TemporalController.IsEnemy(characterBody,b)||b.isPlayerControlled)continue;
            var offset=b.corePosition-aim.origin;double score=UltimateAimRules.Score(Vector3.Angle(aim.direction,offset),offset.magnitude,b.radius);
            // Candidates with world geometry between them and the aim origin are skipped.
            if(score<bestScore&&!Physics.Linecast(aim.origin,b.corePosition,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){bestScore=score;target=b;}
        }
        if(target)UltimateMessage.Broadcast(gameObject,target.gameObject,0,null,0,0);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // All server logic stops once the ultimate is resolved, if either body dies, or if the
        // target has been dropped.
        if(NetworkServer.active&&!resolved&&target&&target.healthComponent.alive&&characterBody.healthComponent.alive)
        {
            if(!grabbed&&fixedAge>=.35f)
            {
                // At grab time, a target farther than 60 plus its radius or out of sight is
                // dropped. The state still runs until 1.5 s.
                if(Vector3.Distance(characterBody.corePosition,target.corePosition)>60+target.radius||Physics.Linecast(characterBody.corePosition,target.corePosition,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){target=null;return;}
                if(!UltimatePlacement.Find(characterBody,target,forward,out _,out _,out _)){target=null;return;}
                // Granted at 0.35 s, the 0.75 s invincibility lasts past the 0.8 s finish.
                grabbed=true;characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility,.75f);
            }
            if(grabbed)BloodBlind.Lock(target,.25f,target.transform.position,target.transform.rotation);
            if(grabbed&&fixedAge>=.8f)
            {
                // resolved is set before placement, so a failed Find ends the sequence instead of
                // retrying every tick.
                resolved=true;
                if(!UltimatePlacement.Find(characterBody,target,forward,out var pos,out var victimPos,out var ground))return;
                TeleportHelper.TeleportGameObject(gameObject,pos);TeleportHelper.TeleportGameObject(target.gameObject,victimPos);
                if(characterMotor)characterMotor.velocity=Vector3.zero;if(characterDirection)characterDirection.forward=forward;
                Quaternion look=Quaternion.LookRotation(forward);target.transform.rotation=look;if(target.characterDirection)target.characterDirection.forward=forward;
                // SyncTransforms makes both teleports visible to physics queries that run later in
                // this tick.
                BloodBlind.Lock(target,2.5f,victimPos,look);Physics.SyncTransforms();
                TimeOverlay.Send(characterBody,2);
                UltimateMessage.Broadcast(gameObject,target.gameObject,1,ground,UltimatePlacement.Height(target),Mathf.Max(.8f,target.radius*2));
                // The damage is applied directly, so the global on-hit and on-all events are
                // raised by hand right after it.
                var info=new DamageInfo{attacker=gameObject,inflictor=gameObject,damage=damageStat*60,crit=RollCrit(),procCoefficient=1,position=target.corePosition,damageType=DamageType.ClayGoo|DamageType.BypassArmor};
                target.healthComponent.TakeDamage(info);GlobalEventManager.instance.OnHitEnemy(info,target.gameObject);GlobalEventManager.instance.OnHitAll(info,target.gameObject);
                // Phase 2 is broadcast only when the damage was not rejected.
                if(!info.rejected){BloodFx.Impact(target.corePosition,Vector3.up,true);UltimateMessage.Broadcast(gameObject,target.gameObject,2,null,0,0);}
            }
        }
        // The state always lasts 1.5 s, the animation length given to BeginAttack.
        if(isAuthority&&fixedAge>=1.5f)outer.SetNextStateToMain();
    }
    public override void OnExit(){var p=GetComponent<DiavoloPresentation>();if(p)p.StopAttack();base.OnExit();}
}
public sealed class UltimateMessage:INetMessage
{
    GameObject owner,target;byte phase;Vector3[] points;float height,width;
    public UltimateMessage(){}
    public static void Broadcast(GameObject owner,GameObject target,byte phase,Vector3[] points,float height,float width)
    {
        var message=new UltimateMessage{owner=owner,target=target,phase=phase,points=points,height=height,width=width};
        if(phase==2){DiavoloAudio.Impact(owner.GetComponent<CharacterBody>(),"erase");DiavoloAudio.Impact(owner.GetComponent<CharacterBody>(),"ultimate_slice");}
        if(phase==1)DiavoloAudio.Impact(owner.GetComponent<CharacterBody>(),"impact_impale");
        // A host is both server and client, so it applies the message here. OnReceived skips Apply
        // on the server, so the host does not run it twice.
        if(NetworkClient.active)message.Apply();message.Send(NetworkDestination.Clients);
    }
    /// <summary>
    /// points are written only for phase 1, and Deserialize reads them under the same check. A
    /// phase 1 message must carry three points.
    /// </summary>
    public void Serialize(NetworkWriter w){w.Write(owner);w.Write(target);w.Write(phase);w.Write(height);w.Write(width);if(phase==1)for(int i=0;i<3;i++)w.Write(points[i]);}
    public void Deserialize(NetworkReader r){owner=r.ReadGameObject();target=r.ReadGameObject();phase=r.ReadByte();height=r.ReadSingle();width=r.ReadSingle();if(phase==1){points=new Vector3[3];for(int i=0;i<3;i++)points[i]=r.ReadVector3();}}
    public void OnReceived(){if(!NetworkServer.active)Apply();}
    void Apply(){if(!owner)return;var p=owner.GetComponent<DiavoloPresentation>();if(phase==0&&p&&target)p.UltimateLunge(target.GetComponent<CharacterBody>());if(phase==1){if(p)p.UltimateFinish();CrimsonSpikes.Create(points,height,width);}}
}
