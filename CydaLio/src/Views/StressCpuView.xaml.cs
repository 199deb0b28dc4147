/*
 * Drives a CPU stress-test settings page: it checks the thread percentage, total duration and
 * optional seconds per core, shows how the run time will be split, and passes a config to a shared
 * run session whose state it then mirrors. Session events are queued onto the UI thread with
 * Dispatcher.BeginInvoke. Handlers are attached on Loaded and detached on Unloaded, so a run keeps
 * going while the page is away, and SyncUiWithSession catches the page up when it loads again. The
 * _isUpdatingConfig flag mutes change handlers during startup and during text edits made by code.
 * The report buttons copy or export the session's latest report.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CydaLio.Core;
using CydaLio.Services;
using Wpf.Ui.Controls;

namespace CydaLio.Views;

public partial class StressCpuView : UserControl, IKeepOnThemeChange
{
    /// <summary>
    /// Only one run window exists at a time; the Closed handler clears this reference so
    /// OpenRunWindow builds a fresh one.
    /// </summary>
    private StressCpuRunWindow? _runWindow;

    /// <summary>
    /// Reports true only while the shared session has a run in progress.
    /// </summary>
    public bool KeepOnThemeChange => _session.IsRunning;
    /// <summary>
    /// Every instance of this view uses the same session object, so a run started from one instance
    /// shows up in any other.
    /// </summary>
    private readonly StressCpuRunSession _session = StressCpuRunSession.Shared;

    /// <summary>
    /// Starts true so TextChanged and Click events raised while XAML applies initial values are
    /// ignored until OnLoaded clears it.
    /// </summary>
    private bool _isUpdatingConfig = true;

    public StressCpuView()
    {
        _isUpdatingConfig = true;
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Each subscription here has a matching unsubscribe in OnUnloaded, so repeated load and
        // unload cycles do not stack handlers.
        _session.StateChanged += OnSessionStateChanged;
        _session.LiveTickUpdated += OnSessionTick;
        _session.LogAppended += OnLogAppended;

        // Cleared before validation so user edits from now on trigger recalculation.
        _isUpdatingConfig = false;

        RefreshHardwareInfo();
        ValidateAndRecalculate();
        // Rebuilds the badge, buttons and log from the session, so a view loaded mid-run shows
        // current progress.
        SyncUiWithSession();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _session.LiveTickUpdated -= OnSessionTick;
        _session.LogAppended -= OnLogAppended;
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc is consumed only when a run is active; otherwise the key passes through unchanged.
        if (e.Key == Key.Escape && _session.IsRunning)
        {
            e.Handled = true;
            _session.RequestStop("Người dùng bấm phím Esc");
        }
    }

    #region Event Handlers & Validation

    private void NumericBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Blocks any typed text that is not all digits, so signs and decimal points cannot be
        // typed; ValidateAndRecalculate still re-parses every field.
        e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
    }

    private void PresetPct_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their percentage as text in Tag, for example "75".
        if (sender is Wpf.Ui.Controls.Button btn && btn.Tag is not null)
        {
            if (int.TryParse(btn.Tag.ToString(), out int pct))
            {
                // The guard stops the Text change made by code from re-entering
                // TxtCustomPercent_TextChanged; the preset highlight and validation then run once,
                // explicitly.
                _isUpdatingConfig = true;
                if (TxtCustomPercent != null)
                {
                    TxtCustomPercent.Text = pct.ToString();
                }
                _isUpdatingConfig = false;

                UpdatePresetButtons(pct);
                ValidateAndRecalculate();
            }
        }
    }

    private void TxtCustomPercent_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || _isUpdatingConfig) return;

        // A typed 50, 75 or 100 highlights the matching preset; any other value, including text
        // that fails to parse, passes -1 so no preset is highlighted.
        if (TxtCustomPercent != null && int.TryParse(TxtCustomPercent.Text.Trim(), out int pct))
            UpdatePresetButtons(pct);
        else
            UpdatePresetButtons(-1);
            
        ValidateAndRecalculate();
    }

    private void ConfigInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded || _isUpdatingConfig) return;
        ValidateAndRecalculate();
    }

    private void ChkRunCoreByCore_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _isUpdatingConfig) return;
        // The seconds-per-core box is editable only while core-by-core mode is checked.
        if (TxtSecondsPerCore != null)
            TxtSecondsPerCore.IsEnabled = ChkRunCoreByCore?.IsChecked == true;
        ValidateAndRecalculate();
    }

    private void UpdatePresetButtons(int activePct)
    {
        if (BtnPct50 == null || BtnPct75 == null || BtnPct100 == null) return;
        BtnPct50.Appearance = activePct == 50 ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
        BtnPct75.Appearance = activePct == 75 ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
        BtnPct100.Appearance = activePct == 100 ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
    }

    /// <summary>
    /// Returns whether every field is valid, and along the way shows or hides the error labels,
    /// enables Start and fills the allocation text; before loading, or if any needed element is
    /// null, it returns false and changes nothing.
    /// </summary>
    private bool ValidateAndRecalculate()
    {
        if (!IsLoaded) return false;

        if (TxtCustomPercent == null || TxtDurationMin == null || TxtSecondsPerCore == null) return false;
        if (TxtPercentError == null || TxtDurationError == null || TxtCoreSecError == null) return false;
        if (BtnStart == null || TxtAllocationDetails == null) return false;

        bool isValid = true;

        // The percentage must lie between 10 and 100 inclusive.
        if (!int.TryParse(TxtCustomPercent.Text.Trim(), out int pct) || pct < 10 || pct > 100)
        {
            TxtPercentError.Visibility = Visibility.Visible;
            isValid = false;
        }
        else
        {
            TxtPercentError.Visibility = Visibility.Collapsed;
        }

        bool runCore = ChkRunCoreByCore?.IsChecked == true;
        // When core-by-core is off this default is still passed to RecalculateAllocation, but
        // coreSeconds becomes 0, so it has no effect.
        int secPerCore = 30;
        if (runCore)
        {
            if (!int.TryParse(TxtSecondsPerCore.Text.Trim(), out secPerCore) || secPerCore < 10)
            {
                TxtCoreSecError.Visibility = Visibility.Visible;
                isValid = false;
            }
            else
            {
                TxtCoreSecError.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            TxtCoreSecError.Visibility = Visibility.Collapsed;
        }

        int coreCount = Environment.ProcessorCount;
        int coreSeconds = runCore ? coreCount * secPerCore : 0;
        // Used only in the error message. For example, 32 cores × 30 s = 960 s gives ceil(1020 /
        // 60) = 17 minutes, while 8 cores × 30 s = 240 s gives 5, raised to the floor of 10.
        int minMinutesRequired = Math.Max(10, (int)Math.Ceiling((coreSeconds + 60) / 60.0));

        if (!int.TryParse(TxtDurationMin.Text.Trim(), out int durationMin) || durationMin < 10)
        {
            TxtDurationError.Text = "* Thời lượng kiểm tra tối thiểu là 10 phút";
            TxtDurationError.Visibility = Visibility.Visible;
            isValid = false;
        }
        else if (runCore && durationMin * 60 <= coreSeconds)
        {
            TxtDurationError.Text = $"* Thời lượng tối thiểu cần {minMinutesRequired} phút để chạy đủ {coreCount} nhân ({coreSeconds / 60.0:0.0}p) + đa luồng";
            TxtDurationError.Visibility = Visibility.Visible;
            isValid = false;
        }
        else
        {
            TxtDurationError.Visibility = Visibility.Collapsed;
        }

        // Start stays disabled during a run even when the inputs are valid.
        BtnStart.IsEnabled = isValid && !_session.IsRunning;

        if (isValid)
        {
            RecalculateAllocation(pct, durationMin, runCore, secPerCore);
        }
        else
        {
            TxtAllocationDetails.Text = "Vui lòng nhập đúng các thông số cấu hình hợp lệ phía trên để bắt đầu.";
        }

        return isValid;
    }

    /// <summary>
    /// The defaults matter only if the method is called without arguments; ValidateAndRecalculate
    /// passes all four.
    /// </summary>
    private void RecalculateAllocation(int pct = 100, int durationMin = 10, bool runCore = true, int secPerCore = 30)
    {
        if (TxtAllocationDetails == null) return;

        int totalSeconds = durationMin * 60;
        int totalCores = Environment.ProcessorCount;
        // The thread count is the share of logical processors, rounded and clamped to
        // 1..totalCores. For example, 75% of 12 gives 9, and 10% of 4 gives 0.4, which rounds to 0
        // and is clamped up to 1.
        int actualThreads = (int)Math.Round(totalCores * (pct / 100.0));
        actualThreads = Math.Max(1, Math.Min(totalCores, actualThreads));

        int coreSeconds = runCore ? (totalCores * secPerCore) : 0;
        // The multi-thread phase gets whatever time the per-core phase leaves, floored at zero.
        int remainingSeconds = Math.Max(0, totalSeconds - coreSeconds);

        // Invariant culture keeps a dot as the decimal separator whatever the system locale.
        string line1 = runCore ? $"• 1. Test riêng từng nhân: {totalCores} nhân × {secPerCore}s = {((coreSeconds) / 60.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} phút ({coreSeconds}s)." : "• 1. Test riêng từng nhân: ĐÃ TẮT.";
        string line2 = $"• 2. Ép tải đa luồng toàn diện: {FormatMinutes(remainingSeconds / 60.0)} phút ({remainingSeconds}s) trên {actualThreads}/{totalCores} luồng ({pct}% CPU).";
        string line3 = $"• Tổng thời lượng phiên test: {durationMin.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} phút ({totalSeconds}s).";

        TxtAllocationDetails.Text = $"{line1}\n{line2}\n{line3}";
    }

    #endregion

    #region Runtime & Execution

    private void RefreshHardwareInfo()
    {
        if (SysCpuSummaryText == null || CpuHardwareInfoText == null || BatteryWarningBorder == null) return;

        try
        {
            // A physical core count of zero or less is treated as unknown and replaced with the
            // logical count.
            var (physicalCores, l2Cache, l3Cache) = CpuTopology.Read();
            int logicalCores = Environment.ProcessorCount;
            if (physicalCores <= 0) physicalCores = logicalCores;

            string cpuName = LiveStats.CpuName;
            double baseGhz = LiveStats.CpuBaseGhz;

            SysCpuSummaryText.Text = $"Vi xử lý: {cpuName} · {physicalCores} nhân vật lý, {logicalCores} luồng · Xung cơ bản: {baseGhz:0.00} GHz";
            // Cache sizes are divided by 1024 twice to show MB; a value of zero or less shows N/A.
            string l2Str = l2Cache > 0 ? $"{l2Cache / 1024 / 1024.0:0.0} MB" : "N/A";
            string l3Str = l3Cache > 0 ? $"{l3Cache / 1024 / 1024.0:0.0} MB" : "N/A";

            CpuHardwareInfoText.Text = $"Tên vi xử lý:    {cpuName}\n" +
                                      $"Kiến trúc:       {physicalCores} Cores (Nhân vật lý), {logicalCores} Threads (Luồng logic)\n" +
                                      $"Xung nhịp chuẩn: {baseGhz:0.00} GHz\n" +
                                      $"Bộ nhớ đệm:      L2 Cache: {l2Str}  |  L3 Cache: {l3Str}\n" +
                                      $"Cảm biến phần cứng: {(SensorHost.IsRunning ? "Đã kích hoạt LibreHardwareMonitor (Đo nhiệt độ, công suất W)" : "Chế độ thường (Khuyến nghị chạy quyền Admin để đọc nhiệt độ & công suất W)")}";

            // Only the on-battery flag is used; the reason text is discarded.
            bool isBattery = BenchRamStress.IsRunningOnBattery(out string _);
            BatteryWarningBorder.Visibility = isBattery ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On failure only the summary line changes; the detailed text and the battery warning
            // keep their previous state.
            SysCpuSummaryText.Text = $"Lỗi đọc phần cứng CPU: {ex.Message}";
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Validating again first means the int.Parse calls below only see text that already
        // parsed.
        if (!ValidateAndRecalculate()) return;

        var configInput = new CpuStressConfig
        {
            ThreadPercent = int.Parse(TxtCustomPercent.Text.Trim()),
            TotalDurationMinutes = int.Parse(TxtDurationMin.Text.Trim()),
            RunCoreByCore = ChkRunCoreByCore.IsChecked == true,
            SecondsPerCore = int.TryParse(TxtSecondsPerCore.Text.Trim(), out int secPerCore) ? secPerCore : 30,
            StopOnError = ChkStopOnError.IsChecked == true
        };

        // The run window is shown before the session starts the run.
        OpenRunWindow();
        _session.StartRun(configInput);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        _session.RequestStop("Người dùng bấm nút Dừng trên trang Stress CPU");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshHardwareInfo();
    }

    private void OpenRunWindow()
    {
        if (_runWindow == null)
        {
            _runWindow = new StressCpuRunWindow();
            _runWindow.Owner = Window.GetWindow(this);
            // A closed WPF window cannot be shown again, so the reference is dropped to force a
            // new one.
            _runWindow.Closed += (s, ev) => _runWindow = null;
        }
        _runWindow.Show();
        _runWindow.Activate();
    }

    private void ReopenRunWindow_Click(object sender, RoutedEventArgs e)
    {
        OpenRunWindow();
    }

    #endregion

    #region Session Sync

    private void OnSessionStateChanged()
    {
        // BeginInvoke queues the sync on the UI thread without blocking whoever raised the event.
        Dispatcher.BeginInvoke(new Action(SyncUiWithSession));
    }

    private void OnSessionTick(CpuStressStat stat)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (SummaryElapsedText != null && SummaryLiveDetailsText != null)
            {
                // The displayed total is elapsed plus remaining, so it follows the session's own
                // remaining figure rather than the configured duration.
                int totalAll = stat.ElapsedSec + stat.RemainingSec;
                SummaryElapsedText.Text = $"Thời gian: {SimEngine.Fmt(TimeSpan.FromSeconds(stat.ElapsedSec))} / {SimEngine.Fmt(TimeSpan.FromSeconds(totalAll))}  ·  Còn lại: {SimEngine.Fmt(TimeSpan.FromSeconds(stat.RemainingSec))}  ·  Lỗi: {stat.TotalErrors}";
                SummaryLiveDetailsText.Text = _session.StatusNote;
            }
        }));
    }

    private void OnLogAppended(string line)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ConsoleLogBox != null)
            {
                ConsoleLogBox.AppendText(line + Environment.NewLine);
                ConsoleLogBox.ScrollToEnd();
            }
        }));
    }

    private void SyncUiWithSession()
    {
        // Can be called from any thread; off the UI thread it re-posts itself and returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(SyncUiWithSession));
            return;
        }

        if (BtnStart == null || BtnStop == null || BtnReopenRunWindow == null ||
            SummaryStateBadge == null || SummaryElapsedText == null || ReportSummaryText == null || ConsoleLogBox == null)
        {
            return;
        }

        bool isRunning = _session.IsRunning;
        // ValidateAndRecalculate also sets BtnStart.IsEnabled; this line then applies the same
        // rule together with the running check.
        BtnStart.IsEnabled = !isRunning && ValidateAndRecalculate();
        BtnStop.IsEnabled = isRunning;
        // The button to reopen the run window appears during a run or once any report exists.
        BtnReopenRunWindow.Visibility = (isRunning || _session.LatestReport != null) ? Visibility.Visible : Visibility.Collapsed;

        if (isRunning)
        {
            SummaryStateBadge.Text = "Đang chạy bài test...";
            SummaryStateBadge.Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199));
        }
        else if (_session.LatestReport != null)
        {
            // A run counts as passed only when TotalErrors is exactly zero.
            bool success = _session.LatestReport.TotalErrors == 0;
            SummaryStateBadge.Text = success ? "Hoàn thành: ĐẠT" : "Hoàn thành: PHÁT HIỆN LỖI";
            SummaryStateBadge.Foreground = success ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(239, 68, 68));
            ReportSummaryText.Text = _session.LatestReport.ToTextSummary();
            SummaryElapsedText.Text = $"Kết luận: {_session.LatestReport.OneLineSummary}";
        }
        else
        {
            SummaryStateBadge.Text = "Sẵn sàng";
            SummaryStateBadge.Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199));
            // The idle line shows a fixed 10:00, whatever duration is currently entered.
            SummaryElapsedText.Text = "Thời gian: 00:00 / 10:00  ·  Còn lại: 10:00  ·  Kết luận: Chưa có kết quả";
        }

        // Replaces the whole log box with the session's LogLines, dropping text added by
        // OnLogAppended, so the view matches the session after a reload.
        ConsoleLogBox.Text = string.Join(Environment.NewLine, _session.LogLines);
        ConsoleLogBox.ScrollToEnd();
    }

    #endregion

    #region Report Actions

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        if (_session.LatestReport == null)
        {
            // Without a report nothing is copied and the user only gets an informational message.
            System.Windows.MessageBox.Show("Chưa có kết quả bài test để sao chép.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard access can throw, for example when another process holds it; the exception
            // is shown as a warning instead of being raised.
            System.Windows.Clipboard.SetText(_session.LatestReport.ToTextSummary());
            _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã sao chép nội dung báo cáo Stress CPU vào Clipboard.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Không thể sao chép vào Clipboard: {ex.Message}", "Lỗi Clipboard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        string dir = TiDirs.Report("BaoCao");
        try
        {
            if (_session.LatestReport != null)
            {
                // Explorer opens with the text report selected only when the export succeeds and
                // the file exists; a failed export does nothing further here.
                if (_session.ExportReportAndCsv(out string txtPath, out _))
                {
                    if (File.Exists(txtPath))
                        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{txtPath}\"") { UseShellExecute = true });
                }
            }
            else
            {
                // With no report, the folder is created if needed and opened, and the action is
                // logged.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Chưa có kết quả để xuất. Đã mở thư mục BaoCao: {dir}");
            }
        }
        catch (Exception ex)
        {
            // Failures from exporting or starting Explorer go to the session log, not to a dialog.
            _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Không mở được thư mục BaoCao: {ex.Message}");
        }
    }

    #endregion

    /// <summary>
    /// Formats with one decimal and a dot separator, for example 7.5 becomes "7.5" and 0 becomes
    /// "0.0".
    /// </summary>
    internal static string FormatMinutes(double val)
    {
        return val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
