// Stand-in for the Unity engine (UnityEngine): Mesh as a plain data holder.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            // Setting vertices here ignores indexFormat, whereas Unity refuses a vertex array
            // larger than 16-bit indices can address while indexFormat is UInt16.
            set => m_Vertices = Copy(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = Checked(value, m_Normals, "normals");
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_UV.Clone();
            set => m_UV = Checked(value, m_UV, "uv");
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = Checked(value, m_Colors, "colors");
        }

        // One colour channel, seen as floats or as bytes.
        public Color32[] colors32
        {
            get => Array.ConvertAll(m_Colors, c => (Color32)c);
            set => m_Colors = Checked(value == null ? null : Array.ConvertAll(value, c => (Color)c), m_Colors, "colors32");
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = Copy(value);
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = Checked(value, m_BoneWeights, "boneWeights");
        }

        // All submeshes' indices one after another; setting them leaves a single submesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                if (ValidTriangles(value))
                {
                    m_SubMeshes = new List<int[]> { Copy(value) };
                }
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new int[0]);
                }
                if (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity accepts uv channels 0 to 7, but this stub keeps only channel 0 and throws for
            // any other channel.
            if (channel != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "Only uv channel 0 is kept by this stand-in.");
            }
            uv = uvs.ToArray();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return Copy(m_SubMeshes[submesh]);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (ValidTriangles(triangles))
            {
                m_SubMeshes[submesh] = Copy(triangles);
                if (calculateBounds)
                {
                    RecalculateBounds();
                }
            }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // Only a hint for the GPU upload in Unity.
        public void MarkDynamic()
        {
        }

        private bool ValidTriangles(int[] indices)
        {
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }
            return true;
        }

        // Per-vertex data must match the vertex count (or be empty), else Unity refuses it.
        private T[] Checked<T>(T[] value, T[] current, string what)
        {
            T[] data = Copy(value);
            if (data.Length != 0 && data.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return current;
            }
            return data;
        }

        private static T[] Copy<T>(T[] value) => value == null ? new T[0] : (T[])value.Clone();

        internal override Object CloneAsset()
        {
            Mesh copy = (Mesh)MemberwiseClone();
            copy.ResetIdentity();
            copy.m_SubMeshes = m_SubMeshes.ConvertAll(Copy);
            return copy;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16, UInt32
    }

    public enum ShadowCastingMode
    {
        Off, On, TwoSided, ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off = 0, BlendProbes = 1, UseProxyVolume = 4, CustomProvided = 2
    }

    public enum ReflectionProbeUsage
    {
        Off, BlendProbes, BlendProbesAndSkybox, Simple
    }

    public enum BlendMode
    {
        Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha
    }

    public enum CompareFunction
    {
        Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always
    }
}
