/*
 * Builds replacement ghosts for the thrown dagger projectile and attaches them to skin
 * definitions. Apply takes the ghost prefab from the knife projectile's controller. For each skin
 * it picks a dagger number and a material source: bundle skins use a named asset-bundle material,
 * and other skins use their catalog definition's folder number and LeagueSkinBuilder materials.
 * CreateGhost loads the embedded .skn dagger, merges its parts into one Unity mesh with a submesh
 * per part, then clones the base ghost and swaps in that mesh and its materials.
 */
using RoR2;
using RoR2.Projectile;
using R2API;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    /// <summary>Skin daggers as projectile ghost replacements.</summary>
    internal static class LeagueDaggers
    {
        private const string Folder = "Daggers";
        private const string ModelChild = "Model";

        /// <summary>
        /// Per-axis scale for .skn positions: shrinks coordinates to a hundredth and negates X,
        /// which mirrors the mesh; CreateGhost negates normal X and reverses triangle winding to
        /// match.
        /// </summary>
        private static readonly Vector3 LeagueToMesh = new Vector3(-0.01f, 0.01f, 0.01f);

        // Skins whose dagger material comes from the asset bundle
        internal static readonly Dictionary<string, KeyValuePair<int, string>> BundleSkins =
            new Dictionary<string, KeyValuePair<int, string>>
            {
                { "MERCENARY_KATARINA_NAME", new KeyValuePair<int, string>(1, "mercenaryMat") },
                { "REDCARD_KATARINA_NAME", new KeyValuePair<int, string>(2, "redCardMat") },
                { "BILGEWATER_KATARINA_NAME", new KeyValuePair<int, string>(3, "bilgeWaterMat") },
                { "KITTYCAT_KATARINA_NAME", new KeyValuePair<int, string>(4, "kittyCatMat") },
                { "HIGHCOMMAND_KATARINA_NAME", new KeyValuePair<int, string>(5, "highCommandMat") },
                { "SANDSTORM_KATARINA_NAME", new KeyValuePair<int, string>(6, "sandStormMat") },
                { "SLAYBELLE_KATARINA_NAME", new KeyValuePair<int, string>(7, "slayBelleMat") },
                { "WARRINGKINGDOMS_KATARINA_NAME", new KeyValuePair<int, string>(8, "warringKingdomsMat") },
                { "PROJECT_KATARINA_NAME", new KeyValuePair<int, string>(9, "projectMat") },
                { "BATTLEACADEMIA_KATARINA_NAME", new KeyValuePair<int, string>(12, "battleAcademiaMat") },
                { "BLOODMOON_KATARINA_NAME", new KeyValuePair<int, string>(21, "bloodMoonMat") },
                { "HIGHNOON_KATARINA_NAME", new KeyValuePair<int, string>(37, "highNoonMat") }
            };

        /// <summary>
        /// Appends one knife ghost replacement to each skin that gets a dagger. Skins with neither
        /// a bundle entry nor a catalog definition, and skins whose dagger fails to build, are left
        /// unchanged. An exception for one skin is logged and the loop continues with the next.
        /// </summary>
        internal static void Apply(List<SkinDef> skins, Material template)
        {
            var knifePrefab = Projectiles.knifePrefab;
            var controller = knifePrefab ? knifePrefab.GetComponent<ProjectileController>() : null;
            var baseGhost = controller ? controller.ghostPrefab : null;
            if (!baseGhost)
            {
                Debug.LogWarning("[Katarina LeagueSkins] No dagger ghost to copy, skin daggers skipped");
                return;
            }
            foreach (var skin in skins)
            {
                if (!skin) continue;
                try
                {
                    GameObject ghost = null;
                    if (BundleSkins.TryGetValue(skin.nameToken, out var assetInfo))
                    {
                        // The bundle material is created once per skin; the lambda hands
                        // CreateGhost a copy for each part, or null when the bundle has no such
                        // material, which later falls back to the ghost's own material.
                        var source = Assets.CreateMaterial(assetInfo.Value);
                        ghost = CreateGhost(baseGhost, assetInfo.Key,
                            part => source ? new Material(source) : null, true);
                    }
                    else
                    {
                        var definition = LeagueSkinCatalog.definitions
                            .FirstOrDefault(d => d.nameToken == skin.nameToken);
                        if (definition == null) continue;
                        // Takes the dagger number from the folder name after its first four
                        // characters, so a folder of four characters then "07" loads dagger 7; a
                        // shorter or non-numeric name throws and is logged by the catch below.
                        int weapon = int.Parse(definition.folder.Substring(4));
                        // One cache per skin, passed to every LeagueSkinBuilder.GetMaterial call
                        // for this dagger; its keys compare without regard to case.
                        var cache = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
                        ghost = CreateGhost(baseGhost, weapon,
                            part => LeagueSkinBuilder.GetMaterial(definition, part, template, cache), false);
                    }
                    if (!ghost) continue;
                    // A null replacement array is treated as empty, and the new entry is added
                    // after any existing ones rather than replacing them.
                    var existing = (skin.projectileGhostReplacements ?? new SkinDef.ProjectileGhostReplacement[0]).ToList();
                    existing.Add(new SkinDef.ProjectileGhostReplacement { projectilePrefab = knifePrefab, projectileGhostReplacementPrefab = ghost });
                    skin.projectileGhostReplacements = existing.ToArray();
                }
                catch (Exception e)
                {
                    Debug.LogError("[Katarina LeagueSkins] Failed to build dagger for " + skin.nameToken + ": " + e);
                }
            }
        }

        /// <summary>
        /// Returns a configured clone of baseGhost, or null when the .skn resource or the clone's
        /// Model mesh is missing. Each .skn part becomes one submesh, and materialFor is called
        /// once per part with the part name; flipV turns a V of 0.25 into 0.75.
        /// </summary>
        private static GameObject CreateGhost(GameObject baseGhost, int number,
            Func<string, Material> materialFor, bool flipV)
        {
            // The number is zero-padded, so 5 looks up katarina_dagger_05.skn.
            var skn = LeagueResources.Load(Folder, "katarina_dagger_" + number.ToString("00") + ".skn");
            if (skn == null)
            {
                Debug.LogWarning("[Katarina LeagueSkins] Missing dagger " + number);
                return null;
            }
            var mesh = LeagueMesh.Read(skn);
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subTriangles = new List<int[]>();
            var materials = new List<Material>();
            foreach (var part in mesh.parts)
            {
                // offset is where this part's vertices start in the merged lists; indices are
                // rebased from the part's vertexStart to it, so vertexStart 120 and offset 40 turn
                // index 125 into 45.
                int offset = positions.Count;
                for (int v = part.vertexStart; v < part.vertexStart + part.vertexCount; v++)
                {
                    positions.Add(Vector3.Scale(mesh.positions[v], LeagueToMesh));
                    normals.Add(Vector3.Scale(mesh.normals[v], new Vector3(-1f, 1f, 1f)).normalized);
                    var uv = mesh.uvs[v];
                    uvs.Add(flipV ? new Vector2(uv.x, 1f - uv.y) : uv);
                }
                var triangles = new int[part.indexCount];
                // Swapping the second and third index of each triangle reverses its winding, which
                // offsets the X mirroring of LeagueToMesh so faces keep their outward side.
                for (int i = 0; i + 2 < part.indexCount; i += 3)
                {
                    triangles[i] = mesh.indices[part.indexStart + i] - part.vertexStart + offset;
                    triangles[i + 1] = mesh.indices[part.indexStart + i + 2] - part.vertexStart + offset;
                    triangles[i + 2] = mesh.indices[part.indexStart + i + 1] - part.vertexStart + offset;
                }
                subTriangles.Add(triangles);
                var mat = materialFor(part.name);
                if (mat)
                {
                    // Copied again so the name and cull change stay on this dagger's own material.
                    mat = new Material(mat);
                    mat.name = "KatarinaDagger" + number + "_" + part.name;
                    // A _Cull value of 0 is Unity's CullMode.Off, so both sides of each face
                    // render.
                    if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
                }
                materials.Add(mat);
            }
            var newMesh = new Mesh { name = "KatarinaDagger" + number.ToString("00") };
            newMesh.SetVertices(positions);
            newMesh.SetNormals(normals);
            newMesh.SetUVs(0, uvs);
            newMesh.subMeshCount = subTriangles.Count;
            for (int i = 0; i < subTriangles.Count; i++) newMesh.SetTriangles(subTriangles[i], i);
            newMesh.RecalculateBounds();

            var ghost = PrefabAPI.InstantiateClone(baseGhost, "KatarinaWeaponGhost" + number.ToString("00"), false);
            // The search includes inactive children; without a Model child carrying both a
            // MeshFilter and a MeshRenderer, the clone is destroyed.
            var model = FindChild(ghost.transform, ModelChild);
            var filter = model ? model.GetComponent<MeshFilter>() : null;
            var renderer = model ? model.GetComponent<MeshRenderer>() : null;
            if (!filter || !renderer)
            {
                Debug.LogWarning("[Katarina LeagueSkins] Dagger ghost has no 'Model' mesh, dagger " + number + " skipped");
                UnityEngine.Object.Destroy(ghost);
                return null;
            }
            filter.sharedMesh = newMesh;
            var fallback = renderer.sharedMaterial;
            // Submesh i pairs with materials entry i; parts with no material keep the base ghost
            // renderer's original material.
            renderer.sharedMaterials = materials.Select(m => m ? m : fallback).ToArray();
            return ghost;
        }

        /// <summary>
        /// Returns the first transform, root and inactive ones included, whose name matches
        /// exactly, or null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
