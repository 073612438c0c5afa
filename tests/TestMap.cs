using System.Collections.Generic;
using System.IO;
using System.Text;
using HEPlugin;

namespace BitmapsTests
{
    /// <summary>
    /// Writes a small Xbox Halo 2 map: the header, the
    /// pixels from offset 2048, the tag names, the index, then the meta of two tags, a scenario
    /// and the bitm tag (tag index 1) with the blocks added. The same pixels written as shared.map
    /// serve the blocks whose LODs lie there.
    /// </summary>
    class TestMap
    {
        public const uint Local = 0, MainMenu = 0x40000000, Shared = 0x80000000;
        const uint PixelStart = 2048, MetaAddress = 0x80061000;

        MemoryStream pixels = new MemoryStream();
        MemoryStream blocks = new MemoryStream();
        int blockCount;

        /// Adds a bitmap block whose LODs (at most six) are stored in the map that location names.
        public TestMap Add(ushort width, ushort height, BitmFormat format, ushort flags, uint location, params byte[][] lods)
        {
            BinaryWriter w = new BinaryWriter(blocks);
            long start = blocks.Position;
            w.Write(0xE1750000u + (uint)blockCount++);
            foreach (ushort field in new ushort[] { width, height, 1, 0, (ushort)format, flags, 0, 0, 0, 0 })
                w.Write(field);
            w.Write(0u);
            for (int i = 0; i < 6; i++)
            {
                w.Write(i < lods.Length ? (PixelStart + (uint)pixels.Position | location) : 0xFFFFFFFF);
                if (i < lods.Length)
                    pixels.Write(lods[i], 0, lods[i].Length);
            }
            for (int i = 0; i < 6; i++)
                w.Write(i < lods.Length ? (uint)lods[i].Length : 0u);
            blocks.Position = start + 116;
            blocks.SetLength(blocks.Position);
            return this;
        }

        public void Write(string path)
        {
            string[] names = { "scenarios\\test\\test", "test\\bitmaps\\test_bitmap" };
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            ms.Position = PixelStart;
            w.Write(pixels.ToArray());

            uint nameTable = (uint)ms.Position;
            List<uint> nameOffsets = new List<uint>();
            foreach (string name in names)
            {
                nameOffsets.Add((uint)ms.Position - nameTable);
                w.Write(Encoding.ASCII.GetBytes(name + "\0"));
            }
            uint nameTableSize = (uint)ms.Position - nameTable;
            uint nameIndex = (uint)ms.Position;
            foreach (uint offset in nameOffsets)
                w.Write(offset);

            // The index: its header, two classes, two tags. One magic maps every file offset past
            // it to its virtual address.
            uint index = (uint)ms.Position;
            uint indexSize = 0x20 + 2 * 12 + 2 * 16;
            uint magic = MetaAddress - (index + indexSize);
            uint bitmAddress = MetaAddress + 16, bitmSize = 0x50 + (uint)blocks.Length;
            w.Write(index + 0x20 + magic);
            w.Write(2);
            w.Write(index + 0x20 + 2 * 12 + magic);
            w.Write(0xE1740000u);
            w.Write(0xE1740001u);
            w.Write(0);
            w.Write(2);
            w.Write(Encoding.ASCII.GetBytes("sgat"));
            foreach (string cls in new[] { "rncs", "mtib" })
            {
                w.Write(Encoding.ASCII.GetBytes(cls));
                w.Write(0xFFFFFFFF);
                w.Write(0xFFFFFFFF);
            }
            w.Write(Encoding.ASCII.GetBytes("rncs"));
            w.Write(0xE1740000u);
            w.Write(MetaAddress);
            w.Write(16);
            w.Write(Encoding.ASCII.GetBytes("mtib"));
            w.Write(0xE1740001u);
            w.Write(bitmAddress);
            w.Write(bitmSize);

            // Meta: the scenario's 16 bytes, then the bitm tag with its blocks at +0x50.
            w.Write(new byte[16 + 0x44]);
            w.Write(blockCount);
            w.Write(bitmAddress + 0x50);
            w.Write(new byte[4]);
            w.Write(blocks.ToArray());

            uint fileSize = (uint)ms.Length;
            ms.Position = 0;
            w.Write(Encoding.ASCII.GetBytes("daeh"));
            w.Write(8);
            w.Write(fileSize);
            w.Write(0);
            w.Write(index);
            w.Write(indexSize);
            w.Write(16 + bitmSize);
            ms.Position = 0x2C0;
            w.Write(names.Length);
            w.Write(nameTable);
            w.Write(nameTableSize);
            w.Write(nameIndex);
            ms.Position = 0x7FC;
            w.Write(Encoding.ASCII.GetBytes("toof"));
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
