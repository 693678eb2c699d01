/*
 * Runs the fighter's time erasure and foresight. TemporalController sits on the body. Begin, on
 * the server, hides and protects the body, spawns a decoy and, every 0.2 s, clears enemy AI
 * targeting of it. MarkFuture during an erasure picks a reachable free spot near each nearby
 * enemy. End undoes the hiding and, when resolving, teleports those enemies to their spots and
 * briefly blinds them. TemporalCombatWindow holds the foresight dodge deadline and a one-shot
 * ambush flag armed by an erasure that ends while alive. ApplyBegin and ApplyEnd are guarded by
 * Erasing, so the hiding counters stay paired.
 */
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Diavolo
{
    /// <summary>
    /// Holds timing state only; callers pass in the current time and liveness.
    /// </summary>
    public sealed class TemporalCombatWindow
    {
        private bool ambush;
        private float dodgeUntil;

        public void BeginErase() { ambush = false; }
        /// <summary>
        /// Arms the ambush only if the fighter was alive when the erasure ended; BeginErase disarms
        /// it.
        /// </summary>
        public void EndErase(bool alive) { ambush = alive; }
        public void BeginEpitaph(float now, float duration)
        {
            // A later call replaces the deadline rather than extending it. Example: 6 s at time 10
            // gives 16, and another call at 12 gives 18.
            dodgeUntil = now + duration;
        }

        public bool Dodging(float now, bool alive)
        {
            return alive && now < dodgeUntil;
        }

        public bool TakeAmbush(bool erasing, bool alive)
        {
            // Returns true at most once per arming, and never while erasing or dead. RestoreAmbush
            // re-arms it.
            if (erasing || !alive || !ambush) return false;
            ambush = false;
            return true;
        }

        public void RestoreAmbush() { ambush = true; }
    }

    public sealed class TemporalController : MonoBehaviour
    {
        private readonly TemporalCombatWindow combat =
            new TemporalCombatWindow();
        /// <summary>
        /// Erasure length in seconds, counted from ApplyBegin.
        /// </summary>
        public const float EraseDuration = 22.894875f;
        /// <summary>
        /// Enemies farther than this from the body's core are never marked.
        /// </summary>
        public const float MarkRadius = 60f;
        public bool Erasing { get; private set; }
        /// <summary>
        /// False whenever the body or its health component is missing or the body is dead, even
        /// inside the window.
        /// </summary>
        public bool Dodging
        {
            get
            {
                return body && body.healthComponent
                    && combat.Dodging(Time.time, body.healthComponent.alive);
            }
        }
        /// <summary>
        /// Cleared whenever an erasure ends.
        /// </summary>
        public bool HoldingImpale;

        public void BeginEpitaph()
        {
            // Server only. The HiddenInvincibility lasts exactly as long as the dodge window.
            if (!NetworkServer.active) return;
            combat.BeginEpitaph(Time.time, 6f);
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 6f);
        }

        private float lastDodgeVisual;

        public void Dodge()
        {
            // Throttled to one dodge every 0.12 s. The clients' message uses code 7 with an empty
            // mark list.
            if (Time.time < lastDodgeVisual + 0.12f) return;
            lastDodgeVisual = Time.time;
            ShowDodge();
            new TemporalMessage(gameObject, 7,
                new List<FateMark>()).Send(NetworkDestination.Clients);
        }

        internal void ShowDodge()
        {
            DiavoloPresentation presentation =
                GetComponent<DiavoloPresentation>();
            if (presentation) presentation.Dodge();
        }

        public bool TakeAmbush()
        {
            return combat.TakeAmbush(Erasing,
                body.healthComponent && body.healthComponent.alive);
        }

        public void RestoreAmbush()
        {
            combat.RestoreAmbush();
        }

        CharacterBody body;
        float expires;
        float nextTargetClear;
        CharacterModel model;
        CharacterMaster decoy;
        readonly List<FateMark> marks = new List<FateMark>();

        /// <summary>
        /// Cached once; the other methods assume a CharacterBody on this object.
        /// </summary>
        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Requires both team components and a living target other than the owner, on a team the
        /// owner's TeamMask treats as an enemy.
        /// </summary>
        public static bool IsEnemy(CharacterBody owner, CharacterBody target)
        {
            return owner && owner.teamComponent && target && target != owner
                && target.teamComponent && target.healthComponent
                && target.healthComponent.alive
                && TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex)
                    .HasTeam(target.teamComponent.teamIndex);
        }

        public void Begin()
        {
            // ApplyBegin runs before the decoy spawn and the message, so Erasing is already set
            // and the marks are already empty when the message is sent.
            if (!NetworkServer.active || Erasing
                || GetComponent<TimeEraseDecoy>()) return;
            ApplyBegin();
            decoy = TimeEraseDecoy.Spawn(body);
            new TemporalMessage(gameObject, 0, marks).Send(NetworkDestination.Clients);
            TimeOverlay.Send(body, 0);
        }

        internal void ApplyBegin()
        {
            // The guard keeps a repeated call from raising the hurtbox and invisibility counters
            // twice; ApplyEnd lowers each one exactly once.
            if (Erasing) return;
            DiavoloAudio.EraseBass(body, true);
            DiavoloAudio.Layered(body, "erase");
            var vision = GetComponent<EpitaphVision>();
            if (vision) vision.enabled = false;
            Erasing = true;
            // ShowMarks later uses this deadline to size the vision's duration.
            expires = Time.time + EraseDuration;
            marks.Clear();
            combat.BeginErase();
            // Only the server grants the buffs, while the hurtbox and invisibility counters change
            // on every instance that runs this.
            if (NetworkServer.active)
            {
                body.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                body.AddBuff(RoR2Content.Buffs.Cloak);
            }
            if (body.hurtBoxGroup)
                body.hurtBoxGroup.hurtBoxesDeactivatorCounter += 1;
            if (body.modelLocator && body.modelLocator.modelTransform)
            {
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                if (model) model.invisibilityCount += 1;
            }
            DiavoloPresentation presentation =
                GetComponent<DiavoloPresentation>();
            if (presentation) presentation.SetErased(true);
        }

        void FixedUpdate()
        {
            // Death ends the erasure on any instance without moving enemies. On the server, expiry
            // does the same.
            if (!Erasing) return;
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                End(false);
                return;
            }
            if (NetworkServer.active)
            {
                if (Time.time >= expires) { End(false); return; }
                if (Time.time < nextTargetClear) return;
                // AI targeting is cleared at most every 0.2 s, and only for AIs whose current
                // enemy or custom target is this object. Their attention resets too.
                nextTargetClear = Time.time + 0.2f;
                foreach (CharacterBody enemy in CharacterBody.readOnlyInstancesList)
                {
                    if (!IsEnemy(body, enemy) || !enemy.master) continue;
                    foreach (var ai
                        in enemy.master.GetComponents<RoR2.CharacterAI.BaseAI>())
                    {
                        if (ai.currentEnemy.gameObject == gameObject)
                        {
                            ai.currentEnemy.Reset();
                            ai.enemyAttention = 0f;
                        }
                        if (ai.customTarget.gameObject == gameObject)
                            ai.customTarget.Reset();
                    }
                }
                if (Time.time >= expires) End(false);
            }
        }

        public void MarkFuture()
        {
            // Server only, during an erasure. Marks are rebuilt from scratch, so a second
            // foresight replaces earlier marks.
            if (!NetworkServer.active || !Erasing) return;
            marks.Clear();
            MapZone[] zones = Object.FindObjectsOfType<MapZone>();
            foreach (CharacterBody enemy in CharacterBody.readOnlyInstancesList)
            {
                if (!IsEnemy(body, enemy) || enemy.isPlayerControlled
                    || Vector3.Distance(body.corePosition, enemy.corePosition) > MarkRadius)
                    continue;
                // Only the yaw is kept when the enemy has a characterDirection.
                Quaternion rotation = enemy.characterDirection
                    ? Quaternion.Euler(0f, enemy.characterDirection.yaw, 0f)
                    : enemy.transform.rotation;
                // An enemy with no acceptable spot gets no mark and is not moved later.
                if (AccessibleFate(enemy, zones, out Vector3 position))
                    marks.Add(new FateMark { Body = enemy,
                        Position = position, Rotation = rotation });
            }
            ShowMarks(marks);
            new TemporalMessage(gameObject, 1, marks).Send(NetworkDestination.Clients);
        }

        internal void ShowMarks(List<FateMark> received)
        {
            // Only the authority client shows marks. The vision lasts the remaining erasure time,
            // but at least 0.1 s.
            if (!body.hasEffectiveAuthority || !NetworkClient.active) return;
            EpitaphVision vision = GetComponent<EpitaphVision>();
            if (!vision) vision = gameObject.AddComponent<EpitaphVision>();
            vision.RevealFrozen(received, Mathf.Max(0.1f,
                expires - Time.time));
        }

        /// <summary>
        /// Ground enemies must first find ground below them. The method then tries up to 32 random
        /// offsets within clamp(2 * radius + 3, 4, 8), so radius 1 gives 5 and radius 3 gives 8.
        /// Flyers shift up to 1 unit vertically and need a clear sphere and path. Ground spots are
        /// regrounded and must fit and connect to the start.
        /// </summary>
        bool AccessibleFate(CharacterBody enemy, MapZone[] zones, out Vector3 result)
        {
            result = enemy.transform.position;
            FateGrounding.Dimensions(enemy, out float radius, out float height);
            bool flyer = FateGrounding.IsFlyer(enemy);
            Vector3 root = result - Vector3.up * FateGrounding.RootOffset(enemy);
            if (!flyer && !FatePlacementGeometry.Ground(root, 1.5f,
                Mathf.Max(24f, height * 2f), LayerIndex.world.mask, out root))
                return false;

            for (int attempt = 0; attempt < 32; attempt++)
            {
                Vector2 offset = Random.insideUnitCircle * Mathf.Clamp(
                    radius * 2f + 3f, 4f, 8f);
                // Offsets under one unit are rejected so the enemy visibly moves.
                if (offset.sqrMagnitude < 1f) continue;
                Vector3 candidate = root + new Vector3(offset.x, 0f, offset.y);
                if (flyer)
                {
                    result = enemy.transform.position
                        + new Vector3(offset.x, Random.Range(-1f, 1f), offset.y);
                    Vector3 move = result - enemy.transform.position;
                    if (Physics.CheckSphere(result, radius,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        || Physics.SphereCast(enemy.corePosition, radius,
                        move.normalized, out RaycastHit hit, move.magnitude,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        continue;
                }
                else
                {
                    if (!FatePlacementGeometry.Ground(candidate, 1.5f, 2.5f,
                        LayerIndex.world.mask, out candidate)
                        || !FatePlacementGeometry.Fits(candidate,
                            radius, height, LayerIndex.world.mask)
                        || !FatePlacementGeometry.Connected(
                            root, candidate, radius,
                            height, LayerIndex.world.mask)) continue;
                    result = candidate + Vector3.up * FateGrounding.RootOffset(enemy);
                }
                if (!InsideMap(zones, enemy.corePosition, result, radius, height))
                    continue;
                // Marks keep a horizontal gap of at least both radii plus 2. Example: two radius-1
                // enemies need 4 units.
                bool crowded = false;
                foreach (FateMark placed in marks)
                {
                    FateGrounding.Dimensions(placed.Body, out float placedRadius,
                        out float placedHeight);
                    if (Vector3.ProjectOnPlane(placed.Position - result,
                        Vector3.up).magnitude < radius + placedRadius + 2f)
                        crowded = true;
                }
                if (!crowded)
                    foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
                    {
                        if (!other || other == enemy || !other.healthComponent
                            || !other.healthComponent.alive) continue;
                        // Bodies already marked are ignored because they will move away. Other
                        // living bodies at a similar height block the spot.
                        bool markedBody = false;
                        foreach (FateMark placed in marks)
                            if (placed.Body == other) markedBody = true;
                        if (!markedBody && Mathf.Abs(other.footPosition.y - candidate.y)
                            < height && Vector3.ProjectOnPlane(other.footPosition - candidate,
                            Vector3.up).magnitude < radius + other.radius + .5f)
                            crowded = true;
                        if (crowded) break;
                    }
                if (!crowded) return true;
            }
            return false;
        }

        /// <summary>
        /// Only active OutOfBounds zones and zones of type 2 are checked, at the spot's centre and
        /// four points at its radius, 90 degrees apart. A trigger-enter zone rejects a point inside
        /// it. A trigger-exit zone that contained the original core position rejects a point
        /// outside it.
        /// </summary>
        static bool InsideMap(MapZone[] zones, Vector3 original,
            Vector3 root, float radius, float height)
        {
            foreach (MapZone zone in zones)
            {
                if (!zone || !zone.isActiveAndEnabled
                    || (zone.zoneType != MapZone.ZoneType.OutOfBounds
                    && zone.zoneType != (MapZone.ZoneType)2)) continue;
                for (int i = 0; i < 5; i++)
                {
                    Vector3 point = root + (i == 0 ? Vector3.zero
                        : Quaternion.Euler(0f, (i - 1) * 90f, 0f) * Vector3.forward * radius);
                    bool inside = zone.IsPointInsideMapZone(point);
                    if (zone.triggerType == MapZone.TriggerType.TriggerEnter
                        && inside) return false;
                    if (zone.triggerType == MapZone.TriggerType.TriggerExit
                        && zone.IsPointInsideMapZone(original) && !inside)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When the erasure resolves, the stored spot is regrounded within a tighter range and must
        /// still fit; otherwise that enemy is left in place.
        /// </summary>
        static bool GroundFate(CharacterBody enemy, Vector3 desired, out Vector3 result)
        {
            result = desired;
            FateGrounding.Dimensions(enemy, out float radius, out float height);
            Vector3 root = desired - Vector3.up * FateGrounding.RootOffset(enemy);
            if (!FatePlacementGeometry.Ground(root, .5f, 1f, LayerIndex.world.mask,
                out root) || !FatePlacementGeometry.Fits(root, radius, height,
                LayerIndex.world.mask)) return false;
            result = root + Vector3.up * FateGrounding.RootOffset(enemy);
            return true;
        }

        public void BreakForAttack(
            TemporalAttack attack = TemporalAttack.Ordinary,
            AttackMoment moment = AttackMoment.Start)
        {
            // Only a server-side erasure that CombatRules says this attack ends is resolved, and
            // the marked enemies are moved.
            if (!NetworkServer.active || !Erasing
                || !CombatRules.EndsErasure(attack, moment)) return;
            End(true);
        }

        void End(bool resolve)
        {
            if (!Erasing) return;
            // Liveness is recorded for the ambush before cleanup changes anything.
            if (NetworkServer.active)
                combat.EndErase(body && body.healthComponent
                    && body.healthComponent.alive);
            if (NetworkServer.active && resolve)
                foreach (FateMark mark in marks)
                {
                    // A mark whose body has died or is no longer an enemy AI is skipped.
                    if (!IsEnemy(body, mark.Body) || mark.Body.isPlayerControlled)
                        continue;
                    Vector3 landing = mark.Position;
                    if (!FateGrounding.IsFlyer(mark.Body)
                        && !GroundFate(mark.Body, landing, out landing))
                        continue;
                    // Position, motor, rotation and yaw are all set, and velocity is zeroed, so
                    // the enemy stands at the stored spot facing the stored direction with no
                    // carried momentum. It is then held there for 0.4 s.
                    TeleportHelper.TeleportGameObject(mark.Body.gameObject,
                        landing, mark.Rotation, true);
                    if (mark.Body.characterMotor && mark.Body.characterMotor.Motor)
                        mark.Body.characterMotor.Motor.SetPositionAndRotation(landing,
                            mark.Rotation, true);
                    mark.Body.transform.rotation = mark.Rotation;
                    if (mark.Body.characterDirection)
                        mark.Body.characterDirection.yaw =
                            mark.Rotation.eulerAngles.y;
                    if (mark.Body.characterMotor) mark.Body.characterMotor.velocity = Vector3.zero;
                    BloodBlind.Lock(mark.Body, 0.4f,
                        landing, mark.Rotation);
                }
            // ApplyEnd runs first. The message is sent before marks.Clear, so clients receive the
            // resolved list.
            ApplyEnd();
            if (body && body.healthComponent && body.healthComponent.alive)
                TimeOverlay.Send(body, 1);
            if (NetworkServer.active)
                new TemporalMessage(gameObject, 2, marks).Send(NetworkDestination.Clients);
            marks.Clear();
        }

        internal void ApplyEnd()
        {
            // The guard keeps the counters balanced if end is reached twice, for example on death
            // and then disable.
            if (!Erasing) return;
            Erasing = false;
            DiavoloAudio.EraseBass(body, false);
            if (body && body.healthComponent && body.healthComponent.alive)
                DiavoloAudio.Layered(body, "resume");
            HoldingImpale = false;
            if (NetworkServer.active && body)
            {
                body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                body.RemoveBuff(RoR2Content.Buffs.Cloak);
            }
            if (body && body.hurtBoxGroup)
                body.hurtBoxGroup.hurtBoxesDeactivatorCounter -= 1;
            if (model) model.invisibilityCount -= 1;
            var vision = GetComponent<EpitaphVision>();
            if (vision) vision.enabled = false;
            DiavoloPresentation presentation =
                GetComponent<DiavoloPresentation>();
            if (presentation) presentation.SetErased(false);
            // The decoy spawned by Begin is removed here on the server.
            if (NetworkServer.active) { TimeEraseDecoy.Remove(decoy); decoy = null; }
        }

        void OnDisable()
        {
            // Disabling mid-erasure ends it without moving enemies, so the body is restored.
            End(false);
            if (NetworkServer.active) { TimeEraseDecoy.Remove(decoy); decoy = null; }
        }
    }
}
