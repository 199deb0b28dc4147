/*
 * Runs one shared CPU stress session and keeps its state for the views. StartRun claims the run
 * under a lock, resets the visible fields and runs BenchCpuStress on a background task. That
 * task's tick callback refreshes LatestStat, Elapsed, Remaining and StatusNote and raises
 * LiveTickUpdated. When the run ends, normally or by exception, the task stores the report or the
 * error text, stops the sensor host, clears IsRunning and raises StateChanged. RequestStop and
 * StopAndWaitAsync cancel through the stored token source, and ExportReportAndCsv writes files
 * only after a report exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// LIVE SESSION SINGLETON for running and persisting CPU Stress test states.
/// </summary>
public sealed class StressCpuRunSession
{
    /// <summary>
    /// Every caller reaching Shared observes and controls the same run.
    /// </summary>
    public static StressCpuRunSession Shared { get; } = new StressCpuRunSession();

    private readonly object _gate = new();
    private CancellationTokenSource? _runCts;
    private Task? _runningTask;

    public bool IsRunning { get; private set; }
    public TimeSpan Elapsed { get; private set; } = TimeSpan.Zero;
    public TimeSpan Remaining { get; private set; } = TimeSpan.Zero;
    public string Conclusion { get; private set; } = "Chưa có kết quả";
    public string StatusNote { get; private set; } = "Sẵn sàng chạy test kiểm tra độ ổn định và phát hiện lỗi tính toán CPU.";

    public CpuStressConfig Config { get; set; } = new();
    public CpuStressStat? LatestStat { get; private set; }
    public CpuStressReport? LatestReport { get; private set; }

    public List<string> LogLines { get; } = new();

    // Events
    public event Action? StateChanged;
    public event Action<CpuStressStat>? LiveTickUpdated;
    public event Action<string>? LogAppended;

    /// <summary>
    /// Starts the stress test in background thread.
    /// </summary>
    public bool StartRun(CpuStressConfig config)
    {
        // Only the check-and-set is locked, so of two concurrent StartRun calls one gets false;
        // the field resets below happen outside the lock.
        lock (_gate)
        {
            if (IsRunning) return false;
            IsRunning = true;
        }

        Config = config;
        Elapsed = TimeSpan.Zero;
        Remaining = TimeSpan.FromMinutes(config.TotalDurationMinutes);
        Conclusion = "Đang chạy bài test ép tải CPU...";
        StatusNote = $"Đang khởi tạo {config.GetActiveThreads()} luồng tính toán ({config.ThreadPercent}% CPU)...";
        LatestStat = null;
        LatestReport = null;

        LogLines.Clear();

        _runCts = new CancellationTokenSource();
        var ct = _runCts.Token;

        AppendLog($"[{DateTime.Now:HH:mm:ss}] KHỞI TẠO PHIÊN TEST STRESS CPU: {config.GetActiveThreads()} luồng, thời lượng {config.TotalDurationMinutes} phút.");

        var runner = new BenchCpuStress();
        _runningTask = Task.Run(async () =>
        {
            // Paired with SensorHost.Stop in the finally block, so the sensor host is stopped
            // however the run ends.
            CydaLio.Core.SensorHost.Keep();
            try
            {
                var report = await runner.RunAsync(
                    config,
                    msg => AppendLog($"[{DateTime.Now:HH:mm:ss}] {msg}"),
                    stat =>
                    {
                        // This callback does no dispatching, so these property writes and
                        // LiveTickUpdated happen on whatever thread the runner reports from.
                        LatestStat = stat;
                        Elapsed = TimeSpan.FromSeconds(stat.ElapsedSec);
                        Remaining = TimeSpan.FromSeconds(stat.RemainingSec);

                        string tempStr = stat.CurrentTempC.HasValue ? $" · Nhiệt: {stat.CurrentTempC.Value:0.0}°C" : "";
                        string powerStr = stat.CurrentPowerW.HasValue ? $" · Điện: {stat.CurrentPowerW.Value:0.0}W" : "";
                        string throttleStr = stat.IsThrottlingDetected ? " [THROTTLING]" : "";

                        // OpsPerSec is scaled to millions: 250,000,000 operations per second shows
                        // as 250.0 MOps.
                        StatusNote = $"[{stat.CurrentStageName}] Tải: {stat.CurrentCpuPercent:0.0}% · Xung: {stat.CurrentGhz:0.00} GHz{tempStr}{powerStr} · Phép tính/s: {stat.OpsPerSec / 1_000_000.0:0.0} MOps · Lỗi: {stat.TotalErrors}{throttleStr}";
                        LiveTickUpdated?.Invoke(stat);
                    },
                    ct
                );

                LatestReport = report;
                Conclusion = report.OneLineSummary;
                StatusNote = $"Đã kết thúc: {report.StopReason}. Tổng phép tính: {report.TotalOperations:N0}, Lỗi: {report.TotalErrors}.";
                AppendLog($"[{DateTime.Now:HH:mm:ss}] BÀI TEST HOÀN TẤT: {Conclusion}.");
            }
            catch (Exception ex)
            {
                // Any exception from RunAsync leaves LatestReport null, so ExportReportAndCsv
                // returns false for this run.
                Conclusion = "Lỗi ngoại lệ: " + ex.Message;
                StatusNote = "Dừng do lỗi: " + ex.Message;
                AppendLog($"[{DateTime.Now:HH:mm:ss}] LỖI: {ex.Message}");
            }
            finally
            {
                CydaLio.Core.SensorHost.Stop();
                // IsRunning is cleared under the same lock StartRun checks, so a new run can start
                // from here on; StateChanged then fires on the background thread.
                lock (_gate) IsRunning = false;
                StateChanged?.Invoke();
            }
        });

        // Raised right after launching, so listeners see IsRunning true and the reset fields while
        // the task may already be working.
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Gracefully request stopping stress test.
    /// </summary>
    public void RequestStop(string reason = "Người dùng yêu cầu dừng")
    {
        // Does nothing when idle; the reason only reaches the log, and the runner decides when it
        // actually stops on the cancelled token.
        if (!IsRunning || _runCts == null) return;
        AppendLog($"[{DateTime.Now:HH:mm:ss}] Yêu cầu dừng: {reason}...");
        StatusNote = "Đang dừng các luồng tính toán CPU...";
        try { _runCts.Cancel(); } catch { }
    }

    public async Task StopAndWaitAsync(string reason = "Đã dừng bài test")
    {
        RequestStop(reason);
        if (_runningTask != null)
        {
            // The task finishes only after its finally block, so on return IsRunning is false and
            // the sensor host is stopped.
            try { await _runningTask; } catch { }
        }
    }

    /// <summary>
    /// Adds to LogLines safely on the UI dispatcher.
    /// </summary>
    public void AppendLog(string message)
    {
        // BeginInvoke queues the change and returns at once; with no current application or
        // dispatcher the message is dropped.
        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
        {
            LogLines.Add(message);
            // Caps the log at 1000 lines: adding the 1001st removes the oldest.
            if (LogLines.Count > 1000) LogLines.RemoveAt(0);
            LogAppended?.Invoke(message);
        }));
    }

    /// <summary>
    /// Exports report TXT and CSV to the report folder.
    /// </summary>
    public bool ExportReportAndCsv(out string txtPath, out string csvPath)
    {
        txtPath = "";
        csvPath = "";
        // With no finished report nothing is written and both out paths stay empty.
        if (LatestReport == null) return false;

        try
        {
            string reportDir = Core.TiDirs.Report("BaoCao");
            Directory.CreateDirectory(reportDir);

            string model = SysTools.SafeName(SysTools.Model());
            if (string.IsNullOrEmpty(model)) model = "May";
            // One timestamp is shared by both files, so the pair differ only in extension.
            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);

            txtPath = Path.Combine(reportDir, $"EpTai_CPU_{model}_{ts}.txt");
            csvPath = Path.Combine(reportDir, $"EpTai_CPU_{model}_{ts}.csv");

            // UTF8Encoding(true) writes a byte-order mark so readers such as spreadsheet programs
            // detect UTF-8 for the accented text.
            File.WriteAllText(txtPath, LatestReport.ToTextSummary(), new System.Text.UTF8Encoding(true));
            File.WriteAllText(csvPath, LatestReport.ToCsv(), new System.Text.UTF8Encoding(true));

            AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã lưu báo cáo CPU: {txtPath}");
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã lưu dữ liệu từng giây (CSV): {csvPath}");
            return true;
        }
        catch (Exception ex)
        {
            // The out paths may already be set here even though writing failed, so callers should
            // rely on the return value.
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Lỗi xuất file báo cáo/CSV: {ex.Message}");
            return false;
        }
    }
}
