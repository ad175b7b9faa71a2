/*
 * Plain data holders for skin definitions, spring chain settings, body collider rows and a built
 * skin's parts and icon. The collections start out empty, not null, so a definition built without
 * them can still be iterated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    internal class LeagueSkinDefinition
    {
        internal string folder;
        internal string meshFile;
        internal string skeletonFile;
        internal Dictionary<string, string> partTextures = new Dictionary<string, string>();
        internal string[] hiddenParts = new string[0];
        /// <summary>
        /// ShadowRig.Create and AttachDriver loop over this directly, so it must not be null.
        /// </summary>
        internal DynamicChainDefinition[] dynamicChains = new DynamicChainDefinition[0];
        internal string nameToken;
        internal string displayName;
        internal string iconTexture;
        internal string defaultTexture;
    }

    internal class DynamicChainDefinition
    {
        internal string root;
        internal float damping;
        internal float elasticity;
        internal float stiffness;
        internal float inert;
        internal float radius;
        internal Vector3 gravity;
        /// <summary>
        /// Bone names matched by prefix against DynamicBones' "bone#index" collider keys.
        /// </summary>
        internal string[] colliders;
    }

    internal class BodyColliderDefinition
    {
        internal string bone;
        internal Vector3 center;
        internal float radius;
    }

    internal class BuiltLeagueSkin
    {
        internal LeagueSkinDefinition definition;
        internal List<GameObject> parts = new List<GameObject>();
        internal Sprite icon;
    }
}
