/*
 * Builds and drives a separate visual for a character body: an actor model and a companion stand
 * model loaded from an asset bundle, with the body's own renderers hidden. Gameplay code calls the
 * public methods, which only store targets and Time.time stamps. LateUpdate reads that state each
 * frame to set visibility and aura, sample cached animation clips into both models, place the
 * stand around the body, and then bend arm bones toward targets for some moves. Clips are stored
 * under "actor" or "stand" plus a name suffix, and sampling looks them up the same way. OnDestroy
 * removes both models and releases their materials.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Diavolo
{
    public sealed class DiavoloPresentation : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance shares one bundle. Whichever of Asset or Start runs first
        /// loads it.
        /// </summary>
        private static AssetBundle bundle;
        private CharacterBody body;
        private GameObject diavolo, stand;
        private Animation actorAnimation, standAnimation;
        /// <summary>
        /// All timers are compared with Time.time. dodgeStarted starts at -10 so the dodge offset
        /// in LateUpdate is off until Dodge is called. standOffsetSequence starts at -1, the value
        /// LateUpdate uses when no move is posing.
        /// </summary>
        private float attackUntil, supportUntil, auraUntil, nextItemHide, dodgeStarted = -10f, standOffsetSequence = -1f;
        /// <summary>
        /// Starts at the idle offset that LateUpdate targets when no move is active.
        /// </summary>
        private Vector3 standOffset = new Vector3(0.8f, 0.3f, -0.8f);
        private bool erased;
        private CharacterBody grabbed, impaled, ultimateTarget;
        private float ultimateStarted, impaleHoldUntil, grabStarted;
        /// <summary>
        /// Empty arrays rather than null, so the aura loops in LateUpdate work before any model
        /// exists.
        /// </summary>
        private EohSkinning[] actorSkins = new EohSkinning[0], standSkins = new EohSkinning[0];
        private Transform leftHand, rightHand, standSpace, leftShoulder, rightShoulder, pelvis;
        private Quaternion pelvisNeutral;
        private Vector3 standNormalScale;
        private readonly EohMaterials materials = new EohMaterials(), actorMaterials = new EohMaterials();
        private float nextSummon;
        private BarrageTorsoPose barrageTorso;
        private Transform actorHand, actorSpace;
        private string attackMove;
        private float attackStarted;
        private EohHairPose hair;
        private PoseTransition actorTransition, standTransition;
        private Vector3 standOffsetFrom, smashTarget;
        private float standOffsetBegan;
        /// <summary>
        /// Skin index the actor was built with. LateUpdate rebuilds the actor when body.skinIndex
        /// no longer matches.
        /// </summary>
        private uint skinUsed;
        private readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        /// <summary>
        /// Sets both windows to now plus duration, so a shorter later call cuts an earlier, longer
        /// window short.
        /// </summary>
        public void Support(float duration) { supportUntil = Time.time + duration; auraUntil = supportUntil; }
        public void UltimateLunge(CharacterBody target) { ultimateTarget = target; ultimateStarted = Time.time; }
        public void UltimateFinish() { ultimateTarget = null; }
        public void ImpaleContact(CharacterBody target)
        {
            impaled = target;
            // Uses the same DiavoloAudio.Duration call as the impale branch of SampleMoves, so the
            // arm hold and the held pose last equally long.
            impaleHoldUntil = Time.time + DiavoloAudio.Duration("impact_impale_sfx", 1.15f);
            DiavoloAudio.Impact(body, "impact_impale");
        }
        /// <summary>
        /// Returns null once the window has passed, even though attackMove keeps the last name.
        /// </summary>
        public string CurrentMove { get { return Time.time < attackUntil ? attackMove : null; } }
        public void SetSmashTarget(Vector3 point) { smashTarget = point; }
        public void Dodge() { dodgeStarted = Time.time; }
        public void SetGrabTarget(CharacterBody target) { grabbed = target; grabStarted = Time.time; }

        /// <summary>
        /// Lazily loads "diavoloassets" from the folder of the Plugin assembly. Returns null when
        /// the file is absent or the asset is not in the bundle.
        /// </summary>
        public static T Asset<T>(string name) where T : UnityEngine.Object
        {
            if (!bundle)
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "diavoloassets");
                if (System.IO.File.Exists(path)) bundle = AssetBundle.LoadFromFile(path);
            }
            return bundle ? bundle.LoadAsset<T>(name) : null;
        }

        /// <summary>
        /// Builds the models. The early return when the bundle is missing leaves every model field
        /// null. LateUpdate null-checks them, so the body keeps its own renderers.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "diavoloassets");
            if (!bundle && System.IO.File.Exists(path)) bundle = AssetBundle.LoadFromFile(path);
            if (!bundle) { Debug.LogWarning("Diavolo: missing diavoloassets bundle; using Mercenary placeholder."); return; }
            skinUsed = body.skinIndex;
            // Skin index 1 selects the alternate actor prefab. Any other index uses the default
            // one.
            diavolo = Create(body.skinIndex == 1u ? "5dvl11" : "5dvl01");
            stand = Create("5kcr01");
            if (diavolo) actorAnimation = diavolo.GetComponentInChildren<Animation>();
            if (stand) { standNormalScale = stand.transform.localScale; barrageTorso = new BarrageTorsoPose(stand); }
            if (stand) standAnimation = stand.GetComponentInChildren<Animation>();
            if (actorAnimation) actorAnimation.cullingType = AnimationCullingType.AlwaysAnimate;
            if (standAnimation) standAnimation.cullingType = AnimationCullingType.AlwaysAnimate;
            // Hair posing is set up only for skins other than 1.
            if (diavolo && skinUsed != 1u) hair = new EohHairPose(diavolo);
            // Runs before the two bundle clips below are stored, so those entries replace any
            // cached clip with the same key.
            CacheClips(actorAnimation, "actor"); CacheClips(standAnimation, "stand");
            if (diavolo) { actorTransition = new PoseTransition(diavolo); actorSkins = diavolo.GetComponentsInChildren<EohSkinning>(true); }
            if (stand) { standTransition = new PoseTransition(stand); standSkins = stand.GetComponentsInChildren<EohSkinning>(true); }
            AnimationClip smash = Asset<AnimationClip>("Assets/Generated/ASBRGroundSmash.anim");
            if (smash) clips["stand_asbr_groundsmash"] = smash; else Debug.LogWarning("Diavolo: ASBR ground smash clip missing; using EOH heavy fallback.");
            AnimationClip barrage = Asset<AnimationClip>("Assets/Generated/DioBarrage.anim");
            if (barrage)
                clips["stand_dio_barrage"] = barrage;
            if (diavolo)
            {
                // The loop does not stop at a match, so the last transform whose name ends in " r
                // hand" wins.
                foreach (Transform t in diavolo.GetComponentsInChildren<Transform>())
                    if (t.name.EndsWith(" r hand")) actorHand = t;
                // The first skinned renderer whose name contains " body" becomes the reference
                // space passed to CrimsonPose.
                foreach (SkinnedMeshRenderer r in diavolo.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (r.name.Contains(" body")) { actorSpace = r.transform; break; }
            }
            if (stand)
            {
                foreach (Transform t in stand.GetComponentsInChildren<Transform>())
                {
                    if (t.name.EndsWith(" l upperarm")) leftShoulder = t;
                    if (t.name.EndsWith(" r upperarm")) rightShoulder = t;
                    if (t.name.EndsWith(" pelvis")) pelvis = t;
                    // As with the actor, the last matching bone of each kind is kept.
                    if (t.name.EndsWith(" l hand")) leftHand = t; if (t.name.EndsWith(" r hand")) rightHand = t;
                }
                foreach (SkinnedMeshRenderer r in stand.GetComponentsInChildren<SkinnedMeshRenderer>()) if (r.name.Contains(" body")) { standSpace = r.transform; break; }
            }
            // The body's renderers are hidden only if an actor model exists. LateUpdate repeats
            // this every 0.2 s, including inactive children.
            Renderer[] hidden = body.modelLocator && body.modelLocator.modelTransform ? body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>() : null;
            if (diavolo && hidden != null) foreach (Renderer r in hidden) r.forceRenderingOff = true;
            // Called with the current value, so no burst plays, but visibility is applied. If
            // erased was set before Start, Support is also renewed.
            SetErased(erased);
        }

        /// <summary>
        /// Returns null when the prefab is missing. The stand code gets 1.05 scale and its own
        /// material set. Other codes get 1.2 scale and the actor set, which lets RefreshActorSkin
        /// dispose only the actor's materials.
        /// </summary>
        private GameObject Create(string code)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>("Assets/Generated/" + code + "Visual.prefab");
            if (!prefab) return null;
            GameObject instance = Instantiate(prefab);
            instance.name = code + " EOH visual";
            instance.AddComponent<ErasureVisible>();
            instance.transform.localScale *= code == "5kcr01" ? 1.05f : 1.2f;
            (code == "5kcr01" ? materials : actorMaterials).Apply(instance, Asset<Shader>("Assets/CrimsonModel.shader"));
            foreach (SkinnedMeshRenderer r in instance.GetComponentsInChildren<SkinnedMeshRenderer>()) r.gameObject.AddComponent<EohSkinning>();
            return instance;
        }

        /// <summary>
        /// The crack burst plays only when the value changes and a body exists. Erasing also opens
        /// a 2 s support window, which keeps the stand and aura visible.
        /// </summary>
        public void SetErased(bool value)
        {
            if (body && value != erased) CrimsonFx.Burst(body.corePosition, "5dlv01_eff_crack00_0", 7f, .65f);
            erased = value;
            if (value) Support(2f);
            RefreshVisibility();
        }

        private void RefreshVisibility()
        {
            // "hide" actually holds whether the models are shown. Not erased means shown. Erased
            // means shown only when a local user controls this body, so other players' erased
            // bodies show nothing.
            bool hide = !erased;
            if (erased && body)
                foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                    if (user.cachedBody == body) { hide = true; break; }
            if (diavolo && diavolo.activeSelf != hide) diavolo.SetActive(hide);
            // The stand is shown only while the actor is shown and the body is erased, or inside
            // the attack or support window.
            bool active = hide && (erased || Time.time < attackUntil || Time.time < supportUntil);
            if (stand && stand.activeSelf != active)
            {
                stand.SetActive(active);
                // The summon sound plays at most once per 0.7 s, and only when the stand switches
                // on.
                if (active && Time.time >= nextSummon) { nextSummon = Time.time + .7f; DiavoloAudio.Impact(body, "summon"); }
            }
        }

        public void Attack(string move, float duration)
        {
            // The move sound is skipped while erased.
            if (!erased && body) DiavoloAudio.Play(body, move);
            attackUntil = Time.time + duration;
            attackStarted = Time.time;
            attackMove = move;
        }
        /// <summary>
        /// Sets only a 0.2 s window and leaves attackStarted alone, so the block lapses unless
        /// called again each frame.
        /// </summary>
        public void HoldBlock() { attackMove = "block"; attackUntil = Time.time + .2f; }
        /// <summary>
        /// Only ends the window. attackMove keeps its value, and every check also requires
        /// Time.time &lt; attackUntil.
        /// </summary>
        public void StopAttack() { attackUntil = 0f; }

        /// <summary>
        /// Stops and disables the Animation so it no longer drives bones; poses come only from
        /// Sample. Key example: state "rig|abc_atk_h1" becomes "abc_atk_h1" after the last '|',
        /// then "_atk_h1" from the first '_', giving "actor_atk_h1". Names without '_' are skipped,
        /// and duplicate keys overwrite.
        /// </summary>
        private void CacheClips(Animation animation, string prefix)
        {
            if (!animation) return;
            animation.Stop();
            animation.enabled = false;
            foreach (AnimationState state in animation)
            {
                int separator = state.name.LastIndexOf('|');
                string name = state.name.Substring(separator + 1);
                int marker = name.IndexOf('_');
                if (marker >= 0) clips[prefix + name.Substring(marker)] = state.clip;
            }
        }

        private void Sample(Animation animation, string prefix, string suffix, float phase, bool loop)
        {
            if (!animation || !clips.TryGetValue(prefix + suffix, out AnimationClip clip)) return;
            // Looped phases wrap (2.3 becomes 0.3), others clamp to 0..1, then scale by clip
            // length. A missing clip or Animation does nothing, leaving the pose from the earlier
            // sample this frame.
            clip.SampleAnimation(animation.gameObject, (loop ? Mathf.Repeat(phase, 1f) : Mathf.Clamp01(phase)) * clip.length);
        }

        /// <summary>
        /// Later samples overwrite bones set by earlier ones. So the idle base goes on both models
        /// first, rest poses are captured, and then the move clip replaces the base. Duration is
        /// floored at 0.01 s so a zero-length window cannot divide by zero.
        /// </summary>
        private void SampleMoves()
        {
            bool attacking = Time.time < attackUntil;
            float elapsed = Time.time - attackStarted;
            float progress = Mathf.Clamp01(elapsed / Mathf.Max(.01f, attackUntil - attackStarted));
            string idle = body.characterMotor && !body.characterMotor.isGrounded ? "_bas_jump_lp" : body.inputBank && body.inputBank.moveVector.sqrMagnitude > .05f ? "_bas_run_front" : "_bas_nut";
            // Phase is seconds divided by loop length; for example, the run loop repeats every
            // 0.633333 s.
            Sample(actorAnimation, "actor", idle, Time.time / (idle == "_bas_run_front" ? .633333f : 3.366667f), true);
            Sample(standAnimation, "stand", "_bas_s_nut", Time.time / 2.7f, true);
            // Captured after idle sampling and before the move clip, so the barrage code in
            // LateUpdate can restore this rest rotation.
            if (pelvis) pelvisNeutral = pelvis.localRotation;
            if (barrageTorso != null) barrageTorso.Capture();
            if (!attacking) return;
            // Raw seconds are passed as phase, so the guard loops cycle once per second whatever
            // their clip length.
            if (attackMove == "block") { Sample(actorAnimation, "actor", "_grd_nut_lp", Time.time, true); Sample(standAnimation, "stand", "_grd_s_nut_lp", Time.time, true); return; }
            if (attackMove == "jump") { Sample(actorAnimation, "actor", "_bas_jump", progress, false); Sample(standAnimation, "stand", "_gmc_01_jump", progress, false); return; }
            if (attackMove == "counter")
            {
                Sample(actorAnimation, "actor", "_bas_jojo_02_lp", elapsed / 1.7f, true);
                Sample(standAnimation, "stand", "_grd_s_nut_lp", elapsed, true); return;
            }
            if (attackMove == "ultimate")
            {
                Sample(actorAnimation, "actor", "_bas_jojo_02_lp", elapsed / 1.7f, true);
                // The stand phase rises from 0 to 0.4 over 0.35 s and then holds at 0.4.
                Sample(standAnimation, "stand", "_atk_h1", Mathf.Min(.4f, elapsed / .35f * .4f), false); return;
            }
            if (attackMove == "charge")
            {
                Sample(actorAnimation, "actor", "_spa_02_lp", elapsed / .767f, true);
                Sample(standAnimation, "stand", "_spa_02_lp", elapsed / .767f, true); return;
            }
            if (attackMove == "impale")
            {
                float lead = .18f / Mathf.Max(.1f, body.attackSpeed);
                float hold = DiavoloAudio.Duration("impact_impale_sfx", 1.15f);
                // Lead is 0.18 s divided by attackSpeed (floored at 0.1); at attackSpeed 2 it is
                // 0.09 s. Phase ramps to 0.45 over the lead, holds for the impale sound length,
                // then goes to 1 over 0.32 s.
                float p = elapsed < lead ? Mathf.Lerp(0f, .45f, elapsed / lead) : elapsed < lead+hold ? .45f : Mathf.Lerp(.45f, 1f, (elapsed - lead - hold) / .32f);
                Sample(actorAnimation, "actor", "_spa_02_ed", p, false); Sample(standAnimation, "stand", "_spa_02_ed", p, false); return;
            }
            if (attackMove == "barrage")
            {
                // One phase unit lasts 0.12 / attackSpeed seconds. Without the dedicated barrage
                // clip, the stand alternates two left punches each unit within 0.15..0.7 of the
                // clip. The actor holds a fixed 0.25 of _atk_h1.
                float barragePhase = elapsed / (.12f / Mathf.Max(.1f, body.attackSpeed));
                string left = ((int)barragePhase) % 2 == 0 ? "_atk_l2" : "_atk_l3";
                Sample(actorAnimation, "actor", "_atk_h1", .25f, false);
                if (clips.ContainsKey("stand_dio_barrage")) Sample(standAnimation, "stand", "_dio_barrage", elapsed / .7f, true);
                else Sample(standAnimation, "stand", left, Mathf.Lerp(.15f, .7f, Mathf.Repeat(barragePhase, 1f)), false); return;
            }
            if (attackMove.StartsWith("chain", StringComparison.Ordinal))
            {
                // chain1 maps to _atk_l2, chain2 to _atk_l3, and any other chain name to _atk_h1.
                string move = attackMove == "chain1" ? "_atk_l2" : attackMove == "chain2" ? "_atk_l3" : "_atk_h1";
                // The first 35% of progress covers pose 0.1..0.4 and the rest covers 0.4..1. For
                // example, progress 0.675 gives 0.4 + 0.6 × 0.5 = 0.7.
                float hitPose = progress < .35f ? Mathf.Lerp(.1f, .4f, progress / .35f) : Mathf.Lerp(.4f, 1f, (progress - .35f) / .65f);
                Sample(actorAnimation, "actor", move, hitPose, false); Sample(standAnimation, "stand", move, hitPose, false); return;
            }
            if (attackMove == "groundsmash")
            {
                Sample(actorAnimation, "actor", "_atk_h2", progress, false);
                Sample(standAnimation, "stand", clips.ContainsKey("stand_asbr_groundsmash") ? "_asbr_groundsmash" : "_atk_h2", progress, false);
                return;
            }
            if (attackMove == "blood")
            {
                // Only the actor is sampled, so the stand keeps its idle pose.
                Sample(actorAnimation, "actor", "_spa_01_hit", Mathf.Lerp(.05f, .55f, progress), false);
                return;
            }
            if (attackMove == "grab")
            {
                Sample(actorAnimation, "actor", "_atk_h1", progress, false);
                // The stand stays at phase 0 until progress reaches about 0.54 (1.2p = 0.65) and
                // reaches 1 at about 0.96.
                Sample(standAnimation, "stand", "_atk_h1", Mathf.Clamp01((progress * 1.2f - .65f) / .5f), false);
                return;
            }
            // Any other move name lands here. "chop" uses _atk_h2 with a 0.25 wind-up; everything
            // else uses _atk_h1 with 0.36. For chop at progress 0.5: 0.4 + 0.6 × (0.25 / 0.75) =
            // 0.6.
            bool heavySmash = attackMove == "chop";
            string move2 = heavySmash ? "_atk_h2" : "_atk_h1";
            float withdraw = heavySmash ? .25f : .36f;
            float pose = progress <= withdraw ? Mathf.Lerp(0f, .4f, progress / withdraw) : Mathf.Lerp(.4f, 1f, (progress - withdraw) / (1f - withdraw));
            Sample(actorAnimation, "actor", move2, pose, false); Sample(standAnimation, "stand", move2, pose, false);
        }

        private void RefreshActorSkin()
        {
            skinUsed = body.skinIndex;
            // Deactivated first because Unity's Destroy takes effect only at the end of the frame.
            if (diavolo) { diavolo.SetActive(false); Destroy(diavolo); }
            actorMaterials.Dispose(false);
            diavolo = Create(skinUsed == 1u ? "5dvl11" : "5dvl01");
            // Cleared before the early return so no reference into the destroyed model remains.
            actorHand = null; actorSpace = null; hair = null;
            if (!diavolo) return;
            actorAnimation = diavolo.GetComponentInChildren<Animation>();
            CacheClips(actorAnimation, "actor");
            actorTransition = new PoseTransition(diavolo);
            actorSkins = diavolo.GetComponentsInChildren<EohSkinning>(true);
            if (skinUsed != 1u) hair = new EohHairPose(diavolo);
            foreach (Transform t in diavolo.GetComponentsInChildren<Transform>())
                if (t.name.EndsWith(" r hand")) actorHand = t;
            foreach (SkinnedMeshRenderer r in diavolo.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (r.name.Contains(" body")) { actorSpace = r.transform; break; }
        }

        /// <summary>
        /// Order matters: visibility, body hiding and aura first, then clip sampling wrapped by
        /// pose transitions, then placement, and last the procedural arm and position overrides,
        /// which sampling would otherwise overwrite.
        /// </summary>
        private void LateUpdate()
        {
            if (!body) return;
            if (bundle && body.skinIndex != skinUsed) RefreshActorSkin();
            RefreshVisibility();
            if (diavolo && Time.time >= nextItemHide && body.modelLocator && body.modelLocator.modelTransform)
            {
                nextItemHide = Time.time + .2f;
                foreach (Renderer r in body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
            }
            materials.SetErasureContrast(false);
            // Aura shows while erased or inside the aura window, but not while erased with LowVfx
            // enabled.
            bool showAura = (erased || Time.time < auraUntil) && !(erased && Plugin.LowVfx.Value);
            bool jumpMove = attackMove == "jump" && Time.time < attackUntil;
            materials.LegsOnly(jumpMove, body.footPosition.y + 1.25f);
            if (stand) stand.transform.localScale = standNormalScale * (jumpMove ? 1.1904763f : 1f);
            if (diavolo) foreach (var skin in actorSkins) skin.SetAura(showAura);
            if (stand) foreach (var skin in standSkins) skin.SetAura(showAura && !jumpMove);
            bool posing = Time.time < attackUntil;
            // The idle choices jump, run and idle mirror the base clip choice in SampleMoves.
            string poseMove = posing ? attackMove : body.characterMotor && !body.characterMotor.isGrounded ? "jump" : body.inputBank && body.inputBank.moveVector.sqrMagnitude > .05f ? "run" : "idle";
            // Transition time: during moves 0.06 s divided by attackSpeed (floored at 1),
            // otherwise 0.1 s. It also sets the stand offset blend time below.
            float speed = posing ? .06f / Mathf.Max(1f, body.attackSpeed) : .1f;
            if (Plugin.SmoothPoses.Value)
            {
                // attackStarted identifies the current move; 0 stands for any non-move pose.
                if (actorTransition != null) actorTransition.BeforeSample(poseMove, posing ? attackStarted : 0f, Time.time, speed);
                if (standTransition != null) standTransition.BeforeSample(poseMove, posing ? attackStarted : 0f, Time.time, speed);
            }
            SampleMoves();
            if (Plugin.SmoothPoses.Value)
            {
                if (actorTransition != null) actorTransition.AfterSample(Time.time);
                if (standTransition != null) standTransition.AfterSample(Time.time);
            }
            Quaternion direction = body.characterDirection ? Quaternion.Euler(0f, body.characterDirection.yaw, 0f) : transform.rotation;
            Quaternion yaw = direction;
            if (diavolo) diavolo.transform.SetPositionAndRotation(body.footPosition, yaw);
            // The actor shifts along the facing's right on a sine arc, peaking at 0.65 after 0.11
            // s and returning to 0 at 0.22 s.
            if (diavolo && Time.time - dodgeStarted < .22f) diavolo.transform.position += direction * Vector3.right * (Mathf.Sin((Time.time - dodgeStarted) / .22f * Mathf.PI) * .65f);
            if (stand)
            {
                float sequence = posing ? attackStarted : -1f;
                // A new attack, or the end of one, restarts the blend from wherever the offset
                // currently is.
                if (sequence != standOffsetSequence) { standOffsetSequence = sequence; standOffsetFrom = standOffset; standOffsetBegan = Time.time; }
                // The stand sits ahead and to the right during moves, and behind and to the right
                // otherwise, in facing space.
                Vector3 target = posing ? new Vector3(.35f, .15f, 1.3f) : new Vector3(.8f, .3f, -.8f);
                // SmoothStep over speed seconds. With speed 0.1, the midpoint is reached after
                // 0.05 s.
                standOffset = Plugin.SmoothPoses.Value ? Vector3.Lerp(standOffsetFrom, target, Mathf.SmoothStep(0f, 1f, (Time.time - standOffsetBegan) / speed)) : target;
                stand.transform.SetPositionAndRotation(body.footPosition + direction * standOffset, yaw);
            }
            if (stand && jumpMove) { stand.transform.position = body.footPosition; }
            if (stand && attackMove == "barrage" && posing && body.inputBank)
            {
                // Undoes any pelvis rotation from the move clip, using the rest value captured in
                // SampleMoves.
                if (pelvis) pelvis.localRotation = pelvisNeutral;
                if (barrageTorso != null) barrageTorso.Apply();
                Vector3 aim = body.inputBank.aimDirection.normalized;
                // When aim is nearly vertical the cross product vanishes, so the facing's right is
                // used instead.
                Vector3 right = Vector3.Cross(Vector3.up, aim); if (right.sqrMagnitude < .01f) right = direction * Vector3.right;
                stand.transform.rotation = Quaternion.LookRotation(aim, Vector3.Cross(aim, right.normalized));
                if (leftShoulder && rightShoulder)
                {
                    Vector3 parentShoulder = (CrimsonPose.VisualPosition(standSpace, leftShoulder) + CrimsonPose.VisualPosition(standSpace, rightShoulder)) * .5f;
                    // Shifts the stand so its shoulder midpoint sits 1.5 units ahead of the body's
                    // core along the aim.
                    stand.transform.position += body.corePosition + aim * 1.5f - parentShoulder;
                }
                // Fists alternate: each hand swings between 1.7 and 3.2 units along the aim in
                // opposite phase, with a full cycle every 0.24 / attackSpeed seconds and 0.32
                // units to each side.
                float phase = (Time.time - attackStarted) * Mathf.Max(.1f, body.attackSpeed) / .12f;
                CrimsonPose.Arm(rightHand, standSpace, body.corePosition + aim * Mathf.Lerp(1.7f, 3.2f, (Mathf.Sin(phase * Mathf.PI)+1f)*.5f) + right * .32f, right);
                CrimsonPose.Arm(leftHand, standSpace, body.corePosition + aim * Mathf.Lerp(3.2f, 1.7f, (Mathf.Sin(phase * Mathf.PI)+1f)*.5f) - right * .32f, -right);
            }
            if (stand && attackMove == "groundsmash" && Time.time < attackUntil)
            {
                float p = Mathf.Clamp01((Time.time - attackStarted) / Mathf.Max(.01f, attackUntil - attackStarted));
                // Blend rises from 0 to 1 over the first 60% of the move and falls back over the
                // last 40%. The goal is one unit behind smashTarget along the facing.
                float blend = p <= .6f ? Mathf.SmoothStep(0f, 1f, p / .6f) : 1f - Mathf.SmoothStep(0f, 1f, (p - .6f) / .4f);
                stand.transform.position = Vector3.Lerp(stand.transform.position, smashTarget - direction * Vector3.forward, blend);
            }
            if (hair != null) hair.Apply(-(direction * Vector3.forward));
            if (stand && ultimateTarget && attackMove == "ultimate" && Time.time < attackUntil)
            {
                Vector3 direct = ultimateTarget.corePosition - body.corePosition;
                Vector3 forward = direct.sqrMagnitude > .01f ? direct.normalized : direction * Vector3.forward;
                // The goal sits on the near side of the target, radius + 0.65 units from its core
                // and one unit lower.
                Vector3 foot = ultimateTarget.corePosition - forward * (ultimateTarget.radius + .65f) - Vector3.up;
                // The move completes 0.35 s after UltimateLunge.
                stand.transform.position = Vector3.Lerp(stand.transform.position, foot, Mathf.SmoothStep(0f, 1f, (Time.time - ultimateStarted)/.35f));
                Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
                if (flat.sqrMagnitude > .01f) stand.transform.rotation = Quaternion.LookRotation(flat);
                // From 0.3 s on, the left hand reaches to the target's core, raised by the
                // target's radius up to 0.5.
                if (Time.time-ultimateStarted >= .3f) { Vector3 d = ultimateTarget.corePosition + Vector3.up * Mathf.Min(.5f, ultimateTarget.radius); CrimsonPose.Arm(leftHand, standSpace, d, -stand.transform.right + Vector3.up); }
            }
            // Both right hands stay on the impaled body until the sound-length hold or the move
            // window ends, whichever comes first.
            if (impaled && rightHand && attackMove == "impale" && Time.time < attackUntil && Time.time < impaleHoldUntil)
            { CrimsonPose.Arm(rightHand, standSpace, impaled.corePosition, direction * Vector3.right); CrimsonPose.Arm(actorHand, actorSpace, impaled.corePosition, direction * Vector3.right); }
            if (attackMove == "blood" && Time.time < attackUntil && body.inputBank && actorHand)
            {
                float elapsed = Time.time - attackStarted;
                // The hand reaches out over 0.18 s to 1.1 units along the aim from the core, then
                // returns over 0.42 s. The rest position is read after sampling.
                float blend = elapsed <= .18f ? Mathf.SmoothStep(0f, 1f, elapsed/.18f) : 1f - Mathf.SmoothStep(0f, 1f, (elapsed-.18f)/.42f);
                Vector3 rest = CrimsonPose.VisualPosition(actorSpace, actorHand);
                CrimsonPose.Arm(actorHand, actorSpace, Vector3.Lerp(rest, body.corePosition + body.inputBank.aimDirection * 1.1f, blend), direction * Vector3.right);
            }
            if (grabbed && attackMove == "grab" && Time.time < attackUntil)
            {
                Vector3 gripTarget = grabbed.corePosition + Vector3.up * Mathf.Min(.5f, grabbed.radius);
                CrimsonPose.Arm(leftHand, standSpace, gripTarget, -body.transform.right + Vector3.up);
                // Uses grabStarted rather than attackStarted and the same 1.2 scale as the stand
                // clip. The right hand closes in between 0.65 and 0.85 of that progress.
                float progress = (Time.time-grabStarted) * 1.2f / Mathf.Max(.1f, attackUntil-attackStarted);
                float lock_ = Mathf.Clamp01((progress - .65f) / .2f);
                if (rightHand) CrimsonPose.Arm(rightHand, standSpace, Vector3.Lerp(CrimsonPose.VisualPosition(standSpace, rightHand), gripTarget + Vector3.up * .25f, lock_), body.transform.right+ Vector3.up*.3f);
            }
        }

        public void Blood(Ray aim) { BloodFx.Throw(aim); }

        /// <summary>
        /// Both models were instantiated as separate objects, so they must be destroyed here along
        /// with both material sets.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject model in new[] { diavolo, stand })
                if (model) Destroy(model);
            materials.Dispose(false);
            actorMaterials.Dispose(false);
        }
    }
}
