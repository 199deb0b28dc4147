/*
 * Lets the user pick one Excel file or a folder, scans the matching files for macros, and cleans
 * them when any cleanup option is ticked. PickFile and PickFolder pass the chosen path to SetRoot,
 * which clears earlier results and enables the Scan button. ScanAsync lists and scans the files in
 * the background, then inspects each file that scanned without error for junk names and very
 * hidden sheets, and fills the list with one row per file. If an option is ticked and Targets is
 * not empty, it goes straight on to CleanAsync. CleanAsync processes the targets one at a time and
 * then clears all results. _busyNow tracks the running operation and is exposed through
 * KeepOnThemeChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using CydaLio.Core;
using StackPanel = System.Windows.Controls.StackPanel;

namespace CydaLio.Views;

/// <summary>Xóa macro, tên rác và sheet rất ẩn khỏi file Excel theo thư mục hoặc từng file.</summary>
public sealed class ExcelMacroView : UserControl, IKeepOnThemeChange
{
    private readonly TextBox _pathBox;
    private readonly CheckBox _recursive;
    private readonly RadioButton _newFile, _overwrite;
    private readonly CheckBox _backup, _removeMacro, _junkNames, _hiddenSheets;
    private readonly Button _btnScan;
    /// <summary>
    /// Junk reports keyed by file path. Only files whose scan had no error get an entry, so lookups
    /// use TryGetValue.
    /// </summary>
    private readonly Dictionary<string, JunkReport> _junk = new();
    private readonly ListBox _list;
    private readonly TextBox _log;
    private readonly TextBlock _status;
    /// <summary>
    /// Stays null until a file or folder is picked. While it is null, ScanAsync returns at once and
    /// SetBusy keeps Scan disabled.
    /// </summary>
    private string? _root;
    /// <summary>
    /// Results of the last scan. They are replaced by each scan and emptied by SetRoot and after
    /// cleaning.
    /// </summary>
    private List<MacroFileInfo> _found = new();
    /// <summary>
    /// Set only through SetBusy. It is true from the start of a scan until the scan, or the clean
    /// that follows it, finishes.
    /// </summary>
    private bool _busyNow;

    public bool KeepOnThemeChange => _busyNow;

    public ExcelMacroView()
    {
        _pathBox = new TextBox { IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0) };
        _recursive = new CheckBox { Content = "Quét cả thư mục con", IsChecked = true,
            Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        _newFile = new RadioButton { Content = "Lưu thành file mới (_clean)", IsChecked = true,
            Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
        _overwrite = new RadioButton { Content = "Ghi đè file gốc", VerticalAlignment = VerticalAlignment.Center };
        // Starts collapsed because _newFile is checked first. Its checked value is still passed to
        // Clean on every file, whatever its visibility.
        _backup = new CheckBox { Content = "Sao lưu file gốc (nén zip cạnh file)", IsChecked = true,
            Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _removeMacro = new CheckBox { Content = "Xóa macro", Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center };
        _junkNames = new CheckBox { Content = "Dọn tên rác (#REF! và tham chiếu file ngoài)", Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center };
        _hiddenSheets = new CheckBox { Content = "Xóa sheet rất ẩn", VerticalAlignment = VerticalAlignment.Center };
        _btnScan = new Button { Content = "Quét", Padding = new Thickness(16, 6, 16, 6),
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        _list = new ListBox { Margin = new Thickness(0, 12, 0, 12), MinHeight = 200 };
        _log = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 120, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };

        StackPanel root = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        var pick = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        Button btnFile = new Button { Content = "Chọn file...", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        btnFile.Click += (_, _) => PickFile();
        Button btnFolder = new Button { Content = "Chọn thư mục...", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
        btnFolder.Click += (_, _) => PickFolder();
        _pathBox.Width = 480;
        pick.Children.Add(btnFile);
        pick.Children.Add(btnFolder);
        pick.Children.Add(_pathBox);
        root.Children.Add(pick);
        var opts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        opts.Children.Add(_recursive);
        opts.Children.Add(_newFile);
        opts.Children.Add(_overwrite);
        opts.Children.Add(_backup);
        root.Children.Add(opts);
        // These handlers show the backup option only while overwrite mode is selected.
        _overwrite.Checked += (_, _) => _backup.Visibility = Visibility.Visible;
        _overwrite.Unchecked += (_, _) => _backup.Visibility = Visibility.Collapsed;
        _newFile.Checked += (_, _) => _backup.Visibility = Visibility.Collapsed;
        var what = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        what.Children.Add(_removeMacro);
        what.Children.Add(_junkNames);
        what.Children.Add(_hiddenSheets);
        root.Children.Add(what);
        _btnScan.Click += async (_, _) => await ScanAsync();
        root.Children.Add(_btnScan);
        root.Children.Add(_list);
        root.Children.Add(_status);
        root.Children.Add(new TextBlock { Text = "Nhật ký", FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
        root.Children.Add(_log);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    private void PickFile()
    {
        // Only .xls, .xlsm and .xlam files can be picked.
        var dlg = new OpenFileDialog { Title = "Chọn file Excel", Filter = "File Excel|*.xls;*.xlsm;*.xlam" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        SetRoot(dlg.FileName);
    }

    private void PickFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Chọn thư mục chứa file Excel" };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        SetRoot(dlg.FolderName);
    }

    /// <summary>
    /// Throws away the previous scan, so Targets can never act on files found under an earlier
    /// path.
    /// </summary>
    private void SetRoot(string path)
    {
        _root = path;
        _pathBox.Text = path;
        _btnScan.IsEnabled = true;
        _found = new List<MacroFileInfo>();
        _list.Items.Clear();
        _status.Text = "";
    }

    /// <summary>
    /// At least one cleanup action must be ticked before ScanAsync goes on to clean.
    /// </summary>
    private bool AnySelected => _removeMacro.IsChecked == true || _junkNames.IsChecked == true || _hiddenSheets.IsChecked == true;

    private JunkOptions CurrentJunk() => new(_junkNames.IsChecked == true, _hiddenSheets.IsChecked == true);

    private bool RemoveMacro => _removeMacro.IsChecked == true;

    /// <summary>
    /// Keeps files that scanned without error and have work to do. Example: a file with macros but
    /// no junk is kept only when "Xóa macro", the remove-macros option, is ticked. A file whose
    /// report has Found true is kept when either junk option is ticked.
    /// </summary>
    private List<MacroFileInfo> Targets()
    {
        JunkOptions junk = CurrentJunk();
        return _found.Where(r => r.Error == null
            && ((RemoveMacro && r.HasMacro) || (junk.Any && _junk.TryGetValue(r.Path, out JunkReport? j) && j.Found)))
            .ToList();
    }

    private async Task ScanAsync()
    {
        if (_root == null)
        {
            return;
        }

        SetBusy(true);
        Log("Bắt đầu quét: " + _root);
        // The path and the recursive flag are copied into locals before Task.Run, so the
        // background work never reads WPF controls off the UI thread.
        string root = _root;
        bool recursive = _recursive.IsChecked == true;
        List<MacroFileInfo> results;
        // Thư mục con bị chặn quyền làm ListFiles ném lỗi: ghi lại rồi trả trang về trạng thái rảnh.
        try { results = await Task.Run(() => MacroCleaner.ListFiles(root, recursive).Select(MacroCleaner.Scan).ToList()); }
        catch (Exception ex) { CrashLog.Write(ex, "Quét macro Excel"); Log("LỖI: " + ex.Message); SetBusy(false); return; }
        // _found is assigned only after the scan succeeds. On an exception the earlier results
        // stay as they were.
        _found = results;
        _junk.Clear();
        Log("Đang đếm tên rác và sheet rất ẩn...");
        // Each file is inspected in its own Task.Run and awaited in turn, so files are inspected
        // one after another.
        foreach (MacroFileInfo r in results.Where(r => r.Error == null))
        {
            _junk[r.Path] = await Task.Run(() => MacroCleaner.Inspect(r.Path));
        }
        _list.Items.Clear();
        foreach (MacroFileInfo r in results)
        {
            // Each row shows the error if there is one, otherwise the macro status. A junk summary
            // is appended only when that file's report has Found true.
            string detail = r.Error != null ? "Lỗi: " + r.Error
                : r.HasMacro ? "CÓ MACRO" : "Không có macro";
            string junk = _junk.TryGetValue(r.Path, out JunkReport? j) && j.Found
                ? $"  [tên rác: {j.BrokenNames}, sheet rất ẩn: {j.HiddenSheets}]" : "";
            _list.Items.Add(detail + junk + "  —  " + r.Path);
        }
        // This count also includes any file that has both an error and HasMacro set.
        int withMacro = results.Count(r => r.HasMacro);
        _status.Text = $"Đã quét {results.Count} file, {withMacro} file có macro.";
        Log(_status.Text);
        // Cleaning starts automatically after the scan. CleanAsync clears the busy state itself,
        // so SetBusy(false) is called here only when there is nothing to clean.
        if (AnySelected && Targets().Count > 0)
        {
            await CleanAsync();
        }
        else
        {
            SetBusy(false);
        }
    }

    private async Task CleanAsync()
    {
        // The target list, junk options, macro flag and write mode are read once, before the loop.
        // The backup choice is read again for every file.
        List<MacroFileInfo> targets = Targets();
        JunkOptions junk = CurrentJunk();
        bool removeMacro = RemoveMacro;
        bool overwrite = _overwrite.IsChecked == true;
        int ok = 0;
        foreach (MacroFileInfo t in targets)
        {
            Log("Xử lý: " + t.Path);
            bool makeBackup = _backup.IsChecked == true;
            // Each Clean runs off the UI thread and is awaited before the next one starts. A
            // failed file is logged and the loop moves on.
            MacroCleanResult r = await Task.Run(() => MacroCleaner.Clean(t.Path, overwrite, makeBackup, junk, removeMacro));
            if (r.Ok)
            {
                // Counts only successful files, so the status reads as successes out of targets,
                // for example 3/5.
                ok++;
                Log("  Xong -> " + r.Output);
                if (r.Backup != null)
                {
                    Log("  Sao lưu (nén) -> " + r.Backup);
                }
                if (overwrite)
                {
                    Log("  Lưu đè: file gốc đã được thay thế bằng bản mới.");
                }
            }
            else
            {
                Log("  LỖI: " + r.Error);
                // On failure, a backup path may still be reported. The log then tells the user
                // that the original file was left as it was.
                if (r.Backup != null)
                {
                    Log("  File gốc vẫn giữ nguyên, sao lưu -> " + r.Backup);
                }
            }
        }
        _status.Text = $"Đã xử lý {ok}/{targets.Count} file.";
        Log(_status.Text);
        // Every result is cleared, because the files on disk may have changed. A fresh scan is
        // needed before cleaning again.
        _found = new List<MacroFileInfo>();
        _junk.Clear();
        _list.Items.Clear();
        SetBusy(false);
    }

    private void SetBusy(bool busy)
    {
        _busyNow = busy;
        // Scan stays disabled during work and whenever no path has been picked yet.
        _btnScan.IsEnabled = !busy && _root != null;
        Cursor = busy ? Cursors.Wait : null;
    }

    private void Log(string line)
    {
        // Each line is stamped with the local time, for example [14:05:09], and the box scrolls so
        // the newest entry stays visible.
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        _log.ScrollToEnd();
    }
}
