// Stand-in for the game (RoR2): bullet and blast attacks that find hurt boxes through physics, and the bullseye target search.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public enum FalloffModel { None }
        /// <summary>
        /// Neither hitEffectPrefab nor smartCollision is ever read. No hit effect appears where a
        /// bullet strikes, unlike in the game, which spawns that prefab at the hit point.
        /// </summary>
        public GameObject owner, weapon, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage, force, radius, maxDistance = 200f, procCoefficient = 1f;
        public uint bulletCount = 1;
        public bool isCrit, smartCollision;
        /// <summary>
        /// Nothing here reads falloffModel, and its enum holds only None, so a bullet deals its
        /// full damage at any range. The game's bullet attack can lower damage with distance.
        /// </summary>
        public FalloffModel falloffModel;
        public DamageType damageType;
        public int stopperMask = LayerIndex.world.mask;

        public void Fire()
        {
            var forward = aimVector.sqrMagnitude > 1e-6f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < bulletCount; i++)
            {
                var side = Vector3.Cross(forward, Mathf.Abs(forward.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                var spread = Quaternion.AngleAxis(Random.Range(0f, 360f), forward) * Quaternion.AngleAxis(Random.Range(minSpread, maxSpread), side);
                FireSingle(new Ray(origin, spread * forward));
            }
        }

        void FireSingle(Ray ray)
        {
            float distance = maxDistance;
            bool walled = Physics.Raycast(ray, out var wall, distance, stopperMask, QueryTriggerInteraction.Ignore);
            if (walled) distance = wall.distance;
            var hits = radius > 0f
                ? Physics.SphereCastAll(ray, radius, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(ray, distance, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            var team = TeamComponent.Of(owner);
            foreach (var hit in hits)
            {
                var box = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                var health = box ? box.healthComponent : null;
                if (!health || !health.alive || health.gameObject == owner || !TeamMask.AreEnemies(team, TeamComponent.Of(health.gameObject))) continue;
                var point = hit.distance > 0f ? hit.point : box.transform.position;
                // A thick strike's sphere reaches past the wall; what it touches beyond the wall is not hit.
                if (walled && Vector3.Dot(point - ray.origin, ray.direction) > distance) continue;
                var info = new DamageInfo { attacker = owner, inflictor = weapon, damage = damage, crit = isCrit, procCoefficient = procCoefficient, damageType = damageType, force = ray.direction * force, position = point };
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                if ((stopperMask & (1 << box.gameObject.layer)) != 0) return;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageType damageType;
        /// <summary>
        /// This stub ignores falloffModel, so every target inside the radius takes the full
        /// baseDamage. The game's blast attack scales damage down with distance from the centre
        /// under its falloff models.
        /// </summary>
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        public void Fire()
        {
            var nearest = new Dictionary<HealthComponent, (HurtBox box, float distance)>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var box = collider.GetComponent<HurtBox>();
                var health = box ? box.healthComponent : null;
                if (!health || !health.alive) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && health.gameObject == attacker) continue;
                if (!TeamMask.AreEnemies(teamIndex, TeamComponent.Of(health.gameObject))) continue;
                float distance = Vector3.Distance(position, box.transform.position);
                if (!nearest.TryGetValue(health, out var known) || distance < known.distance) nearest[health] = (box, distance);
            }
            foreach (var pair in nearest)
            {
                var push = pair.Value.box.transform.position - position;
                var info = new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, procCoefficient = procCoefficient, damageType = damageType, position = pair.Value.box.transform.position, force = (push.sqrMagnitude > 1e-6f ? push.normalized : Vector3.up) * baseForce + bonusForce };
                pair.Key.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, pair.Key.gameObject);
                GlobalEventManager.instance.OnHitAll(info, pair.Key.gameObject);
            }
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public Vector3 searchOrigin, searchDirection = Vector3.forward;
        public SortMode sortMode = SortMode.Distance;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        readonly List<(HurtBox box, float distance, float angle)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            foreach (var box in HurtBox.readOnlyBullseyesList)
            {
                var health = box ? box.healthComponent : null;
                if (!health || !health.alive || !teamMaskFilter.HasTeam(box.teamIndex)) continue;
                var to = box.transform.position - searchOrigin;
                float distance = to.magnitude, angle = Vector3.Angle(searchDirection, to);
                if (distance > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((box, distance, angle));
            }
            if (sortMode == SortMode.Distance) candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            else if (sortMode == SortMode.Angle) candidates.Sort((a, b) => a.angle.CompareTo(b.angle));
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(c => !c.box || c.box.healthComponent && c.box.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults()
        {
            foreach (var c in candidates) if (c.box) yield return c.box;
        }
    }
}
