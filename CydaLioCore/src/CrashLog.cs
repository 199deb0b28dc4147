using System.Reflection;
using System.Text;

namespace CydaLio.Core;

/// <summary>
/// Ghi lỗi vào crash.log trong %LocalAppData%\CydaLio (chạy dạng Portable thì trong
/// thư mục dữ liệu cạnh file .exe). Không bao giờ ném lỗi.
/// </summary>
public static class CrashLog
{
    private static readonly object _lock = new();

    /// <summary>Phiên bản ứng dụng dạng "x.y.z" (so với version.json khi kiểm tra cập nhật).</summary>
    public static string AppVersion { get; } = ReadVersion();

    private static string ReadVersion()
    {
        Version? v = (Assembly.GetEntryAssembly() ?? typeof(CrashLog).Assembly).GetName().Version;
        // A missing build part (-1) is written as 0, so the text always has three parts.
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    private static string Dir => Portable.IsOn
        ? Portable.DataDir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaLio");

    /// <summary>
    /// Thêm một mục có ngày giờ (ngữ cảnh, phiên bản, lỗi) vào crash.log. Trả về đường dẫn file,
    /// hoặc null nếu không ghi được.
    /// </summary>
    public static string? Write(Exception ex, string context)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"===== {DateTime.Now:dd/MM/yyyy HH:mm:ss} · {context} · CydaLio {AppVersion} =====");
            sb.AppendLine(ex.ToString());
            sb.AppendLine();
            // One writer at a time, so entries from several threads never interleave.
            lock (_lock)
            {
                string dir = Dir;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "crash.log");
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
                return path;
            }
        }
        catch
        {
            return null;
        }
    }
}
