/*
 * Gives a live view of the shared RAM stress session, with at most one such window open at a time.
 * ShowOrActivate either brings the open window forward or creates, sizes and shows a new one. Once
 * loaded, the window subscribes to the session's state, tick and block events. It moves each event
 * onto the UI thread and redraws the header, the progress bar, the block matrix and grid, three
 * charts and a metrics table built in code. The table's value cells are addressed by fixed index,
 * so the label order in BuildLiveMetricsTable and the indices in UpdateMetricsValues must stay in
 * step. Closing during a run is cancelled until the session has stopped, and then the window
 * closes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CydaLio.Core;
using CydaLio.Services;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using Grid = System.Windows.Controls.Grid;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;

namespace CydaLio.Views;

public partial class StressRamRunWindow : FluentWindow
{
    /// <summary>
    /// The open window, if any. OnClosed clears it only when it still refers to the closing
    /// instance, so a newer window's registration is never wiped.
    /// </summary>
    private static StressRamRunWindow? _activeInstance;
    /// <summary>
    /// Set only after StopAndWaitAsync completes, so the second Close() call passes straight
    /// through Window_Closing.
    /// </summary>
    private bool _allowCloseAfterStop;
    /// <summary>
    /// Stops repeated close attempts from starting more stop-and-wait calls while the first is
    /// still pending; those attempts are simply cancelled.
    /// </summary>
    private bool _closingWaitInProgress;
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the system locale, e.g.
    /// 3.14159 gives "3.1" here and "3.14" with Fmt2.
    /// </summary>
    private static string Fmt1(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    private static string Fmt2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    public static StressRamRunWindow ShowOrActivate()
    {
        if (_activeInstance != null)
        {
            // A minimized window is restored first so that activating it actually brings it into
            // view.
            if (_activeInstance.WindowState == WindowState.Minimized)
                _activeInstance.WindowState = WindowState.Normal;
            _activeInstance.Activate();
            _activeInstance.Focus();
            return _activeInstance;
        }
        var win = new StressRamRunWindow();
        // Child dialogs must stay on the same desktop as the owner. The main
        // window may already be hidden to the tray while the user opens the
        // stress-test entry from that hidden window's context menu. Adding it as
        // an owner makes the first Show()/Activate() unreliable and forces the
        // user to click the controls again before the window appears.
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } main)
            win.Owner = main;
        // Sizing and placement happen before Show, so the first frame already appears at its final
        // size and position.
        win.EnsureWithinWorkArea();
        // Registered before Show, so any ShowOrActivate call from this point on reuses this
        // window.
        _activeInstance = win;
        win.Show();
        win.Activate();
        return win;
    }

    public void EnsureWithinWorkArea()
    {
        var area = SystemParameters.WorkArea;
        // Each dimension is the work area less a 32 px margin, clamped to 960–1320 wide and
        // 560–760 high. On a 1920×1040 area this gives 1320×760; on a 1024×728 area it gives
        // 992×696.
        var width = Math.Min(1320, Math.Max(960, area.Width - 32));
        var height = Math.Min(760, Math.Max(560, area.Height - 32));
        Width = width;
        Height = height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres the window in the work area. Math.Max(0, …) pins it to the left or top edge when
        // the minimum size exceeds the area, e.g. a 900 px wide area with a 960 px window gives
        // offset 0 rather than -30.
        Left = area.Left + Math.Max(0, (area.Width - width) / 2);
        Top = area.Top + Math.Max(0, (area.Height - height) / 2);
    }

    /// <summary>
    /// Every window binds to the same shared session, so a reopened window picks up a test that is
    /// still running.
    /// </summary>
    private readonly StressRamRunSession _session = StressRamRunSession.Shared;
    /// <summary>
    /// Value cells of the metrics table, in label order. UpdateMetricsValues writes them by index.
    /// </summary>
    private readonly List<TextBlock> _metricValueBlocks = [];

    public StressRamRunWindow()
    {
        InitializeComponent();
        WindowBackdropType = ThemeService.Backdrop;
        
        // Bandwidth chart (Blue Read, Amber Write)
        RunBwChart.AddSeries(Color.FromRgb(2, 132, 199));   // Read Blue
        // Series are indexed in the order they are added, so index 0 is read and index 1 is write
        // for the Push calls in the tick handler.
        RunBwChart.AddSeries(Color.FromRgb(245, 158, 11));  // Write Amber

        // System Load charts
        RunRamChart.AddSeries(Color.FromRgb(16, 185, 129)); // Emerald
        RunCpuChart.AddSeries(Color.FromRgb(147, 51, 234)); // Purple

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // These subscriptions are undone in OnClosed. Otherwise the shared session would keep
        // raising events into a closed window.
        _session.StateChanged += OnSessionStateChanged;
        _session.LiveTickUpdated += OnSessionLiveTick;
        _session.BlocksUpdated += OnSessionBlocksUpdated;
        // The table is built before the first sync and tick. Until its rows exist,
        // UpdateMetricsValues returns early.
        BuildLiveMetricsTable();
        SyncFromSession();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _session.LiveTickUpdated -= OnSessionLiveTick;
        _session.BlocksUpdated -= OnSessionBlocksUpdated;
        // With the cells cleared, any tick still queued on the dispatcher skips its metrics update
        // because of the count check.
        _metricValueBlocks.Clear();
        // Release the test's working set as soon as the window closes.
        BenchRamStress.ReleaseProcessMemory();
        if (ReferenceEquals(_activeInstance, this))
            _activeInstance = null;
    }

    private void OnSessionStateChanged()
    {
        // Session events may be raised off the UI thread. BeginInvoke queues the sync on the
        // dispatcher without blocking the sender.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(SyncFromSession);
            return;
        }
        SyncFromSession();
    }

    private void SyncFromSession()
    {
        var total = _session.Config.OverallTotalMinutes;

        RunHeaderTitle.Text = _session.Config.Mode == RamRunMode.HeavyBandwidthBurn
            ? $"ĐANG TẢI BĂNG THÔNG NẶNG BỘ NHỚ RAM ({_session.Config.TargetPercent}% DUNG LƯỢNG - SIMD)"
            : (_session.Config.IncludeSimd 
                ? $"ĐANG ÉP TẢI TOÀN DIỆN RAM ({_session.Config.TargetPercent}% DUNG LƯỢNG · CÁC BÀI TEST + SIMD)"
                : $"ĐANG ÉP TẢI VÀ KIỂM TRA ĐỘ ỔN ĐỊNH BỘ NHỚ RAM ({_session.Config.TargetPercent}% DUNG LƯỢNG)");
        RunElapsedText.Text = $"Thời gian: {SimEngine.Fmt(_session.Elapsed)} / {SimEngine.Fmt(TimeSpan.FromMinutes(total))}";
        RunRemainingText.Text = $"Còn lại: {SimEngine.Fmt(_session.Remaining)}";
        RunConclusionBadge.Text = "Kết luận: " + _session.Conclusion;

        if (!_session.IsRunning)
        {
            // With no run in progress, the bar shows full and the stop button is disabled.
            RunProgressBar.SetState(100, false);
            RunStopButton.IsEnabled = false;
        }
        else
        {
            // Math.Max(1, …) avoids dividing by zero for a zero-minute configuration. For example,
            // 30 minutes is 1800 s, so 450 s elapsed gives 25%. The clamp holds an overrun at 100.
            var totalSec = Math.Max(1, total * 60);
            var percent = Math.Clamp(_session.Elapsed.TotalSeconds / totalSec * 100, 0, 100);
            RunProgressBar.SetState(percent, true);
            RunStopButton.IsEnabled = true;
        }
        RunStatusLineText.Text = _session.StatusNote;
    }

    private void OnSessionLiveTick(RamStressStat stat)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters on the UI thread with the captured stat, so the tick runs the same path as
            // a direct call.
            Dispatcher.BeginInvoke(() => OnSessionLiveTick(stat));
            return;
        }
        SyncFromSession();
        UpdateMetricsValues(stat);
        // Each block is 64 MB, so the block count × 64 / 1024 gives the total in GB, e.g. 256
        // blocks give 16.0 GB.
        var blockSizeGb = _session.BlockStates.Length * 64 / 1024.0;

        // --- 1. MEMORY MATRIX UPDATE ---
        RunRamMatrix.UpdateData(
            _session.BlockStates,
            _session.ActiveBlockIndex,
            stat.ReadGbps,
            stat.WriteGbps,
            stat.UsedRamGb,
            stat.TotalRamGb,
            blockSizeGb,
            _session.IsRunning
        );

        // Update lower-panel RAM Map
        var mappedStates = new VramBlockState[_session.BlockStates.Length];
        for (int i = 0; i < _session.BlockStates.Length; i++)
        {
            // Converts each RAM block state to the matching grid state. Any state not listed,
            // including unknown values, shows as Unallocated.
            mappedStates[i] = _session.BlockStates[i] switch
            {
                RamBlockState.Allocated => VramBlockState.Allocated,
                RamBlockState.Writing => VramBlockState.Writing,
                RamBlockState.Verifying => VramBlockState.Verifying,
                RamBlockState.Passed => VramBlockState.Passed,
                RamBlockState.Fault => VramBlockState.Fault,
                _ => VramBlockState.Unallocated
            };
        }
        RunRamBlockGrid.UpdateBlocks(mappedStates, _session.ActiveBlockIndex);
        RunRamStatusText.Text = $"{blockSizeGb:0.0} GB · {_session.BlockStates.Length} khối × 64 MB · Lỗi: {stat.CumulativeErrors}";

        // --- 2. CHART VISUALIZATION UPDATES ---

        // Bandwidth graph, one series each for read and write
        RunBwChart.Push(0, stat.ReadGbps);
        RunBwChart.Push(1, stat.WriteGbps);
        RunChartBwNow.Text = $"Đọc: {Fmt2(stat.ReadGbps)} · Ghi: {Fmt2(stat.WriteGbps)} GB/s";
        // The badge shows combined read plus write bandwidth, e.g. 20.50 + 18.25 gives "38.75
        // GB/s".
        RunBandwidthBadge.Text = "Băng thông: " + Fmt2(stat.ReadGbps + stat.WriteGbps) + " GB/s";

        // System Load graphs
        RunRamChart.Push(0, stat.RamPercent);
        RunChartRamNow.Text = Fmt1(stat.RamPercent) + "%";
        RunChartRamRange.Text = $"{Fmt1(stat.UsedRamGb)} / {Fmt1(stat.TotalRamGb)} GB (Khả dụng: {Fmt1(stat.AvailRamGb)} GB)";

        RunCpuChart.Push(0, stat.CpuPercent);
        RunChartCpuNow.Text = Fmt1(stat.CpuPercent) + "%";
    }

    private void OnSessionBlocksUpdated(RamBlockState[] states, int activeIndex)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnSessionBlocksUpdated(states, activeIndex));
            return;
        }
        // Block updates carry no bandwidth figures, so the last tick's stat is reused. Before any
        // tick arrives, speeds and used memory fall back to 0 and the total falls back to 16 GB.
        var blockSizeGb = states.Length * 64 / 1024.0;
        var liveRead = _session.LatestStat?.ReadGbps ?? 0;
        var liveWrite = _session.LatestStat?.WriteGbps ?? 0;
        var usedGb = _session.LatestStat?.UsedRamGb ?? 0;
        var totalGb = _session.LatestStat?.TotalRamGb ?? 16;
        RunRamMatrix.UpdateData(states, activeIndex, liveRead, liveWrite, usedGb, totalGb, blockSizeGb, _session.IsRunning);
    }

    private void BuildLiveMetricsTable()
    {
        // Clears both the visual rows and the cell list, so a rebuild never leaves stale cells at
        // the front of the index order.
        RunLiveMetricsHost.Children.Clear();
        _metricValueBlocks.Clear();

        var sectionHeader = new TextBlock
        {
            Text = "CHỈ SỐ PHẦN CỨNG TRỰC TIẾP (1 GIÂY/LẦN)",
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            Foreground = (Brush)FindResource("AccentTextFillColorPrimaryBrush"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        RunLiveMetricsHost.Children.Add(sectionHeader);

        // Row order fixes the cell indices used by UpdateMetricsValues (0–11). The last row, index
        // 12, is filled once below rather than on each tick.
        string[] labels =
        [
            "Dung lượng RAM đã dùng",
            "Dung lượng RAM khả dụng",
            "Bộ nhớ ảo (Pagefile) đang dùng",
            "Băng thông Đọc (Read Speed)",
            "Băng thông Ghi (Write Speed)",
            "Tổng số lỗi bit tích lũy",
            "Lượt đang chạy (Pass #)",
            "Bài test & Mẫu đang chạy",
            "Số khối & Tỉ lệ độ phủ",
            "Mức tải CPU hiện tại",
            "Trạng thái nguồn điện",
            "Chi tiết lỗi từng bài test",
            "Cấu hình thanh RAM (SMBIOS)"
        ];

        foreach (var label in labels)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var tLabel = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                Foreground = (Brush)FindResource("TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tLabel, 0);

            var tValue = new TextBlock
            {
                Text = "—",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (Brush)FindResource("TextFillColorPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tValue, 1);

            grid.Children.Add(tLabel);
            grid.Children.Add(tValue);

            RunLiveMetricsHost.Children.Add(grid);
            _metricValueBlocks.Add(tValue);
        }

        // Pre-load static RAM specs
        var specs = new CydaLio.Core.MemoryModules();
        // Module sizes use "0.#", so 8 prints as "8GB" and 7.5 as "7.5GB". An empty module list
        // shows the fallback text instead.
        var modulesStr = specs.Installed.Count > 0
            ? $"{specs.Installed.Count} thanh ({string.Join(" + ", specs.Installed.Select(m => $"{m.SizeGb:0.#}GB {m.Type}"))}) - {specs.SpeedMts} MT/s"
            : "Không đọc được bảng SMBIOS";
        
        // Writes only when the SMBIOS row exists, i.e. when all 13 rows were built.
        if (_metricValueBlocks.Count > 12)
            _metricValueBlocks[12].Text = modulesStr;
    }

    private void UpdateMetricsValues(RamStressStat s)
    {
        // Needs cells 0–11. Cell 12 holds the static module text and is left untouched here.
        if (_metricValueBlocks.Count < 12) return;

        // 1. RAM Used
        _metricValueBlocks[0].Text = $"{Fmt2(s.UsedRamGb)} GB / {Fmt2(s.TotalRamGb)} GB ({Fmt1(s.RamPercent)}%)";

        // 2. RAM Avail
        _metricValueBlocks[1].Text = Fmt2(s.AvailRamGb) + " GB";

        // 3. Pagefile
        _metricValueBlocks[2].Text = Fmt2(s.PageFileUsedGb) + " GB / " + Fmt2(s.PageFileTotalGb) + " GB";

        // 4. Read Speed
        _metricValueBlocks[3].Text = Fmt2(s.ReadGbps) + " GB/s";
        // Uses the same blue and amber as the bandwidth chart's read and write series.
        _metricValueBlocks[3].Foreground = new SolidColorBrush(Color.FromRgb(2, 132, 199));

        // 5. Write Speed
        _metricValueBlocks[4].Text = Fmt2(s.WriteGbps) + " GB/s";
        _metricValueBlocks[4].Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));

        // 6. Errors
        _metricValueBlocks[5].Text = s.CumulativeErrors == 0 ? "0 (Ổn định)" : $"{s.CumulativeErrors} LỖI!";
        // Green when no errors have accumulated, red as soon as the count is nonzero.
        _metricValueBlocks[5].Foreground = s.CumulativeErrors == 0 ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(239, 68, 68));

        // 7. Pass
        _metricValueBlocks[6].Text = s.TotalPasses > 0 ? $"Vòng #{s.CurrentPass} / ~{s.TotalPasses}" : $"Vòng #{s.CurrentPass}";

        // 8. Test & Pattern
        _metricValueBlocks[7].Text = s.BitFadeRemainingSec > 0
            ? $"6. Bit fade (Chờ: {SimEngine.Fmt(TimeSpan.FromSeconds(s.BitFadeRemainingSec))})"
            : (string.IsNullOrEmpty(s.CurrentPatternName) ? s.CurrentTestName : $"{s.CurrentTestName} ({s.CurrentPatternName})");

        // 9. Blocks & Coverage
        _metricValueBlocks[8].Text = $"{s.BlocksVerified} / {s.TotalBlocks} khối ({s.CoveragePercent:0.#}%)";

        // 10. CPU Load
        _metricValueBlocks[9].Text = Fmt1(s.CpuPercent) + "%";

        // 11. Power
        _metricValueBlocks[10].Text = s.PowerStateText;
        // The Contains check is case-sensitive; power text containing "PIN" is shown in amber,
        // anything else in the normal text colour.
        _metricValueBlocks[10].Foreground = s.PowerStateText.Contains("PIN")
            ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
            : (Brush)FindResource("TextFillColorPrimaryBrush");

        // 12. Errors by Type
        _metricValueBlocks[11].Text = $"Walk: {s.WalkingBitErrors} · Addr: {s.AddressTestErrors} · Mov: {s.MovingInversionsErrors} · Rand: {s.RandomInversionErrors} · Block: {s.BlockMoveErrors} · Fade: {s.BitFadeErrors}";
        // Red if any of the six per-test counters is nonzero, otherwise green.
        _metricValueBlocks[11].Foreground = (s.WalkingBitErrors + s.AddressTestErrors + s.MovingInversionsErrors + s.RandomInversionErrors + s.BlockMoveErrors + s.BitFadeErrors) > 0
            ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
            : new SolidColorBrush(Color.FromRgb(16, 185, 129));
    }

    private void RunStop_Click(object sender, RoutedEventArgs e)
    {
        // Only requests a stop. The window's controls update when the session raises StateChanged.
        _session.RequestStop("Bấm nút Dừng (Esc) tại cửa sổ chạy test.");
    }

    private void RunMaximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // The null check covers this event arriving before the named button has been assigned.
        if (RunMaximizeButton == null) return;

        var maximized = WindowState == WindowState.Maximized;
        RunMaximizeButton.Content = maximized ? "Thu nhỏ" : "Phóng to";
        RunMaximizeButton.Icon = new SymbolIcon(maximized ? SymbolRegular.FullScreenMinimize24 : SymbolRegular.FullScreenMaximize24, 14);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc acts only during a run; otherwise the key passes through untouched. Handling it in
        // the preview phase catches it before the focused control sees it.
        if (e.Key == Key.Escape && _session.IsRunning)
        {
            e.Handled = true;
            _session.RequestStop("ĐÃ DỪNG THEO PHÍM ESC CỦA NGƯỜI DÙNG.");
        }
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing goes ahead at once when no test is running or after the stop has finished.
        if (_allowCloseAfterStop || !_session.IsRunning)
            return;

        // Closing cannot wait on an async stop, so this attempt is cancelled and a fresh Close()
        // is issued once the stop completes.
        e.Cancel = true;
        if (_closingWaitInProgress)
            return;

        _closingWaitInProgress = true;
        RunStatusLineText.Text = "Đang dừng bài test và giải phóng bộ nhớ trước khi đóng cửa sổ...";
        // The Close() after this await re-enters Window_Closing with the flag set, so the window
        // closes and OnClosed then unsubscribes and releases memory.
        await _session.StopAndWaitAsync("Đã dừng bài test do người dùng đóng cửa sổ.");
        _allowCloseAfterStop = true;
        Close();
    }
}
