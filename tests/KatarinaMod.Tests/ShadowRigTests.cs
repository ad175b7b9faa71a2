/*
 * Tests the parts that drive a League skin on the game body. ShadowRig.Create is checked for joint
 * order, chain flags, bone mapping, anchors, rest positions and bindposes. BaseWeightSource is
 * checked for weight renormalisation and nearest-vertex search on the bundled base skeleton.
 * DynamicBones.Add is checked for spring settings and shared colliders, and LeagueShadowSkeleton
 * for switching springs on and off with part visibility. xUnit makes a new instance for each test
 * and disposes it afterwards, so every GameObject made through Root is destroyed once that test
 * ends. Tests call EngineLoop.RunFrame between changes and then read the springs' enabled state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KatarinaMod.Modules.LeagueSkins;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;
using Object = UnityEngine.Object;

namespace KatarinaMod.Tests
{
    public class ShadowRigTests : IDisposable
    {
        /// <summary>
        /// Roots made during the current test; Dispose destroys any that are still alive.
        /// </summary>
        private readonly List<GameObject> created = new List<GameObject>();
        /// <summary>
        /// Set by Rig so tests can compare anchors and bindposes against the fallback transform.
        /// </summary>
        private Transform fallback;
        private Transform renderer;

        public void Dispose()
        {
            // The Unity bool conversion skips objects that are already destroyed.
            foreach (GameObject go in created) if (go) Object.DestroyImmediate(go);
        }

        private GameObject Root(string name)
        {
            var go = new GameObject(name);
            created.Add(go);
            return go;
        }

        /// <summary>
        /// Wraps ShadowRig.Create with a fresh renderer at the origin and a fallback two units
        /// along z. The fallback's offset is what gives Orphan its bindpose of (0, 0, -2).
        /// </summary>
        private ShadowRig Rig(LeagueSkeleton skin, LeagueSkeleton baseSkeleton, Dictionary<string, Transform> bodyBones,
            Dictionary<Transform, Matrix4x4> bindposes, Matrix4x4 leagueToRenderer, params DynamicChainDefinition[] chains)
        {
            GameObject root = Root("Rig");
            renderer = Bone("Renderer", root.transform, Vector3.zero).transform;
            fallback = Bone("Fallback", root.transform, new Vector3(0f, 0f, 2f)).transform;
            // Only the folder and chains are set; every other definition field keeps its default.
            var definition = new LeagueSkinDefinition { folder = "SkinTest", dynamicChains = chains };
            return ShadowRig.Create(definition, skin, baseSkeleton, bodyBones, bindposes, renderer, leagueToRenderer, fallback);
        }

        private Dictionary<string, Transform> BodyBones(params string[] names)
        {
            GameObject body = Root("Body");
            // Root sits at x = 1 and every other body bone at the origin; Root's offset shows up
            // in its anchorBind.
            return names.ToDictionary(n => n, n => Bone(n, body.transform, n == "Root" ? Vector3.right : Vector3.zero).transform);
        }

        [Fact]
        public void OrderPutsParentsFirstAndSurvivesCycle()
        {
            // An empty base skeleton, so no joint can be mapped.
            var none = Skeleton(new string[0], new int[0], new Vector3[0]);
            // Children are listed before their parents.
            LeagueSkeleton skin = Skeleton(new[] { "C", "B", "A", "D" }, new[] { 1, 2, -1, 0 }, new Vector3[4]);
            ShadowRig rig = Rig(skin, none, BodyBones(), new Dictionary<Transform, Matrix4x4>(), Matrix4x4.identity);

            // The order must be a permutation of all four joints.
            Assert.Equal(new[] { 0, 1, 2, 3 }, rig.order.OrderBy(i => i).ToArray());
            for (int i = 0; i < 4; i++)
                if (skin.parents[i] >= 0) Assert.True(Array.IndexOf(rig.order, skin.parents[i]) < Array.IndexOf(rig.order, i));

            // A and B name each other as parent; both are mapped so the anchor walk ends.
            LeagueSkeleton cyclic = Skeleton(new[] { "A", "B", "R", "C" }, new[] { 1, 0, -1, 2 }, new Vector3[4]);
            LeagueSkeleton cyclicBase = Skeleton(new[] { "A", "B" }, new[] { -1, -1 }, new Vector3[2]);
            ShadowRig cycleRig = Rig(cyclic, cyclicBase, BodyBones("A", "B"), new Dictionary<Transform, Matrix4x4>(), Matrix4x4.identity);

            // No joint may appear twice, even with the cycle.
            Assert.Equal(cycleRig.order.Length, cycleRig.order.Distinct().Count());
            Assert.True(Array.IndexOf(cycleRig.order, 2) >= 0);
            // R (index 2) must come before its child C (index 3).
            Assert.True(Array.IndexOf(cycleRig.order, 2) < Array.IndexOf(cycleRig.order, 3));
        }

        // Listed children first, so the chain flag has to travel in hierarchy order.
        private static readonly string[] Names = { "Hair3", "Hair2", "Hair1", "Extra", "Hip", "Root", "Orphan" };
        /// <summary>
        /// Indices into Names.
        /// </summary>
        private const int Hair3 = 0, Hair2 = 1, Hair1 = 2, Extra = 3, Hip = 4, RootBone = 5, Orphan = 6;

        /// <summary>
        /// The 0.01 leagueToRenderer scale turns League units such as 50 into 0.5 renderer units.
        /// </summary>
        private ShadowRig ChainRig(Dictionary<string, Transform> body, Matrix4x4 hipBindpose)
        {
            // Parents: Hair3 under Hair2 under Hair1 under Hip, Extra under Hip, and Hip under
            // Root; Root and Orphan have none.
            LeagueSkeleton skin = Skeleton(Names, new[] { Hair2, Hair1, Hip, Hip, RootBone, -1, -1 }, new[]
            {
                new Vector3(0f, 80f, 0f), new Vector3(0f, 90f, 0f), new Vector3(0f, 100f, 0f), new Vector3(0f, 60f, 0f),
                new Vector3(0f, 50f, 0f), Vector3.zero, new Vector3(5f, 5f, 5f)
            });
            // The base hip lies along x where the skin's lies along y.
            LeagueSkeleton baseSkeleton = Skeleton(new[] { "Root", "Hip", "Hair1", "Orphan" }, new[] { -1, 0, 1, -1 },
                new[] { Vector3.zero, new Vector3(50f, 0f, 0f), new Vector3(0f, 100f, 0f), new Vector3(5f, 5f, 5f) });
            var bindposes = new Dictionary<Transform, Matrix4x4> { { body["Hip"], hipBindpose } };
            var hair = new DynamicChainDefinition { root = "Hair1" };
            // A chain whose root is not in the skin; Create must not throw on it.
            var missing = new DynamicChainDefinition { root = "NotInSkeleton" };
            return Rig(skin, baseSkeleton, body, bindposes, Matrix4x4.Scale(Vector3.one * 0.01f), hair, missing);
        }

        [Fact]
        public void ChainsAndMappedBonesAndAnchors()
        {
            // Orphan is in the base skeleton but not on the body; Hair1 is on both but dynamic.
            Dictionary<string, Transform> body = BodyBones("Root", "Hip", "Hair1", "Hair2");
            ShadowRig rig = ChainRig(body, Matrix4x4.identity);

            // The chain root Hair1 and its descendants Hair2 and Hair3 are dynamic.
            Assert.Equal(new[] { true, true, true, false, false, false, false }, rig.dynamic);
            // Only Hip and Root are mapped. Hair1 is dynamic, Hair2 is missing from the base
            // skeleton, Orphan is missing from the body, and Extra is in neither.
            Assert.Equal(new[] { false, false, false, false, true, true, false }, rig.mapped);
            // Extra and Hair3 are both unmapped, and their nearest mapped ancestor is Hip.
            Assert.Same(body["Hip"], rig.anchors[Extra]);
            Assert.Same(body["Hip"], rig.anchors[Hair3]);
            Assert.Same(body["Root"], rig.anchors[RootBone]);
            // Orphan has no mapped ancestor, so it gets the fallback.
            Assert.Same(fallback, rig.anchors[Orphan]);
            // Hip rests at (0, 50, 0) * 0.01 in the skin and (50, 0, 0) * 0.01 in the base. Extra
            // is not in the base skeleton and stays at zero.
            AssertNear(new Vector3(0f, 0.5f, 0f), rig.rest[Hip]);
            AssertNear(new Vector3(0.5f, 0f, 0f), rig.baseRest[Hip]);
            AssertNear(Vector3.zero, rig.baseRest[Extra]);
        }

        [Fact]
        public void BindposesUseStoredOrCurrentPoseWithCorrection()
        {
            Dictionary<string, Transform> body = BodyBones("Root", "Hip", "Hair1", "Hair2");
            Matrix4x4 hipBind = Matrix4x4.Translate(new Vector3(0f, -0.5f, 0f));
            ShadowRig rig = ChainRig(body, hipBind);

            // Root's one base-linked child turns the skin's y bone onto the base's x bone; Hip,
            // its helper child and the chain inherit that turn, the fallback bone does not.
            AssertNear(Vector3.right, rig.rotation[RootBone].MultiplyVector(Vector3.up));
            AssertNear(Vector3.right, rig.rotation[Extra].MultiplyVector(Vector3.up));
            AssertNear(Vector3.up, rig.rotation[Orphan].MultiplyVector(Vector3.up));

            // Root has no stored bindpose: its pose relative to the renderer (it sits at x = 1).
            AssertNear(new Vector3(-1f, 0f, 0f), rig.anchorBind[RootBone].MultiplyPoint3x4(Vector3.zero));
            // Orphan's anchor is the fallback at z = 2.
            AssertNear(new Vector3(0f, 0f, -2f), rig.Bindpose(Orphan).MultiplyPoint3x4(Vector3.zero));
            // Extra takes Hip's stored bindpose, a -0.5 shift on y, together with the inherited
            // turn. The result matches turning up onto right first and then shifting, which gives
            // (1, -0.5, 0).
            AssertNear(new Vector3(1f, -0.5f, 0f), rig.Bindpose(Extra).MultiplyPoint3x4(Vector3.up));

            // Chain bones bind to their own shadow origin, each offset from its parent.
            AssertNear(new Vector3(1f, -0.5f, 0f), rig.chainLocal[Hair1]);
            AssertNear(new Vector3(-0.1f, 0f, 0f), rig.chainLocal[Hair2]);
            AssertNear(new Vector3(-0.1f, 0f, 0f), rig.chainLocal[Hair3]);
            foreach (int j in new[] { Hair1, Hair2, Hair3 })
                AssertNear(Vector3.zero, rig.Bindpose(j).MultiplyPoint3x4(rig.rest[j]));
        }

        /// <summary>
        /// Reads the bundled base skeleton, builds a model with every base bone except those named
        /// in missing, and adds the renderer that Create receives.
        /// </summary>
        private (BaseWeightSource source, Dictionary<string, Transform> bones) BaseSource(params string[] missing)
        {
            LeagueSkeleton baseSkeleton = LeagueSkeleton.Read(LeagueResources.Load("Base", "katarina.skl"));
            GameObject model = Root("BaseModel");
            var bones = new Dictionary<string, Transform>();
            foreach (string name in baseSkeleton.names.Where(n => !missing.Contains(n)))
                bones[name] = Bone(name, model.transform, Vector3.zero).transform;
            var skinned = Bone("Renderer", model.transform, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            return (BaseWeightSource.Create(baseSkeleton, model, skinned), bones);
        }

        [Fact]
        public void WeightsRenormaliseOrClear()
        {
            // The placeholder base mesh weights vertex 1 to Spine1 0.8 + Pelvis 0.2, vertex 2 to
            // Spine2 0.8 + Spine1 0.2 and vertex 3 to Neck 0.8 + Spine2 0.2.
            var (source, bones) = BaseSource("Spine1");

            // Vertex 1 (entries 4 to 7) ends up with all weights zero and no bones, even though
            // its Pelvis bone remains.
            Assert.Equal(new float[4], source.weights.Skip(4).Take(4).ToArray());
            Assert.All(source.bones.Skip(4).Take(4), b => Assert.Null(b));
            // Vertex 2 loses its 0.2 share on Spine1, and the remaining 0.8 is rescaled to 1.
            Assert.Same(bones["Spine2"], source.bones[8]);
            Assert.Equal(1f, source.weights[8], 5);
            Assert.Equal(0f, source.weights[9]);
            // Vertex 3 names no missing bone and keeps 0.8 and 0.2.
            Assert.Equal(0.8f, source.weights[12], 5);
            Assert.Equal(0.2f, source.weights[13], 5);
            Assert.Same(bones["Pelvis"], source.bones[0]);
            // A cleared vertex still keeps its position.
            AssertNear(new Vector3(0f, 1.08f, 0.04f), source.positions[1]);
        }

        [Fact]
        public void NearestFindsClosestWeightedVertexOrNone()
        {
            var (source, _) = BaseSource("Spine1");

            // Vertex 1 was cleared, so a query on it lands on the closest weighted neighbour.
            Assert.Equal(2, source.Nearest(new Vector3(0f, 1.10f, 0.04f)));
            Assert.Equal(0, source.Nearest(new Vector3(0f, 0.95f, 0.04f)));
            // The search stops on a ring only once nothing beyond it can be nearer: checked
            // against every weighted vertex for points spread over the body.
            var random = new System.Random(7);
            for (int n = 0; n < 300; n++)
            {
                var q = new Vector3((float)random.NextDouble() * 0.8f - 0.4f, (float)random.NextDouble() * 1.2f + 0.4f, (float)random.NextDouble() * 0.4f - 0.2f);
                // Brute-force minimum over weighted vertices, using a first weight above zero as
                // the test of weighted. Squared distances are compared to 6 decimals, so ties
                // between equally near vertices still pass.
                float best = Enumerable.Range(0, source.positions.Length).Where(i => source.weights[i * 4] > 0f)
                    .Min(i => (source.positions[i] - q).sqrMagnitude);
                Assert.Equal(best, (source.positions[source.Nearest(q)] - q).sqrMagnitude, 6);
            }
            // Beyond 30 rings of cells nothing is searched.
            Assert.Equal(-1, source.Nearest(new Vector3(0f, 1f, 5f)));
        }

        [Fact]
        public void SpringsTakeChainSettingsAndShareColliders()
        {
            GameObject model = Root("SpringModel");
            var bones = new Dictionary<string, Transform>();
            foreach (string name in new[] { "Head", "L_Hip", "Neck" }) bones[name] = Bone(name, model.transform, Vector3.zero).transform;
            // Head has no bindpose, so its sphere is skipped.
            var bindposes = new Dictionary<string, Matrix4x4> { { "L_Hip", Matrix4x4.Scale(Vector3.one * 0.5f) }, { "Neck", Matrix4x4.identity } };
            Matrix4x4 toRenderer = Matrix4x4.Scale(Vector3.one * 0.01f);
            var chain = new DynamicChainDefinition
            {
                root = "Hair", damping = 0.6f, elasticity = 0.085f, stiffness = 0.04f, inert = 0.2f, radius = 2f,
                gravity = new Vector3(0f, -0.001f, 0f), colliders = new[] { "L_Hip", "Head" }
            };
            Transform root = Bone("Hair", model.transform, Vector3.zero).transform;

            // The spring comes back disabled, with the chain's settings copied over.
            var spring = (DynamicBone)DynamicBones.Add(model, root, chain, bones, bindposes, toRenderer);
            Assert.False(spring.enabled);
            Assert.Same(root, spring.m_Root);
            // The update rate is 60 whatever the chain says.
            Assert.Equal((60f, 0.6f, 0.085f, 0.04f, 0.2f), (spring.m_UpdateRate, spring.m_Damping, spring.m_Elasticity, spring.m_Stiffness, spring.m_Inert));
            // A radius of 2 in League units becomes 2 * 0.01 = 0.02.
            Assert.Equal(0.02f, spring.m_Radius, 6);
            Assert.Equal(-0.001f, spring.m_Gravity.y);
            // The three L_Hip spheres, placed through League scale and the bone's bindpose.
            Assert.Equal(3, spring.m_Colliders.Count);
            Assert.All(spring.m_Colliders, c => Assert.Same(bones["L_Hip"].gameObject, c.gameObject));
            // Centre and radius are scaled by 0.01 for League units and by 0.5 from L_Hip's
            // bindpose, giving 0.005.
            AssertNear(new Vector3(-11.5f, 82f, 10.2f) * 0.005f, spring.m_Colliders[0].m_Center);
            Assert.Equal(7.3f * 0.005f, spring.m_Colliders[0].m_Radius, 6);

            // A second chain on the same model reuses the spheres; another model gets its own.
            var second = (DynamicBone)DynamicBones.Add(model, root, new DynamicChainDefinition { colliders = new[] { "L_Hip", "Neck" } }, bones, bindposes, toRenderer);
            // L_Hip's three spheres plus the one for Neck.
            Assert.Equal(4, second.m_Colliders.Count);
            Assert.Equal(spring.m_Colliders, second.m_Colliders.Take(3));
            // L_Hip still carries only three colliders, so the second chain reused them instead of
            // adding more.
            Assert.Equal(3, bones["L_Hip"].GetComponents<DynamicBoneCollider>().Length);
            GameObject other = Root("OtherModel");
            Transform otherHip = Bone("L_Hip", other.transform, Vector3.zero).transform;
            var third = (DynamicBone)DynamicBones.Add(other, root, chain, new Dictionary<string, Transform> { { "L_Hip", otherHip } }, bindposes, toRenderer);
            // The other model gets new spheres on its own hip.
            Assert.All(third.m_Colliders, c => Assert.Same(otherHip.gameObject, c.gameObject));

            // Existing springs are found on inactive children too.
            GameObject hidden = Bone("Hidden", model.transform, Vector3.zero);
            hidden.AddComponent<DynamicBone>();
            hidden.SetActive(false);
            // The two springs added to this model plus the one on the inactive child.
            Assert.Equal(3, DynamicBones.Existing(model).Length);
        }

        private LeagueShadowSkeleton Driver(GameObject model, GameObject part, Behaviour spring, Behaviour baseSpring)
        {
            // Empty anchors and order leave only the spring switching to run.
            LeagueShadowSkeleton driver = model.AddComponent<LeagueShadowSkeleton>();
            driver.anchors = new Transform[0];
            driver.order = new int[0];
            driver.parts = new[] { part };
            // A null spring gives an empty dynamics array.
            driver.dynamics = spring ? new[] { spring } : new Behaviour[0];
            driver.baseDynamics = new[] { baseSpring };
            return driver;
        }

        [Fact]
        public void SpringsFollowPartVisibility()
        {
            GameObject model = Root("DriverModel");
            GameObject part = Bone("Part", model.transform, Vector3.zero);
            DynamicBone spring = model.AddComponent<DynamicBone>();
            spring.enabled = false;
            DynamicBone baseSpring = model.AddComponent<DynamicBone>();
            LeagueShadowSkeleton driver = Driver(model, part, spring, baseSpring);

            // With the part visible, its spring turns on and the base spring turns off.
            EngineLoop.RunFrame(0.02f);
            Assert.True(spring.enabled);
            Assert.False(baseSpring.enabled);

            part.SetActive(false);
            // Hiding the part swaps both states.
            EngineLoop.RunFrame(0.02f);
            Assert.False(spring.enabled);
            Assert.True(baseSpring.enabled);

            // Only changes are written, so a spring turned on elsewhere stays on.
            spring.enabled = true;
            // The part's visibility has not changed, so the driver does not rewrite the spring.
            EngineLoop.RunFrame(0.02f);
            Assert.True(spring.enabled);

            // A disabled driver stops its springs.
            part.SetActive(true);
            EngineLoop.RunFrame(0.02f);
            // Disabling the driver turns its springs off at once, without another frame.
            driver.enabled = false;
            Assert.False(spring.enabled);
        }

        [Fact]
        public void BaseSpringsStayOffWhileSiblingShowsParts()
        {
            GameObject model = Root("SiblingModel");
            GameObject shown = Bone("Shown", model.transform, Vector3.zero);
            GameObject hidden = Bone("Hidden", model.transform, Vector3.zero);
            hidden.SetActive(false);
            // Both drivers share one base spring.
            DynamicBone baseSpring = model.AddComponent<DynamicBone>();
            // The hidden skin's driver runs last, so it must see its visible sibling.
            Driver(model, shown, null, baseSpring);
            Driver(model, hidden, null, baseSpring);

            EngineLoop.RunFrame(0.02f);
            // The base spring stays off because the shown sibling is visible.
            Assert.False(baseSpring.enabled);

            shown.SetActive(false);
            EngineLoop.RunFrame(0.02f);
            // Once both parts are hidden, the base spring turns back on.
            Assert.True(baseSpring.enabled);
        }
    }
}
