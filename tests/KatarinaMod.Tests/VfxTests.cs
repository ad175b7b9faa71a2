/*
 * Tests LeagueVfxAssets' helpers: key interpolation, shape textures, and material creation with
 * its shader fallback. Also tests three effect components: DaggerOrbEffect's arc and the ghost it
 * flies, and the timed material changes of VoracitySpinEffect and DaggerPickupHitEffect. Effects
 * are advanced with EngineLoop.RunFrame, and the times traced below are running sums of its
 * arguments. Every GameObject comes from Make and is destroyed in Dispose. Static state the tests
 * change is saved first and put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KatarinaMod.Modules;
using KatarinaMod.Modules.LeagueVfx;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;
using Object = UnityEngine.Object;

namespace KatarinaMod.Tests
{
    public class VfxTests : IDisposable
    {
        /// <summary>
        /// Every object Make creates, so Dispose can remove each one after the test.
        /// </summary>
        private readonly List<GameObject> created = new List<GameObject>();

        public void Dispose()
        {
            // xUnit builds a fresh instance for each test and disposes it afterward; the check
            // skips any object already destroyed.
            foreach (GameObject go in created) if (go) Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Inactive objects serve as prefabs, so their components don't start.
        /// </summary>
        private GameObject Make(string name, bool active = true)
        {
            var go = new GameObject(name);
            go.SetActive(active);
            created.Add(go);
            return go;
        }

        [Theory]
        [InlineData(-1f, 0f)]
        // Two keys at t = 1: the value jumps there, with no division by zero.
        [InlineData(1f, 10f)]
        [InlineData(2f, 30f)]
        [InlineData(5f, 40f)]
        public void EvaluateClampsAndInterpolatesKeys(float t, float expected)
        {
            // Trace with the key at 1 repeated: t = 2 lies between key 1 (20) and key 3 (40),
            // giving 20 + 0.5·20 = 30. t = 1 gives 10, the first key's value there. t below 0 or
            // above 3 takes the end values 0 and 40.
            float[] times = { 0f, 1f, 1f, 3f };
            Assert.Equal(expected, LeagueVfxAssets.Evaluate(t, times, new[] { 0f, 10f, 20f, 40f }), 4);
            // The red channels equal the float keys, so the colour overload must interpolate the
            // same way; Color.clear has red 0.
            Color c = LeagueVfxAssets.Evaluate(t, times, new[] { Color.clear, new Color(10f, 0f, 0f, 1f), new Color(20f, 0f, 0f, 1f), new Color(40f, 0f, 0f, 1f) });
            Assert.Equal(expected, c.r, 4);
        }

        [Fact]
        public void ShapeBorderClampsAndMissingFileGivesNull()
        {
            // The shape's pixels cannot be read back (made unreadable on upload), so only the
            // wrap that goes with the cleared border is seen here.
            Texture2D framed = LeagueVfxAssets.LoadShape("katarina_base_r_ring_pickup.tex", true);
            Assert.Equal(TextureWrapMode.Clamp, framed.wrapMode);
            Assert.Equal((4, 4), (framed.width, framed.height));
            // true gives Clamp and false gives Repeat.
            Assert.Equal(TextureWrapMode.Repeat, LeagueVfxAssets.LoadShape("katarina_base_r_ring_pickup.tex", false, 2f).wrapMode);
            // A missing file gives null rather than an exception.
            Assert.Null(LeagueVfxAssets.LoadShape("missing.tex", true));
        }

        [Fact]
        public void MaterialUsesCloudRemapOrFallsBack()
        {
            Texture2D texture = new Texture2D(2, 2);
            // The last argument is added to 3000 for the render queue: 5 gives 3005, 2 gives 3002,
            // and 7 below gives 3007.
            Material additive = LeagueVfxAssets.CreateMaterial("add", texture, true, 5);
            Material blended = LeagueVfxAssets.CreateMaterial("blend", texture, false, 2);

            Assert.Equal("Hopoo Games/FX/Cloud Remap", additive.shader.name);
            // Additive materials use One as the destination blend, and blended ones use
            // OneMinusSrcAlpha.
            Assert.Equal((float)UnityEngine.Rendering.BlendMode.One, additive.GetFloat("_DstBlend"));
            Assert.Equal((float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha, blended.GetFloat("_DstBlend"));
            Assert.Equal((3005, 3002), (additive.renderQueue, blended.renderQueue));
            Assert.Same(texture, additive.GetTexture("_MainTex"));
            // Both share the one white ramp.
            Assert.NotNull(additive.GetTexture("_RemapTex"));
            Assert.Same(additive.GetTexture("_RemapTex"), blended.GetTexture("_RemapTex"));
            Assert.False(additive.IsKeywordEnabled("USE_CLOUDS"));

            // The game stand-in always has the cloud-remap shader, and the search is cached for
            // the session, so its outcome is set here: the sprite shader, then no shader at all.
            Type assets = typeof(LeagueVfxAssets);
            // Private statics behind the shader search: whether it has run, the cloud-remap shader
            // it found, and the fallback shader.
            FieldInfo searched = assets.GetField("shadersSearched", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo cloud = assets.GetField("cloudRemap", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo fallback = assets.GetField("fallback", BindingFlags.NonPublic | BindingFlags.Static);
            // Saved first, so finally can put the real search result back for later tests.
            object[] saved = { searched.GetValue(null), cloud.GetValue(null), fallback.GetValue(null) };
            try
            {
                // The default sprite material's shader serves only as a shader known to exist,
                // used as the fallback.
                Shader sprite = Make("Probe").AddComponent<SpriteRenderer>().sharedMaterial.shader;
                // Marking the search as done, with no cloud-remap shader, sends CreateMaterial to
                // the fallback.
                searched.SetValue(null, true);
                cloud.SetValue(null, null);
                fallback.SetValue(null, sprite);
                Material plain = LeagueVfxAssets.CreateMaterial("plain", texture, true, 7);
                Assert.Same(sprite, plain.shader);
                Assert.Same(texture, plain.mainTexture);
                Assert.Equal(3007, plain.renderQueue);
                // A fallback material carries the texture as its main texture and gets no remap
                // ramp.
                Assert.Null(plain.GetTexture("_RemapTex"));

                fallback.SetValue(null, null);
                // With neither shader available, CreateMaterial gives null.
                Assert.Null(LeagueVfxAssets.CreateMaterial("none", texture, true, 7));
            }
            finally
            {
                searched.SetValue(null, saved[0]);
                cloud.SetValue(null, saved[1]);
                fallback.SetValue(null, saved[2]);
            }
        }

        // The orb effect as EffectManager would leave it: its data set before the first Update.
        private GameObject Orb(Vector3 target, float duration, GameObject attacker = null)
        {
            // The target is reached through a HurtBox reference. genericFloat carries the flight
            // time, and rootObject carries the attacker whose skin picks the ghost.
            GameObject targetObject = Make("Target");
            targetObject.transform.position = target;
            var data = new EffectData { origin = Vector3.zero, genericFloat = duration, rootObject = attacker };
            data.SetHurtBoxReference(targetObject.AddComponent<HurtBox>());
            GameObject effect = Make("Orb");
            effect.AddComponent<EffectComponent>().effectData = data;
            effect.AddComponent<DaggerOrbEffect>();
            return effect;
        }

        [Theory]
        [InlineData(10f, 1.2f)]
        [InlineData(30f, 2.5f)]
        [InlineData(1f, 0.3f)]
        public void OrbArcPeaksMidflightAt12PercentOfDistanceClamped(float distance, float arc)
        {
            // The arc height is 12% of the distance, clamped between 0.3 and 2.5: 10 gives 1.2, 30
            // gives 3.6 cut to 2.5, and 1 gives 0.12 raised to 0.3. At half the flight the orb is
            // at the midpoint and at full arc height.
            GameObject orb = Orb(new Vector3(distance, 0f, 0f), 1f);
            EngineLoop.RunFrame(0.5f);
            AssertNear(new Vector3(distance / 2f, arc, 0f), orb.transform.position, 1e-3f);
        }

        [Fact]
        public void OrbDurationIsAtLeastOneHundredth()
        {
            // A duration of 0.005 is raised to 0.01. Height follows 4·arc·t·(1−t), which equals
            // the arc at t = 0.5 and is 1.152 at t = 0.4.
            GameObject orb = Orb(new Vector3(10f, 0f, 0f), 0.005f);
            EngineLoop.RunFrame(0.004f);
            // 0.004 s of 0.01 s: 40 % along, on the 1.2 m arc.
            AssertNear(new Vector3(4f, 4f * 1.2f * 0.4f * 0.6f, 0f), orb.transform.position, 1e-3f);
        }

        [Fact]
        public void OrbFliesTheWornSkinsKnifeGhost()
        {
            // The static knife prefab is saved first and restored in finally.
            GameObject savedKnife = Projectiles.knifePrefab;
            try
            {
                GameObject defaultGhost = GhostPrefab("DefaultGhost");
                GameObject skinGhost = GhostPrefab("SkinGhost");
                GameObject otherGhost = GhostPrefab("OtherGhost");
                GameObject knife = Make("Knife", false);
                // When no skin replacement applies, the orb flies this ghost.
                knife.AddComponent<ProjectileController>().ghostPrefab = defaultGhost;
                Projectiles.knifePrefab = knife;

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // The first entry names a different projectile, so the lookup must pass over it to
                // reach the knife's entry.
                skin.projectileGhostReplacements = new[]
                {
                    new SkinDef.ProjectileGhostReplacement { projectilePrefab = Make("OtherProjectile", false), projectileGhostReplacementPrefab = otherGhost },
                    new SkinDef.ProjectileGhostReplacement { projectilePrefab = knife, projectileGhostReplacementPrefab = skinGhost }
                };
                GameObject model = Make("Model");
                ModelSkinController skins = model.AddComponent<ModelSkinController>();
                // The only skin, at index 0.
                skins.skins = new[] { skin };
                GameObject attacker = Make("Attacker");
                attacker.AddComponent<ModelLocator>().modelTransform = model.transform;

                GameObject worn = Orb(new Vector3(10f, 0f, 0f), 1f, attacker);
                EngineLoop.RunFrame(0.1f);
                // The flying copy is a child named after its ghost prefab with "Flying" appended.
                Assert.NotNull(worn.transform.Find("SkinGhostFlying"));

                // A skin index out of range, or no attacker, flies the knife's own ghost.
                skins.currentSkinIndex = 3;
                GameObject outOfRange = Orb(new Vector3(10f, 0f, 0f), 1f, attacker);
                GameObject anonymous = Orb(new Vector3(10f, 0f, 0f), 1f);
                EngineLoop.RunFrame(0.1f);
                Assert.NotNull(outOfRange.transform.Find("DefaultGhostFlying"));
                Assert.NotNull(anonymous.transform.Find("DefaultGhostFlying"));
            }
            finally
            {
                Projectiles.knifePrefab = savedKnife;
            }
        }

        private GameObject GhostPrefab(string name)
        {
            GameObject ghost = Make(name, false);
            // Each ghost holds a "Model" child with a one-triangle mesh.
            Bone("Model", ghost.transform, Vector3.zero).AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            return ghost;
        }

        private static string Material(GameObject effect, string child)
        {
            // Find gives null for a missing child, and GetComponent on that null then throws.
            MeshRenderer renderer = effect.transform.Find(child).GetComponent<MeshRenderer>();
            // A disabled renderer counts as hidden and gives null, whatever material it still
            // holds.
            return renderer.enabled ? renderer.sharedMaterial.name : null;
        }

        [Fact]
        public void SpinRingErodesThroughItsFramesOverTheStretchedLife()
        {
            GameObject effect = Make("Spin");
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<VoracitySpinEffect>();

            // The red ring starts at 0.12 s and lives 1.2 s; its ten frames are used up by
            // 1/1.8 of that life, after which it is hidden.
            EngineLoop.RunFrame(0.1f);
            // The red ring runs 1.8·10/1.2 = 15 frames per second from its start. At 0.1 s it
            // hasn't started. At 0.3 s it is 0.18 s in, frame 2.7 → 2. At 0.5 s it reaches 5.7 →
            // 5, and at 0.7 s 8.7 → 8. At 0.8 s it is 0.68 s in, 10.2, past the tenth frame, so it
            // is hidden.
            Assert.Null(Material(effect, "Knife_Edge_Fade_Red"));
            EngineLoop.RunFrame(0.2f);
            Assert.Equal("matKatarinaPickupRingRed2", Material(effect, "Knife_Edge_Fade_Red"));
            // The glow ring is also on its frame 2 at 0.3 s.
            Assert.Equal("matKatarinaPickupRingGlow2", Material(effect, "Knife_Edge_Fade"));
            EngineLoop.RunFrame(0.2f);
            Assert.Equal("matKatarinaPickupRingRed5", Material(effect, "Knife_Edge_Fade_Red"));
            EngineLoop.RunFrame(0.2f);
            Assert.Equal("matKatarinaPickupRingRed8", Material(effect, "Knife_Edge_Fade_Red"));
            EngineLoop.RunFrame(0.1f);
            Assert.Null(Material(effect, "Knife_Edge_Fade_Red"));
        }

        [Fact]
        public void PickupHitTimingIsStretchedByHalf()
        {
            GameObject effect = Make("Hit");
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<DaggerPickupHitEffect>();

            // The cut starts at 0.045 s and lives 0.45 s; the flash lives 0.45 s and steps
            // through its eight erosion slices over that life.
            EngineLoop.RunFrame(0.04f);
            // At 0.04 s the cut hasn't started, and the flash is at 0.04/0.45·8 = 0.71, slice 0.
            // At 0.40 s the cut is 0.355 s in and the flash is at 7.1, slice 7. At 0.47 s the cut
            // is 0.425 s in and still shown, while the flash has outlived its 0.45 s and is
            // hidden.
            Assert.Null(Material(effect, "Cuts"));
            Assert.Equal("matKatarinaPickupHitArc0", Material(effect, "Flash_Add"));
            EngineLoop.RunFrame(0.36f);
            Assert.NotNull(Material(effect, "Cuts"));
            Assert.Equal("matKatarinaPickupHitArc7", Material(effect, "Flash_Add"));
            EngineLoop.RunFrame(0.07f);
            Assert.NotNull(Material(effect, "Cuts"));
            Assert.Null(Material(effect, "Flash_Add"));
        }
    }
}
