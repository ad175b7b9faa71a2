// Stand-in for the game (RoR2): the content lists mods register into, and the language table.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    /// <summary>
    /// The game builds its catalogs from the content packs mods provide, while here registration
    /// writes straight into these lists.
    /// </summary>
    public static class ContentManager
    {
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public static readonly List<Type> entityStateTypes = new List<Type>();
        public static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        public static readonly List<EffectDef> effectDefs = new List<EffectDef>();
    }
}

namespace RoR2
{
    public class EffectDef
    {
        public GameObject prefab;
        public string prefabName;
        public EffectComponent prefabEffectComponent;
        public VFXAttributes prefabVfxAttributes;

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            prefabName = prefab.name;
            prefabEffectComponent = prefab.GetComponent<EffectComponent>();
            prefabVfxAttributes = prefab.GetComponent<VFXAttributes>();
        }
    }

    public class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // An unknown token reads as itself, so missing text shows up instead of vanishing.
        public static string GetString(string token)
        {
            return token != null && strings.TryGetValue(token, out string text) ? text : token;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public string cachedName;
    }
}
