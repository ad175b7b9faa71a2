// Replacement for the R2API mod library: prefab clones, language tokens and content registration.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        // The copy lives under the engine's inactive prefab holder, so it never runs and its own
        // activeSelf stays as the original's.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = Object.Instantiate(g, Object.PrefabHolder.transform);
            clone.name = nameToSet;
            if (registerNetwork)
            {
                Networking.NetworkPrefabs.Register(clone);
            }
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value)
        {
            Language.strings[key] = value;
        }
    }

    public static class ContentAddition
    {
        public static bool AddBody(GameObject bodyPrefab)
        {
            return AddOnce(ContentManager.bodyPrefabs, bodyPrefab);
        }

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            return AddOnce(ContentManager.survivorDefs, survivorDef);
        }

        public static bool AddSkillDef(SkillDef skillDef)
        {
            return AddOnce(ContentManager.skillDefs, skillDef);
        }

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = AddOnce(ContentManager.entityStateTypes, typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }

        // The catalog index is what skins match ghost replacements by.
        public static bool AddProjectile(GameObject projectilePrefab)
        {
            ProjectileController controller = projectilePrefab.GetComponent<ProjectileController>();
            if (!controller || !AddOnce(ContentManager.projectilePrefabs, projectilePrefab))
            {
                return false;
            }
            // The stub sets catalogIndex at once, in registration order, while in the game the
            // projectile catalog gives each controller its index when the catalog is built.
            controller.catalogIndex = ContentManager.projectilePrefabs.Count - 1;
            return true;
        }

        public static bool AddEffect(GameObject effectPrefab)
        {
            if (!effectPrefab || ContentManager.effectDefs.Exists(def => def.prefab == effectPrefab))
            {
                return false;
            }
            EffectDef def = new EffectDef(effectPrefab);
            if (def.prefabEffectComponent)
            {
                // The stub gives effectIndex at registration from the list's count, while in the
                // game the effect catalog sets it when the catalog is built.
                def.prefabEffectComponent.effectIndex = (EffectIndex)ContentManager.effectDefs.Count;
            }
            ContentManager.effectDefs.Add(def);
            return true;
        }

        private static bool AddOnce<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item))
            {
                return false;
            }
            list.Add(item);
            return true;
        }
    }
}

namespace R2API.Networking
{
    public static class NetworkPrefabs
    {
        // A networked prefab needs an identity the network layer can spawn it by.
        internal static void Register(GameObject prefab)
        {
            if (!prefab.GetComponent<NetworkIdentity>())
            {
                prefab.AddComponent<NetworkIdentity>();
            }
        }
    }
}
