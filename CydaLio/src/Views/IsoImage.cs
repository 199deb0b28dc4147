using System;
using System.IO;

namespace CydaLio.Views;

/// <summary>Gắn / tháo file ISO (Mount-DiskImage) và tìm file bộ cài Windows trong đó.</summary>
internal static class IsoImage
{
    private const string PowerShell = @"WindowsPowerShell\v1.0\powershell.exe";

    /// <summary>Single quotes are doubled so the path stays one PowerShell string literal.</summary>
    private static string Quote(string path) => "'" + path.Replace("'", "''") + "'";

    private static int Ps(string script, Action<string> line) =>
        SysTools.Run(PowerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"", line);

    /// <summary>
    /// Gắn ISO (hoặc dùng lại nếu đang gắn sẵn) và trả về gốc ổ, ví dụ "E:\". Null khi không gắn được.
    /// Every output line goes to log; the drive letter is the last line that is a single letter.
    /// </summary>
    public static string? Mount(string iso, Action<string> log)
    {
        string? letter = null;
        var q = Quote(iso);
        Ps($"$d = Get-DiskImage -ImagePath {q}; if (-not $d.Attached) {{ $d = Mount-DiskImage -ImagePath {q} -PassThru }}; ($d | Get-Volume).DriveLetter",
            l =>
            {
                var t = l.Trim();
                if (t.Length == 1 && char.IsAsciiLetter(t[0])) letter = t.ToUpperInvariant();
                else log(l);
            });
        return letter == null ? null : letter + @":\";
    }

    public static void Dismount(string iso, Action<string> log) =>
        Ps($"Dismount-DiskImage -ImagePath {Quote(iso)} | Out-Null", log);

    /// <summary>File bộ cài Windows trong ISO đã gắn: sources\install.wim, hoặc install.esd. Null khi không có.</summary>
    public static string? InstallImage(string drive)
    {
        foreach (var name in new[] { "install.wim", "install.esd" })
        {
            var p = Path.Combine(drive, "sources", name);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}
