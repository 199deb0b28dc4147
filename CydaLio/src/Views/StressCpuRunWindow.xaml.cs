/*
 * Shows a live CPU stress run from a shared session object in its own window. The constructor
 * subscribes to the session's tick and state events. Each tick is moved onto the UI thread and
 * pushed into four charts, status texts, a core matrix and a metrics panel that is rebuilt on
 * every tick. State changes fill in the final conclusion once the session stops running. Closing
 * only hides the window while a run is active, unless ForceClose is called first, which lets the
 * close go through and detaches the event handlers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using CydaLio.Services;
using CydaLio.Core;
using CydaLio.Lang;

namespace CydaLio.Views
{
    public partial class StressCpuRunWindow : FluentWindow
    {
        /// <summary>
        /// Every window gets the same shared session instance, so the session's events keep a
        /// reference to this window until the handlers are removed in OnClosed or ForceClose.
        /// </summary>
        private readonly StressCpuRunSession _session = StressCpuRunSession.Shared;
        /// <summary>
        /// Set only by ForceClose. While it is false, Window_Closing turns a close during a running
        /// session into a hide.
        /// </summary>
        private bool _allowRealClose;
        /// <summary>
        /// The minimum starts at 100 and the maximum at 0, so the first sample sets both. With a
        /// first reading of 42.5, min and max both become 42.5.
        /// </summary>
        private double _minCpuLoad = 100;
        private double _maxCpuLoad;
        /// <summary>
        /// Running sum and count give the average CPU load shown on the chart. The session's own
        /// stats carry no CPU-load average.
        /// </summary>
        private double _sumCpuLoad;
        private int _sampleCountCpu;

        public StressCpuRunWindow()
        {
            InitializeComponent();
            // Each chart gets one series, which UpdateStat addresses as series index 0 through
            // Push(0, ...).
            RunCpuChart.AddSeries(Color.FromRgb(2, 132, 199));
            RunClockChart.AddSeries(Color.FromRgb(16, 185, 129));
            RunTempChart.AddSeries(Color.FromRgb(239, 68, 68));
            RunPowerChart.AddSeries(Color.FromRgb(245, 158, 11));

            _session.LiveTickUpdated += OnSessionTick;
            _session.StateChanged += OnSessionStateChanged;

            // Draws the idle or finished state at once, in case the session already stopped before
            // this window opened.
            UpdateUiFromSession();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marks the key as handled so Escape goes no further once it has asked the session
                // to stop.
                e.Handled = true;
                _session.RequestStop("Người dùng bấm phím Esc");
            }
        }

        private void RunStop_Click(object sender, RoutedEventArgs e)
        {
            _session.RequestStop("Người dùng bấm nút Dừng trên cửa sổ test");
        }

        private void RunMaximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            UpdateMaximizeButtonText();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            UpdateMaximizeButtonText();
        }

        /// <summary>
        /// Called from both the button click and StateChanged, so the label also follows maximize
        /// and restore actions that come from outside the button. The null check covers calls that
        /// arrive before the named element is available.
        /// </summary>
        private void UpdateMaximizeButtonText()
        {
            if (RunMaximizeButton == null)
                return;

            RunMaximizeButton.Content = WindowState == WindowState.Maximized ? "Thu nhỏ" : "Phóng to";
            RunMaximizeButton.Icon = WindowState == WindowState.Maximized ? new SymbolIcon(SymbolRegular.ArrowMinimize24, 14) : new SymbolIcon(SymbolRegular.ArrowMaximize24, 14);
        }

        /// <summary>
        /// The hidden window keeps its handlers attached, so ticks keep updating it in the
        /// background. When the session is not running, or after ForceClose, the close proceeds
        /// normally.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_allowRealClose)
                return;

            if (_session.IsRunning)
            {
                e.Cancel = true;
                Hide();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _session.LiveTickUpdated -= OnSessionTick;
            _session.StateChanged -= OnSessionStateChanged;
        }

        /// <summary>
        /// Sets the flag before calling Close so that Window_Closing lets the close through, even
        /// during a run. The handlers are detached here before Close, and OnClosed detaches them
        /// again.
        /// </summary>
        public void ForceClose()
        {
            _allowRealClose = true;
            _session.LiveTickUpdated -= OnSessionTick;
            _session.StateChanged -= OnSessionStateChanged;
            Close();
        }

        private void OnSessionStateChanged()
        {
            // Session events may be raised off the UI thread. The handler re-queues itself with
            // BeginInvoke, and that queued call passes the CheckAccess test and goes on to update
            // the controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnSessionStateChanged));
                return;
            }
            UpdateUiFromSession();
        }

        private void OnSessionTick(CpuStressStat stat)
        {
            if (!Dispatcher.CheckAccess())
            {
                // The lambda captures this tick's stat, so the queued call renders the same
                // snapshot even if newer ticks arrive in the meantime.
                Dispatcher.BeginInvoke(new Action(() => OnSessionTick(stat)));
                return;
            }
            UpdateStat(stat);
        }

        /// <summary>
        /// Only the stop button follows the running flag. All other work is done only when the
        /// session is not running: it shows the conclusion and status, fills the progress bar, and
        /// draws the last core snapshot with no active core (-1).
        /// </summary>
        private void UpdateUiFromSession()
        {
            if (RunStopButton == null)
                return;

            bool isRunning = _session.IsRunning;
            RunStopButton.IsEnabled = isRunning;

            if (!isRunning)
            {
                if (RunConclusionBadge != null)
                {
                    RunConclusionBadge.Text = "Kết luận: " + _session.Conclusion;
                    // When LatestReport is null the lifted comparison is false, so a missing
                    // report gets the same colour as a clean result.
                    RunConclusionBadge.Foreground = _session.LatestReport?.TotalErrors > 0
                        ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                        : new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }

                if (RunStatusLineText != null)
                {
                    RunStatusLineText.Text = _session.StatusNote;
                }

                if (RunProgressBar != null)
                {
                    RunProgressBar.SetState(100, false);
                }

                if (_session.LatestStat != null && RunCoreMatrix != null)
                {
                    RunCoreMatrix.UpdateData(_session.LatestStat.PerCorePercent, _session.LatestStat.CoreErrorCounts, -1, false);
                }
            }
        }

        private void UpdateStat(CpuStressStat stat)
        {
            // Any of these named elements may be absent before the layout has loaded. In that case
            // the whole tick is skipped rather than drawn in part.
            if (RunProgressBar == null || RunElapsedText == null || RunRemainingText == null ||
                RunStatusLineText == null || RunOpsRateBadge == null || RunConclusionBadge == null ||
                RunCoreMatrix == null)
            {
                return;
            }

            // The total is clamped to at least 1 to avoid dividing by zero. For example, 30
            // seconds elapsed and 90 remaining give a total of 120, a ratio of 0.25 and a bar at
            // 25. With both at 0, the total is 1 and the ratio is 0.
            int total = Math.Max(1, stat.ElapsedSec + stat.RemainingSec);
            double progressRatio = Math.Clamp((double)stat.ElapsedSec / total, 0, 1);

            RunProgressBar.SetState(progressRatio * 100, _session.IsRunning);
            RunElapsedText.Text = $"Thời gian: {SimEngine.Fmt(TimeSpan.FromSeconds(stat.ElapsedSec))} / {SimEngine.Fmt(TimeSpan.FromSeconds(total))}";
            RunRemainingText.Text = $"Còn lại: {SimEngine.Fmt(TimeSpan.FromSeconds(stat.RemainingSec))}";
            RunStatusLineText.Text = _session.StatusNote;
            // Ops per second is shown in millions with one decimal, so 2,500,000 ops/s displays as
            // 2.5.
            RunOpsRateBadge.Text = $"Tốc độ: {stat.OpsPerSec / 1_000_000.0:0.0} MOps/s";

            // The live badge is rewritten on every tick. The final conclusion text from
            // UpdateUiFromSession replaces it only after the session reports that it has stopped.
            if (stat.TotalErrors > 0)
            {
                RunConclusionBadge.Text = $"Phát hiện {stat.TotalErrors} lỗi!";
                RunConclusionBadge.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            }
            else
            {
                RunConclusionBadge.Text = "Kết luận: Ổn định (0 lỗi)";
                RunConclusionBadge.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }

            // Passes the session's running flag along with the active core index, so the matrix
            // can show whether a core is being worked on right now.
            RunCoreMatrix.UpdateData(stat.PerCorePercent, stat.CoreErrorCounts, stat.ActiveCoreIndex, _session.IsRunning);

            if (RunCpuChart != null && RunChartCpuNow != null && RunChartCpuRange != null)
            {
                RunCpuChart.Push(0, stat.CurrentCpuPercent);
                RunChartCpuNow.Text = $"{stat.CurrentCpuPercent:0.0}%";
                // These window-side statistics build up across every tick this window receives and
                // are not cleared here.
                _minCpuLoad = Math.Min(_minCpuLoad, stat.CurrentCpuPercent);
                _maxCpuLoad = Math.Max(_maxCpuLoad, stat.CurrentCpuPercent);
                _sumCpuLoad += stat.CurrentCpuPercent;
                _sampleCountCpu++;
                // The count has just been incremented, so the average is simply the sum divided by
                // the count. For readings of 40 and 60, the average is 50.
                var avgLoad = _sampleCountCpu > 0 ? _sumCpuLoad / _sampleCountCpu : stat.CurrentCpuPercent;
                RunChartCpuRange.Text = $"Min: {_minCpuLoad:0.0}% | TB: {avgLoad:0.0}% | Max: {_maxCpuLoad:0.0}%";
            }

            if (RunClockChart != null && RunChartClockNow != null && RunChartClockRange != null)
            {
                RunClockChart.Push(0, stat.CurrentGhz);
                RunChartClockNow.Text = $"{stat.CurrentGhz:0.00} GHz";
                // Clock min, average and max come ready-made from the stat, unlike the CPU-load
                // figures that are tracked above.
                RunChartClockRange.Text = $"Min: {stat.MinGhz:0.00} GHz | TB: {stat.AvgGhz:0.00} GHz | Max: {stat.MaxGhz:0.00} GHz";
            }

            if (RunTempChart != null && RunChartTempNow != null && RunChartTempRange != null)
            {
                // With no temperature reading, nothing is pushed to the chart, so the chart keeps
                // its earlier points. Only the texts change to the unavailable message.
                if (stat.CurrentTempC.HasValue)
                {
                    RunTempChart.Push(0, stat.CurrentTempC.Value);
                    RunChartTempNow.Text = $"{stat.CurrentTempC.Value:0.0} °C";
                    RunChartTempRange.Text = $"Hiện tại: {stat.CurrentTempC.Value:0.0} °C | Cao nhất: {(stat.MaxTempC.HasValue ? $"{stat.MaxTempC.Value:0.0} °C" : "—")}";
                }
                else
                {
                    RunChartTempNow.Text = "N/A";
                    RunChartTempRange.Text = "Cần quyền Admin (SensorHost) để đo nhiệt độ CPU";
                }
            }

            if (RunPowerChart != null && RunChartPowerNow != null && RunChartPowerRange != null)
            {
                if (stat.CurrentPowerW.HasValue)
                {
                    RunPowerChart.Push(0, stat.CurrentPowerW.Value);
                    RunChartPowerNow.Text = $"{stat.CurrentPowerW.Value:0.0} W";
                    // Each power statistic may be missing on its own, and a missing one is shown
                    // as a dash rather than a number.
                    var min = stat.MinPowerW.HasValue ? $"{stat.MinPowerW.Value:0.0}" : "—";
                    var avg = stat.AvgPowerW.HasValue ? $"{stat.AvgPowerW.Value:0.0}" : "—";
                    var max = stat.MaxPowerW.HasValue ? $"{stat.MaxPowerW.Value:0.0}" : "—";
                    RunChartPowerRange.Text = $"Min: {min} W | TB: {avg} W | Max: {max} W";
                }
                else
                {
                    RunChartPowerNow.Text = "N/A";
                    RunChartPowerRange.Text = "Cần quyền Admin (SensorHost) để đo công suất CPU";
                }
            }

            if (RunThrottlingWarning != null)
            {
                if (stat.IsThrottlingDetected)
                {
                    RunThrottlingWarning.Text = $"CẢNH BÁO GIẢM XUNG ({stat.ThrottlingPercent:0.0}%)";
                    RunThrottlingWarning.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                }
                else
                {
                    RunThrottlingWarning.Text = "Xung nhịp ổn định";
                    RunThrottlingWarning.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                }
            }

            RenderMetricsPanel(stat);

            if (RunCoreStatusSummary != null && RunCoreTableQuickView != null)
            {
                // The quick view has three cases, checked in order. A report with per-core results
                // wins. Otherwise, an active core index of 0 or more means one core is being
                // measured. Otherwise, the all-cores summary is shown.
                if (_session.LatestReport != null && _session.LatestReport.CoreResults.Count > 0)
                {
                    int passed = _session.LatestReport.CoreResults.Count(c => c.Passed);
                    RunCoreStatusSummary.Text = $"{passed} / {_session.LatestReport.CoreResults.Count} nhân hoàn thành bài kiểm tra.";
                    RunCoreTableQuickView.Text = string.Join("  |  ", _session.LatestReport.CoreResults.Select(c =>
                        $"C{c.CoreIndex}: {(c.Passed ? "OK" : $"{c.ErrorCount} LỖI")}"));
                }
                else if (stat.ActiveCoreIndex >= 0)
                {
                    RunCoreStatusSummary.Text = $"Đang đo độc lập nhân Core #{stat.ActiveCoreIndex}...";
                    // ElementAtOrDefault returns 0 when the active index is beyond the error-count
                    // list, so this text cannot throw on a short list.
                    RunCoreTableQuickView.Text = $"Tốc độ đo được: {stat.OpsPerSec / 1_000_000.0:0.0} MOps/s · Lỗi: {stat.CoreErrorCounts.ElementAtOrDefault(stat.ActiveCoreIndex)}";
                }
                else
                {
                    RunCoreStatusSummary.Text = "Đang chạy ép tải đa luồng toàn diện trên tất cả các nhân.";
                    RunCoreTableQuickView.Text = $"Tổng số phép tính: {stat.TotalOperations:N0} · Lỗi tính toán: {stat.TotalErrors}";
                }
            }
        }

        /// <summary>
        /// Clears the host and adds all rows again on every tick, so the panel always matches the
        /// latest stat. It depends on FindResource finding the named brush and styles.
        /// </summary>
        private void RenderMetricsPanel(CpuStressStat stat)
        {
            if (RunLiveMetricsHost == null)
                return;

            RunLiveMetricsHost.Children.Clear();

            AddMetric("Vi xử lý", LiveStats.CpuName);
            AddMetric("Tải CPU tổng", $"{stat.CurrentCpuPercent:0.0}%", new SolidColorBrush(Color.FromRgb(2, 132, 199)));
            AddMetric("Xung nhịp hiện tại", $"{stat.CurrentGhz:0.00} GHz", new SolidColorBrush(Color.FromRgb(16, 185, 129)));
            AddMetric("Xung nhịp trung bình", $"{stat.AvgGhz:0.00} GHz");
            AddMetric("Xung cơ bản", $"{LiveStats.CpuBaseGhz:0.00} GHz");

            string tempDisplay = stat.CurrentTempC.HasValue ? $"{stat.CurrentTempC.Value:0.0} °C (Max: {stat.MaxTempC:0.0} °C)" : "Không đo được";
            // Only a temperature above 85 gets the warning brush. A reading of exactly 85, or no
            // reading at all, uses the default text brush.
            Brush tempBrush = (stat.CurrentTempC.HasValue && stat.CurrentTempC.Value > 85)
                ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                : (Brush)FindResource("TextFillColorPrimaryBrush");
            AddMetric(Strings.T("stress.metric.temp"), tempDisplay, tempBrush);

            string powerDisplay = stat.CurrentPowerW.HasValue
                ? $"{stat.CurrentPowerW.Value:0.0} W (Max: {(stat.MaxPowerW.HasValue ? $"{stat.MaxPowerW.Value:0.0} W" : "—")})"
                : "Không đo được";
            Brush powerBrush = stat.CurrentPowerW.HasValue
                ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
                : (Brush)FindResource("TextFillColorPrimaryBrush");
            AddMetric(Strings.T("stress.metric.power"), powerDisplay, powerBrush);

            AddMetric("Phép tính / giây", $"{stat.OpsPerSec / 1_000_000.0:0.0} MOps/s");
            AddMetric("Tổng phép tính", $"{stat.TotalOperations:N0}");

            Brush errBrush = stat.TotalErrors > 0
                ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                : new SolidColorBrush(Color.FromRgb(16, 185, 129));
            AddMetric("Lỗi tính toán",
                $"{stat.TotalErrors} lỗi {(stat.TotalErrors == 0 ? "(Tốt)" : "(NGUY CƠ!)")}", errBrush);

            Brush throttleBrush = stat.IsThrottlingDetected
                ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                : new SolidColorBrush(Color.FromRgb(16, 185, 129));
            string throttleText = stat.IsThrottlingDetected
                ? $"CÓ GIẢM XUNG ({stat.ThrottlingPercent:0.0}%)"
                : "Ổn định (Không giảm xung)";
            AddMetric(Strings.T("stress.metric.hardwareThrottle"), throttleText, throttleBrush);
        }

        /// <summary>
        /// A null brush means the value uses the theme's default text brush in normal weight. Any
        /// brush that is passed in also makes the value bold, which is how the coloured metrics
        /// stand out.
        /// </summary>
        private void AddMetric(string key, string val, Brush? valBrush = null)
        {
            // The fixed label width of 145 lines up the values of all rows into one column.
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = key + ":",
                Width = 145,
                Style = (Style)FindResource("TiConsoleKey"),
                Margin = new Thickness(0, 0, 8, 0)
            });
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = val,
                Style = (Style)FindResource("TiConsoleValue"),
                Foreground = valBrush ?? (Brush)FindResource("TextFillColorPrimaryBrush"),
                FontWeight = valBrush != null ? FontWeights.Bold : FontWeights.Normal
            });
            RunLiveMetricsHost.Children.Add(row);
        }
    }
}
