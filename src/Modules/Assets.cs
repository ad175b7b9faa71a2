using R2API;
using RoR2;
using System.IO;
using UnityEngine;

namespace KatarinaMod.Modules
{
    internal static class Assets
    {
        internal static AssetBundle mainAssetBundle;
        // The game's standard shader; bundle materials are remade on it to render like the game's own.
        internal static Shader hotpoo;

        private const string bundleResource = "KatarinaMod.katarinabundle";

        internal static void PopulateAssets()
        {
            if (!mainAssetBundle)
            {
                using (Stream stream = typeof(Assets).Assembly.GetManifestResourceStream(bundleResource))
                {
                    mainAssetBundle = AssetBundle.LoadFromStream(stream);
                }
            }
            hotpoo = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
        }

        // A bundle material carries the editor's shader, so its colour and texture are carried over onto a
        // new material on the game's shader. Null when the bundle has no such material.
        internal static Material CreateMaterial(string materialName)
        {
            Material source = mainAssetBundle ? mainAssetBundle.LoadAsset<Material>(materialName) : null;
            if (!source)
            {
                Debug.LogError("KatarinaMod: material " + materialName + " is not in the asset bundle");
                return null;
            }
            Material material = new Material(hotpoo);
            material.name = materialName;
            material.SetColor("_Color", source.GetColor("_Color"));
            material.SetTexture("_MainTex", source.GetTexture("_MainTex"));
            return material;
        }

        // EffectManager spawns only effects the game knows of.
        internal static void AddNewEffectDef(GameObject effectPrefab)
        {
            ContentAddition.AddEffect(effectPrefab);
        }
    }
}
