/*
 * Builds extra skins for Katarina from embedded League mesh, skeleton and texture bytes, and
 * registers them as selectable skins. BuildAll reads the base skeleton once into a static cache,
 * then calls Build for each catalog definition. Build maps every League joint onto a body bone, or
 * hands the skeleton to a ShadowRig, and turns each visible mesh part into a hidden
 * SkinnedMeshRenderer object beside the body renderer (plus a copy on the display model). Each
 * part is also appended to a shared renderer-info list, which BuildAll writes back into
 * characterModel.baseRendererInfos. AddSkins must run after that write-back: it copies those
 * renderer infos and adds object activations so exactly one skin's geometry shows at a time.
 */
using RoR2;
using RoR2.Skills;
using R2API;
using R2API.Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace KatarinaMod.Modules.LeagueSkins
{
    /// <summary>
    /// Builds League of Legends skins for Katarina from embedded mesh, skeleton and texture data,
    /// skins every part onto Katarina's rig (or a shadow skeleton of its own) and registers the
    /// results as selectable skins.
    /// </summary>
    internal static class LeagueSkinBuilder
    {
        /// <summary>
        /// Multiplier from League units to model units, applied first in LeagueToRenderer; a League
        /// coordinate of 100 becomes 1 before the model and renderer transforms are applied.
        /// </summary>
        internal const float LeagueUnitScale = 0.01f;
        internal const string BaseFolder = "Base";
        internal const string BaseSkeletonFile = "katarina.skl";
        internal const string BaseMeshFile = "katarina.skn";
        /// <summary>
        /// Only has an effect together with UseShadowSkeleton being false, because BuildAll creates
        /// a BaseWeightSource only in that case.
        /// </summary>
        internal const bool TransferExtraBoneWeights = true;
        /// <summary>
        /// The {0} placeholder receives the definition's display name when AddSkins registers the
        /// name token.
        /// </summary>
        internal const string SkinNameFormat = "<color=#FFFFFF>{0}</color>";
        /// <summary>
        /// Name of the body bone that takes joints with no known ancestor; when no bone has this
        /// name, Build uses the body renderer's rootBone instead.
        /// </summary>
        internal const string FallbackBone = "Root";
        /// <summary>
        /// When true, the second and third index of every triangle are swapped, reversing the
        /// facing of League triangles; when false, the winding loops stop before their first step.
        /// </summary>
        internal const bool ReverseWinding = true;

        /// <summary>
        /// Rebind a League bone to Katarina's full rest pose only when its own rest rotation is
        /// within this many degrees of hers; otherwise only the translation is carried over.
        /// </summary>
        internal const float MaxRotationRebind = 30f;

        /// <summary>
        /// Chooses between the ShadowRig path (BuildShadowPartMesh plus rig bones) and the direct
        /// path (BuildPartMesh skinned straight onto body bones) in Build.
        /// </summary>
        internal const bool UseShadowSkeleton = true;
        /// <summary>
        /// When false, every mapped joint uses plain leagueToRenderer, so the skin keeps its own
        /// rest shape instead of being moved into Katarina's rest pose.
        /// </summary>
        internal const bool AlignBindPose = true;
        internal const bool EnableDynamicBones = true;

        /// <summary>
        /// Read on the first BuildAll call that finds it null, and then kept for later calls. Build
        /// and CheckAlignment index it directly, so they rely on BuildAll having loaded it first.
        /// </summary>
        private static LeagueSkeleton baseSkeleton;

        internal static readonly string[] BaseExcludedParts = new string[0];

        internal static readonly string[] TransferIgnoredBoneKeywords = new[]
        {
            "Buffbone",
            "Vfx",
            "Snap",
            "Recall"
        };

        internal static readonly string[] CorrectionIgnoredBoneKeywords =
        {
            "Weapon",
            "Buffbone"
        };

        /// <summary>
        /// Returns an empty list when any required object is missing or the base skeleton bytes are
        /// absent. A failed definition is logged and skipped, so the other skins are still built.
        /// </summary>
        internal static List<BuiltLeagueSkin> BuildAll(GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, CharacterModel characterModel, GameObject displayModel)
        {
            List<BuiltLeagueSkin> built = new List<BuiltLeagueSkin>();
            if (!bodyModel || !bodyRenderer || !characterModel)
            {
                return built;
            }

            if (baseSkeleton == null)
            {
                byte[] skeletonBytes = LeagueResources.Load(BaseFolder, BaseSkeletonFile);
                if (skeletonBytes == null)
                {
                    Debug.LogError("[Katarina LeagueSkins] Missing embedded base skeleton Base/katarina.skl");
                    return built;
                }
                baseSkeleton = LeagueSkeleton.Read(skeletonBytes);
            }

            // Extra-joint weights are taken from the base body only on the direct (non-shadow) path.
            BaseWeightSource weightSource = !UseShadowSkeleton && TransferExtraBoneWeights ? BaseWeightSource.Create(baseSkeleton, bodyModel, bodyRenderer) : null;
            Behaviour[] baseBodyDynamics = DynamicBones.Existing(bodyModel);
            Behaviour[] baseDisplayDynamics = DynamicBones.Existing(displayModel);
            // The first base renderer's material is the template for every League material; when
            // there is none, GetMaterial falls back to Assets.hotpoo.
            Material template = characterModel.baseRendererInfos.Length != 0 ? characterModel.baseRendererInfos[0].defaultMaterial : null;
            // Working copy that every Build call appends its part renderers to, so the parts of
            // all built skins end up in one list.
            List<CharacterModel.RendererInfo> rendererInfos = characterModel.baseRendererInfos.ToList();

            foreach (LeagueSkinDefinition definition in LeagueSkinCatalog.definitions)
            {
                try
                {
                    BuiltLeagueSkin skin = Build(definition, bodyModel, bodyRenderer, template, displayModel, rendererInfos, weightSource, baseBodyDynamics, baseDisplayDynamics);
                    if (skin != null)
                    {
                        built.Add(skin);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[Katarina LeagueSkins] Failed to build " + definition.folder + ": " + ex);
                }
            }

            // Written back after the loop, so the parts of skins built before a failure are still
            // registered. AddSkins copies this array into each new SkinDef, so it has to run after
            // this line.
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return built;
        }

        /// <summary>
        /// Mutates the given list twice. First, each skin already in it gets activations that show
        /// the body renderer and hide every League part. Then one SkinDef per League skin is
        /// appended, which hides the body renderer and shows only that skin's parts. The first loop
        /// ends before anything is appended, so the new skins don't receive the first set of
        /// activations.
        /// </summary>
        internal static void AddSkins(List<SkinDef> skins, List<BuiltLeagueSkin> leagueSkins, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, CharacterModel characterModel)
        {
            if (leagueSkins.Count == 0)
            {
                return;
            }

            // Only body parts are listed here; the display-model copies made in Build are not in
            // BuiltLeagueSkin.parts.
            List<GameObject> allParts = leagueSkins.SelectMany(s => s.parts).ToList();

            foreach (SkinDef skin in skins)
            {
                // Existing activations are kept and the new entries are added after them; a null
                // array is treated as empty.
                List<SkinDef.GameObjectActivation> activations = (skin.gameObjectActivations ?? new SkinDef.GameObjectActivation[0]).ToList();
                activations.Add(new SkinDef.GameObjectActivation { gameObject = bodyRenderer.gameObject, shouldActivate = true });
                foreach (GameObject part in allParts)
                {
                    activations.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = false });
                }
                skin.gameObjectActivations = activations.ToArray();
            }

            // League skins without an embedded icon reuse the icon of the first skin in the list,
            // or none when the list is empty.
            Sprite defaultIcon = skins.Count > 0 ? skins[0].icon : null;

            foreach (BuiltLeagueSkin leagueSkin in leagueSkins)
            {
                // Registers the display text for the definition's name token through LanguageAPI,
                // wrapped in SkinNameFormat.
                LanguageAPI.Add(leagueSkin.definition.nameToken, string.Format(SkinNameFormat, leagueSkin.definition.displayName));

                List<SkinDef.GameObjectActivation> activations = new List<SkinDef.GameObjectActivation>
                {
                    new SkinDef.GameObjectActivation { gameObject = bodyRenderer.gameObject, shouldActivate = false }
                };
                foreach (GameObject part in allParts)
                {
                    activations.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = leagueSkin.parts.Contains(part) });
                }

                // Each new skin gets its own copy of the current base renderer infos, which
                // already include every League part renderer added by BuildAll.
                CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[characterModel.baseRendererInfos.Length];
                characterModel.baseRendererInfos.CopyTo(rendererInfos, 0);

                Skins.SkinDefInfo skinDefInfo = new Skins.SkinDefInfo
                {
                    Name = leagueSkin.definition.nameToken,
                    NameToken = leagueSkin.definition.nameToken,
                    Icon = leagueSkin.icon ? leagueSkin.icon : defaultIcon,
                    UnlockableDef = null,
                    RootObject = bodyModel,
                    BaseSkins = new SkinDef[0],
                    MinionSkinReplacements = new SkinDef.MinionSkinReplacement[0],
                    ProjectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0],
                    GameObjectActivations = activations.ToArray(),
                    MeshReplacements = new SkinDef.MeshReplacement[0],
                    RendererInfos = rendererInfos
                };
                skins.Add(Skins.CreateSkinDef(skinDefInfo));
            }
        }

        /// <summary>
        /// Maps bone names to transforms across the whole hierarchy, the root and inactive objects
        /// included. When names repeat, the first transform returned by GetComponentsInChildren
        /// keeps the entry and later ones are ignored.
        /// </summary>
        private static Dictionary<string, Transform> CollectBones(GameObject root)
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(transform.name))
                {
                    bones[transform.name] = transform;
                }
            }
            return bones;
        }

        /// <summary>
        /// Collects names while walking up from target and inserts each at the front. For root &gt;
        /// Armature &gt; Body the result is "Armature/Body", with root itself left out; this is the
        /// form Transform.Find expects.
        /// </summary>
        private static string PathFrom(Transform root, Transform target)
        {
            List<string> names = new List<string>();
            for (Transform current = target; current && current != root; current = current.parent)
            {
                names.Insert(0, current.name);
            }
            return string.Join("/", names);
        }

        /// <summary>
        /// Applied right to left: League units are scaled by LeagueUnitScale, placed in world space
        /// by the body model transform, then brought into the body renderer's local space. This is
        /// the space the part mesh vertices are stored in.
        /// </summary>
        internal static Matrix4x4 LeagueToRenderer(GameObject bodyModel, SkinnedMeshRenderer bodyRenderer)
        {
            return bodyRenderer.transform.worldToLocalMatrix * bodyModel.transform.localToWorldMatrix * Matrix4x4.Scale(Vector3.one * LeagueUnitScale);
        }

        internal static Dictionary<string, Transform> Bones(GameObject root)
        {
            return CollectBones(root);
        }

        /// <summary>
        /// Returns null when the mesh or skeleton bytes are missing. Otherwise it returns a
        /// BuiltLeagueSkin whose parts are inactive objects, and it appends one renderer info per
        /// body part to rendererInfos.
        /// </summary>
        private static BuiltLeagueSkin Build(LeagueSkinDefinition definition, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, Material template, GameObject displayModel, List<CharacterModel.RendererInfo> rendererInfos, BaseWeightSource weightSource, Behaviour[] baseBodyDynamics, Behaviour[] baseDisplayDynamics)
        {
            byte[] meshBytes = LeagueResources.Load(definition.folder, definition.meshFile);
            byte[] skeletonBytes = LeagueResources.Load(definition.folder, definition.skeletonFile);
            if (meshBytes == null || skeletonBytes == null)
            {
                Debug.LogError("[Katarina LeagueSkins] Missing embedded mesh or skeleton for " + definition.folder);
                return null;
            }

            LeagueMesh mesh = LeagueMesh.Read(meshBytes);
            LeagueSkeleton skeleton = LeagueSkeleton.Read(skeletonBytes);
            Dictionary<string, Transform> bodyBones = CollectBones(bodyModel);
            Transform rendererTransform = bodyRenderer.transform;
            Matrix4x4 leagueToRenderer = LeagueToRenderer(bodyModel, bodyRenderer);

            // Maps each body renderer bone to its bind pose from the renderer's shared mesh. The
            // loop stops at the shorter of the two arrays, skips null bones, and keeps the first
            // bind pose when a bone appears twice.
            Dictionary<Transform, Matrix4x4> baseBindposes = new Dictionary<Transform, Matrix4x4>();
            Transform[] rendererBones = bodyRenderer.bones;
            Matrix4x4[] rendererBindposes = bodyRenderer.sharedMesh ? bodyRenderer.sharedMesh.bindposes : new Matrix4x4[0];
            for (int i = 0; i < rendererBones.Length && i < rendererBindposes.Length; i++)
            {
                if (rendererBones[i] && !baseBindposes.ContainsKey(rendererBones[i]))
                {
                    baseBindposes[rendererBones[i]] = rendererBindposes[i];
                }
            }

            // Only logs a warning when the base skeleton and the rig disagree; the build continues
            // either way.
            CheckAlignment(definition, bodyBones, baseBindposes, rendererTransform, leagueToRenderer);

            Transform fallback = bodyBones.TryGetValue(FallbackBone, out Transform fallbackBone) ? fallbackBone : bodyRenderer.rootBone;

            int jointCount = skeleton.names.Length;
            Transform[] jointTargets = new Transform[jointCount];
            Matrix4x4[] jointMatrices = new Matrix4x4[jointCount];
            bool[] jointIsExtra = new bool[jointCount];
            // Each League joint walks up its parents until it reaches a joint whose name is in
            // both the base skeleton and the body. For example, if joint 7 is unknown and its
            // parent 4 is unknown but 4's parent 2 is known, joint 7 targets joint 2's body bone
            // and is marked extra. A walk that passes the root ends at a negative index.
            for (int joint = 0; joint < jointCount; joint++)
            {
                int mapped = joint;
                while (mapped >= 0 && (!baseSkeleton.index.ContainsKey(skeleton.names[mapped]) || !bodyBones.ContainsKey(skeleton.names[mapped])))
                {
                    mapped = skeleton.parents[mapped];
                }
                jointIsExtra[joint] = mapped != joint;

                if (mapped >= 0)
                {
                    string boneName = skeleton.names[mapped];
                    Matrix4x4 baseRest = baseSkeleton.rest[baseSkeleton.index[boneName]];
                    Matrix4x4 skinRest = skeleton.rest[mapped];
                    jointTargets[joint] = bodyBones[boneName];
                    // When the skin's rest rotation differs from the base by more than
                    // MaxRotationRebind, a full rebind would twist the geometry. Only the
                    // difference between the two rest positions is applied instead. Without
                    // AlignBindPose the skin keeps its own bind pose.
                    if (AlignBindPose && Quaternion.Angle(baseRest.rotation, skinRest.rotation) > MaxRotationRebind)
                    {
                        // Moves the skin joint's rest position onto the base joint's; for a base
                        // at (0,10,0) and a skin at (0,12,0) the offset is (0,-2,0) League units,
                        // before scaling.
                        Vector3 offset = baseRest.GetColumn(3) - skinRest.GetColumn(3);
                        jointMatrices[joint] = leagueToRenderer * Matrix4x4.Translate(offset);
                    }
                    else
                    {
                        // baseRest times the inverse of skinRest carries a vertex from the skin's
                        // rest pose into the base rest pose. When the two rest matrices are equal,
                        // the product is the identity and only leagueToRenderer remains.
                        jointMatrices[joint] = AlignBindPose ? leagueToRenderer * baseRest * skinRest.inverse : leagueToRenderer;
                    }
                }
                else
                {
                    // Joints with no known ancestor follow the fallback bone, with no rest
                    // correction.
                    jointTargets[joint] = fallback;
                    jointMatrices[joint] = leagueToRenderer;
                }
            }

            // Built only when UseShadowSkeleton is set; a null rig selects the direct path for
            // every part below.
            ShadowRig rig = !UseShadowSkeleton ? null : ShadowRig.Create(definition, skeleton, baseSkeleton, bodyBones, baseBindposes, rendererTransform, leagueToRenderer, fallback);

            List<GameObject> displayParts = new List<GameObject>();
            BuiltLeagueSkin built = new BuiltLeagueSkin { definition = definition };

            byte[] iconBytes = string.IsNullOrEmpty(definition.iconTexture) ? null : LeagueResources.Load(definition.folder, definition.iconTexture);
            if (iconBytes != null)
            {
                built.icon = LeagueTextures.LoadIcon(iconBytes, definition.nameToken + "_Icon");
            }

            // Parts that share a texture share one material through this cache; texture names and
            // hidden part names match regardless of case.
            Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> hiddenParts = new HashSet<string>(definition.hiddenParts, StringComparer.OrdinalIgnoreCase);

            Transform displayRendererTransform = null;
            Dictionary<string, Transform> displayBones = null;
            if (displayModel)
            {
                // The display renderer is found by the same relative path it has under the body
                // model. When that path is missing, no display parts are made.
                displayRendererTransform = displayModel.transform.Find(PathFrom(bodyModel.transform, rendererTransform));
                displayBones = CollectBones(displayModel);
            }

            foreach (LeagueMeshPart part in mesh.parts)
            {
                if (hiddenParts.Contains(part.name))
                {
                    continue;
                }

                List<Transform> partBones = new List<Transform>();
                List<int> partJoints = new List<int>();
                Mesh partMesh;

                if (rig != null)
                {
                    // partJoints receives League joint indices in the order of the mesh's bone
                    // slots, so slot i gets the rig's shadow bone and bind pose for partJoints[i].
                    partMesh = BuildShadowPartMesh(definition, part, mesh, skeleton, leagueToRenderer, partJoints);
                    Matrix4x4[] bindposes = new Matrix4x4[partJoints.Count];
                    for (int i = 0; i < partJoints.Count; i++)
                    {
                        partBones.Add(rig.BodyShadow(partJoints[i]));
                        bindposes[i] = rig.Bindpose(partJoints[i]);
                    }
                    partMesh.bindposes = bindposes;
                }
                else
                {
                    // partBones receives body transforms in slot order. A bone without a bind pose
                    // in the base renderer gets one built from its current transform, as its
                    // worldToLocal times the renderer's localToWorld.
                    partMesh = BuildPartMesh(definition, part, mesh, skeleton, jointTargets, jointMatrices, jointIsExtra, weightSource, partBones);
                    Matrix4x4[] bindposes = new Matrix4x4[partBones.Count];
                    for (int i = 0; i < partBones.Count; i++)
                    {
                        bindposes[i] = baseBindposes.TryGetValue(partBones[i], out Matrix4x4 bindpose)
                            ? bindpose
                            : partBones[i].worldToLocalMatrix * rendererTransform.localToWorldMatrix;
                    }
                    partMesh.bindposes = bindposes;
                }

                Material material = GetMaterial(definition, part.name, template, materials);
                string objectName = "LeagueSkin_" + definition.folder + "_" + part.name;
                // The body part sits beside the body renderer with the same local pose, root bone
                // and bounds, so it shares the renderer's space.
                GameObject partObject = CreatePart(objectName, rendererTransform, partMesh, material, partBones.ToArray(), bodyRenderer.rootBone, bodyRenderer.localBounds);
                built.parts.Add(partObject);
                // Registering the renderer lets CharacterModel handle the part's material, shadows
                // and overlays like the base body.
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = partObject.GetComponent<SkinnedMeshRenderer>(),
                    defaultMaterial = material,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });

                if (displayRendererTransform && displayBones != null)
                {
                    // The display copy reuses the same mesh and material. On the direct path it
                    // looks its bones up by name, and a bone with no match in the display model
                    // becomes a null entry.
                    Transform[] displayPartBones = rig != null
                        ? partJoints.Select(joint => rig.DisplayShadow(joint, displayBones)).ToArray()
                        : partBones.Select(bone => displayBones.TryGetValue(bone.name, out Transform displayBone) ? displayBone : null).ToArray();
                    Transform displayRootBone = bodyRenderer.rootBone && displayBones.TryGetValue(bodyRenderer.rootBone.name, out Transform displayRoot) ? displayRoot : null;
                    displayParts.Add(CreatePart(objectName, displayRendererTransform, partMesh, material, displayPartBones, displayRootBone, bodyRenderer.localBounds));
                }
            }

            if (rig != null)
            {
                // The rig drivers get a bind pose for every named body bone, taken from the base
                // renderer when it has one, otherwise computed from the current transforms.
                Dictionary<string, Matrix4x4> bodyBindposes = new Dictionary<string, Matrix4x4>();
                foreach (KeyValuePair<string, Transform> pair in bodyBones)
                {
                    bodyBindposes[pair.Key] = baseBindposes.TryGetValue(pair.Value, out Matrix4x4 bindpose)
                        ? bindpose
                        : pair.Value.worldToLocalMatrix * rendererTransform.localToWorldMatrix;
                }
                // One driver is attached for the body parts and one for the display parts, each
                // with the dynamic bone behaviours found on its own model by BuildAll.
                rig.AttachDriver(bodyModel, built.parts, false, null, bodyBindposes, baseBodyDynamics);
                rig.AttachDriver(displayModel, displayParts, true, displayBones, bodyBindposes, baseDisplayDynamics);
            }

            Debug.Log("[Katarina LeagueSkins] Built " + definition.folder + " with " + built.parts.Count + " parts");
            return built;
        }

        /// <summary>
        /// Checks the League-to-renderer mapping with a single bone. R_Hand's rest position from
        /// the base skeleton is pushed through leagueToRenderer and compared with its real
        /// position: the translation of its inverse bind pose, or its current position in renderer
        /// space. A gap over 0.05 renderer units logs a warning. When either side lacks R_Hand,
        /// nothing is checked.
        /// </summary>
        private static void CheckAlignment(LeagueSkinDefinition definition, Dictionary<string, Transform> bodyBones, Dictionary<Transform, Matrix4x4> baseBindposes, Transform rendererTransform, Matrix4x4 leagueToRenderer)
        {
            if (!bodyBones.TryGetValue("R_Hand", out Transform hand) || !baseSkeleton.index.ContainsKey("R_Hand"))
            {
                return;
            }

            Vector3 predicted = (leagueToRenderer * baseSkeleton.rest[baseSkeleton.index["R_Hand"]]).GetColumn(3);
            Vector3 actual = baseBindposes.TryGetValue(hand, out Matrix4x4 bindpose)
                ? (Vector3)bindpose.inverse.GetColumn(3)
                : rendererTransform.InverseTransformPoint(hand.position);
            float distance = Vector3.Distance(predicted, actual);
            if (distance > 0.05f)
            {
                Debug.LogWarning("[Katarina LeagueSkins] " + definition.folder
                    + ": League skeleton does not line up with Katarina's rig (R_Hand off by " + distance
                    + "). predicted " + predicted + " actual " + actual);
            }
        }

        /// <summary>
        /// Fills the caller's bones list with the body transforms the mesh's bone slots refer to.
        /// Vertices are moved in advance by each joint's rest-correction matrix, so the plain body
        /// bind poses can then skin them.
        /// </summary>
        private static Mesh BuildPartMesh(LeagueSkinDefinition definition, LeagueMeshPart part, LeagueMesh mesh, LeagueSkeleton skeleton, Transform[] jointTargets, Matrix4x4[] jointMatrices, bool[] jointIsExtra, BaseWeightSource weightSource, List<Transform> bones)
        {
            Dictionary<Transform, int> boneSlots = new Dictionary<Transform, int>();
            Dictionary<int, int> vertexRemap = new Dictionary<int, int>();
            List<int> sourceVertices = new List<int>();

            // Detects whether the part's indices are relative to vertexStart. With vertexStart 100
            // and vertexCount 50, indices all within 0..49 fail the absolute test but pass the
            // local one, so 100 is added to each. When vertexStart is 0 both tests pass and no
            // offset is added.
            bool allAbsolute = true;
            bool allLocal = true;
            for (int i = 0; i < part.indexCount; i++)
            {
                int index = mesh.indices[part.indexStart + i];
                if (index < part.vertexStart || index >= part.vertexStart + part.vertexCount)
                {
                    allAbsolute = false;
                }
                if (index >= part.vertexCount)
                {
                    allLocal = false;
                }
            }
            bool localIndices = !allAbsolute & allLocal;

            // Compacts the part to the vertices it uses, numbered in order of first use. Indices
            // 10,11,12,11,12,13 give source vertices [10,11,12,13] and triangles 0,1,2,1,2,3.
            int[] triangles = new int[part.indexCount];
            for (int i = 0; i < part.indexCount; i++)
            {
                int source = mesh.indices[part.indexStart + i] + (localIndices ? part.vertexStart : 0);
                if (!vertexRemap.TryGetValue(source, out int remapped))
                {
                    remapped = sourceVertices.Count;
                    sourceVertices.Add(source);
                    vertexRemap[source] = remapped;
                }
                triangles[i] = remapped;
            }

            int vertexCount = sourceVertices.Count;
            Vector3[] positions = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] boneWeights = new BoneWeight[vertexCount];
            List<Transform> weightBones = new List<Transform>(8);
            List<float> weightValues = new List<float>(8);
            int[] ids = new int[4];
            float[] weights = new float[4];

            for (int v = 0; v < vertexCount; v++)
            {
                int source = sourceVertices[v];
                Vector3 position = mesh.positions[source];
                Vector3 normal = mesh.normals[source];
                Vector3 positionSum = Vector3.zero;
                Vector3 normalSum = Vector3.zero;
                float totalWeight = 0f;
                float extraWeight = 0f;
                weightBones.Clear();
                weightValues.Clear();

                // Each source vertex has four influence slots stored flat at source*4+slot. A slot
                // is skipped when its weight is zero or negative, or when its influence or joint
                // index is out of range.
                for (int slot = 0; slot < 4; slot++)
                {
                    float weight = mesh.weights[source * 4 + slot];
                    if (weight <= 0f)
                    {
                        continue;
                    }
                    int influence = mesh.boneIndices[source * 4 + slot];
                    if (influence >= skeleton.influences.Length)
                    {
                        continue;
                    }
                    int joint = skeleton.influences[influence];
                    if (joint >= jointMatrices.Length)
                    {
                        continue;
                    }

                    Matrix4x4 matrix = jointMatrices[joint];
                    // The position is a weighted blend of the joint matrices, divided by
                    // totalWeight later so the weights need not sum to 1. For example, weights
                    // 0.75 and 0.25 on matrices that shift x by 1 and 3 shift the vertex by 1.5.
                    positionSum += weight * matrix.MultiplyPoint3x4(position);
                    normalSum += weight * matrix.MultiplyVector(normal);
                    totalWeight += weight;
                    // When a weight source exists, the weight of an extra joint is set aside here
                    // and taken from the nearest base body vertex below. Otherwise it goes to the
                    // ancestor bone the joint was mapped to.
                    if (jointIsExtra[joint] && weightSource != null)
                    {
                        extraWeight += weight;
                    }
                    else
                    {
                        AddWeight(weightBones, weightValues, jointTargets[joint], weight);
                    }
                }

                // A vertex with no usable influence is placed and weighted entirely by joint 0.
                if (totalWeight <= 0f)
                {
                    positionSum = jointMatrices[0].MultiplyPoint3x4(position);
                    normalSum = jointMatrices[0].MultiplyVector(normal);
                    totalWeight = 1f;
                    AddWeight(weightBones, weightValues, jointTargets[0], 1f);
                }

                Vector3 placed = positionSum / totalWeight;

                // The nearest base vertex's four weights are scaled by the set-aside amount;
                // extraWeight 0.4 over base weights 0.5 and 0.5 gives 0.2 to each of those bones.
                if (extraWeight > 0f)
                {
                    int nearest = weightSource.Nearest(placed);
                    if (nearest >= 0)
                    {
                        for (int slot = 0; slot < 4; slot++)
                        {
                            Transform bone = weightSource.bones[nearest * 4 + slot];
                            float weight = weightSource.weights[nearest * 4 + slot];
                            if (bone && weight > 0f)
                            {
                                AddWeight(weightBones, weightValues, bone, extraWeight * weight);
                            }
                        }
                    }
                }

                // The list can still be empty when all weight was extra and no nearest base vertex
                // was found; joint 0's target then takes it all.
                if (weightBones.Count == 0)
                {
                    AddWeight(weightBones, weightValues, jointTargets[0], 1f);
                }

                int used = 0;
                // Only the four heaviest bones are kept. Each one gets a slot in bones the first
                // time any vertex uses it, and ToBoneWeight rescales the kept weights to sum to 1.
                foreach (int k in Enumerable.Range(0, weightBones.Count).OrderByDescending(k => weightValues[k]).Take(4))
                {
                    Transform bone = weightBones[k];
                    if (!boneSlots.TryGetValue(bone, out int slotIndex))
                    {
                        slotIndex = bones.Count;
                        bones.Add(bone);
                        boneSlots[bone] = slotIndex;
                    }
                    ids[used] = slotIndex;
                    weights[used] = weightValues[k];
                    used++;
                }

                positions[v] = placed;
                normals[v] = normalSum.normalized;
                uvs[v] = mesh.uvs[source];
                boneWeights[v] = ToBoneWeight(ids, weights, used);
            }

            // Turns each triangle (a,b,c) into (a,c,b).
            for (int i = 0; ReverseWinding && i + 2 < triangles.Length; i += 3)
            {
                int swap = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = swap;
            }

            Mesh result = new Mesh();
            result.name = "LeagueSkin_" + definition.folder + "_" + part.name;
            // The default 16-bit index buffer can't address more than 65535 vertices, so larger
            // parts switch to 32-bit before the triangles are assigned.
            if (vertexCount > 65000)
            {
                result.indexFormat = IndexFormat.UInt32;
            }
            // Vertices are assigned before triangles because Unity checks triangle indices against
            // the current vertex count.
            result.vertices = positions;
            result.normals = normals;
            result.uv = uvs;
            result.boneWeights = boneWeights;
            result.triangles = triangles;
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Keeps the League skinning as it is: vertices only go through leagueToRenderer, and bone
        /// slots stand for League joint indices, listed in the caller's joints list. The caller
        /// fills in the rig's shadow bones and bind poses for those slots. Index detection,
        /// compaction and winding work as in BuildPartMesh.
        /// </summary>
        private static Mesh BuildShadowPartMesh(LeagueSkinDefinition definition, LeagueMeshPart part, LeagueMesh mesh, LeagueSkeleton skeleton, Matrix4x4 leagueToRenderer, List<int> joints)
        {
            Dictionary<int, int> jointSlots = new Dictionary<int, int>();
            Dictionary<int, int> vertexRemap = new Dictionary<int, int>();
            List<int> sourceVertices = new List<int>();

            bool allAbsolute = true;
            bool allLocal = true;
            for (int i = 0; i < part.indexCount; i++)
            {
                int index = mesh.indices[part.indexStart + i];
                if (index < part.vertexStart || index >= part.vertexStart + part.vertexCount)
                {
                    allAbsolute = false;
                }
                if (index >= part.vertexCount)
                {
                    allLocal = false;
                }
            }
            bool localIndices = !allAbsolute & allLocal;

            int[] triangles = new int[part.indexCount];
            for (int i = 0; i < part.indexCount; i++)
            {
                int source = mesh.indices[part.indexStart + i] + (localIndices ? part.vertexStart : 0);
                if (!vertexRemap.TryGetValue(source, out int remapped))
                {
                    remapped = sourceVertices.Count;
                    sourceVertices.Add(source);
                    vertexRemap[source] = remapped;
                }
                triangles[i] = remapped;
            }

            int vertexCount = sourceVertices.Count;
            Vector3[] positions = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] boneWeights = new BoneWeight[vertexCount];
            int[] ids = new int[4];
            float[] weights = new float[4];

            for (int v = 0; v < vertexCount; v++)
            {
                int source = sourceVertices[v];
                // ids and weights are reused across vertices; used restarts at zero, and the
                // search below looks only at the first used entries, so values left from earlier
                // vertices are ignored.
                int used = 0;
                for (int slot = 0; slot < 4; slot++)
                {
                    float weight = mesh.weights[source * 4 + slot];
                    if (weight <= 0f)
                    {
                        continue;
                    }
                    int influence = mesh.boneIndices[source * 4 + slot];
                    if (influence >= skeleton.influences.Length)
                    {
                        continue;
                    }
                    int joint = skeleton.influences[influence];
                    if (joint >= skeleton.names.Length)
                    {
                        continue;
                    }

                    if (!jointSlots.TryGetValue(joint, out int jointSlot))
                    {
                        jointSlot = joints.Count;
                        joints.Add(joint);
                        jointSlots[joint] = jointSlot;
                    }

                    // Two slots that name the same joint are merged into one weight, so no bone
                    // appears twice in a vertex's BoneWeight.
                    int existing = Array.IndexOf(ids, jointSlot, 0, used);
                    if (existing >= 0)
                    {
                        weights[existing] += weight;
                    }
                    else
                    {
                        ids[used] = jointSlot;
                        weights[used] = weight;
                        used++;
                    }
                }

                // A vertex with no usable influence is bound fully to League joint 0, which gets a
                // slot if it doesn't have one yet.
                if (used == 0)
                {
                    if (!jointSlots.TryGetValue(0, out int rootSlot))
                    {
                        rootSlot = joints.Count;
                        joints.Add(0);
                        jointSlots[0] = rootSlot;
                    }
                    ids[0] = rootSlot;
                    weights[0] = 1f;
                    used = 1;
                }

                positions[v] = leagueToRenderer.MultiplyPoint3x4(mesh.positions[source]);
                normals[v] = leagueToRenderer.MultiplyVector(mesh.normals[source]).normalized;
                uvs[v] = mesh.uvs[source];
                boneWeights[v] = ToBoneWeight(ids, weights, used);
            }

            for (int i = 0; ReverseWinding && i + 2 < triangles.Length; i += 3)
            {
                int swap = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = swap;
            }

            Mesh result = new Mesh();
            result.name = "LeagueSkin_" + definition.folder + "_" + part.name;
            if (vertexCount > 65000)
            {
                result.indexFormat = IndexFormat.UInt32;
            }
            result.vertices = positions;
            result.normals = normals;
            result.uv = uvs;
            result.boneWeights = boneWeights;
            result.triangles = triangles;
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Merges by linear search; adding bone A with 0.3 and then A with 0.2 leaves a single A
        /// entry of 0.5.
        /// </summary>
        private static void AddWeight(List<Transform> bones, List<float> weights, Transform bone, float weight)
        {
            int index = bones.IndexOf(bone);
            if (index >= 0)
            {
                weights[index] += weight;
                return;
            }
            bones.Add(bone);
            weights.Add(weight);
        }

        /// <summary>
        /// Orders the used entries by weight, heaviest first, and divides each by their sum.
        /// Weights 0.2 and 0.6 give 0.75 in slot 0 and 0.25 in slot 1. A zero sum is treated as 1,
        /// and slots past used keep index 0 with weight 0.
        /// </summary>
        private static BoneWeight ToBoneWeight(int[] ids, float[] weights, int used)
        {
            int[] order = Enumerable.Range(0, used).OrderByDescending(i => weights[i]).ToArray();
            float total = 0f;
            foreach (int i in order)
            {
                total += weights[i];
            }
            if (total <= 0f)
            {
                total = 1f;
            }

            BoneWeight result = default(BoneWeight);
            if (order.Length != 0)
            {
                result.boneIndex0 = ids[order[0]];
                result.weight0 = weights[order[0]] / total;
            }
            if (order.Length > 1)
            {
                result.boneIndex1 = ids[order[1]];
                result.weight1 = weights[order[1]] / total;
            }
            if (order.Length > 2)
            {
                result.boneIndex2 = ids[order[2]];
                result.weight2 = weights[order[2]] / total;
            }
            if (order.Length > 3)
            {
                result.boneIndex3 = ids[order[3]];
                result.weight3 = weights[order[3]] / total;
            }
            return result;
        }

        /// <summary>
        /// Picks the part's own texture or the definition default, and returns one material per
        /// texture name. A missing part texture falls back to the default with a warning. The new
        /// material is cached under the name it finally used, so later parts whose texture is also
        /// missing reach the cached default material.
        /// </summary>
        internal static Material GetMaterial(LeagueSkinDefinition definition, string partName, Material template, Dictionary<string, Material> cache)
        {
            string textureName = definition.partTextures.TryGetValue(partName, out string partTexture) ? partTexture : definition.defaultTexture;
            if (cache.TryGetValue(textureName, out Material cached))
            {
                return cached;
            }

            byte[] textureBytes = LeagueResources.Load(definition.folder, textureName);
            if (textureBytes == null && textureName != definition.defaultTexture)
            {
                Debug.LogWarning("[Katarina LeagueSkins] Missing texture " + textureName + " for " + definition.folder + "/" + partName + ", using " + definition.defaultTexture);
                textureName = definition.defaultTexture;
                if (cache.TryGetValue(textureName, out cached))
                {
                    return cached;
                }
                textureBytes = LeagueResources.Load(definition.folder, textureName);
            }

            Texture2D texture = LeagueTextures.Load(textureBytes, textureName, out bool cutout);
            // Only logs an error when the texture fails to load; the material is still made and
            // cached with that texture.
            if (!texture)
            {
                Debug.LogError("[Katarina LeagueSkins] Could not load texture " + definition.folder + "/" + textureName);
            }

            // The template is copied, so changes here don't affect the base body's material.
            Material material = template ? new Material(template) : new Material(Assets.hotpoo);
            material.name = "LeagueSkin_" + definition.folder + "_" + Path.GetFileNameWithoutExtension(textureName);
            material.mainTexture = texture;
            // These properties are reset only when the shader has them, so the template's normal
            // map, emission and tint don't show over the League texture.
            if (material.HasProperty("_NormalTex"))
            {
                material.SetTexture("_NormalTex", null);
            }
            if (material.HasProperty("_EmTex"))
            {
                material.SetTexture("_EmTex", null);
            }
            if (material.HasProperty("_EmColor"))
            {
                material.SetColor("_EmColor", Color.black);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            // When LeagueTextures reports a cutout texture, alpha cutout is switched on and _Cull
            // is set to 0, Unity's value for culling off, so both faces of the card geometry are
            // drawn.
            if (cutout)
            {
                material.EnableKeyword("CUTOUT");
                if (material.HasProperty("_EnableCutout"))
                {
                    material.SetFloat("_EnableCutout", 1f);
                }
                if (material.HasProperty("_Cull"))
                {
                    material.SetFloat("_Cull", 0f);
                }
            }

            cache[textureName] = material;
            return material;
        }

        /// <summary>
        /// Creates the renderer object under the template's parent with the template's local pose
        /// and layer, so the part skins in the same space as the renderer it copies. The bounds are
        /// copied from the body renderer and are not updated offscreen. The object starts inactive,
        /// and skin activations switch it on.
        /// </summary>
        private static GameObject CreatePart(string objectName, Transform template, Mesh mesh, Material material, Transform[] bones, Transform rootBone, Bounds localBounds)
        {
            GameObject partObject = new GameObject(objectName);
            partObject.transform.SetParent(template.parent, false);
            partObject.transform.localPosition = template.localPosition;
            partObject.transform.localRotation = template.localRotation;
            partObject.transform.localScale = template.localScale;
            partObject.layer = template.gameObject.layer;

            SkinnedMeshRenderer renderer = partObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            renderer.bones = bones;
            renderer.rootBone = rootBone;
            renderer.localBounds = localBounds;
            renderer.updateWhenOffscreen = false;

            partObject.SetActive(false);
            return partObject;
        }
    }
}
