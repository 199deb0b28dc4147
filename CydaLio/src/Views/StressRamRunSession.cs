/*
 * Holds the one process-wide state of a RAM stress run, so any page can start, watch, stop or
 * export it. StartRun resets the shared properties and starts a background task that runs
 * BenchRamStress in standard or bandwidth mode. The runner's callbacks update the properties and
 * raise LiveTickUpdated and BlocksUpdated. The final report then fills the conclusion and the list
 * of failed tests. RetryFailedTests and the stop methods build on StartRun and its
 * CancellationTokenSource, and log text is routed through the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views
{
    /// <summary>Phiên chạy Stress RAM dùng chung: giao diện chọn RAM và trang test có thể mở/đóng mà vẫn tiếp tục chạy.</summary>
    public sealed class StressRamRunSession
    {
        /// <summary>
        /// Single instance shared by every page, so closing a view does not end the run or lose its
        /// results.
        /// </summary>
        public static StressRamRunSession Shared { get; } = new StressRamRunSession();

        /// <summary>
        /// Guards only the check-and-set of IsRunning, so two StartRun calls racing each other
        /// cannot both launch a run.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource? _runCts;
        private Task? _runningTask;

        public bool IsRunning { get; private set; }
        public TimeSpan Elapsed { get; private set; } = TimeSpan.Zero;
        public TimeSpan Remaining { get; private set; } = TimeSpan.Zero;
        public RamStressStat? LatestStat { get; private set; }
        public RamStressReport? LatestReport { get; private set; }
        public string Conclusion { get; private set; } = "Chưa có kết quả";
        public string StatusNote { get; private set; } = "Sẵn sàng chạy test kiểm tra độ ổn định và lỗi bộ nhớ RAM.";
        public RamStressConfig Config { get; set; } = new RamStressConfig();
        public RamBlockState[] BlockStates { get; private set; } = Array.Empty<RamBlockState>();
        public int ActiveBlockIndex { get; private set; } = -1;

        public List<string> LogLines { get; } = new();
        public List<int> FailedTestIndices { get; } = new();

        public event Action? StateChanged;
        public event Action<RamStressStat>? LiveTickUpdated;
        public event Action<string>? LogAppended;
        public event Action<RamBlockState[], int>? BlocksUpdated;

        /// <summary>
        /// Returns false without touching state if a run is active. Otherwise it resets results,
        /// starts the run on the thread pool and returns true at once, without waiting for the run
        /// to end.
        /// </summary>
        public bool StartRun(RamStressConfig config)
        {
            lock (_gate)
            {
                if (IsRunning) return false;
                IsRunning = true;
            }

            int totalMinutes = config.OverallTotalMinutes;
            Config = config;
            Elapsed = TimeSpan.Zero;
            // Remaining starts at the full planned length, for example OverallTotalMinutes 30
            // gives 30:00, and each tick recomputes it from elapsed seconds.
            Remaining = TimeSpan.FromMinutes(totalMinutes);
            Conclusion = config.Mode == RamRunMode.HeavyBandwidthBurn 
                ? "Đang tải băng thông nặng RAM (SIMD)..." 
                : (config.IncludeSimd ? "Đang chạy bài test tổng hợp RAM (các bài test + SIMD)..." : "Đang chạy bài test tổng hợp các bài test RAM...");
            StatusNote = $"Đang cấp phát {config.TargetPercent}% RAM khả dụng...";
            LatestStat = null;
            LatestReport = null;
            LogLines.Clear();
            FailedTestIndices.Clear();

            // A fresh token source per run; RequestStop cancels whichever one is current.
            _runCts = new CancellationTokenSource();
            var ct = _runCts.Token;

            string simdSuffix = config.IncludeSimd ? " + 15 phút SIMD" : "";
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Khởi tạo phiên test Stress RAM ({config.TargetPercent}% RAM khả dụng, {config.Rounds} vòng ({config.WorkDurationMinutes} phút) + {config.BitFadeWaitMinutes} phút Bit fade{simdSuffix}).");

            var runner = new BenchRamStress();
            // All report handling, error capture and cleanup happen inside this task, and
            // _runningTask lets StopAndWaitAsync await it.
            _runningTask = Task.Run(async () =>
            {
                try
                {
                    RamStressReport report;
                    if (config.Mode == RamRunMode.HeavyBandwidthBurn)
                    {
                        report = await runner.RunHeavyBandwidthStressAsync(
                            config,
                            (msg) => AppendLog($"[{DateTime.Now:HH:mm:ss}] {msg}"),
                            (stat) =>
                            {
                                LatestStat = stat;
                                Elapsed = TimeSpan.FromSeconds(stat.ElapsedSec);
                                // Clamped at zero so an overrun never shows negative time: 30
                                // minutes is 1800 s, and at ElapsedSec 1850 the result is 0 rather
                                // than -50.
                                int remainingSec = Math.Max(0, totalMinutes * 60 - stat.ElapsedSec);
                                Remaining = TimeSpan.FromSeconds(remainingSec);
                                // Bandwidth mode shows ReadGbps doubled, so a ReadGbps of 12.5 is
                                // displayed as 25.0 GB/s.
                                StatusNote = $"[SIMD] Băng thông: {stat.ReadGbps * 2:0.0} GB/s · Đã chạy {SimEngine.Fmt(Elapsed)} · Lỗi: {stat.CumulativeErrors}";
                                LiveTickUpdated?.Invoke(stat);
                            },
                            (states, active) =>
                            {
                                BlockStates = states;
                                ActiveBlockIndex = active;
                                BlocksUpdated?.Invoke(states, active);
                            },
                            ct);
                    }
                    else
                    {
                        report = await runner.RunAsync(
                            config,
                            (msg) => AppendLog($"[{DateTime.Now:HH:mm:ss}] {msg}"),
                            (stat) =>
                            {
                                LatestStat = stat;
                                Elapsed = TimeSpan.FromSeconds(stat.ElapsedSec);
                                int remainingSec = Math.Max(0, totalMinutes * 60 - stat.ElapsedSec);
                                Remaining = TimeSpan.FromSeconds(remainingSec);
                                // The pattern segment is added only when the runner reports a
                                // pattern name; otherwise the note ends at the test name.
                                string testName = !string.IsNullOrEmpty(stat.CurrentPatternName) ? " · Mẫu: " + stat.CurrentPatternName : "";
                                StatusNote = $"[Vòng #{stat.CurrentPass}] {stat.CurrentTestName}{testName} · Đọc {stat.ReadGbps:0.00} GB/s · Ghi {stat.WriteGbps:0.00} GB/s · Lỗi: {stat.CumulativeErrors}";
                                LiveTickUpdated?.Invoke(stat);
                            },
                            (states, active) =>
                            {
                                BlockStates = states;
                                ActiveBlockIndex = active;
                                BlocksUpdated?.Invoke(states, active);
                            },
                            ct);
                    }

                    LatestReport = report;
                    Conclusion = report.OneLineSummary;
                    StatusNote = $"Đã kết thúc: {report.StopReason}. Đọc TB: {report.AvgReadGbps:0.00} GB/s, Ghi TB: {report.AvgWriteGbps:0.00} GB/s.";

                    // Rebuilt from the report with duplicates removed: records where test 3 fails
                    // twice and test 5 once give [3, 5], which RetryFailedTests reuses.
                    FailedTestIndices.Clear();
                    foreach (var rec in report.AllTestRecords)
                    {
                        if (!rec.Passed && !FailedTestIndices.Contains(rec.TestIndex))
                        {
                            FailedTestIndices.Add(rec.TestIndex);
                        }
                    }

                    AppendLog($"[{DateTime.Now:HH:mm:ss}] BÀI TEST HOÀN TẤT: {Conclusion}.");
                }
                catch (Exception ex)
                {
                    // Any exception from the runner ends up here as the conclusion, so the UI
                    // shows a message instead of the task faulting unobserved.
                    Conclusion = "Lỗi ngoại lệ: " + ex.Message;
                    StatusNote = "Dừng do lỗi: " + ex.Message;
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] LỖI: {ex.Message}");
                }
                finally
                {
                    // Cleared before StateChanged fires so handlers see the run as finished. This
                    // block runs on a thread-pool thread, so handlers here are not on the UI
                    // thread.
                    lock (_gate) IsRunning = false;
                    BenchRamStress.ReleaseProcessMemory();
                    StateChanged?.Invoke();
                }
            });

            // Raised on the caller's thread after the task is launched so listeners pick up
            // IsRunning = true and the reset values.
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns false when nothing has failed or a run is active. It starts a standard-mode run
        /// limited to the failed test indices.
        /// </summary>
        public bool RetryFailedTests()
        {
            if (FailedTestIndices.Count == 0 || IsRunning) return false;

            var config = new RamStressConfig
            {
                TargetPercent = Config.TargetPercent,
                Rounds = Config.Rounds,
                BitFadeWaitMinutes = Config.BitFadeWaitMinutes,
                StopOnError = Config.StopOnError,
                IncludeSimd = Config.IncludeSimd,
                SpecificTestsToRerun = new List<int>(FailedTestIndices),
                Mode = RamRunMode.StandardStress
            };

            // AppendLog only queues the message. When called on the UI thread it is added after
            // StartRun's synchronous LogLines.Clear, so it survives the reset.
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Bắt đầu chạy lại CHỈ các bài test bị lỗi ({string.Join(", ", FailedTestIndices.Select(i => $"Bài {i}"))})...");
            return StartRun(config);
        }

        /// <summary>
        /// Only signals cancellation and returns at once. The run ends when the runner honours the
        /// token, and the task's finally block resets IsRunning.
        /// </summary>
        public void RequestStop(string reason = "Người dùng yêu cầu dừng")
        {
            if (!IsRunning || _runCts == null) return;
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Yêu cầu dừng: {reason}...");
            StatusNote = "Đang dừng bài test và giải phóng bộ nhớ...";
            // Any exception from Cancel is ignored, so a stop request never throws to the caller.
            try { _runCts.Cancel(); } catch { }
        }

        /// <summary>
        /// Cancels, then waits for the background task to finish, ignoring its exceptions. If no
        /// run was ever started it just releases memory.
        /// </summary>
        public async Task StopAndWaitAsync(string reason = "Đã dừng bài test")
        {
            RequestStop(reason);
            if (_runningTask != null)
            {
                try { await _runningTask; } catch { }
            }
            // Called even though the task's finally block also releases memory, so memory is
            // released after the wait even when no task exists.
            BenchRamStress.ReleaseProcessMemory();
        }

        public void AppendLog(string message)
        {
            // Every change to the log list and every LogAppended call happens on the WPF
            // dispatcher thread. With no Application or dispatcher, the message is silently
            // dropped.
            Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                LogLines.Add(message);
                // Keeps at most 1000 lines by dropping the oldest, so the 1001st message removes
                // the first.
                if (LogLines.Count > 1000) LogLines.RemoveAt(0);
                LogAppended?.Invoke(message);
            });
        }

        /// <summary>
        /// Returns false if no report exists yet or if writing fails. The out paths start empty,
        /// but after a failure they may already hold the names that were built.
        /// </summary>
        public bool ExportReportAndCsv(out string txtPath, out string csvPath)
        {
            txtPath = "";
            csvPath = "";
            if (LatestReport == null) return false;

            try
            {
                var dirPath = TiDirs.Report("BaoCao");
                Directory.CreateDirectory(dirPath);
                var safeModelName = SysTools.SafeName(SysTools.Model());
                // Falls back to a fixed name when the sanitized model name is empty, so the file
                // name never has an empty segment.
                if (string.IsNullOrEmpty(safeModelName)) safeModelName = "May";
                // One timestamp is shared by both files so the text report and the CSV pair up by
                // name.
                var timeStr = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string prefix = Config.Mode == RamRunMode.HeavyBandwidthBurn ? "EpTai_BangThong_RAM" : "EpTai_RAM";

                txtPath = Path.Combine(dirPath, $"{prefix}_{safeModelName}_{timeStr}.txt");
                csvPath = Path.Combine(dirPath, $"{prefix}_{safeModelName}_{timeStr}.csv");

                // Written as UTF-8 with a byte-order mark so readers can detect the encoding of
                // the Vietnamese text.
                File.WriteAllText(txtPath, LatestReport.ToTextSummary(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                File.WriteAllText(csvPath, LatestReport.ToCsv(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã lưu báo cáo: {txtPath}");
                AppendLog($"[{DateTime.Now:HH:mm:ss}] Đã lưu dữ liệu từng giây (CSV): {csvPath}");
                return true;
            }
            catch (Exception ex)
            {
                AppendLog($"[{DateTime.Now:HH:mm:ss}] Lỗi xuất file báo cáo/CSV: {ex.Message}");
                return false;
            }
        }
    }
}
