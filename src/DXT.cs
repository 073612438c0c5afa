using System;

namespace HEPlugin
{
    /// <summary>
    /// Decodes DXT compressed bitmaps into what a Format32bppArgb bitmap holds in memory:
    /// B, G, R, A per pixel, rows top-down.
    /// </summary>
    public class DXT
    {
        public static byte[] DecodeDXT1(int height, int width, byte[] data)
        {
            return Decode(height, width, data, 1);
        }

        public static byte[] DecodeDXT23(int height, int width, byte[] data)
        {
            return Decode(height, width, data, 3);
        }

        public static byte[] DecodeDXT45(int height, int width, byte[] data)
        {
            return Decode(height, width, data, 5);
        }

        // Each block holds 4x4 pixels: DXT1 an 8-byte colour block, the others 8 bytes of alpha
        // before it. Blocks run left to right, top to bottom.
        private static byte[] Decode(int height, int width, byte[] data, int dxt)
        {
            byte[] pixels = new byte[width * height * 4];
            byte[] alpha = new byte[16];
            int blockSize = (dxt == 1) ? 8 : 16;
            int pos = 0;
            for (int by = 0; by < height; by += 4)
            {
                for (int bx = 0; bx < width; bx += 4, pos += blockSize)
                {
                    if (dxt == 3)
                        ExplicitAlpha(data, pos, alpha);
                    else if (dxt == 5)
                        InterpolatedAlpha(data, pos, alpha);
                    byte[] palette = Palette(data, pos + blockSize - 8, dxt == 1);
                    uint indices = BitConverter.ToUInt32(data, pos + blockSize - 4);

                    for (int p = 0; p < 16; p++)
                    {
                        int x = bx + p % 4, y = by + p / 4;
                        if (x >= width || y >= height)
                            continue;
                        int c = (int)((indices >> (2 * p)) & 3) * 4;
                        int o = (y * width + x) * 4;
                        pixels[o] = palette[c];
                        pixels[o + 1] = palette[c + 1];
                        pixels[o + 2] = palette[c + 2];
                        pixels[o + 3] = (dxt == 1) ? palette[c + 3] : alpha[p];
                    }
                }
            }
            return pixels;
        }

        // The four BGRA colours of a colour block. DXT1 with colour0 <= colour1 has three colours
        // and a transparent black; the other formats always use four colours.
        private static byte[] Palette(byte[] data, int pos, bool dxt1)
        {
            ushort c0 = BitConverter.ToUInt16(data, pos);
            ushort c1 = BitConverter.ToUInt16(data, pos + 2);
            bool fourColours = !dxt1 || c0 > c1;
            byte[] p = new byte[16];
            R5G6B5(c0, p, 0);
            R5G6B5(c1, p, 4);
            for (int i = 0; i < 3; i++)
            {
                if (fourColours)
                {
                    p[8 + i] = (byte)((2 * p[i] + p[4 + i]) / 3);
                    p[12 + i] = (byte)((p[i] + 2 * p[4 + i]) / 3);
                }
                else
                    p[8 + i] = (byte)((p[i] + p[4 + i]) / 2);
            }
            p[3] = p[7] = p[11] = 255;
            p[15] = (byte)(fourColours ? 255 : 0);
            return p;
        }

        private static void R5G6B5(ushort c, byte[] p, int o)
        {
            int b = c & 0x1F, g = (c >> 5) & 0x3F, r = c >> 11;
            p[o] = (byte)((b << 3) | (b >> 2));
            p[o + 1] = (byte)((g << 2) | (g >> 4));
            p[o + 2] = (byte)((r << 3) | (r >> 2));
        }

        // DXT2AND3: 4 bits of alpha per pixel, the first pixel in the low nibble.
        private static void ExplicitAlpha(byte[] data, int pos, byte[] alpha)
        {
            ulong bits = BitConverter.ToUInt64(data, pos);
            for (int p = 0; p < 16; p++)
                alpha[p] = (byte)(((bits >> (4 * p)) & 0xF) * 17);
        }

        // DXT4AND5: alpha0, alpha1, then 3-bit indices into the values between them.
        private static void InterpolatedAlpha(byte[] data, int pos, byte[] alpha)
        {
            int a0 = data[pos], a1 = data[pos + 1];
            int[] values = new int[8];
            values[0] = a0;
            values[1] = a1;
            if (a0 > a1)
            {
                for (int i = 1; i < 7; i++)
                    values[i + 1] = ((7 - i) * a0 + i * a1) / 7;
            }
            else
            {
                for (int i = 1; i < 5; i++)
                    values[i + 1] = ((5 - i) * a0 + i * a1) / 5;
                values[6] = 0;
                values[7] = 255;
            }

            ulong bits = 0;
            for (int i = 0; i < 6; i++)
                bits |= (ulong)data[pos + 2 + i] << (8 * i);
            for (int p = 0; p < 16; p++)
                alpha[p] = (byte)values[(bits >> (3 * p)) & 7];
        }
    }
}
