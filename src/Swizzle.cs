namespace HEPlugin
{
    /// <summary>
    /// The Xbox swizzle (Morton) order of a bitmap's pixels.
    /// </summary>
    public class Swizzle
    {
        int width;
        int height;
        int depth;

        public Swizzle(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        // The swizzled index of (x, y, z) interleaves their bits from the lowest, x's bit first,
        // then y's, then z's; each axis gives bits only while 2^bit is below its size. z = -1
        // means no z.
        public uint Swiz(int x, int y, int z)
        {
            uint result = 0;
            int bit = 0;
            for (int i = 0; (1 << i) < width || (1 << i) < height || (z != -1 && (1 << i) < depth); i++)
            {
                if ((1 << i) < width)
                    result |= (uint)((x >> i) & 1) << bit++;
                if ((1 << i) < height)
                    result |= (uint)((y >> i) & 1) << bit++;
                if (z != -1 && (1 << i) < depth)
                    result |= (uint)((z >> i) & 1) << bit++;
            }
            return result;
        }
    }
}
