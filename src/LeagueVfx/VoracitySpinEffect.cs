/*
 * Plays a short pickup effect around a character body, made of five mesh children: a dark disc
 * whose UVs spin, a brief flash ring, two ring bands that swap through eroded materials, and a
 * spinning quad that rides with the body. CreatePrefab registers the prefab, and Spawn sends
 * effect data carrying a radius and the body reference. On an instance's first Update,
 * EnsureAssets builds the textures and materials shared by all instances, then Begin builds this
 * instance's meshes and elements. Each later frame, Update re-centers the transform on the body,
 * and Tick drives each element's visibility, material frame, color and spin from the shared age.
 * Cleanup destroys what the instance created when it is disabled or destroyed.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueVfx
{
    // Katarina's own pickup effect: a spinning blur over the chest, a dark spinning disc below it and a
    // knife-edge ring around it that erodes away. The ring's size follows the effect data's scale.
    internal class VoracitySpinEffect : MonoBehaviour
    {
        /// <summary>
        /// Set by CreatePrefab; Spawn does nothing while it is null.
        /// </summary>
        internal static GameObject prefab;

        /// <summary>
        /// World sizes are divided by this to give t, e.g. the default radius 15 gives t = 15 / 340
        /// ≈ 0.0441, and the ring and disc constants below are multiplied by t.
        /// </summary>
        private const float LeagueDaggerRadius = 340f;

        private const float ChestOffset = 0f;
        private const float DefaultRadius = 15f; // a sensible world radius when the spawn scale isn't set

        private const float SpinHalfSize = 2.8f;     // the spinning dagger blur's world half size
        private const float SpinBrightness = 2.4f;
        /// <summary>
        /// Doubled by DurationScale in Begin, so the disc and flash ring appear 0.1 s after start.
        /// </summary>
        private const float GroundDelay = 0.05f;
        private const float SpinBlackGamma = 0.45f;
        /// <summary>
        /// Multiplies the disc's evaluated alpha before the clamp to 0..1, so a key alpha of 0.5
        /// already reaches full opacity.
        /// </summary>
        private const float SpinBlackAlpha = 3f;
        private const float RingBrightness = 1.8f;
        /// <summary>
        /// Tick computes frame = u * 1.8, so the eroding rings pass their last frame near u ≈ 0.556
        /// and are hidden from then on; with a 1.2 s life that is about 0.67 s after they start.
        /// </summary>
        private const float RingErosionSpeed = 1.8f;
        /// <summary>
        /// Applied once in Begin to every element's start and life, so the timings written there
        /// play at twice their length.
        /// </summary>
        private const float DurationScale = 2f;

        /// <summary>
        /// Band radii in the same units as LeagueDaggerRadius; at the default radius they scale to
        /// about 15.50 and 12.80 world units.
        /// </summary>
        private const float RingOuter = 351.3595f;
        private const float RingInner = 290.0875f;
        /// <summary>
        /// Each ring circle gets 97 vertices, because the first position is repeated at the end so
        /// U can reach exactly 1.
        /// </summary>
        private const int RingSegments = 96;
        /// <summary>
        /// The disc has 1 + 12 * 40 = 481 vertices.
        /// </summary>
        private const int DiscRings = 12;
        private const int DiscSegments = 40;
        private const int ErosionFrames = 10;
        private const float ErosionSoftness = 0.3f;

        /// <summary>
        /// Static, so the assets are built at most once for all instances, and a failure is
        /// remembered so later instances skip drawing instead of retrying.
        /// </summary>
        private static bool assetsBuilt;
        private static bool assetsFailed;
        private static Mesh quadMesh;
        private static Material spinMaterial;
        private static Material spinBlackMaterial;
        private static Material ringFlashMaterial;
        private static Material[] ringRedMaterials;
        private static Material[] ringGlowMaterials;
        /// <summary>
        /// elements holds this instance's animated parts in creation order; spawned holds every
        /// GameObject and mesh this instance made, which Cleanup destroys. The static materials and
        /// quad are never added to it.
        /// </summary>
        private readonly List<Element> elements = new List<Element>();
        private readonly List<UnityEngine.Object> spawned = new List<UnityEngine.Object>();

        private EffectComponent effectComponent;
        private CharacterBody body;
        private bool started;
        /// <summary>
        /// Seconds since the first Update; each element's start and life are measured against it.
        /// </summary>
        private float age;

        /// <summary>
        /// The EffectComponent is told not to scale, parent or position the instance, since Update
        /// places it from the body. DestroyOnTimer ends each instance after 2.2 s, which outlasts
        /// the longest scaled element window of 0.12 + 1.2 s.
        /// </summary>
        internal static void CreatePrefab()
        {
            GameObject template = new GameObject("KatarinaVoracitySpinEffect");
            prefab = PrefabAPI.InstantiateClone(template, "KatarinaVoracitySpinEffect", false);
            UnityEngine.Object.Destroy(template);

            prefab.AddComponent<VoracitySpinEffect>();
            EffectComponent effect = prefab.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = false;
            effect.effectIndex = EffectIndex.Invalid;
            effect.soundName = "";

            VFXAttributes attributes = prefab.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.Low;

            DestroyOnTimer timer = prefab.AddComponent<DestroyOnTimer>();
            timer.duration = 2.2f;

            Assets.AddNewEffectDef(prefab);
        }

        /// <summary>
        /// radius travels as EffectData.scale, which Begin and BuildRing read as the world ring
        /// radius; zero or a negative value falls back to DefaultRadius there. The body's object is
        /// sent as a networked reference so the receiving side can resolve the same body, and the
        /// true argument asks EffectManager to transmit the effect.
        /// </summary>
        internal static void Spawn(CharacterBody body, float radius)
        {
            if (!prefab || !body) return;
            EffectData data = new EffectData
            {
                origin = body.footPosition,
                rotation = Quaternion.identity,
                scale = radius
            };
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(prefab, data, true);
        }

        /// <summary>
        /// Caches the component whose effectData Begin and BuildRing read.
        /// </summary>
        private void Awake() => effectComponent = GetComponent<EffectComponent>();

        /// <summary>
        /// Resetting here makes a re-enabled instance build itself again on its next Update and
        /// replay from age zero.
        /// </summary>
        private void OnEnable()
        {
            started = false;
            age = 0f;
        }

        private void OnDisable() => Cleanup();

        private void OnDestroy() => Cleanup();

        private void Update()
        {
            // started is set before the asset check, so when EnsureAssets fails, elements stay
            // empty and later frames only advance age until the timer destroys the object.
            if (!started)
            {
                started = true;
                if (!EnsureAssets()) return;
                Begin();
            }

            // body is only assigned in Begin; if the reference did not resolve, the transform
            // keeps the position Begin gave it.
            if (body)
            {
                // The transform tracks the body's core each frame. The spin is re-placed from it
                // while the rings and disc, its children, are moved back by the same shift so they
                // stay where they were created.
                Vector3 shift = ChestPoint(body) - transform.position;
                transform.position += shift;
                for (int i = 0; i < elements.Count; i++)
                {
                    if (!elements[i].followsBody) elements[i].gameObject.transform.position -= shift;
                }
            }

            // age advances before the ticks, so the first frame's ticks already see age =
            // deltaTime.
            float deltaTime = Time.deltaTime;
            age += deltaTime;
            for (int i = 0; i < elements.Count; i++)
            {
                Tick(elements[i], deltaTime);
            }
        }

        /// <summary>
        /// Calls Cleanup first so a second Begin on the same instance does not leave the earlier
        /// children behind. The order of the Add calls below fixes the order of elements, which is
        /// the order Tick runs them.
        /// </summary>
        private void Begin()
        {
            Cleanup();

            float radius = DefaultRadius;
            EffectData data = effectComponent ? effectComponent.effectData : null;
            if (data != null)
            {
                if (data.scale > 0f) radius = data.scale;
                GameObject attachment = data.ResolveNetworkedObjectReference();
                body = attachment ? attachment.GetComponent<CharacterBody>() : null;
            }

            // With radius 15, t ≈ 0.0441 and the disc half size is 370 * t ≈ 16.3 world units.
            float t = radius / LeagueDaggerRadius;
            Vector3 position = transform.position;
            // Without a body, the effect is lifted 1.2 units above its spawn point, which Spawn
            // sets to the foot position.
            Vector3 chest = body ? ChestPoint(body) : position + Vector3.up * 1.2f;
            transform.position = chest;

            // The black spin is a flat disc whose UVs rotate around its own center.
            float discHalfSize = 370f * t;
            // The disc is built out to exactly discHalfSize, so UpdateDiscUV maps its rim onto the
            // texture's 0..1 edges.
            Vector3[] discLocal = BuildDisc(discHalfSize, out int[] discTriangles);
            Element spinBlack = AddDisc("Spin_Black", spinBlackMaterial, chest, discLocal, discTriangles, discHalfSize);
            spinBlack.start = GroundDelay;
            spinBlack.life = Random.Range(0.24f, 0.3f);
            spinBlack.alpha = SpinBlackAlpha;
            // Keys are in u, the 0..1 fraction of the element's life, matched index by index with
            // colors and passed together to Evaluate in Tick.
            spinBlack.colorTimes = new float[] { 0f, 0.2f, 0.5f, 1f };
            spinBlack.colors = new Color[]             {
                new Color(0.764706f, 0.019608f, 0.019608f, 0f),
                new Color(0.580392f, 0.101961f, 0.101961f, 1f),
                new Color(0.333333f, 0.011765f, 0.011765f, 1f),
                new Color(0.031373f, 0f, 0f, 0f),
            };
            // Degrees per second added to angle in Tick; 660 turns the disc's UVs almost twice a
            // second.
            spinBlack.spinSpeed = 660f;
            spinBlack.angle = Random.Range(0f, 360f);

            // One ring mesh is shared by the three ring elements and is listed once in spawned.
            Mesh ringMesh = BuildRing();

            Element ringFlash = AddMesh("Knife_Edge_OG", ringFlashMaterial, chest, ringMesh);
            ringFlash.start = GroundDelay;
            // After doubling, the flash shows from 0.1 s for only 0.12 to 0.2 s.
            ringFlash.life = Random.Range(0.06f, 0.1f);
            ringFlash.colorTimes = new float[] { 0f, 0.7f, 1f };
            ringFlash.colors = new Color[]            {
                new Color(1f, 0.937255f, 0.917647f, 1f),
                new Color(1f, 0.25098f, 0.117647f, 1f),
                new Color(0.584314f, 0.019608f, 0.019608f, 0f),
            };

            Element ringRed = AddMesh("Knife_Edge_Fade_Red", ringRedMaterials[0], chest, ringMesh);
            // Tick replaces sharedMaterial from these frames each tick, so the material passed to
            // AddMesh only matters until the first alive tick.
            ringRed.frames = ringRedMaterials;
            ringRed.frameSpeed = RingErosionSpeed;
            // Doubled to 0.12 s, just after the flash appears at 0.1 s; life becomes 1.2 s, though
            // erosion hides the ring earlier.
            ringRed.start = 0.06f;
            ringRed.life = 0.6f;
            ringRed.colorTimes = new float[] { 0f, 1f };
            ringRed.colors = new Color[]            {
                new Color(0.819608f, 0f, 0f, 1f),
                new Color(0.101961f, 0.007843f, 0.003922f, 1f),
            };

            Element ringGlow = AddMesh("Knife_Edge_Fade", ringGlowMaterials[0], chest, ringMesh);
            ringGlow.frames = ringGlowMaterials;
            ringGlow.frameSpeed = RingErosionSpeed;
            // Multiplies only RGB in Tick, so the first glow key becomes roughly 1.8, 1.48, 1.32,
            // above 1 while alpha stays 1.
            ringGlow.brightness = RingBrightness;
            ringGlow.start = 0.06f;
            ringGlow.life = 0.6f;
            ringGlow.colorTimes = new float[] { 0f, 0.1f, 0.4f };
            ringGlow.colors = new Color[]            {
                new Color(1f, 0.823529f, 0.733333f, 1f),
                new Color(0.639216f, 0f, 0f, 1f),
                new Color(0.666667f, 0.027451f, 0.356863f, 1f),
            };

            // Uses the shared static quad and keeps start at 0, so it is the only element visible
            // on the first tick.
            Element spin = AddMesh("Spin", spinMaterial, chest, quadMesh);
            spin.life = Random.Range(0.24f, 0.3f);
            spin.colorTimes = new float[] { 0f, 0.5f, 1f };
            spin.colors = new Color[]            {
                new Color(0.619608f, 1f, 0.92549f, 0f),
                new Color(0.960784f, 1f, 0.905882f, 1f),
                new Color(1f, 0f, 0f, 0f),
            };
            spin.brightness = SpinBrightness;
            spin.spinSpeed = 1100f;
            spin.angle = Random.Range(0f, 360f);
            // Update leaves followsBody elements where the transform moves them, and Tick places
            // them again after each spin step.
            spin.followsBody = true;
            // The quad's full width is twice SpinHalfSize, 5.6 units.
            spin.gameObject.transform.localScale = Vector3.one * (SpinHalfSize * 2f);
            PlaceOnBody(spin);

            // Runs after every element is set up, so all the literal timings above are doubled,
            // e.g. ring life 0.6 becomes 1.2 s.
            for (int i = 0; i < elements.Count; i++)
            {
                elements[i].start *= DurationScale;
                elements[i].life *= DurationScale;
            }

            // A zero-delta tick sets visibility, material and color before the first render
            // without advancing spin; with age still 0, elements with a later start stay hidden.
            for (int i = 0; i < elements.Count; i++)
            {
                Tick(elements[i], 0f);
            }
        }

        /// <summary>
        /// u = (age - start) / life. Example for the red ring with start 0.12 and life 1.2: at age
        /// 0.72, u = 0.5, frame = 0.9, and the index is (int)(0.9 * 10) = 9, the last frame; at age
        /// 0.8, u ≈ 0.567, frame ≈ 1.02, and the ring is hidden.
        /// </summary>
        private void Tick(Element element, float deltaTime)
        {
            // The child may already have been destroyed by Cleanup or with its parent.
            if (!element.gameObject) return;

            float u = (age - element.start) / element.life;
            bool alive = u >= 0f && u < 1f;
            // The enabled flag is written only when it changes.
            if (element.renderer.enabled != alive)
            {
                element.renderer.enabled = alive;
            }

            // Elements outside their window neither spin nor update color.
            if (!alive) return;

            element.angle += element.spinSpeed * deltaTime;

            if (element.frames != null)
            {
                float frame = u * element.frameSpeed;
                if (frame >= 1f)
                {
                    element.renderer.enabled = false;
                    return;
                }

                // The clamp keeps the index inside the frames array.
                int frameIndex = Mathf.Clamp((int)(frame * element.frames.Length), 0, element.frames.Length - 1);
                element.renderer.sharedMaterial = element.frames[frameIndex];
            }

            Color color = LeagueVfxAssets.Evaluate(u, element.colorTimes, element.colors);
            color.r *= element.brightness;
            color.g *= element.brightness;
            color.b *= element.brightness;
            // Alpha is scaled by the element's own multiplier and clamped, while RGB may exceed 1
            // through brightness.
            color.a = Mathf.Clamp01(color.a * element.alpha);
            // Color goes through the element's own MaterialPropertyBlock rather than by editing
            // the shared materials.
            LeagueVfxAssets.SetColor(element.renderer, element.block, color);

            if (element.discMesh)
            {
                // With no scale keys, the UV extent stays at the disc's built halfSize.
                float scaleAmount = element.scales != null ? LeagueVfxAssets.Evaluate(u, element.scaleTimes, element.scales) : 1f;
                UpdateDiscUV(element, element.halfSize * scaleAmount);
            }

            if (element.followsBody) PlaceOnBody(element);
        }

        private void PlaceOnBody(Element element)
        {
            // The small 0.01 lift sits the spin just above the transform's point; rotation is tilt
            // followed by a yaw of the element's angle.
            element.gameObject.transform.position = transform.position + Vector3.up * 0.01f;
            element.gameObject.transform.rotation = element.tilt * Quaternion.Euler(0f, element.angle, 0f);
        }

        private static Vector3 ChestPoint(CharacterBody body) => body.corePosition + Vector3.up * ChestOffset;

        // A plain mesh child, hidden until its element's start time.
        private Element AddMesh(string name, Material material, Vector3 position, Mesh mesh)
        {
            GameObject part = new GameObject(name);
            // The child is parented without keeping world position, then given an explicit world
            // position and rotation.
            part.transform.SetParent(transform, false);
            part.transform.position = position;
            part.transform.rotation = Quaternion.identity;

            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Hidden until Tick finds the element inside its time window.
            renderer.enabled = false;
            // Only the GameObject is recorded here; the mesh passed in is recorded by whoever
            // built it, or is the shared quad.
            spawned.Add(part);

            Element element = new Element
            {
                gameObject = part,
                renderer = renderer,
                life = 1f
            };
            elements.Add(element);
            return element;
        }

        // One flat disc whose UV0 is rotated with the spin angle every frame.
        private Element AddDisc(string name, Material material, Vector3 center, Vector3[] local, int[] triangles, float halfSize)
        {
            Mesh mesh = new Mesh
            {
                name = "KatarinaVfx" + name
            };
            // Marked dynamic because UpdateDiscUV rewrites the UVs every alive tick.
            mesh.MarkDynamic();
            mesh.vertices = local;
            Color32[] colors = new Color32[local.Length];
            Vector3[] normals = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                colors[i] = new Color32(255, 255, 255, 255);
                normals[i] = Vector3.up;
            }
            mesh.colors32 = colors;
            mesh.normals = normals;
            // Placeholder UVs until the first alive tick writes real ones.
            mesh.uv = new Vector2[local.Length];
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            spawned.Add(mesh);

            Element element = AddMesh(name, material, center, mesh);
            element.discMesh = mesh;
            element.discLocal = local;
            // A per-element buffer that is reused each tick instead of allocating a new array.
            element.discUV = new Vector2[local.Length];
            element.halfSize = halfSize;
            return element;
        }

        private static void UpdateDiscUV(Element element, float halfSize)
        {
            Vector2[] uv = element.discUV;
            Vector3[] local = element.discLocal;

            // A near-zero half size would make the scale huge, so every UV is instead pushed to
            // -1, outside the 0..1 texture range.
            if (halfSize < 0.001f)
            {
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(-1f, -1f);
            }
            else
            {
                float angle = element.angle * Mathf.Deg2Rad;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                // Rotates each vertex's x and z by the spin angle and maps the radius onto 0.5 of
                // UV; with half size 16.3 and angle 0, a vertex at x = 16.3, z = 0 gets UV (1,
                // 0.5).
                float scale = 0.5f / halfSize;
                for (int i = 0; i < uv.Length; i++)
                {
                    float x = local[i].x;
                    float z = local[i].z;
                    uv[i] = new Vector2(0.5f + (cos * x - sin * z) * scale, 0.5f + (sin * x + cos * z) * scale);
                }
            }

            element.discMesh.uv = uv;
        }

        // A center vertex fanned into rings of 40 vertices out to the radius.
        private static Vector3[] BuildDisc(float radius, out int[] triangles)
        {
            int count = 1 + DiscRings * DiscSegments;
            Vector3[] vertices = new Vector3[count];
            vertices[0] = Vector3.zero;
            for (int ring = 0; ring < DiscRings; ring++)
            {
                // Circle k sits at (k + 1) / 12 of the radius, so the outermost circle lies
                // exactly on it.
                float distance = radius * (ring + 1) / DiscRings;
                for (int segment = 0; segment < DiscSegments; segment++)
                {
                    float angle = (segment / (float)DiscSegments) * Mathf.PI * 2f;
                    vertices[1 + ring * DiscSegments + segment] = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                }
            }

            // Capacity 40 * 3 * 23 = 2760 indices: 40 center triangles plus 11 bands of 40 quads
            // of two triangles each.
            List<int> indices = new List<int>(DiscSegments * 3 * (1 + 2 * (DiscRings - 1)));
            for (int segment = 0; segment < DiscSegments; segment++)
            {
                indices.Add(0);
                // The modulo closes the fan from the last segment back to the first.
                indices.Add(1 + (segment + 1) % DiscSegments);
                indices.Add(1 + segment);
            }

            // Each pair of neighboring circles is joined by two triangles per segment.
            for (int ring = 0; ring < DiscRings - 1; ring++)
            {
                int inner = 1 + ring * DiscSegments;
                int outer = inner + DiscSegments;
                for (int segment = 0; segment < DiscSegments; segment++)
                {
                    int next = (segment + 1) % DiscSegments;
                    indices.Add(inner + segment);
                    indices.Add(inner + next);
                    indices.Add(outer + segment);
                    indices.Add(inner + next);
                    indices.Add(outer + next);
                    indices.Add(outer + segment);
                }
            }

            triangles = indices.ToArray();
            return vertices;
        }

        // The ring band as three strips across and U 0->1 around, sized by the effect's radius.
        private Mesh BuildRing()
        {
            // Reads the radius the same way Begin does, so the ring and disc share one scale t.
            EffectData data = effectComponent ? effectComponent.effectData : null;
            float radius = data != null && data.scale > 0f ? data.scale : DefaultRadius;
            float t = radius / LeagueDaggerRadius;
            int vertexCount = RingSegments + 1;
            Vector3[] vertices = new Vector3[4 * vertexCount];
            Vector2[] uvs = new Vector2[vertices.Length];
            Color32[] colors = new Color32[vertices.Length];
            Vector3[] normals = new Vector3[vertices.Length];
            for (int ring = 0; ring < 4; ring++)
            {
                // Four circles at v = 0, 1/3, 2/3 and 1 run from the outer radius to the inner
                // one, giving three strips across the band.
                float v = ring / 3f;
                float distance = Mathf.Lerp(RingOuter, RingInner, v) * t;
                for (int segment = 0; segment < vertexCount; segment++)
                {
                    float u = segment / (float)RingSegments;
                    // The negative angle makes U advance the opposite way around the circle.
                    float angle = -u * Mathf.PI * 2f;
                    int index = ring * vertexCount + segment;
                    vertices[index] = new Vector3(Mathf.Cos(angle) * distance, 0.02f, Mathf.Sin(angle) * distance);
                    uvs[index] = new Vector2(u, v);
                    colors[index] = new Color32(255, 255, 255, 255);
                    normals[index] = Vector3.up;
                }
            }

            // 3 strips × 96 segments × 6 indices = 1728.
            int[] triangles = new int[3 * 6 * RingSegments];
            int cursor = 0;
            for (int ring = 0; ring < 3; ring++)
            {
                for (int segment = 0; segment < RingSegments; segment++)
                {
                    int current = ring * vertexCount + segment;
                    int outer = current + vertexCount;
                    triangles[cursor++] = current;
                    triangles[cursor++] = current + 1;
                    triangles[cursor++] = outer;
                    triangles[cursor++] = current + 1;
                    triangles[cursor++] = outer + 1;
                    triangles[cursor++] = outer;
                }
            }

            Mesh mesh = new Mesh
            {
                name = "KatarinaVfxPickupRing",
                vertices = vertices,
                uv = uvs,
                colors32 = colors,
                normals = normals,
                triangles = triangles
            };
            mesh.RecalculateBounds();
            spawned.Add(mesh);
            return mesh;
        }

        private void Cleanup()
        {
            // Destroys this instance's children and meshes; the static materials and quad survive
            // for other instances.
            for (int i = 0; i < spawned.Count; i++)
            {
                if (spawned[i]) UnityEngine.Object.Destroy(spawned[i]);
            }
            spawned.Clear();
            // With elements cleared, Update has nothing left to tick.
            elements.Clear();
        }

        private static bool EnsureAssets()
        {
            if (assetsBuilt) return !assetsFailed;
            // Set before the try, so an exception also counts as built and is not retried.
            assetsBuilt = true;

            try
            {
                Texture2D spinAlpha = LeagueVfxAssets.LoadShape("katarina_base_r_blurryblades_v2.tex", true);
                Texture2D spinBlackAlpha = LeagueVfxAssets.LoadShape("katarina_base_r_blurryblades_v3.tex", true, SpinBlackGamma);
                Color32[] ring = LeagueVfxAssets.LoadPixels("katarina_base_r_ring_pickup.tex", out int ringWidth, out int ringHeight);
                Color32[] erosion = LeagueVfxAssets.LoadPixels("katarina_base_q_bladetrail_mult.tex", out int erosionWidth, out int erosionHeight);
                if (!spinAlpha || !spinBlackAlpha || ring == null || erosion == null)
                {
                    assetsFailed = true;
                    return false;
                }

                quadMesh = LeagueVfxAssets.CreateQuad();
                spinBlackMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupSpinBlack", spinBlackAlpha, false, 1);
                ringFlashMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupRingFlash", BuildRingTexture(ring, ringWidth, ringHeight, null, 0, 0, 0f, "texKatarinaPickupRing"), false, 3);
                spinMaterial = LeagueVfxAssets.CreateMaterial("matKatarinaPickupSpin", spinAlpha, true, 5);
                ringRedMaterials = new Material[ErosionFrames];
                ringGlowMaterials = new Material[ErosionFrames];
                for (int frame = 0; frame < ErosionFrames; frame++)
                {
                    // Thresholds run from -0.3 to 1 over the 10 frames, about 0.144 apart. At
                    // frame 0 any density of 0 or more gives a smoothstep input of at least 1, so
                    // the ring is intact; at frame 9 any density up to 1 gives an input of 0 or
                    // less, so it is fully erased.
                    float threshold = Mathf.Lerp(-ErosionSoftness, 1f, frame / (ErosionFrames - 1f));
                    Texture2D erodedRing = BuildRingTexture(ring, ringWidth, ringHeight, erosion, erosionWidth, erosionHeight, threshold, "texKatarinaPickupRingEroded" + frame);
                    // Red and glow use the same eroded texture and differ only in the arguments
                    // given to CreateMaterial.
                    ringRedMaterials[frame] = LeagueVfxAssets.CreateMaterial("matKatarinaPickupRingRed" + frame, erodedRing, false, 2);
                    ringGlowMaterials[frame] = LeagueVfxAssets.CreateMaterial("matKatarinaPickupRingGlow" + frame, erodedRing, true, 4);
                }

                // Only the first frame of each array is checked here.
                if (!spinMaterial || !spinBlackMaterial || !ringFlashMaterial || !ringRedMaterials[0] || !ringGlowMaterials[0])
                {
                    assetsFailed = true;
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("KatarinaMod: failed to build the dagger pickup VFX\n" + e);
                assetsFailed = true;
            }

            return !assetsFailed;
        }

        // The ring's alpha with the erosion map soft-thresholded into it, or with no erosion at all.
        private static Texture2D BuildRingTexture(Color32[] ring, int ringWidth, int ringHeight, Color32[] erosion, int erosionWidth, int erosionHeight, float threshold, string name)
        {
            // A 256 × 32 strip: U runs around the ring and V across the band, matching the ring
            // mesh's UVs.
            const int width = 256;
            const int height = 32;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = y / (height - 1f);
                // The ring texture is sampled only at U 0.5, so the band's cross profile is the
                // same all the way around and only erosion varies with U.
                float ringAlpha = LeagueVfxAssets.Alpha(ring, ringWidth, ringHeight, 0.5f, v);

                for (int x = 0; x < width; x++)
                {
                    float u = x / (width - 1f);
                    float eroded = 1f;
                    if (erosion != null)
                    {
                        float density = LeagueVfxAssets.Alpha(erosion, erosionWidth, erosionHeight, u, v);
                        // Example: a density of 0.6 at threshold 0.4 gives (0.2 / 0.3) ≈ 0.667,
                        // which smoothsteps to about 0.741.
                        eroded = Mathf.SmoothStep(0f, 1f, (density - threshold) / ErosionSoftness);
                    }
                    byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(ringAlpha * eroded) * 255f);
                    // The same value is written to all four channels.
                    pixels[y * width + x] = new Color32(value, value, value, value);
                }
            }

            return LeagueVfxAssets.Build(pixels, width, height, name, TextureWrapMode.Clamp);
        }

        /// <summary>
        /// Animation state for one child: its time window, color keys, optional material frames,
        /// spin, and the disc buffers used only by AddDisc elements.
        /// </summary>
        private class Element
        {
            internal GameObject gameObject;
            internal MeshRenderer renderer;
            /// <summary>
            /// When set, Tick swaps through these materials over the element's life and hides it
            /// once it passes the last one.
            /// </summary>
            internal Material[] frames;
            internal float start;
            internal float life;
            internal float[] colorTimes;
            internal Color[] colors;
            internal Mesh discMesh;
            internal Vector3[] discLocal;
            internal Vector2[] discUV;
            internal float halfSize;
            internal float[] scaleTimes;
            internal float[] scales;
            internal float spinSpeed;
            /// <summary>
            /// Current spin in degrees, used as yaw for followsBody elements and as UV rotation for
            /// discs.
            /// </summary>
            internal float angle;
            internal bool followsBody;
            internal MaterialPropertyBlock block = new MaterialPropertyBlock();
            internal float alpha = 1f;
            internal float brightness = 1f;
            internal float frameSpeed = 1f;
            internal Quaternion tilt = Quaternion.identity;
        }
    }
}
