/*
 * Shows a pillar-of-light marker over a dropped dagger. Create builds the shared static meshes,
 * materials and textures once, then spawns an object at the dagger's position. Build snaps a
 * ground point below that position and adds child renderers for the outer beam, the core, the
 * ground glow, the flare and the sparks. Every LateUpdate advances age and UpdateParts rebuilds
 * the pose and color of each part from it: the beam grows over RiseTime and pulses, an initial
 * flash decays, and the beam quads turn around the vertical axis toward the camera. If the asset
 * build fails, Create returns null from then on.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatarinaMod.Modules.LeagueVfx
{
    /// <summary>
    /// Световой столб над лежащим даггером: ядро и внешний слой, повёрнутые к камере,
    /// вращающееся свечение на земле, вспышка в точке даггера и искры, поднимающиеся вдоль столба.
    /// </summary>
    internal class DaggerLootBeam : MonoBehaviour
    {
        private const float BeamHeight = 7f;
        private const float CoreWidth = 0.35f;
        private const float OuterWidth = 1.3f;
        private const float GroundRadius = 1.6f;
        private const float FlareSize = 1.1f;
        private const float RiseTime = 0.25f;
        private const float PulseSpeed = 2.2f;
        private const int SparkCount = 7;
        private const float SparkCycle = 1.8f;
        private const float SparkSize = 0.18f;
        private const float Brightness = 1.6f;

        private static readonly Color coreColor = new Color(1f, 0.42f, 0.42f, 0.9f);
        private static readonly Color outerColor = new Color(0.9f, 0.05f, 0.08f, 0.6f);
        private static readonly Color groundColor = new Color(0.95f, 0.1f, 0.12f, 0.7f);
        private static readonly Color flareColor = new Color(1f, 0.6f, 0.58f, 0.9f);
        private static readonly Color sparkColor = new Color(1f, 0.3f, 0.25f, 1f);

        /// <summary>
        /// assetsBuilt is set before the build is attempted, so a build that fails is never
        /// retried. assetsFailed then decides every later result.
        /// </summary>
        private static bool assetsBuilt;
        private static bool assetsFailed;
        private static Mesh beamMesh;          // основание в (0,0,0), +Y вверх на 1
        private static Mesh centeredQuad;      // 1x1 центр в нуле
        private static Mesh groundQuad;
        private static Material coreMaterial;
        private static Material outerMaterial;
        private static Material groundMaterial;
        private static Material flareMaterial;
        private static Material sparkMaterial;

        private Part core;
        private Part outer;
        private Part ground;
        private Part flare;
        private readonly List<Part> sparks = new List<Part>();
        /// <summary>
        /// Per-spark phase in [0,1), which spreads the sparks along their rise cycle.
        /// </summary>
        private float[] sparkOffsets;
        /// <summary>
        /// Per-spark horizontal offset inside a circle of radius CoreWidth.
        /// </summary>
        private Vector2[] sparkDrift;
        private Vector3 groundPoint;
        /// <summary>
        /// Seconds since spawn, summed from Time.deltaTime, so it stops while the game is paused.
        /// </summary>
        private float age;

        internal static GameObject Create(Vector3 daggerPosition)
        {
            if (!EnsureAssets())
            {
                return null;
            }
            var go = new GameObject("KatarinaDaggerLootBeam") { transform = { position = daggerPosition } };
            go.AddComponent<DaggerLootBeam>().Build(daggerPosition);
            return go;
        }

        private void Build(Vector3 daggerPosition)
        {
            groundPoint = daggerPosition;
            // Casts down from half a unit above the dagger, up to 15 units, against world geometry
            // only and ignoring triggers. On a miss, the beam starts at the dagger itself.
            if (Physics.Raycast(daggerPosition + Vector3.up * 0.5f, Vector3.down, out var hit, 15f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                groundPoint = hit.point;
            }

            outer = AddPart("BeamOuter", beamMesh, outerMaterial);
            core = AddPart("BeamCore", beamMesh, coreMaterial);
            ground = AddPart("GroundGlow", groundQuad, groundMaterial);
            flare = AddPart("Flare", centeredQuad, flareMaterial);
            sparkOffsets = new float[SparkCount];
            sparkDrift = new Vector2[SparkCount];
            for (int i = 0; i < SparkCount; i++)
            {
                sparks.Add(AddPart("Spark", centeredQuad, sparkMaterial));
                // Each spark gets an evenly spaced phase plus jitter of up to half a step. For
                // example, spark 3 lands in [3/7, 3.5/7), so sparks never bunch together.
                sparkOffsets[i] = (i + Random.value * 0.5f) / SparkCount;
                sparkDrift[i] = Random.insideUnitCircle * CoreWidth;
            }

            // The glow is lifted 0.06 units above the hit point and scaled to 3.2, which is the
            // diameter for GroundRadius.
            ground.transform.position = groundPoint + Vector3.up * 0.06f;
            ground.transform.localScale = Vector3.one * (GroundRadius * 2f);

            // Posing the parts immediately means they don't show at default size before the first
            // LateUpdate. At time 0 the rise is 0, so both beams start at zero height.
            UpdateParts(0f);
        }

        private Part AddPart(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return new Part { transform = go.transform, renderer = renderer };
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            UpdateParts(age);
        }

        private void UpdateParts(float time)
        {
            var cam = LeagueVfxAssets.BillboardCamera();
            // Without a camera, a point just behind the object stands in as the view position, so
            // the facing math still works.
            var camPos = cam ? cam.transform.position : transform.position + Vector3.back;
            var basePos = transform.position;

            // The beam height eases from 0 to full over 0.25 s, then stays clamped at 1.
            float rise = Mathf.SmoothStep(0f, 1f, time / RiseTime);
            // Pulse runs from 0.7 to 1.0 with a period of 2 / 2.2 ≈ 0.91 s.
            float pulse = 0.85f + 0.15f * Mathf.Sin(time * PulseSpeed * Mathf.PI);

            // The spawn flash starts at 2.2 and decays toward 1. At 0.5 s it is about 1.06.
            float flashPulse = 1f + 1.2f * Mathf.Exp(-time * 6f);

            // The vertical part of the camera direction is dropped, so the beams turn only around
            // Y and stay upright.
            Vector3 toCam = camPos - basePos;
            toCam.y = 0f;
            // With the camera almost straight above, the horizontal direction is near zero and the
            // rotation falls back to identity.
            Quaternion facing = toCam.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(-toCam.normalized, Vector3.up)
                : Quaternion.identity;

            core.transform.position = groundPoint;
            core.transform.rotation = facing;
            // The flash widens only the core: 0.35 × 2.2 = 0.77 at spawn.
            core.transform.localScale = new Vector3(CoreWidth * flashPulse, BeamHeight * rise, 1f);
            SetColor(core, coreColor, pulse * flashPulse);

            outer.transform.position = groundPoint;
            outer.transform.rotation = facing;
            outer.transform.localScale = new Vector3(OuterWidth, BeamHeight * 0.85f * rise, 1f);
            SetColor(outer, outerColor, pulse);

            // The ground glow fades in linearly over RiseTime while the beams grow.
            SetColor(ground, groundColor, pulse * Mathf.Clamp01(time / RiseTime));
            ground.transform.rotation = Quaternion.Euler(0f, time * 20f, 0f);

            // The flare sits at the dagger itself, not at the ground point used by the beams. It
            // fully faces the camera and rolls 30° per second.
            flare.transform.position = basePos;
            flare.transform.rotation = Quaternion.LookRotation(basePos - camPos, Vector3.up)
                * Quaternion.Euler(0f, 0f, time * 30f);
            flare.transform.localScale = Vector3.one * (FlareSize * (0.9f + 0.1f * pulse) * flashPulse);
            SetColor(flare, flareColor, pulse);

            for (int i = 0; i < sparks.Count; i++)
            {
                // t is the spark's position in its 1.8 s rise cycle, wrapped to [0,1).
                float t = Mathf.Repeat(time / SparkCycle + sparkOffsets[i], 1f);
                var drift = sparkDrift[i];
                // A spark rises up to 0.6 × 7 = 4.2 units. Its sideways drift grows from 0.3 to
                // 1.3 times its offset as it climbs.
                var lift = new Vector3(drift.x * (0.3f + t), t * BeamHeight * 0.6f, drift.y * (0.3f + t));
                var p = groundPoint + lift;
                var spark = sparks[i];
                spark.transform.position = p;
                spark.transform.rotation = Quaternion.LookRotation(p - camPos, Vector3.up);
                spark.transform.localScale = Vector3.one * (SparkSize * (1f - 0.5f * t));
                // Fades in over the first sixth of the cycle and out over the last third, scaled
                // by the beam's rise. At t = 0.9 this gives (1 − 0.9) × 3 = 0.3.
                float fade = Mathf.Clamp01(t * 6f) * Mathf.Clamp01((1f - t) * 3f) * Mathf.Clamp01(time / RiseTime);
                SetColor(spark, sparkColor, fade);
            }
        }

        private static void SetColor(Part part, Color color, float intensity)
        {
            var c = color;
            // RGB is boosted by 1.6 and left unclamped, while only alpha is clamped. At spawn the
            // core gets intensity 0.85 × 2.2 = 1.87, and its alpha 0.9 × 1.87 is clamped to 1.
            c.r *= Brightness;
            c.g *= Brightness;
            c.b *= Brightness;
            c.a = Mathf.Clamp01(c.a * intensity);
            LeagueVfxAssets.SetColor(part.renderer, part.block, c);
        }

        private static bool EnsureAssets()
        {
            if (assetsBuilt)
            {
                return !assetsFailed;
            }
            assetsBuilt = true;
            try
            {
                // Every vertex is shifted up by half a unit so the beam mesh matches the layout
                // noted on beamMesh. The height scale in UpdateParts then grows it upward from the
                // ground point.
                beamMesh = LeagueVfxAssets.CreateQuadXY(new Rect(0f, 0f, 1f, 1f));
                var bv = beamMesh.vertices;
                for (int i = 0; i < bv.Length; i++)
                {
                    bv[i].y += 0.5f;
                }
                beamMesh.vertices = bv;
                beamMesh.RecalculateBounds();
                centeredQuad = LeagueVfxAssets.CreateQuadXY(new Rect(0f, 0f, 1f, 1f));
                groundQuad = LeagueVfxAssets.CreateQuad();

                coreMaterial = LeagueVfxAssets.CreateMaterial(
                    "matKatarinaLootBeamCore", BeamTexture(0.12f, "texKatarinaLootBeamCore"), true, 20);
                outerMaterial = LeagueVfxAssets.CreateMaterial(
                    "matKatarinaLootBeamOuter", BeamTexture(0.24f, "texKatarinaLootBeamOuter"), true, 19);
                groundMaterial = LeagueVfxAssets.CreateMaterial(
                    "matKatarinaLootGround", GroundTexture(), true, 18);
                flareMaterial = LeagueVfxAssets.CreateMaterial(
                    "matKatarinaLootFlare", FlareTexture(), true, 21);
                sparkMaterial = LeagueVfxAssets.CreateMaterial(
                    "matKatarinaLootSpark", SoftDot(32, 0.22f, "texKatarinaLootSpark"), true, 22);

                // A null result from any material marks the whole build as failed.
                assetsFailed = !(coreMaterial && outerMaterial && groundMaterial && flareMaterial && sparkMaterial);
            }
            catch (System.Exception e)
            {
                Debug.LogError("KatarinaMod: failed to build the dagger loot beam\n" + e);
                assetsFailed = true;
            }
            return !assetsFailed;
        }

        /// <summary>Колонка: по высоте мягкое начало и затухание к вершине, поперёк гауссов профиль.</summary>
        private static Texture2D BeamTexture(float sigma, string name)
        {
            const int w = 64, h = 256;
            var alpha = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                // v runs from 0 at row 0 to 1 at the last row. The gate ramps in over the first 3%
                // and then falls as (1 − v)^1.6; at v = 0.5 that is about 0.33.
                float v = y / (float)(h - 1);
                float gate = Mathf.Pow(1f - v, 1.6f) * Mathf.SmoothStep(0f, 1f, v / 0.03f);
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)(w - 1) - 0.5f;
                    // Gaussian profile across the width, peaking at the center column. For the
                    // core (sigma 0.12), the edges at u = ±0.5 get about 0.0002.
                    alpha[y * w + x] = Mathf.Exp(-u * u / (2f * sigma * sigma)) * gate;
                }
            }
            return LeagueVfxAssets.BuildShape(alpha, w, h, null, 0f, 1f, name, TextureWrapMode.Clamp);
        }

        /// <summary>Пятно на земле: свечение в центре и кольцо у кромки, снаружи ничего.</summary>
        private static Texture2D GroundTexture()
        {
            const int size = 128;
            var alpha = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float glow = Mathf.Exp(-r * r / 0.18f);
                    float ring = 0.35f * Mathf.Exp(-(r - 0.8f) * (r - 0.8f) / 0.005f);
                    // The conditional binds loosest, so outside r = 1 the alpha is 0, and inside
                    // it the edge fade multiplies the clamped sum. At r = 0.8, glow ≈ 0.028 plus
                    // ring 0.35 gives about 0.38.
                    alpha[y * size + x] = r >= 1f ? 0f : Mathf.Clamp01(glow + ring)
                        * Mathf.SmoothStep(0f, 1f, (1f - r) / 0.1f);
                }
            }
            return LeagueVfxAssets.BuildShape(alpha, size, size, null, 0f, 1f, "texKatarinaLootGround",
                TextureWrapMode.Clamp);
        }

        /// <summary>Вспышка: мягкое ядро и два тонких луча по осям, к краю круга гаснет.</summary>
        private static Texture2D FlareTexture()
        {
            const int size = 128;
            var alpha = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Core Gaussian: 0.0288 is 2σ² for σ = 0.12.
                    float core = Mathf.Exp(-r * r / 0.0288f);
                    // Each term is narrow across its axis (falloff 30) and long along it (falloff
                    // 2.5), which forms a thin cross.
                    float streaks = Mathf.Exp(-Mathf.Abs(nx) * 30f) * Mathf.Exp(-Mathf.Abs(ny) * 2.5f)
                        + Mathf.Exp(-Mathf.Abs(ny) * 30f) * Mathf.Exp(-Mathf.Abs(nx) * 2.5f);
                    // Fades linearly over the outer 0.15 of the radius; the clamp makes corners
                    // beyond r = 1 zero.
                    float env = Mathf.Clamp01((1f - r) / 0.15f);
                    alpha[y * size + x] = Mathf.Clamp01(core + 0.6f * streaks) * env;
                }
            }
            return LeagueVfxAssets.BuildShape(alpha, size, size, null, 0f, 1f, "texKatarinaLootFlare",
                TextureWrapMode.Clamp);
        }

        /// <summary>Мягкая круглая точка для искр.</summary>
        private static Texture2D SoftDot(int size, float sigma, string name)
        {
            var alpha = new float[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float r2 = nx * nx + ny * ny;
                    // Outside the unit circle the alpha is set to 0. With sigma 0.22 the value at
                    // the rim is already about 3e-5, so the cutoff doesn't show.
                    alpha[y * size + x] = r2 >= 1f ? 0f : Mathf.Exp(-r2 / (2f * sigma * sigma));
                }
            }
            return LeagueVfxAssets.BuildShape(alpha, size, size, null, 0f, 1f, name, TextureWrapMode.Clamp);
        }

        private class Part
        {
            internal Transform transform;
            internal MeshRenderer renderer;
            /// <summary>
            /// Each part has its own property block, so parts that share a material still keep
            /// separate colors.
            /// </summary>
            internal MaterialPropertyBlock block = new MaterialPropertyBlock();
        }
    }
}
