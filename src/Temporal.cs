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
    public sealed class TemporalController : MonoBehaviour {
        public const float EraseDuration = 22.894875f;
        public const float MarkRadius = 60f;
        private readonly TemporalCombatWindow combat = new TemporalCombatWindow();
        public bool HoldingImpale;
        private float lastDodgeVisual;
        public bool Erasing { get; private set; }
        public bool Dodging => body && body.healthComponent && combat.Dodging(Time.time, body.healthComponent.alive);
        private RoR2.CharacterBody body;
        private float expires;
        private float nextTargetClear;
        private readonly List<FateMark> marks = new List<FateMark>();
        private RoR2.CharacterModel model;
        private RoR2.CharacterMaster decoy;
        public void BeginEpitaph() {
            if (!NetworkServer.active) return;
            combat.BeginEpitaph(Time.time, 6f);
            body.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, 6f);
        }
        public void Dodge() {
            if (Time.time < lastDodgeVisual + .12f) return;
            lastDodgeVisual = Time.time;
            ShowDodge();
            new TemporalMessage(gameObject, 7, new List<FateMark>()).Send(R2API.Networking.NetworkDestination.Clients);
        }
        internal void ShowDodge() {
            var p = GetComponent<DiavoloPresentation>();
            if (p) p.Dodge();
        }
        public bool TakeAmbush() {
            return combat.TakeAmbush(Erasing, body.healthComponent && body.healthComponent.alive);
        }

        public void RestoreAmbush() => combat.RestoreAmbush();

        private void Awake() => body = GetComponent<RoR2.CharacterBody>();

        public static bool IsEnemy(RoR2.CharacterBody owner, RoR2.CharacterBody target) => owner && owner.teamComponent && target && target != owner && target.teamComponent && target.healthComponent && target.healthComponent.alive && TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex).HasTeam(target.teamComponent.teamIndex);

        public void Begin() {
            if (!NetworkServer.active || Erasing || GetComponent<TimeEraseDecoy>()) return;
            ApplyBegin();
            decoy = TimeEraseDecoy.Spawn(body);
            new TemporalMessage(gameObject, 0, marks).Send(R2API.Networking.NetworkDestination.Clients);
            TimeOverlay.Send(body, 0);
        }
        internal void ApplyBegin() {
            if (Erasing) return;
            DiavoloAudio.EraseBass(body, true);
            DiavoloAudio.Layered(body, "erase");
            var p = GetComponent<EpitaphVision>();
            if (p) p.enabled = false;
            Erasing = true;
            expires = Time.time + EraseDuration;
            marks.Clear();
            combat.BeginErase();
            if (NetworkServer.active) {
                body.AddBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                body.AddBuff(RoR2.RoR2Content.Buffs.Cloak);
            }
            if (body.hurtBoxGroup) body.hurtBoxGroup.hurtBoxesDeactivatorCounter++;
            if (body.modelLocator && body.modelLocator.modelTransform) {
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                if (model) model.invisibilityCount++;
            }
            var r = GetComponent<DiavoloPresentation>();
            if (r) r.SetErased(true);
        }

        private void FixedUpdate() {
            if (!Erasing) return;
            if (!body.healthComponent || !body.healthComponent.alive) { End(false); return; }
            if (NetworkServer.active) {
                if (Time.time >= expires) { End(false); return; }
                if (Time.time < nextTargetClear) return;
                nextTargetClear = Time.time + .2f;
                foreach (var enemy in CharacterBody.readOnlyInstancesList) {
                    if (!IsEnemy(body, enemy) || !enemy.master) continue;
                    foreach (var ai in enemy.master.GetComponents<RoR2.CharacterAI.BaseAI>()) {
                        if (ai.currentEnemy.gameObject == gameObject) { ai.currentEnemy.Reset(); ai.enemyAttention = 0f; }
                        if (ai.customTarget.gameObject == gameObject) ai.customTarget.Reset();
                    }
                }
                if (Time.time >= expires) End(false);
            }
        }

        public void MarkFuture() {
            if (!NetworkServer.active || !Erasing) return;
            marks.Clear();
            var zones = Object.FindObjectsOfType<RoR2.MapZone>();
            foreach (var b in CharacterBody.readOnlyInstancesList) {
                if (!IsEnemy(body, b) || b.isPlayerControlled || Vector3.Distance(body.corePosition, b.corePosition) > MarkRadius) continue;
                var rotation = b.characterDirection ? Quaternion.Euler(0f, b.characterDirection.yaw, 0f) : b.transform.rotation;
                Vector3 position;
                if (AccessibleFate(b, zones, out position)) marks.Add(new FateMark { Body = b, Position = position, Rotation = rotation });
            }
            ShowMarks(marks);
            new TemporalMessage(gameObject, 1, marks).Send(R2API.Networking.NetworkDestination.Clients);
        }

        internal void ShowMarks(List<FateMark> received) {
            if (!body.hasEffectiveAuthority || !NetworkClient.active) return;
            var p = GetComponent<EpitaphVision>();
            if (!p) p = gameObject.AddComponent<EpitaphVision>();
            p.RevealFrozen(received, Mathf.Max(.1f, expires - Time.time));
        }

        private bool AccessibleFate(RoR2.CharacterBody enemy, RoR2.MapZone[] zones, out Vector3 result) {
            result = enemy.transform.position; float radius, height; FateGrounding.Dimensions(enemy, out radius, out height);
            bool flyer = FateGrounding.IsFlyer(enemy);
            Vector3 root = result - Vector3.up * FateGrounding.RootOffset(enemy);
            if (!flyer && !FatePlacementGeometry.Ground(root, 1.5f, Mathf.Max(24f, height * 2f), LayerIndex.world.mask, out root)) return false;
            for (int i = 0; i < 32; i++) {
                var o = Random.insideUnitCircle * Mathf.Clamp(radius * 2f + 3f, 4f, 8f); if (o.sqrMagnitude < 1f) continue;
                var candidate = root + new Vector3(o.x, 0f, o.y);
                if (flyer) {
                    result = enemy.transform.position + new Vector3(o.x, Random.Range(-1f, 1f), o.y);
                    var d = result - enemy.transform.position;
                    if (Physics.CheckSphere(result, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || Physics.SphereCast(enemy.corePosition, radius, d.normalized, out RaycastHit raycastHit, d.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                } else {
                    if (!FatePlacementGeometry.Ground(candidate, 1.5f, 2.5f, LayerIndex.world.mask, out candidate) || !FatePlacementGeometry.Fits(candidate, radius, height, LayerIndex.world.mask) || !FatePlacementGeometry.Connected(root, candidate, radius, height, LayerIndex.world.mask)) continue;
                    result = candidate + Vector3.up * FateGrounding.RootOffset(enemy);
                }
                if (!InsideMap(zones, enemy.corePosition, result, radius, height)) continue;
                var conflict = false;
                foreach (var other in marks) { float otherR, otherH; FateGrounding.Dimensions(other.Body, out otherR, out otherH); if (Vector3.ProjectOnPlane(other.Position - result, Vector3.up).magnitude < radius + otherR + 2f) { conflict = true; break; } }
                if (!conflict)
                    foreach (var other in CharacterBody.readOnlyInstancesList) {
                        if (!other || other == enemy || !other.healthComponent || !other.healthComponent.alive) continue;
                        bool marked = false;
                        foreach (var m in marks) { if (m.Body == other) { marked = true; break; } }
                        if (marked || Mathf.Abs(other.footPosition.y - candidate.y) >= height) continue;
                        if (Vector3.ProjectOnPlane(other.footPosition - candidate, Vector3.up).magnitude < radius + other.radius + .5f) { conflict = true; break; }
                    }
                if (!conflict) return true;
            }
            return false;
        }

        private static bool InsideMap(RoR2.MapZone[] zones, Vector3 original, Vector3 root, float radius, float height) {
            foreach (var z in zones) {
                if (!z || !z.isActiveAndEnabled) continue;
                if (z.zoneType != RoR2.MapZone.ZoneType.OutOfBounds && z.zoneType != RoR2.MapZone.ZoneType.KickOutAllies) continue;
                for (int i = 0; i < 5; i++) {
                    var p = root + (i == 0 ? Vector3.zero : Quaternion.Euler(0f, (i - 1) * 90f, 0f) * Vector3.forward * radius);
                    var inside = z.IsPointInsideMapZone(p);
                    if (z.triggerType == RoR2.MapZone.TriggerType.TriggerEnter && inside) return false;
                    if (z.triggerType == RoR2.MapZone.TriggerType.TriggerExit && z.IsPointInsideMapZone(original) && !inside) return false;
                }
            }
            return true;
        }
        private static bool GroundFate(RoR2.CharacterBody enemy, Vector3 desired, out Vector3 result) {
            result = desired; float radius, height; FateGrounding.Dimensions(enemy, out radius, out height);
            var root = desired - Vector3.up * FateGrounding.RootOffset(enemy);
            if (!FatePlacementGeometry.Ground(root, .5f, 1f, LayerIndex.world.mask, out root) || !FatePlacementGeometry.Fits(root, radius, height, LayerIndex.world.mask)) return false;
            result = root + Vector3.up * FateGrounding.RootOffset(enemy); return true;
        }
        public void BreakForAttack(TemporalAttack attack = TemporalAttack.Ordinary, AttackMoment moment = AttackMoment.Start) {
            if (NetworkServer.active && Erasing && CombatRules.EndsErasure(attack, moment)) End(true);
        }

        private void End(bool resolve) {
            if (!Erasing) return;
            if (NetworkServer.active) combat.EndErase(body && body.healthComponent && body.healthComponent.alive);
            if (NetworkServer.active) {
                if (resolve)
                    foreach (var m in marks) {
                        if (!IsEnemy(body, m.Body) || m.Body.isPlayerControlled) continue;
                        var destination = m.Position;
                        if (!FateGrounding.IsFlyer(m.Body) && !GroundFate(m.Body, destination, out destination)) continue;
                        TeleportHelper.TeleportGameObject(m.Body.gameObject, destination, m.Rotation, true);
                        if (m.Body.characterMotor && m.Body.characterMotor.Motor) m.Body.characterMotor.Motor.SetPositionAndRotation(destination, m.Rotation, true);
                        m.Body.transform.rotation = m.Rotation;
                        if (m.Body.characterDirection) m.Body.characterDirection.yaw = m.Rotation.eulerAngles.y;
                        if (m.Body.characterMotor) m.Body.characterMotor.velocity = Vector3.zero;
                        BloodBlind.Lock(m.Body, 0.4f, destination, m.Rotation);
                    }
            }
            ApplyEnd();
            if (body && body.healthComponent && body.healthComponent.alive) TimeOverlay.Send(body, 1);
            if (NetworkServer.active) new TemporalMessage(gameObject, 2, marks).Send(R2API.Networking.NetworkDestination.Clients);
            marks.Clear();
        }
        internal void ApplyEnd() {
            if (!Erasing) return;
            Erasing = false;
            DiavoloAudio.EraseBass(body, false);
            if (body && body.healthComponent && body.healthComponent.alive) DiavoloAudio.Layered(body, "resume");
            HoldingImpale = false;
            if (NetworkServer.active && body) {
                body.RemoveBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility);
                body.RemoveBuff(RoR2.RoR2Content.Buffs.Cloak);
            }
            if (body && body.hurtBoxGroup) body.hurtBoxGroup.hurtBoxesDeactivatorCounter--;
            if (model) model.invisibilityCount--;
            var p = GetComponent<EpitaphVision>();
            if (p) p.enabled = false;
            var r = GetComponent<DiavoloPresentation>();
            if (r) r.SetErased(false);
            if (NetworkServer.active) { TimeEraseDecoy.Remove(decoy); decoy = null; }
        }
        private void OnDisable() { End(false); if (NetworkServer.active) { TimeEraseDecoy.Remove(decoy); decoy = null; } }
    }

    public sealed class TemporalMessage : INetMessage, R2API.Networking.Interfaces.ISerializableObject {
        private GameObject owner;
        private byte operation;
        private List<FateMark> marks = new List<FateMark>();
        public TemporalMessage() { }
        public TemporalMessage(GameObject owner, byte operation, List<FateMark> marks) {
            this.owner = owner; this.operation = operation; this.marks = new List<FateMark>(marks);
        }
        public void Serialize(NetworkWriter writer) {
            writer.Write(owner); writer.Write(operation); writer.Write(marks.Count);
            foreach (var m in marks) { writer.Write(m.Body ? m.Body.gameObject : null); writer.Write(m.Position); writer.Write(m.Rotation); }
        }
        public void Deserialize(NetworkReader reader) {
            owner = reader.ReadGameObject(); operation = reader.ReadByte();
            int c = reader.ReadInt32();
            // Bound against hostile messages (a legit Time Erase has a handful of marks).
            if (c < 0 || c > 4096) throw new System.InvalidOperationException("Invalid fate mark count");
            marks.Clear();
            for (int i = 0; i < c; i++) { var enemy = reader.ReadGameObject(); var p = reader.ReadVector3(); var r = reader.ReadQuaternion();
                if (enemy) marks.Add(new FateMark { Body = enemy.GetComponent<RoR2.CharacterBody>(), Position = p, Rotation = r });
            }
        }
        public void OnReceived() {
            if (NetworkServer.active || !owner) return;
            var c = owner.GetComponent<TemporalController>(); if (!c) return;
            if (operation == 0) c.ApplyBegin();
            else if (operation == 1) c.ShowMarks(marks);
            else if (operation == 2) c.ApplyEnd();
            else if (operation == 3 || operation == 4) { var r = owner.GetComponent<CounterController>(); if (r) r.ShowCounter(operation == 4); }
            else if (operation == 6 && marks.Count > 0) { var p = owner.GetComponent<DiavoloPresentation>(); if (p) p.SetGrabTarget(marks[0].Body); }
            else if (operation == 7) c.ShowDodge();
            else if (operation == 8 && marks.Count > 0) { var p = owner.GetComponent<DiavoloPresentation>(); if (p) p.ImpaleContact(marks[0].Body); }
        }
    }

    public sealed class TimeEraseDecoy : MonoBehaviour {
        private static GameObject masterPrefab;
        private static readonly string[] moves = { "CHAIN", "CHAIN", "BARRAGE", "IMPALE", "CHOP", "SMASH", "BLOOD", "COUNTER", "SKIP", "EPITAPH", "ULTIMATE" };
        private RoR2.CharacterBody body; private RoR2.EntityStateMachine weapon; private RoR2.GenericSkill[] skills; private float nextAttack; private int nextMove;

        internal static void Register(GameObject originalBody) {
            var vanilla = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster");
            if (!vanilla) { UnityEngine.Debug.LogError("Diavolo decoy: MercMonsterMaster unavailable."); return; }
            var body = PrefabAPI.InstantiateClone(originalBody, "DiavoloDecoyBody", true);
            var input = body.GetComponent<ExtraInputs>(); if (input) Object.DestroyImmediate(input);
            var b = body.GetComponent<RoR2.CharacterBody>(); b.baseNameToken = "DIAVOLO_DECOY"; b.baseMaxHealth = 1000f; b.baseRegen = 0f; b.baseDamage = 0f; b.levelDamage = 0f; b.baseMoveSpeed = 9f;
            body.AddComponent<TimeEraseDecoy>();
            var rewards = body.GetComponent<RoR2.DeathRewards>(); if (rewards) { rewards.goldReward = 0; rewards.expReward = 0; }
            ContentAddition.AddBody(body);
            masterPrefab = PrefabAPI.InstantiateClone(vanilla, "DiavoloDecoyMaster", true);
            foreach (var driver in masterPrefab.GetComponents<RoR2.CharacterAI.AISkillDriver>()) Object.DestroyImmediate(driver);
            foreach (var ai in masterPrefab.GetComponents<RoR2.CharacterAI.BaseAI>()) Object.DestroyImmediate(ai);
            var master = masterPrefab.GetComponent<RoR2.CharacterMaster>(); master.bodyPrefab = body; ContentAddition.AddMaster(masterPrefab);
            LanguageAPI.Add("DIAVOLO_DECOY", "Diavolo's Afterimage");
        }
        internal static RoR2.CharacterMaster Spawn(RoR2.CharacterBody owner) {
            if (!NetworkServer.active || !masterPrefab || !owner) return null;
            return new RoR2.MasterSummon { masterPrefab = masterPrefab, position = owner.transform.position, rotation = owner.transform.rotation, summonerBodyObject = owner.gameObject, teamIndexOverride = owner.teamComponent.teamIndex, ignoreTeamMemberLimit = true }.Perform();
        }
        internal static void Remove(RoR2.CharacterMaster master) {
            if (!NetworkServer.active || !master) return;
            var body = master.GetBody();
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
            body.inputBank.moveVector = best > 5f ? flat : Vector3.zero;
            if (body.characterDirection) body.characterDirection.forward = flat;
            body.inputBank.skill2.PushState(weapon && weapon.state is Impale);
            if (Time.time < nextAttack || (weapon && weapon.state is BaseSkillState)) return;
            var center = body.corePosition; var aim = target.corePosition;
            if (Physics.Linecast(center, aim, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return;
            for (int i = 0; i < moves.Length; i++) {
                string name = moves[nextMove++ % moves.Length];
                if (best > 10f && name != "SKIP" && name != "BLOOD" && name != "ULTIMATE") continue;
                foreach (var s in skills) if (s.skillName == name && s.IsReady()) { s.ExecuteIfReady(); nextAttack = Time.time + .4f; return; }
            }
        }
    }
}
