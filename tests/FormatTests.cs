using HEPlugin;
using Xunit;

namespace BitmapsTests
{
    /// <summary>
    /// The block rules of DXT and the swizzle order that the preview and Extract rest on.
    /// </summary>
    public class FormatTests
    {
        static byte[] Pixel(byte[] pixels, int index)
        {
            return new[] { pixels[index * 4], pixels[index * 4 + 1], pixels[index * 4 + 2], pixels[index * 4 + 3] };
        }

        [Fact]
        public void Dxt1_ThreeColourModeHasATransparentIndex()
        {
            // colour0 (blue) <= colour1 (red); pixels 0 to 3 take indices 0 to 3.
            byte[] pixels = DXT.DecodeDXT1(4, 4, new byte[] { 0x1F, 0x00, 0x00, 0xF8, 0xE4, 0, 0, 0 });
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(pixels, 0));
            Assert.Equal(new byte[] { 127, 0, 127, 255 }, Pixel(pixels, 2));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(pixels, 3));
        }

        [Fact]
        public void Dxt23_HasExplicitAlphaAndFourColours()
        {
            // Alphas 15 and 1; colour0 (blue) <= colour1 (red) still gives the two thirds.
            byte[] pixels = DXT.DecodeDXT23(4, 4, new byte[] { 0x1F, 0, 0, 0, 0, 0, 0, 0, 0x1F, 0x00, 0x00, 0xF8, 0x0E, 0, 0, 0 });
            Assert.Equal(new byte[] { 170, 0, 85, 255 }, Pixel(pixels, 0));
            Assert.Equal(new byte[] { 85, 0, 170, 17 }, Pixel(pixels, 1));
        }

        [Fact]
        public void Dxt45_InterpolatesAlphaInBothModes()
        {
            // Two blocks side by side, pixels 0 to 2 with alpha indices 2, 6 and 7.
            byte[] block = { 0, 0, 0xF2, 0x01, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0 };
            byte[] data = new byte[32];
            block.CopyTo(data, 0);
            block.CopyTo(data, 16);
            data[0] = 200; data[1] = 100;
            data[16] = 100; data[17] = 200;

            byte[] pixels = DXT.DecodeDXT45(4, 8, data);
            Assert.Equal(new byte[] { 185, 128, 114 }, new[] { pixels[3], pixels[7], pixels[11] });
            Assert.Equal(new byte[] { 120, 0, 255 }, new[] { pixels[16 + 3], pixels[16 + 7], pixels[16 + 11] });
        }

        [Fact]
        public void Swizzle_InterleavesOnlyTheBitsEachSideHas()
        {
            Swizzle swizzle = new Swizzle(16, 4, 1);
            Assert.Equal(3u, swizzle.Swiz(1, 1, -1));
            Assert.Equal(16u, swizzle.Swiz(4, 0, -1));
            Assert.Equal(42u, swizzle.Swiz(8, 3, -1));
            Assert.Equal(63u, swizzle.Swiz(15, 3, -1));
        }
    }
}
