/*
 * Relays audio cues, barrage targets and blood bursts from the host to clients as R2API messages.
 * Every receiver returns early on the server and then hands checked data to DiavoloAudio,
 * StandPrimaryController or BloodFx.Spray. On the server, BloodBlind pins a non-player body in
 * place. Lock adds it, Suspend switches off its AI, motors and skills, FixedUpdate holds its pose,
 * and Restore undoes all of this exactly once. The rest of the file pools particle sprays, holds
 * combo and charge rules, and keeps each enum gamepad setting in step with its numeric setting.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using R2API;
using R2API.ContentManagement;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using EntityStates;
using Object = UnityEngine.Object;
using KinematicCharacterController;
namespace Diavolo
{
public sealed class AudioCueMessage : INetMessage
{
    GameObject owner; string cue; byte operation; uint sequence;
    public AudioCueMessage() { }
    public AudioCueMessage(GameObject owner,string cue,byte operation,uint sequence)
    { this.owner=owner; this.cue=cue; this.operation=operation; this.sequence=sequence; }
    /// <summary>
    /// Serialize and Deserialize must handle the fields in the same order, or every later field
    /// reads as garbage.
    /// </summary>
    public void Serialize(NetworkWriter w){w.Write(owner);w.Write(cue);w.Write(operation);w.Write(sequence);}
    public void Deserialize(NetworkReader r){owner=r.ReadGameObject();cue=r.ReadString();operation=r.ReadByte();sequence=r.ReadUInt32();}
    /// <summary>
    /// The host skips its own broadcast. A client accepts a cue only if the owner has
    /// DiavoloPresentation, the operation is 0–5, and the cue is under 80 characters with no '/',
    /// '\\' or ':'.
    /// </summary>
    public void OnReceived(){if(!NetworkServer.active&&owner&&owner.GetComponent<DiavoloPresentation>()&&operation<=5&&cue!=null&&cue.Length<80&&cue.IndexOfAny(new[]{'/','\\',':'})<0)DiavoloAudio.ReceiveNetwork(owner.GetComponent<CharacterBody>(),cue,operation,sequence);}
}
}
namespace LocalModAudio
{
internal static class AudioMixRules
{
    /// <summary>
    /// Falloff is (80−d)/65 clamped to 0–1, then squared, so it stays at full level within 15
    /// units. At d=47.5 the gain is 0.5²=0.25 times the clamped party volume. The owner always
    /// hears 1, while non-teammates, NaN and d≥80 give 0.
    /// </summary>
    internal static float ListenerGain(bool owner,bool teammate,float distance,float partyVolume)
    {
        if(owner)return 1; if(!teammate||float.IsNaN(distance)||distance>=80)return 0;
        float local=System.Math.Max(0,System.Math.Min(1,(80-distance)/65)); return System.Math.Max(0,System.Math.Min(1,partyVolume))*local*local;
    }
    /// <summary>
    /// A cue is a voice if it contains "voice" in any case or exactly matches one of the four
    /// listed names.
    /// </summary>
    internal static bool Voice(string cue)
    { return cue!=null&&(cue.IndexOf("voice",System.StringComparison.OrdinalIgnoreCase)>=0||cue=="barrage"||cue=="time-stop-r"||cue=="time-stop-main"||cue=="time-resume"); }
}
internal sealed class AudioSequence
{
    bool initialized; uint last;
    internal bool Accept(uint sequence)
    {
        // Zero is always rejected. After the first accepted value, the wrapped signed difference
        // rejects duplicates and older values across overflow. For example, last=0xFFFFFFFF and
        // sequence=1 give a difference of 2, so it is accepted.
        if(sequence==0||(initialized&&unchecked((int)(sequence-last))<=0))return false;
        initialized=true;last=sequence;return true;
    }
}
}
namespace Diavolo
{
public sealed class BarrageTargetMessage : INetMessage
{
    GameObject owner; HurtBoxReference target;
    public BarrageTargetMessage() { }
    internal static void Publish(GameObject owner, HurtBox target)
    { new BarrageTargetMessage{owner=owner,target=HurtBoxReference.FromHurtBox(target)}.Send(R2API.Networking.NetworkDestination.Clients); }
    public void Serialize(NetworkWriter writer){writer.Write(owner);writer.Write(target);}
    public void Deserialize(NetworkReader reader){owner=reader.ReadGameObject();target=reader.ReadHurtBoxReference();}
    public void OnReceived()
    {
        if(NetworkServer.active||!owner||!owner.GetComponent<DiavoloPresentation>())return;
        var controller=owner.GetComponent<LocalStandCombat.StandPrimaryController>();
        if(controller)controller.FollowContinuous(target.ResolveHurtBox());
    }
}
public sealed class BarrageTorsoPose
{
    readonly Transform[] bones; readonly Quaternion[] neutral;
    public BarrageTorsoPose(GameObject model)
    {
        // Collects every child whose name ends in one of the torso, neck or head suffixes. The
        // bone list is fixed at construction.
        var list=new List<Transform>(); foreach(var transform in model.GetComponentsInChildren<Transform>())
            if(transform.name.EndsWith(" body")||transform.name.EndsWith(" spine")||transform.name.EndsWith(" spine1")||transform.name.EndsWith(" spine2")||transform.name.EndsWith(" neck")||transform.name.EndsWith(" head"))list.Add(transform);
        bones=list.ToArray(); neutral=new Quaternion[bones.Length];
    }
    public void Capture(){for(int i=0;i<bones.Length;i++)neutral[i]=bones[i].localRotation;}
    /// <summary>
    /// Keeps only 15% of each bone's rotation change since Capture, which damps the animated torso
    /// toward the captured pose.
    /// </summary>
    public void Apply(){for(int i=0;i<bones.Length;i++)bones[i].localRotation=Quaternion.Slerp(neutral[i],bones[i].localRotation,0.15f);}
}
public sealed class BloodBlind : MonoBehaviour
{
    CharacterBody body; float until; Vector3 position; Quaternion rotation;
    bool oldSkills; Rigidbody rigid; bool wasKinematic, initialized, restored;
    readonly List<Behaviour> suspended=new List<Behaviour>();
    public static void Lock(CharacterBody body,float duration,Vector3 position,Quaternion rotation)
    {
        // Works only on the server and never on player-controlled bodies.
        if(!NetworkServer.active||!body||body.isPlayerControlled)return;
        var blind=body.GetComponent<BloodBlind>(); if(!blind)blind=body.gameObject.AddComponent<BloodBlind>();
        // Max means a shorter second lock never cuts an earlier one short. Position and rotation
        // always take the latest call's values.
        blind.body=body; blind.position=position; blind.rotation=rotation; blind.until=Mathf.Max(blind.until,Time.time+duration);
        // Suspend runs once per component, so what it records stays the body's original state.
        if(!blind.initialized)blind.Suspend();
    }
    /// <summary>
    /// Only components that were enabled are recorded, so Restore re-enables exactly what was
    /// switched off here.
    /// </summary>
    void Pause(Behaviour component){if(component&&component.enabled){suspended.Add(component);component.enabled=false;}}
    void Suspend()
    {
        initialized=true; oldSkills=body.allSkillsDisabled; body.allSkillsDisabled=true;
        // Targets are cleared before pausing so the AI does not resume on its old enemy.
        if(body.master)foreach(var ai in body.master.GetComponents<RoR2.CharacterAI.BaseAI>()){ai.currentEnemy.Reset();ai.customTarget.Reset();Pause(ai);}
        foreach(var state in body.GetComponents<EntityStateMachine>())
            state.SetInterruptState(new Idle(),(InterruptPriority)9);
        if(body.characterMotor){body.characterMotor.velocity=Vector3.zero;Pause(body.characterMotor);}
        // Catches RigidbodyMotor and any KinematicCharacterController behaviour, which could
        // otherwise keep moving the body.
        foreach(var component in body.GetComponents<Behaviour>())
        {
            bool rootMotor = component is RigidbodyMotor
                || component.GetType().Namespace=="KinematicCharacterController";
            if(rootMotor) Pause(component);
        }
        Pause(body.characterDirection);
        rigid=body.GetComponent<Rigidbody>();
        if(rigid){wasKinematic=rigid.isKinematic;rigid.isKinematic=true;}
    }
    void FixedUpdate()
    {
        // Once restored (Release, before Destroy takes effect at the end of the frame) it pins nothing more.
        if(!initialized||restored)return;
        // Destroy runs OnDestroy, which restores the body, so a lock on a dead, missing or expired
        // body still unwinds.
        if(!body||!body.healthComponent||!body.healthComponent.alive||Time.time>=until){Destroy(this);return;}
        body.transform.SetPositionAndRotation(position,rotation);
        // Both the transform and the motor are pinned, so the motor cannot pull the body away from
        // the held pose.
        if(body.characterMotor&&body.characterMotor.Motor)body.characterMotor.Motor.SetPositionAndRotation(position,rotation,true);
        if(body.characterMotor)body.characterMotor.velocity=Vector3.zero;
        // Input is cleared every physics tick so queued movement or skill presses don't fire
        // during the hold.
        if(body.inputBank){body.inputBank.moveVector=Vector3.zero;body.inputBank.skill1.PushState(false);body.inputBank.skill2.PushState(false);body.inputBank.skill3.PushState(false);body.inputBank.skill4.PushState(false);}
    }
    public void Release(Vector3 launchVelocity)
    {
        // Restore re-enables the motor and resets isKinematic first, so the launch velocity lands
        // on a live motor or a non-kinematic rigidbody.
        Restore();
        if(body&&body.characterMotor)body.characterMotor.velocity=launchVelocity;
        else if(rigid&&!rigid.isKinematic)rigid.velocity=launchVelocity;
        Destroy(this);
    }
    void OnDestroy(){Restore();}
    void Restore()
    {
        // The restored flag makes this run once, even though Release calls it and Destroy then
        // calls it again through OnDestroy.
        if(!initialized||restored)return;restored=true;
        if(body&&body.characterMotor&&body.characterMotor.Motor)
            body.characterMotor.Motor.SetPositionAndRotation(position,rotation,true);
        foreach(var component in suspended)if(component)component.enabled=true;
        if(rigid)rigid.isKinematic=wasKinematic;
        if(body)
        {
            body.allSkillsDisabled=oldSkills;
            // Dead bodies are not pushed back to their main state.
            if(body.healthComponent&&body.healthComponent.alive)
                foreach(var stateMachine in body.GetComponents<EntityStateMachine>())
                    stateMachine.SetNextStateToMain();
        }
    }
}
public static class BloodFx
{
    static readonly Queue<GameObject> pool=new Queue<GameObject>();
    static Material material;
    static int emissionFrame,emissions;
    /// <summary>
    /// At most 24 inactive emitters are kept; extra ones are destroyed.
    /// </summary>
    internal static void Recycle(GameObject obj){obj.SetActive(false);if(pool.Count<24)pool.Enqueue(obj);else Object.Destroy(obj);}
    public static void Impact(Vector3 position,Vector3 direction,bool heavy)
    {
        if(!NetworkServer.active)return;
        // A listen host sprays locally, because BloodFxMessage.OnReceived ignores the server. A
        // heavy hit sprays 230 particles and a light one 12.
        if(NetworkClient.active) Spray(position,direction,heavy?230:12,false,heavy);
        new BloodFxMessage(position,direction,heavy).Send(NetworkDestination.Clients);
    }
    /// <summary>
    /// Local only. Thrown sprays bypass the per-frame cap.
    /// </summary>
    public static void Throw(Ray aim){Spray(aim.origin+aim.direction*0.7f,aim.direction,85,true,false);}
    public static void Spray(Vector3 position,Vector3 direction,int count,bool thrown,bool heavy)
    {
        if(emissionFrame!=Time.frameCount){emissionFrame=Time.frameCount;emissions=0;}
        // Counts non-thrown sprays per frame and drops any after the twelfth. Thrown sprays
        // neither count toward the cap nor get dropped.
        if(!thrown&&emissions++>=12)return;
        if(!material)
        {
            var shader=DiavoloPresentation.Asset<Shader>("Assets/CrimsonFX.shader");
            // Without the shader no spray appears, but the call has already used up a slot in the
            // frame cap.
            if(!shader)return;
            var sprite=new Texture2D(32,32,TextureFormat.RGBA32,false);
            for(int y=0;y<32;y++)for(int x=0;x<32;x++)
            {
                float d=new Vector2((x-15.5f)/15,(y-15.5f)/15).magnitude;
                // Gives a round soft dot. Alpha is (1−d)·6, so it stays 1 until d≈0.83, then fades
                // to 0 at the rim. At d=0.9 the alpha is 0.6.
                sprite.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01((1-d)*6)));
            }
            sprite.Apply(); material=new Material(shader); material.mainTexture=sprite; material.SetColor("_Color",new Color(.32f,.008f,.016f,.92f));
        }
        // Skips pooled objects that were destroyed elsewhere.
        GameObject obj=null; while(pool.Count>0&&!obj)obj=pool.Dequeue();
        if(!obj){obj=new GameObject("Crimson blood droplets");obj.AddComponent<ParticleSystem>();obj.AddComponent<BloodLifetime>();}
        obj.SetActive(true);
        obj.transform.SetPositionAndRotation(position,Quaternion.LookRotation(direction.sqrMagnitude>.001f?direction.normalized:Vector3.up));
        var ps=obj.GetComponent<ParticleSystem>();
        // Clears the last use's particles before the emitter is reconfigured.
        ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=ps.main; main.loop=false;
        main.duration=.12f; // a short emission burst; the particles remain in flight
        main.maxParticles=count;
        main.simulationSpace=ParticleSystemSimulationSpace.World;
        main.startLifetime=new ParticleSystem.MinMaxCurve(thrown?.78f:.2f,thrown?.85f:(heavy?.65f:.4f));
        main.startSpeed=new ParticleSystem.MinMaxCurve(thrown?60:3,thrown?62:(heavy?18:6));
        main.startSize=new ParticleSystem.MinMaxCurve(thrown?.055f:.04f,heavy?.26f:.11f);
        main.gravityModifier=thrown?.08f:1.2f;
        // The count is cast to short for the burst; the values passed in (12, 85, 230) fit.
        var emit=ps.emission; emit.rateOverTime=0;emit.SetBursts(new[]{new ParticleSystem.Burst(0,(short)count)});
        var shape=ps.shape; shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=thrown?6:(heavy?48:30);shape.radius=thrown?.06f:.12f;
        var size=ps.sizeOverLifetime; size.enabled=true;
        size.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,1,1,0));
        var collision=ps.collision; collision.enabled=true;
        collision.type=ParticleSystemCollisionType.World;collision.collidesWith=RoR2.LayerIndex.world.mask;collision.lifetimeLoss=1;
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;ps.Play();
        // 1.2 s outlasts the longest start lifetime of 0.85 s, so the burst has finished before
        // the object is recycled.
        obj.GetComponent<BloodLifetime>().Expires=Time.time+1.2f;
    }
}
public sealed class BloodLifetime : MonoBehaviour
{ public float Expires; void Update(){if(Time.time>=Expires)BloodFx.Recycle(gameObject);} }
public sealed class BloodFxMessage : INetMessage
{
    Vector3 position,direction; bool heavy;
    public BloodFxMessage(){}
    public BloodFxMessage(Vector3 position,Vector3 direction,bool heavy){this.position=position;this.direction=direction;this.heavy=heavy;}
    public void Serialize(NetworkWriter writer){writer.Write(position);writer.Write(direction);writer.Write(heavy);}
    public void Deserialize(NetworkReader reader){position=reader.ReadVector3();direction=reader.ReadVector3();heavy=reader.ReadBoolean();}
    /// <summary>
    /// Clients only, so a listen host does not spray twice.
    /// </summary>
    public void OnReceived(){if(!NetworkServer.active)BloodFx.Spray(position,direction,heavy?230:12,false,heavy);}
}
}
namespace Diavolo
{
public static class CombatRules
{
    /// <summary>
    /// Blood never ends erasure. Impale ends it only before or at contact. Every other attack
    /// always ends it.
    /// </summary>
    public static bool EndsErasure(TemporalAttack attack, AttackMoment moment) => attack != TemporalAttack.Blood && (attack != TemporalAttack.Impale || moment == AttackMoment.PreContact || moment == AttackMoment.Contact);
    public static bool FullyCharged(float seconds) => seconds >= 1.8f;
    /// <summary>
    /// Example: an owner of height 2 chops a target of height 3.1 but not one of height 3.
    /// </summary>
    public static bool CounterUsesChop(float ownerHeight, float targetHeight) => targetHeight > ownerHeight * 1.5f;
}
public sealed class ComboSequence
{
    int next; float expires;
    /// <summary>
    /// Cycles through 0–4. A call later than the expiry time restarts at 0, and each call opens a
    /// 10 s window.
    /// </summary>
    public int Take(float now) { if (now > expires) next = 0; int used = next; next = (next + 1) % 5; expires = now + 10f; return used; }
    /// <summary>
    /// A missed swing resets the chain. Either way the next Take must come within 0.85 s to
    /// continue it.
    /// </summary>
    public void Finish(float now, bool landedSwing) { if (!landedSwing) next = 0; expires = now + .85f; }
}
internal static class ControllerBindings
{
    internal static readonly List<ConfigEntry<ControllerBinding>> Choices=new List<ConfigEntry<ControllerBinding>>();
    internal static void Initialize(ConfigFile config)
    {
        // Paired with names by position; these are indexes into Plugin.GamepadMoves.
        int[] defaults={0,1,2,3,5,6,7,8};
        string[] names={"Epitaph","Blood Throw","Barrage (hold)","Counter","Puttsun Cancel","Downward Chop","Ground Smash","Final Verdict"};
        for(int index=0;index<defaults.Length;index++)
            Bind(config,names[index],Plugin.GamepadMoves[defaults[index]]);
        Bind(config,"Block (hold)",Plugin.BlockPad);
        Bind(config,"Directional Stand Jump",Plugin.JumpPad);
    }
    static ControllerBinding FromMask(ushort mask)
    { return System.Enum.IsDefined(typeof(ControllerBinding),(int)mask)?(ControllerBinding)mask:ControllerBinding.Custom_config_mask; }
    static void Bind(ConfigFile config,string name,ConfigEntry<ushort> legacy)
    {
        var entry=config.Bind("Controller Bindings",name,FromMask(legacy.Value),
            "Choose a button or chord. R3 = right stick click; L3 = left stick click. Hold R3 before pressing the trigger/button. While R3 is held, normal skills and bindings without R3 are blocked. Release the trigger/button before using it normally again. Custom_config_mask preserves your numeric Gamepad binding.");
        // Shared by both handlers so that one setting updating the other does not bounce back and
        // loop.
        bool syncing=false;
        // Choosing Custom_config_mask leaves the numeric entry unchanged.
        entry.SettingChanged+=(s,e)=>{ if(syncing||entry.Value==ControllerBinding.Custom_config_mask)return; syncing=true;legacy.Value=(ushort)entry.Value;syncing=false; };
        legacy.SettingChanged+=(s,e)=>{ if(syncing)return; syncing=true;entry.Value=FromMask(legacy.Value);syncing=false; };
        // At load, a named choice overrides the numeric entry.
        if(entry.Value!=ControllerBinding.Custom_config_mask)legacy.Value=(ushort)entry.Value;
        Choices.Add(entry);
    }
}
public sealed class ErasureVisible : MonoBehaviour {}
}
