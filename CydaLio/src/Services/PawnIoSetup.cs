using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.PawnIo;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>
/// Cài driver PawnIO vào máy (1 lần, cần Admin) để đọc nhiệt độ CPU, quạt.
/// Bộ cài driver nhúng trong CydaLio.exe.
/// </summary>
public static class PawnIoSetup
{
    public enum Result { NotNeeded, Installed, RebootRequired, Declined, NotAdmin, Failed }

    public static readonly Version BundledVersion = new(2, 2, 0);
    /// <summary>
    /// Install refuses to run the extracted installer unless its SHA-256 matches this value (hex,
    /// case-insensitive).
    /// </summary>
    const string BundledSha256 = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";
    const string Resource = "CydaLio.PawnIO_setup.exe";
    const string DeclinedSetting = "PawnIoDeclinedPCs";

    public static bool IsInstalled
    {
        get
        {
            try { return PawnIo.IsInstalled; }
            catch { return false; }
        }
    }

    public static Version? InstalledVersion
    {
        get
        {
            try { return IsInstalled ? PawnIo.Version : null; }
            catch { return null; }
        }
    }

    static DateTime _cachedAt = DateTime.MinValue;
    static bool _cached;

    /// <summary>Đã cài (cache 5 giây).</summary>
    public static bool IsInstalledCached
    {
        get
        {
            // Re-queries the driver at most once every 5 seconds. These fields have no locking.
            if (DateTime.UtcNow - _cachedAt > TimeSpan.FromSeconds(5))
            {
                _cached = IsInstalled;
                _cachedAt = DateTime.UtcNow;
            }

            return _cached;
        }
    }

    /// <summary>Thiếu driver hoặc là bản cũ hơn bản CydaLio đi kèm.</summary>
    public static bool NeedsInstall
    {
        get
        {
            // A present driver whose version cannot be read is treated as up to date.
            if (!IsInstalled) return true;
            var v = InstalledVersion;
            return v != null && v < BundledVersion;
        }
    }

    static int _running;

    /// <summary>
    /// Đang Admin + chưa có driver thì cài thầm.
    /// Chế độ portable: hỏi trước khi cài (interactive=false thì không hỏi, coi như từ chối);
    /// máy đã chọn No thì không hỏi lại.
    /// Trả về Installed/RebootRequired khi vừa cài xong (đã mở lại cảm biến).
    /// </summary>
    public static async Task<Result> EnsureAsync(bool interactive, Action<string>? notify = null)
    {
        if (!Elevation.IsAdmin) return Result.NotAdmin;
        // Only one install runs at a time. A concurrent caller gets NotNeeded immediately rather
        // than waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return Result.NotNeeded;

        try
        {
            // Runs before the NeedsInstall check, so leftover services are removed even when
            // PawnIO is already current.
            CleanupWinRing0();
            if (!NeedsInstall) return Result.NotNeeded;

            // A refusal is remembered per machine ID in the settings list. Non-interactive calls
            // never prompt and report Declined without recording it.
            if (Portable.IsOn)
            {
                var id = MachineGuid();
                var declined = AppSettings.GetList(DeclinedSetting);
                if (declined.Contains(id)) return Result.Declined;
                if (!interactive) return Result.Declined;
                if (System.Windows.MessageBox.Show("Cài driver đọc cảm biến PawnIO lên máy này?\n\nCần để đọc nhiệt độ CPU, quạt, điện áp. Driver cài vào Windows của máy này (gỡ được trong Programs and Features).\nChọn No thì CydaLio không hỏi lại trên máy này.",
                        "CydaLio - Driver đọc cảm biến",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    declined.Add(id);
                    AppSettings.SetList(DeclinedSetting, declined);
                    return Result.Declined;
                }
            }

            notify?.Invoke("Đang cài driver đọc cảm biến PawnIO...");
            // The installer can block for up to 3 minutes, so it runs off the calling thread.
            var result = await Task.Run(static () => Install());
            notify?.Invoke(result switch
            {
                Result.Installed => "Đã cài driver đọc cảm biến PawnIO.",
                Result.RebootRequired => "Đã cài driver PawnIO. Khởi động lại máy để đọc đủ cảm biến.",
                _ => "Chưa cài được driver đọc cảm biến PawnIO (xem crash.log). Lần mở quyền Admin sau sẽ thử lại."
            });

            // Sensors are reopened even when a reboot is pending, so whatever the new driver
            // already exposes can be read.
            if (result is Result.Installed or Result.RebootRequired) SensorHost.Reopen();
            return result;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Cài driver PawnIO");
            return Result.Failed;
        }
        finally
        {
            // Always released, including on early returns and exceptions, so a later call can
            // retry.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Gỡ dịch vụ driver WinRing0 (R0CydaLio) còn sót từ bản trước.
    /// </summary>
    static void CleanupWinRing0()
    {
        try
        {
            // Returns quietly if the service key is absent or unreadable. sc.exe is only launched
            // when the key exists.
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\R0CydaLio"))
                if (k == null) return;
        }
        catch
        {
            return;
        }

        // The stop must come before the delete. Each step waits at most 10 s, and failures are
        // ignored.
        foreach (var args in new[] { "stop R0CydaLio", "delete R0CydaLio" })
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                    p?.WaitForExit(10000);
            }
            catch
            {
            }
        }
    }

    static string MachineGuid()
    {
        try
        {
            // Reads the 64-bit registry view, so a 32-bit process still sees the real MachineGuid.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (k?.GetValue("MachineGuid") is string g && g != "") return g;
        }
        catch
        {
        }

        // Falls back to the computer name when the GUID is missing or empty.
        return Environment.MachineName;
    }

    /// <summary>Giải nén bộ cài nhúng, kiểm tra SHA-256 rồi chạy im lặng (-install -silent).</summary>
    public static Result Install()
    {
        var folder = Path.Combine(Path.GetTempPath(), "CydaLio_pawnio");
        var exe = Path.Combine(folder, "PawnIO_setup.exe");
        try
        {
            Directory.CreateDirectory(folder);
            using (var res = typeof(PawnIoSetup).Assembly.GetManifestResourceStream(Resource)
                       ?? throw new InvalidOperationException("Không thấy bộ cài PawnIO trong CydaLio.exe."))
            using (var file = File.Create(exe))
                res.CopyTo(file);

            // Kiểm tra đúng file đã kiểm tra trước khi chạy (chống bị thay thế).
            // The handle stays open until the installer exits, so the file cannot be written or deleted meanwhile.
            using var locked = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(SHA256.HashData(locked));
            // Hashes the file actually written to disk, which is the same file that gets executed.
            if (!hash.Equals(BundledSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Bộ cài PawnIO không khớp mã SHA-256, không chạy.");

            // Cài im lặng, không hiện cửa sổ.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "-install -silent",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được bộ cài PawnIO.");
            // Waits up to 180000 ms, then kills the whole process tree so that a hung installer
            // leaves nothing running.
            if (!p.WaitForExit(180000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException("Bộ cài PawnIO chạy quá 3 phút.");
            }

            // 3010 means success with a reboot pending.
            if (p.ExitCode == 3010) return Result.RebootRequired;
            if (p.ExitCode != 0) throw new InvalidOperationException($"Bộ cài PawnIO báo lỗi (mã {p.ExitCode}).");

            // A zero exit code with no visible driver is reported as needing a reboot.
            return IsInstalled ? Result.Installed : Result.RebootRequired;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Cài driver PawnIO");
            return Result.Failed;
        }
        finally
        {
            // Always removes the extracted installer, whether it succeeded, failed or timed out.
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }
}
