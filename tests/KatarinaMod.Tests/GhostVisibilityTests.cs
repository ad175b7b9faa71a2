using System;
using System.Collections.Generic;
using KatarinaMod.Modules;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static KatarinaMod.Tests.TestData;
using Object = UnityEngine.Object;

namespace KatarinaMod.Tests
{
    public class GhostVisibilityTests : IDisposable
    {
        // An exact binary step: the 0.5 s air time is 8 frames, the 0.1 s still time 2 frames.
        private const float Step = 0.0625f;
        private readonly List<GameObject> created = new List<GameObject>();
        private GameObject owner, projectile, ghost;
        private Transform model;
        private Renderer modelRenderer, sparkRenderer;
        private ParticleSystem sparks;

        public void Dispose()
        {
            foreach (GameObject go in created) if (go) Object.DestroyImmediate(go);
            EngineLoop.RunFrame(0f);
        }

        private GameObject Make(string name)
        {
            var go = new GameObject(name);
            created.Add(go);
            return go;
        }

        // A knife projectile owned by a body whose identity has (or lacks) authority here, and its
        // ghost: a "Model" child with a blade mesh and a particle child.
        private void Throw(bool authority, bool ownerKnown = true)
        {
            owner = Make("Owner");
            owner.AddComponent<NetworkIdentity>().hasAuthority = authority;
            projectile = Make("Knife");
            projectile.transform.position = new Vector3(0f, 1f, 0f);
            ProjectileController controller = projectile.AddComponent<ProjectileController>();
            controller.owner = ownerKnown ? owner : null;

            ghost = Make("Ghost");
            ghost.transform.position = projectile.transform.position;
            model = Bone("Model", ghost.transform, ghost.transform.position).transform;
            var mesh = new Mesh { vertices = new[] { new Vector3(-0.4f, -0.05f, -0.02f), new Vector3(0.4f, 0.05f, 0.02f), Vector3.zero }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            model.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            modelRenderer = model.gameObject.AddComponent<MeshRenderer>();
            GameObject spark = Bone("Sparks", ghost.transform, ghost.transform.position);
            sparks = spark.AddComponent<ParticleSystem>();
            sparkRenderer = spark.AddComponent<ParticleSystemRenderer>();
            ghost.AddComponent<ProjectileGhostController>().authorityTransform = projectile.transform;
            ghost.AddComponent<DaggerGhostVisibility>();
        }

        private bool Landed => !sparkRenderer.enabled && !sparks.isPlaying;

        private bool Spinning => Quaternion.Angle(model.localRotation, Quaternion.identity) > 0.01f;

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(Step);
        }

        [Theory]
        // Blade on mesh x, thickness on z: x turns onto y, z stays.
        [InlineData(0.4f, 0.05f, 0.02f, 0, 2)]
        [InlineData(0.05f, 0.4f, 0.02f, 1, 2)]
        [InlineData(0.02f, 0.05f, 0.4f, 2, 0)]
        // Ties keep the lower axis for both the longest and the thinnest.
        [InlineData(0.4f, 0.4f, 0.02f, 0, 2)]
        [InlineData(0.4f, 0.02f, 0.02f, 0, 1)]
        // All equal: no frame.
        [InlineData(0.1f, 0.1f, 0.1f, -1, -1)]
        public void BladeFramePutsLongestOnYAndThinnestOnZ(float x, float y, float z, int blade, int thin)
        {
            Quaternion frame = DaggerGhostVisibility.BladeFrame(new Bounds(Vector3.one, new Vector3(x, y, z) * 2f));
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            if (blade < 0)
            {
                Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, frame), 3);
                return;
            }
            AssertNear(Vector3.up, frame * axes[blade]);
            AssertNear(Vector3.forward, frame * axes[thin]);
        }

        [Fact]
        public void LandsAfterAirTimeThenStillTime()
        {
            Throw(true);
            // Frame 1 finds the owner; the air time then runs 8 frames and stillness 2 more.
            Frames(9);
            Assert.False(Landed);
            Assert.True(Spinning);
            Assert.True(modelRenderer.enabled);

            Frames(1);
            Assert.True(Landed);
            Assert.False(Spinning);
            Assert.True(modelRenderer.enabled);
        }

        [Fact]
        public void MovementRestartsTheStillTime()
        {
            Throw(true);
            Frames(9);
            // One still frame already counted; a 0.1 m move starts the still time over.
            projectile.transform.position += Vector3.right * 0.1f;
            Frames(1);
            // Creeping less than 0.02 m a frame still counts as still.
            projectile.transform.position += Vector3.right * 0.01f;
            Frames(1);
            Assert.False(Landed);
            projectile.transform.position += Vector3.right * 0.01f;
            Frames(1);
            Assert.True(Landed);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlyTheThrowersClientShowsAndWatchesIt(bool authority)
        {
            Throw(authority, false);
            // Hidden until the projectile's owner is known.
            Frames(1);
            Assert.False(modelRenderer.enabled);

            projectile.GetComponent<ProjectileController>().owner = owner;
            Frames(1);
            Assert.Equal(authority, modelRenderer.enabled);

            // Other clients never spin it nor mark its landing.
            Frames(3);
            Assert.Equal(authority, Spinning);
            Frames(10);
            Assert.Equal(authority, Landed);
        }
    }
}
