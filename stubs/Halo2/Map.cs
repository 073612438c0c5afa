// Stand-in for the host's Halo 2 map library (namespace Halo2), which the map editor hands to its
// plug-ins. It holds only the members the bitmap plug-in calls. Open really reads an Xbox Halo 2
// map: the header, the tag index, each tag's meta address and name, and the SecondaryMagic that
// turns a meta address into a file offset.
using System.IO;
using System.Text;

namespace Halo2
{
    public class Map
    {
        public FileStream stream;
        public MapIndex Index;
        public uint SecondaryMagic;
        public string Filename;

        /// <summary>
        /// Opens the map for reading. The host library takes five flags after the file name; this
        /// stand-in reads every map the same way whatever they say.
        /// </summary>
        public void Open(string filename, bool flag1, bool flag2, bool flag3, bool flag4, bool flag5)
        {
            Filename = filename;
            stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader br = new BinaryReader(stream);

            stream.Position = 0x10;
            int indexOffset = br.ReadInt32();
            int indexSize = br.ReadInt32();
            stream.Position = 0x2C4;
            int nameTableOffset = br.ReadInt32();
            stream.Position = 0x2CC;
            int nameIndexOffset = br.ReadInt32();

            stream.Position = indexOffset + 0x04;
            int classCount = br.ReadInt32();
            stream.Position = indexOffset + 0x18;
            int tagCount = br.ReadInt32();

            // The tag entries (class, id, meta address, meta size) follow the 32-byte index header
            // and the 12-byte class entries.
            Index = new MapIndex(tagCount);
            for (int t = 0; t < tagCount; t++)
            {
                IndexItem item = new IndexItem();
                stream.Position = indexOffset + 0x20 + classCount * 12 + t * 16 + 8;
                item.metaoffset = br.ReadUInt32();
                stream.Position = nameIndexOffset + t * 4;
                stream.Position = nameTableOffset + br.ReadInt32();
                StringBuilder name = new StringBuilder();
                for (byte c = br.ReadByte(); c != 0; c = br.ReadByte())
                    name.Append((char)c);
                item.filename = name.ToString();
                Index.items[t] = item;
            }

            // Meta begins right after the index; the first tag's meta address names that spot.
            SecondaryMagic = Index.Item(0).metaoffset - (uint)(indexOffset + indexSize);
        }
    }

    public class MapIndex
    {
        internal IndexItem[] items;

        public MapIndex(int tagCount)
        {
            items = new IndexItem[tagCount];
        }

        public IndexItem Item(uint number)
        {
            return items[number];
        }
    }

    public class IndexItem
    {
        /// Virtual address of the tag's meta.
        public uint metaoffset;
        /// Tag name, such as "scenarios\bitmaps\name".
        public string filename;
    }
}
