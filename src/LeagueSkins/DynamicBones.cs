/*
 * Looks up DynamicBone and DynamicBoneCollider by type name across the loaded assemblies, then
 * creates those components and sets their fields through reflection. Resolve scans once and caches
 * its result in static fields, and every entry point returns an empty array or null when either
 * type is missing. Add builds one disabled spring per chain and fills its collider list from
 * Colliders. Colliders creates collider components on body bones the first time it meets a model
 * and caches them by instance ID, so later chains on the same model reuse the same colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    // Finds DynamicBone and DynamicBoneCollider by reflection, so cloth and hair physics work only when
    // such a component is loaded and stay rigid otherwise.
    internal static class DynamicBones
    {
        private static Type boneType;
        private static Type colliderType;
        /// <summary>
        /// Set before the scan, so a failed lookup is logged once and never retried.
        /// </summary>
        private static bool resolved;
        /// <summary>
        /// Keyed by model instance ID. Inner keys are "bone#index", where index is the row in
        /// LeagueSkinCatalog.BodyColliders. Nothing here ever removes entries.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, Component>> colliderCache = new Dictionary<int, Dictionary<string, Component>>();

        /// <summary>
        /// Because of the null checks, the first assembly that defines each name wins. Returns true
        /// only when both types were found.
        /// </summary>
        private static bool Resolve()
        {
            if (resolved) { return boneType != null && colliderType != null; }
            resolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Passing false makes GetType return null rather than throw when the assembly
                // lacks the type.
                if (boneType == null) { boneType = assembly.GetType("DynamicBone", false); }
                if (colliderType == null) { colliderType = assembly.GetType("DynamicBoneCollider", false); }
            }
            if (boneType == null || colliderType == null) { Debug.LogWarning("[Katarina LeagueSkins] DynamicBone types not found, cloth and hair will stay rigid"); }
            return boneType != null && colliderType != null;
        }

        /// <summary>
        /// Matches public and non-public instance fields. A missing field or a SetValue failure,
        /// such as a value of the wrong type, only logs a warning, and the component keeps its
        /// default for that setting.
        /// </summary>
        private static void Set(object target, string field, object value)
        {
            FieldInfo info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null) { Debug.LogWarning("[Katarina LeagueSkins] DynamicBone has no field " + field); return; }
            try { info.SetValue(target, value); }
            catch (Exception failure) { Debug.LogWarning("[Katarina LeagueSkins] Could not set DynamicBone." + field + ": " + failure.Message); }
        }

        /// <summary>
        /// Includes inactive children. Only components that are Behaviours are kept, so callers can
        /// toggle enabled. A null or destroyed model yields an empty array.
        /// </summary>
        internal static Behaviour[] Existing(GameObject model)
        {
            if (!model || !Resolve()) { return new Behaviour[0]; }
            List<Behaviour> found = new List<Behaviour>();
            foreach (Component item in model.GetComponentsInChildren(boneType, true))
            { if (item is Behaviour behaviour) { found.Add(behaviour); } }
            return found.ToArray();
        }

        /// <summary>
        /// Unlike Existing, this does not check model. The spring starts disabled; AttachDriver
        /// hands it to LeagueShadowSkeleton, which enables it only while skin parts are visible.
        /// </summary>
        internal static Behaviour Add(GameObject model, Transform root, DynamicChainDefinition chain, Dictionary<string, Transform> bones, Dictionary<string, Matrix4x4> bindposesByName, Matrix4x4 leagueToRenderer)
        {
            if (!Resolve()) { return null; }
            Behaviour spring = (Behaviour)model.AddComponent(boneType);
            spring.enabled = false;
            Set(spring, "m_Root", root);
            Set(spring, "m_UpdateRate", 60f);
            Set(spring, "m_Damping", chain.damping);
            Set(spring, "m_Elasticity", chain.elasticity);
            Set(spring, "m_Stiffness", chain.stiffness);
            Set(spring, "m_Inert", chain.inert);
            // Chain radii are scaled down by 100, e.g. the Sash preset's 2.5 becomes 0.025.
            Set(spring, "m_Radius", chain.radius * 0.01f);
            Set(spring, "m_Gravity", chain.gravity);
            FieldInfo listField = boneType.GetField("m_Colliders", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The collider list is only touched when the chain names colliders. If the field holds
            // null, a new instance of the field's own type is created and stored.
            if (listField != null && chain.colliders != null && chain.colliders.Length > 0)
            {
                IList list = listField.GetValue(spring) as IList;
                if (list == null) { list = (IList)Activator.CreateInstance(listField.FieldType); listField.SetValue(spring, list); }
                Dictionary<string, Component> availableColliders = Colliders(model, bones, bindposesByName, leagueToRenderer);
                // The "#" suffix makes the prefix an exact bone match, so "Spine2" picks up
                // Spine2#2 and Spine2#3 but nothing else. A name listed twice adds its colliders
                // twice.
                foreach (string colliderBoneName in chain.colliders)
                {
                    // Several collider spheres can share one bone.
                    foreach (KeyValuePair<string, Component> entry in availableColliders)
                    { if (entry.Key.StartsWith(colliderBoneName + "#", StringComparison.Ordinal)) { list.Add(entry.Value); } }
                }
            }
            // Returned even when some Set calls only logged warnings.
            return spring;
        }

        // Collider spheres are data in bind space, made real here once per model. Each radius
        // follows its bone's bindpose scale like every other skin geometric offset.
        private static Dictionary<string, Component> Colliders(GameObject model, Dictionary<string, Transform> bones, Dictionary<string, Matrix4x4> bindposesByName, Matrix4x4 leagueToRenderer)
        {
            // A cache hit returns the first dictionary built for this model, whatever bones and
            // bindposes are passed later.
            int id = model.GetInstanceID();
            if (colliderCache.TryGetValue(id, out Dictionary<string, Component> cached)) { return cached; }
            Dictionary<string, Component> colliders = new Dictionary<string, Component>();
            for (int i = 0; i < LeagueSkinCatalog.BodyColliders.Length; i++)
            {
                BodyColliderDefinition collider = LeagueSkinCatalog.BodyColliders[i];
                // Rows whose bone lacks a transform or a bindpose are skipped, but the keys still
                // use the catalog index, so indices can have gaps.
                if (!bones.TryGetValue(collider.bone, out Transform bone) || !bindposesByName.TryGetValue(collider.bone, out Matrix4x4 bindpose)) { continue; }
                // The League-space center goes to renderer space and then through the bindpose
                // into the bone's local space.
                Vector3 center = bindpose.MultiplyPoint3x4(leagueToRenderer.MultiplyPoint3x4(collider.center));
                // The radius is scaled by the length of the transformed unit x-axis. If that
                // combined scale is 0.01, Head's 6.0 becomes 0.06.
                float radius = collider.radius * bindpose.MultiplyVector(leagueToRenderer.MultiplyVector(Vector3.right)).magnitude;
                Component dbCollider = bone.gameObject.AddComponent(colliderType);
                Set(dbCollider, "m_Center", center);
                Set(dbCollider, "m_Radius", radius);
                // A zero height keeps each collider a sphere around m_Center.
                Set(dbCollider, "m_Height", 0f);
                colliders[collider.bone + "#" + i] = dbCollider;
            }
            // An empty result is cached too, so a model with no matching bones is never scanned
            // again.
            colliderCache[id] = colliders;
            return colliders;
        }
    }
}
