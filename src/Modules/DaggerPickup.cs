using KatarinaMod.Modules.LeagueVfx;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace KatarinaMod.Modules
{
    // On the knife projectile: once the dagger lies still and its thrower walks into its pickup radius, she
    // picks it up with a spin that strikes every enemy around her, and the dagger is gone.
    internal class DaggerPickup : MonoBehaviour
    {
        internal const float strikeRadius = 10f;
        // How long the dagger must stay in place before it counts as landed, so it is not picked up
        // in mid-fall.
        private const float restTime = 0.1f;

        private ProjectileController controller;
        private ProjectileDamage projectileDamage;
        private SphereCollider trigger;
        private Vector3 lastPosition;
        private float stillTime;

        private void Awake()
        {
            controller = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
            trigger = GetComponent<SphereCollider>();
            lastPosition = transform.position;
        }

        private void FixedUpdate()
        {
            bool still = (transform.position - lastPosition).sqrMagnitude < 1e-6f;
            lastPosition = transform.position;
            stillTime = still ? stillTime + Time.fixedDeltaTime : 0f;
            CharacterBody owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            if (stillTime < restTime || !owner || !trigger)
            {
                return;
            }
            // The same radius the ground ring shows.
            if (Vector3.Distance(owner.footPosition, transform.position) <= DaggerGhostVisibility.ScaledRadius(trigger))
            {
                PickUp(owner);
            }
        }

        private void PickUp(CharacterBody body)
        {
            VoracitySpinEffect.Spawn(body, strikeRadius);
            BlastAttack.Result result = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = gameObject,
                teamIndex = body.teamComponent.teamIndex,
                baseDamage = projectileDamage ? projectileDamage.damage : 0f,
                position = body.corePosition,
                radius = strikeRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f
            }.Fire();
            foreach (BlastAttack.HitPoint hit in result.hitPoints)
            {
                DaggerPickupHitEffect.Spawn(hit.hurtBox, body.corePosition);
            }
            // The ghost, and with it the landed markers, goes with the projectile.
            Destroy(gameObject);
        }
    }
}
