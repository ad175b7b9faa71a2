using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using KatarinaMod.Modules;
using KatarinaMod.Modules.LeagueSkins;
using KatarinaMod.Modules.LeagueVfx;
using KatarinaMod.SkillStates.Katarina.Weapon;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using SkillsPlusPlus;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace KatarinaMod.Tests
{
    // The mod started once, as the mod loader starts it, before any test: the code keeps static caches
    // (the landed dagger's indicator, the effects' assets) that must be built with the mod's assets loaded.
    internal static class Session
    {
        /// <summary>
        /// The "N" format gives the Guid as 32 hex digits without hyphens, so each test run writes
        /// its config to a folder of its own.
        /// </summary>
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "KatarinaModTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Start runs once from the module initializer and again from every test constructor, so
        /// this flag makes all the later calls return at once.
        /// </summary>
        private static bool started;

        /// <summary>
        /// The runtime calls a module initializer once, when the test assembly's module loads and
        /// before any of its code runs, so the plugin is started before the first test.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start()
        {
            if (started)
            {
                return;
            }
            started = true;
            // A player's own setting in the plugin's config file.
            Directory.CreateDirectory(ConfigFolder);
            // The file is named after the plugin's MODUID. Its single setting, 2.5, is the value
            // Job1 expects in ThrowDagger.damageCoefficient, which shows the setting is read from
            // this file.
            File.WriteAllText(Path.Combine(ConfigFolder, KatarinaPlugin.MODUID + ".cfg"), "[Q - Bouncing Blade]\nDamage coefficient = 2.5\n");
            // This must be set before LoadPlugins so that the plugin's config binds to the file
            // written above.
            Paths.ConfigPath = ConfigFolder;
            Chainloader.LoadPlugins(typeof(KatarinaPlugin).Assembly);
        }

        /// <summary>
        /// Frames are RoundToInt(seconds × 60), each 1/60 s. For example, 0.05 s gives 3 frames,
        /// 2f/60f gives 2 and 1.5 s gives 90.
        /// </summary>
        internal static void Run(float seconds)
        {
            for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
            {
                EngineLoop.RunFrame(1f / 60f);
            }
        }

        internal static int SkinIndex(SkinDef[] skins, string nameToken)
        {
            // Gives -1 when no skin has the token. Callers pass the result to ApplySkin unchecked.
            return Array.FindIndex(skins, skin => skin.nameToken == nameToken);
        }
    }

    // Jobs 4 to 7 on a floor with Katarina at the origin and an enemy 12 m ahead.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Everything here is destroyed in Dispose. The constructor's Add order matters, because
        /// created[1] must be the camera.
        /// </summary>
        private readonly List<GameObject> created = new List<GameObject>();
        private readonly CharacterBody katarina;
        private readonly HealthComponent enemy;

        /// <summary>
        /// Sets up a floor at height 0 spanning ±30 m, a camera registered as the local user,
        /// Katarina at the origin and an enemy 12 m ahead at a height of 1 m. It then runs 3 frames
        /// so the new components start.
        /// </summary>
        public JobTests()
        {
            Session.Start();
            created.Add(TestData.Ground(-30f, 30f, -30f, 30f, 0f));
            created.Add(new GameObject("Camera"));
            LocalUserManager.AddLocalUser(created[1].AddComponent<Camera>());
            GameObject body = Object.Instantiate(Survivor.bodyPrefab, Vector3.zero, Quaternion.identity);
            created.Add(body);
            katarina = body.GetComponent<CharacterBody>();
            enemy = Enemy(new Vector3(0f, 1f, 12f));
            Session.Run(0.05f);
        }

        public void Dispose()
        {
            // Knives are spawned by the mod rather than by the test, so they are not in created.
            // They are found by type instead.
            foreach (ProjectileController knife in Object.FindObjectsOfType<ProjectileController>())
            {
                Object.Destroy(knife.gameObject);
            }
            foreach (GameObject go in created)
            {
                Object.Destroy(go);
            }
            // 180 frames let the destroys take effect, so no knife, effect or indicator from this
            // test is found by the next one.
            Session.Run(3f);
            // Job7's levelling raises this static. Reading it back from the config returns later
            // tests to the file's 2.5.
            ThrowDagger.damageCoefficient = Config.bouncingBlades_damageCoefficient.Value;
        }

        /// <summary>
        /// Builds an enemy on the Monster team with 500 base health. Its HurtBox uses a trigger
        /// sphere as its collider. The object goes into created so that Dispose removes it.
        /// </summary>
        private HealthComponent Enemy(Vector3 position)
        {
            GameObject go = new GameObject("Enemy");
            created.Add(go);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            go.AddComponent<CharacterBody>().baseMaxHealth = 500f;
            HealthComponent health = go.AddComponent<HealthComponent>();
            SphereCollider area = go.AddComponent<SphereCollider>();
            area.isTrigger = true;
            go.AddComponent<HurtBox>().collider = area;
            return health;
        }

        private void Wear(string nameToken)
        {
            ModelSkinController skins = katarina.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            skins.ApplySkin(Session.SkinIndex(skins.skins, nameToken));
        }

        // Presses Q aimed along the given direction and runs two frames, so at least one fixed step enters
        // the state.
        private void Press(Vector3 direction)
        {
            // A zero direction normalizes to the zero vector, because the stub's Normalize returns
            // zero below a magnitude of 1e-5.
            katarina.inputBank.aimDirection = direction.normalized;
            katarina.skillLocator.primary.ExecuteIfReady();
            Session.Run(2f / 60f);
        }

        private ProjectileController ThrowAndLand()
        {
            // Aims from the aim origin at the enemy, then runs 120 frames, more than the 1.5 s
            // Job4 waits for the hit and the drop. Single throws unless exactly one knife exists
            // afterwards.
            Press(enemy.transform.position - katarina.inputBank.aimOrigin);
            Session.Run(2f);
            return Object.FindObjectsOfType<ProjectileController>().Single();
        }

        [Fact]
        public void Job4_ThrowFliesTheWornSkinsDaggerAtTheAimedEnemyAndDropsTheKnifeThere()
        {
            Wear("KATARINA_SKIN29_NAME");
            Press(enemy.transform.position - katarina.inputBank.aimOrigin);

            DaggerOrbEffect flight = Object.FindObjectsOfType<DaggerOrbEffect>().Single();
            // Skin 29's dagger mesh must be the one flying, not the default mesh.
            Assert.Contains(flight.GetComponentsInChildren<MeshFilter>(), filter => filter.sharedMesh.name == "KatarinaDagger29");
            GameObject preview = GameObject.Find("KatarinaDaggerLandingPreview");
            Assert.True(preview);
            // The landing preview sits on the floor at height 0.
            Assert.Equal(0f, preview.transform.position.y, 3);
            Session.Run(1.5f);

            // One hit costs the enemy ThrowDagger.damageCoefficient × Katarina's damage. With the
            // file's 2.5, that is 2.5 × damage.
            Assert.Equal(enemy.fullHealth - ThrowDagger.damageCoefficient * katarina.damage, enemy.health, 3);
            Assert.False(GameObject.Find("KatarinaDaggerLandingPreview"));
            Vector3 knife = Object.FindObjectsOfType<ProjectileController>().Single().transform.position;
            // The knife must lie within 1 cm horizontally of the enemy's spot (0, 12), and between
            // 0 and 0.05 m above the floor.
            Assert.InRange(new Vector2(knife.x - 0f, knife.z - 12f).magnitude, 0f, 0.01f);
            Assert.InRange(knife.y, 0f, 0.05f);
        }

        [Fact]
        public void Job4_NoEnemyInTheAimThrowsNothing()
        {
            // Vector3.back points along −z, away from the enemy at z = 12.
            Press(Vector3.back);
            Session.Run(1f);

            Assert.Empty(Object.FindObjectsOfType<DaggerOrbEffect>());
            Assert.Empty(Object.FindObjectsOfType<ProjectileController>());
            Assert.Equal(enemy.fullHealth, enemy.health);
        }

        [Fact]
        public void Job5_LandedDaggerIsMarkedOnTheThrowersClientOnly()
        {
            ProjectileController knife = ThrowAndLand();
            Session.Run(1f);

            // Picks the PositionIndicator whose target is this knife's ghost.
            PositionIndicator indicator = Object.FindObjectsOfType<PositionIndicator>().Single(found => found.targetTransform == knife.ghost.transform);
            Assert.All(indicator.insideViewObject.GetComponentsInChildren<SpriteRenderer>(true), sprite => Assert.Equal("KatarinaQ", sprite.sprite.name));
            DaggerGroundIndicator ring = Object.FindObjectsOfType<DaggerGroundIndicator>().Single();
            LineRenderer outline = ring.GetComponent<LineRenderer>();
            Vector3 rim = outline.GetPosition(0) - ring.transform.position;
            // The outline's first point, measured from the ring's centre in the xz plane, must lie
            // at the pickup radius.
            Assert.Equal(Projectiles.pickupRadius, new Vector2(rim.x, rim.z).magnitude, 3);
            Assert.Single(Object.FindObjectsOfType<DaggerLootBeam>());
            Assert.All(knife.ghost.GetComponentsInChildren<Renderer>(), renderer => Assert.True(renderer.enabled));

            // Thrown by a body this client has no authority over, the same dagger stays hidden and unmarked.
            Object.Destroy(knife.gameObject);
            Session.Run(0.1f);
            // With authority dropped, the next knife counts as thrown by a body this client does
            // not control.
            katarina.GetComponent<NetworkIdentity>().hasAuthority = false;
            // Fired straight through ProjectileManager at the enemy's spot, skipping the skill.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = Projectiles.knifePrefab, position = new Vector3(0f, 1f, 12f), owner = katarina.gameObject });
            Session.Run(2f);
            knife = Object.FindObjectsOfType<ProjectileController>().Single();
            // Passing true includes inactive children, so hidden parts are checked too.
            Assert.All(knife.ghost.GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.enabled));
            Assert.Empty(Object.FindObjectsOfType<DaggerGroundIndicator>());
            Assert.Empty(Object.FindObjectsOfType<DaggerLootBeam>());
        }

        [Fact]
        public void Job6_WalkingOntoTheLandedDaggerSpinsAndStrikesEnemiesInRange()
        {
            // At z = 30 this enemy is 18 m past the knife's landing spot near z = 12. The pickup
            // strike must not reach it.
            HealthComponent farEnemy = Enemy(new Vector3(0f, 1f, 30f));
            ProjectileController knife = ThrowAndLand();
            float thrown = enemy.health;
            Session.Run(1f);
            Assert.True(knife);

            // Katarina is placed 1 m beside the knife, which this test expects to be within pickup
            // range.
            katarina.transform.position = knife.transform.position + Vector3.right;
            Session.Run(0.1f);

            // A destroyed UnityEngine.Object tests false, so this checks that the pickup removed
            // the knife.
            Assert.False(knife);
            Assert.Single(Object.FindObjectsOfType<VoracitySpinEffect>());
            // The pickup strike costs the enemy a second coefficient × damage on top of the
            // throw's hit.
            Assert.Equal(thrown - ThrowDagger.damageCoefficient * katarina.damage, enemy.health, 3);
            Assert.Equal(farEnemy.fullHealth, farEnemy.health);
            Assert.Single(Object.FindObjectsOfType<DaggerPickupHitEffect>());
            Assert.Empty(Object.FindObjectsOfType<DaggerGroundIndicator>());
            Assert.Empty(Object.FindObjectsOfType<DaggerLootBeam>());
            Assert.Empty(Object.FindObjectsOfType<PositionIndicator>());

            // Katarina walks on: the spin follows her, the ring stays where she picked the dagger up.
            Transform spin = Object.FindObjectsOfType<VoracitySpinEffect>().Single().transform;
            // The ring's position is recorded before Katarina moves.
            Vector3 ring = spin.Find("Knife_Edge_Fade").position;
            katarina.transform.position += Vector3.forward * 5f;
            Session.Run(1f / 60f);
            Assert.InRange((spin.Find("Knife_Edge_Fade").position - ring).magnitude, 0f, 0.001f);
            // The spin's z must follow Katarina's core position after she moves 5 m forward for
            // one frame.
            Assert.Equal(katarina.corePosition.z, spin.Find("Spin").position.z, 3);
        }

        [Fact]
        public void Job7_LevellingTheSkillRaisesTheNextThrowsDamageUpToLevel25()
        {
            float baseCoefficient = Config.bouncingBlades_damageCoefficient.Value;
            // LevelUp returns the new level. The coefficient is expected to be base + 0.3 × (level
            // − 1).
            int level = SkillUpgrades.LevelUp(katarina, katarina.skillLocator.primary);
            Assert.Equal(baseCoefficient + 0.3f * (level - 1), ThrowDagger.damageCoefficient, 4);

            ThrowAndLand();
            Assert.Equal(enemy.fullHealth - ThrowDagger.damageCoefficient * katarina.damage, enemy.health, 3);

            // Levelling on to 30 must stop the coefficient at level 25: 2.5 + 0.3 × 24 = 9.7 with
            // the file's base.
            while (level < 30)
            {
                level = SkillUpgrades.LevelUp(katarina, katarina.skillLocator.primary);
            }
            Assert.Equal(baseCoefficient + 0.3f * 24, ThrowDagger.damageCoefficient, 4);
        }
    }

    // Jobs 1 to 3: what the start registers, and the skins it builds.
    public class StartAndSkinTests
    {
        /// <summary>
        /// By now the module initializer has already run Start, so this call returns at once.
        /// </summary>
        public StartAndSkinTests()
        {
            Session.Start();
        }

        [Fact]
        public void Job1_StartRegistersTheSurvivorKnifeEffectsAndSkillWithTheConfigBound()
        {
            // Single requires exactly one survivor definition using this body prefab.
            SurvivorDef survivor = ContentManager.survivorDefs.Single(def => def.bodyPrefab == Survivor.bodyPrefab);
            Assert.Equal("Katarina", Language.GetString(survivor.displayNameToken));
            Assert.Contains(Survivor.bodyPrefab, ContentManager.bodyPrefabs);
            Assert.Contains(Projectiles.knifePrefab, ContentManager.projectilePrefabs);
            foreach (GameObject effect in new[] { DaggerOrbEffect.prefab, DaggerPickupHitEffect.prefab, VoracitySpinEffect.prefab })
            {
                Assert.Contains(ContentManager.effectDefs, def => def.prefab == effect);
            }
            SkillDef q = Survivor.bodyPrefab.GetComponent<SkillLocator>().primary.skillDef;
            Assert.Equal("LagannDrillRush", q.skillName);
            Assert.Equal(typeof(ThrowDagger), q.activationState.stateType);
            Assert.Contains(typeof(ThrowDagger), ContentManager.entityStateTypes);
            // The file's 2.5 holds here even after Job7, because JobTests.Dispose restores it from
            // the config.
            Assert.Equal(2.5f, ThrowDagger.damageCoefficient);
        }

        [Fact]
        public void Job2_LeagueSkinShowsExactlyItsPartsOnBodyAndDisplayAndSwitchingBackRestoresTheBase()
        {
            GameObject body = Object.Instantiate(Survivor.bodyPrefab);
            GameObject display = Object.Instantiate(Survivor.displayPrefab);
            try
            {
                ModelSkinController bodySkins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
                string[] names = bodySkins.skins.Select(skin => Language.GetString(skin.nameToken)).ToArray();
                // The count is one default skin, plus one per bundle skin, plus one per catalog
                // definition.
                Assert.Equal(1 + LeagueDaggers.BundleSkins.Count + LeagueSkinCatalog.definitions.Length, names.Length);
                Assert.Equal("Default", names[0]);
                Assert.Contains("Mercenary Katarina", names);
                Assert.Contains("<color=#FFFFFF>PRESTIGE MASQUE OF THE BLACK ROSE KATARINA</color>", names);

                int skin = Session.SkinIndex(bodySkins.skins, "KATARINA_SKIN60_NAME");
                // The same checks run on the body's model and on the display prefab's model.
                foreach (GameObject model in new[] { bodySkins.gameObject, display.GetComponentInChildren<ModelSkinController>().gameObject })
                {
                    ModelSkinController skins = model.GetComponent<ModelSkinController>();
                    skins.ApplySkin(skin);
                    // One frame after ApplySkin lets the skin's changes take effect before the
                    // renderers are read.
                    Session.Run(1f / 60f);
                    string[] shown = model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(renderer => renderer.name).ToArray();
                    Assert.DoesNotContain("KatarinaMesh", shown);
                    Assert.All(shown, name => Assert.StartsWith("LeagueSkin_Skin60_", name));
                    Assert.Contains("LeagueSkin_Skin60_Body", shown);
                    Assert.DoesNotContain("LeagueSkin_Skin60_mask", shown);
                    // Only the worn skin's springs run, and the base model's own spring stops.
                    Assert.All(model.GetComponents<LeagueShadowSkeleton>(), driver => Assert.Equal(driver.parts.Any(part => part.activeSelf), driver.dynamics.All(spring => spring.enabled)));
                    Assert.False(model.GetComponent<DynamicBone>().enabled);
                    // A worn skin's driver switched off hands the base model its spring back.
                    LeagueShadowSkeleton worn = model.GetComponents<LeagueShadowSkeleton>().Single(driver => driver.PartsVisible());
                    worn.enabled = false;
                    Session.Run(1f / 60f);
                    Assert.True(model.GetComponent<DynamicBone>().enabled);
                    worn.enabled = true;

                    // Index 0 is the Default skin, so this returns to the base model.
                    skins.ApplySkin(0);
                    Session.Run(1f / 60f);
                    Assert.Equal(new[] { "KatarinaMesh" }, model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(renderer => renderer.name));
                    Assert.True(model.GetComponent<DynamicBone>().enabled);
                }
            }
            finally
            {
                // The finally block destroys the instances even after a failed assert, and its
                // frame lets the destroys take effect.
                Object.Destroy(body);
                Object.Destroy(display);
                Session.Run(1f / 60f);
            }
        }

        [Fact]
        public void Job3_EverySkinsDaggerGhostIsTheKnifesGhostWhileItIsWorn()
        {
            GameObject body = Object.Instantiate(Survivor.bodyPrefab);
            ModelSkinController skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            try
            {
                // Index 0, the Default skin, is skipped. Every other skin is checked in turn.
                for (int index = 1; index < skins.skins.Length; index++)
                {
                    SkinDef skin = skins.skins[index];
                    // Single requires each of these skins to have exactly one ghost replacement
                    // for the knife prefab.
                    GameObject ghost = skin.projectileGhostReplacements.Single(replacement => replacement.projectilePrefab == Projectiles.knifePrefab).projectileGhostReplacementPrefab;
                    skins.ApplySkin(index);
                    // The knife is fired 100 m up, far from anything else in the scene.
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = Projectiles.knifePrefab, position = Vector3.up * 100f, owner = body });
                    Session.Run(1f / 60f);
                    ProjectileController knife = Object.FindObjectsOfType<ProjectileController>().Single();
                    // Instantiate names a copy after its source with "(Clone)" appended.
                    Assert.Equal(ghost.name + "(Clone)", knife.ghost.name);
                    Assert.Equal(ghost.transform.Find("Model").GetComponent<MeshFilter>().sharedMesh, knife.ghost.transform.Find("Model").GetComponent<MeshFilter>().sharedMesh);
                    // The knife is destroyed and a frame runs, so the next pass's Single finds
                    // only its own knife.
                    Object.Destroy(knife.gameObject);
                    Session.Run(1f / 60f);
                }
            }
            finally
            {
                Object.Destroy(body);
                Session.Run(1f / 60f);
            }
        }
    }
}
