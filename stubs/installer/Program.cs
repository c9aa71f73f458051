// Stand-in for the RenvaTo update installer, which is not to be had here. It installs nothing: it
// appends its version (from its file name) and its arguments to installer.log beside itself, so a
// run can show that the program started the update.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string version = Path.GetFileNameWithoutExtension(self).Replace("RenvaTo_Setup_", "");
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "installer.log"),
            DateTime.Now.ToString("s") + " version " + version + " args " + string.Join(" ", args) + Environment.NewLine);
    }
}
