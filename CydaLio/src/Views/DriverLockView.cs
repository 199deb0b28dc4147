using System;
using System.Windows.Controls;
using Microsoft.Win32;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Giữ nguyên phiên bản driver đang cài: chính sách không nhận driver qua Windows Update
/// (ExcludeWUDriversInQualityUpdate) và cài đặt cài thiết bị không tìm driver trên Windows Update (SearchOrderConfig).
/// </summary>
public sealed class DriverLockView : UserControl
{
    private const string WuKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string SearchKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
    private readonly TextBlock _policy = ToolUi.Text(), _search = ToolUi.Text(), _state = ToolUi.Text(), _status = ToolUi.Text();

    public DriverLockView()
    {
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Khóa driver"),
                ToolUi.Hint("Khóa: Windows Update không tự thay driver đang dùng, thiết bị mới cắm vào cũng không tự tải driver từ Windows Update. Mở khóa: trả về mặc định của Windows."),
                _state, _policy, _search,
                ToolUi.Row(ToolUi.Button("Khóa driver", (_, _) => Apply(true), primary: true),
                           ToolUi.Button("Mở khóa", (_, _) => Apply(false))),
                _status));
        Refresh();
    }

    private void Refresh()
    {
        try
        {
            using var wu = ToolReg.Open(WuKey);
            using var ds = ToolReg.Open(SearchKey);
            // The flag counts as on only when stored as a DWORD equal to 1. A missing value,
            // another number or another value type all read as off.
            var excluded = wu?.GetValue("ExcludeWUDriversInQualityUpdate") is int e && e == 1;
            // SearchOrderConfig 0 means "never" search Windows Update; a missing value is Windows' default (search).
            var noSearch = ds?.GetValue("SearchOrderConfig") is int s && s == 0;
            _policy.Text = "Chính sách không nhận driver qua Windows Update: " + (excluded ? "đang bật" : "tắt");
            _search.Text = "Tự tải driver cho thiết bị từ Windows Update: " + (noSearch ? "không" : "có");
            // Both settings on means locked. Exactly one on is shown as a partial lock, for
            // example when only one of the two writes in Apply succeeded.
            _state.Text = excluded && noSearch ? "Trạng thái: đang khóa driver"
                        : excluded || noSearch ? "Trạng thái: khóa một phần" : "Trạng thái: chưa khóa";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc trạng thái khóa driver");
            _state.Text = "Không đọc được registry: " + ex.Message;
        }
    }

    private void Apply(bool locked)
    {
        // If the admin check fails, nothing is written and the displayed state is left as it was.
        if (!AdminCheck.Require(locked ? "Khóa driver" : "Mở khóa driver")) return;
        try
        {
            using (var wu = ToolReg.Create(WuKey))
            {
                // Unlocking deletes the policy value instead of writing 0, so the policy goes back
                // to unset. A value that is already missing is not an error.
                if (locked) wu.SetValue("ExcludeWUDriversInQualityUpdate", 1, RegistryValueKind.DWord);
                else wu.DeleteValue("ExcludeWUDriversInQualityUpdate", throwOnMissingValue: false);
            }
            // Unlike the policy value, SearchOrderConfig is written on both paths: 0 to lock and 1
            // to unlock.
            using (var ds = ToolReg.Create(SearchKey))
                ds.SetValue("SearchOrderConfig", locked ? 0 : 1, RegistryValueKind.DWord);
            _status.Text = locked ? "Đã khóa driver." : "Đã mở khóa driver.";
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, locked ? "Khóa driver" : "Mở khóa driver");
            _status.Text = "Không ghi được registry: " + ex.Message;
        }
        // This re-reads the registry even after a failure, so the state lines show what was
        // actually written rather than what was requested.
        Refresh();
    }
}
