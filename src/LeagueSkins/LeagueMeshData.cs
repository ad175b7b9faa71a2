/*
 * Reads League model data embedded in the assembly as manifest resources. LeagueResources finds a
 * resource by folder and file name and returns its bytes. LeagueBytes reads vectors, quaternions
 * and NUL-terminated strings at byte offsets, which LeagueSkeleton and LeagueMesh use to parse
 * .skl and .skn data into joint and vertex arrays. Both parsers read fixed offsets and throw
 * InvalidDataException when the leading signature does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    internal static class LeagueResources
    {
        /// <summary>
        /// Resource names are listed once, on the first Load, and reused afterwards.
        /// </summary>
        private static string[] resourceNames;

        internal static byte[] Load(string folder, string file)
        {
            var assembly = typeof(LeagueResources).Assembly;
            if (resourceNames == null) resourceNames = assembly.GetManifestResourceNames();
            // Matches by suffix without regard to case, so Load("Daggers",
            // "katarina_dagger_05.skn") finds a resource ending in
            // .LeagueSkins.Daggers.katarina_dagger_05.skn; the first match wins and null means
            // none.
            var suffix = ".LeagueSkins." + folder + "." + file;
            var name = System.Linq.Enumerable.FirstOrDefault(resourceNames,
                n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using (var stream = assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    internal static class LeagueBytes
    {
        internal static Vector3 ReadVector3(byte[] d, int o) => new Vector3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
        internal static Quaternion ReadQuaternion(byte[] d, int o) => new Quaternion(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
        /// <summary>
        /// Stops at the first zero byte, after max bytes, or at the array's end, whichever comes
        /// first.
        /// </summary>
        internal static string ReadString(byte[] d, int o, int max)
        {
            int e = o;
            while (e < d.Length && e < o + max && d[e] != 0) e++;
            return System.Text.Encoding.ASCII.GetString(d, o, e - o);
        }
    }

    internal class LeagueSkeleton
    {
        internal string[] names;
        internal int[] parents;
        internal Matrix4x4[] rest;
        internal ushort[] influences;
        internal Dictionary<string, int> index = new Dictionary<string, int>();

        /// <summary>
        /// Joint records are 100 bytes each, starting at the offset stored at byte 20; influences
        /// are 16-bit values starting at the offset stored at byte 28.
        /// </summary>
        internal static LeagueSkeleton Read(byte[] d)
        {
            if (BitConverter.ToUInt32(d, 4) != 0x22FD4FC3) throw new InvalidDataException("Unsupported .skl format");
            int joints = BitConverter.ToUInt16(d, 14), influences = (int)BitConverter.ToUInt32(d, 16);
            int jointOffset = BitConverter.ToInt32(d, 20), influenceOffset = BitConverter.ToInt32(d, 28);
            var sk = new LeagueSkeleton { names = new string[joints], parents = new int[joints], rest = new Matrix4x4[joints], influences = new ushort[influences] };
            for (int j = 0; j < joints; j++)
            {
                int o = jointOffset + j * 100;
                sk.parents[j] = BitConverter.ToInt16(d, o + 4);
                var position = LeagueBytes.ReadVector3(d, o + 56);
                var scale = LeagueBytes.ReadVector3(d, o + 68);
                var rotation = LeagueBytes.ReadQuaternion(d, o + 80);
                // rest holds the inverse of each joint's transform built from its position,
                // rotation and scale.
                sk.rest[j] = Matrix4x4.TRS(position, rotation, scale).inverse;
                int no = o + 96;
                // The name's location is an offset relative to record byte 96, not to the start of
                // the file.
                sk.names[j] = LeagueBytes.ReadString(d, no + BitConverter.ToInt32(d, no), 256);
                // If two joints share a name, index keeps the later one.
                sk.index[sk.names[j]] = j;
            }
            for (int i = 0; i < influences; i++) sk.influences[i] = BitConverter.ToUInt16(d, influenceOffset + i * 2);
            return sk;
        }
    }

    internal class LeagueMeshPart
    {
        internal string name;
        internal int vertexStart, vertexCount, indexStart, indexCount;
    }

    internal class LeagueMesh
    {
        internal List<LeagueMeshPart> parts = new List<LeagueMeshPart>();
        internal ushort[] indices;
        internal Vector3[] positions;
        internal Vector3[] normals;
        internal Vector2[] uvs;
        internal byte[] boneIndices; // 4 influences per vertex
        internal float[] weights;    // 4 influences per vertex

        /// <summary>
        /// Version 4 adds 4 bytes before the counts and a vertex-size field at the start of a
        /// 48-byte block; other nonzero versions use a 52-byte vertex.
        /// </summary>
        internal static LeagueMesh Read(byte[] d)
        {
            if (BitConverter.ToUInt32(d, 0) != 0x00112233) throw new InvalidDataException("Unsupported .skn format");
            int version = BitConverter.ToUInt16(d, 4);
            if (version == 0) throw new InvalidDataException("Unsupported .skn version 0");
            var mesh = new LeagueMesh();
            // Each part record is 80 bytes: a 64-byte name, then vertex start, vertex count, index
            // start and index count.
            int pos = 8, partCount = BitConverter.ToInt32(d, pos);
            pos += 4;
            for (int i = 0; i < partCount; i++)
            {
                mesh.parts.Add(new LeagueMeshPart
                {
                    name = LeagueBytes.ReadString(d, pos, 64),
                    vertexStart = BitConverter.ToInt32(d, pos + 64),
                    vertexCount = BitConverter.ToInt32(d, pos + 68),
                    indexStart = BitConverter.ToInt32(d, pos + 72),
                    indexCount = BitConverter.ToInt32(d, pos + 76)
                });
                pos += 80;
            }
            if (version == 4) pos += 4;
            int indexCount = BitConverter.ToInt32(d, pos), vertexCount = BitConverter.ToInt32(d, pos + 4);
            pos += 8;
            // 52 bytes is 12 for position, 4 bone bytes, 16 for four weights, 12 for the normal
            // and 8 for the UV; a larger version 4 vertexSize only lengthens the stride, so
            // trailing bytes are skipped.
            int vertexSize = 52;
            if (version == 4)
            {
                vertexSize = BitConverter.ToInt32(d, pos);
                pos += 48;
            }
            mesh.indices = new ushort[indexCount];
            for (int i = 0; i < indexCount; i++) mesh.indices[i] = BitConverter.ToUInt16(d, pos + i * 2);
            pos += indexCount * 2;
            mesh.positions = new Vector3[vertexCount];
            mesh.normals = new Vector3[vertexCount];
            mesh.uvs = new Vector2[vertexCount];
            mesh.boneIndices = new byte[vertexCount * 4];
            mesh.weights = new float[vertexCount * 4];
            for (int v = 0; v < vertexCount; v++)
            {
                int o = pos + v * vertexSize;
                mesh.positions[v] = LeagueBytes.ReadVector3(d, o);
                for (int k = 0; k < 4; k++)
                {
                    mesh.boneIndices[v * 4 + k] = d[o + 12 + k];
                    mesh.weights[v * 4 + k] = BitConverter.ToSingle(d, o + 16 + k * 4);
                }
                mesh.normals[v] = LeagueBytes.ReadVector3(d, o + 32);
                mesh.uvs[v] = new Vector2(BitConverter.ToSingle(d, o + 44), BitConverter.ToSingle(d, o + 48));
            }
            return mesh;
        }
    }
}
