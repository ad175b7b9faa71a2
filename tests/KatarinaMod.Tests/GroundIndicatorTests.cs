using System;
using System.Collections.Generic;
using KatarinaMod.Modules;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;
using Object = UnityEngine.Object;

namespace KatarinaMod.Tests
{
    public class GroundIndicatorTests : IDisposable
    {
        // Radius 3 gives grid cells of 0.375 m and a 0.6 m height limit per cell; the outer ring's
        // segment 0 sits at (3, 0) and is vertex 1 + 7 * 96 = 673 of the disc.
        private const float Radius = 3f, Lift = 0.12f;
        private const int OuterSegment0 = 673;
        private readonly List<GameObject> created = new List<GameObject>();

        public void Dispose()
        {
            foreach (GameObject go in created) if (go) Object.DestroyImmediate(go);
        }

        private void Box(float xMin, float xMax, float zMin, float zMax, float top)
        {
            created.Add(Ground(xMin, xMax, zMin, zMax, top));
        }

        private GameObject Indicator(GameObject go)
        {
            created.Add(go);
            return go;
        }

        private static Vector3[] Disc(GameObject indicator)
        {
            return indicator.transform.Find("Fill").GetComponent<MeshFilter>().sharedMesh.vertices;
        }

        private static Vector3[] Line(LineRenderer line)
        {
            var points = new Vector3[line.positionCount];
            line.GetPositions(points);
            return points;
        }

        [Fact]
        public void FlatGroundDiscAndOutlineSitOnGround()
        {
            Box(-5f, 5f, -5f, 5f, 0f);
            GameObject indicator = Indicator(DaggerGroundIndicator.Create(new Vector3(1f, 0.4f, 1f), Radius));

            // The centre is dropped onto the ground under the dagger.
            AssertNear(new Vector3(1f, 0f, 1f), indicator.transform.position);
            Vector3[] disc = Disc(indicator);
            Assert.Equal(769, disc.Length);
            Assert.All(disc, v => Assert.Equal(Lift, v.y, 4));
            AssertNear(new Vector3(4f, Lift, 1f), disc[OuterSegment0]);
            // The outline is the disc's outer ring.
            Vector3[] outline = Line(indicator.GetComponent<LineRenderer>());
            Assert.Equal(96, outline.Length);
            AssertNear(disc[OuterSegment0], outline[0]);
            AssertNear(disc[768], outline[95]);
        }

        // Ground at 0 inside x = 2.8 and a 0.3 ledge beyond it; a 0.2 m slot along z = 0 in the
        // ledge holds nothing, or a 2 m pillar (too steep a step). With the pit, the ring inside
        // under the slot is at -0.5, which caps the filled point at -0.5 + 0.6.
        [Theory]
        [InlineData(false, false, 0.3f)]
        [InlineData(true, false, 0.3f)]
        [InlineData(false, true, 0.225f)]
        public void RejectedSamplesAreFilledFromTheRingThenBlurred(bool pillar, bool pit, float expected)
        {
            Box(-5f, 2.5f, -5f, 5f, 0f);
            Box(2.5f, 2.8f, 0.05f, 5f, 0f);
            Box(2.5f, 2.8f, -5f, -0.05f, 0f);
            Box(2.5f, 2.8f, -0.05f, 0.05f, pit ? -0.5f : 0f);
            Box(2.8f, 5f, 0.1f, 5f, 0.3f);
            Box(2.8f, 5f, -5f, -0.1f, 0.3f);
            if (pillar) Box(2.8f, 5f, -0.1f, 0.1f, 2f);

            GameObject indicator = Indicator(DaggerGroundIndicator.Create(new Vector3(0f, 0.5f, 0f), Radius));

            // Filled at 0.3; with the pit clamped to 0.1, which two blur passes bring to 0.225.
            Assert.Equal(expected + Lift, Disc(indicator)[OuterSegment0].y, 3);
        }

        [Fact]
        public void FilledPointsLeanTowardTheNearerMeasuredPoint()
        {
            // Segments 0 to 2 of the outer ring miss; segment 95 reads 0.1 and segment 3 reads 0.3,
            // so segment 0 is filled a quarter of the way: 0.15, and 0.153 after the blur.
            Box(-5f, 2.8f, -5f, 5f, 0f);
            Box(2.8f, 5f, -5f, -0.1f, 0.1f);
            Box(2.8f, 5f, 0.45f, 5f, 0.3f);
            GameObject indicator = Indicator(DaggerGroundIndicator.Create(new Vector3(0f, 0.5f, 0f), Radius));

            Assert.Equal(0.153125f + Lift, Disc(indicator)[OuterSegment0].y, 4);
        }

        [Fact]
        public void RingsAreBlurredAroundTwice()
        {
            // A lone raised sample at the outer ring's segment 0 spreads 6/16, 4/16, 1/16.
            Box(-5f, 2.9f, -5f, 5f, 0f);
            Box(2.9f, 5f, 0.05f, 5f, 0f);
            Box(2.9f, 5f, -5f, -0.05f, 0f);
            Box(2.9f, 5f, -0.05f, 0.05f, 0.32f);
            GameObject indicator = Indicator(DaggerGroundIndicator.Create(new Vector3(0f, 0.5f, 0f), Radius));

            Vector3[] disc = Disc(indicator);
            Assert.Equal(0.12f + Lift, disc[OuterSegment0].y, 4);
            Assert.Equal(0.08f + Lift, disc[OuterSegment0 + 1].y, 4);
            Assert.Equal(0.02f + Lift, disc[OuterSegment0 + 2].y, 4);
            Assert.Equal(0.08f + Lift, disc[768].y, 4);
            Assert.Equal(Lift, disc[OuterSegment0 + 3].y, 4);
        }

        [Fact]
        public void PreviewRingGrowsToTheRimOverItsDuration()
        {
            // The outer part of the disc (x > 2) is raised by 0.3.
            Box(-5f, 2f, -5f, 5f, 0f);
            Box(2f, 5f, -5f, 5f, 0.3f);
            GameObject preview = Indicator(DaggerGroundIndicator.CreatePreview(new Vector3(0f, 0.5f, 0f), Radius, 1f));
            LineRenderer progress = preview.transform.Find("Progress").GetComponent<LineRenderer>();
            Assert.Equal("KatarinaDaggerLandingPreview", preview.name);

            // At the start the ring is a point on the centre, 1.5 lifts up, and invisible.
            AssertNear(new Vector3(0f, 0.18f, 0f), Line(progress)[0]);
            Assert.Equal(0f, progress.startColor.a);

            // Half way the eased ring is at half the radius, on ring 4's height.
            EngineLoop.RunFrame(0.5f);
            AssertNear(new Vector3(1.5f, 0.18f, 0f), Line(progress)[0], 1e-3f);

            // Past the duration it stays on the rim, on the outer ring's height.
            EngineLoop.RunFrame(0.75f);
            AssertNear(new Vector3(3f, 0.48f, 0f), Line(progress)[0], 1e-3f);
            Assert.Equal(0.95f, progress.startColor.a, 3);

            // A negative duration is floored to 0.05 s, so the ring still reaches the rim.
            GameObject instant = Indicator(DaggerGroundIndicator.CreatePreview(new Vector3(0f, 0.5f, 0f), Radius, -1f));
            EngineLoop.RunFrame(0.1f);
            AssertNear(new Vector3(3f, 0.48f, 0f), Line(instant.transform.Find("Progress").GetComponent<LineRenderer>())[0], 1e-3f);
        }
    }
}
