using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace CydaLio.Core;

/// <summary>Kết quả trả về từ một thao tác quản trị (chạy trong tiến trình đã elevated).</summary>
public sealed record ElevatedResult(bool Success, string Message, bool Cancelled = false);

/// <summary>Bên gọi yêu cầu một tác vụ quản trị qua file IPC.</summary>
public sealed record ElevatedRequest(string Task, string[] Args, string ResultPath);

/// <summary>
/// Danh mục các thao tác cần quyền Admin. Mỗi tác vụ là một hàm nhận tham số dạng chuỗi,
/// trả về kết quả — được gọi KHÔNG qua mạng, mà qua file IPC trong %LocalAppData%\CydaLio\ipc.
/// </summary>
public static class ElevatedTasks
{
    private static readonly Dictionary<string, Func<string[], ElevatedResult>> Handlers =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Register(string name, Func<string[], ElevatedResult> handler) => Handlers[name] = handler;

    public static bool Exists(string name) => Handlers.ContainsKey(name);

    /// <summary>
    /// Unknown names and handler exceptions both become a failed result; this method never throws
    /// for them.
    /// </summary>
    public static ElevatedResult Invoke(string name, string[] args)
    {
        if (!Handlers.TryGetValue(name, out var handler))
            return new ElevatedResult(false, $"Không tìm thấy tác vụ quản trị \"{name}\".");
        try { return handler(args); }
        catch (Exception ex)
        {
            // Path is null when the crash log could not be written, and then no detail line is
            // appended.
            var path = CrashLog.Write(ex, $"Tác vụ quản trị \"{name}\"");
            return new ElevatedResult(false, $"Tác vụ \"{name}\" lỗi: {ex.Message}" +
                (path is null ? "" : $"\nChi tiết: {path}"));
        }
    }
}

/// <summary>
/// Cơ chế leo quyền Admin DỰ PHÒNG. Cách chính cho app đồ họa là khởi động lại trọn vẹn
/// bằng <see cref="RestartAsAdmin"/>.
/// </summary>
public static class Elevation
{
    /// <summary>Cờ dòng lệnh bảo process: "bạn là con elevated, hãy chạy yêu cầu rồi thoát".</summary>
    public const string ElevatedSwitch = "--ti-elevated";

    /// <summary>
    /// Khởi động lại CydaLio bằng quyền Admin. Trả về false nếu người dùng huỷ UAC hoặc
    /// khởi động lại không được.
    /// </summary>
    public static Func<string, bool>? RestartAsAdmin;

    /// <summary>Tiến trình hiện tại có quyền quản trị không.</summary>
    public static bool IsAdmin
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Tiêu đề hiển thị cho từng tác vụ quản trị — dùng cho banner khi cấp quyền.</summary>
    private static readonly Dictionary<string, string> TaskTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["disk-smart"] = "Đọc SMART ổ cứng",
        ["dell-probe"] = "Dò công suất sạc",
        ["app-block"]  = "Chặn ứng dụng",
        ["net-block"]  = "Chặn Internet ứng dụng",
        ["net-block-other"] = "Chặn Internet ứng dụng",
    };

    /// <summary>Thư mục IPC (chế độ portable dùng thư mục tạm riêng).</summary>
    private static string IpcDir => Portable.IsOn
        ? Portable.TempDir("ipc")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CydaLio", "ipc");

    /// <summary>
    /// Chạy tác vụ quản trị: nếu đang Admin thì chạy ngay; nếu chưa, xin quyền qua UAC rồi
    /// truyền request/response bằng hai file JSON tạm. Người dùng từ chối UAC → kết quả huỷ.
    /// </summary>
    public static async Task<ElevatedResult> RunAsync(string task, params string[] args)
    {
        // Checked before any elevation so an unknown task never triggers a UAC prompt or restart.
        if (!ElevatedTasks.Exists(task))
            return new ElevatedResult(false, $"Không tìm thấy tác vụ quản trị \"{task}\".");

        // Task.Run keeps a slow handler off the caller's thread.
        if (IsAdmin) // đã elevated thì chạy trong chính tiến trình này
            return await Task.Run(() => ElevatedTasks.Invoke(task, args));

        // Cách chính: khởi động lại trọn vẹn bằng quyền Admin. Lời gọi hiện tại trả về
        // kết quả huỷ.
        if (RestartAsAdmin is not null)
        {
            var title = TaskTitles.TryGetValue(task, out var t) ? t : task;
            // Restarting replaces this process, so this call always reports Cancelled, even when
            // the restart launched.
            bool launched = RestartAsAdmin(title);
            return new ElevatedResult(false,
                launched ? "Đang mở lại CydaLio bằng quyền Admin..."
                         : "Cần chạy CydaLio bằng quyền Admin để dùng chức năng này.",
                Cancelled: true);
        }

        // A fresh GUID per call keeps concurrent requests from sharing files.
        Directory.CreateDirectory(IpcDir);
        var id = Guid.NewGuid().ToString("N");
        string reqPath = Path.Combine(IpcDir, id + ".req.json");
        string resPath = Path.Combine(IpcDir, id + ".res.json");

        try
        {
            var request = new ElevatedRequest(task, args, resPath);
            await File.WriteAllTextAsync(reqPath, JsonSerializer.Serialize(request));

            // The child gets the switch and quoted request path; it reads the result path from the
            // JSON, not the command line.
            var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("Không xác định được đường dẫn CydaLio.exe."),
                $"{ElevatedSwitch} \"{reqPath}\"")
            {
                UseShellExecute = true,
                Verb = "runas" // kích hoạt UAC: tiến trình elevated độc lập
            };

            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("Không khởi động được tiến trình quản trị.");
            // The result file is read only after the child has exited, so it is complete.
            await proc.WaitForExitAsync();

            if (File.Exists(resPath))
            {
                string json = await File.ReadAllTextAsync(resPath);
                var result = JsonSerializer.Deserialize<ElevatedResult>(json);
                if (result is not null) return result;
            }
            // The child exit code is 0 on success and 1 on failure; a missing file means the child
            // wrote nothing.
            return new ElevatedResult(false, $"Tiến trình quản trị kết thúc (mã {proc.ExitCode}) nhưng không trả kết quả.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the native code raised when the user declines the UAC prompt.
            return new ElevatedResult(false, "Bạn đã từ chối cấp quyền quản trị. Thao tác chưa được thực hiện.", Cancelled: true);
        }
        catch (Exception ex)
        {
            var path = CrashLog.Write(ex, $"Chạy tác vụ quản trị \"{task}\"");
            return new ElevatedResult(false, $"Không chạy được thao tác quản trị: {ex.Message}" +
                (path is null ? "" : $"\nChi tiết: {path}"));
        }
        finally
        {
            // Both files are removed on every path, including refusal and errors.
            TryDelete(reqPath);
            TryDelete(resPath);
        }
    }

    /// <summary>
    /// Dùng trong tiến trình elevated: đọc request, gọi tác vụ, ghi response.
    /// Mọi ngoại lệ đều được bắt để đưa trả về qua file.
    /// </summary>
    public static int RunFromRequestFile(string requestPath)
    {
        string resPath = "";
        ElevatedResult result;
        try
        {
            // IPC hợp lệ luôn nằm dưới IpcDir: từ chối mọi đường dẫn ngoài vùng này.
            string reqFull = Path.GetFullPath(requestPath);
            // The trailing separator stops a sibling folder whose name merely starts with the IPC
            // folder name from matching.
            if (!reqFull.StartsWith(Path.GetFullPath(IpcDir) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File yêu cầu không nằm trong thư mục cho phép.");
            var request = JsonSerializer.Deserialize<ElevatedRequest>(File.ReadAllText(reqFull))
                ?? throw new InvalidOperationException("File yêu cầu rỗng hoặc sai định dạng.");
            // Đường dẫn kết quả phải nằm cùng thư mục IPC với file yêu cầu.
            string res = Path.GetFullPath(request.ResultPath);
            // The result must share the request's folder, so the elevated child writes only inside
            // the IPC folder.
            if (!string.Equals(Path.GetDirectoryName(res), Path.GetDirectoryName(reqFull),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Đường dẫn kết quả không hợp lệ.");
            // Set only after validation; until then resPath stays empty and nothing is written.
            resPath = res;
            // A JSON request with no Args deserialises to null, replaced here by an empty array.
            result = ElevatedTasks.Invoke(request.Task, request.Args ?? Array.Empty<string>());
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Tiến trình quản trị");
            result = new ElevatedResult(false, $"Lỗi trong tiến trình quản trị: {ex.Message}");
        }

        // If the request could not be read or validated, no result file is written and the caller
        // reports a missing result.
        if (resPath != "")
        {
            try { File.WriteAllText(resPath, JsonSerializer.Serialize(result)); }
            catch (Exception ex) { CrashLog.Write(ex, "Ghi kết quả tiến trình quản trị"); }
        }
        // Exit code mirrors Success; the caller shows it only when the result file is absent.
        return result.Success ? 0 : 1;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }
}
