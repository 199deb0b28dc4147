using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Trạng thái bảo mật, chỉ xem: Defender, Firewall từng hồ sơ mạng, BitLocker (cần quyền Admin),
/// Secure Boot và TPM (lấy từ mục "Bảo mật" của Chi tiết phần cứng).
/// </summary>
public sealed class SecurityView : UserControl
{
    /// <summary>
    /// Hint is the note under the title and may be null; Rows is empty when a read failed or there
    /// is nothing to list.
    /// </summary>
    private sealed record Section(string Title, string? Hint, List<(string Key, string Value)> Rows);

    private readonly StackPanel _cards = new(), _hwHost = new();

    public SecurityView()
    {
        _cards.Children.Add(ToolUi.Card(ToolUi.Title("Bảo mật"), ToolUi.Hint("Đang đọc trạng thái Defender, Firewall, BitLocker...")));
        _hwHost.Children.Add(ToolUi.Card(ToolUi.Title("Secure Boot và TPM"), ToolUi.Hint("Đang đọc...")));
        Content = ToolUi.Page(_cards, _hwHost);
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool _loaded;

    private async Task LoadAsync()
    {
        // Loaded chạy lại mỗi lần trang được gắn vào cây giao diện: chỉ đọc một lần.
        if (_loaded) return;
        _loaded = true;

        // All three readers run in order on one background thread, keeping WMI and COM calls off
        // the UI thread. Each goes through Safe, so an exception in one becomes that card's error
        // text and the others still show.
        var sections = await Task.Run(() => new List<Section>
        {
            Safe("Microsoft Defender", Defender), Safe("Tường lửa (Firewall)", Firewall), Safe("BitLocker", BitLocker),
        });
        // This replaces the single placeholder card added in the constructor.
        _cards.Children.Clear();
        foreach (var s in sections) _cards.Children.Add(Card(s));

        // Secure Boot và TPM: dùng lại mục "Bảo mật" của HardwareDetails (chậm hơn, đọc sau).
        var hw = await Task.Run(() => Safe("Secure Boot và TPM", () =>
        {
            // The last collected MachineInfo is reused when there is one, and Collect runs only
            // when there is none. If no section is titled "Bảo mật", the card shows only its title
            // with no rows.
            var sec = HardwareDetails.Build(MachineInfo.Last ?? MachineInfo.Collect()).FirstOrDefault(x => x.Title == "Bảo mật");
            return new Section("Secure Boot và TPM", null, sec?.Rows ?? []);
        }));
        _hwHost.Children.Clear();
        _hwHost.Children.Add(Card(hw));
    }

    /// <summary>Một phần đọc lỗi thì chỉ thẻ đó báo lỗi, các thẻ khác vẫn hiện.</summary>
    private static Section Safe(string title, Func<Section> read)
    {
        try { return read(); }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Trang Bảo mật: " + title);
            // The error card keeps the section title, so the user can see which part failed.
            return new Section(title, "Không đọc được: " + ex.Message, []);
        }
    }

    // ── Đọc trạng thái (luồng nền) ──

    private static string OnOff(ManagementBaseObject o, string p) =>
        BatWmi.S(o, p) switch { "True" => "Bật", "False" => "Tắt", _ => "Không rõ" };

    /// <summary>
    /// Takes a WMI datetime string and formats it. An empty property or an unparsable value shows
    /// "Không rõ" instead of throwing, so one bad field does not turn the whole card into an error.
    /// </summary>
    private static string Date(ManagementBaseObject o, string p)
    {
        var s = BatWmi.S(o, p);
        try { return s.Length == 0 ? "Không rõ" : ManagementDateTimeConverter.ToDateTime(s).ToString("HH:mm dd/MM/yyyy"); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or FormatException) { return "Không rõ"; }
    }

    private static Section Defender()
    {
        // SELECT *: bản Windows cũ thiếu vài thuộc tính (IsTamperProtected, AMRunningMode), BatWmi.S trả "" cho chúng.
        var o = BatWmi.First(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
        // Null means the query returned no MSFT_MpComputerStatus instance at all.
        if (o == null)
            return new Section("Microsoft Defender", "Không đọc được trạng thái Defender (có thể máy đang dùng phần mềm diệt virus khác).", []);
        using (o)
            return new Section("Microsoft Defender", null,
            [
                ("Dịch vụ chống mã độc", OnOff(o, "AMServiceEnabled")),
                ("Diệt virus", OnOff(o, "AntivirusEnabled")),
                ("Bảo vệ thời gian thực", OnOff(o, "RealTimeProtectionEnabled")),
                ("Chống can thiệp (Tamper)", OnOff(o, "IsTamperProtected")),
                ("Chế độ chạy", BatWmi.S(o, "AMRunningMode") is { Length: > 0 } m ? m : "Không rõ"),
                ("Phiên bản mẫu virus", BatWmi.S(o, "AntivirusSignatureVersion") is { Length: > 0 } v ? v : "Không rõ"),
                ("Cập nhật mẫu lúc", Date(o, "AntivirusSignatureLastUpdated")),
                ("Quét nhanh gần nhất", Date(o, "QuickScanEndTime")),
            ]);
    }

    private static Section Firewall()
    {
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if (type == null) return new Section("Tường lửa (Firewall)", "Không mở được Windows Firewall.", []);
        // The policy object is late-bound COM, so every member below is resolved at run time
        // through dynamic.
        dynamic policy = Activator.CreateInstance(type)!;
        // This is a bitmask of the active profiles: 6 means Private (2) and Public (4) are both in
        // use.
        int current = policy.CurrentProfileTypes;
        var rows = new List<(string, string)>();
        // NET_FW_PROFILE2_DOMAIN = 1, PRIVATE = 2, PUBLIC = 4
        foreach (var (profile, name) in new[] { (1, "Mạng miền (Domain)"), (2, "Mạng riêng (Private)"), (4, "Mạng công cộng (Public)") })
        {
            bool on = policy.FirewallEnabled(profile);
            rows.Add((name, (on ? "Bật" : "Tắt") + ((current & profile) != 0 ? "  ·  đang dùng" : "")));
        }
        return new Section("Tường lửa (Firewall)", null, rows);
    }

    private static Section BitLocker()
    {
        const string title = "BitLocker";
        // Without admin rights the BitLocker query is never attempted and only the hint is shown.
        if (!Elevation.IsAdmin)
            return new Section(title, "Cần chạy CydaLio bằng quyền Admin để xem trạng thái BitLocker.", []);
        var volumes = BatWmi.Query(@"root\cimv2\Security\MicrosoftVolumeEncryption",
            "SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume");
        var rows = new List<(string, string)>();
        foreach (var v in volumes)
            using (v)
            {
                var letter = BatWmi.S(v, "DriveLetter");
                string protection = BatWmi.S(v, "ProtectionStatus") switch
                {
                    "1" => "Đang bảo vệ", "0" => "Không bảo vệ", _ => "Không rõ",
                };
                string conversion = BatWmi.S(v, "ConversionStatus") switch
                {
                    "0" => "chưa mã hóa", "1" => "đã mã hóa", "2" => "đang mã hóa", "3" => "đang giải mã",
                    "4" => "tạm dừng mã hóa", "5" => "tạm dừng giải mã", _ => "",
                };
                // A volume with no drive letter still gets its own row.
                rows.Add((letter.Length > 0 ? "Ổ " + letter : "Phân vùng không có ký tự ổ",
                    conversion.Length > 0 ? $"{protection} ({conversion})" : protection));
            }
        // A query that yields no volumes gives a hint instead of an empty card.
        return rows.Count == 0
            ? new Section(title, "Không có ổ nào dùng BitLocker, hoặc bản Windows này không có BitLocker.", [])
            : new Section(title, null, rows);
    }

    // ── Giao diện ──

    private static UIElement Card(Section s)
    {
        var items = new List<UIElement> { ToolUi.Title(s.Title) };
        if (s.Hint != null) items.Add(ToolUi.Hint(s.Hint));
        // The 220 px key column fits the longer labels.
        foreach (var (k, v) in s.Rows) items.Add(AboutView.Row(k, v, 220)); // cột khóa rộng hơn cho tên dài
        return ToolUi.Card(items.ToArray());
    }
}
