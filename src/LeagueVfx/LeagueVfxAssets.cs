/*
 * Reads effect PNGs from the Folder resource folder and turns their alpha or brightest channel
 * into grayscale shape textures, optionally gamma-adjusted, border-cleared or eroded by a second
 * map. It wraps those textures in materials for the game's Cloud Remap shader with a shared white
 * alpha ramp, or in a sprite-shader material when Cloud Remap can't be found. The shader search
 * runs once, on the first CreateMaterial call, and its result and the ramp are cached in static
 * fields reused by every later material. Unit quad meshes, a billboard camera lookup,
 * property-block tinting and keyframe interpolation round out what renderers need to draw and
 * animate these effects.
 */
using KatarinaMod.Modules.LeagueSkins;
using RoR2;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueVfx
{
    /// <summary>
    /// Loading, generation and material/mesh construction for League particle effects.
    /// </summary>
    internal static class LeagueVfxAssets
    {
        /// <summary>
        /// Folder passed to LeagueResources.Load for every png read here.
        /// </summary>
        internal const string Folder = "Vfx";

        /// <summary>
        /// Set before the search runs, so a failed lookup is not retried and its warning is logged
        /// at most once; cloudRemap and fallback keep whatever was found, possibly nothing.
        /// </summary>
        private static bool shadersSearched;
        private static Shader cloudRemap;
        private static Shader fallback;
        /// <summary>
        /// Built lazily by Ramp() and shared by every Cloud Remap material.
        /// </summary>
        private static Texture2D ramp;

        #region pixel access

        /// <summary>Reads the pixels of a vfx png; null when the file is missing.</summary>
        internal static Color32[] LoadPixels(string file, out int width, out int height)
        {
            // Zeroed first so callers see a 0×0 size when the file is missing.
            width = height = 0;
            var bytes = LeagueResources.Load(Folder, file);
            if (bytes == null)
            {
                Debug.LogWarning("KatarinaMod: missing VFX texture " + file);
                return null;
            }
            return LeagueTextures.LoadPixels(bytes, out width, out height);
        }

        /// <summary>Nearest alpha sample 0..1 at the given uv.</summary>
        internal static float Alpha(Color32[] pixels, int width, int height, float u, float v)
        {
            // Maps u to the nearest column; for example width 65 and u 0.5 give round(32) = 32.
            // Clamping pins uv outside 0..1 to the edge pixel instead of wrapping, and rows are
            // read without the flip LoadShape applies.
            int x = Mathf.Clamp(Mathf.RoundToInt(u * (width - 1)), 0, width - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(v * (height - 1)), 0, height - 1);
            return pixels[y * width + x].a / 255f;
        }

        /// <summary>
        /// Builds a shape texture whose channels all hold the alpha of the source png
        /// (rows flipped). <paramref name="clearBorder"/> clears the outer pixel frame and
        /// clamps the texture instead of repeating it.
        /// </summary>
        internal static Texture2D LoadShape(string file, bool clearBorder)
        {
            return LoadShape(file, clearBorder, 1f);
        }

        /// <summary>
        /// <paramref name="gamma"/> raises the normalized alpha values to that power.
        /// </summary>
        internal static Texture2D LoadShape(string file, bool clearBorder, float gamma)
        {
            Color32[] src = LoadPixels(file, out int width, out int height);
            if (src == null)
            {
                return null;
            }
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Reading row height-1-y flips the image vertically relative to the order
                    // LoadPixels returns.
                    byte alpha = src[(height - 1 - y) * width + x].a;
                    if (gamma != 1f)
                    {
                        // For example alpha 128 with gamma 2 gives (128/255)² · 255 ≈ 64; gamma
                        // above 1 darkens mid values, while 0 and 255 stay unchanged.
                        alpha = (byte)Mathf.RoundToInt(Mathf.Pow(alpha / 255f, gamma) * 255f);
                    }
                    // Applied after gamma, so the one-pixel frame is always 0; with Clamp
                    // wrapping, sampling past the uv edge then stays transparent.
                    if (clearBorder && (x == 0 || y == 0 || x == width - 1 || y == height - 1))
                    {
                        alpha = 0;
                    }
                    // All four channels carry the same value, so the shape reaches the shader both
                    // as colour and as alpha.
                    pixels[y * width + x] = new Color32(alpha, alpha, alpha, alpha);
                }
            }
            return Build(pixels, width, height, file, clearBorder ? TextureWrapMode.Clamp : TextureWrapMode.Repeat);
        }

        /// <summary>
        /// Grayscale 0..1 values from a vfx png (brightest rgb channel when
        /// <paramref name="useLuminance"/> is set, alpha otherwise), rows flipped.
        /// </summary>
        internal static float[] LoadShapeValues(string file, bool useLuminance, out int width, out int height)
        {
            Color32[] src = LoadPixels(file, out width, out height);
            if (src == null)
            {
                return null;
            }
            var values = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 c = src[(height - 1 - y) * width + x];
                    // The brightest channel is taken, not a weighted luminance: (200, 50, 10)
                    // gives 200/255 ≈ 0.78.
                    values[y * width + x] = useLuminance
                        ? Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / 255f
                        : c.a / 255f;
                }
            }
            return values;
        }

        /// <summary>
        /// Builds a shape texture from grayscale values and an optional erosion map: the
        /// pixels of the shape whose erosion value lies below the drive disappear:
        /// <c>pixel *= smoothstep(0, 1, (erosion - drive) / feather)</c>.
        /// </summary>
        internal static Texture2D BuildShape(float[] values, int width, int height,
            float[] erosionMap, float drive, float feather, string name, TextureWrapMode wrap)
        {
            // values and erosionMap are indexed with the same i, so both must hold width*height
            // entries in the same row order.
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                float v = values[i];
                if (erosionMap != null)
                {
                    // SmoothStep clamps its input to 0..1; with drive 0.5 and feather 0.2, erosion
                    // 0.6 gives 0.5 and halves the pixel, erosion at or below 0.5 removes it, and
                    // erosion of 0.7 or more leaves it whole.
                    v *= Mathf.SmoothStep(0f, 1f, (erosionMap[i] - drive) / feather);
                }
                // Clamp01 keeps the value inside the byte range before scaling.
                byte b = (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
                pixels[i] = new Color32(b, b, b, b);
            }
            return Build(pixels, width, height, name, wrap);
        }

        #endregion

        /// <summary>
        /// Camera that effects turn toward: the first local user's scene camera, else Camera.main.
        /// </summary>
        internal static Camera BillboardCamera()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Unity's object truth test also rejects destroyed rig controllers and cameras, not
            // just null references.
            if (user != null && user.cameraRigController && user.cameraRigController.sceneCam)
            {
                return user.cameraRigController.sceneCam;
            }
            return Camera.main;
        }

        #region meshes

        /// <summary>
        /// Quad lying in the X/Y plane, facing -Z: <c>uv</c> is the u/v rectangle sampled in the
        /// texture.
        /// </summary>
        internal static Mesh CreateQuadXY(Rect uv)
        {
            // Unit square centred on the origin; index order 0,2,1 / 0,3,2 runs clockwise when
            // seen from -Z, which Unity treats as the front face, matching the back-pointing
            // normals.
            var mesh = new Mesh
            {
                name = "KatarinaVfxQuadXY",
                vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f),
                },
                uv = new[]
                {
                    new Vector2(uv.xMin, uv.yMin),
                    new Vector2(uv.xMax, uv.yMin),
                    new Vector2(uv.xMax, uv.yMax),
                    new Vector2(uv.xMin, uv.yMax),
                },
                colors32 = new Color32[] { Color.white, Color.white, Color.white, Color.white },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            // Bounds follow the vertices so culling uses the quad's extent.
            mesh.RecalculateBounds();
            return mesh;
        }

        #endregion

        #region texture / material

        internal static Texture2D Build(Color32[] pixels, int width, int height, string name, TextureWrapMode wrap)
        {
            // Created with mipmaps, which the Apply call below generates.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.name = name;
            texture.wrapMode = wrap;
            texture.filterMode = FilterMode.Bilinear;
            // pixels must hold exactly width*height entries.
            texture.SetPixels32(pixels);
            // The second argument marks the texture non-readable, releasing its CPU copy, so its
            // pixels can't be read or rewritten afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Tries the shader by resource path, then by name; only when both fail does it look for
        /// the sprite fallback.
        /// </summary>
        private static void FindShaders()
        {
            if (shadersSearched)
            {
                return;
            }
            shadersSearched = true;
            cloudRemap = LegacyResourcesAPI.Load<Shader>("Shaders/FX/HGCloudRemap");
            if (!cloudRemap)
            {
                cloudRemap = Shader.Find("Hopoo Games/FX/Cloud Remap");
            }
            // Once Cloud Remap is found, fallback stays unset.
            if (cloudRemap)
            {
                return;
            }
            // Fallback: the default sprite shader, taken from a temporary renderer.
            var probe = new GameObject("KatarinaVfxShaderProbe");
            try
            {
                // A new SpriteRenderer comes with the default sprite material, whose shader is
                // borrowed.
                var renderer = probe.AddComponent<SpriteRenderer>();
                if (renderer.sharedMaterial)
                {
                    fallback = renderer.sharedMaterial.shader;
                }
            }
            finally
            {
                // In finally so the probe is destroyed even if AddComponent throws; Object.Destroy
                // takes effect at the end of the frame.
                UnityEngine.Object.Destroy(probe);
            }
            Debug.LogWarning("KatarinaMod: HGCloudRemap not found, League VFX will use the sprite shader (no additive blending).");
        }

        /// <summary>
        /// White remap ramp, 4 identical rows whose alpha rises from 0 to 255 along the row.
        /// </summary>
        private static Texture2D Ramp()
        {
            // Unity's truth test rebuilds the ramp if the cached texture was destroyed.
            if (ramp)
            {
                return ramp;
            }
            var pixels = new Color32[256 * 4];
            for (int row = 0; row < 4; row++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Column x has alpha x, so the ramp maps position 0..1 linearly to alpha
                    // 0..255 while colour stays white.
                    pixels[row * 256 + x] = new Color32(255, 255, 255, (byte)x);
                }
            }
            ramp = new Texture2D(256, 4, TextureFormat.RGBA32, false);
            ramp.name = "texKatarinaVfxWhiteRamp";
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released as in Build.
            ramp.Apply(false, true);
            return ramp;
        }

        /// <summary>
        /// Cloud Remap material with a white ramp, additive or alpha blended. Falls back to
        /// the sprite shader, or returns null when neither shader is found.
        /// </summary>
        internal static Material CreateMaterial(string name, Texture texture, bool additive, int queueOffset)
        {
            FindShaders();
            Material material;
            if (cloudRemap)
            {
                material = new Material(cloudRemap);
                material.SetTexture("_RemapTex", Ramp());
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                // Additive uses destination factor One, adding colour onto what is behind;
                // otherwise it is ordinary alpha blending.
                material.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetColor("_TintColor", Color.white);
                material.SetFloat("_Boost", 1f);
                material.SetFloat("_AlphaBoost", 1f);
                material.SetFloat("_AlphaBias", 0f);
                material.SetFloat("_InvFade", 20f);
                material.SetFloat("_Cull", 0f);                                       // Off
                material.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                material.SetFloat("_DepthOffset", 0f);
                material.SetFloat("_ExternalAlpha", 1f);
                material.SetFloat("_Fade", 1f);
                // SetToggle keeps each float property and its shader keyword in step; all of these
                // are switched off.
                SetToggle(material, "_CloudsOn", "USE_CLOUDS", false);
                SetToggle(material, "_CloudOffsetOn", "CLOUDOFFSET", false);
                SetToggle(material, "_DisableRemapOn", "DISABLEREMAP", false);
                SetToggle(material, "_FadeCloseOn", "FADECLOSE", false);
                SetToggle(material, "_VertexColorOn", "VERTEXCOLOR", false);
                SetToggle(material, "_VertexAlphaOn", "VERTEXALPHA", false);
                SetToggle(material, "_CalcTextureAlphaOn", "CALCTEXTUREALPHA", false);
                SetToggle(material, "_VertexOffsetOn", "VERTEXOFFSET", false);
                SetToggle(material, "_FresnelOn", "FRESNEL", false);
                SetToggle(material, "_SkyboxOnly", "SKYBOX_ONLY", false);
                SetToggle(material, "_UseUV1On", "USE_UV1", false);
            }
            else if (fallback)
            {
                // The sprite material receives only name, texture and render queue below, so the
                // additive flag has no effect on it.
                material = new Material(fallback);
            }
            else
            {
                return null;
            }
            material.name = name;
            material.SetTexture("_MainTex", texture);
            // Transparent queue, offset per effect.
            material.renderQueue = 3000 + queueOffset;
            return material;
        }

        private static void SetToggle(Material material, string property, string keyword, bool on)
        {
            material.SetFloat(property, on ? 1f : 0f);
            if (on)
            {
                material.EnableKeyword(keyword);
            }
            else
            {
                material.DisableKeyword(keyword);
            }
        }

        /// <summary>
        /// Reads the renderer's current block first so other overrides survive, then writes the
        /// colour under both _TintColor, used by Cloud Remap, and _Color, used by the sprite
        /// shader, so either material is tinted; the shared material itself is left unchanged.
        /// </summary>
        internal static void SetColor(Renderer renderer, MaterialPropertyBlock block, Color color)
        {
            renderer.GetPropertyBlock(block);
            block.SetColor("_TintColor", color);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        #endregion

        /// <summary>Keyframe interpolation (<c>times</c> and <c>values</c> of equal length, ascending).</summary>
        internal static Color Evaluate(float t, float[] times, Color[] values)
        {
            // times needs at least one entry. With times {0, 0.5, 1} and t 0.75, the loop stops at
            // i 2 and lerps halfway between values[1] and values[2]. Duplicate times are passed
            // over without dividing by zero, since the earlier key already caught t.
            if (t <= times[0])
            {
                return values[0];
            }
            for (int i = 1; i < times.Length; i++)
            {
                if (t <= times[i])
                {
                    return Color.LerpUnclamped(values[i - 1], values[i], (t - times[i - 1]) / (times[i] - times[i - 1]));
                }
            }
            // Past the last key the last value holds.
            return values[values.Length - 1];
        }

        /// <summary>
        /// Same search and interpolation as the Color overload, for floats.
        /// </summary>
        internal static float Evaluate(float t, float[] times, float[] values)
        {
            if (t <= times[0])
            {
                return values[0];
            }
            for (int i = 1; i < times.Length; i++)
            {
                if (t <= times[i])
                {
                    return Mathf.LerpUnclamped(values[i - 1], values[i], (t - times[i - 1]) / (times[i] - times[i - 1]));
                }
            }
            return values[values.Length - 1];
        }

        /// <summary>Quad lying flat (XZ), facing +Y.</summary>
        internal static Mesh CreateQuad()
        {
            // Same layout as CreateQuadXY but lying in the XZ plane with upward normals and the
            // full 0..1 uv range.
            var mesh = new Mesh
            {
                name = "KatarinaVfxQuad",
                vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f),
                    new Vector3(0.5f, 0f, -0.5f),
                    new Vector3(0.5f, 0f, 0.5f),
                    new Vector3(-0.5f, 0f, 0.5f),
                },
                uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(1f, 1f),
                    new Vector2(0f, 1f),
                },
                colors32 = new Color32[] { Color.white, Color.white, Color.white, Color.white },
                normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            // Bounds follow the vertices so culling uses the quad's extent.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
