/*
 * Checks LeagueSkinBuilder in two ways. GetMaterial makes one HGStandard material per texture name
 * and shares it through a cache the caller owns. The private shadow-part mesh step is reached by
 * reflection with hand-built meshes and skeletons. The material tests pass one cache across
 * several calls to see sharing and the fallback to the skin's default texture. The mesh tests
 * check which vertices a part's indices reach, how triangles are rewound, and how bone influences
 * become a compact joint list with normalized weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KatarinaMod.Modules.LeagueSkins;
using RoR2;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;

namespace KatarinaMod.Tests
{
    public class SkinBuilderTests
    {
        /// <summary>
        /// Skin29's default texture name; material names and main textures are compared against
        /// this and the blade texture below.
        /// </summary>
        private const string Default = "katarina_skin29_tx_cm.tex";
        private const string Blade = "katarina_skin29_blade1_tx_cm.tex";

        /// <summary>
        /// The normal map, emission map, emission colour and gray tint are filled in only so the
        /// tests can see them dropped from what GetMaterial returns.
        /// </summary>
        private static Material Template()
        {
            var template = new Material(LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard"));
            template.SetTexture("_NormalTex", new Texture2D(2, 2));
            template.SetTexture("_EmTex", new Texture2D(2, 2));
            template.SetColor("_EmColor", Color.red);
            template.SetColor("_Color", Color.gray);
            return template;
        }

        /// <summary>
        /// Keys compare ordinally ignoring case, so two texture names that differ only in letter
        /// case land on one entry.
        /// </summary>
        private static Dictionary<string, Material> Cache()
        {
            return new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void MaterialTakesPartTextureElseDefaultAndIsShared()
        {
            // Single throws unless the catalog holds exactly one entry whose folder is Skin29.
            LeagueSkinDefinition skin29 = LeagueSkinCatalog.definitions.Single(d => d.folder == "Skin29");
            Material template = Template();
            Dictionary<string, Material> cache = Cache();

            Material blade = LeagueSkinBuilder.GetMaterial(skin29, "Blade1", template, cache);
            // The expected name is "LeagueSkin_", then the folder, "_", and the texture name
            // without its ".tex" ending.
            Assert.Equal("LeagueSkin_Skin29_katarina_skin29_blade1_tx_cm", blade.name);
            Assert.Equal(Blade, blade.mainTexture.name);
            // Gem1 names the same texture, so it gets the same material.
            Assert.Same(blade, LeagueSkinBuilder.GetMaterial(skin29, "Gem1", template, cache));

            Material body = LeagueSkinBuilder.GetMaterial(skin29, "Body", template, cache);
            Assert.Equal(Default, body.mainTexture.name);
            Assert.Same(template.shader, body.shader);
            // Only the League texture shows: the template's maps are cleared and its tint white.
            Assert.Null(body.GetTexture("_NormalTex"));
            Assert.Null(body.GetTexture("_EmTex"));
            Assert.Equal(Color.black, body.GetColor("_EmColor"));
            Assert.Equal(Color.white, body.GetColor("_Color"));
            // The placeholder textures are opaque, so no cutout.
            Assert.False(body.IsKeywordEnabled("CUTOUT"));
        }

        [Fact]
        public void MissingPartTextureFallsBackToDefault()
        {
            // Only Wing has a part texture of its own, and no file exists under that name.
            var definition = new LeagueSkinDefinition
            {
                folder = "Skin29",
                defaultTexture = Default,
                partTextures = new Dictionary<string, string> { { "Wing", "missing_tx.tex" } }
            };
            Material template = Template();

            // Fallback first: the default material is made and kept under the default's name.
            Dictionary<string, Material> cache = Cache();
            Material wing = LeagueSkinBuilder.GetMaterial(definition, "Wing", template, cache);
            Assert.Equal(Default, wing.mainTexture.name);
            // The missing texture adds no key of its own; the only cached name is the default's.
            Assert.Equal(new[] { Default }, cache.Keys.ToArray());
            Assert.Same(wing, LeagueSkinBuilder.GetMaterial(definition, "Body", template, cache));

            // Default first: the fallback finds it in the cache.
            cache = Cache();
            Material body = LeagueSkinBuilder.GetMaterial(definition, "Body", template, cache);
            Assert.Same(body, LeagueSkinBuilder.GetMaterial(definition, "Wing", template, cache));

            // A missing default still gives a material, without a texture.
            var bare = new LeagueSkinDefinition { folder = "Skin29", defaultTexture = "missing_default.tex" };
            // A fresh cache, so nothing made by the calls above can supply this material.
            Material untextured = LeagueSkinBuilder.GetMaterial(bare, "Body", template, Cache());
            Assert.NotNull(untextured);
            Assert.Null(untextured.mainTexture);
        }

        // The shadow-skeleton part mesh is a private static step of the private Build, which only
        // runs on the catalog's embedded skins; it is called directly to feed it chosen indices.
        private static Mesh ShadowPart(LeagueMeshPart part, LeagueMesh mesh, LeagueSkeleton skeleton, List<int> joints)
        {
            // GetMethod returns null if the method is renamed or stops being static, and Invoke
            // wraps anything the method throws in a TargetInvocationException.
            MethodInfo build = typeof(LeagueSkinBuilder).GetMethod("BuildShadowPartMesh", BindingFlags.NonPublic | BindingFlags.Static);
            var definition = new LeagueSkinDefinition { folder = "SkinTest" };
            // The 0.01 scale is why a stored x of 400 comes out as 4 in the tests below.
            return (Mesh)build.Invoke(null, new object[] { definition, part, mesh, skeleton, Matrix4x4.Scale(Vector3.one * 0.01f), joints });
        }

        /// <summary>
        /// Vertex i sits at x = i·100. Each vertex has four influence slots, and only slot 0
        /// carries weight, all of it.
        /// </summary>
        private static LeagueMesh EightVertices(params ushort[] indices)
        {
            var mesh = new LeagueMesh
            {
                indices = indices,
                positions = Enumerable.Range(0, 8).Select(i => new Vector3(i * 100f, 0f, 0f)).ToArray(),
                normals = Enumerable.Repeat(Vector3.up, 8).ToArray(),
                uvs = new Vector2[8],
                boneIndices = new byte[32],
                weights = new float[32]
            };
            for (int v = 0; v < 8; v++) mesh.weights[v * 4] = 1f;
            return mesh;
        }

        /// <summary>
        /// Influence 0 maps to joint 0, the single joint, which sits at the origin.
        /// </summary>
        private static LeagueSkeleton OneJoint()
        {
            LeagueSkeleton skeleton = Skeleton(new[] { "Root" }, new[] { -1 }, new[] { Vector3.zero });
            skeleton.influences = new ushort[] { 0 };
            return skeleton;
        }

        /// <summary>
        /// With vertexStart 4, the first set names vertices 4–7 directly and the second names them
        /// as offsets 0–3 from the part's start; both must give the same mesh.
        /// </summary>
        [Theory]
        [InlineData(new ushort[] { 4, 5, 6, 4, 6, 7 })]
        [InlineData(new ushort[] { 0, 1, 2, 0, 2, 3 })]
        public void PartIndicesAbsoluteOrLocalReadSameVerticesReversed(ushort[] indices)
        {
            var part = new LeagueMeshPart { name = "Blade", vertexStart = 4, vertexCount = 4, indexStart = 0, indexCount = 6 };
            Mesh result = ShadowPart(part, EightVertices(indices), OneJoint(), new List<int>());

            Assert.Equal(new[] { 4f, 5f, 6f, 7f }, result.vertices.Select(v => v.x).ToArray());
            // Each triangle's last two corners are swapped.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, result.triangles);
            Assert.Equal("LeagueSkin_SkinTest_Blade", result.name);
        }

        [Fact]
        public void IndicesThatFitBothFormsAreAbsolute()
        {
            // Every index is below the count and inside the part's own range: read as is.
            var part = new LeagueMeshPart { name = "Gem", vertexStart = 2, vertexCount = 4, indexStart = 0, indexCount = 3 };
            // Read as offsets, 2 and 3 would name vertices 4 and 5. The expected x values 2 and 3
            // show they are read as vertices 2 and 3, and that only vertices the indices reach are
            // kept.
            Mesh result = ShadowPart(part, EightVertices(2, 3, 3), OneJoint(), new List<int>());

            Assert.Equal(new[] { 2f, 3f }, result.vertices.Select(v => v.x).ToArray());
        }

        [Fact]
        public void ShadowWeightsMergeSortAndFallBackToJointZero()
        {
            // Influences 0 and 1 map to joints 5 and 3. Influence 2 maps to joint 9, which is past
            // the six joints.
            LeagueSkeleton skeleton = Skeleton(new[] { "J0", "J1", "J2", "J3", "J4", "J5" }, new[] { -1, 0, 0, 0, 0, 0 }, new Vector3[6]);
            // Influence 2 names a joint the skeleton lacks.
            skeleton.influences = new ushort[] { 5, 3, 9 };
            LeagueMesh mesh = EightVertices(0, 1, 2);
            // Clears the full slot-0 weights EightVertices set, so only the weights written below
            // count.
            mesh.weights = new float[32];
            // Vertex 0: influence 0 twice; vertex 1: joint 3 light, joint 5 heavy; vertex 2:
            // an unknown joint and an influence past the table.
            mesh.boneIndices[0] = 0; mesh.boneIndices[1] = 0; mesh.weights[0] = 0.3f; mesh.weights[1] = 0.3f;
            mesh.boneIndices[4] = 1; mesh.boneIndices[5] = 0; mesh.weights[4] = 0.2f; mesh.weights[5] = 0.6f;
            mesh.boneIndices[8] = 2; mesh.boneIndices[9] = 7; mesh.weights[8] = 1f; mesh.weights[9] = 1f;
            var part = new LeagueMeshPart { name = "Cloth", vertexStart = 0, vertexCount = 3, indexStart = 0, indexCount = 3 };
            var joints = new List<int>();
            // Vertex 0 names joint 5 twice; 0.3 + 0.3 merges to 0.6 and normalizes to 1. Vertex 1
            // sorts joint 5 (0.6) before joint 3 (0.2), giving 0.6/0.8 = 0.75 and 0.2/0.8 = 0.25.
            // On vertex 2, both joint 9 and influence 7 fall back to joint 0; they merge and
            // normalize to 1.
            BoneWeight[] weights = ShadowPart(part, mesh, skeleton, joints).boneWeights;

            // Joints enter the list in order of first use, and bone indices are positions in it:
            // joint 5 is 0, joint 3 is 1 and joint 0 is 2.
            Assert.Equal(new[] { 5, 3, 0 }, joints);
            Assert.Equal((0, 1f, 0f), (weights[0].boneIndex0, weights[0].weight0, weights[0].weight1));
            Assert.Equal((0, 1), (weights[1].boneIndex0, weights[1].boneIndex1));
            Assert.Equal(0.75f, weights[1].weight0, 5);
            Assert.Equal(0.25f, weights[1].weight1, 5);
            Assert.Equal((2, 1f), (weights[2].boneIndex0, weights[2].weight0));
        }
    }
}
