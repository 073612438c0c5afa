using System;
using System.IO;
using System.Windows.Forms;

// The host's part: mono Example.exe <map file> <tag index>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The plug-in keeps its settings in the host's plugins folder.
        Directory.CreateDirectory(Application.StartupPath + "/plugins");

        HEPlugin.HEPlugin plugin = new HEPlugin.HEPlugin();
        plugin.OpenMap(args[0]);
        plugin.LoadTag(int.Parse(args[1]));

        Form form = new Form();
        form.Text = plugin.PluginName();
        form.ClientSize = plugin.Size;
        plugin.Dock = DockStyle.Fill;
        form.Controls.Add(plugin);
        Application.Run(form);
    }
}
