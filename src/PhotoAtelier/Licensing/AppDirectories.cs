/*
 * Returns a path for a named file in a per-user local data folder, creating the folder when
 * needed.
 */
using System;
using System.IO;
namespace PhotoAtelier.Licensing;
static class AppDirectories
{
    public static string DataPath(string name)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoAtelier");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
