// Stand-in for the Unity engine (UnityEngine): renderers, mesh filters, particle systems, Graphics.DrawMesh, Camera, Canvas and UI Image.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField]
        private Material[] m_Materials = new Material[0];
        private MaterialPropertyBlock propertyBlock;
        private Material instance;

        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Unity gives this renderer its own copy of the shared material on first use.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && shared != instance)
                {
                    instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = instance;
                }
                return instance;
            }
            set => sharedMaterial = value;
        }

        [field: SerializeField]
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        [field: SerializeField]
        public bool receiveShadows { get; set; } = true;

        [field: SerializeField]
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        [field: SerializeField]
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>
        /// Unity treats a null block as clearing the renderer's overrides; here null is handed
        /// straight to Copy, with no such case.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => propertyBlock = properties.Copy();

        // Fills the given block with this renderer's values, replacing what it held.
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(propertyBlock);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField]
        private Transform[] m_Bones = new Transform[0];

        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        [field: SerializeField]
        public Transform rootBone { get; set; }

        [field: SerializeField]
        public Bounds localBounds { get; set; }

        [field: SerializeField]
        public bool updateWhenOffscreen { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        private static Material defaultMaterial;

        // A new sprite renderer starts on the shared default sprite material.
        public SpriteRenderer()
        {
            if (defaultMaterial == null)
            {
                defaultMaterial = new Material(Shader.spritesDefault) { name = "Sprites-Default" };
            }
            sharedMaterial = defaultMaterial;
        }

        [field: SerializeField]
        public Sprite sprite { get; set; }

        [field: SerializeField]
        public Color color { get; set; } = Color.white;
    }

    public enum LineAlignment
    {
        View, TransformZ
    }

    public class LineRenderer : Renderer
    {
        [SerializeField]
        private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool loop;
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public int numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;

        // Growing keeps the existing points and adds zero ones.
        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        // Sets up to positionCount points; the count itself is left as it is.
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, count);
            return count;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh instance;

        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        // Unity gives this filter its own copy of the shared mesh on first use.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && sharedMesh != instance)
                {
                    instance = Object.Instantiate(sharedMesh);
                    instance.name = sharedMesh.name + " Instance";
                    sharedMesh = instance;
                }
                return instance;
            }
            set => sharedMesh = value;
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear, StopEmitting
    }

    // No particles are simulated, so a system has none alive: it plays and emits until stopped.
    public sealed class ParticleSystem : Component
    {
        [SerializeField]
        private bool playOnAwake = true;

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        internal override void OnAwake()
        {
            if (playOnAwake)
            {
                Play(false);
            }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.isPlaying = true;
                system.isEmitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Targets(withChildren))
            {
                system.isEmitting = false;
                system.isPlaying = false;
            }
        }

        public void Clear(bool withChildren = true)
        {
        }

        private IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public static class Graphics
    {
        internal struct DrawnMesh
        {
            internal Mesh mesh;
            internal Matrix4x4 matrix;
            internal Material material;
            internal int layer;
            internal int submeshIndex;
            internal MaterialPropertyBlock properties;
        }

        // What was drawn during the current frame; RunFrame starts each frame with it empty.
        internal static readonly List<DrawnMesh> drawnMeshes = new List<DrawnMesh>();

        /// <summary>
        /// The camera and both shadow flags are dropped, unlike Unity, where a given camera limits
        /// the draw to that camera and the flags decide shadow casting and receiving; only the
        /// other arguments are recorded.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows)
        {
            drawnMeshes.Add(new DrawnMesh { mesh = mesh, matrix = matrix, material = material, layer = layer, submeshIndex = submeshIndex, properties = properties?.Copy() });
        }
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();

        // The first enabled camera tagged MainCamera, else the first enabled camera at all.
        public static Camera main
        {
            // Unity gives null when no enabled camera is tagged MainCamera; this stub falls back
            // to the first enabled camera it tracks, so code that finds a camera here may find
            // none in Unity.
            get
            {
                Camera any = null;
                foreach (Camera camera in cameras)
                {
                    if (camera.isActiveAndEnabled)
                    {
                        if (camera.gameObject.tag == "MainCamera")
                        {
                            return camera;
                        }
                        any = any ?? camera;
                    }
                }
                return any;
            }
        }

        internal override void Register(bool add) => Track(cameras, this, add);
    }

    public class Canvas : Behaviour
    {
        private static Material defaultMaterial;

        public static Material GetDefaultCanvasMaterial()
        {
            if (defaultMaterial == null)
            {
                defaultMaterial = new Material(Shader.uiDefault) { name = "Default UI Material" };
            }
            return defaultMaterial;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool preserveAspect;
    }
}
