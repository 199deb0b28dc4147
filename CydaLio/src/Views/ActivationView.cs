using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Kích hoạt Windows bằng key gốc OEM mà nhà sản xuất lưu trong BIOS của chính máy này. Không nhập
/// key tay: chỉ dùng key đọc từ firmware.
/// </summary>
public sealed class ActivationView : UserControl, IKeepOnThemeChange
{
    private readonly TextBlock _os = ToolUi.Text(), _key = ToolUi.Text(), _state = ToolUi.Text(), _channel = ToolUi.Text();
    private readonly TextBox _log = ToolUi.LogBox();
    private readonly Wpf.Ui.Controls.Button _activateBtn, _refreshBtn;
    private LicenseInfo _li = new();
    private bool _busy;

    public bool KeepOnThemeChange => _busy;

    public ActivationView()
    {
        _activateBtn = ToolUi.Button("Kích hoạt", async (_, _) => await ActivateAsync(), primary: true);
        _refreshBtn = ToolUi.Button("Đọc lại", async (_, _) => await RefreshAsync());
        _activateBtn.IsEnabled = false;
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Bản quyền Windows"),
                ToolUi.Hint("Máy bán kèm Windows có key gốc OEM lưu trong BIOS. Kích hoạt nạp lại đúng key đó và kích hoạt online với Microsoft (cần Internet)."),
                _os, _key, _state, _channel,
                ToolUi.Row(_activateBtn, _refreshBtn)),
            ToolUi.Card(ToolUi.Title("Nhật ký"), _log));
        Loaded += async (_, _) => { if (!_busy) await RefreshAsync(); };
    }

    /// <summary>Only the last group is shown; the rest of the firmware key stays hidden on screen.</summary>
    private static string Mask(string key) => key.Length < 5 ? key : "XXXXX-XXXXX-XXXXX-XXXXX-" + key[^5..];

    private async Task RefreshAsync()
    {
        _busy = true;
        _activateBtn.IsEnabled = _refreshBtn.IsEnabled = false;
        _state.Text = "Đang đọc trạng thái bản quyền...";
        try
        {
            _li = await Task.Run(() => WinLicense.Query());
            var caption = await Task.Run(() => WinLicense.OsCaption());
            _os.Text = "Windows đang cài: " + caption;
            if (!_li.WmiOk)
            {
                _key.Text = "";
                _channel.Text = "";
                _state.Text = "Không đọc được dịch vụ bản quyền của Windows (WMI).";
                return;
            }
            var edition = WinLicense.KeyEdition(_li.BiosKeyDesc);
            _key.Text = _li.BiosKey == ""
                ? "Key BIOS: máy không có key OEM trong BIOS."
                : "Key BIOS: " + Mask(_li.BiosKey) + (edition == "" ? "" : "  (" + edition + ")");
            _state.Text = "Trạng thái: " + WinLicense.StatusText(_li.Status) +
                          (_li.Partial == "" ? "" : "  ·  key đang cài: *****-" + _li.Partial);
            _channel.Text = "Kênh giấy phép: " + WinLicense.Channel(_li);
            _activateBtn.IsEnabled = _li.BiosKey != "";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc trạng thái bản quyền Windows");
            _state.Text = "Không đọc được trạng thái bản quyền: " + ex.Message;
        }
        finally
        {
            _busy = false;
            _refreshBtn.IsEnabled = true;
        }
    }

    private async Task ActivateAsync()
    {
        if (_li.BiosKey == "" || !AdminCheck.Require("Kích hoạt Windows")) return;
        _busy = true;
        _activateBtn.IsEnabled = _refreshBtn.IsEnabled = false;
        var key = _li.BiosKey;
        ToolUi.Log(_log, "Kích hoạt bằng key BIOS " + Mask(key) + "...");
        string log;
        try { log = await Task.Run(() => WinLicense.InstallAndActivate(key)); }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Kích hoạt Windows bằng key BIOS");
            log = "✗ " + ex.Message;
        }
        ToolUi.Log(_log, log.TrimEnd());
        // Every error code in the log that Errors knows gets its meaning on its own line.
        foreach (Match m in Regex.Matches(log, @"0x[0-9A-Fa-f]{8}"))
            if (WinLicense.Errors.TryGetValue(m.Value, out var meaning)) ToolUi.Log(_log, "  " + m.Value + ": " + meaning);
        _busy = false;
        await RefreshAsync();
    }
}
