using KatarinaMod.Modules.LeagueVfx;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;

namespace KatarinaMod.Modules
{
    // The thrown dagger's flight: the effect shows it, the thrower sees where it will land, and on arrival
    // the target is struck and the knife drops there.
    internal class DaggerOrb : Orb
    {
        private const float speed = 30f;

        internal GameObject attacker;
        internal float damageValue;
        private GameObject preview;

        public override void Begin()
        {
            duration = distanceToTarget / speed;
            DaggerOrbEffect.Spawn(origin, target, duration, attacker);
            if (Util.HasEffectiveAuthority(attacker))
            {
                CharacterBody targetBody = target.healthComponent ? target.healthComponent.body : null;
                Vector3 landing = targetBody ? targetBody.footPosition : target.transform.position;
                preview = DaggerGroundIndicator.CreatePreview(landing, Projectiles.pickupRadius, duration);
            }
        }

        public override void OnArrival()
        {
            if (preview)
            {
                Object.Destroy(preview);
            }
            if (!target)
            {
                return;
            }
            if (target.healthComponent)
            {
                target.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = attacker,
                    damage = damageValue,
                    position = target.transform.position,
                    procCoefficient = 1f
                });
            }
            // Dropped just above the target, the knife falls to the ground under it.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = Projectiles.knifePrefab,
                position = target.transform.position + Vector3.up,
                rotation = Quaternion.identity,
                owner = attacker,
                damage = damageValue
            });
        }
    }
}
