/*
 * Checks how LeagueTextures decodes texture byte images: DXT1 four-colour and punch-through
 * blocks, DXT5 alpha in both modes, BGRA channel order, the placement of the top level with and
 * without a mip chain, and the centre-square icon. LoadPixels returns raw Color32 values for exact
 * comparison. Load returns a Texture2D and reports through hasAlpha whether the decoded pixels
 * carry alpha. LoadIcon builds a square sprite. A header that cannot be read makes all three
 * return null.
 */
using KatarinaMod.Modules.LeagueSkins;
using UnityEngine;
using Xunit;
using static KatarinaMod.Tests.TestData;

namespace KatarinaMod.Tests
{
    public class LeagueTextureTests
    {
        /// <summary>
        /// 16-bit 5-6-5 colours: Red fills the top five bits and Blue the bottom five.
        /// </summary>
        private const ushort Red = 0xF800, Blue = 0x001F;

        /// <summary>
        /// Width and height are discarded, since most tests compare pixel values only.
        /// </summary>
        private static Color32[] Pixels(byte[] d)
        {
            return LeagueTextures.LoadPixels(d, out _, out _);
        }

        private static void AssertColor(int r, int g, int b, int a, Color32 c)
        {
            // Comparing whole tuples reports all four channels when any one of them differs.
            Assert.Equal((r, g, b, a), (c.r, c.g, c.b, c.a));
        }

        [Fact]
        public void Dxt1FourColourBlockIsOpaque()
        {
            // Endpoints in descending order: two thirds blends and no transparent entry. 16 in a
            // 5-bit channel expands to 131.
            byte[] tex = Tex(4, 4, Dxt1, false, Dxt1Block(Red, (ushort)(16 << 11 | Blue), 0, 1, 2, 3));
            Color32[] p = Pixels(tex);

            // Index 2 weights the first endpoint two thirds: red (2 * 255 + 131) / 3 = 213 and
            // blue 255 / 3 = 85, so truncation, not rounding, is expected. Index 3 swaps the
            // weights to give 172 and 170.
            AssertColor(255, 0, 0, 255, p[0]);
            AssertColor(131, 0, 255, 255, p[1]);
            AssertColor(213, 0, 85, 255, p[2]);
            AssertColor(172, 0, 170, 255, p[3]);
            // Only the alpha flag is checked here; the returned texture is ignored.
            LeagueTextures.Load(tex, "t", out bool hasAlpha);
            Assert.False(hasAlpha);
        }

        [Fact]
        public void Dxt1PunchThroughBlockHasTransparentBlack()
        {
            // Endpoints not descending: a half blend and index 3 transparent.
            byte[] cutout = Tex(4, 4, Dxt1, false, Dxt1Block(Blue, Red, 0, 2, 3));
            Color32[] p = Pixels(cutout);

            AssertColor(0, 0, 255, 255, p[0]);
            // Half of blue and half of red: 255 / 2 = 127 in each channel, truncated.
            AssertColor(127, 0, 127, 255, p[1]);
            AssertColor(0, 0, 0, 0, p[2]);
            LeagueTextures.Load(cutout, "t", out bool hasAlpha);
            Assert.True(hasAlpha);

            // Equal endpoints are the punch-through mode too.
            byte[] equal = Tex(4, 4, Dxt1, false, Dxt1Block(Red, Red, 3));
            // The first pixel uses index 3 and comes out transparent black, even though both
            // endpoints are red.
            AssertColor(0, 0, 0, 0, Pixels(equal)[0]);
            LeagueTextures.Load(equal, "t", out hasAlpha);
            Assert.True(hasAlpha);

            // The same mode without any index 3 has nothing transparent.
            LeagueTextures.Load(Tex(4, 4, Dxt1, false, Dxt1Block(Blue, Red, 0, 2, 1)), "t", out hasAlpha);
            // The flag follows the decoded pixels, not just the block mode.
            Assert.False(hasAlpha);
        }

        [Fact]
        public void Dxt5DecodesBothAlphaModes()
        {
            // Colour endpoints ascending still give DXT5 the four-colour palette.
            byte[] colour = Dxt1Block(Blue, Red, 2, 0, 1, 3);
            byte[] eight = Tex(4, 4, Dxt5, false, Dxt5Block(255, 0, new[] { 0, 1, 2, 7 }, colour));
            Color32[] p = Pixels(eight);

            // Descending alpha endpoints 255 and 0 give eight steps: index 2 is 6 * 255 / 7 = 218
            // and index 7 is 255 / 7 = 36, both truncated. In the colour, index 2 is two thirds
            // blue: red 85, blue 170.
            Assert.Equal(new byte[] { 255, 0, 218, 36 }, new[] { p[0].a, p[1].a, p[2].a, p[3].a });
            AssertColor(85, 0, 170, 255, new Color32(p[0].r, p[0].g, p[0].b, 255));
            AssertColor(255, 0, 0, 255, new Color32(p[2].r, p[2].g, p[2].b, 255));

            // Endpoints not descending: four steps, then 6 = transparent and 7 = opaque.
            byte[] six = Tex(4, 4, Dxt5, false, Dxt5Block(0, 255, new[] { 2, 5, 6, 7 }, colour));
            p = Pixels(six);
            // With four steps between 0 and 255, index 2 is 255 / 5 = 51 and index 5 is 4 * 255 /
            // 5 = 204.
            Assert.Equal(new byte[] { 51, 204, 0, 255 }, new[] { p[0].a, p[1].a, p[2].a, p[3].a });

            LeagueTextures.Load(six, "t", out bool hasAlpha);
            Assert.True(hasAlpha);
        }

        [Fact]
        public void BgraSwapsRedAndBlue()
        {
            // Two pixels of four bytes each, in B, G, R, A order.
            byte[] tex = Tex(2, 1, Bgra8, false, new byte[] { 10, 20, 30, 40, 50, 60, 70, 80 });
            Color32[] p = LeagueTextures.LoadPixels(tex, out int width, out int height);

            Assert.Equal((2, 1), (width, height));
            AssertColor(30, 20, 10, 40, p[0]);
            AssertColor(70, 60, 50, 80, p[1]);
            LeagueTextures.Load(tex, "t", out bool hasAlpha);
            // Alphas of 40 and 80 make Load report alpha.
            Assert.True(hasAlpha);
        }

        [Fact]
        public void MipChainIsKeptOnlyWhenLevelSizesAddUp()
        {
            // 8x8 DXT1 levels: 32 + 8 + 8 + 8 bytes, smallest first, the top level last.
            byte[] small = Dxt1Block(Red, Blue), top = new byte[32];
            // Every block of the top level is index 3 in punch-through mode, so the top level is
            // fully transparent while the small levels are not. The alpha result therefore shows
            // which level was read.
            for (int i = 0; i < 4; i++) Dxt1Block(Blue, Red, 3).CopyTo(top, i * 8);
            byte[] chain = Tex(8, 8, Dxt1, true, small, small, small, top);

            Texture2D full = LeagueTextures.Load(chain, "full", out bool fullAlpha);
            // Four levels: 8x8, 4x4, 2x2 and 1x1.
            Assert.Equal(4, full.mipmapCount);
            Assert.Equal((8, 8), (full.width, full.height));
            // The alpha check reads the top level, at the end of the file.
            Assert.True(fullAlpha);

            // One stray level too many: only the top level is used, still taken from the end.
            byte[] partial = Tex(8, 8, Dxt1, true, small, small, small, small, top);
            Texture2D single = LeagueTextures.Load(partial, "single", out bool singleAlpha);
            Assert.Equal(1, single.mipmapCount);
            Assert.True(singleAlpha);
            // Transparent black in pixel 0 shows that LoadPixels also took the last 32 bytes.
            AssertColor(0, 0, 0, 0, Pixels(partial)[0]);
        }

        [Fact]
        public void TopLevelFollowsHeaderWithoutMipsAndEndsFileWithThem()
        {
            // 2x2 BGRA: 16 bytes; the 1x1 level (4 bytes) sits before it when mips are stored.
            byte[] top = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
            byte[] tail = { 99, 99, 99, 99 };
            // Without mips the top level is read right after the header, so the trailing 99s are
            // ignored; with mips it is read from the end, so the leading 99s are skipped.
            Color32[] plain = Pixels(Tex(2, 2, Bgra8, false, top, tail));
            Color32[] mipped = Pixels(Tex(2, 2, Bgra8, true, tail, top));

            // The first BGRA bytes 1, 2, 3, 4 come out as r 3, g 2, b 1, a 4.
            AssertColor(3, 2, 1, 4, plain[0]);
            AssertColor(15, 14, 13, 16, plain[3]);
            AssertColor(3, 2, 1, 4, mipped[0]);
            AssertColor(15, 14, 13, 16, mipped[3]);
        }

        [Fact]
        public void IconTakesCentreSquareFlipped()
        {
            // 4x2: the centre square is columns 1 and 2; pixel value = 10 * row + column.
            var data = new byte[4 * 2 * 4];
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 4; x++)
                    data[(y * 4 + x) * 4 + 2] = (byte)(10 * y + x);
            Sprite icon = LeagueTextures.LoadIcon(Tex(4, 2, Bgra8, false, data), "icon");

            Assert.Equal((2, 2), (icon.texture.width, icon.texture.height));
            Assert.Equal(2f, icon.rect.width);
            Color32[] p = icon.texture.GetPixels32();
            // Source row 1 (11, 12) comes first in the result and row 0 (1, 2) after it, so the
            // rows are reversed.
            Assert.Equal(new byte[] { 11, 12, 1, 2 }, new[] { p[0].r, p[1].r, p[2].r, p[3].r });
        }

        [Fact]
        public void UnreadableHeaderGivesNull()
        {
            byte[] good = Tex(4, 4, Dxt1, false, Dxt1Block(Red, Blue));
            byte[] wrongMagic = (byte[])good.Clone();
            // Byte 2 is the X of the TEX magic.
            wrongMagic[2] = (byte)'Y';
            byte[] wrongFormat = (byte[])good.Clone();
            // Byte 9 holds the format, as in tooShort below, and 0x01 must be rejected.
            wrongFormat[9] = 0x01;
            // A header for a 4x4 DXT1 texture with no block data after it.
            byte[] tooShort = new byte[] { (byte)'T', (byte)'E', (byte)'X', 0, 4, 0, 4, 0, 1, Dxt1, 0 };

            // Null input is covered too: each entry point must return null, and Load must report
            // no alpha.
            foreach (byte[] d in new[] { null, wrongMagic, wrongFormat, tooShort })
            {
                Assert.Null(LeagueTextures.Load(d, "t", out bool hasAlpha));
                Assert.False(hasAlpha);
                Assert.Null(LeagueTextures.LoadPixels(d, out _, out _));
                Assert.Null(LeagueTextures.LoadIcon(d, "t"));
            }
        }
    }
}
