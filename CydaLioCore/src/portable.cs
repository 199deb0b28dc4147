/*
 * Works out the executable's folder and derives portable-mode paths from it. A marker file beside
 * the executable turns the mode on, and data goes to a folder there. Named temp folders under the
 * system temp path are deleted only when the mode is on.
 */
namespace CydaLio.Core;

using System;
using System.IO;

public static class Portable
{
    public const string MarkerName = "CydaLio.portable";
    public const string DataName = "CydaLio_Data";

    /// <summary>
    /// Computed once, when the class is first used.
    /// </summary>
    public static string ExeDir { get; } = GetExeDir();

    // portable mode is on when the marker file sits next to the executable
    public static bool IsOn { get; } = File.Exists(Path.Combine(GetExeDir(), MarkerName));

    public static string MarkerPath => Path.Combine(ExeDir, MarkerName);

    public static string DataDir
    {
        get
        {
            string dir = Path.Combine(ExeDir, DataName);
            // Creation errors are ignored, so the path is returned even if the folder does not
            // exist.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }
    
    public static string TempDir(string name) =>
        Path.Combine(Path.GetTempPath(), "CydaLio_" + name);

    public static void HideMarker()
    {
        try
        {
            var fi = new FileInfo(MarkerPath);
            // Adds the hidden flag only when it is missing and keeps the other attributes.
            if (fi.Exists && (fi.Attributes & FileAttributes.Hidden) == 0)
                fi.Attributes |= FileAttributes.Hidden;
        }
        catch { }
    }
    
    // removes the throwaway temp dirs; no-op when portable mode is off
    public static void CleanTemp()
    {
        if (!IsOn) return;
        foreach (var n in new[] { "ipc", "sensors", "BrowserProfile" })
            try { var d = TempDir(n); if (Directory.Exists(d)) Directory.Delete(d, true); }
            catch { }
    }

    private static string GetExeDir()
    {
        string? p = Environment.ProcessPath;
        string? d = p != null ? Path.GetDirectoryName(p) : null;
        // Falls back to the base directory when the process path or its folder is unavailable.
        return string.IsNullOrEmpty(d) ? AppContext.BaseDirectory : d;
    }
}
