using R2API;
using RoR2.Projectile;
using UnityEngine;

namespace KatarinaMod.Modules
{
    internal static class Projectiles
    {
        // The landed dagger's pickup area; the landing preview and the ground ring show the same radius.
        internal const float pickupRadius = 3f;

        internal static GameObject knifePrefab;

        internal static void RegisterProjectiles()
        {
            knifePrefab = CreateKnife();
            ContentAddition.AddProjectile(knifePrefab);
        }

        // The dagger dropped where the thrown blade lands: it falls onto the ground and waits there for
        // Katarina to pick it up. Its ghost is what every client sees of it.
        private static GameObject CreateKnife()
        {
            GameObject template = new GameObject("KatarinaKnifeProjectile");
            GameObject prefab = PrefabAPI.InstantiateClone(template, "KatarinaKnifeProjectile", true);
            Object.Destroy(template);

            GameObject ghost = PrefabAPI.InstantiateClone(Assets.mainAssetBundle.LoadAsset<GameObject>("KatarinaWeaponGhost"), "KatarinaWeaponGhost", false);
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<DaggerGhostVisibility>();

            prefab.AddComponent<ProjectileController>().ghostPrefab = ghost;
            prefab.AddComponent<ProjectileDamage>();
            SphereCollider trigger = prefab.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = pickupRadius;
            prefab.AddComponent<Rigidbody>().useGravity = true;
            prefab.AddComponent<DaggerPickup>();
            return prefab;
        }
    }
}
