/*
 * Decodes League .tex textures stored as DXT1, DXT5 or uncompressed BGRA. Every entry point
 * validates the 12-byte header with ReadHeader, and LevelSize and LevelSizes compute the bytes
 * each mip level takes. Load hands the stored data straight to a Unity texture. LoadPixels and
 * LoadIcon instead decode the largest level to Color32 pixels with Decode, which unpacks 4x4
 * blocks through a per-block colour palette and, for DXT5, an alpha table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatarinaMod.Modules.LeagueSkins
{
    /// <summary>League ships .tex files, not PNG - decode DXT1/DXT5 (and uncompressed BGRA).</summary>
    internal static class LeagueTextures
    {
        private const int Dxt1 = 0x0a, Dxt5 = 0x0c, Bgra8 = 0x14;

        /// <summary>
        /// Requires at least 12 bytes starting with the letters TEX; width and height are 16-bit at
        /// bytes 4 and 6, the format byte is at 9, and a nonzero byte 11 marks stored mips. Returns
        /// false for other formats, with the out values still filled.
        /// </summary>
        private static bool ReadHeader(byte[] d, out int width, out int height, out int format, out bool hasMips)
        {
            width = height = format = 0;
            hasMips = false;
            if (d == null || d.Length < 12 || d[0] != 'T' || d[1] != 'E' || d[2] != 'X') return false;
            width = BitConverter.ToUInt16(d, 4);
            height = BitConverter.ToUInt16(d, 6);
            format = d[9];
            hasMips = d[11] != 0;
            return format == Dxt1 || format == Dxt5 || format == Bgra8;
        }

        /// <summary>
        /// Compressed levels are 4x4 blocks rounded up, 8 bytes each for DXT1 and 16 for DXT5, so a
        /// 6x6 DXT1 level is 2x2 blocks, 32 bytes; BGRA takes 4 bytes per pixel.
        /// </summary>
        private static int LevelSize(int format, int width, int height)
        {
            return format == Bgra8
                ? width * height * 4
                : Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * (format == Dxt1 ? 8 : 16);
        }

        /// <summary>
        /// Lists sizes from full size down to 1x1, halving each side but never below 1; 8x8 DXT1
        /// gives 32, 8, 8, 8.
        /// </summary>
        private static List<int> LevelSizes(int format, int width, int height)
        {
            var sizes = new List<int>();
            while (true)
            {
                sizes.Add(LevelSize(format, width, height));
                if (width == 1 && height == 1) break;
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
            }
            return sizes;
        }

        /// <summary>
        /// With mips the largest level is stored last, so it is taken from the end of the data;
        /// without them it follows the header at byte 12.
        /// </summary>
        private static byte[] TopLevel(byte[] d, int format, int width, int height, bool hasMips)
        {
            int size = LevelSize(format, width, height);
            var data = new byte[size];
            Array.Copy(d, hasMips ? d.Length - size : 12, data, 0, size);
            return data;
        }

        /// <summary>RAW uploads keep a genuine mip chain when the stored levels add up;
        /// otherwise only the top level is uploaded.</summary>
        internal static Texture2D Load(byte[] d, string name, out bool hasAlpha)
        {
            hasAlpha = false;
            if (!ReadHeader(d, out int width, out int height, out int format, out bool hasMips)) return null;
            var unityFormat = format == Dxt5 ? TextureFormat.DXT5
                : format == Dxt1 ? TextureFormat.DXT1 : TextureFormat.BGRA32;
            var sizes = LevelSizes(format, width, height);
            // The full chain is used only when the level sizes add up to exactly the bytes after
            // the header, 56 in the 8x8 DXT1 case.
            bool rawMips = hasMips && System.Linq.Enumerable.Sum(sizes) == d.Length - 12;
            byte[] raw;
            if (rawMips)
            {
                // Smallest level first in the file, largest first in Unity's chain.
                raw = new byte[System.Linq.Enumerable.Sum(sizes)];
                // Walks backward from the end, so the largest level, stored last, is copied first
                // into raw.
                int src = d.Length, dst = 0;
                foreach (int s in sizes)
                {
                    src -= s;
                    Array.Copy(d, src, raw, dst, s);
                    dst += s;
                }
            }
            else
            {
                raw = TopLevel(d, format, width, height, hasMips);
            }
            var texture = new Texture2D(width, height, unityFormat, rawMips);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.LoadRawTextureData(raw);
            // Passing makeNoLongerReadable as true releases the CPU-side copy, so alpha is checked
            // on the original bytes below.
            texture.Apply(false, true);
            var top = TopLevel(d, format, width, height, hasMips);
            // DXT5 and BGRA always count as having alpha; DXT1 does only when some top-level block
            // uses its transparent index.
            hasAlpha = format == Dxt5 || format == Bgra8 || (format == Dxt1 && Dxt1HasAlpha(top));
            return texture;
        }

        /// <summary>DXT1 has a 1-bit alpha mode (punch-through cutouts).</summary>
        private static bool Dxt1HasAlpha(byte[] data)
        {
            // Reads each 8-byte block's two endpoint colours and, when the block is in 3-colour
            // mode, its sixteen 2-bit indices; one transparent pixel anywhere returns true.
            for (int i = 0; i + 8 <= data.Length; i += 8)
            {
                ushort a = BitConverter.ToUInt16(data, i), b = BitConverter.ToUInt16(data, i + 2);
                if (a > b) continue; // 4-color block, opaque
                uint t = BitConverter.ToUInt32(data, i + 4);
                for (int j = 0; j < 16; j++)
                    if (((t >> (j * 2)) & 3) == 3) return true; // 3 = transparent black
            }
            return false;
        }

        /// <summary>
        /// Returns the largest level decoded in stored row order, or null for an unreadable header;
        /// width and height come from the header.
        /// </summary>
        internal static Color32[] LoadPixels(byte[] d, out int width, out int height)
        {
            if (!ReadHeader(d, out width, out height, out int format, out bool hasMips)) return null;
            return Decode(TopLevel(d, format, width, height, hasMips), format, width, height);
        }


        /// <summary>Icon art: centred square part, flipped vertically.</summary>
        internal static Sprite LoadIcon(byte[] d, string name)
        {
            if (!ReadHeader(d, out int width, out int height, out int format, out bool hasMips)) return null;
            var pixels = Decode(TopLevel(d, format, width, height, hasMips), format, width, height);
            // Crops the centre square of the longer side, e.g. 128x64 gives 64x64 starting at x =
            // 32, and 64x128 gives 64x64 starting at y = 32.
            int size = Math.Min(width, height), x0 = (width - size) / 2, y0 = (height - size) / 2;
            // Row y of the crop is written to row size-1-y, so the first stored row ends up at the
            // bottom, where Texture2D pixel data starts.
            var flipped = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    flipped[(size - 1 - y) * size + x] = pixels[(y0 + y) * width + x0 + x];
            var icon = new Texture2D(size, size, TextureFormat.RGBA32, false);
            icon.name = name;
            icon.SetPixels32(flipped);
            icon.Apply();
            return Sprite.Create(icon, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Expands 5-6-5 packed colour to 8 bits per channel, so red 31 gives 255 and green 32
        /// gives 129; alpha is always opaque.
        /// </summary>
        private static Color32 Color565(ushort c) => new Color32(
            (byte)((c >> 11 & 31) * 255 / 31), (byte)((c >> 5 & 63) * 255 / 63), (byte)((c & 31) * 255 / 31), 255);

        /// <summary>
        /// Weighted average of two colours: weights 2 and 1 give the colour one third of the way
        /// from a to b; the result is opaque.
        /// </summary>
        private static Color32 Mix(Color32 a, Color32 b, int wa, int wb)
        {
            int t = wa + wb;
            return new Color32((byte)((a.r * wa + b.r * wb) / t), (byte)((a.g * wa + b.g * wb) / t), (byte)((a.b * wa + b.b * wb) / t), 255);
        }

        private static Color32[] Decode(byte[] data, int format, int width, int height)
        {
            var pixels = new Color32[width * height];
            if (format == Bgra8)
            {
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(data[i * 4 + 2], data[i * 4 + 1], data[i * 4], data[i * 4 + 3]);
                return pixels;
            }
            int block = format == Dxt1 ? 8 : 16;
            int blocksX = Math.Max(1, (width + 3) / 4), blocksY = Math.Max(1, (height + 3) / 4);
            var palette = new Color32[4];
            var alpha = new byte[8];
            for (int by = 0; by < blocksY; by++)
                for (int bx = 0; bx < blocksX; bx++)
                {
                    int offset = (by * blocksX + bx) * block;
                    ulong bits = 0;
                    if (format == Dxt5)
                    {
                        alpha[0] = data[offset]; alpha[1] = data[offset + 1];
                        // DXT5 alpha endpoints build an 8-entry table: when the first is greater,
                        // six interpolated steps follow, so 210 and 0 give 180, 150, 120, 90, 60,
                        // 30; otherwise four steps plus fixed 0 and 255.
                        if (alpha[0] > alpha[1])
                        {
                            for (int i = 1; i < 7; i++) alpha[i + 1] = (byte)(((7 - i) * alpha[0] + i * alpha[1]) / 7);
                        }
                        else
                        {
                            for (int i = 1; i < 5; i++) alpha[i + 1] = (byte)(((5 - i) * alpha[0] + i * alpha[1]) / 5);
                            alpha[6] = 0; alpha[7] = 255;
                        }
                        // The next six bytes hold sixteen 3-bit alpha indices packed low bits
                        // first into one 48-bit value; the colour half follows at byte 8.
                        for (int i = 0; i < 6; i++) bits |= (ulong)data[offset + 2 + i] << (i * 8);
                        offset += 8;
                    }
                    ushort c0 = BitConverter.ToUInt16(data, offset), c1 = BitConverter.ToUInt16(data, offset + 2);
                    palette[0] = Color565(c0);
                    palette[1] = Color565(c1);
                    // DXT5 colour halves always use four colours whatever the endpoint order; DXT1
                    // drops to three colours plus transparent black when c0 is not greater than
                    // c1.
                    if (c0 > c1 || format == Dxt5)
                    {
                        palette[2] = Mix(palette[0], palette[1], 2, 1);
                        palette[3] = Mix(palette[0], palette[1], 1, 2);
                    }
                    else
                    {
                        palette[2] = Mix(palette[0], palette[1], 1, 1);
                        palette[3] = new Color32(0, 0, 0, 0);
                    }
                    uint lookup = BitConverter.ToUInt32(data, offset + 4);
                    for (int py = 0; py < 4; py++)
                        for (int px = 0; px < 4; px++)
                        {
                            int x = bx * 4 + px, y = by * 4 + py;
                            // Pixels past the right or bottom edge of a partial block are skipped,
                            // so a 6-wide texture decodes only two columns of its second block
                            // column.
                            if (x >= width || y >= height) continue;
                            int i = py * 4 + px;
                            // Each pixel takes a 2-bit colour index and, for DXT5, a 3-bit alpha
                            // index, both read in pixel order from the low bits.
                            var color = palette[(lookup >> (i * 2)) & 3];
                            if (format == Dxt5) color.a = alpha[(bits >> (i * 3)) & 7];
                            pixels[y * width + x] = color;
                        }
                }
            return pixels;
        }
    }
}
