// Stand-in for the game (RoR2, EntityStates, RoR2.Skills): entity states and their machines, skills, skill locator.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Death }

    public struct SerializableEntityStateType
    {
        static readonly Dictionary<string, Type> known = new Dictionary<string, Type>();
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.FullName; if (stateType != null) known.TryAdd(typeName, stateType); }
        // Resolved by name: the first type registered under a name wins.
        public Type stateType => typeName == null ? null : known.TryGetValue(typeName, out var t) ? t : Type.GetType(typeName);
        internal EntityState Instantiate() { var t = stateType; return t != null && typeof(EntityState).IsAssignableFrom(t) ? (EntityState)Activator.CreateInstance(t) : null; }
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected RoR2.CharacterBody characterBody => GetComponent<RoR2.CharacterBody>();
        protected RoR2.InputBankTest inputBank => GetComponent<RoR2.InputBankTest>();
        protected RoR2.CharacterMotor characterMotor => GetComponent<RoR2.CharacterMotor>();
        protected RoR2.CharacterDirection characterDirection => GetComponent<RoR2.CharacterDirection>();
        protected RoR2.SkillLocator skillLocator => GetComponent<RoR2.SkillLocator>();
        protected RoR2.ModelLocator modelLocator => GetComponent<RoR2.ModelLocator>();
        protected bool isAuthority { get { var body = characterBody; return body ? body.hasEffectiveAuthority : NetworkServer.active; } }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Transform GetModelTransform() { var m = modelLocator; return m ? m.modelTransform : null; }
        protected Animator GetModelAnimator() { var t = GetModelTransform(); return t ? t.GetComponent<Animator>() : null; }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, critStat, moveSpeedStat, attackSpeedStat = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; critStat = body.crit; moveSpeedStat = body.moveSpeed; attackSpeedStat = body.attackSpeed;
        }

        protected Ray GetAimRay() { var input = inputBank; return input ? input.GetAimRay() : new Ray(transform.position, transform.forward); }
        protected bool RollCrit() { var body = characterBody; return body && body.RollCrit(); }

        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            var direction = characterDirection;
            if (!direction) return;
            direction.aimModeUntil = Mathf.Max(direction.aimModeUntil, Time.fixedTime + duration);
            if (snap && inputBank) direction.forward = inputBank.aimDirection;
        }
    }

    public class BaseSkillState : BaseState { public RoR2.GenericSkill activatorSkillSlot; }

    public class Idle : EntityState { }

    // Main state of a body's "Body" machine: feeds movement, jumping, sprinting and the skill buttons from the input bank.
    public class CharacterMain : BaseState
    {
        bool jumpHeld;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank; var motor = characterMotor; var body = characterBody;
            if (!input || !isAuthority) return;
            var move = input.moveVector; move.y = 0f;
            if (motor) motor.moveDirection = move;
            if (characterDirection) characterDirection.moveVector = move;
            if (body) body.isSprinting = move.sqrMagnitude > 0.01f && (input.sprint.down || body.isSprinting);
            if (motor && body && input.jump.down && !jumpHeld && (motor.isGrounded || motor.jumpCount < body.maxJumpCount)) motor.Jump(body.jumpPower);
            jumpHeld = input.jump.down;
        }

        public override void Update()
        {
            base.Update();
            var input = inputBank; var locator = skillLocator; var body = characterBody;
            if (!input || !locator || !body || body.allSkillsDisabled || !isAuthority) return;
            Fire(locator.primary, input.skill1); Fire(locator.secondary, input.skill2);
            Fire(locator.utility, input.skill3); Fire(locator.special, input.skill4);
        }

        static void Fire(RoR2.GenericSkill skill, RoR2.InputBankTest.ButtonState button)
        {
            if (skill && button.down && (!skill.skillDef || !skill.skillDef.mustKeyPress || button.justPressed)) skill.ExecuteIfReady();
        }

        public override void OnExit()
        {
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    // The stand-in's melee skill for the Merc prefabs: one sweep straight along the aim after a wind-up.
    public class SwingAttack : BaseSkillState
    {
        public static float damageCoefficient = 1.5f, reach = 4f, sweepRadius = 1f, baseDuration = 0.6f;
        bool fired;

        public override void OnEnter() { base.OnEnter(); StartAimMode(baseDuration + 0.5f, true); }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float duration = baseDuration / Mathf.Max(0.1f, attackSpeedStat);
            if (!fired && fixedAge >= duration * 0.4f)
            {
                fired = true;
                if (NetworkServer.active)
                {
                    var aim = GetAimRay();
                    new RoR2.BulletAttack { owner = gameObject, weapon = gameObject, origin = aim.origin, aimVector = aim.direction, damage = damageStat * damageCoefficient, force = 200f, radius = sweepRadius, maxDistance = reach, isCrit = RollCrit(), stopperMask = RoR2.LayerIndex.world.mask }.Fire();
                }
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        internal EntityState nextState { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>()) if (machine.customName == customName) return machine;
            return null;
        }

        public void SetNextState(EntityState newNextState) { nextState = newNextState; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var pending = nextState ?? state;
            return pending == null || interruptPriority >= pending.GetMinimumInterruptPriority();
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            state = newState;
            old?.OnExit();
            if (state == newState) newState.OnEnter();
        }

        void Start()
        {
            if (state == null && nextState == null) SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill { public bool enabled; public string skillNameToken; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] private SkillFamily _skillFamily = null; // set by the mod through reflection
        SkillDef assigned;
        int currentStock;
        float rechargeStopwatch;
        EntityState launched;

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>
        /// Always the family's default variant in this stub; the game takes the variant chosen in
        /// the loadout and lets a skill override replace it.
        /// </summary>
        public SkillDef skillDef { get { var family = _skillFamily; return family && family.variants != null && family.defaultVariantIndex < family.variants.Length ? family.variants[family.defaultVariantIndex].skillDef : null; } }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public Sprite icon { get { var def = skillDef; return def ? def.icon : null; } }
        public string skillNameToken { get { var def = skillDef; return def ? def.skillNameToken : null; } }
        /// <summary>
        /// The definition's base stock only; the game adds bonus stock from the body, for example
        /// from items.
        /// </summary>
        public int maxStock { get { var def = skillDef; return def ? def.baseMaxStock : 0; } }
        /// <summary>
        /// The definition's base interval, unscaled; the game shortens it by the body's cooldown
        /// reductions.
        /// </summary>
        public float finalRechargeInterval { get { var def = skillDef; return def ? def.baseRechargeInterval : 0f; } }
        public int stock { get { Assign(); return currentStock; } set { Assign(); currentStock = Mathf.Clamp(value, 0, maxStock); } }
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        void Assign()
        {
            var def = skillDef;
            if (def == assigned) return;
            assigned = def;
            rechargeStopwatch = 0f;
            currentStock = def && def.fullRestockOnAssign ? def.baseMaxStock : 0;
        }

        public EntityStateMachine stateMachine { get { var def = skillDef; return def ? EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName) : null; } }

        public bool IsReady() { var def = skillDef; return def && stock >= def.requiredStock; }

        public bool ExecuteIfReady()
        {
            var def = skillDef; var body = characterBody; var machine = stateMachine;
            if (!IsReady() || body && body.allSkillsDisabled || !machine || !machine.CanInterruptState(def.interruptPriority)) return false;
            var next = def.activationState.Instantiate();
            if (next == null) return false;
            if (next is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            machine.SetInterruptState(next, def.interruptPriority);
            currentStock -= def.stockToConsume;
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            if (def.cancelSprintingOnActivation && body) body.isSprinting = false;
            launched = next;
            return true;
        }

        void FixedUpdate()
        {
            Assign();
            var def = skillDef;
            if (!def) return;
            if (currentStock >= def.baseMaxStock) { rechargeStopwatch = 0f; launched = null; return; }
            if (launched != null)
            {
                var machine = launched.outer ? launched.outer : stateMachine;
                if (def.beginSkillCooldownOnSkillEnd && machine && (machine.state == launched || machine.nextState == launched)) return;
                launched = null;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= def.baseRechargeInterval)
            {
                currentStock = Mathf.Min(def.baseMaxStock, currentStock + Mathf.Max(1, def.rechargeStock));
                rechargeStopwatch = currentStock >= def.baseMaxStock ? 0f : rechargeStopwatch - def.baseRechargeInterval;
            }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName = "Weapon";
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, resetCooldownTimerOnUse, cancelSprintingOnActivation = true, isCombatSkill = true, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
    }
}
