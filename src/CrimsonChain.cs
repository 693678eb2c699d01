/*
 * Runs one link of the primary punch chain, plus the visual helpers the moves use. The authority
 * takes the chain step from a tracker component and can lock a hurt box target. It sends step,
 * target and direction to other peers. Steps 0 to 2 land one punch at 35% of their duration, while
 * steps 3 and 4 hand off at once to a grab-throw or ground-smash state. CrimsonFx spawns short
 * camera-facing quads, CrimsonPose bends a two-bone arm toward a point, and CrimsonSpikes raises
 * three temporary ground spikes that sink and destroy themselves.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Diavolo;
public sealed class CrimsonChain:CrimsonState
{
    /// <summary>
    /// Public so other peers can receive it through serialization; it is clamped to 0..4 on entry.
    /// </summary>
    public int Step;
    float duration;bool fired;
    CrimsonChainTracker tracker;
    readonly LocalStandCombat.StandAttackClock clock=new LocalStandCombat.StandAttackClock();
    LocalStandCombat.StandPrimaryController standPrimary;HurtBoxReference lockedTarget;bool targeted;Vector3 punchDirection;
    public override void OnEnter()
    {
        base.OnEnter();
        // Only the authority adds the tracker. Other peers use one if it is present and otherwise
        // keep the deserialized Step.
        tracker=GetComponent<CrimsonChainTracker>();if(!tracker&&isAuthority)tracker=gameObject.AddComponent<CrimsonChainTracker>();
        if(isAuthority&&tracker)Step=tracker.Sequence.Take(Time.time);
        Step=Mathf.Clamp(Step,0,4);standPrimary=LocalStandCombat.StandPrimaryController.Of(gameObject);
        // Aim direction and target are captured once, on the authority. targeted is true only when
        // Acquire returned a hurt box. These are the values OnSerialize sends to other peers.
        if(isAuthority){punchDirection=GetAimRay().direction;var h=standPrimary.Acquire(GetAimRay());targeted=h;lockedTarget=HurtBoxReference.FromHurtBox(h);}
        // Steps 3 and 4 skip timing here because FixedUpdate replaces them on its first tick. At
        // an AnimationSpeed of 1, step 2 lasts 0.62/0.85 ≈ 0.73 s and steps 0–1 last 0.44/0.85 ≈
        // 0.52 s; a higher speed shortens both.
        if(Step>=3)return;duration=(Step==2?0.62f:0.44f)/(.85f*LocalStandCombat.StandPrimaryRules.AnimationSpeed(attackSpeedStat));
        // The stand gets the same 35% fraction of the duration at which the punch fires.
        if(targeted)standPrimary.Begin(lockedTarget.ResolveHurtBox(),punchDirection,duration*.35f);
        // Untargeted punches aim the user; targeted ones pass aimUser false, so the user is not
        // put into aim mode.
        BeginAttack(Step==3?"chop":"chain"+(Step+1),duration,!targeted);
    }
    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Letting go of the primary button ends the link early on the authority. OnExit then
        // reports it to the tracker with the current fired value.
        if(isAuthority&&inputBank&&!inputBank.skill1.down){outer.SetNextStateToMain();return;}
        // Step 3 becomes GrabThrow and step 4 becomes GroundSmash. Both receive the locked target
        // and punch direction, so the finisher works on the same hurt box.
        if(Step>=3){if(isAuthority)outer.SetNextState(Step==3?(EntityState)new GrabThrow{Chain=true,Targeted=targeted,LockedTarget=lockedTarget,PunchDirection=punchDirection}:new GroundSmash{Chain=true,Targeted=targeted,LockedTarget=lockedTarget,PunchDirection=punchDirection});return;}
        if(targeted)standPrimary.Tick(Time.fixedDeltaTime);
        // The clock works out the age from the fixed step, the fire time and the stand's active
        // and arrived flags. For untargeted punches both flags are passed as false.
        float age=clock.Advance(Time.fixedDeltaTime,duration*.35f,targeted&&standPrimary.Active,targeted&&standPrimary.Arrived);
        // On a clock timeout the stand is released and the link ends without landing a hit.
        if(targeted)UpdatePrimaryPose(clock.Previous,age,duration);if(clock.TimedOut){standPrimary.Release();if(isAuthority)outer.SetNextStateToMain();return;}
        if(!fired&&age>=duration*.35f)
        {fired=true;float c=Step==0?3f:Step==1?3.5f:6f;
            // A targeted punch strikes only if TryAttackRay yields the stand's ray, with 3.2
            // reach. An untargeted punch strikes from the user's aim with 8 reach. The impact
            // sound plays either way.
            if(targeted){if(standPrimary.TryAttackRay(out var ray))StrikeFrom(ray,c,3.2f,1.6f);}else Strike(c,8f,1.6f);
            DiavoloAudio.Impact(characterBody,Step==3?"impact_chop":Step==2?"impact_heavy":"impact_light");}
        if(isAuthority&&age>=duration)outer.SetNextStateToMain();
    }
    /// <summary>
    /// Only links below step 3 report to the tracker and release the stand. Steps 3 and 4 leave at
    /// once for a finisher state that receives the target.
    /// </summary>
    public override void OnExit(){if(isAuthority&&tracker&&Step<3)tracker.Sequence.Finish(Time.time,fired);if(Step<3&&standPrimary&&targeted){standPrimary.Release();EndPrimaryPose();}base.OnExit();}
    /// <summary>
    /// OnDeserialize must read these fields in exactly this order.
    /// </summary>
    public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Step);writer.Write(targeted);writer.Write(lockedTarget);writer.Write(punchDirection);}
    public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Step=reader.ReadInt32();targeted=reader.ReadBoolean();lockedTarget=reader.ReadHurtBoxReference();punchDirection=reader.ReadVector3();}
}
public sealed class CrimsonFx:MonoBehaviour
{
    Material material;float born,duration,size;static Mesh quad;
    /// <summary>
    /// Builds one self-destroying billboard; if either asset fails to load, nothing is created. All
    /// effects share one quad mesh, built on first use, and each effect owns its own material.
    /// </summary>
    public static void Burst(Vector3 position,string texture,float size,float duration)
    {
        var shader=DiavoloPresentation.Asset<Shader>("Assets/CrimsonFX.shader");
        Texture tex=DiavoloPresentation.Asset<Texture2D>("Assets/Textures/"+texture+".png");
        if(!shader||!tex)return;
        if(!quad){quad=new Mesh{name="Crimson effect quad",vertices=new[]{new Vector3(-.5f,-.5f),new Vector3(.5f,-.5f),new Vector3(.5f,.5f),new Vector3(-.5f,.5f)},uv=new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up},triangles=new[]{0,1,2,0,2,3}};quad.RecalculateBounds();}
        var obj=new GameObject("EOH Crimson effect");obj.transform.position=position;obj.AddComponent<MeshFilter>().sharedMesh=quad;
        var fx=obj.AddComponent<CrimsonFx>();fx.material=new Material(shader);fx.material.mainTexture=tex;obj.AddComponent<MeshRenderer>().sharedMaterial=fx.material;
        fx.born=Time.time;fx.duration=duration;fx.size=size;
    }
    /// <summary>
    /// t runs from 0 to 1 over the lifetime. Scale grows from 0.6 to 1.3 times size and alpha fades
    /// from 0.8 to 0. For a 0.5 s effect at 0.25 s, scale is 0.95×size and alpha is 0.4.
    /// </summary>
    void LateUpdate(){float t=(Time.time-born)/duration;if(t>=1){Destroy(gameObject);return;}if(Camera.main)transform.rotation=Camera.main.transform.rotation;transform.localScale=Vector3.one*size*Mathf.Lerp(.6f,1.3f,t);material.SetColor("_Color",new Color(1,.08f,.18f,(1-t)*.8f));}
    /// <summary>
    /// Only the per-effect material is destroyed; the shared quad mesh is kept for later effects.
    /// </summary>
    void OnDestroy(){if(material)Destroy(material);}
}
public static class CrimsonPose
{
    /// <summary>
    /// Scales the bone's offset from space by the absolute x scale of space. With no space, the
    /// bone position is returned unchanged.
    /// </summary>
    public static Vector3 VisualPosition(Transform space,Transform bone)
    => space?space.position+(bone.position-space.position)*Mathf.Abs(space.lossyScale.x):bone.position;
    public static void Arm(Transform hand,Transform space,Vector3 target,Vector3 bend)
    {
        if(!hand||!hand.parent||!hand.parent.parent)return;var lower=hand.parent;var upper=lower.parent;
        // Applies the inverse of the VisualPosition scaling, so a target measured on the scaled
        // model lines up with the raw bone positions.
        if(space)target=space.position+(target-space.position)/Mathf.Max(.0001f,Mathf.Abs(space.lossyScale.x));
        Vector3 origin=upper.position;Vector3 goal=target-origin;
        float upperLength=Vector3.Distance(origin,lower.position),lowerLength=Vector3.Distance(lower.position,hand.position);
        if(upperLength<.00001f||lowerLength<.00001f||goal.sqrMagnitude<.00001f)return;
        // The reach is clamped just inside what the two bones can span. For bones of 0.3 and 0.25
        // the range is about 0.05 to 0.55, so a target 1 unit away is treated as 0.55 and the arm
        // nearly straightens.
        float reach=Mathf.Clamp(goal.magnitude,Mathf.Abs(upperLength-lowerLength)+.00001f,upperLength+lowerLength-.00001f);
        Vector3 pole=goal.normalized;
        // This is the distance along the shoulder-to-target line to the point below the elbow,
        // from the law of cosines. For 0.3, 0.25 and reach 0.4 it is (0.09 − 0.0625 + 0.16)/0.8 ≈
        // 0.234, which puts the elbow about 0.188 off the line.
        float along=(upperLength*upperLength-lowerLength*lowerLength+reach*reach)/(2*reach);
        // The bend hint picks the side the elbow bows toward. If the hint is nearly parallel to the
        // reach line, a sideways axis from world up is used instead.
        Vector3 side=Vector3.ProjectOnPlane(bend,pole);
        side=
            side.sqrMagnitude<.01f?
               
                Vector3.Cross(pole,Vector3.up).normalized:side.normalized;
        Vector3 middle=origin+pole*along+side*Mathf.Sqrt(Mathf.Max(0,upperLength*upperLength-along*along));
        // The upper bone turns first, which moves the elbow and hand. The lower bone is then aimed
        // from the elbow's new position at the clamped reach point, so the order of the two
        // rotations matters.
        upper.rotation=
            Quaternion
                .FromToRotation(lower.position-origin,middle-origin)*upper.rotation;lower.rotation=Quaternion.FromToRotation(hand.position-lower.position,origin+pole*reach-lower.position)*lower.rotation;
    }
}
public sealed class CrimsonSpikes:MonoBehaviour
{
    Mesh mesh;Material material;float born,height;Vector3 origin;
    public static void Create(Vector3[] ground,float victimHeight,float victimWidth)
    {
        // Exactly three ground points are required; any other input creates nothing.
        if(ground==null||ground.Length!=3)return;
        var shader=DiavoloPresentation.Asset<Shader>("Assets/CrimsonModel.shader");if(!shader)return;
        for(int p=0;p<3;p++)
        {
            var
                obj=new GameObject("King Crimson ground spike "+(p+1));var spike=obj.AddComponent<CrimsonSpikes>();
            
            // Each spike is at least 1.2 tall, or 1.25 times the victim's height if that is
            // greater. It starts 22% of that height below its ground point.
            spike.height=Mathf.Max(1.2f,victimHeight*1.25f);spike.born=Time.time;
            
            spike.origin=ground[p]-Vector3.up*(spike.height*.22f);obj.transform.position=spike.origin;
            
            spike.mesh=SpikeMesh.Create(spike.height,Mathf.Max(.08f,victimWidth*.075f));obj.AddComponent<MeshFilter>().sharedMesh=spike.mesh;
            spike.material=new Material(shader);spike.material.SetColor("_Color",new Color(.19f,.12f,.14f));
            spike.material.mainTexture=Texture2D.whiteTexture;obj.AddComponent<MeshRenderer>().sharedMaterial=spike.material;
        }
    }
    /// <summary>
    /// Spikes stand for 2.5 s, then sink by their full height over 0.7 s and are destroyed at 3.2
    /// s.
    /// </summary>
    void Update(){float age=Time.time-born;if(age>3.2f){Destroy(gameObject);return;}float sink=age>2.5f?(age-2.5f)/.7f:0;transform.position=origin-Vector3.up*height*sink;}
    void OnDestroy(){if(mesh)Destroy(mesh);if(material)Destroy(material);}
}
