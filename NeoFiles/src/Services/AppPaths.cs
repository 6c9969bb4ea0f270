/*
 * Resolves the data directory once, on the first read of Root. It uses a folder beside the
 * executable if a probe file can be written and deleted there, and otherwise a per-user folder
 * under ApplicationData. IsPortable is set during that first resolution, so it reads false until
 * Root has been accessed.
 */
using System;
using System.IO;

namespace NeoFiles.Services;

public static class AppPaths
{
    private static readonly Lazy<string> LazyRoot = new(DetermineRoot);

    /// <summary>Data directory. Portable directly beside the exe, otherwise
    /// per user in AppData (for installations to Program Files).</summary>
    public static string Root => LazyRoot.Value;
    public static bool IsPortable { get; private set; }

    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");

    /// <summary>
    /// Any failure to create the directory is swallowed, so the caller still gets the path back
    /// even if the folder does not exist.
    /// </summary>
    private static string Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    private static string DetermineRoot()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "NeoFiles-Daten");
        if (CanWrite(beside)) { IsPortable = true; return beside; }
        string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NeoFiles");
        Ensure(appdata);
        return appdata;
    }

    /// <summary>
    /// Any exception from creating the folder, writing the probe or deleting it counts as not
    /// writable, which sends DetermineRoot to the per-user folder.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}
