using System;
using System.Windows.Controls;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Khóa hệ điều hành ở phiên bản đang chạy (ví dụ Windows 11 23H2) bằng chính sách Windows Update
/// TargetReleaseVersion / TargetReleaseVersionInfo / ProductVersion: vẫn nhận bản vá, không lên bản tính năng mới.
/// </summary>
public sealed class OsLockView : UserControl
{
    private const string WuKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private readonly TextBlock _current = ToolUi.Text(), _state = ToolUi.Text(), _status = ToolUi.Text();
    private readonly Wpf.Ui.Controls.Button _lockBtn, _unlockBtn;
    private (string Product, string Version) _release;

    public OsLockView()
    {
        _lockBtn = ToolUi.Button("Khóa ở bản này", (_, _) => Lock(), primary: true);
        _unlockBtn = ToolUi.Button("Mở khóa", (_, _) => Unlock());
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Khóa phiên bản Windows"),
                ToolUi.Hint("Giữ máy ở phiên bản Windows hiện tại: Windows Update vẫn cài bản vá bảo mật nhưng không tự nâng lên bản tính năng mới. Mở khóa để nâng cấp lại như bình thường."),
                _current, _state, ToolUi.Row(_lockBtn, _unlockBtn), _status));
        Refresh();
    }

    private void Refresh()
    {
        try
        {
            using (var cv = ToolReg.Open(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // A missing or unparsable build leaves build at 0.
                int.TryParse(cv?.GetValue("CurrentBuild")?.ToString(), out var build);
                _release = ToolRules.WinRelease(cv?.GetValue("DisplayVersion")?.ToString(), cv?.GetValue("ReleaseId")?.ToString(), build);
                _current.Text = $"Đang chạy: {_release.Product} {_release.Version} (build {build})";
            }
            using var wu = ToolReg.Open(WuKey);
            // Counts as locked only when the value is the DWORD 1. Any other value or value kind
            // counts as unlocked.
            var on = wu?.GetValue("TargetReleaseVersion") is int v && v == 1;
            var info = wu?.GetValue("TargetReleaseVersionInfo")?.ToString() ?? "";
            var product = wu?.GetValue("ProductVersion")?.ToString() ?? "";
            // Shown as locked only when the flag is set and a target version is recorded.
            _state.Text = on && info != ""
                ? $"Trạng thái: đang khóa ở {(product == "" ? "" : product + " ")}{info}"
                : "Trạng thái: chưa khóa";
            _lockBtn.IsEnabled = _release.Version != "";
            // Unlock is also enabled when only some of the values are present, so leftovers can be
            // cleared.
            _unlockBtn.IsEnabled = on || info != "";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc trạng thái khóa hệ điều hành");
            _state.Text = "Không đọc được registry: " + ex.Message;
        }
    }

    private void Lock()
    {
        // Nothing is written without a known running version and administrator rights.
        if (_release.Version == "" || !AdminCheck.Require("Khóa hệ điều hành")) return;
        try
        {
            using var wu = ToolReg.Create(WuKey);
            // The three values are written together, for example 1, "23H2" and "Windows 11".
            wu.SetValue("TargetReleaseVersion", 1, RegistryValueKind.DWord);
            wu.SetValue("TargetReleaseVersionInfo", _release.Version, RegistryValueKind.String);
            wu.SetValue("ProductVersion", _release.Product, RegistryValueKind.String);
            _status.Text = $"Đã khóa máy ở {_release.Product} {_release.Version}.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Khóa hệ điều hành");
            _status.Text = "Không khóa được: " + ex.Message;
        }
        // Refreshed after both success and failure, so the state text and buttons match the
        // registry.
        Refresh();
    }

    private void Unlock()
    {
        if (!AdminCheck.Require("Mở khóa hệ điều hành")) return;
        try
        {
            // The key is opened, not created. If it is absent there is nothing to delete, and the
            // status still reports unlocked.
            using var wu = ToolReg.Open(WuKey, writable: true);
            if (wu != null)
                foreach (var name in new[] { "TargetReleaseVersion", "TargetReleaseVersionInfo", "ProductVersion" })
                    wu.DeleteValue(name, throwOnMissingValue: false);
            _status.Text = "Đã mở khóa. Windows Update sẽ cho nâng cấp lên bản tính năng mới.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Mở khóa hệ điều hành");
            _status.Text = "Không mở khóa được: " + ex.Message;
        }
        Refresh();
    }
}
