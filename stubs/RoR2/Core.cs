// Stand-in for the game (RoR2): teams, layers, damage data, buffs, damage over time, global events, language, run, teleport, map zones.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Count }

    public struct TeamMask
    {
        public byte a;
        public static TeamMask all => new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        public static TeamMask GetEnemyTeams(TeamIndex team) { var mask = all; mask.RemoveTeam(team); return mask; }
        internal static bool AreEnemies(TeamIndex attacker, TeamIndex victim) => attacker == TeamIndex.None || GetEnemyTeams(attacker).HasTeam(victim);
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        internal static TeamIndex Of(GameObject obj) { var team = obj ? obj.GetComponent<TeamComponent>() : null; return team ? team.teamIndex : TeamIndex.None; }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerIndex(int value) { intVal = value; }
        public int mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex(3), body = new LayerIndex(8), entityPrecise = new LayerIndex(9);
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, Stun1s = 1, BleedOnHit = 2, BypassArmor = 4, BypassBlock = 8, ClayGoo = 16 }

    public enum AttackerFiltering { Default, NeverHitSelf }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageType damageType;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly GameObject attacker;
        public readonly float damageDealt;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public class BuffDef
    {
        public string name;
        public override string ToString() => name;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = new BuffDef { name = "HiddenInvincibility" };
            public static readonly BuffDef Cloak = new BuffDef { name = "Cloak" };
        }
    }

    // Damage over time: each inflicted stack ticks every 0.25 s for its duration.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1, Bleed }
        sealed class Stack { public GameObject attacker; public DotIndex index; public float remaining, tick, damagePerTick; }
        readonly List<Stack> stacks = new List<Stack>();

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 3f, float damageMultiplier = 1f)
        {
            if (!victimObject || dotIndex == DotIndex.None || duration <= 0f) return;
            var health = victimObject.GetComponent<HealthComponent>();
            if (!health || !health.alive) return;
            var attackerBody = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            var dot = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            // Bleed: 20% of the attacker's damage per tick.
            dot.stacks.Add(new Stack { attacker = attackerObject, index = dotIndex, remaining = duration, tick = 0.25f, damagePerTick = 0.2f * damageMultiplier * (attackerBody ? attackerBody.damage : 1f) });
        }

        void FixedUpdate()
        {
            var health = GetComponent<HealthComponent>();
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                var s = stacks[i];
                s.remaining -= Time.fixedDeltaTime; s.tick -= Time.fixedDeltaTime;
                if (s.tick <= 0f && health && health.alive)
                {
                    s.tick += 0.25f;
                    health.TakeDamage(new DamageInfo { attacker = s.attacker, inflictor = gameObject, damage = s.damagePerTick, procCoefficient = 0f, position = transform.position, dotIndex = s.index });
                }
                if (s.remaining <= 0f) stacks.RemoveAt(i);
            }
            if (stacks.Count == 0) Destroy(this);
        }
    }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void CharacterDied(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // On-hit procs carried by the damage type; there are no items in the stand-in.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || damageInfo.rejected || damageInfo.procCoefficient <= 0f || !victim) return;
            if ((damageInfo.damageType & DamageType.BleedOnHit) != 0)
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Bleed, 3f * damageInfo.procCoefficient);
        }

        /// <summary>
        /// Does nothing in this stub, while the game's OnHitAll applies the attacker's on-hit
        /// effects that trigger on any object struck.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
        public static void SetStringByToken(string token, string text) { if (token != null) strings[token] = text; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition) => TeleportGameObject(gameObject, newPosition, gameObject ? gameObject.transform.rotation : Quaternion.identity, false);

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition, Quaternion newRotation, bool updateRotation)
        {
            if (!gameObject) return;
            var rotation = updateRotation ? newRotation : gameObject.transform.rotation;
            var motor = gameObject.GetComponent<CharacterMotor>();
            if (motor && motor.Motor) { motor.Motor.SetPositionAndRotation(newPosition, rotation, true); motor.isGrounded = false; }
            else gameObject.transform.SetPositionAndRotation(newPosition, rotation);
        }
    }

    public class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds }
        public enum TriggerType { TriggerExit, TriggerEnter }
        public ZoneType zoneType;
        public TriggerType triggerType;

        public bool IsPointInsideMapZone(Vector3 point)
        {
            var box = GetComponent<BoxCollider>();
            if (box)
            {
                var local = transform.InverseTransformPoint(point) - box.center;
                return Mathf.Abs(local.x) <= box.size.x * 0.5f && Mathf.Abs(local.y) <= box.size.y * 0.5f && Mathf.Abs(local.z) <= box.size.z * 0.5f;
            }
            var collider = GetComponent<Collider>();
            return collider && collider.bounds.Contains(point);
        }
    }
}

namespace RoR2.Audio { internal static class Namespace { } }
namespace RoR2.Networking { internal static class Namespace { } }
namespace RoR2.Navigation { internal static class Namespace { } }
namespace RoR2.Projectile { internal static class Namespace { } }
namespace EntityStates.Captain.Weapon { internal static class Namespace { } }
namespace HG { internal static class Namespace { } }
