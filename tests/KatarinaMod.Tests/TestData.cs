/*
 * Builds byte images of League .skn, .skl and .tex files and of DXT1 and DXT5 blocks, laid out as
 * the tested readers expect. It also builds in-memory skeletons, scene objects and a vector
 * assertion for the other test classes. Skn writes its fields in sequence through a BinaryWriter.
 * Skl fills a zeroed array at fixed offsets, so header bytes it doesn't set stay zero. Optional
 * parameters let a test vary just the field it probes, such as the vertex stride or the magic
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KatarinaMod.Modules.LeagueSkins;
using UnityEngine;

namespace KatarinaMod.Tests
{
    // Small hand-made League files and scene pieces shared by the tests.
    internal static class TestData
    {
        /// <summary>
        /// One .skn vertex as written: 12 bytes of position, one byte per bone, four bytes per
        /// weight, 12 of normal and 8 of uv. With four bones and four weights that is 52 bytes.
        /// </summary>
        internal struct Vertex
        {
            internal Vector3 position;
            internal byte[] bones;
            internal float[] weights;
            internal Vector3 normal;
            internal Vector2 uv;
        }

        /// <summary>
        /// Puts the whole weight on the given bone in slot 0 and zero weight on the other three
        /// slots; the uv repeats x and y.
        /// </summary>
        internal static Vertex V(float x, float y, float z, byte bone = 0, float weight = 1f)
        {
            return new Vertex
            {
                position = new Vector3(x, y, z),
                bones = new byte[] { bone, 0, 0, 0 },
                weights = new[] { weight, 0f, 0f, 0f },
                normal = Vector3.up,
                uv = new Vector2(x, y)
            };
        }

        // .skn: magic, version, parts of 80 bytes, (version 4: 4 bytes), counts, (version 4: vertex
        // size + 44 header bytes), 16-bit indices, vertices of vertexSize bytes (the first 52 read).
        internal static byte[] Skn(int version, LeagueMeshPart[] parts, ushort[] indices, Vertex[] vertices, int vertexSize = 52)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(0x00112233u);
            // The version as 16 bits, then a second 16-bit field always written as 1, then the
            // 32-bit part count.
            w.Write((ushort)version);
            w.Write((ushort)1);
            w.Write(parts.Length);
            foreach (LeagueMeshPart part in parts)
            {
                // Names are ASCII and zero-padded to 64 bytes; a longer name makes CopyTo throw.
                // With the four ints after it, each part takes 80 bytes.
                var name = new byte[64];
                System.Text.Encoding.ASCII.GetBytes(part.name).CopyTo(name, 0);
                w.Write(name);
                w.Write(part.vertexStart);
                w.Write(part.vertexCount);
                w.Write(part.indexStart);
                w.Write(part.indexCount);
            }
            // Only version 4 writes these four bytes, which the reader has to skip.
            if (version == 4) w.Write(0xDEADBEEFu);
            w.Write(indices.Length);
            w.Write(vertices.Length);
            if (version == 4)
            {
                // Only version 4 stores the stride; the eleven floats after it take 44 bytes.
                w.Write(vertexSize);
                // Vertex type, bounding box and sphere: filled with junk the reader must skip.
                for (int i = 0; i < 11; i++) w.Write(7777f);
            }
            // Each index takes two bytes, and all indices come before the first vertex.
            foreach (ushort index in indices) w.Write(index);
            foreach (Vertex v in vertices)
            {
                Write(w, v.position);
                w.Write(v.bones);
                foreach (float weight in v.weights) w.Write(weight);
                Write(w, v.normal);
                w.Write(v.uv.x);
                w.Write(v.uv.y);
                // Stride padding the reader must step over.
                for (int i = 52; i < vertexSize; i++) w.Write((byte)0xEE);
            }
            return stream.ToArray();
        }

        internal struct Joint
        {
            internal string name;
            internal short parent;
            internal Vector3 position;
            internal Vector3 scale;
            internal Quaternion rotation;
        }

        // .skl (magic 0x22FD4FC3 at 4): joints of 100 bytes at the offset in the header, names
        // stored after the influences, each reached by an offset relative to its own field.
        internal static byte[] Skl(Joint[] joints, ushort[] influences, uint magic = 0x22FD4FC3)
        {
            // Layout trace: with 2 joints and 3 influences, the joints fill bytes 64–263, the
            // influences fill 264–269, and the names start at 270.
            const int header = 64;
            int jointOffset = header, influenceOffset = header + joints.Length * 100;
            int nameOffset = influenceOffset + influences.Length * 2;
            var nameStarts = new int[joints.Length];
            var names = new List<byte>();
            for (int j = 0; j < joints.Length; j++)
            {
                // Each name's absolute start is recorded before its bytes are added, and each name
                // ends in a zero byte.
                nameStarts[j] = nameOffset + names.Count;
                names.AddRange(System.Text.Encoding.ASCII.GetBytes(joints[j].name));
                names.Add(0);
            }
            // The array ends right after the last name, and its length is also stored at offset 0.
            var d = new byte[nameOffset + names.Count];
            BitConverter.GetBytes(d.Length).CopyTo(d, 0);
            BitConverter.GetBytes(magic).CopyTo(d, 4);
            // The joint count goes in as 16 bits at 14, the influence count as 32 bits at 16, and
            // the joint and influence offsets at 20 and 28.
            BitConverter.GetBytes((ushort)joints.Length).CopyTo(d, 14);
            BitConverter.GetBytes((uint)influences.Length).CopyTo(d, 16);
            BitConverter.GetBytes(jointOffset).CopyTo(d, 20);
            BitConverter.GetBytes(influenceOffset).CopyTo(d, 28);
            for (int j = 0; j < joints.Length; j++)
            {
                // Within each 100-byte record: parent at +4, position at +56, scale at +68,
                // rotation x, y, z at +80, w at +92 and the name offset at +96.
                int o = jointOffset + j * 100;
                BitConverter.GetBytes(joints[j].parent).CopyTo(d, o + 4);
                Put(d, o + 56, joints[j].position);
                Put(d, o + 68, joints[j].scale);
                Quaternion q = joints[j].rotation;
                Put(d, o + 80, new Vector3(q.x, q.y, q.z));
                BitConverter.GetBytes(q.w).CopyTo(d, o + 92);
                // For joint 0, whose record starts at 64 and whose name sits at 270, this stores
                // 270 − 160 = 110.
                BitConverter.GetBytes(nameStarts[j] - (o + 96)).CopyTo(d, o + 96);
            }
            // Each influence takes 16 bits, in the order given.
            for (int i = 0; i < influences.Length; i++) BitConverter.GetBytes(influences[i]).CopyTo(d, influenceOffset + i * 2);
            names.CopyTo(d, nameOffset);
            return d;
        }

        // .tex: "TEX", width, height, format at 9, mip flag at 11, then the payload.
        internal static byte[] Tex(int width, int height, int format, bool mips, params byte[][] payload)
        {
            var stream = new MemoryStream();
            stream.Write(new byte[] { (byte)'T', (byte)'E', (byte)'X', 0 }, 0, 4);
            stream.Write(BitConverter.GetBytes((ushort)width), 0, 2);
            stream.Write(BitConverter.GetBytes((ushort)height), 0, 2);
            stream.Write(new byte[] { 1, (byte)format, 0, (byte)(mips ? 1 : 0) }, 0, 4);
            foreach (byte[] part in payload) stream.Write(part, 0, part.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// Values for the format byte that Tex writes at offset 9.
        /// </summary>
        internal const int Dxt1 = 0x0a, Dxt5 = 0x0c, Bgra8 = 0x14;

        // One DXT1 colour block: two 565 endpoints and 2-bit indices, pixel 0 in the low bits.
        internal static byte[] Dxt1Block(ushort c0, ushort c1, params int[] indices)
        {
            // Eight bytes: c0 at 0, c1 at 2 and the 32-bit index word at 4.
            var b = new byte[8];
            BitConverter.GetBytes(c0).CopyTo(b, 0);
            BitConverter.GetBytes(c1).CopyTo(b, 2);
            uint lookup = 0;
            // Pixel i takes bits 2i and 2i+1, so indices 1 and 2 give 1 | 2<<2 = 9. Sixteen
            // indices fill the word.
            for (int i = 0; i < indices.Length; i++) lookup |= (uint)indices[i] << (i * 2);
            BitConverter.GetBytes(lookup).CopyTo(b, 4);
            return b;
        }

        // One DXT5 block: two alpha endpoints, 3-bit alpha codes, then a colour block.
        internal static byte[] Dxt5Block(byte a0, byte a1, int[] alphaCodes, byte[] colour)
        {
            // Sixteen bytes: the alpha endpoints at 0 and 1, 48 bits of codes at 2–7, and the
            // colour block at 8.
            var b = new byte[16];
            b[0] = a0;
            b[1] = a1;
            ulong bits = 0;
            // Code i takes bits 3i to 3i+2, so codes 1 and 7 give 1 | 7<<3 = 57. Only the low six
            // bytes are stored.
            for (int i = 0; i < alphaCodes.Length; i++) bits |= (ulong)alphaCodes[i] << (i * 3);
            for (int i = 0; i < 6; i++) b[2 + i] = (byte)(bits >> (i * 8));
            // A colour array longer than eight bytes makes CopyTo throw.
            colour.CopyTo(b, 8);
            return b;
        }

        // A plain League skeleton whose rest matrices place each joint at its position.
        internal static LeagueSkeleton Skeleton(string[] names, int[] parents, Vector3[] positions)
        {
            // Each rest matrix is only its own joint's translation; parents are stored but not
            // applied. Influences start empty, and tests that need them set them afterward.
            var sk = new LeagueSkeleton { names = names, parents = parents, rest = new Matrix4x4[names.Length], influences = new ushort[0] };
            for (int j = 0; j < names.Length; j++)
            {
                sk.rest[j] = Matrix4x4.Translate(positions[j]);
                sk.index[names[j]] = j;
            }
            return sk;
        }

        internal static GameObject Bone(string name, Transform parent, Vector3 position)
        {
            var go = new GameObject(name);
            // SetParent keeps local values, and the world position is set afterward, so the bone
            // ends at the given world point whatever its parent's transform. A null parent leaves
            // it at the root.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        // A terrain block on the world layer (11) whose top face lies at y = top.
        internal static GameObject Ground(float xMin, float xMax, float zMin, float zMax, float top)
        {
            var go = new GameObject("Ground");
            go.layer = 11;
            // The box is 1 high and centred half a unit below top. With top = 2, the centre is at
            // y = 1.5 and the box spans 1 to 2; x and z span the given bounds.
            go.transform.position = new Vector3((xMin + xMax) / 2f, top - 0.5f, (zMin + zMax) / 2f);
            go.AddComponent<BoxCollider>().size = new Vector3(xMax - xMin, 1f, zMax - zMin);
            return go;
        }

        internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-4f)
        {
            // Passes when the distance between the two vectors is at most the tolerance; the
            // message shows both.
            Xunit.Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Writes 12 bytes: x, y, then z.
        /// </summary>
        private static void Write(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        /// <summary>
        /// Same 12-byte x, y, z layout as Write, copied into the array at o.
        /// </summary>
        private static void Put(byte[] d, int o, Vector3 v)
        {
            BitConverter.GetBytes(v.x).CopyTo(d, o);
            BitConverter.GetBytes(v.y).CopyTo(d, o + 4);
            BitConverter.GetBytes(v.z).CopyTo(d, o + 8);
        }
    }
}
