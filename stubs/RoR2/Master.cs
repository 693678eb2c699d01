// Stand-in for the game (RoR2, RoR2.CharacterAI): masters, summoning, the monster AI, the local player's input and camera.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        GameObject bodyInstanceObject;

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var instance = Instantiate(bodyPrefab, position, rotation);
            var body = instance.GetComponent<CharacterBody>();
            if (body) body.masterObject = gameObject;
            var team = instance.GetComponent<TeamComponent>() ?? instance.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            bodyInstanceObject = instance;
            return body;
        }

        internal void OnBodyDeath() { if (!GetComponent<PlayerCharacterMasterController>()) Destroy(gameObject); }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// Never read here, so Perform applies no team member limit; the game's MasterSummon
        /// refuses a summon once the team is at its member limit unless this is set.
        /// </summary>
        public bool ignoreTeamMemberLimit;

        public CharacterMaster Perform()
        {
            if (!NetworkServer.active || !masterPrefab) return null;
            var master = UnityEngine.Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            if (!master) return null;
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerBodyObject) master.teamIndex = TeamComponent.Of(summonerBodyObject);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public struct ButtonBuffer
        {
            bool held, suppressed;
            public bool down => held && !suppressed;
            internal void Push(bool rawDown) { if (!rawDown) suppressed = false; held = rawDown; }
            public void SuppressUntilReleased() { if (held) suppressed = true; }
        }

        public struct ButtonBuffers { public ButtonBuffer skill1, skill2, skill3, skill4, jump, activateEquipment, ping, sprint; }

        static readonly string[] buttonNames = { "skill1", "skill2", "skill3", "skill4", "jump", "activateEquipment", "ping", "sprint" };
        static readonly bool[] nativeButtons = new bool[buttonNames.Length];
        static Vector3 nativeMove;
        static Vector3? nativeAim;

        private ButtonBuffers buttonBuffers;
        private CharacterBody body;

        // Driver: the game's own button input, as the player's controller would deliver it.
        public static void SetNativeButton(string name, bool down)
        {
            if (name == "equipment") name = "activateEquipment";
            int index = Array.IndexOf(buttonNames, name);
            if (index < 0) throw new ArgumentException("Unknown button " + name + "; known: " + string.Join(", ", buttonNames), nameof(name));
            nativeButtons[index] = down;
        }
        public static void SetNativeMove(Vector3 move) { nativeMove = move; }
        public static void SetNativeAim(Vector3 direction) { nativeAim = direction; }
        public static void ClearNativeInput() { Array.Clear(nativeButtons, 0, nativeButtons.Length); nativeMove = Vector3.zero; nativeAim = null; }

        // Driver: makes the local player's master and body, registers the local user and its camera.
        public static CharacterMaster SpawnLocalPlayer(GameObject bodyPrefab, Vector3 position, Quaternion rotation)
        {
            var masterObject = new GameObject("PlayerMaster");
            var master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            masterObject.AddComponent<PlayerCharacterMasterController>();
            var user = LocalUserManager.AddUser(master);
            master.SpawnBody(position, rotation);
            var cameraObject = new GameObject("SceneCamera");
            var rig = cameraObject.AddComponent<CameraRigController>();
            rig.localUser = user;
            rig.sceneCam = cameraObject.AddComponent<Camera>();
            var scene = cameraObject.AddComponent<SceneCamera>();
            scene.cameraRigController = rig;
            scene.camera = rig.sceneCam;
            user.cameraRigController = rig;
            return master;
        }

        void Update()
        {
            var master = GetComponent<CharacterMaster>();
            body = master ? master.GetBody() : null;
            if (!body) return;
            PollInputToButtonBuffers();
            PollButtonInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PollInputToButtonBuffers()
        {
            buttonBuffers.skill1.Push(nativeButtons[0]); buttonBuffers.skill2.Push(nativeButtons[1]);
            buttonBuffers.skill3.Push(nativeButtons[2]); buttonBuffers.skill4.Push(nativeButtons[3]);
            buttonBuffers.jump.Push(nativeButtons[4]); buttonBuffers.activateEquipment.Push(nativeButtons[5]);
            buttonBuffers.ping.Push(nativeButtons[6]); buttonBuffers.sprint.Push(nativeButtons[7]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PollButtonInput()
        {
            var input = body ? body.inputBank : null;
            if (!input) return;
            input.skill1.PushState(buttonBuffers.skill1.down); input.skill2.PushState(buttonBuffers.skill2.down);
            input.skill3.PushState(buttonBuffers.skill3.down); input.skill4.PushState(buttonBuffers.skill4.down);
            input.jump.PushState(buttonBuffers.jump.down); input.sprint.PushState(buttonBuffers.sprint.down);
            input.activateEquipment.PushState(buttonBuffers.activateEquipment.down); input.ping.PushState(buttonBuffers.ping.down);
            input.moveVector = nativeMove;
            if (nativeAim.HasValue) input.aimDirection = nativeAim.Value;
        }
    }

    public class LocalUser
    {
        CharacterBody body;
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody { get { var b = cachedMaster ? cachedMaster.GetBody() : null; return b ? b : body ? body : null; } set => body = value; }
        public PauseScreenController pauseScreenController;
        public MPEventSystem eventSystem;
        public CameraRigController cameraRigController;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        public static LocalUser AddUser(CharacterMaster master) { var user = new LocalUser { cachedMaster = master }; users.Add(user); return user; }
        public static void ClearUsers() => users.Clear();
    }

    // Follows the local user's body from behind along the aim.
    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public LocalUser localUser;
        public CharacterBody targetBody => localUser?.cachedBody;

        void LateUpdate()
        {
            var body = targetBody;
            if (!body) return;
            var aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            transform.SetPositionAndRotation(body.corePosition - aim * 6f + Vector3.up * 1.5f, Quaternion.LookRotation(aim));
        }
    }

    // Raises the per-camera render callbacks once a frame, after the rig has placed the camera.
    public class SceneCamera : MonoBehaviour
    {
        public static event Action<SceneCamera> onSceneCameraPreCull, onSceneCameraPostRender;
        public CameraRigController cameraRigController;
        public Camera camera;

        /// <summary>
        /// Both events fire back to back from LateUpdate, before the frame is drawn, whereas the
        /// game raises them from the camera's own pre-cull and post-render callbacks.
        /// </summary>
        void LateUpdate()
        {
            onSceneCameraPreCull?.Invoke(this);
            onSceneCameraPostRender?.Invoke(this);
        }
    }

    public class NetworkUser : MonoBehaviour { public NetworkLoadout networkLoadout => GetComponent<NetworkLoadout>(); }

    public class NetworkLoadout : MonoBehaviour
    {
        public Loadout loadout;
        void Awake() { loadout = new Loadout(); }
        public void CopyLoadout(Loadout target) { if (loadout != null && target != null) loadout.Copy(target); }
    }
}

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public float maxDistance = float.PositiveInfinity;
        public bool moveTowardTarget = true;
    }

    // Targets the nearest visible enemy, walks toward it and presses the skill of the first driver whose range fits.
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public void Reset() { gameObject = null; }
        }

        public Target currentEnemy, customTarget;
        public float enemyAttention, visionRange = 100f, attentionSpan = 3f;

        void Awake() { currentEnemy = new Target(); customTarget = new Target(); }

        CharacterBody Body { get { var master = GetComponent<CharacterMaster>(); return master ? master.GetBody() : null; } }

        bool Visible(CharacterBody self, CharacterBody other) =>
            other && other != self && other.healthComponent && other.healthComponent.alive && other.teamComponent && self.teamComponent
            && TeamMask.GetEnemyTeams(self.teamComponent.teamIndex).HasTeam(other.teamComponent.teamIndex)
            && !other.HasBuff(RoR2Content.Buffs.Cloak)
            && Vector3.Distance(self.corePosition, other.corePosition) <= visionRange
            && !Physics.Linecast(self.corePosition, other.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        void FixedUpdate()
        {
            var self = Body;
            if (!self || !self.healthComponent || !self.healthComponent.alive) return;
            enemyAttention -= Time.fixedDeltaTime;
            var enemy = currentEnemy.characterBody;
            if (!enemy || !enemy.healthComponent || !enemy.healthComponent.alive) currentEnemy.Reset();
            if (!currentEnemy.gameObject || enemyAttention <= 0f)
            {
                CharacterBody best = null; float bestDistance = float.PositiveInfinity;
                foreach (var other in CharacterBody.readOnlyInstancesList)
                {
                    if (!Visible(self, other)) continue;
                    float d = Vector3.Distance(self.corePosition, other.corePosition);
                    if (d < bestDistance) { bestDistance = d; best = other; }
                }
                if (best) { currentEnemy.gameObject = best.gameObject; enemyAttention = attentionSpan; }
            }
            var custom = customTarget.characterBody;
            Drive(self, custom ? custom : currentEnemy.characterBody);
        }

        void Drive(CharacterBody self, CharacterBody target)
        {
            var input = self.inputBank;
            if (!input) return;
            AISkillDriver chosen = null;
            float distance = 0f;
            if (target)
            {
                var delta = target.corePosition - self.corePosition;
                distance = delta.magnitude;
                input.aimDirection = delta;
                foreach (var driver in GetComponents<AISkillDriver>())
                    if (driver.enabled && distance <= driver.maxDistance) { chosen = driver; break; }
                var flat = Vector3.ProjectOnPlane(delta, Vector3.up);
                input.moveVector = (!chosen || chosen.moveTowardTarget) && flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.zero;
            }
            else input.moveVector = Vector3.zero;
            var slot = chosen ? chosen.skillSlot : SkillSlot.None;
            input.skill1.PushState(slot == SkillSlot.Primary); input.skill2.PushState(slot == SkillSlot.Secondary);
            input.skill3.PushState(slot == SkillSlot.Utility); input.skill4.PushState(slot == SkillSlot.Special);
        }

        void OnDisable()
        {
            var self = Body;
            if (self && self.inputBank) { self.inputBank.moveVector = Vector3.zero; self.inputBank.skill1.PushState(false); }
        }
    }
}
