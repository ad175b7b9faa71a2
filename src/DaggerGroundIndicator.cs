using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace KatarinaMod.Modules
{
    // Red ring drawn around the thrown dagger once it has settled: a bright outline with a dimmer disc
    // filling it, marking the dagger's pickup area. The outline is the filled disc's own rim, so the
    // two share one 96-segment loop and always mark the exact same boundary.
    //
    // The disc follows the terrain: it is sampled by raycasting straight down at every grid point,
    // ring by ring outward from the centre, each point taking the hit closest to the height of the
    // ring inside it. Points that miss, or whose hit is too steep a step (a wall rather than the
    // ground), are filled in from the nearest measured points on the same ring, and each ring is then
    // blurred around its circumference.
    internal class DaggerGroundIndicator : MonoBehaviour
    {
        // Outline and fill colours.
        private static readonly Color ringColor = new Color(0.95f, 0.12f, 0.18f, 0.9f);
        private static readonly Color fillColor = new Color(0.95f, 0.12f, 0.18f, 0.12f);
        // Lighter red for the progress ring; light enough to read on lit terrain.
        private static readonly Color progressColor = new Color(1f, 0.35f, 0.4f, 0.95f);
        private static Material sharedMaterial;

        private const int segments = 96;
        private const int fillRings = 8;
        // Metres. Lifts the ring and disc above the ground so they don't fight with it.
        private const float groundOffset = 0.12f;
        // Ring line width in metres.
        private const float ringWidth = 0.15f;
        // Seconds over which the ring, disc and progress ring fade in.
        private const float revealTime = 0.15f;
        private const float pulseSpeed = 4f;

        // How far the sample ray starts above, and reaches below, the expected height.
        private const float probeAbove = 4f;
        private const float probeDepth = 10f;
        // Largest height change per grid cell accepted from a sample; a sample further than this from
        // the ring inside it is discarded and filled in from its neighbours instead.
        private const float maxSlope = 1.6f;
        // Blur passes around each ring.
        private const int smoothingPasses = 2;

        private LineRenderer ring;
        private Mesh fillMesh;
        private Color[] fillColors;
        private Color[] fadedColors;
        private float age;
        private Vector3 center;
        private float radius;
        // Terrain height at the centre and at each ring/segment grid point, filled in by SampleTerrain.
        private float[] heights;
        // Optional ring showing a countdown, see AddProgressRing.
        private LineRenderer progress;
        private float previewDuration;
        private Vector3[] progressPoints;

        // Builds the indicator on the ground below the dagger.
        internal static GameObject Create(Vector3 daggerPosition, float radius)
        {
            if (!sharedMaterial)
            {
                sharedMaterial = CreateMaterial();
            }
            if (!sharedMaterial)
            {
                // Callers receive null here and must handle it.
                return null;
            }

            // Start the ray just above the dagger so the surface it rests on is found.
            Vector3 groundCenter = daggerPosition;
            if (Physics.Raycast(daggerPosition + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 15f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                groundCenter = hit.point;
            }
            GameObject instanceGameObject = new GameObject("KatarinaDaggerGroundIndicator");
            instanceGameObject.transform.position = groundCenter;
            instanceGameObject.AddComponent<DaggerGroundIndicator>().Build(groundCenter, radius);
            return instanceGameObject;
        }

        // Like Create, with an added progress ring that runs over the given duration.
        internal static GameObject CreatePreview(Vector3 landingPoint, float radius, float duration)
        {
            GameObject gameObject = Create(landingPoint, radius);
            if (!gameObject)
            {
                return null;
            }
            // Create has already built the disc; only the name and progress ring are added.
            gameObject.name = "KatarinaDaggerLandingPreview";
            gameObject.GetComponent<DaggerGroundIndicator>().AddProgressRing(duration);
            return gameObject;
        }

        // Borrows the default sprite shader, or the UI canvas shader as a fallback, for the ring and disc.
        private static Material CreateMaterial()
        {
            Shader shader = null;
            GameObject scratch = new GameObject("KatarinaShaderProbe");
            try
            {
                SpriteRenderer probe = scratch.AddComponent<SpriteRenderer>();
                if (probe.sharedMaterial)
                {
                    shader = probe.sharedMaterial.shader;
                }
            }
            finally
            {
                // The probe only supplies its default material's shader; it is destroyed even if
                // the lookup throws.
                UnityEngine.Object.Destroy(scratch);
            }

            if (!shader)
            {
                Material defaultCanvas = Canvas.GetDefaultCanvasMaterial();
                if (defaultCanvas)
                {
                    shader = defaultCanvas.shader;
                }
            }
            if (!shader)
            {
                Debug.LogWarning("KatarinaMod: no shader available for the dagger ground indicator; it will be skipped.");
                return null;
            }

            Material material = new Material(shader);
            material.name = "matKatarinaDaggerGroundIndicator";
            return material;
        }

        // Vertex index: the centre first, then each ring's segments in order, the same order the ring
        // LineRenderer's positions are laid out in.
        private static int Index(int ring, int segment)
        {
            // Valid only for ring ≥ 1; ring 0 is the single centre vertex at index 0. Example:
            // ring 8, segment 95 is 1 + 7 × 96 + 95 = 768, the last of 769 vertices.
            return 1 + (ring - 1) * segments + segment;
        }

        // Planar offset of a ring position from the centre; ring radius/8 is one grid cell.
        private Vector2 Offset(int ring, int segment)
        {
            float angle = segment * Mathf.PI * 2f / segments;
            // Example: radius 3 and ring 4 give 3 × 4 / 8 = 1.5 m from the centre.
            float distance = radius * ring / fillRings;
            return new Vector2(Mathf.Cos(angle) * distance, Mathf.Sin(angle) * distance);
        }

        // One vertex in world space: planar position plus the sampled terrain height, lifted off the
        // ground by groundOffset so it doesn't fight the terrain at the exact same plane.
        private Vector3 GridPoint(int ring, int segment)
        {
            if (ring == 0)
            {
                // The centre has one height at index 0 whatever the segment.
                return new Vector3(center.x, heights[0] + groundOffset, center.z);
            }
            Vector2 offset = Offset(ring, segment);
            return new Vector3(
                center.x + offset.x,
                heights[Index(ring, segment)] + groundOffset,
                center.z + offset.y);
        }

        // Raycasts straight down at the given planar position and returns the height of whichever hit
        // lies closest to expectedY. RaycastAll returns its hits in no particular order, so this picks
        // the hit nearest the expected height rather than trusting the ordering.
        private static bool SampleHeight(float x, float z, float expectedY, out float y)
        {
            // Left at expectedY when nothing is hit, and then found is false.
            y = expectedY;
            // The ray starts 4 m above the expected height and reaches 10 m below it, 14 m in all.
            RaycastHit[] hits = Physics.RaycastAll(
                new Vector3(x, expectedY + probeAbove, z), Vector3.down,
                probeAbove + probeDepth, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            bool found = false;
            float closestDistance = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                float distance = Mathf.Abs(hit.point.y - expectedY);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    y = hit.point.y;
                    found = true;
                }
            }
            return found;
        }

        // Samples the ground ring by ring outward from the centre, fills in the rejected samples from
        // their neighbours, then blurs each ring.
        private void SampleTerrain()
        {
            // One centre height plus 8 × 96 grid heights = 769, matching the mesh's vertex count.
            int heightCount = 1 + fillRings * segments;
            heights = new float[heightCount];
            bool[] known = new bool[heightCount];
            // The centre is the ground point found in Create and is neither re-sampled nor
            // blurred.
            heights[0] = center.y;
            known[0] = true;

            float cellDistance = radius / fillRings;
            // Example: radius 3 gives cells of 0.375 m and a 1.6 × 0.375 = 0.6 m height limit per
            // cell.
            float maxHeightDelta = maxSlope * cellDistance;

            for (int ring = 1; ring <= fillRings; ring++)
            {
                // Each point is sampled around the height of the ring inside it.
                for (int segment = 0; segment < segments; segment++)
                {
                    // Uses the unblurred heights of the ring inside, since blurring happens only
                    // after every ring is sampled.
                    float expectedY = ring == 1 ? heights[0] : heights[Index(ring - 1, segment)];
                    Vector2 offset = Offset(ring, segment);
                    if (SampleHeight(center.x + offset.x, center.z + offset.y, expectedY, out float y)
                        && Mathf.Abs(y - expectedY) <= maxHeightDelta)
                    {
                        heights[Index(ring, segment)] = y;
                        known[Index(ring, segment)] = true;
                        continue;
                    }
                    // A provisional height so the next ring still has a reference even if this
                    // point is never filled in below.
                    heights[Index(ring, segment)] = expectedY;
                }

                // A segment whose ray missed every loaded collider, or whose hit was too far off (a
                // wall rather than the ground), is re-estimated from its nearest measured neighbours
                // around the same ring, clamped to the same slope limit relative to the ring inside it.
                for (int segment = 0; segment < segments; segment++)
                {
                    int index = Index(ring, segment);
                    if (known[index])
                    {
                        continue;
                    }

                    int leftSample = -1;
                    int rightSample = -1;
                    int leftDistance = 0;
                    int rightDistance = 0;
                    // The search wraps around the ring, so with a single known point both sides
                    // find that same point.
                    for (int step = 1; step < segments && leftSample < 0; step++)
                    {
                        int candidate = Index(ring, (segment - step + segments) % segments);
                        if (known[candidate])
                        {
                            leftSample = candidate;
                            leftDistance = step;
                        }
                    }
                    for (int step = 1; step < segments && rightSample < 0; step++)
                    {
                        int candidate = Index(ring, (segment + step) % segments);
                        if (known[candidate])
                        {
                            rightSample = candidate;
                            rightDistance = step;
                        }
                    }
                    // Only when nothing on the ring was measured; the provisional heights from the
                    // ring inside then stand.
                    if (leftSample < 0 || rightSample < 0)
                    {
                        continue;
                    }

                    // Weights by distance: 1 step left of a known point and 3 steps right of
                    // another gives blend 0.25, so the left height counts 75%.
                    float blend = (float)leftDistance / (leftDistance + rightDistance);
                    float interpolated = Mathf.Lerp(heights[leftSample], heights[rightSample], blend);
                    float previousY = ring == 1 ? heights[0] : heights[Index(ring - 1, segment)];
                    // Clamping keeps an interpolated point from stepping further than a measured
                    // one could from the ring inside.
                    heights[index] = Mathf.Clamp(interpolated, previousY - maxHeightDelta, previousY + maxHeightDelta);
                }
            }

            // Blur each ring around its circumference.
            float[] blurred = new float[segments];
            for (int pass = 0; pass < smoothingPasses; pass++)
            {
                for (int ring = 1; ring <= fillRings; ring++)
                {
                    for (int segment = 0; segment < segments; segment++)
                    {
                        float left = heights[Index(ring, (segment - 1 + segments) % segments)];
                        float middle = heights[Index(ring, segment)];
                        float right = heights[Index(ring, (segment + 1) % segments)];
                        blurred[segment] = 0.25f * left + 0.5f * middle + 0.25f * right;
                    }
                    for (int segment = 0; segment < segments; segment++)
                    {
                        heights[Index(ring, segment)] = blurred[segment];
                    }
                }
            }
        }

        // The outline is the disc's outermost grid ring, so it marks the filled disc's exact boundary.
        private void Build(Vector3 center, float radius)
        {
            this.center = center;
            this.radius = radius;

            SampleTerrain();
            Vector3[] linePoints = new Vector3[segments];
            for (int segment = 0; segment < segments; segment++)
            {
                linePoints[segment] = GridPoint(fillRings, segment);
            }

            ring = gameObject.AddComponent<LineRenderer>();
            ring.sharedMaterial = sharedMaterial;
            ring.useWorldSpace = true;
            // loop closes segment 95 back to segment 0 without a duplicate point.
            ring.loop = true;
            ring.positionCount = segments;
            ring.SetPositions(linePoints);
            ring.widthMultiplier = ringWidth;
            ring.numCornerVertices = 2;
            // View alignment keeps the line facing the camera, so it stays visible from low
            // angles.
            ring.alignment = LineAlignment.View;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            ring.startColor = ring.endColor = ringColor;

            // The disc's vertices are in world space, so its object sits at the world origin.
            GameObject filled = new GameObject("Fill");
            filled.transform.SetParent(gameObject.transform, false);
            // Parenting keeps the local offset, which would shift the world-space vertices by the
            // parent's position, so the world position is reset after parenting.
            filled.transform.position = Vector3.zero;
            filled.transform.rotation = Quaternion.identity;

            int vertexCount = 1 + fillRings * segments;
            Vector3[] vertices = new Vector3[vertexCount];
            fillColors = new Color[vertexCount];
            fadedColors = new Color[vertexCount];
            vertices[0] = GridPoint(0, 0);
            // The centre gets half the fill alpha (0.06); rings brighten linearly to the full 0.12
            // at the rim.
            fillColors[0] = fillColor * new Color(1f, 1f, 1f, 0.5f);
            for (int ring = 1; ring <= fillRings; ring++)
            {
                float shade = (float)ring / fillRings;
                Color color = Color.Lerp(fillColors[0], fillColor, shade);
                for (int segment = 0; segment < segments; segment++)
                {
                    int index = Index(ring, segment);
                    vertices[index] = GridPoint(ring, segment);
                    fillColors[index] = color;
                }
            }

            // Fan around the centre for the innermost ring, then a quad strip between each pair of
            // adjacent rings.
            int[] triangles = new int[(segments + (fillRings - 1) * segments * 2) * 3];
            int next = 0;
            for (int segment = 0; segment < segments; segment++)
            {
                // Centre, next, current runs clockwise seen from above, which Unity treats as the
                // front face, so the disc faces up.
                triangles[next++] = 0;
                triangles[next++] = Index(1, (segment + 1) % segments);
                triangles[next++] = Index(1, segment);
            }
            for (int ring = 1; ring < fillRings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = Index(ring, segment);
                    int b = Index(ring, (segment + 1) % segments);
                    int c = Index(ring + 1, segment);
                    int d = Index(ring + 1, (segment + 1) % segments);

                    // Each cell between two rings is split along a–d into two triangles with the
                    // same clockwise winding as the fan.
                    triangles[next++] = a;
                    triangles[next++] = b;
                    triangles[next++] = d;
                    triangles[next++] = a;
                    triangles[next++] = d;
                    triangles[next++] = c;
                }
            }

            fillMesh = new Mesh { vertices = vertices, triangles = triangles, colors = fillColors };
            fillMesh.RecalculateBounds();
            filled.AddComponent<MeshFilter>().sharedMesh = fillMesh;

            MeshRenderer filledRenderer = filled.AddComponent<MeshRenderer>();
            filledRenderer.sharedMaterial = sharedMaterial;
            filledRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            filledRenderer.receiveShadows = false;
        }

        // Interpolates the terrain height between two integer grid rings, since the progress ring's
        // radius is not an integer number of grid cells. Clamping the ring position means a radius
        // past the disc's own outermost ring reuses its height rather than extrapolating past the
        // filled area.
        private float HeightAt(float ringPosition, int segment)
        {
            // Example: position 2.5 blends rings 2 and 3 equally; anything at or past 8 uses ring
            // 8's height alone.
            ringPosition = Mathf.Clamp(ringPosition, 0f, fillRings);
            int inner = Mathf.FloorToInt(ringPosition);
            int outer = Mathf.Min(inner + 1, fillRings);
            float blend = ringPosition - inner;
            float innerY = inner == 0 ? heights[0] : heights[Index(inner, segment)];
            float outerY = outer == 0 ? heights[0] : heights[Index(outer, segment)];
            return Mathf.Lerp(innerY, outerY, blend);
        }

        // One bright ring over the same area, growing from the centre to the full radius over duration,
        // so the player can read how long is left. A thicker line than the outline, on its own
        // GameObject.
        private void AddProgressRing(float duration)
        {
            // The lower bound keeps the division in UpdateProgress away from zero and from a
            // negative duration.
            previewDuration = Mathf.Max(0.05f, duration);
            // The ring has its own child object because a GameObject can hold only one
            // LineRenderer, and the outline already uses the root's.
            GameObject progress = new GameObject("Progress");
            progress.transform.SetParent(gameObject.transform, false);
            this.progress = progress.AddComponent<LineRenderer>();
            this.progress.sharedMaterial = sharedMaterial;
            this.progress.useWorldSpace = true;
            this.progress.loop = true;
            this.progress.positionCount = segments;
            this.progress.widthMultiplier = ringWidth * 1.3f;
            this.progress.numCornerVertices = 2;
            this.progress.alignment = LineAlignment.View;
            this.progress.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            this.progress.receiveShadows = false;
            this.progress.startColor = this.progress.endColor = progressColor;
            progressPoints = new Vector3[segments];
            UpdateProgress();
        }

        private void UpdateProgress()
        {
            // Reaches 1 at previewDuration and holds there, so the ring then stays on the rim.
            float fraction = Mathf.Clamp01(age / previewDuration);
            // Eased rather than linear, so the ring starts and finishes slowly.
            float eased = Mathf.SmoothStep(0f, 1f, fraction);
            float currentRadius = radius * eased;
            // The ring's fractional grid position; HeightAt interpolates between the grid's own rings.
            float ringPosition = eased * fillRings;

            for (int segment = 0; segment < segments; segment++)
            {
                float angle = segment * Mathf.PI * 2f / segments;
                // The progress ring sits at 1.5 × groundOffset (0.18 m), above the outline and
                // disc, so it doesn't fight them.
                float y = HeightAt(ringPosition, segment) + groundOffset * 1.5f;
                progressPoints[segment] = new Vector3(
                    center.x + Mathf.Cos(angle) * currentRadius,
                    y,
                    center.z + Mathf.Sin(angle) * currentRadius);
            }
            progress.SetPositions(progressPoints);

            Color color = progressColor;
            // Fades in over the first 0.15 s, the same reveal the outline and disc use.
            color.a *= Mathf.Clamp01(age / revealTime);
            progress.startColor = progress.endColor = color;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float reveal = Mathf.Clamp01(age / revealTime);
            // Alpha factor swings between 0.5 and 1.0 with a period of 2π/4, about 1.57 s.
            float pulse = 0.75f + 0.25f * Mathf.Sin(age * pulseSpeed);
            Color faded = ringColor;
            faded.a *= reveal * pulse;
            ring.startColor = ring.endColor = faded;
            if (fillMesh != null)
            {
                for (int i = 0; i < fadedColors.Length; i++)
                {
                    // Copied from the base colours every frame so the fade doesn't compound from
                    // frame to frame.
                    fadedColors[i] = fillColors[i];
                    fadedColors[i].a *= reveal * pulse;
                }
                // The whole array is assigned each frame; changing fadedColors alone would not
                // update the mesh.
                fillMesh.colors = fadedColors;
            }
            if (progress)
            {
                UpdateProgress();
            }
        }

        private void OnDestroy()
        {
            if (fillMesh != null)
            {
                // A mesh created at runtime is not freed with its GameObject. The shared material
                // is kept for later indicators.
                UnityEngine.Object.Destroy(fillMesh);
            }
        }
    }
}
