/*
 * Reads bitmap tag metadata from a stream, lists its blocks and detail levels in a tree, previews
 * a chosen level as a 32-bit image, and extracts levels to DDS files. BitmapControl.LoadData
 * builds a BitmMeta, which reads a header and then parses each fixed-stride block record into a
 * BitmMetaBlock. Pixel bytes come from the separate reader held in BitmMeta.Data, which must be
 * assigned before any preview or extraction, because each block seeks that reader to its masked
 * offset and reads its stored size. Previews decode or unswizzle into BGRA bytes copied to
 * unmanaged memory owned by the control, while extraction writes a DDS header followed by the
 * unswizzled level bytes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;  // PixelFormat

namespace HEPlugin
{
    /// <summary>
    /// Holds the parsed metadata, the tree of blocks and the preview image; the tree, picture box
    /// and labels are public fields that must be assigned before LoadData or ShowBitmap are called.
    /// </summary>
    public class BitmapControl : UserControl
    {
        /// <summary>
        /// Copies ByteLen bytes from a managed byte array into an unmanaged block; the array is
        /// marshalled as a pointer to its first element.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr pDst, byte[] pSrc, Int64 ByteLen);

        public BitmMeta bitm;
        /// <summary>
        /// Unmanaged buffer that backs the pixels of the current preview Bitmap, which reads from
        /// it directly, so it is only freed after that Bitmap is disposed.
        /// </summary>
        private IntPtr ptr; // BLACK MAGIC POINTER!
        private Bitmap bitmap;
        public PictureBox previewPB;
        public TreeView blocksLV;
        public Label lblInfoFormat;
        public Label lblInfoLocation;
        public Label lblError;
        public string DataLocation { get { return bitm.Location;  } }

        public BitmapControl()
        {
            // A new IntPtr is zero, so the first FreeHGlobal in PreviewBitmap has nothing to
            // release.
            ptr = new System.IntPtr();
            this.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Seeks the tag stream to metaoffset, parses the header and all block records, and then
        /// rebuilds the tree; magic is used by BitmMeta to turn stored offsets into stream
        /// positions.
        /// </summary>
        public void LoadData(FileStream meta, long metaoffset, long magic)
        {
            // Reads and stores a TAG file's Bitm information
            meta.Position = metaoffset;
            // The reader is not disposed, so the underlying FileStream stays open for the caller.
            BinaryReader br = new BinaryReader(meta);
            bitm = new BitmMeta(ref br, (uint)magic);

            // Fills the ListView with the Bitmap Blocks
            BuildListBox();
        }

        /// <summary>
        /// Adds one root node per block, with one child node per detail level that has an offset;
        /// for example, a block whose third offset is the end marker gets two children.
        /// </summary>
        private void BuildListBox()
        {
            blocksLV.Nodes.Clear();
            for (int b = 0; b < bitm.BlockCount; b++)
            {
                TreeNode nd = new TreeNode();
                nd.Text = BitmapBlock(b).Text(b);
                // The block index is kept in Tag so a selection handler can pass it straight to
                // ShowBitmap.
                nd.Tag = b;

                for (int i = 0; i < bitm.Blocks[b].DetailCount; i++){
                    TreeNode submap = new TreeNode();
                    submap.Text = "Submap " + (i+1);
                    // Tag holds the zero-based detail index, while the text shows it counted from
                    // one.
                    submap.Tag = i;
                    nd.Nodes.Add(submap);
                }

                blocksLV.Nodes.Add(nd);
            }
        }

        /// <summary>
        /// Negative indices are clamped to block 0; indices past the end are not checked and throw.
        /// </summary>
        public BitmMetaBlock BitmapBlock(int block)
        {
            if (block < 0) { block = 0; }
            return bitm.Blocks[block];
        }

        /// <summary>
        /// Updates the format and location labels for the block and then draws the chosen detail
        /// level.
        /// </summary>
        public void ShowBitmap(int idx, int detail)
        {
            if (idx < 0) { idx = 0; }
            // Fill in left pane with Bitm Block Data
            BitmMetaBlock b = BitmapBlock(idx);
            lblInfoFormat.Text = "Format: " + b.Format;
            lblInfoLocation.Text = "Location: " + b.Location;

            // Then get the preview
            PreviewBitmap(idx, detail);
        }

        /// <summary>
        /// Decodes one detail level into a 32bpp buffer and shows it; returns 1 when decoding
        /// throws, 0 when an image was drawn, and 2 when there is nothing to draw.
        /// </summary>
        public int PreviewBitmap(int idx, int detail)
        {
            if (idx < 0) { idx = 0; }

            // This is what we return.
            // 0 = Good
            // 1 = Preview Error
            // 2 = Preview not available
            int preview = 0;

            // Get our Bitmap Block
            BitmMetaBlock b = BitmapBlock(idx);

            // The setup for reading the damn file
            int hgt = b.Height;
            int wid = b.Width;
            // Four bytes per pixel at the block's full dimensions; a 256x128 block gives 131072
            // bytes, and an overflowing product throws OverflowException instead of wrapping.
            int sz = checked(hgt * wid * 4);
            byte[] preview_data = new byte[sz];
            // Reads the stored bytes of the requested level from the shared Data reader, although
            // decoding below always uses the full block width and height.
            byte[] data = b.Data(ref bitm.Data, (short)detail);

            // These are the toggles for Seeing if we draw and throw errors
            bool supported = false;
            bool draw = true;
            bool error = false;
            string errstr = "";

            // This first pass only decides which message to show; formats outside the list still
            // fall through to the default branch below and are not drawn.
            switch (b.Format)
            {
                case BitmFormat.DXT1:
                case BitmFormat.DXT2AND3:
                case BitmFormat.DXT4AND5:
                case BitmFormat.X8R8G8B8:
                case BitmFormat.A8R8G8B8:
                case BitmFormat.A4R4G4B4:
                case BitmFormat.R5G6B5:
                case BitmFormat.A1R5G5B5:
                case BitmFormat.A8:
                case BitmFormat.A8B:
                    supported = true;
                    break;
                default:
                    supported = false;
                    break;
            }

            // Assume that the data will be DXT or X8R8G8B8 or R5G6B5:
            // Try to Decode and Preview the Bitmap
            try
            {
                // Try to get preview data
                switch (b.Format)
                {

                    case BitmFormat.DXT1:
                        preview_data = DXT.DecodeDXT1(hgt, wid, data);
                        break;

                    case BitmFormat.DXT2AND3:
                        preview_data = DXT.DecodeDXT23(hgt, wid, data);
                        break;

                    case BitmFormat.DXT4AND5:
                        preview_data = DXT.DecodeDXT45(hgt, wid, data);
                        break;

                    case BitmFormat.X8R8G8B8:
                    case BitmFormat.A8R8G8B8:
                        // Unswizzling uses the detail-0 dimensions; the bytes are already in the
                        // B, G, R, A order expected by the 32bpp ARGB bitmap.
                        b.SwizData(ref data, 32);
                        preview_data = data;
                        break;

                    case BitmFormat.R5G6B5:
                    case BitmFormat.A1R5G5B5:
                    case BitmFormat.A4R4G4B4:
                        b.SwizData(ref data, 16);
                        // Widens each pixel to B, G, R, A: the shift and bit count of each.
                        int[] bits = (b.Format == BitmFormat.R5G6B5) ? new int[] { 0, 5, 5, 6, 11, 5, 0, 0 }
                            : (b.Format == BitmFormat.A1R5G5B5) ? new int[] { 0, 5, 5, 5, 10, 5, 15, 1 }
                            : new int[] { 0, 4, 4, 4, 8, 4, 12, 4 };
                        // Stops at whichever is smaller, the stored pixels or width times height,
                        // so short data leaves the rest of preview_data as zeros.
                        for (int p = 0; p < data.Length / 2 && p < wid * hgt; p++)
                        {
                            int c = BitConverter.ToUInt16(data, p * 2);
                            for (int ch = 0; ch < 4; ch++)
                            {
                                int max = (1 << bits[ch * 2 + 1]) - 1;
                                // Scales each field to 0 to 255, and a field with no bits becomes
                                // opaque alpha; for R5G6B5, 0xF800 gives B 0, G 0, R 31*255/31 =
                                // 255 and A 255, and for A4R4G4B4, 0x8F00 gives R 255 and A
                                // 8*255/15 = 136.
                                preview_data[p * 4 + ch] = (byte)((max == 0) ? 255 : ((c >> bits[ch * 2]) & max) * 255 / max);
                            }
                        }
                        break;
                    case BitmFormat.A8:
                    case BitmFormat.A8B:
                        // Bumpmap formats are counted as supported, but they get an explanatory
                        // message instead of an image.
                        draw = false;
                        errstr = "Bumpmaps have no preview, just click Extract.\n";
                        break;
                    default:
                        draw = false;
                        break;

                }
            }
            catch
            {
                // Any exception from decoding or unswizzling is turned into the Error message and
                // return code 1.
                error = true;
                draw = false;
            }

            if (draw)
            {
                // BLACK MAGIC! (Actually this deletes the old memory to prevent memory leak)
                if (preview_data.Length < sz)
                {
                    // Zero-pads short output so that the native copy of sz bytes never reads past
                    // the end of the array.
                    byte[] padded = new byte[sz];
                    Buffer.BlockCopy(preview_data, 0, padded, 0, preview_data.Length);
                    preview_data = padded;
                }
                // The old Bitmap still points into the old buffer, so it is disposed before that
                // buffer is freed and replaced.
                if (bitmap != null) { bitmap.Dispose(); }
                Marshal.FreeHGlobal(ptr);
                ptr = Marshal.AllocHGlobal(sz);
                CopyMemory(ptr, preview_data, sz);
                // The stride is width times four, which matches the row-major BGRA layout produced
                // above.
                bitmap = new Bitmap(wid, hgt, wid*4, PixelFormat.Format32bppArgb, ptr);
                previewPB.Image = bitmap;
            }
            else
            {
                previewPB.Image = null;
            }

            // Set up error message
            if (!supported){
                errstr += "Not Supported";
            }
            else{
                if (!draw)
                    errstr += "No Preview Available ";
                if (error)
                    errstr += "Error";
            }

            lblError.Text = errstr;

            // An error takes priority over everything else, so a failed decode returns 1 even
            // though draw was also cleared.
            if (error) { preview = 1; }
            else if (draw) { preview = 0; }
            else { preview = 2; }

            return preview;
        }
    }

    /// <summary>
    /// Holds the tag header (its stream position and the count and offset of the block records) and
    /// the parsed blocks, and offers extraction to DDS files through the reader in Data.
    /// </summary>
    public class BitmMeta
    {
        long offset;
        int reflcount;
        uint refloffset;
        BitmMetaBlock[] blocks;

        public BitmMeta() { }

        /// <summary>
        /// Reading must happen in this order, because ReadBlocks depends on the count and offset
        /// that Read sets.
        /// </summary>
        public BitmMeta(ref BinaryReader br, uint magic)
        {
            Read(ref br);
            ReadBlocks(ref br, magic);
        }

        /// <summary>
        /// Records where the header starts, then reads the block count and record offset that sit
        /// 68 and 72 bytes past it.
        /// </summary>
        public void Read(ref BinaryReader br)
        {
            offset = br.BaseStream.Position;

            // Unknown must be 0
            br.BaseStream.Position += 68;

            reflcount = br.ReadInt32();
            refloffset = br.ReadUInt32();
        }

        /// <summary>
        /// Allocates one slot per record and seeks to each record explicitly, because a record
        /// parse consumes fewer bytes than the 116-byte stride.
        /// </summary>
        public void ReadBlocks(ref BinaryReader br, uint magic)
        {
            blocks = new BitmMetaBlock[reflcount];

            // The stored offset minus magic gives the stream position; for example 0x1000 minus
            // 0x800 is 0x800, so block 2 starts at 0x800 + 232.
            long chdoff = refloffset - magic;
            for (int b = 0; b < reflcount; b++)
            {
                br.BaseStream.Position = chdoff + b * 116;
                blocks[b] = new BitmMetaBlock(ref br);
            }
        }

        // Data is the main file that contains the Bitmaps
        public BinaryReader Data = null;


        /// <summary>
        /// Writes every detail level of every block, stopping at the first failure; the message
        /// names the index of the block that failed, and files are named path.block.detail.dds.
        /// </summary>
        public void MakeBitm(string path, int detail)
        {
            int a = 0;
            try
            {
                for (a = 0; a < reflcount; a++)
                {
                    blocks[a].Write(ref Data, a, path);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error when extracting block " + a + "\n" +
                    "Error: " + e.Message + "\n" +
                    "Data = " + ((Data == null) ? "null" : Data.ToString()) + "\n" +
                    "Path = " + path + "\n" +
                    "Blocks = " + ((blocks == null) ? "null" : blocks.Length.ToString()));
            }
        }

        /// <summary>
        /// Writes only the given level of one block, with a negative block clamped to 0; any
        /// failure is shown in a message box titled with the method name.
        /// </summary>
        public void MakeBitm(string path, int block, int detail)
        {
            int a = ((block < 0) ? 0 : block);
            try { blocks[a].Write(ref Data, a, path, (short)detail); }
            catch (Exception e) { MessageBox.Show("Error when extracting block " + a + "\n" +
                "Error: " + e.Message + "\n" +
                "Data = " + ((Data == null) ? "null" : Data.ToString()) + "\n" +
                "Path = " + path + "\n" +
                "Blocks = " + ((blocks == null) ? "null" : blocks.Length.ToString()), "MakeBitm(string path, int block)"); 
            }
        }

        // Detail is 0-5, Always Max(0)
        public int DataOffset(int block, int detail)
        {
            // Keeps the low 30 bits, dropping the two location bits, in the same way as
            // BitmMetaBlock.Offset.
            return (int)(Blocks[block].Offsets[detail] & 0x3FFFFFFF);
        }

        // Detail is 0-5, Always Max(0)
        public int DataSize(int block, int detail) {
            // Sizes has only DetailCount entries, so a detail at or beyond that count throws.
            return (int)Blocks[block].Sizes[detail];
        }

        public BitmMetaBlock[] Blocks { get { return blocks; } }
        public int BlockCount { get { return blocks.Length; } }
        public long MetaOffset { get { return offset; } }
        /// <summary>
        /// The location reported for the whole tag is taken from the first block only.
        /// </summary>
        public string Location { get { return Blocks[0].Location; } }
    }

    /// <summary>
    /// One parsed block record: dimensions, format, flags, and up to six per-level offsets and
    /// sizes, together with the logic that reads a level, unswizzles it and writes it as DDS.
    /// </summary>
    public class BitmMetaBlock {

        uint tagID;
        ushort width;
        ushort height;
        ushort depth;
        ushort type;
        ushort format;
        ushort flags;
        ushort reg_x;
        ushort reg_y;
        ushort mipmaps;
        ushort pixel_offset;
        uint zero;

        uint[] offsets;
        uint[] sizes;

        uint objectID;
        /// <summary>
        /// Stays 6 unless an offset equal to 0xFFFFFFFF marks the end of the list of levels.
        /// </summary>
        int detailcount = 6;

        public BitmMetaBlock() { }

        public BitmMetaBlock(ref BinaryReader br)
        {
            Read(ref br);
        }

        public void Read(ref BinaryReader br)
        {
            tagID = br.ReadUInt32();

            // Fixes width
            width = br.ReadUInt16();
            // Rounds the width up to a multiple of 8; for example 13 becomes 16, while 64 stays
            // 64. Every later use, including preview size and unswizzling, sees the rounded width.
            if ((width % 8) != 0)
                width += (ushort)(8 - (width % 8));

            height = br.ReadUInt16();
            depth = br.ReadUInt16();
            type = br.ReadUInt16();
            format = br.ReadUInt16();
            flags = br.ReadUInt16();
            reg_x = br.ReadUInt16();
            reg_y = br.ReadUInt16();
            mipmaps = br.ReadUInt16();
            pixel_offset = br.ReadUInt16();
            zero = br.ReadUInt32();

            // Inits offsets[6]
            offsets = new uint[6];
            for (int a = 0; a < 6; a++)
            {
                // All six offsets are always read; only the first end marker sets the count, so
                // with offsets a, b, c followed by 0xFFFFFFFF the count is 3.
                offsets[a] = br.ReadUInt32();

                // Set detailcount
                if ((offsets[a] == 0xFFFFFFFF) && (detailcount == 6))
                    detailcount = a;
            }

            // Inits sizes
            sizes = new uint[detailcount];
            for (int a = 0; a < detailcount; a++)
            {
                // Only DetailCount sizes are read, so the objectID read that follows comes earlier
                // in the record when fewer levels exist; each size keeps only its low 28 bits.
                sizes[a] = br.ReadUInt32() & 0xFFFFFFF;
            }

            objectID = br.ReadUInt32();
        }

        /// <summary>
        /// Writes the 128-byte DDS preamble for one level: the magic value, a 124-byte header with
        /// flags, dimensions, pitch or linear size and mipmap count, then a 32-byte pixel format
        /// and the caps fields.
        /// </summary>
        private void WriteDDSHeader(ref BinaryWriter outdds, short detail)
        {
            uint flags = 0, bitcount = 0, linear = 0;

            // First do the DDS_HEADER
            // DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PIXELFORMAT | (DDSD_PITCH | DDSD_LINEARSIZE)
            flags |= (uint)DdsEnum.DDSD_CAPS;                 // Always present
            flags |= (uint)DdsEnum.DDSD_PIXELFORMAT;          // Always present
            flags |= (uint)DdsEnum.DDSD_WIDTH;                // Always present
            flags |= (uint)DdsEnum.DDSD_HEIGHT;               // Always present

            // Pitch and linear are mutually exclusive
            if ((Format == BitmFormat.DXT1) || (Format == BitmFormat.DXT2AND3) || (Format == BitmFormat.DXT4AND5))
                flags |= (uint)DdsEnum.DDSD_LINEARSIZE;
            else
                flags |= (uint)DdsEnum.DDSD_PITCH;

            // Bits per pixel
            if (Format == BitmFormat.R5G6B5 || Format == BitmFormat.A1R5G5B5 || Format == BitmFormat.A4R4G4B4)
                bitcount = 16;
            else if (Format == BitmFormat.A8R8G8B8 || Format == BitmFormat.X8R8G8B8)
                bitcount = 32;
            else if (Format == BitmFormat.A8 || Format == BitmFormat.A8B) // Bumpmapping textures
                bitcount = 8;

            // sets linear
            if ((flags & (uint)DdsEnum.DDSD_PITCH) != 0)
                linear = (uint)((this.width >> detail) * (bitcount / 8));
            else if ((flags & (uint)DdsEnum.DDSD_LINEARSIZE) != 0)
                linear = this.sizes[detail];

            // If we have texture mapping w/e
            if (this.mipmaps > 0)
                flags |= (uint)DdsEnum.DDSD_MIPMAPCOUNT;

            // For uncompressed formats, linear is the row pitch; width 256 at detail 1 in a 16-bit
            // format gives 128 * 2 = 256. For DXT formats it is that level's stored byte size.
            outdds.Write(0x20534444);
            outdds.Write((uint)0x0000007C);
            outdds.Write(flags);
            // The dimensions are divided by two detail times and truncated, so a height of 100 at
            // detail 3 becomes 12.
            outdds.Write((uint)(this.height / Math.Pow(2, detail)));
            outdds.Write((uint)(this.width / Math.Pow(2, detail)));
            outdds.Write(linear);
            outdds.Write((uint)0x00000000);
            outdds.Write((uint)this.mipmaps);
            for (int a = 0; a < 11; a++) // Write a bunch of zeros for reserved1
                outdds.Write((uint)0x00000000);

            // DDS_PIXELFORMAT = Pixel formats - DXTN and ARGB8,16,.. textures
            uint pixelFlags = 0, fourcc = 0;

            // Do the FourCC!@
            if (this.Format == BitmFormat.DXT1)
            {
                // Compressed formats set only the FourCC and its flag; their bit count and masks
                // stay zero.
                fourcc = 0x31545844;
                pixelFlags |= (uint)DdsEnum.DDPF_FOURCC;
            }
            else if (this.Format == BitmFormat.DXT2AND3)
            {
                fourcc = 0x33545844;
                pixelFlags |= (uint)DdsEnum.DDPF_FOURCC;
            }
            else if (this.Format == BitmFormat.DXT4AND5)
            {
                fourcc = 0x34545844;
                pixelFlags |= (uint)DdsEnum.DDPF_FOURCC;
            }
            else if (this.Format == BitmFormat.A8 || this.Format == BitmFormat.A8B)
            {
                pixelFlags |= (uint)DdsEnum.DDPF_ALPHA;
            }
            else 
            {
                pixelFlags |= (uint)DdsEnum.DDPF_RGB;
            }
               
            if (this.Format == BitmFormat.A1R5G5B5 || this.Format == BitmFormat.A4R4G4B4 || this.Format == BitmFormat.A8R8G8B8 || this.Format == BitmFormat.X8R8G8B8)
                pixelFlags |= (uint)DdsEnum.DDPF_ALPHAPIXELS;

            uint rmask = 0;
            uint gmask = 0;
            uint bmask = 0;
            uint amask = 0;

            if (this.Format == BitmFormat.R5G6B5) // 5/6/5
            {
                rmask = 0xF800;
                gmask = 0x7E0;
                bmask = 0x1F;
                amask = 0x0;
            }
            else if (this.Format == BitmFormat.A1R5G5B5)
            { // A1 R5 G5 B5
                rmask = 0x7C00;
                gmask = 0x3E0;
                bmask = 0x1F;
                amask = 0x8000;
            }
            else if (this.Format == BitmFormat.A4R4G4B4)
            { // A4 R4 G4 B4
                rmask = 0x0F00;
                gmask = 0x00F0;
                bmask = 0x0F;
                amask = 0xF000;
            }
            else if (this.Format == BitmFormat.X8R8G8B8)
            { // X8 R8 G8 B8
                rmask = 0x00FF0000;
                gmask = 0x0000FF00;
                bmask = 0x000000FF;
                amask = 0xFF000000;
            }
            else if (this.Format == BitmFormat.A8R8G8B8)
            {	// A8 R8 G8 B8
                rmask = 0x00FF0000;
                gmask = 0x0000FF00;
                bmask = 0x000000FF;
                amask = 0xFF000000;
            }
            else
            {
                rmask = 0x0;
                gmask = 0x0;
                bmask = 0x0;
                amask = 0x0;
            }

            // The int overload writes four bytes, which gives the size field of the pixel format
            // structure.
            outdds.Write(32); // Size - space includes this value 
            outdds.Write(pixelFlags); // Flags  
            outdds.Write(fourcc); // Format
            outdds.Write(bitcount); // Colour Count
            outdds.Write(rmask); // Red Bit Mask
            outdds.Write(gmask); // Green Bit Mask
            outdds.Write(bmask); // Blue Bit Mask
            outdds.Write(amask); // Alpha Bit Mask

            // When the block has mipmaps, the mipmap and complex caps are added on top of the
            // texture cap.
            uint surface = 0;
            surface |= (uint)DdsEnum.DDSCAPS_TEXTURE;
            if (mipmaps != 0)
            {
                surface |= (uint)DdsEnum.DDSCAPS_MIPMAP;
                surface |= (uint)DdsEnum.DDSCAPS_COMPLEX;
            }
            outdds.Write(surface); // AAAAAHH! More flags!

            outdds.Write((uint)0x00000000);// Cubemap Flags
            outdds.Write((uint)0x00000000);// Reserved
            outdds.Write((uint)0x00000000);// Reserved
            outdds.Write((uint)0x00000000);// Reserved
        }

        // A wrapper for simplification. Just use all detail levels
        public void Write(ref BinaryReader inRead, int block, string path)
        {
            // Goes through every level up to DetailCount; the overload skips levels whose size is
            // zero.
            for (short detail = 0; detail < DetailCount; detail++)
                Write(ref inRead, block, path, detail);
        }

        /// <summary>
        /// Creates or overwrites path.block.detail.dds, writes the header and then the level bytes,
        /// unswizzling uncompressed formats when the linear flag is clear.
        /// </summary>
        public void Write(ref BinaryReader inRead, int block, string path, short detail)
        {
            // if it's null, this bitmap was filled up with crap.
            if (sizes[detail] == 0) return;

            byte[] data = Data(ref inRead, detail);
            // The writer is only closed on the normal path; an exception before Close leaves the
            // file open.
            FileStream outs = new FileStream(path + "." + block + "." + detail + ".dds", System.IO.FileMode.Create);
            BinaryWriter outdds = new BinaryWriter(outs);
            WriteDDSHeader(ref outdds, detail);

            // if it's not unswizzled, we need to swizzle.
            if ((flags & (ushort)BitmType.BITM_FLAG_LINEAR) == 0)
            {
                if (Format == BitmFormat.R5G6B5 || Format == BitmFormat.A1R5G5B5 || Format == BitmFormat.A4R4G4B4)
                    SwizData(ref data, 16, detail); // 16-bit
                else if (Format == BitmFormat.A8R8G8B8 || Format == BitmFormat.X8R8G8B8)
                    SwizData(ref data, 32, detail); // 32-bit
                else if (Format == BitmFormat.A8 || Format == BitmFormat.A8B)
                    SwizData(ref data, 8, detail); // 8-bit
            }
            // DXT data is written exactly as it is stored, because none of the swizzle branches
            // above match compressed formats.
            outdds.Write(data);
            outdds.Close();
        }

        /// <summary>
        /// Moves the shared reader, so any other user of the reader has to seek again before
        /// reading.
        /// </summary>
        public byte[] Data(ref BinaryReader br, short detail)
        {
            br.BaseStream.Position = Offset(detail);
            return br.ReadBytes((int)sizes[detail]);
        }

        /// <summary>
        /// Returns a stream position made from the low 30 bits of the stored offset.
        /// </summary>
        public long Offset(int detail)
        {
            return offsets[detail] & 0x3FFFFFFFu; // The upper two bits specify the location, mask.
        }


        // This function unswizzles the data of one detail level, whose sides are halved detail
        // times; linear data is left as it is. If it fails, the original data is restored.
        // bitcount can be 8, 16 or 32.
        public void SwizData(ref byte[] data, uint bitCount, short detail = 0)
        {
            // Linear data is already in row order, so it is returned as it is.
            if ((flags & (ushort)BitmType.BITM_FLAG_LINEAR) != 0) return;
            byte[] backup = (byte[])data.Clone();
            // Each side is shifted by detail but kept at least 1; a width of 16 at detail 2 gives
            // 4, and at detail 5 gives 1.
            int levelWidth = Math.Max(1, this.width >> detail), levelHeight = Math.Max(1, this.height >> detail);

            try
            {
                // FORMULAE: 
                // unswizzled pixel location = swizzled pixel location * bitCount / 8
                // swizzled pixel location = unswizzled pixel location * bitCount / 8

                // first, seek to an unswizzled pixel
                Swizzle sz = new Swizzle(levelWidth, levelHeight, depth);
                // The buffer is the same size as the input, so bytes not covered by width times
                // height times bytes per pixel remain zero.
                byte[] unswizzled = new byte[data.Length];
                
                for (ushort x = 0; x < levelWidth; x++)
                {
                    for (int y = 0; y < levelHeight; y++)
                    {
                        // The destination is the row-major byte index; at 32 bits, pixel x=3, y=1
                        // in a width of 8 lands at (8 + 3) * 4 = 44.
                        uint defaultPos = (uint)(y * levelWidth + x) * (bitCount / 8);
                        uint swizPos = sz.Swiz(x, y, -1) * (bitCount / 8);

                        // Copy to the new buffer.
                        for (int c = 0; c < bitCount / 8; c++)
                            unswizzled[defaultPos + c] = data[swizPos + c];
                    }
                }

                // Copies back into the existing array, so other references to it also see the
                // unswizzled bytes.
                for (int i = 0; i < data.Length; i++)
                    data[i] = unswizzled[i];
            }
            catch
            {
                // Any out-of-range index throws before data is overwritten, and the clone is
                // handed back through the ref parameter.
                data = backup;
            }
            return;
        }

		/// <summary>
		/// Builds the tree label, for example "Bitmap 1 - 256x256 (6)" for block 0.
		/// </summary>
		public string Text(int block)
        {
            return "Bitmap " + (block + 1) + " - " + Dimension + " (" + DetailCount + ")";
		}

        public ushort Width { get { return width; } set { width = value; } }
        public ushort Height { get { return height; } set { height = value; } }

        public BitmFormat Format { get { return (BitmFormat)format; } set { format = (ushort)value; } }
        public uint[] Offsets { get { return offsets; } set { offsets = value; } }
        public uint[] Sizes { get { return sizes; } set { sizes = value; } }

        public int DetailCount { get { return detailcount; } }
        public string Dimension { get { return this.width + "x" + this.height; } }
        public string Location
        {
            get
            {
                // The two top bits of the first offset select the name: neither set gives Local,
                // only bit 30 gives Main Menu, only bit 31 gives Shared, and both give Single
                // Player Shared; for example 0x80001000 is Shared.
                uint a = Offsets[0];
                string location = "";
                // Use 3 locations for all except interface bitmaps. Then 4.
                if ((a & 0x3FFFFFFFu) == a)
                    location = "Local";
                else if ((a & 0x7FFFFFFFu) == a)
                    location = "Main Menu";
                else if ((a & 0xBFFFFFFFu) == a)
                    location = "Shared";
                else
                    location = "Single Player Shared";

                return location;
            }
        }
    }

    #region BITMAPS ENUMERATORS
    // Type
    public enum BitmType {
        /// <summary>
        /// The values below 0x10 are block types, while BITM_FLAG_LINEAR is tested against the
        /// flags field.
        /// </summary>
        T2D = 0x0,
        T3D = 0x1,
        CUBEMAP = 0x2,
        BITM_FLAG_LINEAR = 0x10
    };

    // These refer to textures that are accepted by the games.
    public enum BitmFormat {
        /// <summary>
        /// Raw format codes read from each block record; only some of them are decoded for preview
        /// or given DDS masks.
        /// </summary>
        Y8		= 0x1,
        AY8		= 0x2,
        A8Y8	= 0x3,
        R5G6B5	= 0x6,
        A1R5G5B5= 0x8,
        A4R4G4B4= 0x9,
        X8R8G8B8= 0xA,
        A8R8G8B8= 0xB,
        DXT1		= 0xE,
        DXT2AND3	= 0xF,
        DXT4AND5	= 0x10,
        A8 = 0x11,
        A8B = 0x12,
    };



    // Found in Strings_DDS.h, from this link:
    // http://www.gamedev.net/community/forums/topic.asp?topic_id=277105

    public enum DdsEnum
    {
        /// <summary>
        /// DDS header, pixel format and caps flag bits, combined with OR when the header is
        /// written.
        /// </summary>
        DDSD_CAPS = 0x1,
        DDSD_HEIGHT = 0x2,
        DDSD_WIDTH = 0x4,
        DDSD_PITCH = 0x8,
        DDSD_PIXELFORMAT = 0x1000,
        DDSD_MIPMAPCOUNT = 0x20000,
        DDSD_LINEARSIZE = 0x80000,
        DDSD_DEPTH = 0x800000,

        DDPF_ALPHAPIXELS = 0x1,
        DDPF_ALPHA = 0x2,
        DDPF_FOURCC = 0x4,
        DDPF_PALETTEINDEXED8 = 0x20,
        DDPF_RGB = 0x40,

        DDSCAPS_COMPLEX = 0x8,
        DDSCAPS_PALETTE = 0x100,
        DDSCAPS_TEXTURE = 0x1000,
        DDSCAPS_MIPMAP = 0x400000,

        DDSCAPS2_CUBEMAP = 0x200,
        DDSCAPS2_CUBEMAP_POSITIVEX = 0x400,
        DDSCAPS2_CUBEMAP_NEGATIVEX = 0x800,
        DDSCAPS2_CUBEMAP_POSITIVEY = 0x1000,
        DDSCAPS2_CUBEMAP_NEGATIVEY = 0x2000,
        DDSCAPS2_CUBEMAP_POSITIVEZ = 0x4000,
        DDSCAPS2_CUBEMAP_NEGATIVEZ = 0x8000,
        DDSCAPS2_VOLUME = 0x200000,

    };
    #endregion
}
