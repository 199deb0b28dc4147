using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Xuất / nhập cấu hình WiFi kèm mật khẩu (netsh wlan) và sửa driver WiFi bằng cách gỡ thiết bị
/// card WiFi rồi quét lại phần cứng (pnputil), để Windows cài lại driver đang có.
/// </summary>
public sealed class WifiView : UserControl, IKeepOnThemeChange
{
    private readonly TextBlock _profiles = ToolUi.Text(), _status = ToolUi.Text();
    private readonly TextBox _log = ToolUi.LogBox();
    private readonly List<Wpf.Ui.Controls.Button> _buttons = new();
    private bool _busy;

    public bool KeepOnThemeChange => _busy;

    public WifiView()
    {
        _buttons.Add(ToolUi.Button("Xuất cấu hình", async (_, _) => await ExportAsync(), primary: true));
        _buttons.Add(ToolUi.Button("Nhập cấu hình", async (_, _) => await ImportAsync()));
        _buttons.Add(ToolUi.Button("Sửa driver WiFi", async (_, _) => await RepairAsync()));
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Cấu hình WiFi"),
                ToolUi.Hint("Xuất: lưu mọi mạng WiFi đã kết nối, kèm mật khẩu dạng chữ thường, thành file .xml trong thư mục đã chọn. Nhập: thêm lại các mạng từ những file .xml đó, ví dụ sau khi cài lại Windows."),
                _profiles,
                ToolUi.Row(_buttons[0], _buttons[1])),
            ToolUi.Card(ToolUi.Title("Sửa driver WiFi"),
                ToolUi.Hint("Gỡ card WiFi khỏi Device Manager rồi quét lại phần cứng để Windows nhận và cài lại driver. Mạng WiFi sẽ mất trong vài giây."),
                ToolUi.Row(_buttons[2])),
            ToolUi.Card(ToolUi.Title("Nhật ký"), _status, _log));
        Loaded += async (_, _) => { if (!_busy) await ListProfilesAsync(); };
    }

    private void Log(string line) => ToolUi.Log(_log, line);

    private async Task ListProfilesAsync()
    {
        var lines = new List<string>();
        await Task.Run(() => SysTools.Run("netsh.exe", "wlan show profiles", l => lines.Add(l)));
        var names = ToolRules.WlanProfiles(lines);
        _profiles.Text = names.Count == 0
            ? "Máy chưa lưu mạng WiFi nào (hoặc không có card WiFi)."
            : $"{names.Count} mạng WiFi đã lưu: {string.Join(", ", names)}";
    }

    private async Task ExportAsync()
    {
        // key=clear writes the passwords in plain text, which only an administrator may read.
        if (_busy || !AdminCheck.Require("Xuất cấu hình WiFi")) return;
        var dir = ToolUi.PickFolder(this, "Chọn thư mục lưu cấu hình WiFi");
        if (dir == null) return;
        await Busy("Xuất cấu hình WiFi", () =>
        {
            // A drive root such as D:\ would end in \" and escape the closing quote, so it gets a trailing dot.
            var target = dir.EndsWith('\\') ? dir + "." : dir;
            // Only files this export wrote are counted: new ones, or older ones it overwrote.
            var before = Directory.GetFiles(dir, "*.xml").ToDictionary(f => f, f => File.GetLastWriteTimeUtc(f), StringComparer.OrdinalIgnoreCase);
            var code = SysTools.Run("netsh.exe", $"wlan export profile key=clear folder=\"{target}\"", Log);
            var written = Directory.GetFiles(dir, "*.xml").Count(f => !before.TryGetValue(f, out var t) || File.GetLastWriteTimeUtc(f) != t);
            return code == 0 ? $"Đã xuất {written} file cấu hình vào {dir}." : $"netsh báo lỗi {code}.";
        });
    }

    private async Task ImportAsync()
    {
        if (_busy || !AdminCheck.Require("Nhập cấu hình WiFi")) return;
        var dir = ToolUi.PickFolder(this, "Chọn thư mục chứa file cấu hình WiFi (.xml)");
        if (dir == null) return;
        await Busy("Nhập cấu hình WiFi", () =>
        {
            int ok = 0, all = 0;
            foreach (var file in Directory.GetFiles(dir, "*.xml"))
            {
                all++;
                if (SysTools.Run("netsh.exe", $"wlan add profile filename=\"{file}\" user=all", Log) == 0) ok++;
            }
            return all == 0 ? "Thư mục không có file .xml nào." : $"Đã nhập {ok}/{all} cấu hình WiFi.";
        });
        await ListProfilesAsync();
    }

    private async Task RepairAsync()
    {
        if (_busy || !AdminCheck.Require("Sửa driver WiFi")) return;
        await Busy("Sửa driver WiFi", () =>
        {
            // NdisPhysicalMedium 9 is native 802.11; HardwareInterface leaves out the virtual Wi-Fi Direct adapters.
            var cards = BatWmi.Query(@"root\StandardCimv2",
                "SELECT InterfaceDescription, PnPDeviceID FROM MSFT_NetAdapter WHERE NdisPhysicalMedium = 9 AND HardwareInterface = TRUE");
            if (cards.Count == 0) return "Không tìm thấy card WiFi.";
            foreach (var card in cards)
            {
                var id = BatWmi.S(card, "PnPDeviceID");
                Log("Gỡ thiết bị: " + BatWmi.S(card, "InterfaceDescription") + " (" + id + ")");
                SysTools.Run("pnputil.exe", $"/remove-device \"{id}\"", Log);
            }
            Log("Quét lại phần cứng...");
            var code = SysTools.Run("pnputil.exe", "/scan-devices", Log);
            return code == 0 ? "Đã cài lại card WiFi. Nếu WiFi chưa lên, khởi động lại máy." : $"pnputil báo lỗi {code} khi quét lại phần cứng.";
        });
    }

    /// <summary>Runs the work off the UI thread and puts its result line in the status.</summary>
    private async Task Busy(string what, Func<string> work)
    {
        _busy = true;
        foreach (var b in _buttons) b.IsEnabled = false;
        _status.Text = what + "...";
        try { _status.Text = await Task.Run(work); }
        catch (Exception ex)
        {
            CrashLog.Write(ex, what);
            _status.Text = $"{what} không thành công: {ex.Message}";
        }
        finally
        {
            _busy = false;
            foreach (var b in _buttons) b.IsEnabled = true;
        }
    }
}
