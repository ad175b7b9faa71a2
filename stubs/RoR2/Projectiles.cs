// Stand-in for the game (RoR2): projectiles and their ghosts.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager current;

        public static ProjectileManager instance
        {
            get
            {
                if (!current)
                {
                    current = new GameObject("ProjectileManager").AddComponent<ProjectileManager>();
                }
                return current;
            }
        }

        /// <summary>
        /// Unlike the game, where a client asks the server to fire and the server spawns the
        /// projectile over the network, this stub always instantiates the prefab locally and only
        /// copies owner, damage, force and crit onto it.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            GameObject projectile = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
            }
            ProjectileDamage damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
            }
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public int catalogIndex = -1;

        public ProjectileGhostController ghost { get; private set; }

        private void Start()
        {
            GameObject prefab = SkinGhost() ?? ghostPrefab;
            if (!prefab)
            {
                return;
            }
            ghost = Instantiate(prefab, transform.position, transform.rotation).GetComponent<ProjectileGhostController>();
            if (ghost)
            {
                ghost.authorityTransform = transform;
            }
        }

        // The owner's worn skin may dress this projectile in a ghost of its own.
        private GameObject SkinGhost()
        {
            CharacterBody body = owner ? owner.GetComponent<CharacterBody>() : null;
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            ModelSkinController skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (!skins || skins.skins == null || skins.currentSkinIndex < 0 || skins.currentSkinIndex >= skins.skins.Length)
            {
                return null;
            }
            SkinDef skin = skins.skins[skins.currentSkinIndex];
            if (!skin || skin.projectileGhostReplacements == null)
            {
                return null;
            }
            foreach (SkinDef.ProjectileGhostReplacement replacement in skin.projectileGhostReplacements)
            {
                ProjectileController other = replacement.projectilePrefab ? replacement.projectilePrefab.GetComponent<ProjectileController>() : null;
                if (other && catalogIndex >= 0 && other.catalogIndex == catalogIndex && replacement.projectileGhostReplacementPrefab)
                {
                    return replacement.projectileGhostReplacementPrefab;
                }
            }
            return null;
        }

        private void OnDestroy()
        {
            if (ghost)
            {
                Destroy(ghost.gameObject);
            }
        }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public Transform authorityTransform;
        public Transform predictionTransform;

        private void Update()
        {
            Transform followed = authorityTransform ? authorityTransform : predictionTransform;
            if (!followed)
            {
                Destroy(gameObject);
                return;
            }
            transform.SetPositionAndRotation(followed.position, followed.rotation);
        }
    }
}
