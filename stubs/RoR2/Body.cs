// Stand-in for the game (RoR2): character body, health, input bank, motor, direction, model and hurt boxes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 60f, baseJumpPower = 15f, sprintingSpeedMultiplier = 1.5f;
        public int baseJumpCount = 1;
        public float baseDamage = 10f, levelDamage = 2f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;
        public float level = 1f;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public uint skinIndex;
        public bool allSkillsDisabled, isSprinting;
        public GameObject masterObject;

        float Level(float baseValue, float perLevel) => baseValue + perLevel * (level - 1f);
        public float maxHealth => Level(baseMaxHealth, levelMaxHealth);
        public float regen => Level(baseRegen, levelRegen);
        public float moveSpeed => Level(baseMoveSpeed, levelMoveSpeed) * (isSprinting ? sprintingSpeedMultiplier : 1f);
        public float acceleration => baseAcceleration;
        public float jumpPower => baseJumpPower;
        public int maxJumpCount => baseJumpCount;
        public float damage => Level(baseDamage, levelDamage);
        public float attackSpeed => Level(baseAttackSpeed, levelAttackSpeed);
        public float crit => Level(baseCrit, levelCrit);
        public float armor => Level(baseArmor, levelArmor);

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public HurtBoxGroup hurtBoxGroup { get { var m = modelLocator; return m && m.modelTransform ? m.modelTransform.GetComponent<HurtBoxGroup>() : null; } }
        public HurtBox mainHurtBox { get { var g = hurtBoxGroup; return g ? g.mainHurtBox : null; } }

        CapsuleCollider Capsule { get { var m = GetComponent<KinematicCharacterMotor>(); return m ? m.Capsule : GetComponent<CapsuleCollider>(); } }
        public Vector3 corePosition { get { var c = Capsule; return c ? c.transform.TransformPoint(c.center) : transform.position; } }
        public Vector3 footPosition { get { var c = Capsule; return c ? corePosition - Vector3.up * (c.height * 0.5f * Mathf.Abs(c.transform.lossyScale.y)) : transform.position; } }
        public float radius { get { var c = Capsule; return c ? c.radius * Mathf.Max(Mathf.Abs(c.transform.lossyScale.x), Mathf.Abs(c.transform.lossyScale.z)) : 1f; } }

        public bool isPlayerControlled { get { var m = master; return m && m.GetComponent<PlayerCharacterMasterController>(); } }
        public bool isLocalPlayer { get { foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == this) return true; return false; } }
        public bool hasEffectiveAuthority => isLocalPlayer || NetworkServer.active && !isPlayerControlled;

        public bool RollCrit() => Random.value * 100f < crit;

        Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        List<KeyValuePair<BuffDef, float>> timedBuffs = new List<KeyValuePair<BuffDef, float>>();
        public IReadOnlyDictionary<BuffDef, int> activeBuffs => buffs;
        public int GetBuffCount(BuffDef buff) => buff != null && buffs.TryGetValue(buff, out var n) ? n : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        /// <summary>
        /// Stacks are added on any peer in this stub, whereas the game changes buffs only on the
        /// server and logs a warning when this is called on a client.
        /// </summary>
        public void AddBuff(BuffDef buff) { if (buff != null) buffs[buff] = GetBuffCount(buff) + 1; }
        public void RemoveBuff(BuffDef buff) { int n = GetBuffCount(buff); if (n > 1) buffs[buff] = n - 1; else if (n == 1) buffs.Remove(buff); }
        /// <summary>
        /// Each call adds another stack with its own timer, whereas in the game a buff that cannot
        /// stack keeps a single stack and only has its timer refreshed.
        /// </summary>
        public void AddTimedBuff(BuffDef buff, float duration) { if (buff == null || duration <= 0f) return; AddBuff(buff); timedBuffs.Add(new KeyValuePair<BuffDef, float>(buff, duration)); }

        void Awake() { buffs = new Dictionary<BuffDef, int>(); timedBuffs = new List<KeyValuePair<BuffDef, float>>(); }
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var left = timedBuffs[i].Value - Time.fixedDeltaTime;
                if (left > 0f) timedBuffs[i] = new KeyValuePair<BuffDef, float>(timedBuffs[i].Key, left);
                else { RemoveBuff(timedBuffs[i].Key); timedBuffs.RemoveAt(i); }
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        float currentHealth = float.NaN;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth { get { var b = body; return b ? b.maxHealth : 100f; } }
        public float health { get { if (float.IsNaN(currentHealth)) currentHealth = fullHealth; return currentHealth; } set => currentHealth = value; }
        public bool alive => health > 0f;

        /// <summary>
        /// Heals on any peer in this stub, whereas the game's Heal works only on the server and
        /// returns 0 with a warning when called on a client.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, before + amount);
            return health - before;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            // A call on a client returns silently here, whereas the game also refuses it but logs
            // a warning.
            if (!NetworkServer.active || damageInfo == null) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            var self = body;
            if (self && self.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0 && self)
            {
                float a = self.armor;
                amount *= a >= 0f ? 100f / (100f + a) : 2f - 100f / (100f - a);
            }
            amount = Mathf.Max(0f, amount);
            float before = health;
            health = Mathf.Max(0f, before - amount);
            if (self)
            {
                if (damageInfo.force != Vector3.zero)
                {
                    var motor = self.characterMotor; var rigid = GetComponent<Rigidbody>();
                    if (motor) motor.ApplyForce(damageInfo.force);
                    else if (rigid && !rigid.isKinematic) rigid.velocity += damageInfo.force / Mathf.Max(1f, rigid.mass);
                }
                if ((damageInfo.damageType & DamageType.Stun1s) != 0 && alive)
                {
                    var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                    // The stun goes straight to the machine named Body, whereas in the game it
                    // goes through the victim's SetStateOnHurt component, so a body without one is
                    // not stunned.
                    if (machine) machine.SetInterruptState(new EntityStates.StunState { stunDuration = 1f }, EntityStates.InterruptPriority.Stun);
                }
            }
            var report = new DamageReport(damageInfo, this, before - health);
            if (before > 0f && !alive) Die(report);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!NetworkServer.active || !alive) return;
            float before = health;
            health = 0f;
            Die(new DamageReport(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = before, damageType = damageType, position = transform.position }, this, before));
        }

        void Die(DamageReport report)
        {
            GlobalEventManager.CharacterDied(report);
            foreach (var machine in GetComponents<EntityStateMachine>()) machine.SetState(new EntityStates.Idle());
            var master = report.victimMaster;
            if (master) master.OnBodyDeath();
            // The body object is destroyed at once, whereas in the game a killed body stays as a
            // corpse under its death state and is removed later.
            Destroy(gameObject);
        }

        void FixedUpdate()
        {
            var b = body;
            // Regeneration runs on every peer in this stub, whereas the game applies it on the
            // server only.
            if (b && alive && health < fullHealth) health = Mathf.Min(fullHealth, health + b.regen * Time.fixedDeltaTime);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public Vector3 moveVector;
        Vector3 aim;
        public Vector3 aimDirection { get => aim.sqrMagnitude > 1e-6f ? aim : transform.forward; set => aim = value.sqrMagnitude > 1e-6f ? value.normalized : Vector3.zero; }
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.corePosition : transform.position; } }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint, activateEquipment, ping;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // Integrates velocity and gravity against world colliders; ground found by a ray down from the capsule centre.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public bool isGrounded;
        public float mass = 100f, airControl = 0.25f, gravityScale = 1f;
        public int jumpCount;
        const float Skin = 0.02f, Step = 0.3f;
        public static readonly Vector3 Gravity = new Vector3(0f, -30f, 0f);

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        CapsuleCollider Capsule { get { var m = Motor; return m ? m.Capsule : GetComponent<CapsuleCollider>(); } }
        public float capsuleHeight { get { var c = Capsule; return c ? c.height : 2f; } }
        public float capsuleYOffset { get { var c = Capsule; return c ? c.center.y : 0f; } }

        public void ApplyForce(Vector3 force)
        {
            velocity += force / Mathf.Max(1f, mass);
            if (force.y > 0f && Motor) Motor.ForceUnground(0.1f);
        }

        public void Jump(float power)
        {
            velocity.y = power; jumpCount++;
            if (Motor) Motor.ForceUnground(0.1f); else isGrounded = false;
        }

        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            float dt = Time.fixedDeltaTime;
            var move = moveDirection; move.y = 0f;
            if (move.sqrMagnitude > 1f) move.Normalize();
            var target = move * (body ? body.moveSpeed : 7f);
            var flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target, (body ? body.acceleration : 60f) * (isGrounded ? 1f : airControl) * dt);
            velocity.x = flat.x; velocity.z = flat.z;
            bool ungrounding = Motor && Time.fixedTime < Motor.ungroundUntil;
            if (ungrounding) isGrounded = false;
            if (!isGrounded) velocity += Gravity * gravityScale * dt;
            Move(velocity * dt, ungrounding);
        }

        void Move(Vector3 delta, bool ungrounding)
        {
            var capsule = Capsule;
            float half = capsule ? capsule.height * 0.5f * Mathf.Abs(transform.lossyScale.y) : 1f;
            float r = capsule ? capsule.radius * Mathf.Abs(transform.lossyScale.x) : 0.5f;
            int world = LayerIndex.world.mask;
            var offset = (capsule ? capsule.transform.TransformPoint(capsule.center) : transform.position) - transform.position;
            var center = transform.position + offset;
            var horizontal = new Vector3(delta.x, 0f, delta.z);
            float distance = horizontal.magnitude;
            if (distance > 1e-5f)
            {
                var dir = horizontal / distance;
                var top = center + Vector3.up * Mathf.Max(0f, half - r);
                var bottom = center - Vector3.up * Mathf.Max(0f, half - r - Step);
                if (Physics.CapsuleCast(bottom, top, r * 0.95f, dir, out var hit, distance + Skin, world, QueryTriggerInteraction.Ignore))
                {
                    center += dir * Mathf.Max(0f, hit.distance - Skin);
                    var normal = new Vector3(hit.normal.x, 0f, hit.normal.z);
                    if (normal.sqrMagnitude > 1e-6f && Vector3.Dot(velocity, normal) < 0f) velocity -= Vector3.Project(new Vector3(velocity.x, 0f, velocity.z), normal.normalized);
                }
                else center += horizontal;
            }
            if (delta.y > 0f && Physics.Raycast(center, Vector3.up, out var ceiling, half + delta.y, world, QueryTriggerInteraction.Ignore))
            {
                center.y = ceiling.point.y - half; velocity.y = 0f;
            }
            else if (!ungrounding && delta.y <= 0f && Physics.Raycast(center, Vector3.down, out var ground, half - delta.y + (isGrounded ? Step : Skin), world, QueryTriggerInteraction.Ignore) && ground.normal.y > 0.5f)
            {
                center.y = ground.point.y + half; velocity.y = 0f;
                isGrounded = true; jumpCount = 0;
            }
            else { center.y += delta.y; isGrounded = false; }
            transform.position = center - offset;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public float yaw, turnSpeed = 720f;
        public Vector3 moveVector;
        internal float aimModeUntil;
        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) { yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg; transform.rotation = Quaternion.Euler(0f, yaw, 0f); } }
        }

        void Start() { yaw = transform.eulerAngles.y; }

        void FixedUpdate()
        {
            var input = GetComponent<InputBankTest>();
            var desired = Time.fixedTime < aimModeUntil && input ? input.aimDirection : moveVector;
            desired.y = 0f;
            if (desired.sqrMagnitude > 1e-4f) yaw += Mathf.Clamp(Mathf.DeltaAngle(yaw, Mathf.Atan2(desired.x, desired.z) * Mathf.Rad2Deg), -turnSpeed * Time.fixedDeltaTime, turnSpeed * Time.fixedDeltaTime);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    /// <summary>
    /// Empty in this stub, so nothing moves a body that relies on it, whereas the game's
    /// RigidbodyMotor drives rigidbody characters.
    /// </summary>
    public class RigidbodyMotor : MonoBehaviour { }

    /// <summary>
    /// Only holds the values, so nothing pays gold or experience when the body dies, as the game's
    /// DeathRewards does.
    /// </summary>
    public class DeathRewards : MonoBehaviour { public uint goldReward, expReward; }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform, modelBaseTransform; }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; }
        public struct LightInfo { }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        int invisibility;
        public int invisibilityCount
        {
            get => invisibility;
            set { invisibility = value; foreach (var info in baseRendererInfos) if (info.renderer) info.renderer.enabled = invisibility <= 0; }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        static readonly List<HurtBox> bullseyes = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyBullseyesList => bullseyes;
        public bool isBullseye;
        public HealthComponent healthComponent
        {
            get { for (var t = transform; t; t = t.parent) { var h = t.GetComponent<HealthComponent>(); if (h) return h; } return null; }
        }
        public TeamIndex teamIndex { get { var h = healthComponent; return h ? TeamComponent.Of(h.gameObject) : TeamIndex.None; } }
        void OnEnable() { if (isBullseye && !bullseyes.Contains(this)) bullseyes.Add(this); }
        void OnDisable() { bullseyes.Remove(this); }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        HurtBox[] boxes;
        int deactivators;
        void Awake() { boxes = null; }
        public HurtBox[] hurtBoxes { get { if (boxes == null || System.Array.Exists(boxes, b => !b)) boxes = GetComponentsInChildren<HurtBox>(true); return boxes; } }
        /// <summary>
        /// The game sets mainHurtBox as a field on the prefab, whereas this stub derives it as the
        /// first bullseye child, else the first hurt box, else null.
        /// </summary>
        public HurtBox mainHurtBox { get { foreach (var b in hurtBoxes) if (b.isBullseye) return b; return hurtBoxes.Length > 0 ? hurtBoxes[0] : null; } }
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivators;
            set { deactivators = value; foreach (var b in hurtBoxes) b.gameObject.SetActive(deactivators <= 0); }
        }
    }

    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            var health = hurtBox ? hurtBox.healthComponent : null;
            if (!health) return default;
            var group = health.body ? health.body.hurtBoxGroup : null;
            int index = group ? System.Array.IndexOf(group.hurtBoxes, hurtBox) : -1;
            return new HurtBoxReference { rootObject = health.gameObject, hurtBoxIndexPlusOne = (byte)(index + 1) };
        }

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject || hurtBoxIndexPlusOne == 0) return null;
            var body = rootObject.GetComponent<CharacterBody>();
            var group = body ? body.hurtBoxGroup : null;
            return group && hurtBoxIndexPlusOne <= group.hurtBoxes.Length ? group.hurtBoxes[hurtBoxIndexPlusOne - 1] : null;
        }
    }

    public static class HurtBoxReferenceNetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference reference) { writer.Write(reference.rootObject); writer.Write(reference.hurtBoxIndexPlusOne); }
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => new HurtBoxReference { rootObject = reader.ReadGameObject(), hurtBoxIndexPlusOne = reader.ReadByte() };
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundUntil;
        public CapsuleCollider Capsule => GetComponent<CapsuleCollider>();
        /// <summary>
        /// bypassInterpolation is ignored and the transform is moved at once, whereas the real
        /// motor uses it to decide whether to reset its interpolation start.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true) => transform.SetPositionAndRotation(position, rotation);
        public void ForceUnground(float time = 0.1f) { ungroundUntil = Time.fixedTime + time; var motor = GetComponent<RoR2.CharacterMotor>(); if (motor) motor.isGrounded = false; }
    }
}
