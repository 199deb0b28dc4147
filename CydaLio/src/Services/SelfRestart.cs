using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>
/// Mở lại CydaLio (đổi chế độ USB, nâng quyền Admin) và thay file chạy bằng bản cập nhật.
/// Bản mới được chạy kèm tham số riêng; <see cref="Handle"/> ở bản mới đợi bản cũ thoát hẳn
/// (bản cũ còn giữ tín hiệu chạy 1 bản) rồi mới chạy tiếp.
/// </summary>
public static class SelfRestart
{
    /// <summary>--ti-restart &lt;pid&gt;: đợi tiến trình pid thoát rồi chạy bình thường.</summary>
    internal const string RestartArg = "--ti-restart";

    /// <summary>--ti-replace &lt;pid&gt; &lt;đích&gt;: đợi pid thoát, chép file đang chạy đè lên đích rồi mở đích.</summary>
    internal const string ReplaceArg = "--ti-replace";

    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(30);

    /// <summary>
    /// true: lần chạy này chỉ làm một bước mở lại / thay file và phải thoát ngay.
    /// <paramref name="rest"/> là các tham số còn lại sau khi bỏ tham số của SelfRestart.
    /// </summary>
    public static bool Handle(string[] args, out string[] rest)
    {
        rest = args;
        int i = Array.IndexOf(args, ReplaceArg);
        if (i >= 0 && i + 2 < args.Length)
        {
            rest = Strip(args, i, 3);
            WaitForExit(args[i + 1]);
            return Replace(args[i + 2]);
        }

        i = Array.IndexOf(args, RestartArg);
        if (i >= 0 && i + 1 < args.Length)
        {
            rest = Strip(args, i, 2);
            WaitForExit(args[i + 1]);
        }
        return false;
    }

    /// <summary>Hẹn mở lại bản này (cùng quyền); bên gọi tự thoát ngay sau đó.</summary>
    public static void StartRestart()
    {
        Process.Start(new ProcessStartInfo(ExePath, RestartArg + " " + Environment.ProcessId) { UseShellExecute = false });
    }

    /// <summary>
    /// Mở lại bằng quyền Admin (runas), kèm /open "location" nếu có. false khi người dùng từ chối UAC.
    /// Lỗi khác thì ném.
    /// </summary>
    public static bool StartRestartAsAdmin(string location)
    {
        var args = RestartArg + " " + Environment.ProcessId;
        if (!string.IsNullOrEmpty(location)) args += " /open " + QuoteArg(location);
        try
        {
            Process.Start(new ProcessStartInfo(ExePath, args) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false; // người dùng bấm No ở hộp UAC
        }
    }

    /// <summary>
    /// Chạy bản mới tải về; bản đó đợi tiến trình này thoát, chép chính nó đè lên file đang chạy
    /// rồi mở lại từ đường dẫn cũ.
    /// </summary>
    public static void StartReplace(string newExe)
    {
        Process.Start(new ProcessStartInfo(newExe, ReplaceArg + " " + Environment.ProcessId + " " + QuoteArg(ExePath))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(newExe) ?? ""
        });
    }

    private static string ExePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("Không xác định được đường dẫn CydaLio.exe.");

    private static string[] Strip(string[] args, int index, int count)
        => args.Take(index).Concat(args.Skip(index + count)).ToArray();

    private static void WaitForExit(string pidText)
    {
        // A pid that is not a number, or a process already gone, means there is nothing to wait for.
        if (!int.TryParse(pidText, out int pid) || pid == Environment.ProcessId) return;
        try
        {
            using var old = Process.GetProcessById(pid);
            old.WaitForExit(WaitLimit);
        }
        catch { }
    }

    /// <summary>Chép file đang chạy đè lên target rồi mở target. Không chép được thì chạy tiếp bằng bản này.</summary>
    private static bool Replace(string target)
    {
        string self = ExePath;
        // The old file can stay locked for a moment after its process ends (antivirus scan,
        // handle release), so the copy is retried for a few seconds.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(self, target, true);
                break;
            }
            catch (Exception) when (attempt < 10)
            {
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Thay bản cập nhật vào " + target);
                return false; // bản mới vẫn chạy tiếp từ thư mục tải về
            }
        }
        Process.Start(new ProcessStartInfo(target)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(target) ?? ""
        });
        return true;
    }

    /// <summary>
    /// Quotes one argument by the Windows command-line rules. Backslashes before a quote are
    /// doubled plus one, and trailing backslashes are doubled because the closing quote
    /// follows. C:\dir\ becomes "C:\dir\\", a"b becomes "a\"b", and an empty string becomes "".
    /// </summary>
    internal static string QuoteArg(string arg)
    {
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in arg ?? "")
        {
            if (ch == '\\')
            {
                slashes++;
                continue;
            }

            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
            sb.Append(ch);
            slashes = 0;
        }

        sb.Append('\\', slashes * 2).Append('"');
        return sb.ToString();
    }
}
