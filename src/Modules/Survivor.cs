/*
 * Builds Katarina's body prefab, then two copies of her bundle model: one under the body's
 * ModelBase and one under a separate display prefab. Both model copies get one shared skins array,
 * so a skin index means the same skin on either. The Q skill is attached to the body as its
 * primary skill. The body and the survivor definition are registered last. The steps must run in
 * this order, because the model needs the body's ModelBase and the skill needs the body prefab.
 */
using EntityStates;
using KatarinaMod.Modules.LeagueSkins;
using KatarinaMod.SkillStates.Katarina.Weapon;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KatarinaMod.Modules
{
    // Katarina as a survivor: her body, her character-select display, her skins and her Q.
    internal static class Survivor
    {
        /// <summary>
        /// Used both for the template object and for the prefab's name.
        /// </summary>
        internal const string bodyName = "KatarinaBody";
        // The skills mod levels the skill by this name (LagannDrillRushSkillModifier's attribute).
        internal const string throwDaggerSkillName = "LagannDrillRush";

        internal static GameObject bodyPrefab;
        internal static GameObject displayPrefab;
        internal static SkillDef throwDaggerSkillDef;
        internal static SurvivorDef survivorDef;

        internal static void CreateSurvivor()
        {
            // A missing asset leaves this null, and CreateModel then fails on Instantiate.
            GameObject modelPrefab = Assets.mainAssetBundle.LoadAsset<GameObject>("mdlKatarina");
            bodyPrefab = CreateBody();
            Transform modelBase = bodyPrefab.GetComponent<ModelLocator>().modelBaseTransform;
            GameObject model = CreateModel(modelPrefab, modelBase);
            // Links the model and the body in both directions, through CharacterModel.body and
            // ModelLocator.modelTransform.
            model.GetComponent<CharacterModel>().body = bodyPrefab.GetComponent<CharacterBody>();
            bodyPrefab.GetComponent<ModelLocator>().modelTransform = model.transform;

            // The display mirrors the body's model, so one skin applies to both by path.
            GameObject displayTemplate = new GameObject("KatarinaDisplay");
            // Not networked, unlike the body. The template exists only to be cloned and is
            // destroyed right after.
            displayPrefab = PrefabAPI.InstantiateClone(displayTemplate, "KatarinaDisplay", false);
            Object.Destroy(displayTemplate);
            GameObject displayModel = CreateModel(modelPrefab, displayPrefab.transform);

            SkinDef[] skins = CreateSkins(model, displayModel);
            // Both controllers hold the same array, not two copies.
            model.GetComponent<ModelSkinController>().skins = skins;
            displayModel.GetComponent<ModelSkinController>().skins = skins;

            CreateSkill();
            LanguageAPI.Add("KATARINA_NAME", "Katarina");
            survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.cachedName = "Katarina";
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.displayNameToken = "KATARINA_NAME";

            ContentAddition.AddBody(bodyPrefab);
            ContentAddition.AddSurvivorDef(survivorDef);
        }

        private static GameObject CreateBody()
        {
            GameObject template = new GameObject(bodyName);
            // Cloned as a networked prefab, which is what gives it the NetworkIdentity read below.
            GameObject body = PrefabAPI.InstantiateClone(template, bodyName, true);
            Object.Destroy(template);
            // The local player's body: its client owns it.
            body.GetComponent<NetworkIdentity>().localPlayerAuthority = true;

            GameObject modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(body.transform, false);

            CharacterBody characterBody = body.AddComponent<CharacterBody>();
            characterBody.baseNameToken = "KATARINA_NAME";
            // Base stats of 12 damage and 110 health. The Q's damage is the config coefficient
            // times the damage stat.
            characterBody.baseDamage = 12f;
            characterBody.baseMaxHealth = 110f;
            body.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<ModelLocator>().modelBaseTransform = modelBase.transform;

            EntityStateMachine weapon = body.AddComponent<EntityStateMachine>();
            // The name has to match the skill's activationStateMachineName, "Weapon", or the skill
            // has no state machine to run in.
            weapon.customName = "Weapon";
            weapon.initialStateType = new SerializableEntityStateType(typeof(Idle));
            // Idle as the main state is where ThrowDagger returns after SetNextStateToMain.
            weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            body.AddComponent<SkillLocator>();
            return body;
        }

        /// <summary>
        /// Instantiates the bundle model under the given parent and resets its name, which drops
        /// the "(Clone)" suffix Instantiate adds.
        /// </summary>
        private static GameObject CreateModel(GameObject modelPrefab, Transform parent)
        {
            GameObject model = Object.Instantiate(modelPrefab, parent);
            model.name = modelPrefab.name;
            // Inactive renderers are searched too. A model without a SkinnedMeshRenderer leaves
            // this null, and the line after throws.
            SkinnedMeshRenderer renderer = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            // One renderer info, for the first skinned mesh, using its own material as the
            // default.
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                }
            };
            model.AddComponent<ModelSkinController>();
            return model;
        }

        private static SkinDef[] CreateSkins(GameObject model, GameObject displayModel)
        {
            // Each skin's index is its position in this list: the default at 0, then the bundle
            // skins, then the League skins.
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            // CreateModel always stores a SkinnedMeshRenderer here, so the cast does not give
            // null.
            SkinnedMeshRenderer renderer = characterModel.baseRendererInfos[0].renderer as SkinnedMeshRenderer;
            // LeagueDaggers.Apply receives this base material once all skins exist.
            Material template = characterModel.baseRendererInfos[0].defaultMaterial;
            List<SkinDef> skins = new List<SkinDef>();

            LanguageAPI.Add("KATARINA_DEFAULT_SKIN_NAME", "Default");
            skins.Add(CreateSkin("KATARINA_DEFAULT_SKIN_NAME", model, characterModel));
            // The bundle skins' own art is not shipped, so they look like the default; each has its dagger.
            foreach (string nameToken in LeagueDaggers.BundleSkins.Keys)
            {
                LanguageAPI.Add(nameToken, SkinName(nameToken));
                skins.Add(CreateSkin(nameToken, model, characterModel));
            }

            // League skins are built from both the body model and the display model, then appended
            // after the bundle skins.
            List<BuiltLeagueSkin> leagueSkins = LeagueSkinBuilder.BuildAll(model, renderer, characterModel, displayModel);
            LeagueSkinBuilder.AddSkins(skins, leagueSkins, model, renderer, characterModel);
            LeagueDaggers.Apply(skins, template);
            return skins.ToArray();
        }

        /// <summary>
        /// Empty arrays rather than null, and a clone of the base renderer infos, so skins share no
        /// array with each other or with the model.
        /// </summary>
        private static SkinDef CreateSkin(string nameToken, GameObject model, CharacterModel characterModel)
        {
            return Skins.CreateSkinDef(new Skins.SkinDefInfo
            {
                Name = nameToken,
                NameToken = nameToken,
                RootObject = model,
                BaseSkins = new SkinDef[0],
                MinionSkinReplacements = new SkinDef.MinionSkinReplacement[0],
                ProjectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0],
                GameObjectActivations = new SkinDef.GameObjectActivation[0],
                MeshReplacements = new SkinDef.MeshReplacement[0],
                RendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone()
            });
        }

        // "HIGHNOON_KATARINA_NAME" reads "Highnoon Katarina".
        private static string SkinName(string nameToken)
        {
            // Cuts the last five characters without checking they are "_NAME", splits on
            // underscores, then keeps each word's first letter and lowercases the rest. "HIGHNOON"
            // gives "H" plus "ighnoon". An empty word from a double underscore, or a token under
            // five characters, makes Substring throw.
            IEnumerable<string> words = nameToken.Substring(0, nameToken.Length - "_NAME".Length).Split('_')
                .Select(word => word.Substring(0, 1) + word.Substring(1).ToLowerInvariant());
            return string.Join(" ", words);
        }

        private static void CreateSkill()
        {
            throwDaggerSkillDef = ScriptableObject.CreateInstance<SkillDef>();
            // The skill def and the GenericSkill carry the same skill name, the one the skills mod
            // looks up.
            throwDaggerSkillDef.skillName = throwDaggerSkillName;
            throwDaggerSkillDef.skillNameToken = "KATARINA_Q_NAME";
            throwDaggerSkillDef.icon = Assets.mainAssetBundle.LoadAsset<Sprite>("KatarinaQ");
            throwDaggerSkillDef.activationState = new SerializableEntityStateType(typeof(ThrowDagger));
            throwDaggerSkillDef.activationStateMachineName = "Weapon";
            LanguageAPI.Add("KATARINA_Q_NAME", "Bouncing Blade");

            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = throwDaggerSkillName;
            skill.skillDef = throwDaggerSkillDef;
            // As the primary skill, it is the one Program fires and levels.
            bodyPrefab.GetComponent<SkillLocator>().primary = skill;

            ContentAddition.AddSkillDef(throwDaggerSkillDef);
            // Registers ThrowDagger as a state the game knows of.
            ContentAddition.AddEntityState<ThrowDagger>(out _);
        }
    }
}
