/*
 * Shows and extracts bitmap tags from an opened map in a tabbed Windows Forms control. The host
 * calls OpenMap first and then LoadTag with a tag index. LoadTag reads saved settings from an INI
 * file and builds a BitmapControl that draws into this control's tree, preview and labels. It then
 * works out which external map holds the pixel data. Selecting a tree node or clicking Extract
 * points the bitmap reader at either the open map's stream or a newly opened external map, renders
 * or saves the image, and closes that file. The three external locations and the auto-search flag
 * are shared state, and WriteINI saves them after every change.
 */
using System;
using System.Windows.Forms;
using System.IO;

using Halo2;

namespace HEPlugin
{
   #region PLUGIN
   /// <summary>
   /// Halo Editing Plugin Frame
   /// </summary>
   public class HEPlugin : System.Windows.Forms.UserControl
   {
      //PLUGIN INFO
      private const string version = "v1.0";
      /// <summary>
      /// Display name returned by PluginName, built from the version constant so the two stay in
      /// step.
      /// </summary>
      private const string pluginName = "Bitmaps " + version + " - by Texwright";
      private const string pluginAuthor = "Texwright";
      /// <summary>
      /// Tag classes this plugin handles. TagType returns this same array, so a caller that changes
      /// its elements changes what later calls return.
      /// </summary>
      private string[] pluginTagType = new string[] { "bitm" };

      /// <summary>
      /// Settings file read by LoadTag and rewritten by WriteINI. It holds one value per line:
      /// version, auto-search flag, then the shared, main menu and single player shared locations.
      /// </summary>
      private string iniPath = Application.StartupPath + "/plugins/Bitmaps.ini";

      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components;

      private System.Windows.Forms.PictureBox previewPB;
      private System.Windows.Forms.OpenFileDialog ofdOpen;
      private System.Windows.Forms.TabControl bitmControl;
      private System.Windows.Forms.TabPage bitmaps;
      private System.Windows.Forms.TabPage options;
      private System.Windows.Forms.Label lblInfoFormat;
      private System.Windows.Forms.Label lblInfoLocation;
      private System.Windows.Forms.GroupBox gbxFileLocations;
      private System.Windows.Forms.GroupBox gbxBackColors;
      private System.Windows.Forms.Button butSharedLocation;
      private System.Windows.Forms.Button butMainMenuLocation;
      private System.Windows.Forms.Button butSPSharedLocation;
      /// <summary>
      /// Replaced on every LoadTag and null before the first one. The tree, extract and location
      /// logic all read its DataLocation, so they depend on LoadTag having run.
      /// </summary>
      public BitmapControl bitmstuff;
      /// <summary>
      /// "None" marks a location that has not been chosen. LoadTag opens a file dialog only while a
      /// location still holds this value.
      /// </summary>
      private string sharedLocation = "None";
      private string mainmenuLocation = "None";
      private string spsharedLocation = "None";
      /// <summary>
      /// Holds the external map opened for a single preview or extract. The same handler closes it
      /// once it has finished reading.
      /// </summary>
      private System.IO.FileStream sharedFS;
      /// <summary>
      /// Index of the loaded tag in map.Index, used by Extract to suggest a file name.
      /// </summary>
      private int curTag;
      private System.Windows.Forms.Button butExtract;
      private System.Windows.Forms.Button butInject;
      private System.Windows.Forms.Label lblError;
      private System.Windows.Forms.PictureBox PBwhilte;
      private System.Windows.Forms.PictureBox PBblack;
      private System.Windows.Forms.PictureBox PBgray;
      private System.Windows.Forms.Panel pnlBitm;
      /// <summary>
      /// Starts as true and keeps that value unless an INI with a matching version says otherwise.
      /// WriteINI copies it into the CheckForMaps checkbox.
      /// </summary>
      private bool AutoSearchShared = true;
      private System.Windows.Forms.TabPage about;
      private System.Windows.Forms.TreeView blocksLV;
      private System.Windows.Forms.Label lblBITMPlug;
      private System.Windows.Forms.Label lblVersion;
      private System.Windows.Forms.Label label1;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.LinkLabel lblInsolenceLink;
      private System.Windows.Forms.Label lblUpcommingFeatures;
      private System.Windows.Forms.Label lblInjectBitmaps;
      private System.Windows.Forms.Label lbl;
      private System.Windows.Forms.LinkLabel lblHalomodsLink;
      private System.Windows.Forms.LinkLabel lblXboxdevLink;
      private System.Windows.Forms.CheckBox CheckForMaps;
      private System.Windows.Forms.Label lblSharedLocation;
      private System.Windows.Forms.Label lblMainMenuLocation;
      private System.Windows.Forms.Label lblSPSharedLocation;
      private System.Windows.Forms.SaveFileDialog ofdSave;

      /// Map File Name
      private string filename;
      /// Map Class
      private Halo2.Map map;

      /// <summary>
      /// Set by OpenMap and reported to the host through GetOpened.
      /// </summary>
      private bool opened = false;

      public HEPlugin()
      {
          InitializeComponent();
      }

      /// <summary>
      /// Needs OpenMap to have run first, because map is dereferenced below. Returns true on every
      /// path that completes.
      /// </summary>
      public bool LoadTag(int itemNumber)
      {
          lblVersion.Text = version;
          curTag = itemNumber;

          if (File.Exists(iniPath))
          {
              StreamReader sr = new StreamReader(iniPath);
              // Saved values are applied only when the first line matches the current version.
              // Otherwise the defaults stay, and WriteINI below rewrites the file in the current
              // format.
              if (sr.ReadLine() == version)
              {
                  // Matches the text bool.ToString writes for true. Any other line, or a missing
                  // line (ReadLine returns null), turns auto-search off.
                  if (sr.ReadLine() == "True")
                      AutoSearchShared = true;
                  else
                      AutoSearchShared = false;
                  // The locations are read in the same order WriteINI writes them.
                  sharedLocation = sr.ReadLine();
                  mainmenuLocation = sr.ReadLine();
                  spsharedLocation = sr.ReadLine();
              }
              sr.Close();
          }

          // The BitmapControl gets this control's own tree, preview and labels to fill. Its
          // results appear in this control's UI rather than in controls of its own.
          bitmstuff = new BitmapControl();
          bitmstuff.blocksLV = blocksLV;
          bitmstuff.previewPB = previewPB;
          bitmstuff.lblInfoFormat = lblInfoFormat;
          bitmstuff.lblInfoLocation = lblInfoLocation;
          bitmstuff.lblError = lblError;
          // The tag's meta offset is passed with SecondaryMagic subtracted, plus the magic itself.
          // For example, a meta offset of 0x5000 and a magic of 0x4000 give 0x1000.
          bitmstuff.LoadData(map.stream, map.Index.Item((uint)itemNumber).metaoffset - map.SecondaryMagic, map.SecondaryMagic);

          string sharedfilename;
          string mainmenufilename;
          string spsharedfilename;

          // Each external DataLocation value has its own block that finds the file. "Local" needs
          // no file because the data is read from the open map's stream.
          if (bitmstuff.DataLocation == "Shared")
          {
              if (AutoSearchShared == true)
              {
                  // Keeps the open map's folder, up to and including the last backslash, and
                  // appends the expected file name. For example, C:\maps\x.map becomes
                  // C:\maps\shared.map. With no backslash, -1 + 1 = 0 leaves just the bare file
                  // name.
                  sharedfilename = map.Filename.Substring(0, map.Filename.LastIndexOf("\\") + 1) + "shared.map";
                  // A file found here replaces any saved location, including one picked by hand.
                  if (File.Exists(sharedfilename))
                      sharedLocation = sharedfilename;
              }
              // The dialog appears only when no location is known. Cancelling it leaves "None" in
              // place.
              if (sharedLocation == "None")
              {
                  ofdOpen.Title = "Find shared.map";
                  ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
                  if (ofdOpen.ShowDialog() == DialogResult.OK)
                  {
                      sharedLocation = ofdOpen.FileName;
                  }
              }
          }
          if (bitmstuff.DataLocation == "Main Menu")
          {
              if (AutoSearchShared == true)
              {
                  mainmenufilename = map.Filename.Substring(0, map.Filename.LastIndexOf("\\") + 1) + "mainmenu.map";
                  if (File.Exists(mainmenufilename))
                      mainmenuLocation = mainmenufilename;
              }
              if (mainmenuLocation == "None")
              {
                  ofdOpen.Title = "Find mainmenu.map";
                  ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
                  if (ofdOpen.ShowDialog() == DialogResult.OK)
                  {
                      mainmenuLocation = ofdOpen.FileName;
                  }
              }
          }
          if (bitmstuff.DataLocation == "Single Player Shared")
          {
              if (AutoSearchShared == true)
              {
                  spsharedfilename = map.Filename.Substring(0, map.Filename.LastIndexOf("\\") + 1) + "single_player_shared.map";
                  if (File.Exists(spsharedfilename))
                      spsharedLocation = spsharedfilename;
              }
              if (spsharedLocation == "None")
              {
                  ofdOpen.Title = "Find single_player_shared.map";
                  ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
                  if (ofdOpen.ShowDialog() == DialogResult.OK)
                  {
                      spsharedLocation = ofdOpen.FileName;
                  }
              }
          }

          // Runs on every load so the INI and the Options tab labels show the locations just
          // resolved.
          WriteINI();

          // Only top-level nodes are checked, and the first whose text starts with "Bitmap 1"
          // wins. Setting SelectedNode raises AfterSelect, which draws the first preview.
          foreach (TreeNode tn in blocksLV.Nodes)
          {
              if (tn.Text.StartsWith("Bitmap 1"))
              {
                  blocksLV.SelectedNode = tn;
                  blocksLV.SelectedNode.Expand();
                  break;
              }
          }

          return true;
      }

      /// <summary>
      /// Rewrites the INI from scratch (append false) in the order LoadTag reads it. The bool is
      /// written as True or False. The checkbox and labels are updated at the same time, so the
      /// Options tab matches the stored values.
      /// </summary>
      public void WriteINI()
      {
          StreamWriter sw = new StreamWriter(iniPath, false);
          sw.WriteLine(version);
          sw.WriteLine(AutoSearchShared);
          // Setting Checked from code does not raise Click, so CheckForMaps_Click is not triggered
          // from here.
          CheckForMaps.Checked = AutoSearchShared;
          sw.WriteLine(sharedLocation);
          lblSharedLocation.Text = sharedLocation;
          sw.WriteLine(mainmenuLocation);
          lblMainMenuLocation.Text = mainmenuLocation;
          sw.WriteLine(spsharedLocation);
          lblSPSharedLocation.Text = spsharedLocation;
          sw.Close();
      }
      public bool GetOpened()
      {
          return opened;
      }

      /// <summary>
      /// Returns a fixed string that does not depend on the version constant.
      /// </summary>
      public string GetVersion()
      {
          return "1.0.0";
      }

      /// <summary>
      /// Must run before LoadTag, which reads the map's stream, index and file name.
      /// </summary>
      public void OpenMap(string fn)
      {
          filename = fn;
          map = new Halo2.Map();
          map.Open(filename, true, false, false, false, false);
          opened = true;
      }

      public string[] TagType()
      {
          return pluginTagType;
      }

      public string PluginName()
      {
          return pluginName;
      }

      public string PluginAuthor()
      {
          return pluginAuthor;
      }

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
              // Disposes the designer-created components only on an explicit dispose, then defers
              // to the base control.
              if (disposing && (components != null))
          {
              components.Dispose();
          }
          base.Dispose( disposing );
      }

      #region Component Designer generated code
      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
            this.previewPB = new System.Windows.Forms.PictureBox();
            this.ofdOpen = new System.Windows.Forms.OpenFileDialog();
            this.bitmControl = new System.Windows.Forms.TabControl();
            this.bitmaps = new System.Windows.Forms.TabPage();
            this.blocksLV = new System.Windows.Forms.TreeView();
            this.pnlBitm = new System.Windows.Forms.Panel();
            this.lblError = new System.Windows.Forms.Label();
            this.butInject = new System.Windows.Forms.Button();
            this.butExtract = new System.Windows.Forms.Button();
            this.lblInfoLocation = new System.Windows.Forms.Label();
            this.lblInfoFormat = new System.Windows.Forms.Label();
            this.options = new System.Windows.Forms.TabPage();
            this.gbxBackColors = new System.Windows.Forms.GroupBox();
            this.PBgray = new System.Windows.Forms.PictureBox();
            this.PBblack = new System.Windows.Forms.PictureBox();
            this.PBwhilte = new System.Windows.Forms.PictureBox();
            this.gbxFileLocations = new System.Windows.Forms.GroupBox();
            this.butSPSharedLocation = new System.Windows.Forms.Button();
            this.butMainMenuLocation = new System.Windows.Forms.Button();
            this.butSharedLocation = new System.Windows.Forms.Button();
            this.about = new System.Windows.Forms.TabPage();
            this.lbl = new System.Windows.Forms.Label();
            this.lblInjectBitmaps = new System.Windows.Forms.Label();
            this.lblUpcommingFeatures = new System.Windows.Forms.Label();
            this.lblInsolenceLink = new System.Windows.Forms.LinkLabel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.lblBITMPlug = new System.Windows.Forms.Label();
            this.ofdSave = new System.Windows.Forms.SaveFileDialog();
            this.lblHalomodsLink = new System.Windows.Forms.LinkLabel();
            this.lblXboxdevLink = new System.Windows.Forms.LinkLabel();
            this.CheckForMaps = new System.Windows.Forms.CheckBox();
            this.lblSharedLocation = new System.Windows.Forms.Label();
            this.lblMainMenuLocation = new System.Windows.Forms.Label();
            this.lblSPSharedLocation = new System.Windows.Forms.Label();
            this.bitmControl.SuspendLayout();
            this.bitmaps.SuspendLayout();
            this.pnlBitm.SuspendLayout();
            this.options.SuspendLayout();
            this.gbxBackColors.SuspendLayout();
            this.gbxFileLocations.SuspendLayout();
            this.about.SuspendLayout();
            this.SuspendLayout();
            // 
            // previewPB
            // 
            this.previewPB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.previewPB.BackColor = System.Drawing.Color.Black;
            this.previewPB.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.previewPB.Location = new System.Drawing.Point(0, 0);
            this.previewPB.Name = "previewPB";
            this.previewPB.Size = new System.Drawing.Size(248, 248);
            this.previewPB.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.previewPB.TabIndex = 1;
            this.previewPB.TabStop = false;
            this.previewPB.SizeChanged += new System.EventHandler(this.PBResize);
            // 
            // bitmControl
            // 
            this.bitmControl.Alignment = System.Windows.Forms.TabAlignment.Left;
            this.bitmControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bitmControl.Controls.Add(this.bitmaps);
            this.bitmControl.Controls.Add(this.options);
            this.bitmControl.Controls.Add(this.about);
            this.bitmControl.Location = new System.Drawing.Point(0, 0);
            this.bitmControl.Multiline = true;
            this.bitmControl.Name = "bitmControl";
            this.bitmControl.SelectedIndex = 0;
            this.bitmControl.Size = new System.Drawing.Size(408, 320);
            this.bitmControl.TabIndex = 3;
            // 
            // bitmaps
            // 
            this.bitmaps.Controls.Add(this.blocksLV);
            this.bitmaps.Controls.Add(this.pnlBitm);
            this.bitmaps.Controls.Add(this.lblError);
            this.bitmaps.Controls.Add(this.butInject);
            this.bitmaps.Controls.Add(this.butExtract);
            this.bitmaps.Controls.Add(this.lblInfoLocation);
            this.bitmaps.Controls.Add(this.lblInfoFormat);
            this.bitmaps.Location = new System.Drawing.Point(23, 4);
            this.bitmaps.Name = "bitmaps";
            this.bitmaps.Size = new System.Drawing.Size(381, 312);
            this.bitmaps.TabIndex = 0;
            this.bitmaps.Text = "Bitmaps";
            // 
            // blocksLV
            // 
            this.blocksLV.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.blocksLV.ImageIndex = -1;
            this.blocksLV.Location = new System.Drawing.Point(0, 0);
            this.blocksLV.Name = "blocksLV";
            this.blocksLV.SelectedImageIndex = -1;
            this.blocksLV.Size = new System.Drawing.Size(136, 232);
            this.blocksLV.TabIndex = 9;
            this.blocksLV.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.blocksLV_AfterSelect);
            // 
            // pnlBitm
            // 
            this.pnlBitm.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlBitm.AutoScroll = true;
            this.pnlBitm.Controls.Add(this.previewPB);
            this.pnlBitm.Location = new System.Drawing.Point(136, 0);
            this.pnlBitm.Name = "pnlBitm";
            this.pnlBitm.Size = new System.Drawing.Size(248, 248);
            this.pnlBitm.TabIndex = 8;
            // 
            // lblError
            // 
            this.lblError.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblError.BackColor = System.Drawing.SystemColors.Control;
            this.lblError.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblError.Location = new System.Drawing.Point(136, 280);
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size(248, 32);
            this.lblError.TabIndex = 7;
            this.lblError.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // butInject
            // 
            this.butInject.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butInject.Enabled = false;
            this.butInject.Location = new System.Drawing.Point(24, 272);
            this.butInject.Name = "butInject";
            this.butInject.TabIndex = 6;
            this.butInject.Text = "Inject";
            // 
            // butExtract
            // 
            this.butExtract.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.butExtract.Location = new System.Drawing.Point(24, 240);
            this.butExtract.Name = "butExtract";
            this.butExtract.TabIndex = 5;
            this.butExtract.Text = "Extract";
            this.butExtract.Click += new System.EventHandler(this.butExtract_Click);
            // 
            // lblInfoLocation
            // 
            this.lblInfoLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfoLocation.Location = new System.Drawing.Point(136, 264);
            this.lblInfoLocation.Name = "lblInfoLocation";
            this.lblInfoLocation.Size = new System.Drawing.Size(248, 16);
            this.lblInfoLocation.TabIndex = 4;
            this.lblInfoLocation.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblInfoFormat
            // 
            this.lblInfoFormat.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfoFormat.Location = new System.Drawing.Point(136, 248);
            this.lblInfoFormat.Name = "lblInfoFormat";
            this.lblInfoFormat.Size = new System.Drawing.Size(248, 16);
            this.lblInfoFormat.TabIndex = 3;
            this.lblInfoFormat.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // options
            // 
            this.options.Controls.Add(this.gbxBackColors);
            this.options.Controls.Add(this.gbxFileLocations);
            this.options.Location = new System.Drawing.Point(23, 4);
            this.options.Name = "options";
            this.options.Size = new System.Drawing.Size(381, 312);
            this.options.TabIndex = 1;
            this.options.Text = "Options";
            // 
            // gbxBackColors
            // 
            this.gbxBackColors.Controls.Add(this.PBgray);
            this.gbxBackColors.Controls.Add(this.PBblack);
            this.gbxBackColors.Controls.Add(this.PBwhilte);
            this.gbxBackColors.Location = new System.Drawing.Point(0, 160);
            this.gbxBackColors.Name = "gbxBackColors";
            this.gbxBackColors.Size = new System.Drawing.Size(160, 72);
            this.gbxBackColors.TabIndex = 1;
            this.gbxBackColors.TabStop = false;
            this.gbxBackColors.Text = "Preview Background Colors";
            // 
            // PBgray
            // 
            this.PBgray.BackColor = System.Drawing.Color.Gray;
            this.PBgray.Location = new System.Drawing.Point(64, 24);
            this.PBgray.Name = "PBgray";
            this.PBgray.Size = new System.Drawing.Size(32, 32);
            this.PBgray.TabIndex = 2;
            this.PBgray.TabStop = false;
            this.PBgray.Click += new System.EventHandler(this.ChangeColor);
            // 
            // PBblack
            // 
            this.PBblack.BackColor = System.Drawing.Color.Black;
            this.PBblack.Location = new System.Drawing.Point(112, 24);
            this.PBblack.Name = "PBblack";
            this.PBblack.Size = new System.Drawing.Size(32, 32);
            this.PBblack.TabIndex = 1;
            this.PBblack.TabStop = false;
            this.PBblack.Click += new System.EventHandler(this.ChangeColor);
            // 
            // PBwhilte
            // 
            this.PBwhilte.BackColor = System.Drawing.Color.White;
            this.PBwhilte.Location = new System.Drawing.Point(16, 24);
            this.PBwhilte.Name = "PBwhilte";
            this.PBwhilte.Size = new System.Drawing.Size(32, 32);
            this.PBwhilte.TabIndex = 0;
            this.PBwhilte.TabStop = false;
            this.PBwhilte.Click += new System.EventHandler(this.ChangeColor);
            // 
            // gbxFileLocations
            // 
            this.gbxFileLocations.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gbxFileLocations.Controls.Add(this.lblSPSharedLocation);
            this.gbxFileLocations.Controls.Add(this.lblMainMenuLocation);
            this.gbxFileLocations.Controls.Add(this.lblSharedLocation);
            this.gbxFileLocations.Controls.Add(this.CheckForMaps);
            this.gbxFileLocations.Controls.Add(this.butSPSharedLocation);
            this.gbxFileLocations.Controls.Add(this.butMainMenuLocation);
            this.gbxFileLocations.Controls.Add(this.butSharedLocation);
            this.gbxFileLocations.Location = new System.Drawing.Point(0, 0);
            this.gbxFileLocations.Name = "gbxFileLocations";
            this.gbxFileLocations.Size = new System.Drawing.Size(381, 160);
            this.gbxFileLocations.TabIndex = 0;
            this.gbxFileLocations.TabStop = false;
            this.gbxFileLocations.Text = "External Map Locations";
            // 
            // butSPSharedLocation
            // 
            this.butSPSharedLocation.Location = new System.Drawing.Point(8, 88);
            this.butSPSharedLocation.Name = "butSPSharedLocation";
            this.butSPSharedLocation.Size = new System.Drawing.Size(72, 24);
            this.butSPSharedLocation.TabIndex = 3;
            this.butSPSharedLocation.Text = "SP Shared";
            this.butSPSharedLocation.Click += new System.EventHandler(this.butSPSharedLocation_Click);
            // 
            // butMainMenuLocation
            // 
            this.butMainMenuLocation.Location = new System.Drawing.Point(8, 56);
            this.butMainMenuLocation.Name = "butMainMenuLocation";
            this.butMainMenuLocation.Size = new System.Drawing.Size(72, 24);
            this.butMainMenuLocation.TabIndex = 2;
            this.butMainMenuLocation.Text = "Main Menu";
            this.butMainMenuLocation.Click += new System.EventHandler(this.butMainMenuLocation_Click);
            // 
            // butSharedLocation
            // 
            this.butSharedLocation.Location = new System.Drawing.Point(8, 24);
            this.butSharedLocation.Name = "butSharedLocation";
            this.butSharedLocation.Size = new System.Drawing.Size(72, 24);
            this.butSharedLocation.TabIndex = 1;
            this.butSharedLocation.Text = "Shared";
            this.butSharedLocation.Click += new System.EventHandler(this.butSharedLocation_Click);
            // 
            // about
            // 
            this.about.Controls.Add(this.lblXboxdevLink);
            this.about.Controls.Add(this.lblHalomodsLink);
            this.about.Controls.Add(this.lbl);
            this.about.Controls.Add(this.lblInjectBitmaps);
            this.about.Controls.Add(this.lblUpcommingFeatures);
            this.about.Controls.Add(this.lblInsolenceLink);
            this.about.Controls.Add(this.label2);
            this.about.Controls.Add(this.label1);
            this.about.Controls.Add(this.lblVersion);
            this.about.Controls.Add(this.lblBITMPlug);
            this.about.Location = new System.Drawing.Point(23, 4);
            this.about.Name = "about";
            this.about.Size = new System.Drawing.Size(381, 312);
            this.about.TabIndex = 2;
            this.about.Text = "About";
            // 
            // lbl
            // 
            this.lbl.Location = new System.Drawing.Point(8, 160);
            this.lbl.Name = "lbl";
            this.lbl.Size = new System.Drawing.Size(104, 16);
            this.lbl.TabIndex = 7;
            this.lbl.Text = "* View all Submaps";
            // 
            // lblInjectBitmaps
            // 
            this.lblInjectBitmaps.Location = new System.Drawing.Point(8, 144);
            this.lblInjectBitmaps.Name = "lblInjectBitmaps";
            this.lblInjectBitmaps.Size = new System.Drawing.Size(87, 16);
            this.lblInjectBitmaps.TabIndex = 6;
            this.lblInjectBitmaps.Text = "* Inject Bitmaps";
            // 
            // lblUpcommingFeatures
            // 
            this.lblUpcommingFeatures.Location = new System.Drawing.Point(8, 128);
            this.lblUpcommingFeatures.Name = "lblUpcommingFeatures";
            this.lblUpcommingFeatures.Size = new System.Drawing.Size(122, 16);
            this.lblUpcommingFeatures.TabIndex = 5;
            this.lblUpcommingFeatures.Text = "Upcomming Features:";
            // 
            // lblInsolenceLink
            // 
            this.lblInsolenceLink.Location = new System.Drawing.Point(8, 216);
            this.lblInsolenceLink.Name = "lblInsolenceLink";
            this.lblInsolenceLink.Size = new System.Drawing.Size(160, 16);
            this.lblInsolenceLink.TabIndex = 4;
            this.lblInsolenceLink.TabStop = true;
            this.lblInsolenceLink.Text = "http://modgroup.example/";
            this.lblInsolenceLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblInsolenceLink_LinkClicked);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 88);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(272, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "Special Thanks to: Tester_A, Tester_B, and Tester_C";
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.label1.Location = new System.Drawing.Point(24, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "by Texwright";
            // 
            // lblVersion
            // 
            this.lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblVersion.Location = new System.Drawing.Point(152, 16);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(224, 32);
            this.lblVersion.TabIndex = 1;
            // 
            // lblBITMPlug
            // 
            this.lblBITMPlug.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblBITMPlug.Location = new System.Drawing.Point(8, 16);
            this.lblBITMPlug.Name = "lblBITMPlug";
            this.lblBITMPlug.Size = new System.Drawing.Size(144, 32);
            this.lblBITMPlug.TabIndex = 0;
            this.lblBITMPlug.Text = "Bitmap Plugin";
            // 
            // lblHalomodsLink
            // 
            this.lblHalomodsLink.Location = new System.Drawing.Point(8, 232);
            this.lblHalomodsLink.Name = "lblHalomodsLink";
            this.lblHalomodsLink.Size = new System.Drawing.Size(144, 16);
            this.lblHalomodsLink.TabIndex = 8;
            this.lblHalomodsLink.TabStop = true;
            this.lblHalomodsLink.Text = "http://www.halomods.com/";
            this.lblHalomodsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblHalomodsLink_LinkClicked);
            // 
            // lblXboxdevLink
            // 
            this.lblXboxdevLink.Location = new System.Drawing.Point(8, 248);
            this.lblXboxdevLink.Name = "lblXboxdevLink";
            this.lblXboxdevLink.Size = new System.Drawing.Size(136, 16);
            this.lblXboxdevLink.TabIndex = 9;
            this.lblXboxdevLink.TabStop = true;
            this.lblXboxdevLink.Text = "http://www.xboxdev.com/";
            this.lblXboxdevLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblXboxdevLink_LinkClicked);
            // 
            // CheckForMaps
            // 
            this.CheckForMaps.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CheckForMaps.Location = new System.Drawing.Point(8, 120);
            this.CheckForMaps.Name = "CheckForMaps";
            this.CheckForMaps.Size = new System.Drawing.Size(368, 32);
            this.CheckForMaps.TabIndex = 6;
            this.CheckForMaps.Text = "Search for shared maps in the maps folder when the plugin loads";
            this.CheckForMaps.Click += new System.EventHandler(this.CheckForMaps_Click);
            // 
            // lblSharedLocation
            // 
            this.lblSharedLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSharedLocation.Location = new System.Drawing.Point(88, 32);
            this.lblSharedLocation.Name = "lblSharedLocation";
            this.lblSharedLocation.Size = new System.Drawing.Size(288, 16);
            this.lblSharedLocation.TabIndex = 7;
            // 
            // lblMainMenuLocation
            // 
            this.lblMainMenuLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMainMenuLocation.Location = new System.Drawing.Point(88, 64);
            this.lblMainMenuLocation.Name = "lblMainMenuLocation";
            this.lblMainMenuLocation.Size = new System.Drawing.Size(288, 16);
            this.lblMainMenuLocation.TabIndex = 8;
            // 
            // lblSPSharedLocation
            // 
            this.lblSPSharedLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSPSharedLocation.Location = new System.Drawing.Point(88, 96);
            this.lblSPSharedLocation.Name = "lblSPSharedLocation";
            this.lblSPSharedLocation.Size = new System.Drawing.Size(288, 16);
            this.lblSPSharedLocation.TabIndex = 9;
            // 
            // HEPlugin
            // 
            this.Controls.Add(this.bitmControl);
            this.Name = "HEPlugin";
            this.Size = new System.Drawing.Size(408, 320);
            this.bitmControl.ResumeLayout(false);
            this.bitmaps.ResumeLayout(false);
            this.pnlBitm.ResumeLayout(false);
            this.options.ResumeLayout(false);
            this.gbxBackColors.ResumeLayout(false);
            this.gbxFileLocations.ResumeLayout(false);
            this.about.ResumeLayout(false);
            this.ResumeLayout(false);

      }
        #endregion

        #region Events
        /// <summary>
        /// Cancelling the dialog leaves both the location and the INI unchanged.
        /// </summary>
        private void butSharedLocation_Click(object sender, System.EventArgs e)
        {
            ofdOpen.Title = "Find shared.map";
            ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
            if (ofdOpen.ShowDialog() == DialogResult.OK)
            {
                sharedLocation = ofdOpen.FileName;
                //Write INI
                WriteINI();
            }
        }

        private void butMainMenuLocation_Click(object sender, System.EventArgs e)
        {
            ofdOpen.Title = "Find mainmenu.map";
            ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
            if (ofdOpen.ShowDialog() == DialogResult.OK)
            {
                mainmenuLocation = ofdOpen.FileName;
                //Write INI
                WriteINI();
            }
        }

        private void butSPSharedLocation_Click(object sender, System.EventArgs e)
        {
            ofdOpen.Title = "Find single_player_shared.map";
            ofdOpen.Filter = "Halo 2 Map (*.map)|*.map";
            if (ofdOpen.ShowDialog() == DialogResult.OK)
            {
                spsharedLocation = ofdOpen.FileName;
                //Write INI
                WriteINI();
            }
        }

        /// <summary>
        /// Click is raised after the checkbox has toggled, so Checked already holds the new state.
        /// </summary>
        private void CheckForMaps_Click(object sender, System.EventArgs e)
        {
            AutoSearchShared = CheckForMaps.Checked;
            //Write INI
            WriteINI();
        }

        /// <summary>
        /// Saves the bitmap or sub-bitmap selected in the tree as a DDS file. It picks its data
        /// source the same way as blocksLV_AfterSelect, but reports missing maps in a message box.
        /// </summary>
        private void butExtract_Click(object sender, System.EventArgs e)
        {
            ofdSave.Title = "Save the bitmap";
            ofdSave.Filter = "DDS Texture (*.dds)|*.dds";
            // The suggested name is the tag name after its last backslash. For example, a\b\rock
            // suggests rock.
            ofdSave.FileName = map.Index.Item((uint)curTag).filename.Substring(map.Index.Item((uint)curTag).filename.LastIndexOf("\\") + 1);
            if (ofdSave.ShowDialog() == DialogResult.OK)
            {
                bool doIt = true;
                bool useShared = false;
                // DataLocation is compared against each value in turn. At most one block matches,
                // so Data is set at most once per click.
                if (bitmstuff.DataLocation == "Local")
                {
                    bitmstuff.bitm.Data = new System.IO.BinaryReader(map.stream);
                }
                if (bitmstuff.DataLocation == "Shared")
                {
                    if (File.Exists(sharedLocation))
                    {
                        sharedFS = new System.IO.FileStream(sharedLocation, System.IO.FileMode.Open);
                        bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                        useShared = true;
                    }
                    else
                    {
                        // Extraction is skipped, but the tree indices below are still read.
                        doIt = false;
                        MessageBox.Show("shared.map not found");
                    }
                }
                if (bitmstuff.DataLocation == "Main Menu")
                {
                    if (File.Exists(mainmenuLocation))
                    {
                        sharedFS = new System.IO.FileStream(mainmenuLocation, System.IO.FileMode.Open);
                        bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                        useShared = true;
                    }
                    else
                    {
                        doIt = false;
                        MessageBox.Show("mainmenu.map not found");
                    }
                }
                if (bitmstuff.DataLocation == "Single Player Shared")
                {
                    if (File.Exists(spsharedLocation))
                    {
                        sharedFS = new System.IO.FileStream(spsharedLocation, System.IO.FileMode.Open);
                        bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                        useShared = true;
                    }
                    else
                    {
                        doIt = false;
                        MessageBox.Show("single_player_shared.map not found");
                    }
                }
                int i = 0, j = 0;
                // Top-level "Bitmap" nodes carry their bitmap index in Tag. Child nodes carry
                // their own index, and their parent's Tag gives the bitmap index. This needs a
                // selected node, which LoadTag sets when a "Bitmap 1" node exists.
                if (blocksLV.SelectedNode.Text.StartsWith("Bitmap"))
                    i =(int) blocksLV.SelectedNode.Tag;
                else
                {
                    j = (int)blocksLV.SelectedNode.Tag;
                    i = (int)blocksLV.SelectedNode.Parent.Tag;
                }

                if (doIt)
                {
                    // Replace removes every ".dds" in the path, not just the extension. For
                    // example, C:\out\rock.dds becomes C:\out\rock.
                    bitmstuff.bitm.MakeBitm(ofdSave.FileName.Replace(".dds", ""), i, j);
                }
                // useShared is set only when an external file was opened, so the open map's own
                // stream is never closed here.
                if (useShared)
                {
                    sharedFS.Close();
                }
            }
        }

        /// <summary>
        /// Shared Click handler for the three colour swatches. It copies the clicked swatch's
        /// BackColor behind the preview image.
        /// </summary>
        public void ChangeColor(object sender, System.EventArgs e)
        {
            previewPB.BackColor = ((PictureBox)sender).BackColor;
        }
        private void PBResize(object sender, System.EventArgs e)
        {
            // Keeps the preview square when its anchors change its width. Setting Height raises
            // SizeChanged again, but the width is unchanged, so the second pass sets the same
            // height and stops.
            previewPB.Height = previewPB.Width;
        }
        /// <summary>
        /// Redraws the preview whenever the tree selection changes, including the selection LoadTag
        /// makes. It opens and closes the external map holding the data each time.
        /// </summary>
        private void blocksLV_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Clears any earlier missing-map message before the data source is checked again.
            lblError.Text = "";
            bool doIt = true;
            bool useShared = false;
            if (bitmstuff.DataLocation == "Local")
            {
                bitmstuff.bitm.Data = new System.IO.BinaryReader(map.stream);
            }
            if (bitmstuff.DataLocation == "Shared")
            {
                if (File.Exists(sharedLocation))
                {
                    sharedFS = new System.IO.FileStream(sharedLocation, System.IO.FileMode.Open);
                    bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                    useShared = true;
                }
                else
                {
                     doIt = false;
                     lblError.Text = "Error: shared.map not found";
                }
            }
            if (bitmstuff.DataLocation == "Main Menu")
            {
                if (File.Exists(mainmenuLocation))
                {
                    sharedFS = new System.IO.FileStream(mainmenuLocation, System.IO.FileMode.Open);
                    bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                    useShared = true;
                }
                else
                {
                    doIt = false;
                    lblError.Text = "Error: mainmenu.map not found";
                }
            }
            if (bitmstuff.DataLocation == "Single Player Shared")
            {
                if (File.Exists(spsharedLocation))
                {
                    sharedFS = new System.IO.FileStream(spsharedLocation, System.IO.FileMode.Open);
                    bitmstuff.bitm.Data = new System.IO.BinaryReader(sharedFS);
                    useShared = true;
                }
                else
                {
                    doIt = false;
                    lblError.Text = "Error: single_player_shared.map not found";
                }
            }
            // A child node resolves to its parent's bitmap index. ShowBitmap always receives 0 as
            // its second argument.
            int i=0;
            if (e.Node.Text.StartsWith("Bitmap"))
            {
                i = (int)e.Node.Tag;
            }
            else
            {
                int j = (int)e.Node.Tag;
                i = (int)e.Node.Parent.Tag;
            }

            if (doIt)
            {
                bitmstuff.ShowBitmap(i, 0);
            }
            // Closes the external map opened above once the preview has been drawn.
            if (useShared)
            {
                sharedFS.Close();
            }
        }

        /// <summary>
        /// Process.Start with an address hands it to the system's default handler for that kind of
        /// link.
        /// </summary>
        private void lblInsolenceLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://modgroup.example/");
        }

        private void lblHalomodsLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.halomods.com/");
        }

        private void lblXboxdevLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.xboxdev.com/");
        }
      #endregion
   }
   #endregion
}
