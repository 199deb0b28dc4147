/*
 * Code-behind for the RAM stress tab. It shows physical memory and per-module details, turns the
 * percent, rounds and bit-fade text boxes into a RamStressConfig, and hands runs to the shared
 * StressRamRunSession. It subscribes to the session's events while loaded and marshals them onto
 * the UI thread. GetStressConfig is the one place where input is validated. SyncUiFromSession,
 * UpdateAllocationDisplay and Start_Click each call it again, and every call also refreshes the
 * duration, percent error and over-90 labels as a side effect.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Tab Kiểm tra → RAM. Cấu hình cơ bản trên trang chính; chạy / live view / retry trong
/// <see cref="StressRamRunWindow"/> (dùng chung <see cref="StressRamRunSession"/>).
/// </summary>
public partial class StressRamView : UserControl, IKeepOnThemeChange
{
    /// <summary>
    /// True only while the shared session is running; exposed through IKeepOnThemeChange.
    /// </summary>
    public bool KeepOnThemeChange => _session.IsRunning;

    /// <summary>
    /// Config, elapsed time, log, failed indices and latest report all live on this shared object
    /// rather than in the view, so a re-created view picks up a run already in progress through
    /// SyncUiFromSession.
    /// </summary>
    private readonly StressRamRunSession _session = StressRamRunSession.Shared;

    /// <summary>
    /// Written by presets and by valid custom input. GetStressConfig reads the percent from
    /// TxtCustomPercent, not from this field.
    /// </summary>
    private int _selectedPercent = 50; // Mặc định

    public StressRamView()
    {
        InitializeComponent();
        // Subscribing in Loaded and unsubscribing in Unloaded pairs the handlers with the
        // control's time in the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without the matching removal in OnUnloaded, the long-lived shared session would keep
        // calling into, and referencing, a view that has left the tree.
        _session.StateChanged += OnSessionStateChanged;
        _session.LiveTickUpdated += OnSessionLiveTick;
        _session.LogAppended += OnSessionLogAppended;
        RefreshRamHardwareInfo();
        CheckBatteryState();
        UpdateAllocationDisplay();
        // Runs last, so the button states and summary reflect the session, including a run started
        // before this view was loaded.
        SyncUiFromSession();
    }

    private void CheckBatteryState()
    {
        if (BatteryWarningBorder is null) return;
        // Only the on-battery flag is used; the detail output is discarded.
        bool isOnBattery = BenchRamStress.IsRunningOnBattery(out _);
        BatteryWarningBorder.Visibility = isOnBattery ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _session.LiveTickUpdated -= OnSessionLiveTick;
        _session.LogAppended -= OnSessionLogAppended;
    }

    private void RefreshRamHardwareInfo()
    {
        try
        {
            // Đọc thông tin phần cứng RAM mới nhất
            BenchRamStress.ReadSystemMemory(out ulong totalPhysRaw, out ulong availPhysRaw, out uint memoryLoad, out _, out _);
            // Bytes to GiB; for example 17179869184 / 1073741824 gives 16.00. Used memory is shown
            // as total minus available.
            double totalGb = totalPhysRaw / (1024.0 * 1024.0 * 1024.0);
            double availGb = availPhysRaw / (1024.0 * 1024.0 * 1024.0);

            SysMemorySummaryText.Text = $"Tổng RAM vật lý: {totalGb:0.00} GB  |  Đang dùng: {(totalGb - availGb):0.00} GB ({memoryLoad}%)  |  Khả dụng: {availGb:0.00} GB";

            var mem = new MemoryModules();
            // With no modules reported, the text falls back to the total from the system memory
            // call.
            if (mem.Installed.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"• Tổng số khe cắm RAM : {mem.TotalSlots} khe (Đang cắm {mem.Installed.Count} thanh)");
                sb.AppendLine($"• Chuẩn RAM / Tốc độ  : {mem.Type} - {mem.SpeedMts} MT/s ({mem.Manufacturers})");
                // The channel label comes only from the installed count: one module gives Single,
                // two or more give Dual.
                sb.AppendLine($"• Chế độ kênh (Mode)  : {(mem.Installed.Count >= 2 ? "Dual Channel (Đa kênh)" : "Single Channel (Đơn kênh)")}");
                sb.AppendLine("• Chi tiết từng khe cắm:");
                foreach (var m in mem.Installed)
                {
                    sb.AppendLine($"    - {m.Slot}: {m.SizeGb:0.#} GB {m.Type} - {m.SpeedMts} MT/s ({m.Manufacturer} {m.PartNumber})");
                }
                // TrimEnd drops the newline left by the last AppendLine.
                RamHardwareInfoText.Text = sb.ToString().TrimEnd();
            }
            else
            {
                RamHardwareInfoText.Text = $"Dung lượng RAM hệ thống: {totalGb:0.00} GB (Không đọc được thông tin SMBIOS kiểu 17).";
            }
        }
        catch (Exception ex)
        {
            // Any exception from either read lands here, and only the hardware text is replaced.
            RamHardwareInfoText.Text = "Lỗi đọc phần cứng RAM: " + ex.Message;
        }
    }

    private void SyncUiFromSession()
    {
        bool running = _session.IsRunning;
        // Called for its validity result, but it also updates the duration text and the percent
        // labels.
        bool configOk = GetStressConfig(out _, out _);
        // Start needs an idle session and a config that passes every check, including the plan
        // check.
        BtnStart.IsEnabled = !running && configOk;
        BtnStop.IsEnabled = running;
        BtnReopenRunWindow.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        bool hasFailed = _session.FailedTestIndices.Count > 0;
        // Retry is possible only when idle and when a previous run left failed test indices.
        BtnRetryFailed.IsEnabled = !running && hasFailed;

        SummaryStateBadge.Text = running ? "Đang chạy bài test" : "Sẵn sàng";
        // While running the badge uses the theme accent brush; while idle it uses a fixed green
        // (16, 185, 129).
        SummaryStateBadge.Foreground = running
            ? (Brush)FindResource("AccentFillColorDefaultBrush")
            : new SolidColorBrush(Color.FromRgb(16, 185, 129));

        // Total minutes come from the session's config, that is the current or last run, not from
        // the inputs being edited.
        int totalMins = _session.Config.OverallTotalMinutes;
        SummaryElapsedText.Text = $"Thời gian: {SimEngine.Fmt(_session.Elapsed)} / {SimEngine.Fmt(TimeSpan.FromMinutes(totalMins))}  ·  Còn lại: {SimEngine.Fmt(_session.Remaining)}  ·  Kết luận: {_session.Conclusion}";
        SummaryLiveDetailsText.Text = _session.StatusNote;

        // Without a report, the previous summary text stays as it was.
        if (_session.LatestReport is not null)
        {
            ReportSummaryText.Text = _session.LatestReport.ToTextSummary();
        }

        // The whole log is rebuilt from LogLines on every sync, replacing any single lines
        // appended by OnSessionLogAppended in between.
        ConsoleLogBox.Text = string.Join(Environment.NewLine, _session.LogLines);
        ConsoleLogBox.ScrollToEnd();
    }

    private void OnSessionStateChanged()
    {
        // Session events can be raised off the UI thread; BeginInvoke queues the sync without
        // blocking the raising thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(SyncUiFromSession);
            return;
        }
        SyncUiFromSession();
    }

    private void OnSessionLiveTick(RamStressStat stat)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters on the UI thread, where CheckAccess then passes. The stat itself is not
            // used; each tick triggers a full resync.
            Dispatcher.BeginInvoke(() => OnSessionLiveTick(stat));
            return;
        }
        SyncUiFromSession();
    }

    private void OnSessionLogAppended(string line)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnSessionLogAppended(line));
            return;
        }
        // Appends only the new line instead of rebuilding the whole log.
        ConsoleLogBox.AppendText(line + Environment.NewLine);
        ConsoleLogBox.ScrollToEnd();
    }

    // ---------------------------------------------------------------------------
    // Xử lý sự kiện chọn nhanh phần trăm & nhập tay (Edge Cases)
    // ---------------------------------------------------------------------------
    private void PresetPct_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their percent in Tag; a missing or non-numeric Tag makes the click
        // do nothing.
        if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var pct))
        {
            _selectedPercent = pct;
            // The text box is what GetStressConfig reads, so the preset value is written there as
            // well.
            TxtCustomPercent.Text = pct.ToString();
            UpdatePresetButtonsHighlight(pct);
            UpdateAllocationDisplay();
        }
    }

    private void UpdatePresetButtonsHighlight(int activePct)
    {
        Wpf.Ui.Controls.Button?[] buttons = [BtnPct30, BtnPct50, BtnPct70, BtnPct90];
        foreach (var btn in buttons)
        {
            if (btn is null) continue;
            // An unparsable Tag counts as 0, which can never equal a valid percent (10 to 95). A
            // custom value such as 60 leaves every preset Secondary.
            int btnPct = int.TryParse(btn.Tag?.ToString(), out var t) ? t : 0;
            btn.Appearance = btnPct == activePct
                ? Wpf.Ui.Controls.ControlAppearance.Primary
                : Wpf.Ui.Controls.ControlAppearance.Secondary;
        }

        // Cảnh báo vượt ngưỡng 90%
        if (TxtOver90Warning != null)
        {
            // Presets top out at 90, so only custom input above 90 shows this warning.
            TxtOver90Warning.Visibility = activePct > 90 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool ValidateCustomPercent(out int validPct)
    {
        // 50 is returned on failure; callers use validPct only when the result is true.
        validPct = 50;
        // A missing box counts as empty text and fails validation.
        string text = TxtCustomPercent?.Text.Trim() ?? "";
        if (int.TryParse(text, out var parsed))
        {
            // Inclusive range: 95 passes with the over-90 warning, while 9, 96, text or an
            // out-of-int-range number are rejected.
            if (parsed >= 10 && parsed <= 95)
            {
                validPct = parsed;
                if (TxtPercentError != null) TxtPercentError.Visibility = Visibility.Collapsed;
                if (TxtOver90Warning != null) TxtOver90Warning.Visibility = parsed > 90 ? Visibility.Visible : Visibility.Collapsed;
                return true;
            }
        }

        if (TxtPercentError != null) TxtPercentError.Visibility = Visibility.Visible;
        if (TxtOver90Warning != null) TxtOver90Warning.Visibility = Visibility.Collapsed;
        return false;
    }

    private void TxtCustomPercent_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Changes raised before the control is loaded are ignored.
        if (!IsLoaded) return;
        if (ValidateCustomPercent(out int validPct))
        {
            _selectedPercent = validPct;
            UpdatePresetButtonsHighlight(validPct);
        }
        // Runs even for invalid input so that the error appears in the allocation area.
        UpdateAllocationDisplay();
    }

    // ---------------------------------------------------------------------------
    // Xác thực input số nguyên & tính toán phân bổ của BenchRamStress
    // ---------------------------------------------------------------------------
    private bool GetStressConfig(out RamStressConfig cfg, out string errorMsg)
    {
        // cfg is always non-null, even when false is returned.
        cfg = new RamStressConfig();
        errorMsg = "";

        // 1. Dung lượng % Phân bổ
        if (!ValidateCustomPercent(out int pct))
        {
            errorMsg = "* Dung lượng test không hợp lệ (vui lòng nhập 10–95%).";
            return false;
        }

        // 2. Số vòng test (tối thiểu 1, không trần cứng)
        if (!int.TryParse(TxtRounds?.Text.Trim() ?? "", out int rounds) || rounds < 1)
        {
            if (TxtCalculatedDuration is not null) TxtCalculatedDuration.Text = "—";
            errorMsg = "* Số vòng test tối thiểu là 1 vòng.";
            return false;
        }

        // 3. Thời gian Bit fade (tối thiểu 1 phút)
        if (!int.TryParse(TxtBitFadeMin?.Text.Trim() ?? "", out int bitFadeMin) || bitFadeMin < 1)
        {
            if (TxtCalculatedDuration is not null) TxtCalculatedDuration.Text = "—";
            errorMsg = "* Thời gian Bit fade tối thiểu là 1 phút.";
            return false;
        }

        bool includeSimd = ChkIncludeSimd?.IsChecked ?? false;
        // For example, 3 rounds, 10 bit-fade minutes and SIMD off give 3 × MinutesPerRound + 10
        // minutes.
        int totalDurationMins = (rounds * RamStressConfig.MinutesPerRound) + bitFadeMin + (includeSimd ? RamStressConfig.SimdMinutes : 0);

        if (TxtCalculatedDuration is not null)
            TxtCalculatedDuration.Text = $"{totalDurationMins} phút";

        cfg.TargetPercent = pct;
        cfg.Rounds = rounds;
        cfg.BitFadeWaitMinutes = bitFadeMin;
        cfg.StopOnError = ChkStopOnError?.IsChecked ?? false;
        cfg.IncludeSimd = includeSimd;
        cfg.Mode = RamRunMode.StandardStress;

        // Test tính toán phân bổ dung lượng an toàn của BenchRamStress
        var plan = BenchRamStress.CalculatePlan(cfg, 0.0, 0.0);
        if (!plan.IsValid)
        {
            errorMsg = plan.ErrorMessage;
            return false;
        }

        return true;
    }

    private void ChkIncludeSimd_Click(object sender, RoutedEventArgs e)
    {
        UpdateAllocationDisplay();
    }

    private void UpdateAllocationDisplay()
    {
        if (TxtAllocationDetails is null) return;

        if (GetStressConfig(out RamStressConfig cfg, out string err))
        {
            // The plan is computed again here; GetStressConfig does not return the plan it built.
            var plan = BenchRamStress.CalculatePlan(cfg, 0.0, 0.0);
            TxtAllocationDetails.Text = plan.ToSummaryText();
            TxtAllocationDetails.Foreground = (Brush)FindResource("TextFillColorPrimaryBrush");
            if (TxtConfigError != null) TxtConfigError.Visibility = Visibility.Collapsed;
            // This sets Start to not-running-only, separately from SyncUiFromSession.
            if (BtnStart != null) BtnStart.IsEnabled = !_session.IsRunning;
        }
        else
        {
            TxtAllocationDetails.Text = err;
            TxtAllocationDetails.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // red
            if (TxtConfigError != null)
            {
                TxtConfigError.Text = err;
                TxtConfigError.Visibility = Visibility.Visible;
            }
            // An invalid config disables Start whether or not a run is active.
            if (BtnStart != null) BtnStart.IsEnabled = false;
        }
    }

    private void ConfigInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateAllocationDisplay();
    }

    private void NumericBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed text that is not all digits is rejected, so signs and decimal points cannot be
        // typed. Parsing in GetStressConfig still rejects anything else that reaches the box.
        e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
    }

    // ---------------------------------------------------------------------------
    // Các thao tác điều khiển chính
    // ---------------------------------------------------------------------------
    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // While a run is active, Start only brings the run window forward and never starts a
        // second run.
        if (_session.IsRunning)
        {
            StressRamRunWindow.ShowOrActivate();
            return;
        }

        if (!GetStressConfig(out var cfg, out var err))
        {
            MessageBox.Show(err, "Cấu hình chưa hợp lệ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        cfg.Mode = RamRunMode.StandardStress;
        StressRamRunWindow.ShowOrActivate();
        _session.StartRun(cfg);
    }

    private void RetryFailed_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the Retry button's enable rule, so a click that arrives anyway does nothing.
        if (_session.IsRunning || _session.FailedTestIndices.Count == 0)
        {
            return;
        }
        StressRamRunWindow.ShowOrActivate();
        _session.RetryFailedTests();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Passes the reason text on to the session with the stop request.
        _session.RequestStop("Bấm nút Dừng tại trang chính.");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshRamHardwareInfo();
        CheckBatteryState();
        UpdateAllocationDisplay();
    }

    private void ReopenRunWindow_Click(object sender, RoutedEventArgs e)
    {
        StressRamRunWindow.ShowOrActivate();
    }

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        // Prefers a fresh summary from the session's report and falls back to the text on screen.
        string text = _session.LatestReport?.ToTextSummary() ?? ReportSummaryText.Text;
        try
        {
            // Clipboard access can throw while another process holds the clipboard; the failure
            // goes to a dialog instead of the log.
            Clipboard.SetText(text);
            _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã sao chép báo cáo vào bộ nhớ tạm (Clipboard).");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Không thể sao chép: " + ex.Message, "Lỗi Clipboard", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        // Resolved up front because the empty-report branch and the catch message both use it.
        string reportDir = TiDirs.Report("BaoCao");
        try
        {
            if (_session.LatestReport is not null)
            {
                // Explorer selects the file only when export succeeds and the main file exists;
                // the CSV path is not used here.
                if (_session.ExportReportAndCsv(out string path, out string? csvPath) && File.Exists(path))
                {
                    // Select file in Windows Explorer
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
            }
            else
            {
                // The folder is created first so that Explorer has something to open.
                Directory.CreateDirectory(reportDir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{reportDir}\"") { UseShellExecute = true });
                _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Chưa có kết quả để xuất. Đã mở thư mục BaoCao: {reportDir}");
            }
        }
        catch (Exception ex)
        {
            // Failures from export or from starting Explorer go to the session log, not to a
            // dialog.
            _session.AppendLog($"[{DateTime.Now:HH:mm:ss}] Không mở được thư mục BaoCao: {ex.Message}");
        }
    }


    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc is consumed only during a run; when idle it passes through to other handlers.
        if (e.Key == Key.Escape && _session.IsRunning)
        {
            e.Handled = true;
            _session.RequestStop("Đã dừng theo phím Esc tại trang chính.");
        }
    }
}
