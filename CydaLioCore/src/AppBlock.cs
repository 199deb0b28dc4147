using Microsoft.Win32;

namespace CydaLio.Core;

/// <summary>Một ứng dụng trong danh sách App Block (tên file .exe), đang chặn hay tạm ngừng.</summary>
public sealed record BlockRule(string Name, bool Paused);

/// <summary>
/// Chặn chương trình khởi động theo tên file .exe cho cả máy, qua khóa Image File Execution
/// Options của tên đó: giá trị Debugger trỏ sang một chương trình không làm gì, nên Windows chạy
/// nó thay cho ứng dụng. Giá trị đánh dấu <see cref="Marker"/> (1 = đang chặn, 0 = tạm ngừng) cho
/// biết khóa do CydaLio đặt, để ngừng / chặn lại / xóa chỉ đụng vào những gì CydaLio tạo.
/// </summary>
public static class AppBlock
{
    private const string IfeoPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    private const string Marker = "CydaLioAppBlock";
    /// <summary>systray.exe nhận mọi tham số rồi thoát ngay, không hiện gì.</summary>
    private const string Blocker = "systray.exe";

    // Nhánh 64-bit: tiến trình 32-bit cũng đọc / ghi đúng khóa Windows dùng.
    private static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    public static IReadOnlyList<BlockRule> ListRules()
    {
        var list = new List<BlockRule>();
        using var hklm = Hklm();
        using var ifeo = hklm.OpenSubKey(IfeoPath);
        if (ifeo is null) return list;
        foreach (var name in ifeo.GetSubKeyNames())
        {
            using var key = ifeo.OpenSubKey(name);
            if (key?.GetValue(Marker) is int state)
                list.Add(new BlockRule(name, state == 0));
        }
        return list.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Thao tác của trang App Block: block, pause, resume, unblock theo tên .exe.</summary>
    public static ElevatedResult Apply(string op, List<string> names)
    {
        if (op is not ("block" or "pause" or "resume" or "unblock"))
            return new ElevatedResult(false, $"Thao tác không hợp lệ: {op}");

        using var hklm = Hklm();
        using var ifeo = hklm.CreateSubKey(IfeoPath);
        int done = 0;
        var skipped = new List<string>();
        // Chỉ lấy tên file, để tham số không trỏ được sang khóa khác.
        foreach (var name in names.Select(Path.GetFileName).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!))
        {
            if (op == "block")
            {
                using var key = ifeo.CreateSubKey(name);
                // Debugger của phần mềm khác (trình gỡ lỗi, công cụ thay thế) thì để nguyên.
                if (key.GetValue(Marker) is null && key.GetValue("Debugger") is not null) { skipped.Add(name); continue; }
                key.SetValue("Debugger", Blocker);
                key.SetValue(Marker, 1, RegistryValueKind.DWord);
                done++;
                continue;
            }

            using (var key = ifeo.OpenSubKey(name, true))
            {
                if (key?.GetValue(Marker) is null) { skipped.Add(name); continue; }
                if (op == "resume")
                {
                    key.SetValue("Debugger", Blocker);
                    key.SetValue(Marker, 1, RegistryValueKind.DWord);
                }
                else
                {
                    if (key.GetValue("Debugger") as string == Blocker) key.DeleteValue("Debugger", false);
                    if (op == "pause") key.SetValue(Marker, 0, RegistryValueKind.DWord);
                    else key.DeleteValue(Marker, false);
                }
            }
            // Khóa chỉ còn rỗng (do CydaLio tạo) thì xóa luôn.
            if (op == "unblock")
            {
                bool empty;
                using (var key = ifeo.OpenSubKey(name))
                    empty = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
                if (empty) ifeo.DeleteSubKey(name, false);
            }
            done++;
        }

        string verb = op switch
        {
            "block" => "Đã chặn",
            "pause" => "Đã ngừng chặn",
            "resume" => "Đã chặn lại",
            _ => "Đã xóa khỏi danh sách chặn",
        };
        string msg = $"{verb} {done} ứng dụng.";
        if (skipped.Count > 0)
            msg += op == "block"
                ? $" Bỏ qua (đã có Debugger của phần mềm khác): {string.Join(", ", skipped)}."
                : $" Bỏ qua (không do CydaLio chặn): {string.Join(", ", skipped)}.";
        return new ElevatedResult(true, msg);
    }
}
