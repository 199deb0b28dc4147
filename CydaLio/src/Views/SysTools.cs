using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using CydaLio.Services;

namespace CydaLio.Views;

// Công cụ dòng lệnh Windows: gọi exe Sysnative (process 32-bit bị WOW64 chuyển hướng nếu dùng cmd.exe),
// và các truy vấn phần cứng.
internal static class SysTools
{
    /// <summary>System32 thực sự. Process CydaLio 32-bit bị WOW64 dẫn hướng sang
    /// SysWOW64, Sysnative bỏ qua chuyển hướng đó. Hai bên phải
    /// trỏ cùng một chỗ, nên hàm này là nguồn duy nhất cho đường dẫn System32.</summary>
    public static string SysDir()
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Only a 32-bit process on a 64-bit OS is redirected. There, Sysnative reaches the real
        // System32. If it is absent, System32 is used.
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
        {
            var sn = Path.Combine(win, "Sysnative");
            if (Directory.Exists(sn)) return sn;
        }
        return Path.Combine(win, "System32");
    }

    private static Encoding Oem() => OemEncoding.Get();

    /// <summary>Chạy exe trong System32, đẩy từng dòng output (stdout + stderr) vào line, trả về exit code.</summary>
    public static int Run(string exe, string args, Action<string> line)
    {
        // Console tools write in the OEM code page, so both streams are decoded with it to keep
        // non-ASCII text readable.
        var psi = new ProcessStartInfo(Path.Combine(SysDir(), exe), args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Oem(), StandardErrorEncoding = Oem()
        };
        using var proc = new Process { StartInfo = psi };
        // Blank lines are dropped and trailing whitespace is trimmed. Stdout and stderr share one
        // callback, so their lines can interleave.
        DataReceivedEventHandler h = (_, e) => { if (e.Data != null && e.Data.Trim() != "") line(e.Data.TrimEnd()); };
        proc.OutputDataReceived += h; proc.ErrorDataReceived += h;
        // Async reading begins right after Start so neither pipe fills up and blocks the child
        // process.
        proc.Start(); proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        proc.WaitForExit();
        // Chờ thêm để các dòng cuối của output không rơi mất.
        proc.WaitForExit(500);
        // ExitCode is read after the wait, when the process has exited.
        return proc.ExitCode;
    }

    /// <summary>Tên model máy:
    /// - Mặc định: Win32_ComputerSystem.Model.
    /// - Lenovo: Win32_ComputerSystemProduct.Version (ThinkPad L14 / ThinkBook 16p G4 IAX) nếu có giá trị dùng được.
    /// - BIOS chưa điền tên (System Product Name / To be filled by O.E.M.) hoặc không đọc được: dùng tên máy.</summary>
    public static string Model()
    {
        var m = "";
        try
        {
            var cs = BatWmi.First(@"root\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            m = BatWmi.S(cs, "Model");
            var manufacturer = BatWmi.S(cs, "Manufacturer").ToUpperInvariant();
            if (manufacturer.Contains("LENOVO"))
            {
                // Lenovo để Model là mã máy; tên dễ đọc nằm ở Product.Version. Bỏ qua khi trống, "None" hoặc chỉ ghi Lenovo.
                var prod = BatWmi.S(BatWmi.First(@"root\cimv2", "SELECT Version FROM Win32_ComputerSystemProduct"), "Version");
                // A Version that is empty, contains "lenovo" or contains "none" is ignored,
                // keeping the Model value.
                if (prod != "" && !prod.ToLowerInvariant().Contains("lenovo") && !prod.ToLowerInvariant().Contains("none"))
                    m = prod;
            }
        }
        catch { }
        // BIOS chưa điền tên model: dùng tên máy.
        if (m == "" || m.ToLowerInvariant().Contains("system product name") || m.ToLowerInvariant().Contains("to be filled"))
            m = Environment.MachineName;
        return m;
    }

    /// <summary>
    /// Units are decimal, not binary. For example, 1,500,000,000 becomes "1.5 GB". Values under 1e6
    /// round to whole KB, so 400 bytes gives "0 KB".
    /// </summary>
    public static string Size(double bytes)
    {
        if (bytes >= 1e12) return (bytes / 1e12).ToString("0.##") + " TB";
        if (bytes >= 1e9) return (bytes / 1e9).ToString("0.#") + " GB";
        if (bytes >= 1e6) return (bytes / 1e6).ToString("0.#") + " MB";
        return (bytes / 1e3).ToString("0") + " KB";
    }

    public static string SafeName(string s)
    {
        // Invalid characters become spaces, then runs of spaces collapse to one. For example,
        // "a:/b" gives "a b".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // Trailing dots are removed because Windows strips them from file names.
        return s.Trim().TrimEnd('.');
    }
}

internal static class AdminCheck
{
    public static bool IsAdmin() => Core.Elevation.IsAdmin;

    /// <summary>
    /// Returns true only when already elevated. Otherwise it shows the restart prompt and returns
    /// false, so the caller must stop.
    /// </summary>
    public static bool Require(string what, string? toolKey = null)
    {
        if (IsAdmin()) return true;
        AdminRestart.Ask(what, null);
        return false;
    }
}
