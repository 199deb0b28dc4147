/*
 * A single shared session runs one GPU stress test at a time and exposes its live state as
 * properties for XAML bindings. StartOrAttachAsync resets the histories and display text,
 * registers the Ctrl+Alt+X hotkey, starts the 1-second telemetry timer and launches
 * ExecuteRunCoreAsync, which awaits BenchD3DFullBurn.RunAsync. Progress ticks pass through a
 * Progress<T> into OnLiveTick, which rewrites the text, copies pixels into FrameBitmap and raises
 * LiveTickUpdated and StateChanged. Telemetry samples are appended to the history lists only while
 * IsRunning is true. RequestStop, called directly or from the hotkey hook, cancels the token, and
 * the run's finally block clears IsRunning and unregisters the hotkey.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Controls the GPU stress test: starts/stops the Direct3D full-burn run,
/// manages the 1-second telemetry timer, global <c>Ctrl + Alt + X</c> emergency hotkey,
/// and publishes live state (frame, VRAM map, telemetry histories, logs) for UI bindings.
/// </summary>
public sealed class GpuStressRunSession
{
    public static readonly Color ColorGreen = Color.FromRgb(22, 163, 74);
    public static readonly Color ColorAmber = Color.FromRgb(217, 119, 6);
    public static readonly Color ColorRed = Color.FromRgb(220, 38, 38);
    public static readonly Color ColorCyan = Color.FromRgb(2, 132, 199);
    public static readonly Color ColorPurple = Color.FromRgb(147, 51, 234);

    /// <summary>
    /// Frozen brushes with the same RGB values as the matching Color fields; Freeze makes them
    /// immutable, so they can be shared across bindings and read from any thread.
    /// </summary>
    public static readonly SolidColorBrush BrushGreen = FreezeBrush(22, 163, 74);
    public static readonly SolidColorBrush BrushAmber = FreezeBrush(217, 119, 6);
    public static readonly SolidColorBrush BrushRed = FreezeBrush(220, 38, 38);
    public static readonly SolidColorBrush BrushCyan = FreezeBrush(2, 132, 199);

    /// <summary>
    /// The constructor is private, so this instance is the only session and every view shares its
    /// state.
    /// </summary>
    public static GpuStressRunSession Shared { get; } = new();

    private readonly DispatcherTimer _telemetryTimer;
    private GpuTelemetryReader? _gpuReader;
    /// <summary>
    /// A new source is created for each run; RequestStop cancels it, and its token is passed
    /// through to BenchD3DFullBurn.RunAsync.
    /// </summary>
    private CancellationTokenSource? _burnCts;
    /// <summary>
    /// The task is kept after the run completes, so StopAndWaitAsync can still await the last run,
    /// which then returns at once.
    /// </summary>
    private Task<GpuFullBurnReport>? _runningTask;

    private HwndSource? _hwndSource;
    private bool _hotkeyRegistered;
    /// <summary>
    /// This identifier is passed to RegisterHotKey and UnregisterHotKey, and WndProc matches it
    /// against wParam so that it reacts only to this hotkey.
    /// </summary>
    private const int HotkeyId = 21578;
    /// <summary>
    /// These are the Win32 MOD_ALT, MOD_CONTROL, virtual-key X and WM_HOTKEY values used to
    /// register and recognise Ctrl+Alt+X.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModCtrl = 0x0002;
    private const uint VkX = 0x58;
    private const int WmHotkey = 0x0312;

    private GpuStressRunSession()
    {
        // The timer uses the application dispatcher, or the current thread's dispatcher if no
        // Application exists, so Tick and SampleTelemetryTick run on that thread at Background
        // priority.
        _telemetryTimer = new DispatcherTimer(DispatcherPriority.Background,
            System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        _telemetryTimer.Tick += (_, _) => SampleTelemetryTick();
    }

    // ============= State snapshot for XAML bindings =============
    public bool IsRunning { get; private set; }
    public GpuAdapterInfo? ActiveAdapter { get; private set; }
    public uint RenderWidth { get; private set; } = 1280;
    public uint RenderHeight { get; private set; } = 720;
    public int DurationMinutes { get; private set; } = 5;
    public bool ThermalLimitEnabled { get; private set; } = true;
    public int ThermalLimitC { get; private set; } = 90;

    public string HeaderTitle { get; private set; } = "TRẠNG THÁI: SẴN SÀNG ÉP TẢI TỐI ĐA GPU & 95–98% VRAM";
    public string ElapsedText { get; private set; } = "Thời gian: 00:00 / 05:00";
    public string RemainingText { get; private set; } = "Còn lại: 05:00";
    public double ProgressPercent { get; private set; }
    public string ConclusionText { get; private set; } = "Kết luận: Chưa chạy";
    public Brush ConclusionBrush { get; private set; } = BrushGreen;
    public string StatusLineText { get; private set; } = "Chọn card đồ họa, độ phân giải (mặc định 1280×720), thời lượng (1–60 phút) và bấm 'Bắt đầu'.";

    public string ViewportFpsText { get; private set; } = "1280×720 · — FPS";
    public WriteableBitmap? FrameBitmap { get; private set; }
    public GpuFullBurnLiveTick? LatestTick { get; private set; }

    public string VramMapTitle { get; private set; } = "SƠ ĐỒ GIỮ & KIỂM TRA LỖI BIT VRAM (MỖI Ô = 32 MB · MỤC TIÊU 95–98% KHẢ DỤNG)";
    public string VramStatusText { get; private set; } = "Chưa cấp phát";
    public Brush VramStatusBrush { get; private set; } = BrushGreen;

    public string SummaryReportText { get; private set; } = "Sau khi kết thúc, báo cáo văn bản (Min / Trung bình / Max, chẩn đoán Throttle, lỗi VRAM/Compute, kết luận) và file CSV theo từng giây sẽ được xuất khi bấm 'Xuất báo cáo & CSV'.";

    /// <summary>
    /// The histories are cleared at each start and grow by at most one entry per telemetry sample
    /// during a run; invalid readings are skipped, so the lists can differ in length.
    /// </summary>
    public List<double> TempHistory { get; } = [];
    public List<double> HotspotHistory { get; } = [];
    public List<double> MemTempHistory { get; } = [];
    public List<int> ClockHistory { get; } = [];
    public List<int> MemClockHistory { get; } = [];
    public List<double> PowerHistory { get; } = [];
    public List<double> LoadHistory { get; } = [];
    public string FirstThrottleNote { get; private set; } = "";

    public GpuCardLiveStat? LatestStat { get; private set; }

    public GpuFullBurnReport? LastReport { get; private set; }

    private readonly List<string> _logs = [];
    public IReadOnlyList<string> Logs => _logs;
    /// <summary>
    /// Shows a ready message when no log line exists yet; otherwise the lines are joined in the
    /// order they were added.
    /// </summary>
    public string FullLogText => _logs.Count == 0
        ? "Sẵn sàng. Chọn card đồ họa, độ phân giải và thời lượng rồi bấm 'Bắt đầu'."
        : string.Join(Environment.NewLine, _logs);

    /// <summary>Raised whenever observable state changes.</summary>
    public event Action? StateChanged;
    /// <summary>Raised for each new render tick (frame counters / overlays).</summary>
    public event Action<GpuFullBurnLiveTick>? LiveTickUpdated;
    /// <summary>Raised after a telemetry sample is taken for the currently selected adapter.</summary>
    public event Action<GpuAdapterInfo?, GpuCardLiveStat?>? TelemetrySampled;
    /// <summary>Raised whenever the log changes.</summary>
    public event Action? LogsChanged;

    // ============= Lifecycle / control =============

    /// <summary>
    /// Begins monitoring (without stressing) for the given card. Safe to call repeatedly.
    /// </summary>
    public void EnsureTelemetryMonitoring(GpuAdapterInfo? selectedAdapter)
    {
        // While a run is active the adapter being stressed stays fixed, so a different selection
        // passed here is ignored.
        if (!IsRunning && selectedAdapter != null)
            ActiveAdapter = selectedAdapter;

        // A failure to create the reader is only logged; SampleTelemetryTick tries to create it
        // again on each later tick.
        try
        {
            _gpuReader ??= new GpuTelemetryReader();
        }
        catch (Exception ex)
        {
            AppendLog("Cảnh báo khởi tạo bộ đọc GPU: " + ex.Message);
        }

        // Samples once immediately so the UI doesn't wait a full second, and starts the timer only
        // if it is not already running, which is why repeated calls are harmless.
        SampleTelemetryTick();
        if (!_telemetryTimer.IsEnabled) _telemetryTimer.Start();
    }

    /// <summary>Updates the tracked card while no run is active.</summary>
    public void SetSelectedAdapterWhenIdle(GpuAdapterInfo adapter)
    {
        // While a run is active this does nothing, keeping histories tied to one card. When idle
        // it samples once even if the timer is stopped, which recreates the reader.
        if (IsRunning) return;
        ActiveAdapter = adapter;
        SampleTelemetryTick();
    }

    /// <summary>Stops background telemetry polling when no run is active.</summary>
    public void StopTelemetryIfIdle()
    {
        if (IsRunning) return;
        // The timer is stopped before the reader is disposed and set to null; the next sample
        // creates a fresh reader.
        _telemetryTimer.Stop();
        try
        {
            _gpuReader?.Dispose();
        }
        catch
        {
            /* ignore */
        }
        _gpuReader = null;
    }

    public void SetStatusNote(string statusNote)
    {
        StatusLineText = statusNote;
        StateChanged?.Invoke();
    }

    /// <summary>Starts or attaches to the current burn, returning the completion task from the active run.</summary>
    public Task<GpuFullBurnReport> StartOrAttachAsync(
        GpuAdapterInfo selectedAdapter,
        uint resW,
        uint resH,
        int durationMin,
        bool thermalEnabled,
        int thermalLimitC,
        bool isRunningOnBattery,
        int batteryPct)
    {
        // Attach path: while a run is active, the existing task is returned and every new argument
        // is ignored.
        if (IsRunning && _runningTask != null)
        {
            return _runningTask;
        }

        ActiveAdapter = selectedAdapter;
        RenderWidth = resW;
        RenderHeight = resH;
        DurationMinutes = durationMin;
        ThermalLimitEnabled = thermalEnabled;
        ThermalLimitC = thermalLimitC;

        // Clears the data of the previous run so its histories, throttle note, tick and report
        // don't mix with the new run.
        TempHistory.Clear();
        HotspotHistory.Clear();
        MemTempHistory.Clear();
        ClockHistory.Clear();
        MemClockHistory.Clear();
        PowerHistory.Clear();
        LoadHistory.Clear();
        FirstThrottleNote = "";
        LatestTick = null;
        LastReport = null;

        // The bitmap is sized to the requested resolution in 4-byte BGRA. OnLiveTick writes only
        // frames of exactly that size, so a 1280×720 frame fills a 1280×720 bitmap and a frame of
        // any other size is skipped.
        FrameBitmap = new WriteableBitmap((int)resW, (int)resH, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
        ViewportFpsText = $"{resW}×{resH} · Đang khởi tạo...";

        VramMapTitle = "SƠ ĐỒ GIỮ & KIỂM TRA LỖI BIT VRAM (MỖI Ô = 32 MB · MỤC TIÊU 95–98% KHẢ DỤNG)";
        VramStatusText = "Đang cấp phát...";
        VramStatusBrush = BrushCyan;

        // IsRunning is set before EnsureTelemetryMonitoring, so the sample taken inside it is
        // already recorded into the fresh histories. Progress starts at 2% so the bar shows
        // movement before the first tick.
        IsRunning = true;
        ProgressPercent = 2.0;
        _burnCts = new CancellationTokenSource();

        HeaderTitle = "ĐANG ÉP TẢI VGA & VRAM — " + selectedAdapter.Name.ToUpperInvariant();
        ElapsedText = $"Thời gian: 00:00 / {durationMin:00}:00";
        RemainingText = $"Còn lại: {durationMin:00}:00";
        ConclusionText = "Kết luận: Đang chạy...";
        ConclusionBrush = BrushCyan;
        StatusLineText = isRunningOnBattery
            ? $"Máy đang chạy bằng PIN ({batteryPct}%), nên cắm sạc AC trước khi chạy — Đang ép tải {selectedAdapter.Name} ({resW}×{resH})."
            : $"Đang ép tải {selectedAdapter.Name} ({resW}×{resH}) — Bấm Esc hoặc 'Dừng (Esc)' để ngắt.";

        // The hotkey is registered before the run begins, so Ctrl+Alt+X can stop the run during
        // its setup as well.
        RegisterEmergencyHotkey();
        EnsureTelemetryMonitoring(selectedAdapter);
        StateChanged?.Invoke();

        // Progress<T> posts each tick to the synchronization context that is current here, so
        // OnLiveTick runs there and not on the benchmark's thread.
        var progress = new Progress<GpuFullBurnLiveTick>(OnLiveTick);
        // ExecuteRunCoreAsync runs synchronously until its first await and then returns the task
        // that is stored; IsRunning stays true until that task's finally block runs.
        _runningTask = ExecuteRunCoreAsync(selectedAdapter, resW, resH, durationMin, thermalEnabled, thermalLimitC, progress, _burnCts.Token);
        return _runningTask;
    }

    private async Task<GpuFullBurnReport> ExecuteRunCoreAsync(
        GpuAdapterInfo selectedAdapter,
        uint resW,
        uint resH,
        int durationMin,
        bool thermalEnabled,
        int thermalLimitC,
        IProgress<GpuFullBurnLiveTick> liveReporter,
        CancellationToken token)
    {
        try
        {
            // Log lines from the benchmark go through AppendLog, which moves them onto the UI
            // dispatcher when they arrive from another thread.
            void logger(string m) => AppendLog(m);

            GpuFullBurnReport report = await BenchD3DFullBurn.RunAsync(
                selectedAdapter, resW, resH, durationMin, thermalEnabled, thermalLimitC, liveReporter, logger, token);

            LastReport = report;
            // LastReport is set before saving, so if saving throws, the catch block marks the run
            // as an error but the report stays available.
            BenchD3DFullBurn.SaveReportAndCsv(report, logger);
            // The duration shows whole minutes and the remaining seconds; for example, 5 minutes 7
            // seconds gives TotalMinutes 5.11, formatted as "05:07".
            HeaderTitle = $"HOÀN TẤT ÉP TẢI VGA & VRAM ({(int)report.ActualDuration.TotalMinutes:00}:{report.ActualDuration.Seconds:00}) — {report.StopReasonLabel.ToUpperInvariant()}";
            ElapsedText = $"Thời gian: {(int)report.ActualDuration.TotalMinutes:00}:{report.ActualDuration.Seconds:00} / {durationMin:00}:00";
            RemainingText = "Còn lại: 00:00";
            ConclusionText = "Kết luận: " + report.ConclusionLabel;
            // Stable maps to green and Throttled to amber; every other conclusion maps to red.
            ConclusionBrush = report.Conclusion switch
            {
                GpuFullBurnConclusion.Stable => BrushGreen,
                GpuFullBurnConclusion.Throttled => BrushAmber,
                _ => BrushRed,
            };
            // When the report flags a driver reset and also carries detail text, the status line
            // shows that detail instead of the normal summary.
            if (report.DriverResetOrUnresponsive && !string.IsNullOrWhiteSpace(report.DriverErrorDetail))
                StatusLineText = "[SỰ CỐ TDR / DRIVER RESET] " + report.DriverErrorDetail;
            else
                StatusLineText = report.ConclusionSummary;
            SummaryReportText =
                $"KẾT LUẬN: {report.ConclusionLabel} — {report.ConclusionSummary}\n" +
                (report.DriverResetOrUnresponsive && !string.IsNullOrWhiteSpace(report.DriverErrorDetail)
                    ? "• Chi tiết sự cố TDR/Driver: " + report.DriverErrorDetail + "\n"
                    : "") +
                "• File báo cáo: " + report.SavedTextReportPath + "\n" +
                "• File CSV từng giây: " + report.SavedCsvPath;
            return report;
        }
        catch (Exception ex)
        {
            AppendLog("Lỗi điều phối bài ép tải: " + ex.Message);
            StatusLineText = "Lỗi khi chạy bài ép tải: " + ex.Message;
            ConclusionText = "Kết luận: CÓ LỖI";
            ConclusionBrush = BrushRed;
            // The exception is rethrown so callers awaiting the task see it; StopAndWaitAsync
            // catches and drops it.
            throw;
        }
        finally
        {
            // This runs after success, failure and cancellation alike, so progress always ends at
            // 100% and the hotkey is released. The final sample runs with IsRunning false, so it
            // is not added to the histories.
            IsRunning = false;
            ProgressPercent = 100.0;
            UnregisterEmergencyHotkey();
            SampleTelemetryTick();
            StateChanged?.Invoke();
        }
    }

    public void RequestStop(string reason)
    {
        // When idle this does nothing. Cancellation only signals the run; IsRunning becomes false
        // later, in ExecuteRunCoreAsync's finally block.
        if (!IsRunning) return;
        try { _burnCts?.Cancel(); }
        catch { /* ignore */ }
        AppendLog(reason);
        StatusLineText = reason;
        StateChanged?.Invoke();
    }

    /// <summary>Requests stop and waits for the running task to finish.</summary>
    public async Task StopAndWaitAsync(string reason)
    {
        // The method awaits _runningTask even when no run is active and drops any exception, so
        // callers just wait for the run to end.
        if (IsRunning) RequestStop(reason);
        Task<GpuFullBurnReport>? task = _runningTask;
        if (task != null)
        {
            try { await task; }
            catch { /* ignore */ }
        }
    }

    private void OnLiveTick(GpuFullBurnLiveTick tick)
    {
        LatestTick = tick;
        // Seconds are rounded before formatting; for example, 59.6 elapsed of 300 target gives
        // "01:00 / 05:00", and the remaining time is clamped at zero.
        int elapsed = (int)Math.Round(tick.ElapsedSeconds);
        int target = (int)Math.Round(tick.TargetSeconds);
        int remaining = Math.Max(0, target - elapsed);
        ElapsedText = $"Thời gian: {elapsed / 60:00}:{elapsed % 60:00} / {target / 60:00}:{target % 60:00}";
        RemainingText = $"Còn lại: {remaining / 60:00}:{remaining % 60:00}";
        // Uses the unrounded elapsed time against the rounded target, clamped to 0–100; for
        // example, 150 of 300 gives 50%, and a zero target gives 0.
        ProgressPercent = target > 0 ? Math.Clamp(tick.ElapsedSeconds * 100.0 / target, 0, 100) : 0;
        StatusLineText = tick.StatusLine;
        // The invariant culture keeps a dot as the FPS decimal separator on every system locale.
        ViewportFpsText = $"{tick.FrameWidth}×{tick.FrameHeight} · {tick.RenderFps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} FPS";

        if (tick.LatestFrameBgra != null && FrameBitmap != null &&
            FrameBitmap.PixelWidth == (int)tick.FrameWidth && FrameBitmap.PixelHeight == (int)tick.FrameHeight)
        {
            try
            {
                // The stride is width × 4 bytes for BGRA; a failed pixel write is dropped so one
                // bad frame doesn't end the tick.
                FrameBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, (int)tick.FrameWidth, (int)tick.FrameHeight),
                    tick.LatestFrameBgra, (int)tick.FrameWidth * 4, 0);
            }
            catch { /* ignore UI pixel writes */ }
        }

        // The VRAM map text changes only when the tick carries block states and a positive block
        // count; any VRAM bit error or compute error turns the status red.
        if (tick.BlockStates != null && tick.TotalVramBlocks > 0)
        {
            VramMapTitle = $"SƠ ĐỒ GIỮ & KIỂM TRA VRAM ({tick.AllocatedVramMb:N0} MB — {tick.TargetVramPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}% KHẢ DỤNG · {tick.TotalVramBlocks} KHỐI × 32 MB)";
            VramStatusText = $"Lỗi bit VRAM: {tick.VramBitErrors:N0} · Lỗi Compute: {tick.ComputeErrors:N0}";
            VramStatusBrush = tick.VramBitErrors > 0 || tick.ComputeErrors > 0 ? BrushRed : BrushGreen;
        }

        // Events fire after every property is updated, so handlers read a consistent snapshot.
        LiveTickUpdated?.Invoke(tick);
        StateChanged?.Invoke();
    }

    private void SampleTelemetryTick()
    {
        try
        {
            // Creating the reader lazily here lets telemetry recover after StopTelemetryIfIdle or
            // a failed creation in EnsureTelemetryMonitoring.
            _gpuReader ??= new GpuTelemetryReader();
            GpuAdapterInfo? adapter = ActiveAdapter;
            GpuCardLiveStat? stat = null;

            if (adapter != null)
            {
                // Only the active adapter is sampled; if the map has no entry for its LuidKey,
                // stat stays null.
                var map = _gpuReader.Sample(new[] { adapter });
                map.TryGetValue(adapter.LuidKey, out stat);
            }

            LatestStat = stat;
            // Readings that are NaN, zero or negative count as missing and become NaN, so a sensor
            // that reports 0 never enters the histories. Usage is the exception and keeps a real
            // 0%.
            double temp = stat != null && !double.IsNaN(stat.TempC) && stat.TempC > 0 ? stat.TempC : double.NaN;
            double hotspot = stat != null && !double.IsNaN(stat.HotspotTempC) && stat.HotspotTempC > 0 ? stat.HotspotTempC : double.NaN;
            double memTemp = stat != null && !double.IsNaN(stat.MemoryTempC) && stat.MemoryTempC > 0 ? stat.MemoryTempC : double.NaN;
            double usage = stat != null && !double.IsNaN(stat.UsagePercent) ? stat.UsagePercent : double.NaN;
            // A missing clock becomes 0, and only positive clocks are recorded below.
            int core = stat?.CoreClockMhz ?? 0;
            int mem = stat?.MemClockMhz ?? 0;
            double power = stat != null && !double.IsNaN(stat.PowerW) && stat.PowerW > 0 ? stat.PowerW : double.NaN;
            string throttle = stat?.ThrottleReasons ?? "";

            if (IsRunning)
            {
                if (!double.IsNaN(temp)) TempHistory.Add(temp);
                if (!double.IsNaN(hotspot)) HotspotHistory.Add(hotspot);
                if (!double.IsNaN(memTemp)) MemTempHistory.Add(memTemp);
                if (core > 0) ClockHistory.Add(core);
                if (mem > 0) MemClockHistory.Add(mem);
                if (!double.IsNaN(power)) PowerHistory.Add(power);
                if (!double.IsNaN(usage)) LoadHistory.Add(usage);

                // Only the first throttle reason of a run is kept, stamped with local time;
                // StartOrAttachAsync clears it for the next run.
                if (!string.IsNullOrWhiteSpace(throttle) && string.IsNullOrEmpty(FirstThrottleNote))
                    FirstThrottleNote = $"{throttle} (lúc {DateTime.Now:HH:mm:ss})";
            }

            // The event fires even when no stat was found, so subscribers can show that the card
            // is unavailable.
            TelemetrySampled?.Invoke(adapter, stat);
        }
        catch
        {
            /* telemetry failures should never crash the UI timer */
        }
    }

    public void AppendLog(string message)
    {
        // If called off the UI thread, the call is re-queued on the dispatcher and returns;
        // without an Application, the line is added directly on the calling thread.
        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => AppendLog(message));
            return;
        }

        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // After each add the oldest lines are removed until at most 45 remain.
        _logs.Add(line);
        while (_logs.Count > 45) _logs.RemoveAt(0);
        LogsChanged?.Invoke();
    }

    private void RegisterEmergencyHotkey()
    {
        // The flag makes repeated registration a no-op. Without a main window or a window handle
        // the method returns, and the run proceeds without the hotkey.
        if (_hotkeyRegistered) return;
        try
        {
            var main = System.Windows.Application.Current?.MainWindow;
            if (main == null) return;
            var interop = new WindowInteropHelper(main);
            if (interop.Handle == IntPtr.Zero) return;

            // WM_HOTKEY is posted to the main window, so the hook on its HwndSource is what passes
            // the hotkey to WndProc.
            _hwndSource = HwndSource.FromHwnd(interop.Handle);
            _hwndSource?.AddHook(WndProc);
            _hotkeyRegistered = RegisterHotKey(interop.Handle, HotkeyId, ModCtrl | ModAlt, VkX);
        }
        catch { /* ignore registration errors */ }
    }

    private void UnregisterEmergencyHotkey()
    {
        // The method returns early when nothing was registered. The flag is cleared even if
        // unregistering throws, so a later run tries registration again.
        if (!_hotkeyRegistered) return;
        try
        {
            if (_hwndSource != null)
            {
                UnregisterHotKey(_hwndSource.Handle, HotkeyId);
                _hwndSource.RemoveHook(WndProc);
            }
        }
        catch { /* ignore */ }
        _hotkeyRegistered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only WM_HOTKEY with this session's id is marked handled; it stops the run only if one is
        // active.
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            handled = true;
            if (IsRunning)
                RequestStop("ĐÃ DỪNG KHẨN CẤP BẰNG PHÍM TẮT CTRL + ALT + X!");
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Builds the shared static brushes, each frozen before it is returned.
    /// </summary>
    private static SolidColorBrush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
