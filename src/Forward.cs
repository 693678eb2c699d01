/*
 * Runs the character's grab, finishing strike and ground smash, and draws the ground-debris and
 * faint terrain-hologram visuals. GrabThrow and GroundSmash each have two modes. In the chained,
 * targeted mode a shared stand controller is steered toward a locked hurt box, and the hit waits
 * until it arrives. In the other mode the state picks its own enemy or ground point. Both states
 * send their mode flags and target through OnSerialize/OnDeserialize, so the write and read order
 * must match. GroundSmash's hit calls GroundBreakFx.Send, which shows debris on the host and sends
 * a GroundBreakMessage so remote clients spawn their own GroundFragment pieces.
 */
using System;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using RoR2.Skills;
using RoR2.CharacterAI;
using HarmonyLib;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using R2API.Networking;
using R2API.Networking.Interfaces;
using Object = UnityEngine.Object;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace Diavolo
{
    public sealed class GrabThrow : CrimsonState
    {
        /// <summary>
        /// Set before the state is entered. It selects the held-button variant, where timing scales
        /// with attack speed and letting go of primary cancels the state.
        /// </summary>
        public bool Chain;
        private float speed = 1f;
        /// <summary>
        /// Persists across FixedUpdate calls. Its Advance result replaces fixedAge for every timing
        /// check, and Previous, Age and TimedOut are read later.
        /// </summary>
        private readonly LocalStandCombat.StandAttackClock clock = new LocalStandCombat.StandAttackClock();
        private CharacterBody target;
        private bool punched;
        private bool impactSound;
        public bool Targeted;
        public HurtBoxReference LockedTarget;
        public Vector3 PunchDirection;
        private LocalStandCombat.StandPrimaryController standPrimary;
        private float duration;
        public override void OnEnter()
        {
            base.OnEnter();
            // Without Chain, speed stays 1, so the grab always lasts 1.2 s and punches at 0.85 s.
            // With Chain, if AnimationSpeed returned 2, speed would be 1.7, the duration about
            // 0.76 s and the punch due at 0.5 s.
            speed = Chain ? LocalStandCombat.StandPrimaryRules.AnimationSpeed(attackSpeedStat) * .85f : 1f;
            duration = (Chain ? 1.3f : 1.2f) / speed;
            if (Chain && Targeted)
            {
                standPrimary = LocalStandCombat.StandPrimaryController.Of(gameObject);
                HurtBox locked = LockedTarget.ResolveHurtBox();
                // target is set only when Begin succeeds. Otherwise it stays null, the animation
                // still plays and nothing is punched.
                if (standPrimary.Begin(locked, PunchDirection, .25f / speed))
                    target = locked.healthComponent.body;
                // The targeted path returns here. It skips the server-side search and the client
                // message, and passes false where the other path passes true.
                BeginAttack("grab", duration, false);
                DiavoloPresentation pr = GetComponent<DiavoloPresentation>();
                if (pr && target) pr.SetGrabTarget(target);
                return;
            }
            BeginAttack("grab", duration, true);
            // Only the server chooses a target. Clients learn it from the message sent below.
            if (!NetworkServer.active) return;
            Ray ray = GetAimRay();
            // best starts at 11 and shrinks to each accepted distance, so the nearest enemy within
            // 11 units and 35 degrees of the aim ray wins. Player-controlled bodies are never
            // chosen.
            float best = 11;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (TemporalController.IsEnemy(characterBody, b) && !b.isPlayerControlled)
                {
                    Vector3 d = b.corePosition - ray.origin;
                    if (d.magnitude >= best || Vector3.Angle(ray.direction, d) > 35) continue;
                    // A world-layer hit between the aim origin and the body's core rejects targets
                    // behind walls.
                    if (Physics.Linecast(ray.origin, b.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    best = d.magnitude;
                    target = b;
                }
            if (target)
            {
                DiavoloPresentation pr = GetComponent<DiavoloPresentation>();
                if (pr) pr.SetGrabTarget(target);
                // Sends message id 6 with the chosen body to every client.
                new TemporalMessage(gameObject, 6,
                    new List<FateMark> { new FateMark { Body = target } }).Send(NetworkDestination.Clients);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // In chained mode, releasing primary on the authority ends the state at once. OnExit
            // then releases any held target.
            if (Chain && isAuthority && inputBank && !inputBank.skill1.down)
            {
                outer.SetNextStateToMain();
                return;
            }
            if (Chain && Targeted && standPrimary)
            {
                standPrimary.Tick(Time.fixedDeltaTime);
                // If the stand controller stops being active before the punch lands, the hold is
                // released and the target dropped, so no damage is dealt.
                if (!standPrimary.Active && target && !punched)
                {
                    if (NetworkServer.active)
                    {
                        BloodBlind blind = target.GetComponent<BloodBlind>();
                        if (blind) blind.Release(Vector3.zero);
                    }
                    target = null;
                }
            }
            // The hit time is 0.85/speed. Both flags are false outside targeted chained mode.
            float age = clock.Advance(Time.fixedDeltaTime, .85f / speed,
                    Chain && Targeted && standPrimary.Active, Chain && Targeted && standPrimary.Arrived);
            if (Chain && Targeted) UpdatePrimaryPose(clock.Previous, age, duration);
            // On timeout the stand is released and the authority returns to main without punching.
            if (clock.TimedOut)
            {
                standPrimary.Release();
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            // The impact sound plays once at hit time. In targeted chained mode it also waits
            // until the stand has arrived.
            if (!impactSound && age >= .85f / speed && (!Chain || !Targeted || standPrimary.Arrived))
            {
                impactSound = true;
                DiavoloAudio.Impact(characterBody, "impact_grab");
            }
            // Runs on the server every tick until the punch: the target is held in place and then
            // struck at hit time.
            if (NetworkServer.active && target && !punched && target.healthComponent.alive && (!Chain || !Targeted || standPrimary.Arrived))
            {
                Vector3 dir = Chain && Targeted ? standPrimary.Direction : characterDirection.forward;
                // The hold point is 2.6 units above the attacker's feet and 2.1 units ahead.
                // offset is the gap from the target's origin to its core, plus up to 0.5 units
                // (capped by radius), so the target's core ends at that point.
                Vector3 above = characterBody.footPosition + Vector3.up * 2.6f + dir * 2.1f;
                Vector3 offset = target.corePosition - target.transform.position + Vector3.up * Mathf.Min(.5f, target.radius);
                Vector3 position = Chain && Targeted ? target.transform.position : above - offset;
                // A world wall between the target's current core and its destination moves the
                // destination to the wall hit point, pulled back 0.2 along dir.
                if (Physics.Linecast(target.corePosition, position + offset, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    position = hit.point - offset - dir * .2f;
                // The held target faces back toward the attacker.
                Quaternion hanging = Quaternion.LookRotation(-dir);
                BloodBlind.Lock(target, .2f, position, hanging);
                // In targeted chained mode position is the target's own position, so only the
                // untargeted grab teleports the target.
                if (!Chain || !Targeted) TeleportHelper.TeleportGameObject(target.gameObject, position);
                if (age >= .85f / speed)
                {
                    punched = true;
                    BloodBlind blind = target.GetComponent<BloodBlind>();
                    if (blind) blind.Release(Vector3.zero);
                    // Deals 24 times damageStat with no knockback. OnHitEnemy and OnHitAll are
                    // called by hand so on-hit item effects trigger as they would for an ordinary
                    // attack.
                    DamageInfo info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = damageStat * 24, crit = RollCrit(), procCoefficient = 1, position = target.corePosition, force = Vector3.zero };
                    target.healthComponent.TakeDamage(info);
                    GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                    // Clearing target stops the hold loop and keeps OnExit from releasing the
                    // target a second time.
                    target = null;
                }
            }
            // Only the authority leaves the state. Other peers follow the state machine sync.
            if (isAuthority && age >= duration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// The write order here must match the read order in OnDeserialize.
        /// </summary>
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(Chain);
            w.Write(Targeted);
            w.Write(LockedTarget);
            w.Write(PunchDirection);
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            Chain = r.ReadBoolean();
            Targeted = r.ReadBoolean();
            LockedTarget = r.ReadHurtBoxReference();
            PunchDirection = r.ReadVector3();
        }
        public override void OnExit()
        {
            // Releases a target that is still held when the state ends early, through a cancel or
            // a timeout.
            if (NetworkServer.active && target)
            {
                BloodBlind blind = target.GetComponent<BloodBlind>();
                if (blind) blind.Release(Vector3.zero);
            }
            if (Chain && isAuthority)
            {
                CrimsonChainTracker chain = GetComponent<CrimsonChainTracker>();
                // Reports success only if the clock reached hit time without timing out.
                if (chain) chain.Sequence.Finish(Time.time, clock.Age >= .85f / speed && !clock.TimedOut);
            }
            if (standPrimary)
            {
                standPrimary.Release();
                EndPrimaryPose();
            }
            base.OnExit();
        }
    }
    /// <summary>
    /// Spawns debris; Send is the server entry point and Show builds the pieces locally.
    /// </summary>
    public static class GroundBreakFx
    {
        /// <summary>
        /// Built lazily on the first Show and shared by every fragment after that. If the shader is
        /// missing, Show spawns nothing.
        /// </summary>
        private static Material stone;
        public static void Send(Vector3 point, float radius)
        {
            if (!NetworkServer.active) return;
            // A host is both server and client, so it shows the effect here. The message handler
            // skips servers, so the host does not show it twice.
            if (NetworkClient.active) Show(point, radius);
            new GroundBreakMessage(point, radius).Send(NetworkDestination.Clients);
        }
        public static void Show(Vector3 point, float radius)
        {
            if (!stone)
            {
                Shader shader = DiavoloPresentation.Asset<Shader>("Assets/CrimsonModel.shader");
                if (!shader) return;
                stone = new Material(shader);
                stone.color = new Color(.16f, .13f, .13f);
            }
            // Places 18 pieces on a golden-angle spiral, with distance proportional to
            // sqrt((i+0.5)/18) so they spread evenly by area. For radius 6, piece 0 sits about 1.0
            // unit out and piece 17 about 5.92 units out.
            for (int i = 0; i < 18; i++)
            {
                float angle = i * 137.508f;
                float distance = radius * Mathf.Sqrt((i + .5f) / 18);
                Vector3 offset = Quaternion.Euler(0, angle, 0) * Vector3.forward * distance;
                Vector3 rayPoint = point + offset + Vector3.up * 2;
                // The ray starts 2 units up and runs 4 units down, so it finds ground only within
                // 2 units of the point's height. Where it finds none, no piece is spawned.
                if (!Physics.Raycast(rayPoint, Vector3.down, out RaycastHit hit, 4, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                GameObject fragment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                fragment.name = "Crimson ground fracture";
                // Destroy takes effect at the end of the frame, so the collider is disabled first
                // so it cannot collide before then.
                Collider col = fragment.GetComponent<Collider>();
                col.enabled = false;
                Object.Destroy(col);
                fragment.AddComponent<ErasureVisible>();
                fragment.GetComponent<Renderer>().sharedMaterial = stone;
                fragment.transform.position = hit.point;
                fragment.transform.rotation = Quaternion.Euler(20, angle, 15);
                // Pieces grow with radius: at radius 6 the scale is about (0.58, 0.18, 0.93).
                fragment.transform.localScale = new Vector3(.25f + radius * .055f, .18f, .45f + radius * .08f);
                GroundFragment flying = fragment.AddComponent<GroundFragment>();
                // Each piece is pushed 2 units/s outward and 3 units/s plus a quarter of its
                // distance upward.
                flying.Velocity = offset.normalized * 2 + Vector3.up * (3 + distance * .25f);
            }
        }
    }
    public sealed class GroundFragment : MonoBehaviour
    {
        public Vector3 Velocity;
        private float age;
        /// <summary>
        /// Applies gravity of 12 units/s². After 0.65 s the piece shrinks by a factor of e^-7 per
        /// second, to about 4% of its size by the time it is destroyed at 1.1 s.
        /// </summary>
        private void Update()
        {
            age += Time.deltaTime;
            Velocity += Vector3.down * 12 * Time.deltaTime;
            transform.position += Velocity * Time.deltaTime;
            transform.Rotate(30 * Time.deltaTime, 50 * Time.deltaTime, 0);
            if (age > .65f) transform.localScale *= Mathf.Exp(-7 * Time.deltaTime);
            if (age > 1.1f) Destroy(gameObject);
        }
    }
    public sealed class GroundBreakMessage : INetMessage
    {
        private Vector3 position;
        private float radius;
        /// <summary>
        /// The parameterless constructor lets the message be created before Deserialize fills it
        /// in.
        /// </summary>
        public GroundBreakMessage() { }
        public GroundBreakMessage(Vector3 p, float r) { position = p; radius = r; }
        public void Serialize(NetworkWriter w) { w.Write(position); w.Write(radius); }
        public void Deserialize(NetworkReader r) { position = r.ReadVector3(); radius = r.ReadSingle(); }
        public void OnReceived()
        {
            // Servers skip this because Send already showed the effect. The radius is clamped to
            // the range 1 to 10 before use.
            if (!NetworkServer.active) GroundBreakFx.Show(position, Mathf.Clamp(radius, 1, 10));
        }
    }
    public sealed class BarrageFinish : CrimsonState
    {
        private bool fired;
        private float duration;
        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1 the state lasts 0.5 s and strikes at 0.175 s, the 35% mark.
            duration = .5f / attackSpeedStat;
            BeginAttack("chain3", duration, true);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * .35f)
            {
                fired = true;
                Strike(6, 9, 2, DamageType.Generic);
                DiavoloAudio.Impact(characterBody, "impact_heavy");
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Draws nearby scenery meshes and terrain with one material into a command buffer. The buffer
    /// is attached to a camera before the forward transparent pass and detached at the start of the
    /// next Draw.
    /// </summary>
    public sealed class GroundHologram
    {
        private readonly Material material;
        private readonly CommandBuffer commands;
        private Camera camera;
        /// <summary>
        /// Caches the MeshFilter lookup per renderer, null results included, so GetComponent runs
        /// once per renderer.
        /// </summary>
        private readonly Dictionary<Renderer, MeshFilter> filters = new Dictionary<Renderer, MeshFilter>();
        /// <summary>
        /// Each terrain's mesh is built once and kept until Dispose destroys it.
        /// </summary>
        private readonly Dictionary<Terrain, Mesh> terrainMeshes = new Dictionary<Terrain, Mesh>();
        private float nextBuild;
        private Vector3 lastCenter;
        public GroundHologram(Shader shader)
        {
            material = new Material(shader);
            commands = new CommandBuffer { name = "Diavolo faint ground hologram" };
        }
        /// <summary>
        /// Material parameters update on every call. The buffer is rebuilt at most every 0.25 s, or
        /// sooner once the center has moved 2 units (sqrMagnitude 4). In between, the previous draw
        /// list is reused.
        /// </summary>
        public void Draw(Camera target, IEnumerable<KeyValuePair<Renderer, bool>> scenery, Terrain[] terrains, Vector3 center, float opacity)
        {
            Detach();
            material.SetVector("_Center", center);
            material.SetFloat("_Opacity", opacity);
            if (Time.time >= nextBuild || (center - lastCenter).sqrMagnitude >= 4)
            {
                nextBuild = Time.time + .25f;
                lastCenter = center;
            commands.Clear();
            foreach (KeyValuePair<Renderer, bool> item in scenery)
            {
                Renderer r = item.Key;
                // Skips renderers whose paired flag is true, as well as disabled renderers and
                // anything that is not a MeshRenderer.
                if (!r || item.Value || !r.enabled || r is not MeshRenderer) continue;
                // Keeps renderers whose bounds come within 48 units of the center and overlap a
                // band from 10 units below to 5 units above it.
                if (r.bounds.SqrDistance(center) > 48 * 48 || r.bounds.min.y > center.y + 5 || r.bounds.max.y < center.y - 10) continue;
                if (!filters.TryGetValue(r, out MeshFilter f)) { f = r.GetComponent<MeshFilter>(); filters[r] = f; }
                if (!f || !f.sharedMesh) continue;
                // Every submesh is drawn with the same material.
                for (int m = 0; m < f.sharedMesh.subMeshCount; m++)
                    commands.DrawMesh(f.sharedMesh, r.localToWorldMatrix, material, m, 0);
            }
            foreach (Terrain t in terrains)
            {
                if (!t || !t.terrainData) continue;
                Bounds b = t.terrainData.bounds;
                // terrainData.bounds is in terrain-local space, so it is shifted by the terrain's
                // position before the distance test.
                b.center += t.transform.position;
                if (b.SqrDistance(center) > 48 * 48) continue;
                if (!terrainMeshes.TryGetValue(t, out Mesh m)) { m = MakeTerrain(t.terrainData); terrainMeshes.Add(t, m); }
                commands.DrawMesh(m, t.transform.localToWorldMatrix, material, 0, 0);
            }
            }
            camera = target;
            // The buffer is attached on every call. The Detach at the top of Draw keeps it on at
            // most one camera.
            camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, commands);
        }
        private static Mesh MakeTerrain(TerrainData data)
        {
            // Caps the grid at 129 samples per side. A heightmap resolution of 513 gives 16641
            // vertices and 32768 triangles.
            int steps = Mathf.Min(data.heightmapResolution, 129);
            Vector3[] v = new Vector3[steps * steps], n = new Vector3[steps * steps];
            int[] tri = new int[(steps - 1) * (steps - 1) * 6];
            int k = 0;
            for (int z = 0; z < steps; z++)
            {
                for (int x = 0; x < steps; x++)
                {
                    float u = (float)x / (steps - 1), w = (float)z / (steps - 1);
                    int i = z * steps + x;
                    // Vertices are in terrain-local space, because the mesh is drawn with the
                    // terrain's localToWorldMatrix.
                    v[i] = new Vector3(u * data.size.x, data.GetInterpolatedHeight(u, w), w * data.size.z);
                    n[i] = data.GetInterpolatedNormal(u, w);
                    if (x < steps - 1 && z < steps - 1)
                    {
                        // Each grid cell gets two triangles, one row of step offsets apart. The
                        // last row and column start no cell.
                        tri[k++] = i; tri[k++] = i + steps; tri[k++] = i + 1;
                        tri[k++] = i + 1; tri[k++] = i + steps; tri[k++] = i + steps + 1;
                    }
                }
            }
            Mesh mesh = new Mesh
            {
                name = "Erased terrain hologram",
                indexFormat = IndexFormat.UInt32,
                vertices = v,
                normals = n,
                triangles = tri
            };
            mesh.RecalculateBounds();
            return mesh;
        }
        public void Detach()
        {
            if (camera) camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, commands);
            camera = null;
        }
        /// <summary>
        /// Releases the buffer, the material and every cached terrain mesh. The object cannot be
        /// used after this.
        /// </summary>
        public void Dispose()
        {
            Detach();
            commands.Release();
            Object.Destroy(material);
            foreach (Mesh mesh in terrainMeshes.Values) if (mesh) Object.Destroy(mesh);
            terrainMeshes.Clear();
        }
    }
    public sealed class GroundSmash : CrimsonState
    {
        public bool Chain;
        private float duration;
        private bool fired;
        private bool ground;
        private Vector3 point;
        public bool Targeted;
        public HurtBoxReference LockedTarget;
        public Vector3 PunchDirection;
        private readonly LocalStandCombat.StandAttackClock clock = new LocalStandCombat.StandAttackClock();
        private LocalStandCombat.StandPrimaryController standPrimary;
        public override void OnEnter()
        {
            base.OnEnter();
            // With Chain at attack speed 1.5 and an AnimationSpeed of 2, the duration is 1/1.7,
            // about 0.59 s. Without Chain at attack speed 1.5 it is 0.6 s, with the hit at 0.36 s.
            duration = Chain
                ? 1f / (LocalStandCombat.StandPrimaryRules.AnimationSpeed(attackSpeedStat) * .85f)
                : .9f / attackSpeedStat;
            // The authority and the server compute the ground point. Other peers receive point and
            // ground through OnDeserialize.
            if (isAuthority || NetworkServer.active)
            {
                if (!Chain || !Targeted)
                {
                    // Flattens the aim onto the ground plane. When aiming almost straight up or
                    // down the result is near zero, so the facing direction is used instead.
                    Vector3 toward = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
                    if (toward.sqrMagnitude < .1f) toward = characterDirection.forward;
                    // Aims 4.5 units ahead. A wall in between moves the point 0.5 units back from
                    // the wall.
                    Vector3 at = characterBody.corePosition + toward * 4.5f;
                    if (Physics.Linecast(characterBody.corePosition, at, out RaycastHit wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        at = wall.point - toward * .5f;
                    // Looks for ground up to 10 units below the point. With no ground, no blast or
                    // debris will happen.
                    ground = Physics.Raycast(at + Vector3.up * 2, Vector3.down, out RaycastHit hit, 12, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    point = ground ? hit.point : at - Vector3.up;
                }
            }
            if (Chain && Targeted)
            {
                standPrimary = LocalStandCombat.StandPrimaryController.Of(gameObject);
                // Begin's result is not checked here. UpdateTargetPoint clears ground when the
                // stand has no valid target.
                standPrimary.Begin(LockedTarget.ResolveHurtBox(), PunchDirection, duration * .6f);
                UpdateTargetPoint();
            }
            BeginAttack("groundsmash", duration, !Chain || !Targeted);
            DiavoloPresentation pr = GetComponent<DiavoloPresentation>();
            if (pr) pr.SetSmashTarget(point);
        }
        private void UpdateTargetPoint()
        {
            // Without an active stand and a valid target, ground is false, so the hit does
            // nothing.
            if (!standPrimary || !standPrimary.Active || !standPrimary.ValidTarget(standPrimary.Target))
            {
                ground = false;
                return;
            }
            Vector3 at = standPrimary.Target.transform.position;
            ground = Physics.Raycast(at + Vector3.up * 2, Vector3.down, out RaycastHit hit, 12,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            point = ground ? hit.point : at - Vector3.up;
            // The stand is aimed 1.3 units above the ground under the target.
            standPrimary.SetPoint(point + Vector3.up * 1.3f);
            DiavoloPresentation pr = GetComponent<DiavoloPresentation>();
            if (pr) pr.SetSmashTarget(point);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (Chain && isAuthority && inputBank && !inputBank.skill1.down)
            {
                outer.SetNextStateToMain();
                return;
            }
            if (Chain && Targeted)
            {
                // Until the hit, the ground point follows the moving target each tick.
                if (!fired) UpdateTargetPoint();
                standPrimary.Tick(Time.fixedDeltaTime);
            }
            float age = clock.Advance(Time.fixedDeltaTime, duration * .6f,
                    Chain && Targeted && standPrimary.Active, Chain && Targeted && standPrimary.Arrived);
            if (Chain && Targeted) UpdatePrimaryPose(clock.Previous, age, duration);
            if (clock.TimedOut)
            {
                standPrimary.Release();
                if (isAuthority) outer.SetNextStateToMain();
                return;
            }
            // Fires once, at 60% of the duration.
            if (!fired && age >= duration * .6f)
            {
                fired = true;
                // Debris and damage need ground, and a targeted smash also needs the stand to have
                // arrived.
                if (ground && (!Targeted || standPrimary && standPrimary.Arrived))
                {
                    DiavoloAudio.Impact(characterBody, "impact_ground");
                    GroundBreakFx.Send(point, 6);
                    // A server-only stun blast with radius 6 and 12 times damageStat, no falloff,
                    // and a 1600 upward bonus force.
                    if (NetworkServer.active)
                        new BlastAttack { attacker = gameObject, inflictor = gameObject, teamIndex = characterBody.teamComponent.teamIndex, position = point, radius = 6, baseDamage = damageStat * 12, baseForce = 1200, bonusForce = Vector3.up * 1600, crit = RollCrit(), procCoefficient = 1, damageType = DamageType.Stun1s, falloffModel = BlastAttack.FalloffModel.None, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
                }
            }
            if (isAuthority && age >= duration) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (Chain && isAuthority)
            {
                CrimsonChainTracker chain = GetComponent<CrimsonChainTracker>();
                // fired turns true at hit time even if there was no ground, so the sequence
                // reports success whenever the hit moment was reached.
                if (chain) chain.Sequence.Finish(Time.time, fired);
            }
            if (standPrimary)
            {
                standPrimary.Release();
                EndPrimaryPose();
            }
            base.OnExit();
        }
        /// <summary>
        /// point and ground are sent, so other peers use the authority's ground point instead of
        /// working out their own.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Chain);
            writer.Write(point);
            writer.Write(ground);
            writer.Write(Targeted);
            writer.Write(LockedTarget);
            writer.Write(PunchDirection);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Chain = reader.ReadBoolean();
            point = reader.ReadVector3();
            ground = reader.ReadBoolean();
            Targeted = reader.ReadBoolean();
            LockedTarget = reader.ReadHurtBoxReference();
            PunchDirection = reader.ReadVector3();
        }
    }
}
