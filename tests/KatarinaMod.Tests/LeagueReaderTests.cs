/*
 * Checks the League asset readers against byte images built in memory. LeagueMesh.Read is tested
 * for mesh parts, indices and per-vertex data in two header versions, and LeagueSkeleton.Read for
 * joint names, parents, influences and inverted rest matrices; both must reject a wrong magic
 * number. The file also compares LeagueResources.Load lookups with the copy found under
 * src/LeagueSkins, and checks the file names and tokens LeagueSkinCatalog builds from a skin id,
 * including through its private factory. RepoRoot finds that source folder by walking up from the
 * test binaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KatarinaMod.Modules.LeagueSkins;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;

namespace KatarinaMod.Tests
{
    public class LeagueReaderTests
    {
        /// <summary>
        /// Two parts that cover the six test vertices back to back, three vertices and three
        /// indices each; MeshReadsPlainHeader reads back the second part's starts of 3.
        /// </summary>
        private static readonly LeagueMeshPart[] TwoParts =
        {
            new LeagueMeshPart { name = "Body", vertexStart = 0, vertexCount = 3, indexStart = 0, indexCount = 3 },
            new LeagueMeshPart { name = "Blade1", vertexStart = 3, vertexCount = 3, indexStart = 3, indexCount = 3 }
        };

        /// <summary>
        /// Six vertices built from i, 2i and -i for each index i, so vertex 5 is later expected at
        /// (5, 10, -5).
        /// </summary>
        private static Vertex[] SixVertices()
        {
            var vertices = Enumerable.Range(0, 6).Select(i => V(i, i * 2f, -i)).ToArray();
            // Only vertex 4 gets non-default bones, weights, normal and uv, so a read that shifts
            // or mixes up vertices shows in AssertSixVertices.
            vertices[4].bones = new byte[] { 1, 2, 3, 4 };
            vertices[4].weights = new[] { 0.4f, 0.3f, 0.2f, 0.1f };
            vertices[4].normal = new Vector3(0f, 0f, -1f);
            vertices[4].uv = new Vector2(0.25f, 0.75f);
            return vertices;
        }

        /// <summary>
        /// Both header versions share these checks, so a wrong offset or stride in either layout
        /// fails the same assertions.
        /// </summary>
        private static void AssertSixVertices(LeagueMesh mesh)
        {
            Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 5 }, mesh.indices);
            Assert.Equal(6, mesh.positions.Length);
            AssertNear(new Vector3(5f, 10f, -5f), mesh.positions[5]);
            // Bone indices and weights are flat arrays holding four entries per vertex, so vertex
            // 4's entries start at 4 * 4 = 16.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, mesh.boneIndices.Skip(16).Take(4).ToArray());
            Assert.Equal(new[] { 0.4f, 0.3f, 0.2f, 0.1f }, mesh.weights.Skip(16).Take(4).ToArray());
            AssertNear(new Vector3(0f, 0f, -1f), mesh.normals[4]);
            Assert.Equal(0.25f, mesh.uvs[4].x);
            Assert.Equal(0.75f, mesh.uvs[4].y);
        }

        [Fact]
        public void MeshReadsPlainHeader()
        {
            LeagueMesh mesh = LeagueMesh.Read(Skn(1, TwoParts, new ushort[] { 0, 1, 2, 3, 4, 5 }, SixVertices()));

            Assert.Equal(new[] { "Body", "Blade1" }, mesh.parts.Select(p => p.name).ToArray());
            Assert.Equal(3, mesh.parts[1].vertexStart);
            Assert.Equal(3, mesh.parts[1].vertexCount);
            Assert.Equal(3, mesh.parts[1].indexStart);
            Assert.Equal(3, mesh.parts[1].indexCount);
            AssertSixVertices(mesh);
        }

        [Fact]
        public void MeshReadsVersion4HeaderAndStride()
        {
            // Version 4 adds 4 bytes before the counts, a 48-byte block after them and a wider
            // vertex; only its first 52 bytes are data.
            LeagueMesh mesh = LeagueMesh.Read(Skn(4, TwoParts, new ushort[] { 0, 1, 2, 3, 4, 5 }, SixVertices(), 60));

            // If the reader stepped over the wrong vertex width, every vertex after the first
            // would drift and AssertSixVertices would fail.
            Assert.Equal(2, mesh.parts.Count);
            AssertSixVertices(mesh);
        }

        [Fact]
        public void MeshRejectsWrongMagicAndVersionZero()
        {
            byte[] good = Skn(1, TwoParts, new ushort[] { 0, 1, 2, 3, 4, 5 }, SixVertices());
            // Clone keeps the good image intact so each copy breaks exactly one field: byte 0 is
            // inside the magic number and byte 4 is the version checked by this test.
            byte[] badMagic = (byte[])good.Clone();
            badMagic[0] = 0x34;
            byte[] versionZero = (byte[])good.Clone();
            versionZero[4] = 0;

            Assert.Throws<InvalidDataException>(() => LeagueMesh.Read(badMagic));
            Assert.Throws<InvalidDataException>(() => LeagueMesh.Read(versionZero));
        }

        [Fact]
        public void SkeletonReadsJointsNamesAndInfluences()
        {
            // A 90-degree turn about y gives the inverse rest check below a real rotation to undo.
            Quaternion turn = Quaternion.Euler(0f, 90f, 0f);
            var joints = new[]
            {
                new Joint { name = "Root", parent = -1, position = new Vector3(1f, 2f, 3f), scale = Vector3.one * 2f, rotation = turn },
                new Joint { name = "L_Hip", parent = 0, position = Vector3.zero, scale = Vector3.one, rotation = Quaternion.identity },
                new Joint { name = "Root", parent = 1, position = Vector3.zero, scale = Vector3.one, rotation = Quaternion.identity }
            };
            // The influences are out of order, so a sorted or index-filled result would fail.
            LeagueSkeleton sk = LeagueSkeleton.Read(Skl(joints, new ushort[] { 2, 0, 1 }));

            // Names are found through offsets relative to each joint's own name field; read from
            // the file start they would land inside the joint records.
            Assert.Equal(new[] { "Root", "L_Hip", "Root" }, sk.names);
            Assert.Equal(new[] { -1, 0, 1 }, sk.parents);
            Assert.Equal(new ushort[] { 2, 0, 1 }, sk.influences);
            // The stored TRS is inverted: its own translation maps back to the origin and a unit
            // step along its rotated, scaled x maps back onto x.
            AssertNear(Vector3.zero, sk.rest[0].MultiplyPoint3x4(new Vector3(1f, 2f, 3f)));
            // Trace: the joint at (1, 2, 3) with scale 2 sends local x to (1, 2, 3) + turn * (2,
            // 0, 0); the inverted matrix must return that point to (1, 0, 0).
            AssertNear(Vector3.right, sk.rest[0].MultiplyPoint3x4(new Vector3(1f, 2f, 3f) + turn * (Vector3.right * 2f)));
            // A repeated name points at its last joint.
            Assert.Equal(2, sk.index["Root"]);
            Assert.Equal(1, sk.index["L_Hip"]);
        }

        [Fact]
        public void SkeletonRejectsWrongMagic()
        {
            var joints = new[] { new Joint { name = "Root", parent = -1, scale = Vector3.one, rotation = Quaternion.identity } };
            // The last argument writes a magic number other than the one the reader accepts.
            Assert.Throws<InvalidDataException>(() => LeagueSkeleton.Read(Skl(joints, new ushort[0], 0x12345678)));
        }

        [Fact]
        public void ResourcesMatchFolderAndFileSuffixIgnoringCase()
        {
            // The on-disk file supplies the expected bytes for the embedded resource.
            byte[] onDisk = File.ReadAllBytes(Path.Combine(RepoRoot(), "src", "LeagueSkins", "Base", "katarina.skl"));

            Assert.Equal(onDisk, LeagueResources.Load("Base", "katarina.skl"));
            // Both the folder and the file name differ in case here, and the same bytes must still
            // come back.
            Assert.Equal(onDisk, LeagueResources.Load("BASE", "Katarina.SKL"));
            // The whole ".LeagueSkins.<folder>.<file>" tail must match, not just the end of a name.
            Assert.Null(LeagueResources.Load("Base", "atarina.skl"));
            // The same file name under another folder must not match.
            Assert.Null(LeagueResources.Load("Skin29", "katarina.skl"));
            Assert.Null(LeagueResources.Load("Base", "missing.skl"));
        }

        [Fact]
        public void CatalogNamesFilesAndTokensById()
        {
            // Single throws unless exactly one definition has folder Skin29, so this also checks
            // that the folder is unique.
            LeagueSkinDefinition skin29 = LeagueSkinCatalog.definitions.Single(d => d.folder == "Skin29");
            Assert.Equal("katarina_skin29.skn", skin29.meshFile);
            Assert.Equal("katarina_skin29.skl", skin29.skeletonFile);
            Assert.Equal("KATARINA_SKIN29_NAME", skin29.nameToken);
            Assert.Equal("katarinaloadscreen_29.tex", skin29.iconTexture);
            // The part key Gem1 maps to a blade texture, so table keys and file names need not
            // share a word.
            Assert.Equal("katarina_skin29_blade1_tx_cm.tex", skin29.partTextures["Gem1"]);
            Assert.Equal("Lizard", skin29.hiddenParts[0]);
            Assert.Equal(new[] { "Hair_Base", "FrontHair1", "Coattails" }, skin29.dynamicChains.Select(c => c.root).ToArray());
            // A skin without part textures gets an empty table rather than null.
            Assert.Empty(LeagueSkinCatalog.definitions.Single(d => d.folder == "Skin10").partTextures);

            // Every catalog id has two digits, so a one-digit id is made through the private
            // factory to see the two-digit files beside the raw-id icon.
            MethodInfo skin = typeof(LeagueSkinCatalog).GetMethod("Skin", BindingFlags.NonPublic | BindingFlags.Static);
            // Reflection binds the arguments by position, so changing the factory's parameters
            // breaks this call at run time, not at compile time.
            var seven = (LeagueSkinDefinition)skin.Invoke(null, new object[] { 7, "SEVEN", "tx.tex", null, new[] { "Cup" } });
            Assert.Equal("Skin07", seven.folder);
            Assert.Equal("katarina_skin07.skn", seven.meshFile);
            Assert.Equal("KATARINA_SKIN07_NAME", seven.nameToken);
            // The icon keeps the raw id 7, while the folder, mesh file and token pad it to 07.
            Assert.Equal("katarinaloadscreen_7.tex", seven.iconTexture);
            Assert.Equal(new[] { "Cup" }, seven.hiddenParts);
        }

        internal static string RepoRoot()
        {
            // Climbs one parent at a time from the test binary folder until src/LeagueSkins sits
            // beside it. If there is none, GetDirectoryName returns null at the filesystem root
            // and Path.Combine then throws, so the test fails instead of looping.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "src", "LeagueSkins"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
