/*
 * A server-driven grab-and-impale ultimate and its network message. On enter, the server picks the
 * nearest enemy non-player body on the aim ray short of world geometry within 40 units. Failing
 * that, it takes the lowest UltimateAimRules score among enemies with a clear line. At .35 s it
 * checks reach and placement and grabs; at .8 s it places both bodies, locks the victim, deals one
 * large hit and broadcasts phases. UltimateMessage carries phase 0 (lunge), 1 (spikes with three
 * ground points) and 2 (finish sounds); the server applies it locally when a client is active, and
 * other clients apply it on receipt.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;

namespace Diavolo
{
    public sealed class CrimsonUltimate : CrimsonState
    {
        /// <summary>
        /// target is set only on the server. grabbed and resolved each move one way, from false to
        /// true.
        /// </summary>
        RoR2.CharacterBody target; bool grabbed, resolved; UnityEngine.Vector3 forward;
        public override void OnEnter()
        {
            // This runs on every peer, so the animation and aim mode play everywhere; target
            // selection below is server-only.
            base.OnEnter(); BeginAttack("ultimate", 1.5f);
            if (!UnityEngine.Networking.NetworkServer.active) return;
            var ray = GetAimRay();
            double best = double.PositiveInfinity;
            // The flattened aim gives the facing used for placement. Looking straight up or down
            // falls back to the current facing.
            forward = UnityEngine.Vector3.ProjectOnPlane(ray.direction, UnityEngine.Vector3.up).normalized;
            if (forward.sqrMagnitude < .01f) forward = characterDirection.forward;
            float range = 40f;
            // A world hit shortens the search so enemies behind walls are skipped.
            if (UnityEngine.Physics.Raycast(ray, out var blocked, range, RoR2.LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore))
                range = blocked.distance;
            // Each closer eligible hit replaces the target and shrinks the range, so the nearest
            // one wins whatever order RaycastAll returns.
            foreach (var hit in UnityEngine.Physics.RaycastAll(ray, range, RoR2.LayerIndex.entityPrecise.mask, UnityEngine.QueryTriggerInteraction.Collide))
            {
                var hurtBox = hit.collider.GetComponent<RoR2.HurtBox>();
                var body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
                if (!TemporalController.IsEnemy(characterBody, body) || body.isPlayerControlled || hit.distance > range) continue;
                range = hit.distance; target = body;
            }
            // In the fallback, the lowest score wins, and only with a clear world line from the
            // ray origin to the body's core.
            if (!target) foreach (var body in RoR2.CharacterBody.readOnlyInstancesList)
            {
                if (!TemporalController.IsEnemy(characterBody, body) || body.isPlayerControlled) continue;
                var offset = body.corePosition - ray.origin;
                double score = UltimateAimRules.Score(UnityEngine.Vector3.Angle(ray.direction, offset), offset.magnitude, body.radius);
                if (score >= best || UnityEngine.Physics.Linecast(ray.origin, body.corePosition, RoR2.LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore)) continue;
                best = score; target = body;
            }
            // Phase 0 tells peers to play the lunge toward the chosen target.
            if (target) UltimateMessage.Broadcast(gameObject, target.gameObject, 0, null, 0f, 0f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (UnityEngine.Networking.NetworkServer.active && !resolved && target && target.healthComponent.alive && characterBody.healthComponent.alive)
            {
                // At .35 s the grab is abandoned, clearing the target, if the target is beyond 60
                // + its radius, walled off, or has no placement.
                if (!grabbed && fixedAge >= .35f)
                {
                    if (UnityEngine.Vector3.Distance(characterBody.corePosition, target.corePosition) > 60f + target.radius ||
                        UnityEngine.Physics.Linecast(characterBody.corePosition, target.corePosition, RoR2.LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore)) { target = null; return; }
                    UnityEngine.Vector3 self, victim; UnityEngine.Vector3[] ground;
                    if (!UltimatePlacement.Find(characterBody, target, forward, out self, out victim, out ground)) { target = null; return; }
                    // Brief hidden invincibility covers the user between grab and resolution.
                    grabbed = true; characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, .75f);
                }
                // A .25 s lock at the victim's current pose is renewed every tick until
                // resolution.
                if (grabbed) BloodBlind.Lock(target, .25f, target.transform.position, target.transform.rotation);
                if (grabbed && fixedAge >= .8f)
                {
                    // resolved is set before placement, so resolution is tried once even when
                    // placement now fails.
                    resolved = true;
                    UnityEngine.Vector3 self, victim; UnityEngine.Vector3[] ground;
                    if (!UltimatePlacement.Find(characterBody, target, forward, out self, out victim, out ground)) return;
                    // Placement is computed again because both bodies may have moved since the
                    // grab check.
                    RoR2.TeleportHelper.TeleportGameObject(gameObject, self); RoR2.TeleportHelper.TeleportGameObject(target.gameObject, victim);
                    if (characterMotor) characterMotor.velocity = UnityEngine.Vector3.zero;
                    if (characterDirection) characterDirection.forward = forward;
                    var rotation = UnityEngine.Quaternion.LookRotation(forward);
                    target.transform.rotation = rotation; if (target.characterDirection) target.characterDirection.forward = forward;
                    BloodBlind.Lock(target, 2.5f, victim, rotation);
                    // Pushes the teleported transforms to physics before the damage and effects.
                    UnityEngine.Physics.SyncTransforms();
                    TimeOverlay.Send(characterBody, TemporalEffect.Ultimate);
                    // Phase 1 carries the ground points and the victim-sized spike height and
                    // width, with width at least .8.
                    UltimateMessage.Broadcast(gameObject, target.gameObject, 1, ground, UltimatePlacement.Height(target), UnityEngine.Mathf.Max(.8f, target.radius * 2f));
                    var info = new RoR2.DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * 60f, crit = RollCrit(), procCoefficient = 1,
                        position = target.corePosition, damageType = (RoR2.DamageType)1026 };
                    target.healthComponent.TakeDamage(info);
                    // On-hit and all-hit global events are raised directly for this DamageInfo.
                    RoR2.GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                    RoR2.GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                    // The blood burst and phase 2 happen only when the damage was not rejected.
                    if (!info.rejected) { BloodFx.Impact(target.corePosition, UnityEngine.Vector3.up, true);
                        UltimateMessage.Broadcast(gameObject, target.gameObject, 2, null, 0f, 0f);
                    }
                }
            }
            // The state lasts 1.5 s whether or not a grab happened.
            if (isAuthority && fixedAge >= 1.5f) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // Stops the attack presentation even when the state ends early.
            var presentation = GetComponent<DiavoloPresentation>(); if (presentation) presentation.StopAttack();
            base.OnExit();
        }
    }

    /// <summary>
    /// Serializes owner, target, phase, height and width, plus the three points for phase 1 only.
    /// Deserialize reads in the same order and uses the phase it has just read to decide whether
    /// points follow.
    /// </summary>
    public sealed class UltimateMessage : INetMessage, ISerializableObject
    {
        UnityEngine.GameObject owner, target; byte phase; UnityEngine.Vector3[] points; float height, width;
        public static void Broadcast(UnityEngine.GameObject owner, UnityEngine.GameObject target, byte phase, UnityEngine.Vector3[] points, float height, float width)
        {
            var message = new UltimateMessage { owner = owner, target = target, phase = phase, points = points, height = height, width = width };
            // These sounds are triggered only by the broadcaster, not in Apply.
            if (phase == 2) { var body = owner.GetComponent<RoR2.CharacterBody>(); DiavoloAudio.Impact(body, "erase"); DiavoloAudio.Impact(body, "ultimate_slice"); }
            if (phase == 1) DiavoloAudio.Impact(owner.GetComponent<RoR2.CharacterBody>(), "impact_impale");
            // The server applies locally only when a client is active, and OnReceived skips the
            // server, so it is not applied twice.
            if (UnityEngine.Networking.NetworkClient.active) message.Apply();
            message.Send(NetworkDestination.Clients);
        }
        /// <summary>
        /// Phase 1 requires points to hold at least three entries.
        /// </summary>
        public void Serialize(UnityEngine.Networking.NetworkWriter w) { w.Write(owner); w.Write(target); w.Write(phase); w.Write(height); w.Write(width); if (phase == 1) for (int i = 0; i < 3; i++) w.Write(points[i]); }
        public void Deserialize(UnityEngine.Networking.NetworkReader r)
        {
            owner = r.ReadGameObject(); target = r.ReadGameObject(); phase = r.ReadByte(); height = r.ReadSingle(); width = r.ReadSingle();
            if (phase == 1) { points = new UnityEngine.Vector3[3]; for (int i = 0; i < 3; i++) points[i] = r.ReadVector3(); }
        }
        public void OnReceived() { if (!UnityEngine.Networking.NetworkServer.active) Apply(); }
        void Apply()
        {
            if (!owner) return; var presentation = owner.GetComponent<DiavoloPresentation>();
            // Phase 0 starts the lunge and phase 1 plays the finish and raises spikes; phase 2 has
            // no visual here.
            if (phase == 0 && presentation && target) presentation.UltimateLunge(target.GetComponent<RoR2.CharacterBody>());
            else if (phase == 1) { if (presentation) presentation.UltimateFinish(); CrimsonSpikes.Create(points, height, width); }
        }
    }
}
