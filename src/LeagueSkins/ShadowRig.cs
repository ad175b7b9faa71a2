/*
 * Create precomputes per-bone data linking a skin skeleton to the base skeleton. It works out
 * which bones map by name to body bones, which belong to dynamic chains, the live anchor each bone
 * follows, a corrective rotation aligning each mapped bone's rest direction with the base one, and
 * fixed bind matrices for chain bones. Shadow lazily builds child transforms under those anchors,
 * or under same-named display-model bones, and caches them per Side. AttachDriver makes the chain
 * shadows, adds one spring per chain and copies the arrays into a LeagueShadowSkeleton that moves
 * the shadows every frame. Bindpose gives the matrix to skin against each bone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    // Keeps world-space skin ribbons and mapped equipment on the live visual skeleton by solving bones in hierarchy order from their parents.
    internal class ShadowRig
    {
        /// <summary>
        /// Bone offsets shorter than this, in skeleton rest units, are too short to give a stable
        /// direction, so such bones keep the inherited rotation.
        /// </summary>
        private const float MinCorrectionBoneLength = 5f;

        /// <summary>
        /// All per-bone arrays below have this length and are indexed like skeleton.names.
        /// </summary>
        internal int count;
        internal string[] names;
        internal int[] parents;
        /// <summary>
        /// Parents come before children, so a loop over this can read results already computed for
        /// a bone's parent.
        /// </summary>
        internal int[] order;
        /// <summary>
        /// True for a bone that is not dynamic and whose name exists in both the base skeleton and
        /// the body bones.
        /// </summary>
        internal bool[] mapped;
        internal bool[] dynamic;
        internal Transform[] anchors;
        internal Matrix4x4[] anchorBind;
        internal Matrix4x4[] rotation;
        /// <summary>
        /// chainBind and chainLocal are only filled for dynamic bones.
        /// </summary>
        internal Matrix4x4[] chainBind;
        internal Vector3[] chainLocal;
        internal Vector3[] rest;
        internal Vector3[] baseRest;

        private string label;
        private LeagueSkinDefinition definition;
        private Matrix4x4 leagueToRenderer;

        /// <summary>
        /// driven holds the shadow sitting directly under an anchor, which LeagueShadowSkeleton
        /// repositions. bones holds the transform used for skinning: the same object for
        /// non-dynamic bones, or a chain child under it.
        /// </summary>
        private class Side
        {
            internal Transform[] driven;
            internal Transform[] bones;
            internal Dictionary<string, Transform> lookup;
        }

        private readonly Side body = new Side();
        private readonly Side display = new Side();

        /// <summary>
        /// names and parents are shared with the skeleton by reference; the other arrays are new.
        /// </summary>
        internal static ShadowRig Create(LeagueSkinDefinition definition, LeagueSkeleton skeleton, LeagueSkeleton baseSkeleton, Dictionary<string, Transform> bodyBones, Dictionary<Transform, Matrix4x4> baseBindposes, Transform rendererTransform, Matrix4x4 leagueToRenderer, Transform fallback)
        {
            int count = skeleton.names.Length;
            ShadowRig rig = new ShadowRig
            {
                count = count,
                names = skeleton.names,
                parents = skeleton.parents,
                mapped = new bool[count],
                dynamic = new bool[count],
                anchors = new Transform[count],
                anchorBind = new Matrix4x4[count],
                rotation = new Matrix4x4[count],
                chainBind = new Matrix4x4[count],
                chainLocal = new Vector3[count],
                rest = new Vector3[count],
                baseRest = new Vector3[count],
                label = definition.folder,
                definition = definition,
                leagueToRenderer = leagueToRenderer,
            };
            rig.body.driven = new Transform[count];
            rig.body.bones = new Transform[count];
            rig.display.driven = new Transform[count];
            rig.display.bones = new Transform[count];
            rig.order = TopologicalOrder(skeleton.parents);
            foreach (DynamicChainDefinition chain in definition.dynamicChains)
            {
                int dynamicRoot;
                if (!skeleton.index.TryGetValue(chain.root, out dynamicRoot))
                {
                    Debug.LogWarning("[Katarina LeagueSkins] " + definition.folder + ": dynamic chain root " + chain.root + " not in skeleton");
                    continue;
                }
                rig.dynamic[dynamicRoot] = true;
            }
            // Every bone below a chain root belongs to that chain.
            foreach (int i in rig.order)
            {
                int parent = skeleton.parents[i];
                // One pass is enough because order visits parents first: a chain root marks its
                // child, and that child then marks its own children.
                if (parent >= 0 && rig.dynamic[parent]) { rig.dynamic[i] = true; }
            }
            int[] baseNode = new int[count];
            int[] anchorSource = new int[count];
            for (int i = 0; i < count; i++)
            {
                // Takes the translation column of the rest matrix and converts it into renderer
                // space.
                rig.rest[i] = leagueToRenderer.MultiplyPoint3x4(skeleton.rest[i].GetColumn(3));
                baseNode[i] = -1;
                int baseIndex;
                // Dynamic bones are never mapped, so they always anchor to their nearest mapped
                // ancestor.
                if (!rig.dynamic[i] && baseSkeleton.index.TryGetValue(skeleton.names[i], out baseIndex) && bodyBones.ContainsKey(skeleton.names[i]))
                {
                    baseNode[i] = baseIndex;
                    rig.mapped[i] = true;
                    rig.baseRest[i] = leagueToRenderer.MultiplyPoint3x4(baseSkeleton.rest[baseIndex].GetColumn(3));
                }
            }
            foreach (int i in rig.order)
            {
                // Unmapped nodes borrow the nearest mapped ancestor's live transform and rotation exactly.
                int source = i;
                // If no ancestor is mapped, source ends at -1 and the bone anchors to fallback.
                while (source >= 0 && !rig.mapped[source]) { source = skeleton.parents[source]; }
                anchorSource[i] = source;
                Transform anchor = source >= 0 ? bodyBones[skeleton.names[source]] : fallback;
                rig.anchors[i] = anchor;
                Matrix4x4 bind;
                // Prefers the base bindpose for the anchor. Otherwise it derives one from the
                // anchor's and renderer's transforms as they stand when Create runs.
                rig.anchorBind[i] = baseBindposes.TryGetValue(anchor, out bind) ? bind : anchor.worldToLocalMatrix * rendererTransform.localToWorldMatrix;
            }
            Quaternion[] world = new Quaternion[count];
            foreach (int i in rig.order)
            {
                world[i] = Quaternion.identity;
                // Unmapped and ignored bones keep identity here; unmapped ones take their source's
                // rotation in the loop below.
                if (!rig.mapped[i] || IsIgnored(skeleton.names[i])) { continue; }
                // League skeletons export helper bones. Mixamo's equivalent may sit more than one node away.
                int mapped = skeleton.parents[i];
                while (mapped >= 0 && !rig.mapped[mapped]) { mapped = skeleton.parents[mapped]; }
                Quaternion inherited = mapped >= 0 ? world[mapped] : Quaternion.identity;
                List<int> children = new List<int>();
                for (int c = 0; c < count; c++)
                {
                    // A child counts only if its base counterpart is the direct child of this
                    // bone's base counterpart, so helper bones that break the base chain are
                    // excluded.
                    if (skeleton.parents[c] == i && rig.mapped[c] && !IsIgnored(skeleton.names[c])
                        && baseSkeleton.parents[baseNode[c]] == baseNode[i])
                    { children.Add(c); }
                }
                // With zero or several qualifying children there is no single direction to align,
                // so the bone keeps the inherited rotation.
                if (children.Count != 1) { world[i] = inherited; continue; }
                int next = children[0];
                Vector3 leafOffset = skeleton.rest[next].GetColumn(3) - skeleton.rest[i].GetColumn(3);
                Vector3 baseLeafOffset = baseSkeleton.rest[baseNode[next]].GetColumn(3) - baseSkeleton.rest[baseNode[i]].GetColumn(3);
                if (leafOffset.magnitude < MinCorrectionBoneLength || baseLeafOffset.magnitude < MinCorrectionBoneLength) { world[i] = inherited; continue; }
                // Rotates the skin's rest direction to the base direction. The inherited rotation
                // is not composed in here.
                world[i] = Quaternion.FromToRotation(rig.rest[next] - rig.rest[i], rig.baseRest[next] - rig.baseRest[i]);
            }
            for (int i = 0; i < count; i++)
            {
                // Each bone uses its anchor source's rotation. Bones that anchor to fallback get
                // identity.
                Quaternion sourceRotation = anchorSource[i] >= 0 ? world[anchorSource[i]] : Quaternion.identity;
                rig.rotation[i] = Matrix4x4.Rotate(sourceRotation);
            }
            foreach (int i in rig.order)
            {
                if (!rig.dynamic[i]) { continue; }
                int parent = skeleton.parents[i];
                if (parent < 0 || !rig.dynamic[parent])
                {
                    // The chain root solves from its real corrected anchor; all later bones inherit its translation.
                    Matrix4x4 source = rig.anchorBind[i] * rig.rotation[i];
                    rig.chainLocal[i] = source.MultiplyPoint3x4(rig.rest[i]);
                    rig.chainBind[i] = Matrix4x4.Translate(-rig.chainLocal[i]) * source;
                }
                else
                {
                    // Descendants express their rest position through the parent's chain bind, so
                    // they follow the root's translation without the anchor's corrections.
                    rig.chainLocal[i] = rig.chainBind[parent].MultiplyPoint3x4(rig.rest[i]);
                    rig.chainBind[i] = Matrix4x4.Translate(-rig.chainLocal[i]) * rig.chainBind[parent];
                }
            }
            return rig;
        }

        private static bool IsIgnored(string name)
        {
            foreach (string keyword in LeagueSkinBuilder.CorrectionIgnoredBoneKeywords)
            { if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) { return true; } }
            return false;
        }

        // Depth-first order guarantees each parent is solved before any child reads it.
        private static int[] TopologicalOrder(int[] parents)
        {
            // Every index is appended exactly once, provided the parent indices contain no cycle.
            List<int> order = new List<int>(parents.Length);
            bool[] done = new bool[parents.Length];
            for (int i = 0; i < parents.Length; i++) { Visit(i, parents, done, order, 0); }
            return order.ToArray();
        }

        private static void Visit(int i, int[] parents, bool[] done, List<int> order, int depth)
        {
            // The depth guard stops recursion when parent links form a cycle. A parent index
            // outside the array is treated like a root.
            if (done[i] || depth > parents.Length) { return; }
            int parent = parents[i];
            if (parent >= 0 && parent < parents.Length) { Visit(parent, parents, done, order, depth + 1); }
            // Rechecked because recursion through a cycle may already have added i. This prevents
            // duplicates.
            if (done[i]) { return; } order.Add(i); done[i] = true;
        }

        /// <summary>
        /// Chain bones use their fixed chain bind; all others use the anchor bind followed by the
        /// corrective rotation.
        /// </summary>
        internal Matrix4x4 Bindpose(int j)
        { return dynamic[j] ? chainBind[j] : anchorBind[j] * rotation[j]; }

        // Driven ribbon bones mirror their shared body bone. Part bones inherit the corrected chain root.
        internal Transform BodyShadow(int j)
        { return Shadow(body, j, null); }

        /// <summary>
        /// The display side finds each anchor by name in displayBones.
        /// </summary>
        internal Transform DisplayShadow(int j, Dictionary<string, Transform> displayBones)
        { return Shadow(display, j, displayBones); }

        /// <summary>
        /// Results are cached in side.bones. Chain descendants build their parent first and nest
        /// under it, and they get null if the parent cannot be built.
        /// </summary>
        private Transform Shadow(Side side, int j, Dictionary<string, Transform> lookup)
        {
            if (side.bones[j]) { return side.bones[j]; }
            if (dynamic[j] && parents[j] >= 0 && dynamic[parents[j]])
            {
                Transform parent = Shadow(side, parents[j], lookup);
                if (!parent) { return null; }
                side.bones[j] = CreateChild(parent, "LeagueDyn_" + label + "_" + names[j], chainLocal[j]);
                return side.bones[j];
            }
            Transform anchor = anchors[j];
            // On the display side, an anchor with no same-named display bone yields null.
            if (lookup != null) { anchor = anchor && lookup.TryGetValue(anchor.name, out Transform mapped) ? mapped : null; }
            if (!anchor) { return null; }
            // Created at a zero offset; LeagueShadowSkeleton sets its localPosition every frame.
            side.driven[j] = CreateChild(anchor, "LeagueShadow_" + label + "_" + names[j], Vector3.zero);
            // A chain root gets a second child at chainLocal, so the spring moves that child while
            // the driven parent carries the corrected offset.
            side.bones[j] = dynamic[j] ? CreateChild(side.driven[j], "LeagueDyn_" + label + "_" + names[j], chainLocal[j]) : side.driven[j];
            return side.bones[j];
        }

        /// <summary>
        /// Identity local rotation and unit scale make the child take its parent's full world
        /// rotation and scale.
        /// </summary>
        private static Transform CreateChild(Transform parent, string name, Vector3 localPosition)
        {
            GameObject shadow = new GameObject(name);
            shadow.transform.SetParent(parent, false);
            shadow.transform.localPosition = localPosition;
            shadow.transform.localRotation = Quaternion.identity;
            shadow.transform.localScale = Vector3.one;
            return shadow.transform;
        }

        /// <summary>
        /// Does nothing for a null model or an empty parts list. Each call adds another
        /// LeagueShadowSkeleton to the model.
        /// </summary>
        internal void AttachDriver(GameObject model, List<GameObject> parts, bool isDisplay, Dictionary<string, Transform> displayBones, Dictionary<string, Matrix4x4> bindposesByName, Behaviour[] baseDynamics)
        {
            if (!model || parts.Count == 0) { return; }
            Side side = isDisplay ? display : body;
            Dictionary<string, Transform> lookup = isDisplay ? displayBones : null;
            // The body side hands the driver the rig's own anchors array; only the display side
            // builds a name-remapped copy.
            Transform[] remapped = anchors;
            if (isDisplay)
            {
                remapped = new Transform[count];
                for (int i = 0; i < count; i++) { remapped[i] = anchors[i] && displayBones != null && displayBones.TryGetValue(anchors[i].name, out Transform bone) ? bone : null; }
            }
            // Builds every chain shadow first, so each chain root's transform exists before its
            // spring is added.
            for (int i = 0; i < count; i++) { if (dynamic[i]) { Shadow(side, i, lookup); } }
            List<Behaviour> dynamics = new List<Behaviour>();
            Dictionary<string, Transform> modelBones = isDisplay ? displayBones : LeagueSkinBuilder.Bones(model);
            foreach (DynamicChainDefinition chain in definition.dynamicChains)
            {
                int chainRoot = Array.IndexOf(names, chain.root);
                // A chain is skipped when springs are disabled globally, its root is not a bone
                // name, or its shadow could not be built.
                if (!LeagueSkinBuilder.EnableDynamicBones || chainRoot < 0 || !side.bones[chainRoot]) { continue; }
                Behaviour spring = DynamicBones.Add(model, side.bones[chainRoot], chain, modelBones, bindposesByName, leagueToRenderer);
                if (spring) { dynamics.Add(spring); }
            }
            LeagueShadowSkeleton driver = model.AddComponent<LeagueShadowSkeleton>();
            driver.anchors = remapped;
            // Cloned so the driver never shares arrays with the rig.
            driver.anchorBind = (Matrix4x4[])anchorBind.Clone();
            driver.rotation = (Matrix4x4[])rotation.Clone();
            driver.rest = (Vector3[])rest.Clone();
            driver.baseRest = (Vector3[])baseRest.Clone();
            driver.parents = (int[])parents.Clone();
            driver.order = (int[])order.Clone();
            driver.mapped = (bool[])mapped.Clone();
            // The driver moves the driven transforms, not the chain children the springs act on.
            driver.shadows = (Transform[])side.driven.Clone();
            driver.parts = parts.ToArray();
            driver.dynamics = dynamics.ToArray();
            // Null becomes an empty array, which UpdateBaseDynamics treats as nothing to toggle.
            driver.baseDynamics = baseDynamics ?? new Behaviour[0];
        }
    }
}
