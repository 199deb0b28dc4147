using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Cài lại Windows trên ổ hệ thống từ file ISO: gắn ISO, kiểm tra đúng bộ cài Windows rồi chạy
/// setup.exe của ISO.
/// </summary>
public sealed class ReinstallView : UserControl, IKeepOnThemeChange
{
    private readonly TextBox _pathBox = new() { IsReadOnly = true, Width = 460, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = ToolUi.Text();
    private readonly TextBox _log = ToolUi.LogBox();
    private readonly Wpf.Ui.Controls.Button _setupBtn, _unmountBtn;
    private string? _iso;
    /// <summary>Gốc ổ của ISO đang gắn, ví dụ "E:\"; null khi chưa gắn.</summary>
    private string? _drive;
    private bool _busy;

    /// <summary>MainWindow gán: mở danh sách ISO để tải, bản tải xong quay lại qua LoadIso.</summary>
    public Action? OnDownloadIso { get; set; }

    public bool KeepOnThemeChange => _busy || _drive != null;

    public ReinstallView()
    {
        _setupBtn = ToolUi.Button("Cài lại Windows", (_, _) => StartSetup(), primary: true);
        _unmountBtn = ToolUi.Button("Tháo ISO", async (_, _) => await UnmountAsync());
        _setupBtn.IsEnabled = _unmountBtn.IsEnabled = false;

        var pick = ToolUi.Row(_pathBox,
            ToolUi.Button("Chọn ISO", (_, _) => PickIso()),
            ToolUi.Button("Tải ISO", (_, _) => OnDownloadIso?.Invoke()));

        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("File ISO cài Windows"),
                ToolUi.Hint("Chọn file ISO Windows 10/11. CydaLio gắn ISO rồi kiểm tra có setup.exe và sources\\install.wim (hoặc install.esd)."),
                pick, _status,
                ToolUi.Hint("Trình cài đặt của Windows sẽ chọn bản theo key của máy, hoặc hỏi khi cài."),
                ToolUi.Row(_setupBtn, _unmountBtn)),
            ToolUi.Card(ToolUi.Title("Nhật ký"), _log));
    }

    private void Log(string line) => ToolUi.Log(_log, line);

    private void PickIso()
    {
        if (ToolUi.PickIso(this, "Chọn file ISO Windows") is { } iso) LoadIso(iso);
    }

    /// <summary>Nhận file ISO (chọn tay hoặc tải xong từ TiDownload) và kiểm tra ngay.</summary>
    public async void LoadIso(string path)
    {
        if (_busy) return;
        _pathBox.Text = path;
        // Another ISO that is still mounted is taken off first, so only one stays attached.
        if (_drive != null && !string.Equals(_iso, path, StringComparison.OrdinalIgnoreCase)) await UnmountAsync();
        _iso = path;
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (_iso == null || !AdminCheck.Require("Cài lại Windows")) return;
        _busy = true;
        _setupBtn.IsEnabled = false;
        _status.Text = "Đang gắn và kiểm tra ISO...";
        var iso = _iso;
        try
        {
            Log("Gắn ISO: " + iso);
            _drive = await Task.Run(() => IsoImage.Mount(iso, Log));
            if (_drive == null) { _status.Text = "Không gắn được file ISO (xem nhật ký)."; return; }
            _unmountBtn.IsEnabled = true;
            Log("ISO đã gắn vào ổ " + _drive);

            var image = IsoImage.InstallImage(_drive);
            if (!File.Exists(Path.Combine(_drive, "setup.exe")) || image == null)
            {
                _status.Text = "Đây không phải ISO cài Windows (thiếu setup.exe hoặc sources\\install.wim / install.esd).";
                Log(_status.Text);
                await UnmountAsync();
                return;
            }

            _status.Text = $"ISO hợp lệ: {Path.GetFileName(image)}.";
            _setupBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Kiểm tra ISO cài Windows");
            _status.Text = "Lỗi khi kiểm tra ISO: " + ex.Message;
        }
        finally { _busy = false; }
    }

    private void StartSetup()
    {
        if (_drive == null || !AdminCheck.Require("Cài lại Windows")) return;
        if (MessageBox.Show(Window.GetWindow(this),
                "Trình cài đặt Windows sẽ cài lại Windows trên ổ hệ thống " + Path.GetPathRoot(Environment.SystemDirectory) +
                ".\nHãy sao lưu dữ liệu quan trọng trước. Tiếp tục?",
                "Cài lại Windows", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            var setup = Path.Combine(_drive, "setup.exe");
            Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true, WorkingDirectory = _drive });
            // Setup keeps reading from the mounted ISO, so it stays attached; Windows drops the
            // mount by itself when the machine restarts.
            Log("Đã chạy " + setup);
            _status.Text = "Đã mở trình cài đặt Windows. Làm theo các bước trên cửa sổ cài đặt.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Chạy setup.exe cài lại Windows");
            _status.Text = "Không chạy được setup.exe: " + ex.Message;
        }
    }

    private async Task UnmountAsync()
    {
        if (_iso == null || _drive == null) return;
        var iso = _iso;
        await Task.Run(() => IsoImage.Dismount(iso, Log));
        Log("Đã tháo ISO khỏi ổ " + _drive);
        _drive = null;
        _setupBtn.IsEnabled = _unmountBtn.IsEnabled = false;
    }
}
