// Stand-in for the game (RoR2, RoR2.UI): resources built in code (Merc prefabs), catalog and definition data holders, loadouts, UI holders.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

        /// <summary>
        /// The game loads stored assets here. This stub assembles each of the four paths known to
        /// Build in code, then caches the result. Any other path gives null, as a missing resource
        /// does in the game.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!cache.TryGetValue(path, out var prefab) || !prefab)
            {
                using (EngineLoop.Prefabs()) prefab = Build(path);
                if (!prefab) return null;
                cache[path] = prefab;
            }
            return prefab as T;
        }

        static GameObject Build(string path)
        {
            switch (path)
            {
                case "Prefabs/CharacterBodies/MercBody": return MercBody();
                case "Prefabs/CharacterMasters/MercMonsterMaster": return MercMaster();
                case "Prefabs/CharacterDisplays/MercDisplay": return MercDisplay();
                case "Prefabs/HuntressTrackingIndicator": return new GameObject("HuntressTrackingIndicator");
                default: return null;
            }
        }

        static GameObject Child(string name, Transform parent, Vector3 localPosition, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static GenericSkill Skill(GameObject body, string name, float cooldown)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = "Merc" + name;
            def.skillNameToken = "MERC_" + name.ToUpperInvariant() + "_NAME";
            def.activationState = new SerializableEntityStateType(typeof(SwingAttack));
            def.baseRechargeInterval = cooldown;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            var skill = body.AddComponent<GenericSkill>();
            skill.skillName = name;
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(skill, family);
            return skill;
        }

        static EntityStateMachine Machine(GameObject body, string name, Type main)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        static GameObject MercBody()
        {
            const float height = 2f, radius = 0.5f;
            var go = new GameObject("MercBody") { layer = LayerIndex.body.intVal };
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = height; capsule.radius = radius;
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = "MERC_BODY_NAME"; body.subtitleNameToken = "MERC_BODY_SUBTITLE";
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<DeathRewards>();
            Machine(go, "Body", typeof(CharacterMain));
            Machine(go, "Weapon", typeof(Idle));
            var locator = go.AddComponent<SkillLocator>();
            locator.primary = Skill(go, "Primary", 0f);
            locator.secondary = Skill(go, "Secondary", 4f);
            locator.utility = Skill(go, "Utility", 6f);
            locator.special = Skill(go, "Special", 8f);
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = true, skillNameToken = "MERC_PASSIVE_NAME" };

            var modelBase = Child("ModelBase", go.transform, Vector3.down * (height * 0.5f));
            var model = Child("mdlMerc", modelBase.transform, Vector3.zero);
            var mesh = Child("MercMesh", model.transform, Vector3.up * (height * 0.5f));
            var shape = GameObject.CreatePrimitive(PrimitiveType.Capsule); // the Merc's visible surface: a capsule of the collider's size
            mesh.AddComponent<MeshFilter>().sharedMesh = shape.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(shape);
            var renderer = mesh.AddComponent<MeshRenderer>();
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer } };
            var hurtBox = Child("HurtBox", model.transform, Vector3.up * (height * 0.5f), LayerIndex.entityPrecise.intVal);
            var hurtCollider = hurtBox.AddComponent<CapsuleCollider>();
            hurtCollider.height = height; hurtCollider.radius = radius; hurtCollider.isTrigger = true;
            hurtBox.AddComponent<HurtBox>().isBullseye = true;
            model.AddComponent<HurtBoxGroup>();
            var modelLocator = go.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;
            return go;
        }

        static GameObject MercMaster()
        {
            var go = new GameObject("MercMonsterMaster");
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = Load<GameObject>("Prefabs/CharacterBodies/MercBody");
            master.teamIndex = TeamIndex.Monster;
            go.AddComponent<BaseAI>();
            var strike = go.AddComponent<AISkillDriver>();
            strike.customName = "Strike"; strike.skillSlot = SkillSlot.Primary; strike.maxDistance = 3f; strike.moveTowardTarget = false;
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            return go;
        }

        static GameObject MercDisplay()
        {
            var go = new GameObject("MercDisplay");
            var model = Child("mdlMerc", go.transform, Vector3.zero);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>();
            model.AddComponent<Animator>();
            return go;
        }
    }

    public enum BodyIndex { }

    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();
        public static BodyIndex Register(GameObject bodyPrefab)
        {
            int index = bodies.IndexOf(bodyPrefab);
            if (index < 0) { bodies.Add(bodyPrefab); index = bodies.Count - 1; }
            return (BodyIndex)index;
        }
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) { int index = bodyPrefab ? bodies.IndexOf(bodyPrefab) : -1; return (BodyIndex)index; }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public static Loadout RequestInstance() => new Loadout();
        public static Loadout ReturnInstance(Loadout loadout) => null;
        /// <summary>
        /// Only skin indices are copied, and they replace the target's. The game's loadout copy
        /// also carries each body's skill choices.
        /// </summary>
        public void Copy(Loadout target) { target.bodyLoadoutManager.skins.Clear(); foreach (var pair in bodyLoadoutManager.skins) target.bodyLoadoutManager.skins[pair.Key] = pair.Value; }

        public class BodyLoadoutManager
        {
            internal readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var skin) ? skin : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public Sprite icon;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
    }

    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins = new SkinDef[0]; }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour
    {
        public struct SkillChangeResponse { }
        public struct SkinChangeResponse { }
        public GameObject bodyPrefab;
        public NetworkUser networkUser;
        public SkillChangeResponse[] skillChangeResponses = new SkillChangeResponse[0];
        public SkinChangeResponse[] skinChangeResponses = new SkinChangeResponse[0];
    }

    public class Indicator
    {
        public readonly GameObject owner, visualizerPrefab;
        public Transform targetTransform;
        public bool active;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;
        public GameObject targetBodyObject;
        public HealthBar healthBar;
        public BuffDisplay buffDisplay;
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    public class HealthBar : MonoBehaviour { }
    public class BuffDisplay : MonoBehaviour { }
    public class PauseScreenController : MonoBehaviour { }
    public class MPEventSystem : MonoBehaviour { public bool isCursorVisible; }
    public static class MPEventSystemManager { public static MPEventSystem kbmEventSystem; }
}
