/*
 * Builds a SkinDef by copying each field of a SkinDefInfo one to one. Arrays are handed over as
 * references, so the caller and the SkinDef share them. Survivor therefore passes fresh empty
 * arrays and a cloned renderer list for each skin.
 */
using RoR2;
using UnityEngine;

namespace KatarinaMod.Modules
{
    internal static class Skins
    {
        /// <summary>
        /// Any field left unset stays null and reaches the SkinDef as null.
        /// </summary>
        internal struct SkinDefInfo
        {
            internal SkinDef[] BaseSkins;
            internal Sprite Icon;
            internal string NameToken;
            internal UnlockableDef UnlockableDef;
            internal GameObject RootObject;
            internal CharacterModel.RendererInfo[] RendererInfos;
            internal SkinDef.MeshReplacement[] MeshReplacements;
            internal SkinDef.GameObjectActivation[] GameObjectActivations;
            internal SkinDef.ProjectileGhostReplacement[] ProjectileGhostReplacements;
            internal SkinDef.MinionSkinReplacement[] MinionSkinReplacements;
            internal string Name;
        }

        /// <summary>
        /// Neither the arrays nor the root object are checked.
        /// </summary>
        internal static SkinDef CreateSkinDef(SkinDefInfo skinDefInfo)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.baseSkins = skinDefInfo.BaseSkins;
            skinDef.icon = skinDefInfo.Icon;
            skinDef.unlockableDef = skinDefInfo.UnlockableDef;
            skinDef.rootObject = skinDefInfo.RootObject;
            skinDef.rendererInfos = skinDefInfo.RendererInfos;
            skinDef.gameObjectActivations = skinDefInfo.GameObjectActivations;
            skinDef.meshReplacements = skinDefInfo.MeshReplacements;
            skinDef.projectileGhostReplacements = skinDefInfo.ProjectileGhostReplacements;
            skinDef.minionSkinReplacements = skinDefInfo.MinionSkinReplacements;
            skinDef.nameToken = skinDefInfo.NameToken;
            skinDef.name = skinDefInfo.Name;
            return skinDef;
        }
    }
}
