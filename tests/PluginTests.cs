/*
 * Each test writes small maps with TestMap into its own temporary folder and drives HEPlugin as
 * the host does: OpenMap, then LoadTag(1). It then reads the plug-in's private controls by
 * reflection to check the tree, the labels, the preview image, the extracted DDS files and the
 * settings file. The pixel helpers store values that give away where each pixel lands. The
 * constructor and Dispose clear the settings file, so every test starts from the defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HEPlugin;
using Xunit;

namespace BitmapsTests
{
    /// <summary>
    /// What the plug-in does, used as the host uses it: OpenMap, LoadTag, then its controls.
    /// They share the working folder and the settings file, so they run one at a time.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance, so no test sees another test's maps or extracted files.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), "bitmaps-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One path for all tests, beside the plugins folder the host also creates.
        /// </summary>
        string ini = Application.StartupPath + "/plugins/Bitmaps.ini";

        public PluginTests()
        {
            // The plug-in looks for shared maps in the working folder.
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Application.StartupPath + "/plugins");
            // With no settings file, Load writes the defaults that the settings tests expect.
            File.Delete(ini);
            // Relative names such as test.map and shared.map are written and opened here.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // Leaves the folder before deleting it, so it is no longer the working directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
            File.Delete(ini);
        }

        static byte[] Bytes(int count, Func<int, byte> value)
        {
            // value receives each byte's index, from 0 to count - 1.
            return Enumerable.Range(0, count).Select(value).ToArray();
        }

        // A8R8G8B8 pixels whose blue is their stored index, so a test sees where each one lands.
        static byte[] Numbered(int pixels)
        {
            // Pixel 5 becomes the bytes 5, 0x40, 0x40, 255 (B, G, R, A). For 256 pixels, i / 4
            // reaches at most 255, so the index still fits in a byte.
            return Bytes(pixels * 4, i => (byte)(i % 4 == 0 ? i / 4 : i % 4 == 3 ? 255 : 0x40));
        }

        // R5G6B5 pixels of pure green.
        static byte[] Green(int pixels)
        {
            // 0x07E0 stored little-endian: all six green bits set, with no red or blue.
            return Bytes(pixels * 2, i => (byte)(i % 2 == 0 ? 0xE0 : 0x07));
        }

        // 8x8 DXT1 whose four 4x4 blocks are red, green, blue and white.
        static byte[] Quadrants()
        {
            byte[] data = new byte[32];
            // R5G6B5 red, green, blue and white.
            ushort[] colours = { 0xF800, 0x07E0, 0x001F, 0xFFFF };
            for (int b = 0; b < 4; b++)
                BitConverter.GetBytes(colours[b] | (uint)colours[b] << 16).CopyTo(data, b * 8);
            return data;
        }

        static void WriteBitmaps()
        {
            // The tree nodes 0 to 5 follow this order. Node 2 sets flag 0x10 (linear), node 3 is
            // A8 and node 4 is Y8. Node 5 has six LODs, from 64 pixels down to 1.
            new TestMap()
                .Add(16, 16, BitmFormat.A8R8G8B8, 0, TestMap.Local, Numbered(256), Numbered(64))
                .Add(8, 8, BitmFormat.DXT1, 0, TestMap.Local, Quadrants())
                .Add(8, 8, BitmFormat.A8R8G8B8, 0x10, TestMap.Local, Numbered(64))
                .Add(8, 8, BitmFormat.A8, 0, TestMap.Local, new byte[64])
                .Add(8, 8, BitmFormat.Y8, 0, TestMap.Local, new byte[64])
                .Add(8, 8, BitmFormat.R5G6B5, 0, TestMap.Local, Green(64), Green(16), Green(4), Green(1), Green(1), Green(1))
                .Write("test.map");
        }

        // An 8x8 linear A8R8G8B8 bitmap kept in shared.map: grey there, white in the open map.
        static void WriteSharedBitmap()
        {
            // Both copies mark the LOD as Shared. A white pixel would mean the plug-in read
            // test.map instead of shared.map.
            new TestMap().Add(8, 8, BitmFormat.A8R8G8B8, 0x10, TestMap.Shared, Bytes(256, i => 0xFF)).Write("test.map");
            new TestMap().Add(8, 8, BitmFormat.A8R8G8B8, 0x10, TestMap.Shared, Bytes(256, i => (byte)(i % 4 == 3 ? 255 : 0x80))).Write("shared.map");
        }

        static HEPlugin.HEPlugin Load()
        {
            HEPlugin.HEPlugin plugin = new HEPlugin.HEPlugin();
            plugin.OpenMap("test.map");
            // TestMap writes the bitm tag as tag 1, after the scenario.
            plugin.LoadTag(1);
            return plugin;
        }

        static T Get<T>(object o, string field)
        {
            // GetField returns null for a renamed field, so this throws a NullReferenceException
            // rather than a clear assertion failure.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Click(Control control)
        {
            // Raises the protected OnClick, and with it the control's Click event, without showing
            // a form.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        static void Select(HEPlugin.HEPlugin plugin, int bitmap)
        {
            TreeView tree = Get<TreeView>(plugin, "blocksLV");
            // The tests count on setting SelectedNode alone to refresh the preview and labels.
            tree.SelectedNode = tree.Nodes[bitmap];
        }

        static Bitmap Preview(HEPlugin.HEPlugin plugin)
        {
            return (Bitmap)Get<PictureBox>(plugin, "previewPB").Image;
        }

        [Fact]
        public void LoadTag_FillsTreeAndPreviewsBitmap1()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();

            TreeView tree = Get<TreeView>(plugin, "blocksLV");
            // Node text is "Bitmap n - WxH (LOD count)". Each LOD gets one child node.
            Assert.Equal(new[] { "Bitmap 1 - 16x16 (2)", "Bitmap 2 - 8x8 (1)" }, new[] { tree.Nodes[0].Text, tree.Nodes[1].Text });
            Assert.Equal(new[] { "Submap 1", "Submap 2" }, new[] { tree.Nodes[0].Nodes[0].Text, tree.Nodes[0].Nodes[1].Text });
            // A block that uses all six LODs.
            Assert.Equal("Bitmap 6 - 8x8 (6)", tree.Nodes[5].Text);
            Assert.Equal(6, tree.Nodes[5].Nodes.Count);
            Assert.Same(tree.Nodes[0], tree.SelectedNode);
            Assert.Equal("Format: A8R8G8B8", Get<Label>(plugin, "lblInfoFormat").Text);
            Assert.Equal("Location: Local", Get<Label>(plugin, "lblInfoLocation").Text);
            Assert.NotNull(Preview(plugin));
            Assert.Equal("v1.0", Get<Label>(plugin, "lblVersion").Text);
        }

        [Fact]
        public void GetOpened_IsTrueOnceTheMapIsOpen()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = new HEPlugin.HEPlugin();
            Assert.False(plugin.GetOpened());
            plugin.OpenMap("test.map");
            Assert.True(plugin.GetOpened());
        }

        [Fact]
        public void Preview_DecodesDxt1()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();
            Select(plugin, 1);

            Bitmap image = Preview(plugin);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), image.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), image.GetPixel(6, 2).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), image.GetPixel(0, 7).ToArgb());
            Assert.Equal(Color.White.ToArgb(), image.GetPixel(5, 5).ToArgb());
            Assert.Equal("Format: DXT1", Get<Label>(plugin, "lblInfoFormat").Text);
        }

        [Fact]
        public void Preview_UnswizzlesA8R8G8B8()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();
            Bitmap image = Preview(plugin);

            // Stored index of (x, y): their bits interleaved from the lowest, x's first.
            Assert.Equal(1, image.GetPixel(1, 0).B);
            Assert.Equal(2, image.GetPixel(0, 1).B);
            Assert.Equal(16, image.GetPixel(4, 0).B);
            // x = 3 (011) and y = 5 (101). Interleaving x0 y0 x1 y1 x2 y2 gives 1 + 2 + 4 + 32 =
            // 39.
            Assert.Equal(39, image.GetPixel(3, 5).B);
            // Every bit of x and y is set, so the stored index is 255.
            Assert.Equal(255, image.GetPixel(15, 15).B);

            // A linear bitmap (flag 0x10) is shown as stored.
            Select(plugin, 2);
            // Row 1, column 0 of an 8-wide linear bitmap is stored index 8.
            Assert.Equal(8, Preview(plugin).GetPixel(0, 1).B);
        }

        [Fact]
        public void Preview_Widens16BitPixels()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();
            Select(plugin, 5);
            // The six green bits, all 1s, widen to 255.
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), Preview(plugin).GetPixel(5, 6).ToArgb());
        }

        [Fact]
        public void Preview_BumpMapAndUnsupportedFormatShowNoImage()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();
            Label error = Get<Label>(plugin, "lblError");

            Select(plugin, 3);
            Assert.Null(Preview(plugin));
            // StartsWith leaves room for whatever follows the sentence.
            Assert.StartsWith("Bumpmaps have no preview, just click Extract.", error.Text);

            Select(plugin, 4);
            Assert.Null(Preview(plugin));
            Assert.Equal("Not Supported", error.Text);
        }

        [Fact]
        public void MakeBitm_ExtractsOneBitmapAsDds()
        {
            WriteBitmaps();
            HEPlugin.HEPlugin plugin = Load();
            string path = Path.Combine(folder, "out");

            // The output name is path.bitmap.lod.dds.
            plugin.bitmstuff.bitm.MakeBitm(path, 0, 0);
            byte[] dds = File.ReadAllBytes(path + ".0.0.dds");
            Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(dds, 0, 4));
            // In the DDS file, height is at offset 12 and width at offset 16, counting the "DDS "
            // magic.
            Assert.Equal(new[] { 16, 16 }, new[] { BitConverter.ToInt32(dds, 12), BitConverter.ToInt32(dds, 16) });
            // A 128-byte header (magic plus 124) followed by 16 * 16 * 4 pixel bytes.
            Assert.Equal(128 + 1024, dds.Length);
            // (0, 1) holds stored index 2, because y's lowest bit is the second interleaved bit.
            Assert.Equal(2, dds[128 + (1 * 16 + 0) * 4]); // (0, 1) unswizzled

            plugin.bitmstuff.bitm.MakeBitm(path, 0, 1);
            dds = File.ReadAllBytes(path + ".0.1.dds");
            // Offset 20 is the pitch: 8 pixels * 4 bytes.
            Assert.Equal(new[] { 8, 8, 32 }, new[] { BitConverter.ToInt32(dds, 12), BitConverter.ToInt32(dds, 16), BitConverter.ToInt32(dds, 20) });
            Assert.Equal(2, dds[128 + (1 * 8 + 0) * 4]); // (0, 1) of the submap unswizzled

            plugin.bitmstuff.bitm.MakeBitm(path, 1, 0);
            // Offset 84 is the pixel format's FourCC.
            Assert.Equal("DXT1", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path + ".1.0.dds"), 84, 4));

            // A linear bitmap (flag 0x10) is written as stored.
            plugin.bitmstuff.bitm.MakeBitm(path, 2, 0);
            // Compared byte for byte with the stored pixels, with no reordering.
            Assert.Equal(Numbered(64), File.ReadAllBytes(path + ".2.0.dds").Skip(128));
        }

        [Fact]
        public void MakeBitm_ExtractsEveryBitmapAndLod()
        {
            WriteBitmaps();
            string path = Path.Combine(folder, "all");
            Load().bitmstuff.bitm.MakeBitm(path, 0);

            // Block 0 has two LODs, block 5 has six and the rest one each: twelve files.
            Assert.Equal(new[] { "all.0.0.dds", "all.0.1.dds", "all.1.0.dds", "all.2.0.dds", "all.3.0.dds", "all.4.0.dds",
                "all.5.0.dds", "all.5.1.dds", "all.5.2.dds", "all.5.3.dds", "all.5.4.dds", "all.5.5.dds" },
                Directory.GetFiles(folder, "all.*").Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void Settings_AreWrittenAndReadBackWhenTheVersionMatches()
        {
            WriteBitmaps();
            Load();
            // Defaults: version, search flag, then three map paths, each "None".
            Assert.Equal(new[] { "v1.0", "True", "None", "None", "None" }, File.ReadAllLines(ini));

            File.WriteAllLines(ini, new[] { "v1.0", "False", "a.map", "b.map", "c.map" });
            HEPlugin.HEPlugin plugin = Load();
            Assert.False(Get<CheckBox>(plugin, "CheckForMaps").Checked);
            // The fourth line is the main menu map path. The third, checked elsewhere, is the
            // shared map path.
            Assert.Equal("b.map", Get<Label>(plugin, "lblMainMenuLocation").Text);
            Assert.Equal(new[] { "v1.0", "False", "a.map", "b.map", "c.map" }, File.ReadAllLines(ini));

            File.WriteAllLines(ini, new[] { "v0.9", "False", "a.map", "b.map", "c.map" });
            // A different version on the first line discards the whole file and rewrites the
            // defaults.
            Load();
            Assert.Equal(new[] { "v1.0", "True", "None", "None", "None" }, File.ReadAllLines(ini));
        }

        [Fact]
        public void SharedMap_BesideTheMapIsFoundAndPreviewed()
        {
            WriteSharedBitmap();
            HEPlugin.HEPlugin plugin = Load();

            Assert.Equal("Location: Shared", Get<Label>(plugin, "lblInfoLocation").Text);
            // Grey can come only from shared.map.
            Assert.Equal(Color.FromArgb(0x80, 0x80, 0x80).ToArgb(), Preview(plugin).GetPixel(3, 3).ToArgb());
            // The found path is saved and shown.
            Assert.Equal("shared.map", File.ReadAllLines(ini)[2]);
            Assert.Equal("shared.map", Get<Label>(plugin, "lblSharedLocation").Text);
        }

        [Fact]
        public void SearchCheckBox_ClearedIsSavedAndStopsTheSearch()
        {
            WriteSharedBitmap();
            // Clicking clears the box, which is checked by default, and the change is saved as
            // "False".
            Click(Get<CheckBox>(Load(), "CheckForMaps"));
            string[] settings = File.ReadAllLines(ini);
            Assert.Equal("False", settings[1]);

            // The saved path names no file, and shared.map beside the map is no longer looked for.
            settings[2] = "missing/shared.map";
            File.WriteAllLines(ini, settings);
            HEPlugin.HEPlugin plugin = Load();
            // With the search off, only the saved path is tried, and it names no file.
            Assert.Equal("Error: shared.map not found", Get<Label>(plugin, "lblError").Text);
            Assert.Null(Preview(plugin));
            // The saved path is left as it was.
            Assert.Equal("missing/shared.map", File.ReadAllLines(ini)[2]);
        }

        [Fact]
        public void ColourSwatch_SetsThePreviewBackground()
        {
            HEPlugin.HEPlugin plugin = new HEPlugin.HEPlugin();
            // No map is opened: the swatches work on a fresh plug-in.
            Click(Get<PictureBox>(plugin, "PBgray"));
            Assert.Equal(Color.Gray, Get<PictureBox>(plugin, "previewPB").BackColor);
        }
    }
}
