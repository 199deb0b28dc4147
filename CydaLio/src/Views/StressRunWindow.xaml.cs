/*
 * Hosts the live stress-test window, a single instance that mirrors a shared GpuStressRunSession.
 * Session events may arrive on any thread, so each handler re-posts itself to the UI dispatcher
 * before touching controls. StateChanged refreshes header, status, progress and viewport;
 * LiveTickUpdated redraws the VRAM block map; TelemetrySampled pushes chart points and rewrites
 * the metrics table. That table is built once and then updated in place by row index. Closing
 * while a run is active is deferred until the session has stopped, and then the close is
 * re-issued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using CydaLio.Services;

namespace CydaLio.Views;

public partial class StressRunWindow : FluentWindow
{
    /// <summary>
    /// Holds the one open window so ShowOrActivate can reuse it; OnClosed sets it back to null.
    /// </summary>
    private static StressRunWindow? _activeInstance;
    /// <summary>
    /// Set only after StopAndWaitAsync finishes, so the second Close call in Window_Closing is not
    /// cancelled again.
    /// </summary>
    private bool _allowCloseAfterStop;
    /// <summary>
    /// Stops a repeated close request from starting a second stop-and-wait while one is pending.
    /// </summary>
    private bool _closingWaitInProgress;

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always '.', whatever the system
    /// locale; Fmt1 gives one decimal and Fmt2 gives two.
    /// </summary>
    private static string Fmt1(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    private static string Fmt2(double v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Brings an existing window forward instead of opening a duplicate. A minimized window is
    /// restored first, because Activate alone does not un-minimize it.
    /// </summary>
    public static StressRunWindow ShowOrActivate()
    {
        if (_activeInstance != null)
        {
            if (_activeInstance.WindowState == WindowState.Minimized)
            {
                _activeInstance.WindowState = WindowState.Normal;
            }
            _activeInstance.Activate();
            _activeInstance.Focus();
            return _activeInstance;
        }

        var win = new StressRunWindow();
        // The main window becomes the owner only when it is visible, so the stress window stays
        // above it when it has one.
        if (Application.Current?.MainWindow is { IsVisible: true } main)
        {
            win.Owner = main;
        }

        // Size and position are set before Show, so the window first appears already placed inside
        // the work area.
        win.EnsureWithinWorkArea();
        _activeInstance = win;
        win.Show();
        win.Activate();
        return win;
    }

    /// <summary>
    /// Sizes the window to the work area minus 32 px, clamped to 960–1320 by 560–760, and centres
    /// it. For a 1920×1040 work area: width = min(1320, max(960, 1888)) = 1320, height = 760, Left
    /// = 300, Top = 140. On an 800×600 area it becomes 960×568, and Max(0, …) pins Left and Top to
    /// the work-area corner instead of going negative.
    /// </summary>
    public void EnsureWithinWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        const double minWidth = 960d;
        const double minHeight = 560d;
        const double maxWidth = 1320d;
        const double maxHeight = 760d;

        double screenWidth = wa.Width;
        double screenHeight = wa.Height;
        double width = Math.Min(maxWidth, Math.Max(minWidth, screenWidth - 32));
        double height = Math.Min(maxHeight, Math.Max(minHeight, screenHeight - 32));

        Width = width;
        Height = height;
        // Manual placement is required, or WPF would ignore the Left and Top set below.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + Math.Max(0, (wa.Width - width) / 2);
        Top = wa.Top + Math.Max(0, (wa.Height - height) / 2);
    }

    /// <summary>
    /// The session comes from a static shared instance and outlives this window, which is why the
    /// handlers added in OnLoaded are removed in OnClosed.
    /// </summary>
    private readonly GpuStressRunSession _session = GpuStressRunSession.Shared;
    /// <summary>
    /// Value TextBlocks of the metrics table in row order. Its count decides whether the table is
    /// rebuilt.
    /// </summary>
    private readonly List<System.Windows.Controls.TextBlock> _metricValueBlocks = new();

    public StressRunWindow()
    {
        InitializeComponent();
        WindowBackdropType = ThemeService.Backdrop;
        // Dàn biểu đồ trên cửa sổ chạy test
        RunTempChart.AddSeries(GpuStressRunSession.ColorAmber);  // Nhiệt độ (cam)
        // Each chart gets one series, index 0, which is the index UpdateLiveMetricsAndCharts
        // pushes to.
        RunClockChart.AddSeries(GpuStressRunSession.ColorPurple); // Xung nhịp (tím)
        RunPowerChart.AddSeries(GpuStressRunSession.ColorCyan);    // Công suất (cyan)
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Subscribes and then pulls the current state and latest telemetry at once, so a window opened
    /// mid-run is filled in before the next event arrives.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _session.StateChanged += OnSessionStateChanged;
        _session.LiveTickUpdated += OnSessionLiveTick;
        _session.TelemetrySampled += OnSessionTelemetrySampled;
        SyncFromSession();
        UpdateLiveMetricsAndCharts(_session.ActiveAdapter, _session.LatestStat);
    }

    /// <summary>
    /// Detaching here stops the shared session from calling into a closed window and from keeping
    /// it reachable.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _session.LiveTickUpdated -= OnSessionLiveTick;
        _session.TelemetrySampled -= OnSessionTelemetrySampled;
        // Clears the static slot only if it still points to this window.
        if (ReferenceEquals(_activeInstance, this))
        {
            _activeInstance = null;
        }
    }

    /// <summary>
    /// BeginInvoke queues the refresh without blocking the session's thread; on the UI thread the
    /// refresh runs directly.
    /// </summary>
    private void OnSessionStateChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(SyncFromSession));
            return;
        }

        SyncFromSession();
    }

    /// <summary>
    /// Copies the session's display-ready texts and brushes onto the controls. The title line is
    /// changed only when an adapter is active, so otherwise it keeps its previous text.
    /// </summary>
    private void SyncFromSession()
    {
        if (_session.ActiveAdapter is { } adapter)
        {
            WindowHeaderTitleText.Text =
                $"CydaLio — Stress GPU & VRAM: {adapter.Name} ({_session.RenderWidth}×{_session.RenderHeight})";
        }

        // Chip thông tin tổng quan trên thanh phía trên
        RunHeaderTitle.Text = _session.HeaderTitle;
        RunElapsedText.Text = _session.ElapsedText;
        RunRemainingText.Text = _session.RemainingText;
        RunConclusionBadge.Text = _session.ConclusionText;
        RunConclusionBadge.Foreground = _session.ConclusionBrush;

        // Phần cửa sổ render 3D
        RunStatusLineText.Text = _session.StatusLineText;
        RunViewportFpsText.Text = _session.ViewportFpsText;

        // Phần VRAM Block Map
        RunVramMapTitle.Text = _session.VramMapTitle;
        RunVramStatusText.Text = _session.VramStatusText;
        RunVramStatusText.Foreground = _session.VramStatusBrush;

        RunProgressBar.SetState(_session.ProgressPercent, _session.IsRunning);
        // The Stop button is enabled only while a run is active, matching the Escape handling in
        // Window_PreviewKeyDown.
        RunStopButton.IsEnabled = _session.IsRunning;

        // Assigns the frame bitmap only when the reference changes, so the same image source is
        // not reassigned on every state change.
        if (_session.FrameBitmap is not null && RunViewportImage.Source != _session.FrameBitmap)
        {
            RunViewportImage.Source = _session.FrameBitmap;
        }
    }

    /// <summary>
    /// After re-posting to the dispatcher, the queued call re-enters this method, and CheckAccess
    /// is now true.
    /// </summary>
    private void OnSessionLiveTick(GpuFullBurnLiveTick tick)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnSessionLiveTick(tick)));
            return;
        }

        // Ticks with no block states or zero VRAM blocks leave the block map as it was.
        if (tick.BlockStates is not null && tick.TotalVramBlocks > 0)
        {
            RunVramBlockGrid.UpdateBlocks(tick.BlockStates, tick.ActiveVramBlock);
        }
    }

    private void OnSessionTelemetrySampled(GpuAdapterInfo? adapter, GpuCardLiveStat? stat)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateLiveMetricsAndCharts(adapter, stat)));
            return;
        }

        UpdateLiveMetricsAndCharts(adapter, stat);
    }

    /// <summary>
    /// Normalises the raw telemetry, where missing readings become NaN, 0 or -1. It then updates
    /// the three charts and their min/average/max labels from the session histories, and builds the
    /// ordered rows of the metrics table. A null stat shows dashes everywhere.
    /// </summary>
    private void UpdateLiveMetricsAndCharts(GpuAdapterInfo? adapter, GpuCardLiveStat? stat)
    {
        // Temperatures and power that are NaN, zero or negative count as missing, while usage
        // keeps 0% as a real value.
        double tempC = stat is not null && !double.IsNaN(stat.TempC) && stat.TempC > 0 ? stat.TempC : double.NaN;
        double hotspot = stat is not null && !double.IsNaN(stat.HotspotTempC) && stat.HotspotTempC > 0 ? stat.HotspotTempC : double.NaN;
        double memTemp = stat is not null && !double.IsNaN(stat.MemoryTempC) && stat.MemoryTempC > 0 ? stat.MemoryTempC : double.NaN;
        double usage = stat is not null && !double.IsNaN(stat.UsagePercent) ? stat.UsagePercent : double.NaN;
        int coreClock = stat?.CoreClockMhz ?? 0;
        int memClock = stat?.MemClockMhz ?? 0;
        double power = stat is not null && !double.IsNaN(stat.PowerW) && stat.PowerW > 0 ? stat.PowerW : double.NaN;
        double powerLimit = stat is not null && !double.IsNaN(stat.PowerLimitW) && stat.PowerLimitW > 0 ? stat.PowerLimitW : double.NaN;
        int fanRpm = stat?.FanRpm ?? 0;
        // -1 marks an unknown fan percent, because 0% is a valid reading.
        int fanPct = stat?.FanPercent ?? -1;
        string throttleStr = stat?.ThrottleReasons ?? "";

        // 1. Cập nhật biểu đồ đồ thị xu hướng thời gian thực (Trức X thời gian, trục Y giá trị đo được)
        RunTempChart.Push(0, !double.IsNaN(tempC) ? tempC : 0);
        RunChartTempNow.Text = !double.IsNaN(tempC) ? $"{Fmt1(tempC)} °C" : "—";
        // The range labels come from the session's stored histories, not from the points plotted
        // here, and show a placeholder while a history is empty.
        RunChartTempRange.Text = _session.TempHistory.Count > 0
            ? $"Min: {Fmt1(_session.TempHistory.Min())}°C · TB: {Fmt1(_session.TempHistory.Average())}°C · Max: {Fmt1(_session.TempHistory.Max())}°C"
            : "Min / TB / Max: —";

        RunClockChart.Push(0, coreClock > 0 ? coreClock : 0);
        RunChartClockNow.Text = coreClock > 0 ? $"{coreClock} MHz" : "—";
        RunChartClockRange.Text = _session.ClockHistory.Count > 0
            ? $"Min: {_session.ClockHistory.Min()} · TB: {_session.ClockHistory.Average():0} · Max: {_session.ClockHistory.Max()} MHz"
            : "Min / TB / Max: —";

        RunPowerChart.Push(0, !double.IsNaN(power) ? power : 0);
        RunChartPowerNow.Text = !double.IsNaN(power) ? $"{Fmt1(power)} W" : "—";
        RunChartPowerRange.Text = _session.PowerHistory.Count > 0
            ? $"Min: {Fmt1(_session.PowerHistory.Min())}W · TB: {Fmt1(_session.PowerHistory.Average())}W · Max: {Fmt1(_session.PowerHistory.Max())}W"
            : "Min / TB / Max: —";

        // 2. Tính toán VRAM allocated MB / GB
        double memTotalGb = adapter is not null ? (adapter.DedicatedMb >= 512 ? adapter.DedicatedMb : Math.Max(adapter.DedicatedMb, adapter.SharedMb)) / 1024.0 : double.NaN;
        // Discrete adapters report dedicated usage, others report shared usage.
        double memUsedGb = stat is not null && adapter is not null
            ? (adapter.IsDiscrete ? stat.DedicatedUsedGb : stat.SharedUsedGb)
            : double.NaN;

        var live = _session.LatestTick;
        if (_session.IsRunning && live is not null)
        {
            // While running, the stress allocation wins when telemetry is missing or below half of
            // it. Example: 6144 MB allocated gives 6 GB; a reported 2.5 GB is under 3 GB, so 6 GB
            // is shown.
            if (double.IsNaN(memUsedGb) || memUsedGb < (live.AllocatedVramMb / 1024.0 * 0.5))
            {
                memUsedGb = live.AllocatedVramMb / 1024.0;
            }
        }

        // The percentage is capped at 100, so 8.5 GB used of 8 GB shows 100.0%.
        string memStr = !double.IsNaN(memUsedGb) && !double.IsNaN(memTotalGb) && memTotalGb > 0
            ? $"{Fmt2(memUsedGb)} GB / {Fmt2(memTotalGb)} GB ({Fmt1(Math.Min(100, memUsedGb * 100.0 / memTotalGb))}%)"
            : "—";

        // Shows RPM and percent when both are known, otherwise whichever one is present, else a
        // dash.
        string fanStr;
        if (fanRpm > 0 && fanPct >= 0)
        {
            fanStr = $"{fanRpm} RPM ({fanPct}%)";
        }
        else if (fanRpm > 0)
        {
            fanStr = $"{fanRpm} RPM";
        }
        else if (fanPct >= 0)
        {
            fanStr = $"{fanPct}%";
        }
        else
        {
            fanStr = "—";
        }

        string powerStr = !double.IsNaN(power) ? $"{Fmt1(power)} W" : "—";
        string limitStr = !double.IsNaN(powerLimit) ? $"{Fmt1(powerLimit)} W" : "—";

        string throttleDisplay;
        Brush? throttleBrush;
        // Order of choice: live throttle reasons, which turn red when they mention "nhiệt", then
        // the first recorded throttle note in amber, then a green "no flags" line for adapters
        // with VendorId 0x10DE, else a dash with no colour.
        if (!string.IsNullOrWhiteSpace(throttleStr))
        {
            throttleDisplay = throttleStr;
            throttleBrush = throttleStr.Contains("nhiệt", StringComparison.OrdinalIgnoreCase)
                ? GpuStressRunSession.BrushRed
                : GpuStressRunSession.BrushAmber;
        }
        else if (!string.IsNullOrWhiteSpace(_session.FirstThrottleNote))
        {
            throttleDisplay = "Đã ghi nhận: " + _session.FirstThrottleNote;
            throttleBrush = GpuStressRunSession.BrushAmber;
        }
        else if (adapter is not null && adapter.VendorId == 0x10DE)
        {
            throttleDisplay = "Không bị giới hạn xung (0 cờ throttle)";
            throttleBrush = GpuStressRunSession.BrushGreen;
        }
        else
        {
            throttleDisplay = "—";
            throttleBrush = null;
        }

        // Row order and count must stay fixed between calls, because UpdateOrBuildMetricsTable
        // matches values to TextBlocks by index and writes key labels only when it rebuilds.
        // Temperature colours: GPU red at 85 °C and amber at 75 °C, so 80 °C is amber; hotspot and
        // VRAM red at 95 °C and amber at 85 °C.
        var rows = new List<(string Key, string Value, Brush? Color)>
        {
            ("Card đang chọn", adapter != null ? $"{adapter.Name} ({adapter.KindLabel})" : "—", null),
            ("Phiên bản Driver", adapter != null ? $"{adapter.DriverVersion} ({adapter.DriverDate})" : "—", null),
            ("Nhiệt độ GPU", !double.IsNaN(tempC) ? $"{Fmt1(tempC)} °C" : "—",
                !double.IsNaN(tempC) ? (tempC >= 85 ? GpuStressRunSession.BrushRed : (tempC >= 75 ? GpuStressRunSession.BrushAmber : GpuStressRunSession.BrushGreen)) : null),
            ("Nhiệt độ Hotspot", !double.IsNaN(hotspot) ? $"{Fmt1(hotspot)} °C" : "—",
                !double.IsNaN(hotspot) ? (hotspot >= 95 ? GpuStressRunSession.BrushRed : (hotspot >= 85 ? GpuStressRunSession.BrushAmber : GpuStressRunSession.BrushGreen)) : null),
            ("Nhiệt độ bộ nhớ VRAM", !double.IsNaN(memTemp) ? $"{Fmt1(memTemp)} °C" : "—",
                !double.IsNaN(memTemp) ? (memTemp >= 95 ? GpuStressRunSession.BrushRed : (memTemp >= 85 ? GpuStressRunSession.BrushAmber : GpuStressRunSession.BrushGreen)) : null),
            ("Tải GPU (%)", !double.IsNaN(usage) ? $"{Fmt1(usage)}%" : "—",
                !double.IsNaN(usage) && usage >= 80 ? GpuStressRunSession.BrushGreen : null),
            ("Tải bộ nhớ VRAM", memStr, GpuStressRunSession.BrushCyan),
            ("Xung nhân (Core Clock)", coreClock > 0 ? $"{coreClock} MHz" : "—", null),
            ("Xung bộ nhớ (Memory Clock)", memClock > 0 ? $"{memClock} MHz" : "—", null),
            ("Công suất tiêu thụ", powerStr, null),
            ("Giới hạn công suất (Power Limit)", limitStr, null),
            ("Tốc độ quạt", fanStr, null),
            ("Lý do giới hạn xung (Throttle)", throttleDisplay, throttleBrush),
            ("Lỗi bit VRAM / Lỗi tính toán", live is not null ? $"{live.VramBitErrors:N0} lỗi VRAM · {live.ComputeErrors:N0} lỗi Compute" : "0 lỗi VRAM · 0 lỗi Compute",
                live is not null && (live.VramBitErrors > 0 || live.ComputeErrors > 0) ? GpuStressRunSession.BrushRed : GpuStressRunSession.BrushGreen),
        };

        UpdateOrBuildMetricsTable("CHỈ SỐ PHẦN CỨNG TRỰC TIẾP (1 GIÂY/LẦN)", rows);
    }

    /// <summary>
    /// Rebuilds the grid only when the row count differs from the cached TextBlocks, including the
    /// first call when the cache is empty. Otherwise it just updates text, alignment and
    /// foreground, setting each one only when it changed, which avoids recreating controls on every
    /// telemetry sample.
    /// </summary>
    private void UpdateOrBuildMetricsTable(string title, IReadOnlyList<(string Key, string Value, Brush? Color)> rows)
    {
        if (_metricValueBlocks.Count != rows.Count)
        {
            _metricValueBlocks.Clear();
            RunLiveMetricsHost.Children.Clear();

            var stack = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(0, 0, 4, 4)
            };

            // FindResource throws if a style key cannot be resolved, so these styles must exist in
            // the window's resource scope.
            var headerStyle = (Style)FindResource("TiConsoleHeader");
            var keyStyle = (Style)FindResource("TiConsoleKey");
            var valStyle = (Style)FindResource("TiConsoleValue");

            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title.ToUpperInvariant(),
                Style = headerStyle
            });

            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.12, GridUnitType.Star), MinWidth = 155 });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 110 });

            for (int r = 0; r < rows.Count; r++)
            {
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

                // Each row gets a bottom border spanning both columns, except the last row, which
                // has a thickness of 0.
                var divider = new System.Windows.Controls.Border
                {
                    BorderThickness = new Thickness(0, 0, 0, r == rows.Count - 1 ? 0 : 1),
                    Padding = new Thickness(0, 2, 0, 2)
                };
                // A resource reference keeps the divider colour following theme changes.
                divider.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
                System.Windows.Controls.Grid.SetRow(divider, r);
                System.Windows.Controls.Grid.SetColumnSpan(divider, 2);
                grid.Children.Add(divider);

                var tb = new System.Windows.Controls.TextBlock
                {
                    Text = rows[r].Key,
                    Style = keyStyle,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 10, 3)
                };

                var vb = new System.Windows.Controls.TextBlock
                {
                    Style = valStyle,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(6, 3, 2, 3)
                };

                System.Windows.Controls.Grid.SetRow(tb, r);
                System.Windows.Controls.Grid.SetColumn(tb, 0);
                System.Windows.Controls.Grid.SetRow(vb, r);
                System.Windows.Controls.Grid.SetColumn(vb, 1);

                grid.Children.Add(tb);
                grid.Children.Add(vb);

                // Stored in row order, which is what lets the update loop below address values by
                // index.
                _metricValueBlocks.Add(vb);
            }

            stack.Children.Add(grid);
            RunLiveMetricsHost.Children.Add(stack);
        }

        for (int i = 0; i < rows.Count; i++)
        {
            var vb = _metricValueBlocks[i];
            var val = rows[i].Value;
            if (!string.Equals(vb.Text, val, StringComparison.Ordinal))
            {
                vb.Text = val;
            }

            // The placeholder values "Chờ chạy" and "Bỏ qua" get centred placement; all other
            // values stay left-aligned.
            bool isCentered = (val == "Chờ chạy" || val == "Bỏ qua");
            var align = isCentered ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            var textAlign = isCentered ? TextAlignment.Right : TextAlignment.Left;

            if (vb.HorizontalAlignment != align)
            {
                vb.HorizontalAlignment = align;
            }
            if (vb.TextAlignment != textAlign)
            {
                vb.TextAlignment = textAlign;
            }

            var brush = rows[i].Color;
            if (brush is not null)
            {
                if (vb.Foreground != brush)
                {
                    vb.Foreground = brush;
                }
            }
            else
            {
                // Rows without a brush clear the local value, so the style or inherited foreground
                // applies again instead of the previous row colour.
                vb.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            }
        }
    }

    private void RunStop_Click(object sender, RoutedEventArgs e) =>
        _session.RequestStop("Người dùng bấm nút Dừng (Esc) tại cửa sổ chạy test.");

    /// <summary>
    /// Toggles between Maximized and Normal; Window_StateChanged then updates the button's label
    /// and icon.
    /// </summary>
    private void RunMaximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Returns early while the named button field is still null, before InitializeComponent has
        // connected it.
        if (RunMaximizeButton is null) return;
        bool isMaximized = WindowState == WindowState.Maximized;
        RunMaximizeButton.Content = isMaximized ? "Thu nhỏ" : "Phóng to";
        RunMaximizeButton.Icon = new SymbolIcon(isMaximized ? SymbolRegular.WindowMultiple24 : SymbolRegular.Maximize24, 14);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is handled only while a run is active; otherwise the key passes through
        // unchanged.
        if (e.Key == Key.Escape && _session.IsRunning)
        {
            e.Handled = true;
            _session.RequestStop("ĐÃ DỪNG NGAY THEO PHÍM ESC CỦA NGƯỜI DÙNG (TẠI CỬA SỔ TEST).");
        }
    }

    /// <summary>
    /// A close during an active run is cancelled, and the session is stopped and awaited. The flag
    /// is then set and Close is called again, so this handler returns early and the window closes.
    /// If no run is active, the close goes ahead at once.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowCloseAfterStop || !_session.IsRunning)
        {
            return;
        }

        e.Cancel = true;

        // Later close attempts during the wait are still cancelled, but they do not wait again.
        if (_closingWaitInProgress)
        {
            return;
        }

        _closingWaitInProgress = true;
        RunStatusLineText.Text = "Đang dừng bài ép tải và lưu báo cáo trước khi đóng cửa sổ...";
        
        await _session.StopAndWaitAsync("Đã dừng bài ép tải do người dùng đóng cửa sổ chạy test.");

        _allowCloseAfterStop = true;
        Close();
    }
}
