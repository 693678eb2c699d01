/*
 * Gives the game character a replacement look. The component loads models and clips from a bundled
 * asset file. Each frame it samples them onto an actor model and a separate stand model that
 * follow the CharacterBody, and it hides the stock model's renderers. Other code drives it through
 * Attack, PrimaryTime, HoldBlock, SustainBarrage, SetErased and the target setters. Those calls
 * set timed windows such as attackUntil, supportUntil and auraUntil, which LateUpdate reads to
 * pick clips, visibility, aura and hand poses. LateUpdate then applies overrides in a fixed order,
 * so a later block wins over an earlier one for the same transform.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace Diavolo;
public sealed class DiavoloPresentation : MonoBehaviour
{
 /// <summary>
 /// The bundle is static, so every instance shares one load. standOffset starts equal to the idle
 /// offset used in LateUpdate, so the first blend has nothing to travel. A sequence value of -1
 /// marks "not attacking".
 /// </summary>
 static AssetBundle bundle; Vector3 standOffset = new(0.8f,0.3f,-0.8f); float standOffsetSequence = -1;
 EohSkinning[] actorSkins = new EohSkinning[0], standSkins = new EohSkinning[0];
 /// <summary>
 /// dodgeStarted starts at -10 so the 0.22 s dodge sway cannot run before the first Dodge call.
 /// materials belongs to the stand and actorMaterials to the actor, so the actor's set can be
 /// disposed alone on a skin change.
 /// </summary>
 readonly EohMaterials materials = new(), actorMaterials = new(); float dodgeStarted = -10f;
 readonly Dictionary<string, AnimationClip> clips=new();
 CharacterBody body;
 LocalStandCombat.StandPrimaryController standPrimary;
 GameObject diavolo,stand;
 Animation actorAnimation,standAnimation;
 /// <summary>
 /// Each *Until field is an absolute Time.time deadline, and a window counts as active only while
 /// Time.time is below it. The bone transforms are cached once in Start; for the actor they are
 /// cached again in RefreshActorSkin, and any of them stays null when the model lacks a matching
 /// bone.
 /// </summary>
 float attackUntil=0,supportUntil=0,auraUntil=0,nextItemHide=0; bool erased=false; CharacterBody grabbed;CharacterBody impaled;CharacterBody ultimateTarget;float ultimateStarted;float impaleHoldUntil;float grabStarted; Transform leftHand,rightHand,standSpace,leftShoulder,rightShoulder,pelvis;Quaternion pelvisNeutral;Vector3 standNormalScale;float nextSummon; BarrageTorsoPose barrageTorso;Transform actorHand,actorSpace;
 string attackMove, locomotionClip; float locomotionStarted, attackStarted; bool independentPrimary, primaryAudioPending; float primaryPrevious,primaryAge,primaryDuration; EohHairPose hair; PoseTransition actorTransition,standTransition; Vector3 standOffsetFrom;float standOffsetBegan;
 /// <summary>
 /// For an independent primary, the age is interpolated between the last two fixed-step ages by how
 /// far the frame lies into the current fixed step. For example, fixedDeltaTime 0.02, 0.01 s
 /// elapsed, previous 0.30 and age 0.32 give 0.31.
 /// </summary>
 float AttackAge => independentPrimary ? Mathf.Lerp(primaryPrevious,primaryAge,Mathf.Clamp01((Time.time-Time.fixedTime)/Mathf.Max(0.001f,Time.fixedDeltaTime))) : Time.time-attackStarted;
 float AttackDuration => independentPrimary ? primaryDuration : attackUntil-attackStarted;
 /// <summary>
 /// Called each step by the independent primary. It keeps attackUntil at least 0.06 s ahead. The
 /// deferred move sound plays once, after the stand has arrived and the age reaches min(0.1, 15% of
 /// duration); for example, a 0.5 s duration waits until 0.075.
 /// </summary>
 public void PrimaryTime(float previous,float age,float duration){primaryPrevious=previous;primaryAge=age;primaryDuration=duration;attackUntil=Time.time+Mathf.Max(0.06f,duration-age);if(primaryAudioPending&&standPrimary && standPrimary.Arrived&&age>=Mathf.Min(0.1f,duration*.15f)){primaryAudioPending=false;if(!erased&&body)DiavoloAudio.Play(body,attackMove);}}
 public void EndPrimary(){independentPrimary=primaryAudioPending=false;attackUntil=0;grabbed=null;}
 Vector3 smashTarget;public void SetSmashTarget(Vector3 point){smashTarget=point;}
 public void Dodge() { dodgeStarted = Time.time; }
 public void SetGrabTarget(CharacterBody target) { grabbed = target; grabStarted = Time.time; }
 uint skinUsed;

 /// <summary>
 /// Loads the bundle lazily from beside the plugin assembly. It returns null instead of throwing
 /// when the file is absent or the asset is not in it.
 /// </summary>
 public static T Asset<T>(string name) where T : UnityEngine.Object
 {
  if (!bundle)
  {
   var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "diavoloassets");
   if (File.Exists(path)) bundle = AssetBundle.LoadFromFile(path);
  }
  return bundle ? bundle.LoadAsset<T>(name) : null;
 }
 /// <summary>
 /// The actor model and the stand model are both built here. If the bundle is missing the method
 /// returns early, leaving every model reference null; each later use checks for null first.
 /// </summary>
 void Start()
 {
  body = GetComponent<CharacterBody>(); standPrimary=LocalStandCombat.StandPrimaryController.Of(gameObject);
  var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "diavoloassets");
  if (!bundle && File.Exists(path)) bundle = AssetBundle.LoadFromFile(path);
  if (!bundle){Debug.LogWarning("Diavolo: missing diavoloassets bundle; using Mercenary placeholder.");return;}

  // Skin index 1 selects the alternate actor prefab. The stand's scale after Create is stored so
  // the charged-jump enlargement in LateUpdate can always be undone exactly.
  skinUsed=body.skinIndex; diavolo = Create(body.skinIndex==1 ? "5dvl11" : "5dvl01"); stand = Create("5kcr01"); if(diavolo)actorAnimation=diavolo.GetComponentInChildren<Animation>(); if(stand){standNormalScale=stand.transform.localScale;barrageTorso=new BarrageTorsoPose(stand);} if(stand)standAnimation=stand.GetComponentInChildren<Animation>();
  // AlwaysAnimate keeps off-screen models posed, because the clips are sampled by hand rather than
  // played.
  if (actorAnimation!=null) actorAnimation.cullingType=AnimationCullingType.AlwaysAnimate; if (standAnimation!=null) standAnimation.cullingType=AnimationCullingType.AlwaysAnimate;
  if (diavolo && skinUsed!=1) hair=new EohHairPose(diavolo);
  CacheClips(actorAnimation, "actor"); CacheClips(standAnimation, "stand");
  if (diavolo) {actorTransition=new PoseTransition(diavolo); actorSkins=diavolo.GetComponentsInChildren<EohSkinning>(true);} if (stand) {standTransition=new PoseTransition(stand); standSkins=stand.GetComponentsInChildren<EohSkinning>(true);}
  // The generated clips are added after CacheClips under the same prefix_suffix keys, so
  // SampleMoves can test for them with ContainsKey and fall back to the stock clips.
  AnimationClip generatedSmash=Asset<AnimationClip>("Assets/Generated/ASBRGroundSmash.anim");
  if(generatedSmash) clips["stand_asbr_groundsmash"] = generatedSmash;
  else Debug.LogWarning("Diavolo: ASBR ground smash clip missing; using EOH heavy fallback.");
  AnimationClip barrage=Asset<AnimationClip>("Assets/Generated/DioBarrage.anim"); if(barrage) clips["stand_dio_barrage"]=barrage;
  // If several transforms match " r hand", the last one found wins. The first skinned renderer
  // whose name contains " body" becomes the reference space that CrimsonPose uses for that model.
  if (diavolo) { foreach(var t in diavolo.GetComponentsInChildren<Transform>()) if(t.name.EndsWith(" r hand")) actorHand=t; foreach(var r in diavolo.GetComponentsInChildren<SkinnedMeshRenderer>()) if(r.name.Contains(" body")) {actorSpace=r.transform;break;} }
  if (stand) { foreach(var t in stand.GetComponentsInChildren<Transform>()){ if(t.name.EndsWith(" l upperarm"))leftShoulder=t; if(t.name.EndsWith(" r upperarm"))rightShoulder=t; if(t.name.EndsWith(" pelvis"))pelvis=t; if(t.name.EndsWith(" l hand"))leftHand=t; if(t.name.EndsWith(" r hand"))rightHand=t; } foreach(var r in stand.GetComponentsInChildren<SkinnedMeshRenderer>()) if(r.name.Contains(" body")){standSpace=r.transform;break;} }
  // Hides every renderer under the stock model while the replacement actor exists. LateUpdate
  // repeats this every 0.2 s, including inactive renderers, to catch parts added later.
  if (diavolo && body.modelLocator && body.modelLocator.modelTransform) foreach(var r in body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>()) r.forceRenderingOff=true;
  SetErased(erased);
 }
 /// <summary>
 /// Returns null when the prefab is missing, and callers check for that. The scale and material set
 /// depend on whether the code is "5kcr01"; every skinned mesh gets an EohSkinning so its aura can
 /// be toggled.
 /// </summary>
 GameObject Create(string code)
 {
  var asset = bundle.LoadAsset<GameObject>("Assets/Generated/" + code + "Visual.prefab");
  if (!asset) return null;
  var go = Instantiate(asset); go.name = code + " EOH visual"; go.AddComponent<ErasureVisible>(); go.transform.localScale*=code=="5kcr01"?1.05f:1.2f;
  (code=="5kcr01"?materials:actorMaterials).Apply(go, Asset<Shader>("Assets/CrimsonModel.shader"));
  foreach(var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>()) skin.gameObject.AddComponent<EohSkinning>();
  return go;
 }
 /// <summary>
 /// The crack burst plays only on a real change of state. Entering the erased state also opens a 2
 /// s support window, which keeps the stand and the aura on.
 /// </summary>
 public void SetErased(bool value)
 {
  if (body && value != erased) CrimsonFx.Burst(body.corePosition, "5dlv01_eff_crack00_0", 7f, 0.65f);
  erased = value; if (value) Support(2f); RefreshVisibility();
 }
 /// <summary>
 /// While erased, the actor stays visible only to the local user who owns this body. The stand
 /// additionally needs one reason to show: the erased state, a running attack that the stand
 /// primary is not performing as a targeted action, the support window, or the primary's own
 /// visibility.
 /// </summary>
 void RefreshVisibility()
 {
  bool actorVisible = !erased;
  if (erased && body) for (int i = 0; i < LocalUserManager.readOnlyLocalUsersList.Count; i++) if (LocalUserManager.readOnlyLocalUsersList[i].cachedBody==body) {actorVisible=true;break;}
  if (diavolo && diavolo.activeSelf != actorVisible) diavolo.SetActive(actorVisible);
  bool standVisible = actorVisible && (erased
   || (Time.time < attackUntil && !(standPrimary&& standPrimary.TargetedAction)) || Time.time < supportUntil || (standPrimary&& standPrimary.Visible));
  // The summon sound plays when the stand becomes visible and is throttled to once per 0.7 s, so
  // quick toggles do not repeat it.
  if (stand && stand.activeSelf != standVisible) {stand.SetActive(standVisible);if(standVisible&&Time.time>=nextSummon){nextSummon=Time.time+.7f;DiavoloAudio.Impact(body,"summon");}}
 }
 /// <summary>
 /// A non-independent move cancels the stand primary and plays its sound at once. An independent
 /// move defers the sound to PrimaryTime and resets the fixed-step ages so AttackAge starts from
 /// zero.
 /// </summary>
 public void Attack(string move, float duration, bool independent = false)
 {
  if (standPrimary && !independent) standPrimary.Cancel();
  independentPrimary=independent;primaryAudioPending=independent;primaryPrevious=primaryAge=0;primaryDuration=duration;grabbed=null;if(!independent&&!erased&&body)DiavoloAudio.Play(body,move);
  attackUntil = Time.time + duration; attackStarted = Time.time; attackMove = move;
 }
 /// <summary>
 /// The block holds for only 0.2 s per call, so the caller must keep calling while the block is
 /// held.
 /// </summary>
 public void HoldBlock(){independentPrimary=primaryAudioPending=false;if(standPrimary)standPrimary.Cancel();attackMove="block";attackUntil=Time.time+0.2f;}
 public void StopAttack(){independentPrimary=primaryAudioPending=false;attackUntil=0;}
 /// <summary>
 /// The barrage likewise lasts only 0.25 s past the last call. Only the first call resets
 /// attackStarted, so the barrage cycle keeps its phase across the calls that sustain it.
 /// </summary>
 public void SustainBarrage(bool first){if(first){attackStarted=Time.time;attackMove="barrage";} independentPrimary=primaryAudioPending=false;grabbed=null;attackUntil=Time.time+0.25f;}
 public void Support(float duration) { supportUntil = Time.time + duration; auraUntil=supportUntil; }
 public void UltimateLunge(CharacterBody target) { ultimateTarget = target; ultimateStarted = Time.time; }
 public void UltimateFinish() { ultimateTarget = null; }
 /// <summary>
 /// The impaled body is held for as long as the impale sound effect lasts, or 1.15 s if no duration
 /// is found.
 /// </summary>
 public void ImpaleContact(CharacterBody target){impaled=target;impaleHoldUntil=Time.time+DiavoloAudio.Duration("impact_impale_sfx",1.15f);DiavoloAudio.Impact(body,"impact_impale");}
 public string CurrentMove => Time.time < attackUntil ? attackMove : null;
 void CacheClips(Animation animation, string prefix)
 {
  // Disabling the Animation leaves SampleMoves as the only thing that poses the model. Each state
  // name is cut to the part after the last '|', then to the part from its first '_', and given a
  // prefix. For example, "Rig|x_atk_h1" becomes the key "actor_atk_h1". A later state with the
  // same key overwrites an earlier one.
  if (!animation) return; animation.Stop(); animation.enabled=false; foreach(AnimationState state in animation){int last=state.name.LastIndexOf('|');string shortName=state.name.Substring(last+1);int code=shortName.IndexOf('_');if(code>=0)clips[prefix+shortName.Substring(code)]=state.clip;}
 }
 void Sample(Animation animation, string prefix, string suffix, float phase, bool loop)
 { if (!animation || !clips.TryGetValue(prefix + suffix, out AnimationClip clip)) return; clip.SampleAnimation(animation.gameObject, (loop ? Mathf.Repeat(phase, 1) : Mathf.Clamp01(phase)) * clip.length); }
 void SampleMoves()
 {
  // The phase is the attack age over its duration, clamped to 0..1. The divisor is at least 0.01
  // s, so a zero-length attack does not divide by zero.
  bool attacking=Time.time<attackUntil;float age=AttackAge;float phase=Mathf.Clamp01(age/Mathf.Max(0.01f,AttackDuration));
  string stance=body.characterMotor && !body.characterMotor.isGrounded ? "_bas_jump_lp" : body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.05f ? "_bas_run_front" : "_bas_nut";
  // The locomotion clip restarts from its beginning whenever the stance changes. The run clip
  // loops every 0.633333 s and the others every 3.366667 s.
  if(locomotionClip!=stance){locomotionClip=stance;locomotionStarted=Time.time;}
  Sample(actorAnimation,"actor",stance,(Time.time-locomotionStarted)/(stance=="_bas_run_front"?0.633333f:3.366667f),true);
  Sample(standAnimation,"stand","_bas_s_nut",Time.time/2.7f,true);
  // These captures happen after the base idle pose and before any attack clip. That lets
  // LateUpdate restore the neutral pelvis and torso when it aims the barrage by hand.
  if(pelvis)pelvisNeutral=pelvis.localRotation;
  barrageTorso?.Capture();
  // Impale: the pose ramps 0 to 0.45 over 0.18 s divided by attack speed, holds there while the
  // impale sound plays, then finishes to 1 over 0.32 s. At attack speed 1.5 the ramp takes 0.12 s.
  if (!attacking)return;
  if(attackMove=="block"){Sample(actorAnimation,"actor","_grd_nut_lp",Time.time,true);Sample(standAnimation,"stand","_grd_s_nut_lp",Time.time,true);}
  else if(attackMove=="jump"){Sample(actorAnimation,"actor","_bas_jump",phase,false);Sample(standAnimation,"stand","_gmc_01_jump",phase,false);}
  else if(attackMove=="counter"){Sample(actorAnimation,"actor","_bas_jojo_02_lp",age/1.7f,true);Sample(standAnimation,"stand","_grd_s_nut_lp",age,true);}
  else if(attackMove=="ultimate"){Sample(actorAnimation,"actor","_bas_jojo_02_lp",age/1.7f,true);Sample(standAnimation,"stand","_atk_h1",Mathf.Min(.4f,age/0.35f*0.4f),false);}
  else if(attackMove=="charge"){Sample(actorAnimation,"actor","_spa_02_lp",age/0.767f,true);Sample(standAnimation,"stand","_spa_02_lp",age/0.767f,true);}
  else if(attackMove=="impale"){float aim=0.18f/Mathf.Max(0.1f,body.attackSpeed);float stop=DiavoloAudio.Duration("impact_impale_sfx",1.15f);float pose=age<aim?Mathf.Lerp(0,0.45f,age/aim):age<aim+stop?0.45f:Mathf.Lerp(0.45f,1,(age-aim-stop)/0.32f);Sample(actorAnimation,"actor","_spa_02_ed",pose,false);Sample(standAnimation,"stand","_spa_02_ed",pose,false);}
  else if(attackMove=="barrage"){if(standPrimary&&standPrimary.Visible&&!standPrimary.Arrived)return;float pairs=age/(0.12f/LocalStandCombat.StandPrimaryRules.AnimationSpeed(body.attackSpeed));string l=((int)pairs%2==0)?"_atk_l2":"_atk_l3";if (!standPrimary || !standPrimary.Continuous) Sample(actorAnimation,"actor","_atk_h1",0.25f,false);if(clips.ContainsKey("stand_dio_barrage"))Sample(standAnimation,"stand","_dio_barrage",age/0.7f,true);else Sample(standAnimation,"stand",l,Mathf.Lerp(0.15f,0.7f,Mathf.Repeat(pairs,1)),false);}
  else if(attackMove.StartsWith("chain",System.StringComparison.Ordinal)){string clip=attackMove=="chain1"?"_atk_l2":attackMove=="chain2"?"_atk_l3":"_atk_h1";float pose=phase<.35f?Mathf.Lerp(0.1f,.4f,phase/.35f):Mathf.Lerp(0.4f,1,(phase-.35f)/.65f);if (!standPrimary || !standPrimary.TargetedAction) Sample(actorAnimation,"actor",clip,pose,false);Sample(standAnimation,"stand",clip,pose,false);}
  else if(attackMove=="groundsmash"){if (!standPrimary || !standPrimary.TargetedAction) Sample(actorAnimation,"actor","_atk_h2",phase,false);Sample(standAnimation,"stand",clips.ContainsKey("stand_asbr_groundsmash")?"_asbr_groundsmash":"_atk_h2",phase,false);}
  else if(attackMove=="blood")Sample(actorAnimation,"actor","_spa_01_hit",Mathf.Lerp(0.05f,0.55f,phase),false);
  else if(attackMove=="grab"){if (!standPrimary || !standPrimary.TargetedAction) Sample(actorAnimation,"actor","_atk_h1",phase,false);float stop=independentPrimary?0.6538462f:0.7083333f;float pose=phase<=stop?Mathf.Lerp(0,.4f,phase/stop):Mathf.Lerp(.4f,1,(phase-stop)/(1-stop));Sample(standAnimation,"stand","_atk_h1",pose,false);}
  else {string clip=attackMove=="chop"?"_atk_h2":"_atk_h1";float stop=attackMove=="chop"?0.25f:0.36f;float pose=phase<=stop?Mathf.Lerp(0,.4f,phase/stop):Mathf.Lerp(.4f,1,(phase-stop)/(1-stop));Sample(actorAnimation,"actor",clip,pose,false);Sample(standAnimation,"stand",clip,pose,false);}
 }
 /// <summary>
 /// Only the actor is rebuilt on a skin change; the stand and its materials stay untouched. The old
 /// actor is deactivated before the deferred Destroy so it vanishes this frame. Its cached bones
 /// are cleared before the new model is searched.
 /// </summary>
 void RefreshActorSkin()
 {
  skinUsed=body.skinIndex;
  if(diavolo){diavolo.SetActive(false);Destroy(diavolo);}
  actorMaterials.Dispose(false);diavolo=Create(skinUsed==1?"5dvl11":"5dvl01");actorHand=null;actorSpace=null;hair=null;
  if(!diavolo)return;
  actorAnimation=diavolo.GetComponentInChildren<Animation>();CacheClips(actorAnimation,"actor");actorTransition=new PoseTransition(diavolo);actorSkins=diavolo.GetComponentsInChildren<EohSkinning>(true);
  if(skinUsed!=1)hair=new EohHairPose(diavolo);
  foreach(var t in diavolo.GetComponentsInChildren<Transform>())if(t.name.EndsWith(" r hand"))actorHand=t;
  foreach(var r in diavolo.GetComponentsInChildren<SkinnedMeshRenderer>())if(r.name.Contains(" body")){actorSpace=r.transform;break;}
 }
 void LateUpdate()
 {
  // The skin check needs the bundle, because Create loads prefabs directly from it.
  if (!body) return; if(bundle && body.skinIndex!=skinUsed)RefreshActorSkin();
  RefreshVisibility();
  if (diavolo && Time.time >= nextItemHide && body.modelLocator && body.modelLocator.modelTransform)
  {
   nextItemHide = Time.time + 0.2f;
   foreach (var renderer in body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
  }
  // The aura is on while erased or inside the aura window, except that the LowVfx setting turns it
  // off in the erased state. A charged jump limits the stand's material to legs above the feet
  // plus 1.25, enlarges the stand, and turns off the stand's aura.
  materials.SetErasureContrast(false); bool aura=(erased||Time.time<auraUntil)&&(!erased||!Plugin.LowVfx.Value);bool chargedJump=attackMove=="jump"&&Time.time<attackUntil;materials.LegsOnly(chargedJump,body.footPosition.y+1.25f);if(stand)stand.transform.localScale=standNormalScale*(chargedJump?1.1904763f:1);if(diavolo )foreach(var skin in actorSkins)skin.SetAura(aura); if (stand)foreach(var skin in standSkins)skin.SetAura(aura&&!chargedJump);
  bool attacking=Time.time<attackUntil;string move=attacking?attackMove:(body.characterMotor&&!body.characterMotor.isGrounded)?"jump"
    :(body.inputBank && body.inputBank.moveVector.sqrMagnitude>0.05f)?"run":"idle";
  if(attacking&&attackMove=="barrage"&&standPrimary&&standPrimary.Visible&&!standPrimary.Arrived)move="barrage_travel";
  // Blend time is 0.2 s at rest and min(0.18, 28% of the duration) while attacking. For example, a
  // 0.4 s attack blends over 0.112 s.
  float poseBlend=attacking?Mathf.Min(0.18f,AttackDuration*0.28f):0.2f;
  // With smoothing on, the transitions wrap SampleMoves so they can read the raw sampled pose and
  // blend toward it.
  if(Plugin.SmoothPoses.Value){actorTransition?.BeforeSample(move,attacking?attackStarted:0f,Time.time,poseBlend);standTransition?.BeforeSample(move,attacking?attackStarted:0f,Time.time,poseBlend);}
  SampleMoves();
  if(Plugin.SmoothPoses.Value){actorTransition?.AfterSample(Time.time);standTransition?.AfterSample(Time.time);}
  Quaternion rot = body.characterDirection ? Quaternion.Euler(0, body.characterDirection.yaw, 0) : transform.rotation;
  if (diavolo) diavolo.transform.SetPositionAndRotation(body.footPosition, rot);
  // The dodge sways the actor sideways along a half sine. The sway peaks at 0.65 m after 0.11 s
  // and returns to centre by 0.22 s.
  if (diavolo && Time.time - dodgeStarted < 0.22f) diavolo.transform.position += rot * Vector3.right * (Mathf.Sin((Time.time - dodgeStarted) / 0.22f * Mathf.PI) * 0.65f);
  // A new attack start, or the end of an attack, restarts the offset blend from wherever the stand
  // currently sits. The stand moves from behind-right (0.8, 0.3, -0.8) to in front (0.35, 0.15,
  // 1.3), eased over poseBlend.
  if(stand){float thisSequence=attacking?attackStarted:-1f;if(thisSequence!=standOffsetSequence){standOffsetSequence=thisSequence;standOffsetFrom=standOffset;standOffsetBegan=Time.time;}Vector3 standOffsetTo=attacking?new Vector3(.35f,.15f,1.3f):new Vector3(.8f,.3f,-0.8f);standOffset=Plugin.SmoothPoses.Value?Vector3.Lerp(standOffsetFrom,standOffsetTo,Mathf.SmoothStep(0,1,(Time.time-standOffsetBegan)/poseBlend)):standOffsetTo;stand.transform.SetPositionAndRotation(body.footPosition + rot * standOffset, rot);}
  // During the charged jump the stand stands on the actor's feet, which overrides the offset just
  // set.
  if (stand&&chargedJump)stand.transform.position=body.footPosition;
  if (stand && attackMove=="barrage")
  {
   // Throw, not beam: pose only the torso/arms (never the whole body, so the
   // walk/idle animation keeps driving the legs) and only outside the dash.
   if (attacking && body.inputBank && (!standPrimary || !standPrimary.Visible))
   {
    // Restores the pelvis and torso captured in SampleMoves before aiming. When the aim is nearly
    // vertical, the cross product is too short, so the actor's right is used as the side vector
    // instead.
    if(pelvis)pelvis.localRotation=pelvisNeutral;barrageTorso?.Apply();
    Vector3 aim = body.inputBank.aimDirection.normalized;
    Vector3 side = Vector3.Cross(Vector3.up, aim);
    if (side.sqrMagnitude < 0.01f) side = rot * Vector3.right;
    stand.transform.rotation = Quaternion.LookRotation(aim, Vector3.Cross(aim, side.normalized));
    if (leftShoulder && rightShoulder)
    {
     // The bone keeps some animation-clip offset from the rotation just set,
     // so centering the shoulders needs the bone's own offset cancelled.
     Vector3 offset = (CrimsonPose.VisualPosition(standSpace, leftShoulder)
      + CrimsonPose.VisualPosition(standSpace, rightShoulder)) * 0.5f;
     // The shoulders' midpoint is pulled to 1.5 m ahead of the body core along the aim.
     stand.transform.position += body.corePosition + aim * 1.5f - offset;
    }
    // One fist extends as the other returns, like a flipping piston:
    // the channel travels down the aim line. The flip is scaled by attack speed.
    float flip = (Time.time - attackStarted) * Mathf.Max(0.1f, body.attackSpeed) / 0.12f;
    // lead swings 0 to 1 and back once every two flips. At attack speed 1 the full cycle takes
    // 0.24 s, with the fists crossing between 1.7 and 3.2 m out, 0.32 m to either side.
    float lead = (Mathf.Sin(flip * Mathf.PI) + 1f) * 0.5f;
    Vector3 from = body.corePosition + aim * Mathf.Lerp(1.7f, 3.2f, lead) + side * 0.32f;
    Vector3 to   = body.corePosition + aim * Mathf.Lerp(3.2f, 1.7f, lead) - side * 0.32f;
    CrimsonPose.Arm(rightHand, standSpace, from, side);
    CrimsonPose.Arm(leftHand, standSpace, to, -side);
   }
  }
  // While the primary is visible, its rendered position overrides all placement above. The stand
  // sits 1.3 m lower and, except for ground smash, is shifted so its shoulder midpoint lands on
  // that position.
  if (stand && standPrimary && standPrimary.Visible)
  {
   Vector3 forward = Vector3.ProjectOnPlane(standPrimary.RenderDirection, Vector3.up);
   if (forward.sqrMagnitude < 0.001f) forward = rot * Vector3.forward;
   stand.transform.SetPositionAndRotation(standPrimary.RenderPosition - Vector3.up * 1.3f, Quaternion.LookRotation(forward));
   if (attackMove != "groundsmash" && leftShoulder && rightShoulder)
   {
    Vector3 offset = (CrimsonPose.VisualPosition(standSpace, leftShoulder) + CrimsonPose.VisualPosition(standSpace, rightShoulder)) * 0.5f;
    stand.transform.position += standPrimary.RenderPosition - offset;
   }
  }
  if (stand && attackMove == "groundsmash" && Time.time < attackUntil && (!standPrimary || !standPrimary.Visible))
  {
   float phase = Mathf.Clamp01((Time.time - attackStarted) / Mathf.Max(0.01f, attackUntil - attackStarted));
   // wind eases 0 to 1 by phase 0.6 and back to 0 by phase 1, pulling the stand to a point one
   // metre short of smashTarget and returning it.
   float wind = phase <= 0.6f ? Mathf.SmoothStep(0f, 1f, phase / 0.6f) : 1f - Mathf.SmoothStep(0f, 1f, (phase - 0.6f) / 0.4f);
   stand.transform.position = Vector3.Lerp(stand.transform.position, smashTarget - rot * Vector3.forward, wind);
  }
  if (hair != null) hair.Apply(-(rot * Vector3.forward));
  // Target-lock ultimate: the Stand closes with the locked foe and its left
  // hand takes hold of them.
  if (stand && ultimateTarget && attackMove == "ultimate" && Time.time < attackUntil)
  {
   // The stand stops the target's radius plus 0.65 m short and one metre low. The lerp starts from
   // this frame's offset position, so it fully reaches the goal once 0.35 s have passed. The left
   // hand grabs from 0.3 s.
   Vector3 insight = ultimateTarget.corePosition - body.corePosition;
   Vector3 direction = insight.sqrMagnitude > 0.01f ? insight.normalized : rot * Vector3.forward;
   Vector3 goal = ultimateTarget.corePosition - direction * (ultimateTarget.radius + 0.65f) - Vector3.up;
   stand.transform.position = Vector3.Lerp(stand.transform.position, goal,
    Mathf.SmoothStep(0f, 1f, (Time.time - ultimateStarted) / 0.35f));
   Vector3 facing = Vector3.ProjectOnPlane(direction, Vector3.up);
   if (facing.sqrMagnitude > 0.01f) stand.transform.rotation = Quaternion.LookRotation(facing);
   if (Time.time - ultimateStarted >= 0.3f)
    CrimsonPose.Arm(leftHand, standSpace, ultimateTarget.corePosition + Vector3.up * Mathf.Min(0.5f, ultimateTarget.radius),
     -stand.transform.right + Vector3.up);
  }
  // Hold the impaled body at the point of contact.
  if (impaled && rightHand && attackMove == "impale" && Time.time < attackUntil && Time.time < impaleHoldUntil)
  {CrimsonPose.Arm(rightHand,standSpace,impaled.corePosition,rot*Vector3.right);CrimsonPose.Arm(actorHand,actorSpace,impaled.corePosition,rot*Vector3.right);}
  // The uppercut draws the blood sword: the actor's hand travels out into
  // the aim direction and back.
  if(attackMove=="blood"&&Time.time<attackUntil&&body.inputBank&&actorHand){float age=Time.time-attackStarted;float amount=age<=0.18f?Mathf.SmoothStep(0,1,age/0.18f):1-Mathf.SmoothStep(0,1,(age-0.18f)/0.42f);Vector3 from=CrimsonPose.VisualPosition(actorSpace,actorHand);CrimsonPose.Arm(actorHand,actorSpace,Vector3.Lerp(from,body.corePosition+body.inputBank.aimDirection*1.1f,amount),rot*Vector3.right);}
  // Seize: the left hand takes the victim at torso height and holds them up
  // in front, angled downward through our own rotation.
  if (grabbed && attackMove == "grab" && Time.time < attackUntil && (!independentPrimary || (standPrimary && standPrimary.Arrived)))
  {
   // The hold point is the victim's core, raised by up to 0.5 m or the victim's radius, whichever
   // is smaller.
   Vector3 hold = grabbed.corePosition + Vector3.up * Mathf.Min(0.5f, grabbed.radius);
   CrimsonPose.Arm(leftHand, standSpace, hold, -body.transform.right + Vector3.up);
   // Late in the move the right fist reels in toward the held victim.
   float age=AttackAge*(independentPrimary?1.3f:1.2f)/Mathf.Max(0.1f,AttackDuration);
   // The reel runs from scaled age 0.65 to 0.85. For example, an independent grab at age 0.6 of
   // duration 1 gives 0.78, so the fist is 65% of the way in.
   float reel = Mathf.Clamp01((age - 0.65f) / 0.2f);
   if (rightHand) CrimsonPose.Arm(rightHand, standSpace, Vector3.Lerp(CrimsonPose.VisualPosition(standSpace,rightHand), hold + Vector3.up * 0.25f, reel), body.transform.right + Vector3.up * 0.3f);
  }
 }
 public void Blood(Ray aim) { BloodFx.Throw(aim); }
 /// <summary>
 /// Both visuals are destroyed with this component, and both material sets are disposed.
 /// </summary>
 void OnDestroy(){foreach(var p in new[]{diavolo,stand}) if(p)Destroy(p); materials.Dispose(false);actorMaterials.Dispose(false);}
}
