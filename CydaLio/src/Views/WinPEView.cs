using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Tạo phân vùng WinPE trên ổ hệ thống: gắn ISO, thu nhỏ ổ C, tạo phân vùng NTFS nhỏ, chép boot.wim và
/// boot.sdi sang đó, rồi thêm mục khởi động chạy WinPE từ RAM (bcdedit ramdisk). Dừng ở bước lỗi đầu tiên.
/// </summary>
public sealed class WinPEView : UserControl, IKeepOnThemeChange
{
    private readonly TextBox _pathBox = new() { IsReadOnly = true, Width = 460, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = ToolUi.Text();
    private readonly TextBox _log = ToolUi.LogBox();
    private readonly Wpf.Ui.Controls.Button _createBtn;
    private string? _iso;
    private bool _busy;

    public Action? OnDownloadIso { get; set; }

    /// <summary>
    /// True only while a job runs, so a theme change does not drop a job halfway through.
    /// </summary>
    public bool KeepOnThemeChange => _busy;

    public WinPEView()
    {
        _createBtn = ToolUi.Button("Tạo phân vùng WinPE", async (_, _) => await CreateAsync(), primary: true);
        _createBtn.IsEnabled = false;
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("File ISO"),
                ToolUi.Hint("ISO Windows hoặc WinPE có sources\\boot.wim và boot\\boot.sdi."),
                ToolUi.Row(_pathBox,
                    ToolUi.Button("Chọn ISO", (_, _) => PickIso()),
                    ToolUi.Button("Tải ISO", (_, _) => OnDownloadIso?.Invoke()))),
            ToolUi.Card(ToolUi.Title("Tạo phân vùng"),
                ToolUi.Hint("Ổ hệ thống được thu nhỏ để lấy chỗ cho một phân vùng NTFS nhỏ chứa WinPE. Menu khởi động có thêm mục \"CydaLio WinPE\" nạp WinPE vào RAM. Cần đủ chỗ trống trên ổ hệ thống."),
                ToolUi.Row(_createBtn), _status),
            ToolUi.Card(ToolUi.Title("Nhật ký"), _log));
    }

    private void Log(string line) => ToolUi.Log(_log, line);

    private void PickIso()
    {
        if (ToolUi.PickIso(this, "Chọn file ISO") is { } iso) LoadIso(iso);
    }

    public void LoadIso(string path)
    {
        // The ISO cannot change while a job that mounted it is still running.
        if (_busy) return;
        _iso = path;
        _pathBox.Text = path;
        _createBtn.IsEnabled = true;
        _status.Text = "Bấm Tạo phân vùng WinPE để bắt đầu.";
    }

    /// <summary>Runs one step off the UI thread and logs it; false stops the whole job.</summary>
    private async Task<bool> Step(string name, Func<bool> work)
    {
        Log("▶ " + name);
        bool ok;
        try { ok = await Task.Run(work); }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Tạo WinPE: " + name);
            Log(ex.Message);
            ok = false;
        }
        Log(ok ? "✓ " + name : "✗ " + name + " không thành công. Dừng lại.");
        return ok;
    }

    /// <summary>Chạy bcdedit, đẩy output vào nhật ký; trả về output khi exit code 0, null khi lỗi.</summary>
    private string? Bcd(string args)
    {
        var sb = new StringBuilder();
        var code = SysTools.Run("bcdedit.exe", args, l => { sb.AppendLine(l); Log(l); });
        // Output is returned only on exit code 0, so callers chain steps with != null.
        return code == 0 ? sb.ToString() : null;
    }

    private async Task CreateAsync()
    {
        if (_iso == null || _busy || !AdminCheck.Require("Tạo phân vùng WinPE")) return;
        // For example, "C:\" becomes "C", which both the diskpart "select volume" line and the
        // messages use.
        var sysVol = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\').TrimEnd(':');
        if (MessageBox.Show(Window.GetWindow(this),
                $"Ổ {sysVol}: sẽ được thu nhỏ để tạo phân vùng WinPE và menu khởi động sẽ có thêm một mục. Nên sao lưu dữ liệu trước. Tiếp tục?",
                "Tạo phân vùng WinPE", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        _busy = true;
        _createBtn.IsEnabled = false;
        _status.Text = "Đang tạo phân vùng WinPE...";
        // A local copy keeps the dismount in finally on the same path that was mounted.
        var iso = _iso;
        string? drive = null;
        bool done = false;
        try
        {
            // drive is set inside the step, so finally dismounts even when a later step returns
            // early.
            if (!await Step("Gắn ISO", () => (drive = IsoImage.Mount(iso, Log)) != null)) return;
            var wim = Path.Combine(drive!, "sources", "boot.wim");
            var sdi = Path.Combine(drive!, "boot", "boot.sdi");
            if (!await Step("Kiểm tra sources\\boot.wim và boot\\boot.sdi", () => File.Exists(wim) && File.Exists(sdi))) return;

            // The partition holds boot.wim and boot.sdi plus room for NTFS itself; never under 1 GB.
            long need = new FileInfo(wim).Length + new FileInfo(sdi).Length;
            // For example, a 500 MB wim plus a 3 MB sdi gives 503 + 512 = 1015, so 1024 MB is
            // used; a 900 MB wim gives 1415 MB.
            int mb = (int)Math.Max(1024, need / (1024 * 1024) + 512);
            // A free letter from Z down, so the new partition never takes one a USB stick is likely to get.
            var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
            // Only Z down to G are tried (20 letters), so A to F are never assigned.
            char letter = Enumerable.Range(0, 20).Select(i => (char)('Z' - i)).FirstOrDefault(c => !used.Contains(c));
            // FirstOrDefault returns '\0' when all twenty letters are taken.
            if (letter == default) { Log("Không còn ký tự ổ đĩa trống."); return; }

            var script = Path.Combine(Path.GetTempPath(), "cydalio_winpe.txt");
            // desired equals minimum, so diskpart fails rather than shrink by less than the
            // partition needs.
            File.WriteAllText(script,
                $"select volume {sysVol}\r\nshrink desired={mb} minimum={mb}\r\ncreate partition primary\r\n" +
                $"format quick fs=ntfs label=\"WinPE\"\r\nassign letter={letter}\r\n", Encoding.ASCII);
            if (!await Step($"Thu nhỏ ổ {sysVol}: và tạo phân vùng NTFS {mb} MB ({letter}:)",
                    () => SysTools.Run("diskpart.exe", $"/s \"{script}\"", Log) == 0)) return;

            var pe = letter + @":\";
            if (!await Step("Chép boot.wim và boot.sdi", () =>
                {
                    Directory.CreateDirectory(Path.Combine(pe, "sources"));
                    Directory.CreateDirectory(Path.Combine(pe, "boot"));
                    File.Copy(wim, Path.Combine(pe, "sources", "boot.wim"), true);
                    File.Copy(sdi, Path.Combine(pe, "boot", "boot.sdi"), true);
                    return true;
                })) return;

            // The loader matches the firmware the running Windows boots with: winload.efi on UEFI.
            bool efi = (Bcd("/enum {current}") ?? "").Contains("winload.efi", StringComparison.OrdinalIgnoreCase);
            string? dev = null, os = null;
            var ram = $"ramdisk=[{letter}:]\\sources\\boot.wim,";
            // The device options entry must exist first, because its id ends the ramdisk string
            // the OS loader entry uses.
            if (!await Step("Tạo thiết lập ramdisk", () =>
                    (dev = ToolRules.BcdId(Bcd("/create /d \"CydaLio WinPE\" /device") ?? "")) != null
                    && Bcd($"/set {dev} ramdisksdidevice partition={letter}:") != null
                    && Bcd($"/set {dev} ramdisksdipath \\boot\\boot.sdi") != null)) return;
            if (!await Step("Thêm mục khởi động CydaLio WinPE", () =>
                    (os = ToolRules.BcdId(Bcd("/create /d \"CydaLio WinPE\" /application osloader") ?? "")) != null
                    && Bcd($"/set {os} device {ram}{dev}") != null
                    && Bcd($"/set {os} osdevice {ram}{dev}") != null
                    && Bcd($"/set {os} path \\windows\\system32\\{(efi ? "boot\\winload.efi" : "winload.exe")}") != null
                    && Bcd($"/set {os} systemroot \\windows") != null
                    && Bcd($"/set {os} detecthal yes") != null
                    && Bcd($"/set {os} winpe yes") != null
                    && Bcd($"/displayorder {os} /addlast") != null)) return;

            done = true;
            _status.Text = $"Đã tạo phân vùng WinPE ({letter}:). Khởi động lại máy và chọn \"CydaLio WinPE\" trong menu khởi động.";
        }
        finally
        {
            // This runs on every early return too, but only when the mount returned a drive.
            if (drive != null) await Task.Run(() => IsoImage.Dismount(iso, Log));
            // Any return before done is set leaves this failure status.
            if (!done) _status.Text = "Chưa tạo xong phân vùng WinPE (xem nhật ký).";
            _busy = false;
            _createBtn.IsEnabled = true;
        }
    }
}
