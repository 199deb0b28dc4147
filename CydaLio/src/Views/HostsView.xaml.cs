/*
 * Lets the user view, edit and save the system hosts file in a text editor. The file text read at
 * load time is kept so the status line can show whether the editor has unsaved changes. The status
 * line also counts the lines that are not blank and not comments. Adding an entry only appends
 * "ip<TAB>domain" to the editor, and only Save writes to disk. Read, save and open-folder failures
 * go to CrashLog and appear in the status line.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

public partial class HostsView : UserControl
{
    /// <summary>
    /// Baseline for the unsaved-changes check. It is reset on each successful load or save.
    /// </summary>
    private string _original = "";
    /// <summary>
    /// Resolves under the Windows system directory, e.g. C:\Windows\System32\drivers\etc\hosts.
    /// </summary>
    private static readonly string HostsPath =
        Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");

    public HostsView()
    {
        InitializeComponent();
        if (AdminCheck.IsAdmin()) AdminNote.Visibility = System.Windows.Visibility.Collapsed;
        Load();
    }

    private void Load()
    {
        try
        {
            _original = File.ReadAllText(HostsPath, Encoding.UTF8);
            Editor.Text = _original;
            UpdateStatus();
        }
        catch (Exception ex)
        {
            var crash = CrashLog.Write(ex, "Đọc file hosts");
            Editor.Text = "";
            StatusText.Text = $"Không đọc được {HostsPath}: {ex.Message}" +
                              (crash == null ? "" : $" (chi tiết: {crash})");
        }
    }

    private void UpdateStatus()
    {
        var lines = Editor.LineCount < 0 ? 0 : Editor.LineCount;
        var active = 0;
        foreach (var l in Editor.Text.Split('\n'))
        {
            var t = l.Trim();
            if (t.Length > 0 && !t.StartsWith('#')) active++;
        }
        // Any difference from the last loaded or saved text, even whitespace only, counts as
        // unsaved.
        bool dirty = Editor.Text != _original;
        StatusText.Text = $"{HostsPath}  ·  {lines} dòng, {active} dòng đang có hiệu lực" +
                          (dirty ? "  ·  Chưa lưu" : "");
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the controls, before
        // StatusText exists.
        if (StatusText == null) return; // gặp trước khi kịp tạo UI
        UpdateStatus();
    }

    private void Reload_Click(object sender, System.Windows.RoutedEventArgs e) => Load();

    private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var ip = IpBox.Text.Trim();
        var domain = DomainBox.Text.Trim().ToLowerInvariant();

        if (!IPAddress.TryParse(ip, out _))
        {
            AddResult.Text = "Địa chỉ IP không hợp lệ.";
            return;
        }
        // Only empty names and names with spaces or slashes are rejected. Other characters pass
        // through unchecked.
        if (domain.Length == 0 || domain.Contains(' ') || domain.Contains('/'))
        {
            AddResult.Text = "Tên miền không hợp lệ.";
            return;
        }

        // Keeps the new entry from joining the last line when the text does not end in a newline.
        if (Editor.Text.Length > 0 && !Editor.Text.EndsWith('\n'))
            Editor.AppendText(Environment.NewLine);
        Editor.AppendText($"{ip}\t{domain}" + Environment.NewLine);
        Editor.ScrollToEnd();
        DomainBox.Text = "";
        AddResult.Text = $"Đã thêm {domain}. Bấm Lưu để ghi vào file.";
    }

    private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Công cụ này chạy bằng quyền Admin (NeedsAdmin), nên ghi thẳng vào file hosts.
        try
        {
            var text = Editor.Text;
            // _original is updated only after the write succeeds, so a failed save still shows the
            // text as unsaved.
            File.WriteAllText(HostsPath, text);
            _original = text;
            UpdateStatus();
            // Appended after UpdateStatus because UpdateStatus replaces the whole status text.
            StatusText.Text += "  ·  Đã lưu";
        }
        catch (Exception ex)
        {
            var crash = CrashLog.Write(ex, "Lưu file hosts");
            StatusText.Text = $"Không lưu được {HostsPath}: {ex.Message}" +
                              (crash == null ? "" : $" (chi tiết: {crash})");
        }
    }

    private void OpenFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Explorer's /select switch opens the folder with the hosts file highlighted. The path
            // is quoted in case it contains spaces.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{HostsPath}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Mở thư mục hosts");
            StatusText.Text = "Không mở được thư mục: " + ex.Message;
        }
    }
}
