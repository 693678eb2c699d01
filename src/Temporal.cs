/*
 * Carries an owner object, an operation code and a list of marks (body, position, rotation) from
 * the server to clients. On a client, OnReceived dispatches on the code to components on the
 * owner: TemporalController for codes 0, 1, 2 and 7, CounterController for 3 and 4, and
 * DiavoloPresentation for 6 and 8 using the first mark's body. Register separately clones a body
 * and a vanilla master into a decoy with its AI stripped. Spawn summons that decoy on the owner's
 * team, and each physics tick the decoy drives its own inputs toward the nearest enemy, cycling
 * through named skills.
 */
using System.Collections.Generic;
using EntityStates;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo {
    public sealed class TemporalMessage : INetMessage, R2API.Networking.Interfaces.ISerializableObject {
        private GameObject owner;
        private byte operation;
        private List<FateMark> marks = new List<FateMark>();
        public TemporalMessage() { }
        public TemporalMessage(GameObject owner, byte operation, List<FateMark> marks) {
            // The list is copied, so later edits to the caller's list do not change what gets
            // serialized.
            this.owner = owner; this.operation = operation; this.marks = new List<FateMark>(marks);
        }
        public void Serialize(NetworkWriter writer) {
            writer.Write(owner); writer.Write(operation); writer.Write(marks.Count);
            // Each mark writes its body's GameObject, or null when the body is gone, then position
            // and rotation, in the same order Deserialize reads them after the count.
            foreach (var m in marks) { writer.Write(m.Body ? m.Body.gameObject : null); writer.Write(m.Position); writer.Write(m.Rotation); }
        }
        public void Deserialize(NetworkReader reader) {
            owner = reader.ReadGameObject(); operation = reader.ReadByte();
            int c = reader.ReadInt32();
            // Bound against hostile messages (a legit Time Erase has a handful of marks).
            if (c < 0 || c > 4096) throw new System.InvalidOperationException("Invalid fate mark count");
            marks.Clear();
            for (int i = 0; i < c; i++) { var enemy = reader.ReadGameObject(); var p = reader.ReadVector3(); var r = reader.ReadQuaternion();
                // Marks whose object does not resolve on this side are dropped, so the list can
                // end up shorter than c, and marks[0] is the first resolved one.
                if (enemy) marks.Add(new FateMark { Body = enemy.GetComponent<RoR2.CharacterBody>(), Position = p, Rotation = r });
            }
        }
        public void OnReceived() {
            // The server ignores the message, and a client does nothing when the owner object did
            // not resolve.
            if (NetworkServer.active || !owner) return;
            var c = owner.GetComponent<TemporalController>(); if (!c) return;
            if (operation == 0) c.ApplyBegin();
            else if (operation == 1) c.ShowMarks(marks);
            else if (operation == 2) c.ApplyEnd();
            else if (operation == 3 || operation == 4) { var counter = owner.GetComponent<CounterController>(); if (counter) counter.ShowCounter(operation == 4); }
            else if (operation == 6 && marks.Count > 0) { var p = owner.GetComponent<DiavoloPresentation>(); if (p) p.SetGrabTarget(marks[0].Body); }
            else if (operation == 7) c.ShowDodge();
            else if (operation == 8 && marks.Count > 0) { var p = owner.GetComponent<DiavoloPresentation>(); if (p) p.ImpaleContact(marks[0].Body); }
        }
    }

    public sealed class TimeEraseDecoy : MonoBehaviour {
        private static GameObject masterPrefab;
        /// <summary>
        /// CHAIN is listed twice, so it gets two of every eleven turns in the rotation.
        /// </summary>
        private static readonly string[] moves = { "CHAIN", "CHAIN", "BARRAGE", "IMPALE", "CHOP", "SMASH", "BLOOD", "COUNTER", "SKIP", "EPITAPH", "ULTIMATE" };
        private RoR2.CharacterBody body; private RoR2.EntityStateMachine weapon; private RoR2.GenericSkill[] skills; private float nextAttack; private int nextMove;

        internal static void Register(GameObject originalBody) {
            var vanilla = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
            if (!vanilla) { UnityEngine.Debug.LogError("Diavolo decoy: MercMonsterMaster unavailable."); return; }
            var body = PrefabAPI.InstantiateClone(originalBody, "DiavoloDecoyBody", true);
            var input = body.GetComponent<ExtraInputs>(); if (input) Object.DestroyImmediate(input);
            // Zero base and per-level damage keep the decoy's base damage at zero at every level.
            var b = body.GetComponent<RoR2.CharacterBody>(); b.baseNameToken = "DIAVOLO_DECOY"; b.baseMaxHealth = 1000f; b.baseRegen = 0f; b.baseDamage = 0f; b.levelDamage = 0f; b.baseMoveSpeed = 9f;
            body.AddComponent<TimeEraseDecoy>();
            var rewards = body.GetComponent<RoR2.DeathRewards>(); if (rewards) { rewards.goldReward = 0; rewards.expReward = 0; }
            ContentAddition.AddBody(body);
            masterPrefab = PrefabAPI.InstantiateClone(vanilla, "DiavoloDecoyMaster", true);
            // Removing the skill drivers and BaseAI means no vanilla AI writes the body's inputs;
            // FixedUpdate below sets them instead.
            foreach (var driver in masterPrefab.GetComponents<RoR2.CharacterAI.AISkillDriver>()) Object.DestroyImmediate(driver);
            foreach (var ai in masterPrefab.GetComponents<RoR2.CharacterAI.BaseAI>()) Object.DestroyImmediate(ai);
            var master = masterPrefab.GetComponent<RoR2.CharacterMaster>(); master.bodyPrefab = body; ContentAddition.AddMaster(masterPrefab);
            LanguageAPI.Add("DIAVOLO_DECOY", "Diavolo's Afterimage");
        }
        internal static RoR2.CharacterMaster Spawn(RoR2.CharacterBody owner) {
            // Returns null on clients, when Register did not build the master, or when there is no
            // owner.
            if (!NetworkServer.active || !masterPrefab || !owner) return null;
            return new RoR2.MasterSummon { masterPrefab = masterPrefab, position = owner.transform.position, rotation = owner.transform.rotation, summonerBodyObject = owner.gameObject, teamIndexOverride = owner.teamComponent.teamIndex, ignoreTeamMemberLimit = true }.Perform();
        }
        internal static void Remove(RoR2.CharacterMaster master) {
            if (!NetworkServer.active || !master) return;
            var body = master.GetBody();
            // The body is destroyed first when it still exists, and the master is destroyed either
            // way.
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(master.gameObject);
        }
        private void Start() {
            body = GetComponent<RoR2.CharacterBody>(); skills = GetComponents<RoR2.GenericSkill>();
            foreach (var machine in GetComponents<RoR2.EntityStateMachine>()) if (machine.customName == "Weapon") weapon = machine;
            if (NetworkServer.active) body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
        }
        private void FixedUpdate() {
            if (!NetworkServer.active || !body || !body.inputBank || !body.healthComponent.alive) return;
            // Only enemies closer than 60 units count, and best ends up holding the distance to
            // the chosen target.
            RoR2.CharacterBody target = null; float best = 60f;
            foreach (var enemy in CharacterBody.readOnlyInstancesList) {
                if (!TemporalController.IsEnemy(body, enemy)) continue;
                float d = Vector3.Distance(body.corePosition, enemy.corePosition);
                if (d < best) { best = d; target = enemy; }
            }
            if (!target) { body.inputBank.moveVector = Vector3.zero; return; }
            var delta = target.corePosition - body.corePosition;
            body.inputBank.aimDirection = delta.normalized;
            var flat = Vector3.ProjectOnPlane(delta, Vector3.up).normalized;
            // The decoy stops moving once it is within 5 units.
            body.inputBank.moveVector = best > 5f ? flat : Vector3.zero;
            if (body.characterDirection) body.characterDirection.forward = flat;
            // The secondary button stays held while the weapon machine is in Impale and is
            // released otherwise.
            body.inputBank.skill2.PushState(weapon && weapon.state is Impale);
            // This enforces a 0.4 second gap after each cast and blocks any new skill while the
            // weapon machine runs a skill state.
            if (Time.time < nextAttack || (weapon && weapon.state is BaseSkillState)) return;
            var center = body.corePosition; var aim = target.corePosition;
            // A skill is cast only with a clear line through world geometry to the target.
            if (Physics.Linecast(center, aim, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            // Tries at most one full pass of the rotation, and nextMove advances for skipped names
            // too. For example, with the target 15 units away and nextMove at 0, CHAIN, CHAIN and
            // BARRAGE through BLOOD-preceding names are skipped until BLOOD, which runs if ready
            // and leaves nextMove at 7.
            for (int i = 0; i < moves.Length; i++) {
                string name = moves[nextMove++ % moves.Length];
                if (best > 10f && name != "SKIP" && name != "BLOOD" && name != "ULTIMATE") continue;
                foreach (var s in skills) if (s.skillName == name && s.IsReady()) { s.ExecuteIfReady(); nextAttack = Time.time + .4f; return; }
            }
        }
    }
}
