using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>Sao lưu driver bên thứ ba ra thư mục (pnputil /export-driver) và cài lại từ thư mục đó (pnputil /add-driver).</summary>
public sealed class DriverView : UserControl, IKeepOnThemeChange
{
    private readonly TextBlock _status = ToolUi.Text();
    private readonly TextBox _log = ToolUi.LogBox();
    private readonly Wpf.Ui.Controls.Button _backupBtn, _restoreBtn;
    private bool _busy;

    /// <summary>
    /// While pnputil is running, the view asks to be kept on a theme change so the run and its log
    /// are not lost.
    /// </summary>
    public bool KeepOnThemeChange => _busy;

    public DriverView()
    {
        _backupBtn = ToolUi.Button("Sao lưu driver", async (_, _) => await BackupAsync(), primary: true);
        _restoreBtn = ToolUi.Button("Cài lại từ thư mục", async (_, _) => await RestoreAsync());
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Sao lưu và cài lại driver"),
                ToolUi.Hint("Sao lưu: xuất mọi driver bên thứ ba (không phải driver có sẵn của Windows) vào một thư mục con theo tên máy. Cài lại: nạp và cài mọi file .inf trong thư mục đã chọn, kể cả thư mục con, ví dụ sau khi cài lại Windows."),
                ToolUi.Row(_backupBtn, _restoreBtn), _status),
            ToolUi.Card(ToolUi.Title("Nhật ký"), _log));
    }

    private async Task BackupAsync()
    {
        // The _busy check and the disabled buttons together keep a second pnputil run from
        // starting while one is in progress.
        if (_busy || !AdminCheck.Require("Sao lưu driver")) return;
        var root = ToolUi.PickFolder(this, "Chọn nơi lưu bản sao lưu driver");
        if (root == null) return;
        await RunAsync("Sao lưu driver", () =>
        {
            // The name has minute resolution. Two backups to the same root within one minute share
            // a folder, because CreateDirectory does not fail on an existing folder.
            var dir = Path.Combine(root, $"Driver_{SysTools.SafeName(SysTools.Model())}_{DateTime.Now:yyyyMMdd_HHmm}");
            Directory.CreateDirectory(dir);
            ToolUi.Log(_log, "Xuất driver vào " + dir);
            // The folder is returned with the exit code so the status line can show where the
            // backup went.
            return (SysTools.Run("pnputil.exe", $"/export-driver * \"{dir}\"", l => ToolUi.Log(_log, l)), dir);
        });
    }

    private async Task RestoreAsync()
    {
        if (_busy || !AdminCheck.Require("Cài lại driver")) return;
        var dir = ToolUi.PickFolder(this, "Chọn thư mục chứa driver đã sao lưu");
        if (dir == null) return;
        await RunAsync("Cài lại driver", () =>
            (SysTools.Run("pnputil.exe", $"/add-driver \"{Path.Combine(dir, "*.inf")}\" /subdirs /install", l => ToolUi.Log(_log, l)), dir));
    }

    /// <summary>
    /// Runs pnputil off the UI thread. Exit code 3010 means it worked and a restart finishes the
    /// install; any other non-zero code is a failure shown with its number.
    /// </summary>
    private async Task RunAsync(string what, Func<(int Code, string Dir)> work)
    {
        _busy = true;
        _backupBtn.IsEnabled = _restoreBtn.IsEnabled = false;
        _status.Text = what + "...";
        try
        {
            // Exceptions thrown inside work come back through this await and land in the catch
            // below.
            var (code, dir) = await Task.Run(work);
            _status.Text = code switch
            {
                0 => $"{what}: xong ({dir}).",
                3010 => $"{what}: xong, cần khởi động lại máy để hoàn tất.",
                _ => $"{what}: pnputil báo lỗi {code} (xem nhật ký).",
            };
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, what);
            _status.Text = $"{what} không thành công: {ex.Message}";
        }
        finally
        {
            // This runs on success and on failure, so the buttons are always re-enabled.
            _busy = false;
            _backupBtn.IsEnabled = _restoreBtn.IsEnabled = true;
        }
    }
}
