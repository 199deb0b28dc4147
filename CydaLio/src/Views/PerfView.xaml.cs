/*
 * Hosts a page for running CPU, RAM and GPU stability stress sessions: it checks the user's
 * settings, builds a segment plan, runs it, and shows live charts and per-segment results. Loaded
 * calls Start, which creates the samplers, lists GPU adapters, takes a first reading, builds the
 * plan and starts a one-second timer; Unloaded calls Stop, which cancels any run and disposes the
 * samplers. Each timer tick samples hardware into a lock-guarded set of cached values, and both
 * the charts and the runner read from that cache. Start_Click re-validates and hands
 * _currentConfig to ExecuteSessionAsync, which moves runner progress onto the dispatcher and ends
 * by drawing a results table with per-segment rerun buttons. The last report is kept for copying
 * and for export as text and CSV.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Services;
using CydaLio.Views.Dashboard;
using Wpf.Ui.Controls;

namespace CydaLio.Views
{
    public partial class PerfView : System.Windows.Controls.UserControl, IKeepOnThemeChange
    {
        /// <summary>
        /// Sets _isInitializing around InitializeComponent because the XAML's default values can
        /// raise TextChanged and Checked while the view is built; the input handlers return early
        /// while the flag is set.
        /// </summary>
        public PerfView()
        {
            _isInitializing = true;
            InitializeComponent();

            // Khởi tạo các đồ thị SparkChart với màu tương ứng
            CpuChart.AddSeries(System.Windows.Media.Color.FromRgb(2, 132, 199));   // Sky Blue
            // Each chart gets a single series at index 0, and PushChartsAndLiveCards writes every
            // reading to that index.
            RamChart.AddSeries(System.Windows.Media.Color.FromRgb(124, 58, 237));  // Violet
            GpuChart.AddSeries(System.Windows.Media.Color.FromRgb(5, 150, 105));   // Emerald

            // The tick handler is attached once here, and Start and Stop only start and stop the
            // timer, so repeated Loaded and Unloaded events never add a second handler.
            _idleTimer.Tick += (_, _) => OnIdleTimerTick();

            // Tự động bắt đầu khi tải view (Chỉ nạp phần cứng và preview, KHÔNG tự chạy load)
            Loaded += (_, _) => Start();
            // Máy chỉ tự động dừng khi rời trang
            Unloaded += (_, _) => Stop();

            // Even after this, the input handlers still wait for IsLoaded before they rebuild the
            // preview.
            _isInitializing = false;
        }

        /// <summary>
        /// Returns _isRunning through IKeepOnThemeChange. It is true only from the point where
        /// ExecuteSessionAsync sets the flag until its finally block clears it.
        /// </summary>
        public bool KeepOnThemeChange => _isRunning;

        /// <summary>
        /// DispatcherTimer ticks on the UI thread every second. It drives sampling and chart
        /// updates both while idle and during a run.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// Rolling session log. AppendLog caps it at 250 lines, ExecuteSessionAsync clears it when
        /// a session begins, and ExportReport_Click writes it into the .txt file.
        /// </summary>
        private readonly List<string> _logLines = new();
        /// <summary>
        /// Guards every _latest* field. SampleHardwareTelemetry writes them all under one lock and
        /// ReadCachedTelemetry, which is also handed to the runner as a delegate, reads them under
        /// the same lock, so a reader never sees a mix of old and new values.
        /// </summary>
        private readonly object _telemetryLock = new();

        /// <summary>
        /// True between Start and Stop. It makes a second Start do nothing, and it makes late timer
        /// ticks and queued progress updates do nothing after the page is left.
        /// </summary>
        private bool _active;
        /// <summary>
        /// True for the length of ExecuteSessionAsync. It blocks a second session, rerolling the
        /// plan, and Esc handling while idle.
        /// </summary>
        private bool _isRunning;
        private bool _isInitializing = true;
        /// <summary>
        /// Created lazily in Start and disposed and set to null in Stop. SampleHardwareTelemetry
        /// skips its work while either sampler is null.
        /// </summary>
        private CydaLio.Core.LiveStats? _live;
        private GpuTelemetryReader? _gpuReader;
        /// <summary>
        /// Filled once per view lifetime, on the first Start. It stays empty if listing adapters
        /// fails.
        /// </summary>
        private List<GpuAdapterInfo> _adapters = new();
        /// <summary>
        /// Non-null only while a session runs. RequestStopActiveRun cancels it and the session's
        /// finally block disposes it.
        /// </summary>
        private CancellationTokenSource? _runCts;

        /// <summary>
        /// Set only during a session. Each chart push reads CurrentRamHeldGb from it.
        /// </summary>
        private PerfStabilityRunner? _activeRunner;
        /// <summary>
        /// Survives across sessions. While it is non-null, the preview stops repainting the results
        /// table, and the copy and export actions use it.
        /// </summary>
        private PerfStabilityReport? _lastReport;
        /// <summary>
        /// Rebuilt by each successful validation. Start_Click runs exactly this object.
        /// </summary>
        private PerfStabilityConfig _currentConfig = new();
        /// <summary>
        /// Plan template holding segment kinds, groups and seconds. It is kept across edits to the
        /// percentages and is replaced only on mode or duration changes, a reroll, or when it is
        /// empty. _currentConfig always receives copies of it.
        /// </summary>
        private List<PerfSegmentResult> _plannedSegments = new();

        /// <summary>
        /// Telemetry cache. A null temperature or power value means there was no valid reading, and
        /// the UI shows N/A for it.
        /// </summary>
        private double _latestCpuPct;
        private double _latestCpuGhz;
        private double? _latestCpuTemp;
        private double _latestRamPct;
        private double _latestRamUsedGb;
        private double _latestRamTotalGb;
        private double _latestRamAvailGb;
        private double _latestGpuPct;
        private double? _latestGpuTemp;
        private double _latestGpuVramUsedGb;
        private double _latestGpuVramTotalGb;
        private int _latestGpuClockMhz;
        private string _latestGpuShortName = "GPU";
        private double? _latestTotalPowerW;
        private string _latestPowerSourceLabel = "";
        private bool _latestPowerIsEstimated;

        /// <summary>
        /// Order matters here: the samplers and adapters must exist before the first sample, and
        /// that sample must land in the cache before the preview, because the preview's snapshot
        /// reads only from the cache.
        /// </summary>
        public void Start()
        {
            // Start can run more than once, since Loaded may fire again; the flag makes a second
            // call do nothing until Stop resets it.
            if (_active) return;
            _active = true;

            // ??= creates the samplers on first use and recreates them after Stop has set them to
            // null.
            _live ??= new CydaLio.Core.LiveStats();
            _gpuReader ??= new GpuTelemetryReader();

            // Adapters are listed only once, because Stop does not clear the list.
            if (_adapters.Count == 0) DetectGpuAdapters();
            SensorHost.Keep();
            SampleHardwareTelemetry();
            UpdateHardwareHeaderText();
            UpdateBatteryBanner();

            // The first visit generates a plan. Later visits keep the same plan and only rebuild
            // the config and the preview.
            if (_plannedSegments.Count == 0) RegenerateRandomSegments();
            else ValidateAndRefreshPreview(regenerateSegments: false);

            _idleTimer.Start();
        }

        /// <summary>
        /// The timer stops first so that no tick samples through readers about to be disposed. The
        /// active run is then cancelled, and the samplers are released last.
        /// </summary>
        public void Stop()
        {
            _active = false;
            _idleTimer.Stop();
            // Does nothing when no session is running.
            RequestStopActiveRun("Đã rời trang Hiệu năng — tự động ngắt tải và giải phóng tài nguyên.");
            SensorHost.Stop();

            // Both samplers are set to null so the next Start recreates them, and the null check
            // in SampleHardwareTelemetry turns any late call into a no-op.
            _gpuReader?.Dispose();
            _gpuReader = null;
            _live?.Dispose();
            _live = null;
        }

        private void DetectGpuAdapters()
        {
            // If listing fails, the error goes to the crash log and the list is set to empty. GPU
            // code then falls back to the name "GPU", zero usage and no temperature.
            try { _adapters = BenchD3D.ListAdapters(); }
            catch (Exception ex) { CrashLog.Write(ex, "Liệt kê card đồ họa DXGI (PerfView)"); _adapters = new(); }
        }

        private void UpdateHardwareHeaderText()
        {
            if (SysHardwareSummaryText == null) return;

            // Uses Item1 as the core count; a value of zero or less falls back to the thread
            // count.
            var topo = CpuTopology.Read();
            int threads = Math.Max(1, Environment.ProcessorCount);
            int cores = topo.Item1 > 0 ? topo.Item1 : threads;

            BenchSystem.ReadMemory(out ulong total, out ulong avail, out _);
            // Converts bytes to GiB; for example, 17179869184 bytes becomes 16.0.
            double ramTotalGb = total / (1024.0 * 1024 * 1024);
            double ramAvailGb = avail / (1024.0 * 1024 * 1024);

            // Picks the first discrete adapter, or else the first adapter of any kind.
            // SampleHardwareTelemetry uses the same rule, so the header and the GPU chart describe
            // the same card.
            var dGpu = _adapters.FirstOrDefault(a => a.IsDiscrete) ?? _adapters.FirstOrDefault();
            string gpuName = dGpu != null ? $"{dGpu.Name} ({dGpu.KindLabel})" : "Không phát hiện GPU DXGI";

            SysHardwareSummaryText.Text = $"CPU: {LiveStats.CpuName} ({cores} nhân / {threads} luồng)  ·  " +
                                          $"RAM: {ramTotalGb:0.0} GB (Trống {ramAvailGb:0.0} GB)  ·  " +
                                          $"GPU: {gpuName}";
        }

        // ================================================================
        // XỬ LÝ PHÍM ESC & SỰ KIỆN NHẬP LIỆU TRỰC TIẾP (REAL-TIME UI LOGIC)
        // ================================================================
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Esc is only handled while a session runs. When idle, the key passes on to other
            // handlers.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (_isRunning)
                {
                    // Marking the tunnelling event as handled keeps the Esc press from reaching
                    // the KeyDown handlers that follow.
                    e.Handled = true;
                    RequestStopActiveRun("Người dùng nhấn phím Esc để dừng.");
                }
            }
        }

        private void NumericBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that is not made only of digits, so minus signs and decimal
            // separators can't be typed. ValidateAndRefreshPreview still range-checks whatever
            // text ends up in the box.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        /// <summary>
        /// A mode change always builds a new plan, because the mode is passed to
        /// GenerateRandomSegments.
        /// </summary>
        private void ModeRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || !IsLoaded) return;
            RegenerateRandomSegments();
        }

        /// <summary>
        /// Duration or rest edits build a new plan. Of the two, only the duration is passed to
        /// GenerateRandomSegments.
        /// </summary>
        private void DurationOrRest_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || !IsLoaded) return;
            ValidateAndRefreshPreview(regenerateSegments: true);
        }

        /// <summary>
        /// Percentage edits keep the current plan, so the segment order does not reshuffle while
        /// the user types.
        /// </summary>
        private void ConfigInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing || !IsLoaded) return;
            ValidateAndRefreshPreview(regenerateSegments: false);
        }

        private void RerollOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The reroll button is also disabled while running; this check covers calls that
            // arrive anyway.
            if (_isRunning) return;
            RegenerateRandomSegments();
        }

        private PerfRunMode GetSelectedMode()
        {
            // Falls back to MixedRandom when no lock option is checked, including when the radio
            // controls are null.
            if (RadioModeLockSingle?.IsChecked == true) return PerfRunMode.LockSingle1Of3;
            if (RadioModeLockTwo?.IsChecked == true) return PerfRunMode.LockCombo2Of3;
            if (RadioModeLockThree?.IsChecked == true) return PerfRunMode.LockFull3Of3;
            return PerfRunMode.MixedRandom;
        }

        private void RegenerateRandomSegments()
        {
            ValidateAndRefreshPreview(regenerateSegments: true);
        }

        /// <summary>
        /// Checks all five inputs, updates each error label and hint, and sets BtnStart. On success
        /// it rebuilds _currentConfig and the preview and returns true; on failure it returns false
        /// and leaves the plan and config as they were.
        /// </summary>
        private bool ValidateAndRefreshPreview(bool regenerateSegments)
        {
            // Input handlers can fire before the named elements exist, so every control that is
            // used is checked for null before anything else runs.
            if (_isInitializing || !IsLoaded) return false;
            if (TxtDurationMin == null || TxtRestSeconds == null || TxtCpuPercent == null || TxtRamPercent == null || TxtGpuPercent == null) return false;
            if (TxtDurationError == null || TxtRestError == null || TxtCpuPercentError == null || TxtRamPercentError == null || TxtGpuPercentError == null) return false;
            if (TxtRamHighWarn == null || BtnStart == null || TxtAllocationPreview == null) return false;

            // Every field is checked even after the first failure, so all of the error labels
            // update in a single pass.
            bool isValid = true;
            var selectedMode = GetSelectedMode();

            // Validate Thời lượng (1 - 1440 phút)
            if (!int.TryParse(TxtDurationMin.Text.Trim(), out int durationMin) || durationMin < 1 || durationMin > 1440)
            {
                TxtDurationError.Visibility = Visibility.Visible;
                isValid = false;
                durationMin = 3; // Dùng tạm giá trị mặc định để preview
            }
            else TxtDurationError.Visibility = Visibility.Collapsed;

            // Validate Nghỉ (0 - 60s)
            if (!int.TryParse(TxtRestSeconds.Text.Trim(), out int restSeconds) || restSeconds < 0 || restSeconds > 60)
            {
                TxtRestError.Visibility = Visibility.Visible;
                isValid = false;
                restSeconds = 3; // Dùng tạm giá trị mặc định để preview
            }
            else TxtRestError.Visibility = Visibility.Collapsed;

            int systemThreads = Math.Max(1, Environment.ProcessorCount);

            // Validate CPU % (10 - 100 %)
            if (!int.TryParse(TxtCpuPercent.Text.Trim(), out int cpuPct) || cpuPct < 10 || cpuPct > 100)
            {
                TxtCpuPercentError.Visibility = Visibility.Visible;
                isValid = false;
                cpuPct = 50;
            }
            else
            {
                TxtCpuPercentError.Visibility = Visibility.Collapsed;
                // Shows how many threads the chosen percentage gives. Math.Round uses banker's
                // rounding and the result is clamped to 1..systemThreads; for example, 16 threads
                // at 50% gives 8/16, and 4 threads at 10% gives round(0.4)=0, which is raised to
                // 1.
                int expectedThreads = Math.Clamp((int)Math.Round(systemThreads * (cpuPct / 100.0)), 1, systemThreads);
                if (LblCpuThreadsHint != null)
                    LblCpuThreadsHint.Text = $"% ({expectedThreads}/{systemThreads} luồng)";
            }

            // Validate RAM % (10 - 95 %)
            BenchSystem.ReadMemory(out _, out ulong availBytes, out _);
            // Reads free memory fresh on every validation. While idle, the timer later refreshes
            // the same hint from the cached available memory.
            double ramAvailGb = availBytes / (1024.0 * 1024 * 1024);

            // RAM is capped at 95%, while CPU and GPU allow up to 100%.
            if (!int.TryParse(TxtRamPercent.Text.Trim(), out int ramPct) || ramPct < 10 || ramPct > 95)
            {
                TxtRamPercentError.Visibility = Visibility.Visible;
                TxtRamHighWarn.Visibility = Visibility.Collapsed;
                isValid = false;
                ramPct = 50;
            }
            else
            {
                TxtRamPercentError.Visibility = Visibility.Collapsed;
                // Values from 81 to 95 are still valid; the warning label is only advice.
                TxtRamHighWarn.Visibility = ramPct > 80 ? Visibility.Visible : Visibility.Collapsed;

                if (LblRamGbHint != null)
                {
                    // Worked out from free RAM, not total RAM. Example: 16 GB free at 50% gives
                    // about 8.0 GB. The 0.1 floor keeps the hint from showing 0.0.
                    double targetGb = Math.Max(0.1, ramAvailGb * (ramPct / 100.0));
                    LblRamGbHint.Text = $"% (~{targetGb:0.0} GB trống)";
                }
            }

            // Validate GPU % (10 - 100 %)
            if (!int.TryParse(TxtGpuPercent.Text.Trim(), out int gpuPct) || gpuPct < 10 || gpuPct > 100)
            {
                TxtGpuPercentError.Visibility = Visibility.Visible;
                isValid = false;
                gpuPct = 50;
            }
            else TxtGpuPercentError.Visibility = Visibility.Collapsed;

            // Kích hoạt nút Bắt đầu nếu tất cả hợp lệ
            BtnStart.IsEnabled = (isValid && !_isRunning);

            // On invalid input the preview text is replaced and the method returns before the
            // plan, the config or the visual is touched.
            if (!isValid)
            {
                TxtAllocationPreview.Text = "Vui lòng kiểm tra và nhập đúng các thông số hợp lệ phía trên để bắt đầu.";
                return false;
            }

            // Khởi tạo hoặc tái tạo bản sơ đồ các đoạn
            if (regenerateSegments || _plannedSegments.Count == 0)
            {
                // Also regenerates when no plan exists yet, so a percentage edit never leaves the
                // preview with zero segments.
                _plannedSegments = PerfStabilityRunner.GenerateRandomSegments(selectedMode, durationMin);
            }

            // The config gets new PerfSegmentResult objects with copied group lists, all reset to
            // Queued. State changes on these segments during a run therefore do not reach the
            // _plannedSegments template.
            _currentConfig = new PerfStabilityConfig
            {
                Mode = selectedMode,
                Segments = _plannedSegments.Select(s => new PerfSegmentResult
                {
                    SegmentIndex = s.SegmentIndex,
                    Kind = s.Kind,
                    Groups = s.Groups.ToList(),
                    PlannedSeconds = s.PlannedSeconds,
                    State = PerfModuleState.Queued,
                    StatusNote = "Sẵn sàng (Chờ bấm Bắt đầu)"
                }).ToList(),
                TotalDurationMinutes = durationMin,
                RestSeconds = restSeconds,
                CpuPercent = cpuPct,
                RamPercent = ramPct,
                GpuPercent = gpuPct
            };

            var planLines = new List<string>();
            foreach (var seg in _currentConfig.Segments)
            {
                planLines.Add($"  • Đoạn #{seg.SegmentIndex} [{seg.Kind.Label()} · {seg.PlannedSeconds}s]: {seg.GetConcurrentGroupsText(_currentConfig)}");
            }

            // Rest is mentioned only when there is more than one segment and the rest is above
            // zero. A single segment or 0 s of rest gives the continuous-run text.
            string restSummary = _currentConfig.Segments.Count > 1 && _currentConfig.RestSeconds > 0
                ? $"Nghỉ giữa các đoạn {_currentConfig.RestSeconds}s (Tổng thời gian gồm nghỉ: {_currentConfig.GetTotalSessionSecondsWithRest()}s)."
                : "Chạy nối tiếp liên tục (nghỉ 0s giữa các đoạn).";

            TxtAllocationPreview.Text =
                $"• Chế độ: {_currentConfig.GetModeDisplayName()} — Chia {durationMin} phút ({durationMin * 60}s) thành {_currentConfig.Segments.Count} đoạn:\n" +
                string.Join("\n", planLines) + "\n" +
                "• Nguyên tắc: Các nhóm trong mỗi đoạn chạy ĐỒNG THỜI cùng lúc · " + restSummary;

            // The visual is updated only while idle, so a running session's live display is not
            // overwritten. The planned rows are drawn only until a report exists; after that, the
            // last report's table stays on screen.
            if (!_isRunning && StabilityVisual != null)
            {
                StabilityVisual.UpdatePreviewConfig(_currentConfig, BuildCurrentIdleSnapshot());
                if (_lastReport == null) RenderSegmentResultsTable(_currentConfig.Segments, _currentConfig, false);
            }

            return true;
        }

        private void OnIdleTimerTick()
        {
            // A tick queued before Stop can still arrive, so it does nothing once the page is
            // inactive.
            if (!_active) return;

            SampleHardwareTelemetry();
            UpdateBatteryBanner();
            PushChartsAndLiveCards();

            if (!_isRunning)
            {
                // While idle, recomputes the RAM hint from the cached free memory so it follows
                // memory changes. It uses the same formula as validation and only runs when the
                // box holds a valid 10 to 95 value.
                if (TxtRamPercent != null && int.TryParse(TxtRamPercent.Text.Trim(), out int ramPct) && ramPct >= 10 && ramPct <= 95)
                {
                    if (LblRamGbHint != null)
                    {
                        double targetGb = Math.Max(0.1, _latestRamAvailGb * (ramPct / 100.0));
                        LblRamGbHint.Text = $"% (~{targetGb:0.0} GB trống)";
                    }
                }
                // During a run, OnProgressTick updates the visual instead, so this idle refresh is
                // skipped.
                StabilityVisual?.UpdatePreviewConfig(_currentConfig, BuildCurrentIdleSnapshot());
            }
        }

        private void SampleHardwareTelemetry()
        {
            // Returns without touching the cache when either sampler is null, before Start or
            // after Stop. If _live.Sample throws, the cache also keeps its previous values.
            if (_live == null || _gpuReader == null) return;

            try { _live.Sample(); }
            catch (Exception ex) { CrashLog.Write(ex, "Sample LiveStats (PerfView)"); return; }

            var snap = SensorHost.ReadSnapshot();

            double cpuPct = Math.Clamp(_live.CpuPercent, 0, 100);
            // Falls back to the base clock when the current clock reading is NaN.
            double cpuGhz = double.IsNaN(_live.CpuGhzNow) ? LiveStats.CpuBaseGhz : _live.CpuGhzNow;
            // Prefers the sensor snapshot's CPU temperature and falls back to LiveStats. A NaN or
            // non-positive value becomes null.
            double? tempC = (snap != null ? SensorHost.CpuTemperature(snap) : null) ?? _live.CpuTempC;
            if (double.IsNaN(tempC ?? double.NaN) || tempC <= 0) tempC = null;

            BenchSystem.ReadMemory(out ulong totalBytes, out ulong availBytes, out _);
            // Total memory falls back to _live.RamTotalGb when ReadMemory returns 0. Used memory
            // is total minus available, floored at 0.
            double ramTotal = totalBytes > 0 ? totalBytes / (1024.0 * 1024 * 1024) : _live.RamTotalGb;
            double ramAvail = availBytes / (1024.0 * 1024 * 1024);
            double ramUsed = Math.Max(0, ramTotal - ramAvail);
            // The percentage comes from LiveStats and is not derived from the byte counts above.
            double ramPct = Math.Clamp(_live.RamPercent, 0, 100);

            var gpuStats = _gpuReader.Sample(_adapters);
            var primaryGpu = _adapters.FirstOrDefault(a => a.IsDiscrete) ?? _adapters.FirstOrDefault();
            // stat holds the primary adapter's entry by LuidKey. It is null when there is no
            // primary adapter or the sample has no entry for it.
            var stat = (primaryGpu != null && gpuStats.TryGetValue(primaryGpu.LuidKey, out var s)) ? s : null;

            // GPU usage is the highest valid value across all adapters, not the primary adapter's
            // own value. For example, integrated at 30% and discrete at 5% gives 30; if every
            // value is NaN, the result is 0.
            double gpuPct = gpuStats.Values.Select(v => v.UsagePercent).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max();
            gpuPct = Math.Clamp(gpuPct, 0, 100);

            double gpuTemp = stat?.TempC ?? double.NaN;
            // When the primary adapter has no temperature, uses the highest valid temperature of
            // any adapter. If none is valid the result stays NaN, and the next line turns it into
            // null.
            if (double.IsNaN(gpuTemp)) gpuTemp = gpuStats.Values.Select(v => v.TempC).Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Max();
            double? tempGpu = (double.IsNaN(gpuTemp) || gpuTemp <= 0) ? null : gpuTemp;

            double vramUsed = 0, vramTotal = 0;
            int gpuClockMhz = stat?.CoreClockMhz ?? 0;
            string gpuShort = primaryGpu != null ? GpuStressSession.ShortenGpuName(primaryGpu.Name) : "GPU";
            if (primaryGpu != null && stat != null)
            {
                // Discrete cards report dedicated memory used and integrated ones report shared
                // memory used. The total uses DedicatedMb when it is positive and otherwise
                // SharedMb, divided by 1024; for example, 8192 MB becomes 8.0 GB.
                vramUsed = primaryGpu.IsDiscrete ? stat.DedicatedUsedGb : stat.SharedUsedGb;
                vramTotal = (primaryGpu.DedicatedMb > 0 ? primaryGpu.DedicatedMb : primaryGpu.SharedMb) / 1024.0;
            }

            // GPU power is passed on only when it is positive; otherwise null goes to
            // ReadTotalSystemPowerWatts.
            double? gpuPowerW = stat?.PowerW > 0 ? stat.PowerW : null;
            var (totalPowerW, sourceLabel, isEstimated) = BenchSystem.ReadTotalSystemPowerWatts(snap, gpuPowerW);

            // All readings are published in one locked block, so ReadCachedTelemetry always
            // returns a consistent set from a single sample.
            lock (_telemetryLock)
            {
                _latestCpuPct = cpuPct;
                _latestCpuGhz = cpuGhz;
                _latestCpuTemp = tempC;
                _latestRamPct = ramPct;
                _latestRamUsedGb = ramUsed;
                _latestRamTotalGb = ramTotal;
                _latestRamAvailGb = ramAvail;
                _latestGpuPct = gpuPct;
                _latestGpuTemp = tempGpu;
                _latestGpuVramUsedGb = vramUsed;
                _latestGpuVramTotalGb = vramTotal;
                _latestGpuClockMhz = gpuClockMhz;
                _latestGpuShortName = gpuShort;
                _latestTotalPowerW = totalPowerW;
                _latestPowerSourceLabel = sourceLabel;
                _latestPowerIsEstimated = isEstimated;
            }
        }

        /// <summary>
        /// Returns a copy of the whole cache under the lock. ExecuteSessionAsync also passes this
        /// method to RunAsync as its telemetry source.
        /// </summary>
        private (double CpuPct, double CpuGhz, double? CpuTemp, double RamPct, double RamUsedGb, double RamTotalGb, double RamAvailGb, double GpuPct, double? GpuTemp, double GpuVramUsedGb, double GpuVramTotalGb, int GpuClockMhz, string GpuName, double? TotalPowerW, string PowerSource, bool PowerIsEstimated) ReadCachedTelemetry()
        {
            lock (_telemetryLock)
            {
                return (_latestCpuPct, _latestCpuGhz, _latestCpuTemp, _latestRamPct, _latestRamUsedGb, _latestRamTotalGb, _latestRamAvailGb,
                        _latestGpuPct, _latestGpuTemp, _latestGpuVramUsedGb, _latestGpuVramTotalGb, _latestGpuClockMhz, _latestGpuShortName,
                        _latestTotalPowerW, _latestPowerSourceLabel, _latestPowerIsEstimated);
            }
        }

        /// <summary>
        /// Builds the snapshot shown while no session runs: targets come from _currentConfig,
        /// readings come from the cache, and held RAM is 0. Average and maximum power come from the
        /// last report when there is one, and otherwise repeat the current reading.
        /// </summary>
        private PerfLiveSnapshot BuildCurrentIdleSnapshot()
        {
            var (cpu, ghz, ctemp, ram, rUsed, rTotal, rAvail, gpu, gtemp, gvUsed, gvTotal, gmhz, gName, tPw, tLabel, tEst) = ReadCachedTelemetry();

            return new PerfLiveSnapshot
            {
                IsRunning = false,
                IsResting = false,
                StageHeadline = "CHẾ ĐỘ CHẠY: " + _currentConfig.GetModeDisplayName().ToUpperInvariant(),
                StageSubline = _currentConfig.GetSegmentsFlowSummaryText(),
                CpuTargetPct = _currentConfig.CpuPercent,
                RamTargetPct = _currentConfig.RamPercent,
                GpuTargetPct = _currentConfig.GpuPercent,
                CpuActualPct = cpu,
                CpuGhz = ghz,
                CpuTempC = ctemp,
                CpuActiveThreads = _currentConfig.GetCpuActiveThreads(),
                RamActualPct = ram,
                RamUsedGb = rUsed,
                RamTotalGb = rTotal,
                RamAvailGb = rAvail,
                RamHeldGb = 0,
                GpuActualPct = gpu,
                GpuTempC = gtemp,
                GpuVramUsedGb = gvUsed,
                GpuVramTotalGb = gvTotal,
                GpuCoreClockMhz = gmhz,
                GpuShortName = gName,
                TotalPowerWattsNow = tPw,
                TotalPowerWattsAvg = _lastReport?.AvgTotalPowerW ?? tPw,
                TotalPowerWattsMax = _lastReport?.MaxTotalPowerW ?? tPw,
                TotalPowerSourceLabel = tLabel,
                TotalPowerIsEstimated = tEst
            };
        }

        private void UpdateBatteryBanner()
        {
            if (BatteryWarningBorder == null || BatteryWarningText == null) return;

            // The text is updated only when on battery; off battery, the banner is simply
            // collapsed.
            bool onBattery = BenchRamStress.IsRunningOnBattery(out string note);
            BatteryWarningBorder.Visibility = onBattery ? Visibility.Visible : Visibility.Collapsed;

            if (onBattery)
            {
                string notePart = !string.IsNullOrWhiteSpace(note) ? " (" + note + ")" : "";
                BatteryWarningText.Text = "CẢNH BÁO: Máy đang chạy bằng nguồn PIN" + notePart + ". Hãy cắm sạc AC để giữ ổn định nguồn điện và xung nhịp khi chạy tải.";
            }
        }

        private void UpdateTotalPowerBanner(double? nowW, double? avgW, double? maxW, string sourceLabel)
        {
            if (TotalPowerPanel == null || TxtTotalPowerMetrics == null || TxtTotalPowerSource == null) return;

            // The panel is hidden when all three values are null. A missing average or maximum
            // shows the current value instead; for example, now 45.2 with no average shows "Trung
            // bình: 45.2 W".
            if (!nowW.HasValue && !avgW.HasValue && !maxW.HasValue)
            {
                TotalPowerPanel.Visibility = Visibility.Collapsed;
                return;
            }

            TotalPowerPanel.Visibility = Visibility.Visible;
            string nowStr = nowW.HasValue ? $"{nowW.Value:0.0} W" : "— W";
            string avgStr = avgW.HasValue ? $"{avgW.Value:0.0} W" : nowStr;
            string maxStr = maxW.HasValue ? $"{maxW.Value:0.0} W" : nowStr;
            TxtTotalPowerMetrics.Text = $"Hiện tại: {nowStr}   |   Trung bình: {avgStr}   |   Cao nhất: {maxStr}";
            TxtTotalPowerSource.Text = "Nguồn đo: " + sourceLabel;
        }

        /// <summary>
        /// Runs on every tick, idle or running, and pushes one cached reading into each chart and
        /// its labels.
        /// </summary>
        private void PushChartsAndLiveCards()
        {
            var (cpu, ghz, ctemp, ram, rUsed, rTotal, rAvail, gpu, gtemp, gvUsed, gvTotal, gmhz, gName, tPw, tLabel, _) = ReadCachedTelemetry();

            // The RAM held by the active runner is shown only during a session; when idle it is 0.
            double heldRam = _activeRunner?.CurrentRamHeldGb ?? 0.0;

            // When idle, the power banner uses the current reading plus the last report's average
            // and maximum. During a run, OnProgressTick fills it from the runner's snapshot
            // instead.
            if (!_isRunning)
                UpdateTotalPowerBanner(tPw, _lastReport?.AvgTotalPowerW, _lastReport?.MaxTotalPowerW, tLabel);

            CpuChart?.Push(0, cpu);
            if (ChartCpuNowText != null) ChartCpuNowText.Text = $"{cpu:0.0}%";
            if (ChartCpuMetaText != null)
            {
                string tempStr = ctemp.HasValue ? $"{ctemp.Value:0.0} °C" : "N/A";
                ChartCpuMetaText.Text = $"Xung: {ghz:0.00} GHz · Nhiệt: {tempStr}";
            }

            RamChart?.Push(0, ram);
            if (ChartRamNowText != null) ChartRamNowText.Text = $"{ram:0.0}%";
            if (ChartRamMetaText != null)
            {
                // The held amount is appended only when it is above 0.01 GB.
                string holdStr = heldRam > 0.01 ? $" · Bài test giữ: {heldRam:0.00} GB" : "";
                ChartRamMetaText.Text = $"Đang dùng: {rUsed:0.0} / {rTotal:0.0} GB{holdStr}";
            }

            GpuChart?.Push(0, gpu);
            if (ChartGpuNowText != null) ChartGpuNowText.Text = $"{gpu:0.0}%";
            if (ChartGpuMetaText != null)
            {
                string tempStr = gtemp.HasValue ? $"{gtemp.Value:0.0} °C" : "N/A";
                // VRAM is shown only with a known total and a used value that is not NaN;
                // otherwise a dash is shown.
                string vramStr = gvTotal > 0 && !double.IsNaN(gvUsed) ? $"{gvUsed:0.0}/{gvTotal:0.#} GB" : "—";
                ChartGpuMetaText.Text = $"{gName} · Nhiệt: {tempStr} · VRAM: {vramStr}";
            }
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning) return;

            // Re-validates without regenerating, so the run uses exactly the plan that was
            // previewed, and stops if any input is invalid.
            if (!ValidateAndRefreshPreview(regenerateSegments: false))
            {
                return;
            }

            await ExecuteSessionAsync(_currentConfig);
        }

        private async void RerunSingleSegment_Click(PerfSegmentResult seg, PerfStabilityConfig baseConfig)
        {
            if (_isRunning) return;

            // The rerun segment is renumbered to 1 and keeps the original kind, groups and planned
            // seconds. The base config's mode, rest and percentages are reused, and _currentConfig
            // is left unchanged.
            var singleSegment = new PerfSegmentResult
            {
                SegmentIndex = 1,
                Kind = seg.Kind,
                Groups = seg.Groups.ToList(),
                PlannedSeconds = seg.PlannedSeconds,
                State = PerfModuleState.Queued,
                StatusNote = "Chờ chạy lại"
            };

            // Rounds the planned seconds up to whole minutes, with a minimum of 1. For example, 90
            // s gives ceil(1.5)=2 and 30 s gives 1.
            int durationMin = Math.Max(1, (int)Math.Ceiling(singleSegment.PlannedSeconds / 60.0));
            var rerunConfig = new PerfStabilityConfig
            {
                Mode = baseConfig.Mode,
                Segments = new List<PerfSegmentResult> { singleSegment },
                TotalDurationMinutes = durationMin,
                RestSeconds = baseConfig.RestSeconds,
                CpuPercent = baseConfig.CpuPercent,
                RamPercent = baseConfig.RamPercent,
                GpuPercent = baseConfig.GpuPercent
            };

            AppendLog($"🔄 Chạy lại riêng Đoạn #{seg.SegmentIndex} [{seg.Kind.Label()}: {seg.GetConcurrentGroupsText(baseConfig)}]...");
            await ExecuteSessionAsync(rerunConfig);
        }

        private async Task ExecuteSessionAsync(PerfStabilityConfig runConfig)
        {
            // Prevents two sessions from running at once. _isRunning is set before the first
            // await, so a second click during the session is refused.
            if (_isRunning) return;

            _isRunning = true;
            // A new token source is made for each session; RequestStopActiveRun cancels it and the
            // finally block disposes it.
            _runCts = new CancellationTokenSource();
            var ct = _runCts.Token;
            SetUiRunningState(true);

            // The log is cleared per session, so an export contains only the latest session's
            // lines.
            _logLines.Clear();
            if (TxtSessionLog != null) TxtSessionLog.Text = "";
            if (TxtReportSummary != null) TxtReportSummary.Text = "Đang chạy phiên kiểm tra độ ổn định...";

            _activeRunner = new CydaLio.Services.PerfStabilityRunner();

            void AppendProgressLog(string msg)
            {
                // Progress messages are posted with BeginInvoke, so the caller does not wait for
                // the UI and AppendLog always runs on the dispatcher thread.
                Dispatcher.BeginInvoke(new Action(() => AppendLog(msg)));
            }

            void OnProgressTick(CydaLio.Services.PerfLiveSnapshot snap, IReadOnlyList<CydaLio.Services.PerfSegmentResult> segments)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Updates queued before Stop may still run after the page is left; they are
                    // ignored.
                    if (!_active) return;

                    StabilityVisual?.UpdateLiveState(runConfig, snap);
                    UpdateTotalPowerBanner(snap.TotalPowerWattsNow, snap.TotalPowerWattsAvg, snap.TotalPowerWattsMax, snap.TotalPowerSourceLabel);
                    RenderSegmentResultsTable(segments, runConfig, false);

                    if (StatusText != null)
                    {
                        string activeStr = string.Join(" + ", snap.ActiveGroups.Select(g => g.ShortName()));
                        // CurrentSegmentIndex is shown plus one, so index 1 of 3 segments displays
                        // as "#2/3".
                        StatusText.Text = snap.IsResting
                            ? $"Đang nghỉ giữa đoạn ({snap.SegmentRemainingSec}s)... Tổng còn: {SimEngine.Fmt(TimeSpan.FromSeconds(snap.TotalRemainingSec))}"
                            : $"Đang chạy Đoạn #{snap.CurrentSegmentIndex + 1}/{runConfig.Segments.Count} · {activeStr} ({snap.SegmentRemainingSec}s)... Tổng còn: {SimEngine.Fmt(TimeSpan.FromSeconds(snap.TotalRemainingSec))}";
                    }
                }));
            }

            try
            {
                // RunAsync receives the adapters, ReadCachedTelemetry as its source of readings,
                // both progress callbacks, and the session's token. Its report replaces
                // _lastReport only when it returns normally.
                _lastReport = await _activeRunner.RunAsync(runConfig, _adapters, ReadCachedTelemetry, AppendProgressLog, OnProgressTick, ct);

                if (TxtReportSummary != null) TxtReportSummary.Text = _lastReport.ToTextSummary();

                // The final table is drawn with canRerun true, so faulted and stopped-early rows
                // get a rerun button.
                RenderSegmentResultsTable(_lastReport.SegmentResults, runConfig, true);
                if (StageTableSummaryBadge != null)
                {
                    StageTableSummaryBadge.Text = _lastReport.ConclusionLine;
                    // Red when any issues were recorded; otherwise green if the session completed
                    // normally, and amber if it stopped without issues.
                    StageTableSummaryBadge.Foreground = _lastReport.TotalIssues > 0
                        ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                        : (_lastReport.CompletedNormally ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(245, 158, 11)));
                }

                if (StatusText != null)
                {
                    StatusText.Text = _lastReport.CompletedNormally
                        ? "Đã hoàn thành phiên kiểm tra độ ổn định."
                        : "Đã dừng: " + _lastReport.StopReason;
                }

                // The final visual uses an idle snapshot with a result headline and each group's
                // overall state taken from the report.
                var idleSnap = BuildCurrentIdleSnapshot();
                idleSnap.StageHeadline = _lastReport.CompletedNormally
                    ? "HOÀN TẤT KIỂM TRA ĐỘ ỔN ĐỊNH — " + (_lastReport.TotalIssues == 0 ? "0 SỰ CỐ (ỔN ĐỊNH)" : $"{_lastReport.TotalIssues} SỰ CỐ")
                    : "ĐÃ DỪNG PHIÊN KIỂM TRA — " + _lastReport.StopReason;

                idleSnap.CpuState = GetFinalGroupState(_lastReport, CydaLio.Services.PerfGroup.Cpu);
                idleSnap.RamState = GetFinalGroupState(_lastReport, CydaLio.Services.PerfGroup.Ram);
                idleSnap.GpuState = GetFinalGroupState(_lastReport, CydaLio.Services.PerfGroup.Gpu);

                StabilityVisual?.UpdateLiveState(runConfig, idleSnap);
            }
            catch (Exception ex)
            {
                // If RunAsync throws, the error is logged and shown in the session log, and
                // _lastReport keeps its previous value.
                CrashLog.Write(ex, "Chạy kiểm tra độ ổn định (PerfView)");
                AppendLog("✗ Lỗi ngoài dự kiến: " + ex.Message);
            }
            finally
            {
                // Always clears the running state and unlocks the inputs, even after an error.
                _isRunning = false;
                _activeRunner = null;
                _runCts?.Dispose();
                _runCts = null;
                SetUiRunningState(false);
            }
        }

        /// <summary>
        /// Rolls each group's segment states into one state by priority. No segment uses the group
        /// gives Excluded; any Faulted gives Faulted; all Completed gives Completed; any
        /// StoppedEarly gives StoppedEarly; anything else gives Queued. For example, Completed plus
        /// StoppedEarly plus Queued gives StoppedEarly.
        /// </summary>
        private static CydaLio.Services.PerfModuleState GetFinalGroupState(CydaLio.Services.PerfStabilityReport report, CydaLio.Services.PerfGroup g)
        {
            var relevant = report.SegmentResults.Where(s => s.Groups.Contains(g)).ToList();
            if (relevant.Count == 0) return CydaLio.Services.PerfModuleState.Excluded;
            if (relevant.Any(s => s.State == CydaLio.Services.PerfModuleState.Faulted)) return CydaLio.Services.PerfModuleState.Faulted;
            if (relevant.All(s => s.State == CydaLio.Services.PerfModuleState.Completed)) return CydaLio.Services.PerfModuleState.Completed;
            if (relevant.Any(s => s.State == CydaLio.Services.PerfModuleState.StoppedEarly)) return CydaLio.Services.PerfModuleState.StoppedEarly;
            return CydaLio.Services.PerfModuleState.Queued;
        }

        private void Stop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RequestStopActiveRun("Người dùng bấm nút Dừng.");
        }

        private void RequestStopActiveRun(string reason)
        {
            // Does nothing when idle. Checking IsCancellationRequested means repeated Esc or Stop
            // presses cancel only once and log only one line.
            if (!_isRunning || _runCts == null) return;
            try
            {
                if (!_runCts.IsCancellationRequested)
                {
                    AppendLog("⏹ Đang dừng sạch các luồng tải (" + reason + ")...");
                    _runCts.Cancel();
                }
            }
            catch { }
        }

        /// <summary>
        /// Locks every button, mode option and input while running. Afterwards BtnStart is enabled
        /// whatever the inputs hold; the next validation is what disables it for invalid input.
        /// </summary>
        private void SetUiRunningState(bool running)
        {
            if (BtnStart != null) BtnStart.IsEnabled = !running;
            if (BtnStop != null) BtnStop.IsEnabled = running;
            if (BtnRerollOrder != null) BtnRerollOrder.IsEnabled = !running;

            if (RadioModeMixed != null) RadioModeMixed.IsEnabled = !running;
            if (RadioModeLockSingle != null) RadioModeLockSingle.IsEnabled = !running;
            if (RadioModeLockTwo != null) RadioModeLockTwo.IsEnabled = !running;
            if (RadioModeLockThree != null) RadioModeLockThree.IsEnabled = !running;

            if (TxtDurationMin != null) TxtDurationMin.IsEnabled = !running;
            if (TxtRestSeconds != null) TxtRestSeconds.IsEnabled = !running;
            if (TxtCpuPercent != null) TxtCpuPercent.IsEnabled = !running;
            if (TxtRamPercent != null) TxtRamPercent.IsEnabled = !running;
            if (TxtGpuPercent != null) TxtGpuPercent.IsEnabled = !running;
        }

        private void AppendLog(string message)
        {
            // Adds a local time stamp and drops the oldest line past 250. The text box is rebuilt
            // from the whole list on every call and scrolled to the end.
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            _logLines.Add(line);
            while (_logLines.Count > 250) _logLines.RemoveAt(0);

            if (TxtSessionLog != null)
            {
                TxtSessionLog.Text = string.Join(Environment.NewLine, _logLines);
                TxtSessionLog.ScrollToEnd();
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole table on each call: a header row, a one-pixel divider,
        /// then one row per segment. It is called with canRerun false for the preview and for live
        /// progress, and true only for the final report.
        /// </summary>
        private void RenderSegmentResultsTable(IReadOnlyList<PerfSegmentResult> segments, PerfStabilityConfig config, bool canRerun)
        {
            if (StageResultsHost == null) return;
            StageResultsHost.Children.Clear();

            // FindResource throws when a key is missing, so these brush keys must exist in the
            // loaded resources.
            var mutedFg = (System.Windows.Media.Brush?)FindResource("TextFillColorSecondaryBrush");
            var primaryFg = (System.Windows.Media.Brush?)FindResource("TextFillColorPrimaryBrush");
            var borderStroke = (System.Windows.Media.Brush?)FindResource("CardStrokeColorDefaultBrush");

            var headerGrid = BuildRowGrid();
            PlaceCell(headerGrid, 0, "Đoạn", mutedFg, bold: true);
            PlaceCell(headerGrid, 1, "Kiểu đoạn", mutedFg, bold: true);
            PlaceCell(headerGrid, 2, "Các nhóm chạy đồng thời", mutedFg, bold: true);
            PlaceCell(headerGrid, 3, "TG thực tế", mutedFg, bold: true);
            PlaceCell(headerGrid, 4, "Tải trung bình", mutedFg, bold: true);
            PlaceCell(headerGrid, 5, "Nhiệt cao nhất", mutedFg, bold: true);
            PlaceCell(headerGrid, 6, "Xung TB / Chi tiết", mutedFg, bold: true);
            PlaceCell(headerGrid, 7, "Trạng thái", mutedFg, bold: true);
            StageResultsHost.Children.Add(headerGrid);

            StageResultsHost.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = borderStroke, Margin = new Thickness(0, 2, 0, 4) });

            foreach (var seg in segments)
            {
                var rowGrid = BuildRowGrid();
                PlaceCell(rowGrid, 0, $"Đoạn #{seg.SegmentIndex}", primaryFg, bold: true, mono: true);
                PlaceCell(rowGrid, 1, seg.Kind.Label(), primaryFg, bold: true);
                PlaceCell(rowGrid, 2, seg.GetConcurrentGroupsText(config), primaryFg, mono: true);

                string timeStr = $"{seg.ActualSeconds}s / {seg.PlannedSeconds}s";
                PlaceCell(rowGrid, 3, timeStr, primaryFg, mono: true);

                // Average load and clock are shown only for segments that ran for at least one
                // second; other segments show a dash.
                string avgLoadStr = seg.ActualSeconds > 0 ? seg.AvgLoadSummary : "—";
                PlaceCell(rowGrid, 4, avgLoadStr, primaryFg, mono: true);

                string tempMaxStr = seg.MaxTempC.HasValue ? $"{seg.MaxTempC.Value:0.0} °C" : "—";
                PlaceCell(rowGrid, 5, tempMaxStr, primaryFg, mono: true);

                string clockStr = seg.ActualSeconds > 0 ? seg.AvgClockSummary : "—";
                PlaceCell(rowGrid, 6, clockStr, primaryFg, mono: true);

                // Queued and any other unlisted state fall back to the muted brush.
                System.Windows.Media.Brush stateFg = seg.State switch
                {
                    PerfModuleState.Running => new SolidColorBrush(Color.FromRgb(2, 132, 199)),
                    PerfModuleState.Completed => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    PerfModuleState.Faulted => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    PerfModuleState.StoppedEarly => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    _ => mutedFg!
                };

                // A rerun button appears only in the final table and only for Faulted or
                // StoppedEarly rows. The lambda captures this row's segment and the config of this
                // render.
                if (canRerun && (seg.State == PerfModuleState.Faulted || seg.State == PerfModuleState.StoppedEarly))
                {
                    var rerunPanel = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    rerunPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = seg.State == PerfModuleState.Faulted ? "Lỗi · " : "Dừng · ", Foreground = stateFg, FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center });

                    var miniRerunBtn = new Wpf.Ui.Controls.Button { Content = "Chạy lại đoạn này", Padding = new Thickness(8, 2, 8, 2), FontSize = 11 };
                    miniRerunBtn.Click += (_, _) => RerunSingleSegment_Click(seg, config);

                    rerunPanel.Children.Add(miniRerunBtn);
                    System.Windows.Controls.Grid.SetColumn(rerunPanel, 7);
                    rowGrid.Children.Add(rerunPanel);
                }
                else
                {
                    // Running, faulted and stopped-early statuses are shown in bold.
                    PlaceCell(rowGrid, 7, seg.StatusNote, stateFg, bold: seg.State == PerfModuleState.Running || seg.State == PerfModuleState.Faulted || seg.State == PerfModuleState.StoppedEarly);
                }

                StageResultsHost.Children.Add(rowGrid);
            }
        }

        private static System.Windows.Controls.Grid BuildRowGrid()
        {
            // The header and every row use the same column set so that the columns line up. Six
            // columns have fixed widths, and the two star columns split the remaining width 1.25
            // to 1.
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 3, 0, 3) };

            // Col 0: Đoạn (#)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
            // Col 1: Kiểu đoạn
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            // Col 2: Các nhóm chạy đồng thời
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            // Col 3: TG thực tế
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            // Col 4: Tải trung bình
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) });
            // Col 5: Nhiệt cao nhất
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
            // Col 6: Xung TB / Chi tiết
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            // Col 7: Trạng thái
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(165) });

            return grid;
        }

        private void PlaceCell(System.Windows.Controls.Grid g, int col, string text, System.Windows.Media.Brush? fg, bool bold = false, bool mono = false)
        {
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = text,
                Foreground = fg,
                FontSize = 12.0,
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Monospace cells use the TiNumberFont resource.
            if (mono) tb.FontFamily = (System.Windows.Media.FontFamily?)FindResource("TiNumberFont");
            System.Windows.Controls.Grid.SetColumn(tb, col);
            g.Children.Add(tb);
        }

        private void CopyReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies the last report's summary, or the preview text when there is no report yet;
            // nothing is copied if the text is empty or whitespace.
            string textToCopy = _lastReport?.ToTextSummary() ?? TxtAllocationPreview?.Text ?? "";
            if (string.IsNullOrWhiteSpace(textToCopy)) return;
            try
            {
                System.Windows.Clipboard.SetText(textToCopy);
                if (StatusText != null) StatusText.Text = "✓ Đã sao chép báo cáo vào Clipboard.";
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Không sao chép được vào Clipboard: " + ex.Message, "CydaLio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
        }

        private void ExportReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_lastReport == null)
            {
                System.Windows.MessageBox.Show("Chưa có kết quả phiên chạy nào để xuất. Hãy bấm 'Bắt đầu chạy' trước.", "Xuất báo cáo & CSV", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // Builds matching .txt and .csv names from the cleaned model name and the report's
                // start time in yyyyMMdd_HHmmss form, using "May" when the cleaned model name is
                // empty.
                string dir = TiDirs.Report("BaoCao");
                System.IO.Directory.CreateDirectory(dir);
                string safeModel = SysTools.SafeName(SysTools.Model());
                if (string.IsNullOrEmpty(safeModel)) safeModel = "May";

                string stamp = _lastReport.StartTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string baseName = $"OnDinh_HieuNang_{safeModel}_{stamp}";

                string txtPath = Path.Combine(dir, baseName + ".txt");
                string csvPath = Path.Combine(dir, baseName + ".csv");

                var txtBuilder = new StringBuilder();
                txtBuilder.AppendLine(_lastReport.ToTextSummary());
                txtBuilder.AppendLine();
                txtBuilder.AppendLine("NHẬT KÝ CHI TIẾT PHIÊN CHẠY:");
                txtBuilder.AppendLine("--------------------------------------------------------------------------------");
                foreach (var logLine in _logLines) txtBuilder.AppendLine(logLine);

                // UTF8Encoding(true) writes a byte order mark before the text. The .txt file holds
                // the summary followed by the current session log.
                System.IO.File.WriteAllText(txtPath, txtBuilder.ToString(), new UTF8Encoding(true));
                System.IO.File.WriteAllText(csvPath, _lastReport.ToCsv(), new UTF8Encoding(true));

                if (StatusText != null) StatusText.Text = "✓ Đã xuất báo cáo & CSV: " + baseName;

                // Opens Explorer with the .txt file selected. A failure here is ignored because
                // both files have already been written.
                try { System.Diagnostics.Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{txtPath}\"") { UseShellExecute = true }); }
                catch { }
            }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Xuất báo cáo & CSV (PerfView)");
                System.Windows.MessageBox.Show("Lỗi khi xuất báo cáo: " + ex.Message, "CydaLio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
