// Stand-in for the game (RoR2): character models and skins.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
            public GameObject projectilePrefab;
            public GameObject projectileGhostReplacementPrefab;
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
            public GameObject minionBodyPrefab;
            public SkinDef minionSkin;
        }

        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        // Everything the skin names is found in the target model at the same path it has under rootObject,
        // so one skin dresses every copy of the model (the body's and the display's).
        public void Apply(GameObject model)
        {
            foreach (SkinDef baseSkin in baseSkins ?? new SkinDef[0])
            {
                if (baseSkin)
                {
                    baseSkin.Apply(model);
                }
            }
            foreach (GameObjectActivation activation in gameObjectActivations ?? new GameObjectActivation[0])
            {
                Transform target = Resolve(model, activation.gameObject ? activation.gameObject.transform : null);
                if (target)
                {
                    target.gameObject.SetActive(activation.shouldActivate);
                }
            }
            if (rendererInfos != null && rendererInfos.Length > 0)
            {
                List<CharacterModel.RendererInfo> resolved = new List<CharacterModel.RendererInfo>();
                foreach (CharacterModel.RendererInfo info in rendererInfos)
                {
                    Renderer renderer = ResolveRenderer(model, info.renderer);
                    if (!renderer)
                    {
                        continue;
                    }
                    CharacterModel.RendererInfo copy = info;
                    copy.renderer = renderer;
                    // The material goes straight onto the renderer here, while in the game the
                    // character model puts each defaultMaterial on from baseRendererInfos itself.
                    renderer.sharedMaterial = info.defaultMaterial;
                    resolved.Add(copy);
                }
                CharacterModel characterModel = model.GetComponent<CharacterModel>();
                if (characterModel)
                {
                    characterModel.baseRendererInfos = resolved.ToArray();
                }
            }
            foreach (MeshReplacement replacement in meshReplacements ?? new MeshReplacement[0])
            {
                Renderer renderer = ResolveRenderer(model, replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    skinned.sharedMesh = replacement.mesh;
                }
                else if (renderer && renderer.GetComponent<MeshFilter>())
                {
                    renderer.GetComponent<MeshFilter>().sharedMesh = replacement.mesh;
                }
            }
        }

        private Renderer ResolveRenderer(GameObject model, Renderer source)
        {
            Transform target = Resolve(model, source ? source.transform : null);
            return target ? (Renderer)target.GetComponent(source.GetType()) : null;
        }

        // Null when the object is not under rootObject or the model has nothing at its path.
        private Transform Resolve(GameObject model, Transform source)
        {
            if (!source || !rootObject)
            {
                return null;
            }
            List<string> path = new List<string>();
            Transform current = source;
            while (current != rootObject.transform)
            {
                if (!current)
                {
                    return null;
                }
                path.Insert(0, current.name);
                current = current.parent;
            }
            Transform target = model.transform;
            foreach (string name in path)
            {
                target = target.Find(name);
                if (!target)
                {
                    return null;
                }
            }
            return target;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        // A model wears its first skin until another is applied, as a body with no chosen skin does.
        public int currentSkinIndex;

        public void ApplySkin(int index)
        {
            if (skins == null || index < 0 || index >= skins.Length || !skins[index])
            {
                return;
            }
            skins[index].Apply(gameObject);
            currentSkinIndex = index;
        }
    }
}
