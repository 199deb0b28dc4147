using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>
/// Bộ máy Stress RAM: giữ TargetPercent% RAM khả dụng thành các khối 64 MB, chạy lần lượt các bài
/// 1. Walking bit → 2. Address → 3. Moving inversions → 4. Random inversion → 5. Block move (4 mẫu)
/// theo vòng trong thời lượng cấu hình, rồi 6. Bit fade, rồi (tuỳ chọn) tải SIMD 15 phút.
/// Báo số liệu mỗi giây và trả về <see cref="RamStressReport"/> (kể cả khi bị dừng).
/// </summary>
public sealed class BenchRamStress
{
    /// <summary>
    /// 8,388,608 words × 8 bytes = 67,108,864 bytes, which is 64 MB.
    /// </summary>
    internal const int BlockLongs = 8_388_608;              // 64 MB / 8
    internal const long BlockBytes = BlockLongs * 8L;
    internal const long ReserveBytes = 512L * 1024 * 1024;   // luôn chừa cho hệ thống
    internal const double Gb = 1024.0 * 1024 * 1024;

    /// <summary>
    /// Slot 0 is unused, so test numbers 1–6 index this array directly.
    /// </summary>
    private static readonly string[] TestNames = ["", "Walking bit", "Address", "Moving inversions", "Random inversion", "Block move", "Bit fade"];

    // --- Trạng thái phiên đang chạy (đọc bởi vòng báo mỗi giây) ---
    private readonly long[] _testErrors = new long[7];
    /// <summary>
    /// Workers add to these with Interlocked; the ticker thread reads them with Interlocked.Read.
    /// </summary>
    private long _bytesRead, _bytesWritten;
    private int _blocksVerified, _activeBlock = -1;
    private volatile int _pass, _totalPasses, _testIndex = 1, _bitFadeRemaining;
    private volatile string _testName = "1. Walking bit", _patternName = "";
    private volatile bool _inSimd;
    private readonly List<double> _simdSamples = new();

    #region Windows: bộ nhớ, nguồn điện

    // MEMORYSTATUSEX / GlobalMemoryStatusEx dùng chung của BenchSystem; trạng thái nguồn của PowerInfo (Core).

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSize(nint process, nint min, nint max);

    /// <summary>Đọc RAM vật lý và bộ nhớ ảo (commit: RAM + pagefile). Lỗi đọc → tất cả bằng 0.</summary>
    public static void ReadSystemMemory(out ulong totalPhys, out ulong availPhys, out uint memoryLoad, out ulong pageTotal, out ulong pageAvail)
    {
        // dwLength must be set before the call, or GlobalMemoryStatusEx fails.
        var mem = new BenchSystem.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<BenchSystem.MEMORYSTATUSEX>() };
        if (BenchSystem.GlobalMemoryStatusEx(ref mem))
        {
            totalPhys = mem.ullTotalPhys;
            availPhys = mem.ullAvailPhys;
            memoryLoad = mem.dwMemoryLoad;
            pageTotal = mem.ullTotalPageFile;
            pageAvail = mem.ullAvailPageFile;
        }
        else
        {
            totalPhys = availPhys = pageTotal = pageAvail = 0;
            memoryLoad = 0;
        }
    }

    /// <summary>
    /// True khi máy có pin và đang rút sạc. note: "Pin 76%", "Pin 100% · đang sạc" hoặc
    /// "Không có pin"; rỗng khi không đọc được trạng thái nguồn.
    /// </summary>
    public static bool IsRunningOnBattery(out string note)
    {
        note = "";
        if (!PowerInfo.GetSystemPowerStatus(out var s)) return false;
        if (!s.HasBattery)
        {
            note = "Không có pin";
            return false;
        }
        // A value of 255 is shown as "?".
        string pct = s.BatteryLifePercent == 255 ? "?" : s.BatteryLifePercent.ToString();
        bool charging = (s.BatteryFlag & 8) != 0;
        note = $"Pin {pct}%{(charging ? " · đang sạc" : "")}";
        // Only ACLineStatus 0 (AC offline) counts as running on battery; any other value returns
        // false.
        return s.ACLineStatus == 0;
    }

    /// <summary>Thu gom toàn bộ khối đã cấp phát và trả working set của tiến trình về cho hệ thống.</summary>
    public static void ReleaseProcessMemory()
    {
        try
        {
            // The 64 MB blocks live on the large object heap. CompactOnce makes the next full
            // blocking collection compact it, then the setting resets.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            using var p = Process.GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to trim the working set as far as it can.
            SetProcessWorkingSetSize(p.Handle, -1, -1);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Giải phóng bộ nhớ (Stress RAM)");
        }
    }

    #endregion

    /// <summary>
    /// Số khối 64 MB cho TargetPercent% của RAM khả dụng, luôn chừa 512 MB cho hệ thống.
    /// totalGb / availGb ≤ 0 → đọc RAM hệ thống lúc gọi.
    /// Ví dụ: 16 GB tổng, 8 GB khả dụng, 50% → 4 GB = 64 khối.
    /// </summary>
    public static RamStressPlan CalculatePlan(RamStressConfig cfg, double totalGb, double availGb)
    {
        if (totalGb <= 0 || availGb <= 0)
        {
            ReadSystemMemory(out ulong t, out ulong a, out _, out _, out _);
            totalGb = t / Gb;
            availGb = a / Gb;
        }

        RamStressPlan Invalid(string msg) => new()
        {
            IsValid = false,
            ErrorMessage = msg,
            TargetPercent = cfg.TargetPercent,
            TotalRamGb = totalGb,
            AvailRamGb = availGb
        };

        // The range is inclusive: 10 and 95 are accepted.
        if (cfg.TargetPercent < 10 || cfg.TargetPercent > 95)
            return Invalid("* Dung lượng test không hợp lệ (vui lòng nhập 10–95%).");
        if (cfg.Rounds < 1)
            return Invalid("* Số vòng test tối thiểu là 1 vòng.");
        if (cfg.BitFadeWaitMinutes < 1)
            return Invalid("* Thời gian Bit fade tối thiểu là 1 phút.");
        if (totalGb <= 0)
            return Invalid("* Không đọc được dung lượng RAM hệ thống.");

        double availBytes = availGb * Gb;
        // Example: 8 GB available at 50% gives a 4 GB target and 7.5 GB usable after the 512 MB
        // reserve, so 64 blocks. At 95% the target is 7.6 GB, so the reserve limits it to 7.5 GB,
        // which is 120 blocks.
        double targetBytes = availBytes * cfg.TargetPercent / 100.0;
        double usableBytes = Math.Max(0, availBytes - ReserveBytes);
        bool limited = targetBytes > usableBytes;
        // The cast truncates, so any part of a 64 MB block left over is not tested.
        int blocks = (int)(Math.Min(targetBytes, usableBytes) / BlockBytes);
        if (blocks < 1)
            return Invalid($"* RAM khả dụng quá ít ({availGb:0.00} GB): sau khi chừa {ReserveBytes / (1024 * 1024)} MB cho hệ thống không còn đủ một khối 64 MB để test.");

        return new RamStressPlan
        {
            IsValid = true,
            TargetPercent = cfg.TargetPercent,
            TotalRamGb = totalGb,
            AvailRamGb = availGb,
            BlockCount = blocks,
            LimitedByReserve = limited,
            Rounds = cfg.Rounds,
            BitFadeWaitMinutes = cfg.BitFadeWaitMinutes,
            IncludeSimd = cfg.IncludeSimd,
            OverallTotalMinutes = cfg.OverallTotalMinutes
        };
    }

    public Task<RamStressReport> RunAsync(RamStressConfig cfg, Action<string> log, Action<RamStressStat> tick,
        Action<RamBlockState[], int> blocks, CancellationToken ct)
        => RunCoreAsync(cfg, false, log, tick, blocks, ct);

    /// <summary>Chế độ tải băng thông nặng: chỉ chạy tải SIMD trên toàn bộ khối trong OverallTotalMinutes.</summary>
    public Task<RamStressReport> RunHeavyBandwidthStressAsync(RamStressConfig cfg, Action<string> log, Action<RamStressStat> tick,
        Action<RamBlockState[], int> blocks, CancellationToken ct)
        => RunCoreAsync(cfg, true, log, tick, blocks, ct);

    private async Task<RamStressReport> RunCoreAsync(RamStressConfig cfg, bool heavy, Action<string> log,
        Action<RamStressStat> tick, Action<RamBlockState[], int> onBlocks, CancellationToken ct)
    {
        var plan = CalculatePlan(cfg, 0, 0);
        // The plan is recalculated from live memory at start, so it can differ from a plan shown
        // earlier; the leading "* " marker is removed from the message.
        if (!plan.IsValid) throw new InvalidOperationException(plan.ErrorMessage.TrimStart('*', ' '));

        DateTime start = DateTime.Now;
        var clock = Stopwatch.StartNew();
        var timeline = new List<RamStressStat>();
        var passes = new List<PassRecord>();
        var records = new List<SingleTestRecord>();
        var modules = new List<string>();
        var memory = new List<ulong[]>(plan.BlockCount);
        var states = new RamBlockState[plan.BlockCount];
        SingleTestRecord? bitFadeRecord = null;
        bool stoppedForError = false;
        (long Errors, TimeSpan Duration)? simd = null;
        string powerNote = BenchPowerPlanScope.ReadPowerSource();

        try
        {
            foreach (var m in new MemoryModules().Installed)
                modules.Add($"{m.Slot}: {m.SizeGb:0.#} GB {m.Type} - {m.SpeedMts} MT/s ({m.Manufacturer} {m.PartNumber})");
        }
        catch (Exception ex) { CrashLog.Write(ex, "Đọc SMBIOS (Stress RAM)"); }

        log($"Kế hoạch: {plan.TestedRamGb:0.00} GB ({plan.BlockCount} khối × 64 MB) = {cfg.TargetPercent}% của {plan.AvailRamGb:0.00} GB RAM khả dụng.");
        if (powerNote.StartsWith("Đang dùng PIN")) log("⚠ Máy đang chạy bằng PIN — nên cắm sạc để kết quả ổn định.");

        using var live = new LiveStats();
        using var tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Heavy mode has no passes, so the pass total is 0.
        _totalPasses = heavy ? 0 : cfg.Rounds;
        long lastRead = 0, lastWrite = 0;
        double lastT = 0;

        // Lần báo cuối sau khi dừng (khoảng đo ngắn) chỉ cập nhật trung bình và màn hình, không thành mẫu mỗi giây.
        void EmitTick(bool sample = true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // The interval has a floor of 1 ms, so the final tick that follows a regular tick at
            // once cannot divide by zero.
            double dt = Math.Max(0.001, now - lastT);
            long r = Interlocked.Read(ref _bytesRead), w = Interlocked.Read(ref _bytesWritten);
            double readGbps = (r - lastRead) / Gb / dt, writeGbps = (w - lastWrite) / Gb / dt;
            lastRead = r; lastWrite = w; lastT = now;
            // Only one-second samples taken during the SIMD phase count toward stability; the read
            // and write rates are added together.
            if (sample && _inSimd) lock (_simdSamples) _simdSamples.Add(readGbps + writeGbps);

            ReadSystemMemory(out ulong tot, out ulong av, out uint load, out ulong pt, out ulong pa);
            live.Sample();
            var e = _testErrors;
            var stat = new RamStressStat
            {
                ElapsedSec = (int)now,
                ReadGbps = readGbps,
                WriteGbps = writeGbps,
                TotalRamGb = tot / Gb,
                AvailRamGb = av / Gb,
                UsedRamGb = (tot - av) / Gb,
                RamPercent = load,
                PageFileTotalGb = pt / Gb,
                PageFileUsedGb = (pt - pa) / Gb,
                CpuPercent = live.CpuPercent,
                PowerStateText = powerNote = BenchPowerPlanScope.ReadPowerSource(),
                WalkingBitErrors = e[1],
                AddressTestErrors = e[2],
                MovingInversionsErrors = e[3],
                RandomInversionErrors = e[4],
                BlockMoveErrors = e[5],
                BitFadeErrors = e[6],
                CumulativeErrors = e.Sum(),
                BlocksVerified = Volatile.Read(ref _blocksVerified),
                TotalBlocks = states.Length,
                CoveragePercent = states.Length > 0 ? Volatile.Read(ref _blocksVerified) * 100.0 / states.Length : 0,
                CurrentPass = _pass,
                TotalPasses = _totalPasses,
                CurrentTestIndex = _testIndex,
                CurrentTestName = _testName,
                CurrentPatternName = _patternName,
                BitFadeRemainingSec = _bitFadeRemaining
            };
            if (sample) lock (timeline) timeline.Add(stat);
            tick(stat);
            // Clone so the consumer gets a snapshot; workers keep writing to the live array.
            onBlocks((RamBlockState[])states.Clone(), Volatile.Read(ref _activeBlock));
        }

        // Luồng riêng: các bài chiếm hết luồng của thread pool, nhịp mỗi giây không bị trễ theo.
        var ticker = Task.Factory.StartNew(() =>
        {
            // WaitOne returns true once the token is cancelled, which ends the loop; callback
            // exceptions are logged so one failed tick does not stop later ticks.
            while (!tickCts.Token.WaitHandle.WaitOne(1000))
                try { EmitTick(); } catch (Exception ex) { CrashLog.Write(ex, "Báo số liệu Stress RAM"); }
        }, TaskCreationOptions.LongRunning);

        try
        {
            // CancellationToken.None lets the body start even when ct is already cancelled;
            // cancellation is handled inside, and the finally block still waits for the ticker.
            await Task.Run(() =>
            {
                Allocate(memory, states, log, ct);
                // Allocate fills states in order and stops at the first failure, so trimming to
                // memory.Count keeps memory[i] and states[i] paired; EmitTick captures this
                // variable and sees the trimmed array.
                if (memory.Count < states.Length) states = states[..memory.Count];
                onBlocks((RamBlockState[])states.Clone(), -1);
                // No blocks after a cancellation is not an error; the report is still built.
                if (memory.Count == 0 && !ct.IsCancellationRequested)
                    throw new InvalidOperationException("Không cấp phát được khối RAM nào để test.");

                if (heavy)
                {
                    simd = RunSimd(memory, states, TimeSpan.FromMinutes(cfg.OverallTotalMinutes), log, ct);
                    return;
                }

                stoppedForError = RunPasses(cfg, memory, states, passes, records, log, ct);

                // A null or empty selection means every test runs.
                bool Want(int idx) => cfg.SpecificTestsToRerun is not { Count: > 0 } sel || sel.Contains(idx);
                if (!stoppedForError && !ct.IsCancellationRequested && Want(6))
                {
                    bitFadeRecord = RunBitFade(memory, states, cfg.BitFadeWaitMinutes * 60, log, ct);
                    records.Add(bitFadeRecord);
                    // Bit fade errors block the SIMD phase only when StopOnError is set.
                    stoppedForError = cfg.StopOnError && bitFadeRecord.ErrorCount > 0;
                }
                if (cfg.IncludeSimd && !stoppedForError && !ct.IsCancellationRequested)
                    simd = RunSimd(memory, states, TimeSpan.FromMinutes(RamStressConfig.SimdMinutes), log, ct);
            }, CancellationToken.None);
        }
        finally
        {
            // Order matters here: stop the ticker and wait for it before the final report tick, so
            // EmitTick never runs on two threads and lastRead, lastWrite and lastT hold the totals
            // the report averages are built from.
            tickCts.Cancel();
            await ticker;
            try { EmitTick(sample: false); } catch (Exception ex) { CrashLog.Write(ex, "Báo số liệu Stress RAM"); }
            // Drops the block references held by this list once reporting has finished with them.
            memory.Clear();
        }

        // --- Tổng hợp báo cáo ---
        double[] samples;
        lock (_simdSamples) samples = _simdSamples.ToArray();
        double initialBw = samples.Length > 0 ? samples.Take(30).Average() : 0;
        double finalBw = samples.Length > 0 ? samples.TakeLast(30).Average() : 0;
        // Stability compares the mean of the first 30 one-second samples with the mean of the last
        // 30. Example: 20 GB/s at the start and 17 GB/s at the end give 85%, which passes the 80%
        // threshold. With fewer than 60 samples the two windows overlap.
        double stability = initialBw > 0 ? finalBw / initialBw * 100.0 : 0;
        long totalErrors = _testErrors.Sum();
        bool hasSimd = simd.HasValue;
        bool simdOk = hasSimd && simd!.Value.Errors == 0 && stability >= 80.0;
        int completed = passes.Count(p => p.IsCompleted);

        // User cancellation takes precedence over an error stop when both are true.
        string stopReason = ct.IsCancellationRequested
            ? "Người dùng dừng bài test trước khi hết thời lượng"
            : stoppedForError ? "Dừng ngay khi phát hiện lỗi (đã bật tùy chọn dừng khi có lỗi)" : "Hoàn thành thời lượng cấu hình";
        string summary = heavy
            ? (simdOk ? "ĐẠT — tải băng thông SIMD 0 lỗi bit, băng thông ổn định" : $"CÓ LỖI HOẶC SỤT BĂNG THÔNG — {simd?.Errors ?? 0} lỗi bit SIMD, ổn định {stability:0.0}%")
            : totalErrors > 0
                ? $"CÓ LỖI — phát hiện {totalErrors} lỗi bit trên {plan.TestedRamGb:0.00} GB RAM đã test"
                : ct.IsCancellationRequested
                    ? $"Chưa phát hiện lỗi (đã dừng sớm sau {completed} vòng đầy đủ)"
                    : $"ĐẠT — 0 lỗi bit qua {completed} vòng trên {plan.TestedRamGb:0.00} GB RAM";
        if (!heavy && hasSimd) summary += simdOk ? " · SIMD: ĐẠT" : " · SIMD: CÓ LỖI HOẶC SỤT BĂNG THÔNG";

        log($"Kết thúc: {stopReason}. {summary}.");
        DateTime end = DateTime.Now;
        return new RamStressReport
        {
            StartTime = start,
            EndTime = end,
            Duration = end - start,
            TargetPercent = cfg.TargetPercent,
            TotalRamGb = plan.TotalRamGb,
            TestedRamGb = states.Length * (double)BlockBytes / Gb,
            TotalBlocks = states.Length,
            CompletedPasses = completed,
            IncompletePasses = passes.Count - completed,
            TotalErrors = totalErrors,
            WalkingBitErrors = _testErrors[1],
            AddressTestErrors = _testErrors[2],
            MovingInversionsErrors = _testErrors[3],
            RandomInversionErrors = _testErrors[4],
            BlockMoveErrors = _testErrors[5],
            BitFadeErrors = _testErrors[6],
            // Trung bình = tổng byte ÷ thời gian chạy (lần báo cuối); đỉnh = mẫu mỗi giây cao nhất.
            AvgReadGbps = lastT > 0 ? lastRead / Gb / lastT : 0,
            MaxReadGbps = timeline.Count > 0 ? timeline.Max(s => s.ReadGbps) : 0,
            AvgWriteGbps = lastT > 0 ? lastWrite / Gb / lastT : 0,
            MaxWriteGbps = timeline.Count > 0 ? timeline.Max(s => s.WriteGbps) : 0,
            PeakRamPercent = timeline.Count > 0 ? timeline.Max(s => s.RamPercent) : 0,
            PeakCpuPercent = timeline.Count > 0 ? timeline.Max(s => s.CpuPercent) : 0,
            StopReason = stopReason,
            OneLineSummary = summary,
            PowerStatusNote = powerNote,
            ModulesInfo = modules,
            Passes = passes,
            AllTestRecords = records,
            Timeline = timeline,
            HasSimdResult = hasSimd,
            SimdTotalErrors = simd?.Errors ?? 0,
            SimdDuration = simd?.Duration ?? TimeSpan.Zero,
            BitFadeRecord = bitFadeRecord,
            InitialBandwidthGbps = initialBw,
            FinalBandwidthGbps = finalBw,
            BandwidthStabilityPercent = stability
        };
    }

    /// <summary>Cấp phát từng khối 64 MB, dừng sớm khi RAM khả dụng chạm phần dự phòng.</summary>
    private static void Allocate(List<ulong[]> memory, RamBlockState[] states, Action<string> log, CancellationToken ct)
    {
        for (int i = 0; i < states.Length && !ct.IsCancellationRequested; i++)
        {
            ReadSystemMemory(out _, out ulong avail, out _, out _, out _);
            // Checked before each block against live memory: at least 512 MB + 64 MB = 576 MB must
            // be available, because other processes may have taken memory since the plan was made.
            if ((long)avail < ReserveBytes + BlockBytes)
            {
                log($"RAM khả dụng chỉ còn {avail / Gb:0.00} GB — dừng cấp phát ở {memory.Count} khối.");
                break;
            }
            try
            {
                // Uninitialized contents do no harm, because every test writes a block before it
                // reads it back.
                var block = GC.AllocateUninitializedArray<ulong>(BlockLongs);
                // Chạm mỗi trang 4 KB để hệ thống cấp RAM thật cho khối.
                for (int k = 0; k < block.Length; k += 512) block[k] = 0;
                memory.Add(block);
                // Set only after a successful allocation, so slots after a failure stay in their
                // default state and are trimmed by the caller.
                states[i] = RamBlockState.Allocated;
            }
            catch (OutOfMemoryException)
            {
                log($"Hết bộ nhớ khi cấp phát khối #{i + 1} — dừng cấp phát ở {memory.Count} khối.");
                break;
            }
        }
        log($"Đã cấp phát {memory.Count} khối ({memory.Count * (double)BlockBytes / Gb:0.00} GB).");
    }

    /// <summary>Các vòng bài 1–5 trong WorkDurationMinutes. Trả về true nếu dừng vì có lỗi (StopOnError).</summary>
    private bool RunPasses(RamStressConfig cfg, List<ulong[]> memory, RamBlockState[] states, List<PassRecord> passes,
        List<SingleTestRecord> records, Action<string> log, CancellationToken ct)
    {
        int[] tests = Enumerable.Range(1, 5).Where(i => cfg.SpecificTestsToRerun is not { Count: > 0 } sel || sel.Contains(i)).ToArray();
        // With none of tests 1–5 selected, no pass records are created and this reports no error
        // stop.
        if (tests.Length == 0) return false;

        var workClock = Stopwatch.StartNew();
        TimeSpan budget = TimeSpan.FromMinutes(cfg.WorkDurationMinutes);
        while (!ct.IsCancellationRequested && workClock.Elapsed < budget)
        {
            int passIndex = passes.Count + 1;
            _pass = passIndex;
            var pr = new PassRecord { PassIndex = passIndex };
            // Test 5 patterns are shuffled again on every pass, so pass records can list different
            // orders.
            var patterns = Enum.GetValues<RamPatternKind>().ToArray();
            Random.Shared.Shuffle(patterns);
            foreach (int t in tests) pr.ExecutionOrder.Add($"{t}. {TestNames[t]}");
            if (tests.Contains(5)) pr.PatternOrder.AddRange(patterns.Select(RamStressReport.GetPatternName));
            log($"[Vòng #{passIndex}] Bắt đầu: {string.Join(" → ", pr.ExecutionOrder)}.");

            string? cut = null;
            bool errorStop = false;
            foreach (int t in tests)
            {
                // Test 5 runs once per pattern, with a record for each; the other tests run once
                // with no pattern.
                RamPatternKind?[] items = t == 5 ? patterns.Select(p => (RamPatternKind?)p).ToArray() : [null];
                foreach (var pat in items)
                {
                    var rec = new SingleTestRecord
                    {
                        TestIndex = t,
                        TestName = TestNames[t],
                        PatternName = pat is { } pk ? RamStressReport.GetPatternName(pk) : ""
                    };
                    pr.Tests.Add(rec);
                    // After a cut, the remaining items still go into the pass with 0% coverage so
                    // the pass shows what was skipped, but they are not added to records.
                    if (cut != null) { rec.CoverageNote = "0%"; continue; }

                    bool finished = RunTestItem(rec, memory, states, pat, passIndex, workClock, budget, ct);
                    records.Add(rec);
                    if (rec.ErrorCount > 0) log($"✗ [Vòng #{passIndex}] {t}. {rec.TestName}{(rec.PatternName.Length > 0 ? $" ({rec.PatternName})" : "")}: {rec.ErrorCount} lỗi bit.");
                    // Priority is user stop, then timeout, then error stop; only the last one ends
                    // RunPasses early.
                    if (ct.IsCancellationRequested) cut = "người dùng dừng";
                    else if (!finished) cut = "hết giờ";
                    else if (cfg.StopOnError && rec.ErrorCount > 0) { cut = "dừng do phát hiện lỗi"; errorStop = true; }
                }
            }

            pr.IsCompleted = cut == null;
            pr.Note = cut ?? "";
            passes.Add(pr);
            log($"[Vòng #{passIndex}] {(pr.IsCompleted ? "Hoàn thành" : $"Chưa xong ({cut})")} · {pr.TotalErrors} lỗi.");
            // An error stop returns before the pass-count estimate, since no more passes follow.
            if (errorStop) return true;
            // Ước lượng số vòng sẽ chạy hết thời lượng từ thời gian trung bình mỗi vòng.
            if (pr.IsCompleted)
                _totalPasses = Math.Max(passIndex, (int)Math.Round(budget.TotalSeconds / (workClock.Elapsed.TotalSeconds / passIndex)));
        }
        return false;
    }

    /// <summary>Chạy một bài trên mọi khối (song song). Trả về false nếu hết giờ trước khi phủ hết các khối.</summary>
    private bool RunTestItem(SingleTestRecord rec, List<ulong[]> memory, RamBlockState[] states, RamPatternKind? pattern,
        int pass, Stopwatch workClock, TimeSpan budget, CancellationToken ct)
    {
        int t = rec.TestIndex;
        _testIndex = t;
        _testName = $"{t}. {rec.TestName}";
        _patternName = rec.PatternName;
        // Coverage restarts for each test item, so the one-second figures show progress within the
        // current item.
        Volatile.Write(ref _blocksVerified, 0);
        rec.Executed = true;
        var sw = Stopwatch.StartNew();
        ulong randomPattern = SplitMix((ulong)pass * 0x9E3779B9ul ^ (ulong)Environment.TickCount64);
        long errors = 0;
        int done = 0;
        var moved = CountTraffic(ct);

        Parallel.For(0, memory.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, (i, loop) =>
        {
            // The time budget is checked only before a block starts, so a test can run past the
            // budget by the time one block takes per worker.
            if (ct.IsCancellationRequested || workClock.Elapsed >= budget) { loop.Stop(); return; }
            Span<ulong> buf = memory[i];
            var before = states[i];
            // Fault stays set; other states only move forward from Allocated.
            if (before != RamBlockState.Fault) states[i] = RamBlockState.Writing;
            Volatile.Write(ref _activeBlock, i);
            long e = t switch
            {
                1 => WalkingBit(buf, moved),
                2 => AddressTest(buf, (ulong)i * BlockLongs, moved),
                3 => MovingInversions(buf, 0, moved) + MovingInversions(buf, ulong.MaxValue, moved),
                4 => MovingInversions(buf, randomPattern, moved),
                _ => BlockMove(buf, pattern ?? RamPatternKind.Random, ((ulong)pass << 32) | (uint)i, moved)
            };
            if (e > 0) Interlocked.Add(ref errors, e);
            // Dừng giữa khối: khối chưa kiểm xong, chỉ ghi nhận lỗi đã thấy.
            bool stopped = ct.IsCancellationRequested;
            // A block cut off mid-test with no errors goes back to its previous state, because it
            // was never fully checked; errors seen before the cut are still recorded through
            // Settle.
            if (stopped && e == 0) states[i] = before;
            else Settle(states, i, e, t);
            // A cancelled block is not counted, so coverage shows only fully checked blocks.
            // Running out of time does not cut a block short, because moved only checks ct; a
            // block that has started always finishes.
            if (stopped) return;
            Interlocked.Increment(ref done);
            Interlocked.Increment(ref _blocksVerified);
        });

        rec.ErrorCount = errors;
        rec.Duration = sw.Elapsed;
        rec.CoverageNote = CoverageNote(done, memory.Count);
        // True only when every block finished; RunPasses treats false without cancellation as
        // running out of time.
        return done == memory.Count;
    }

    /// <summary>Bài 6: ghi 0 rồi chờ, kiểm tra; ghi 1 rồi chờ, kiểm tra (mỗi nửa thời gian chờ).</summary>
    private SingleTestRecord RunBitFade(List<ulong[]> memory, RamBlockState[] states, int waitSec, Action<string> log, CancellationToken ct)
    {
        var rec = new SingleTestRecord { TestIndex = 6, TestName = TestNames[6], Executed = true };
        _testIndex = 6;
        _testName = "6. Bit fade";
        _patternName = "";
        var sw = Stopwatch.StartNew();
        long errors = 0;
        int verified = 0;
        // Example: 300 s splits into 150 + 150, and 61 s into 30 + 31, so the odd second goes to
        // the ones phase.
        int firstHalf = waitSec / 2;
        int[] halves = [firstHalf, waitSec - firstHalf];
        ulong[] values = [0, ulong.MaxValue];
        log($"Bài 6 - Bit fade: ghi mẫu, chờ {waitSec} giây rồi kiểm tra dữ liệu còn nguyên.");

        for (int h = 0; h < 2 && !ct.IsCancellationRequested; h++)
        {
            ulong v = values[h];
            Volatile.Write(ref _blocksVerified, 0);
            Parallel.For(0, memory.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
            {
                if (ct.IsCancellationRequested) return;
                if (states[i] != RamBlockState.Fault) states[i] = RamBlockState.Writing;
                memory[i].AsSpan().Fill(v);
                Interlocked.Add(ref _bytesWritten, BlockBytes);
                if (states[i] != RamBlockState.Fault) states[i] = RamBlockState.Allocated;
            });

            for (int s = halves[h]; s > 0 && !ct.IsCancellationRequested; s--)
            {
                // During the zeros phase the countdown also includes the ones-phase wait, so the
                // display counts down the whole remaining wait.
                _bitFadeRemaining = s + (h == 0 ? halves[1] : 0);
                // Waiting on the token's handle ends the one-second sleep early on cancellation.
                ct.WaitHandle.WaitOne(1000);
            }
            _bitFadeRemaining = 0;
            // A cancelled wait skips verification, because the data has not had the full time to
            // fade.
            if (ct.IsCancellationRequested) break;

            // Reset per phase, so coverage reflects the last verification that ran.
            verified = 0;
            Parallel.For(0, memory.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, i =>
            {
                if (ct.IsCancellationRequested) return;
                if (states[i] != RamBlockState.Fault) states[i] = RamBlockState.Verifying;
                Volatile.Write(ref _activeBlock, i);
                long e = CountBitErrors(memory[i], v);
                Interlocked.Add(ref _bytesRead, BlockBytes);
                Settle(states, i, e, 6);
                if (e > 0) Interlocked.Add(ref errors, e);
                Interlocked.Increment(ref verified);
                Interlocked.Increment(ref _blocksVerified);
            });
        }

        rec.ErrorCount = errors;
        rec.Duration = sw.Elapsed;
        rec.CoverageNote = CoverageNote(verified, memory.Count);
        log($"Bài 6 - Bit fade: {(errors == 0 ? "ĐẠT" : $"{errors} lỗi bit")} ({rec.CoverageNote}).");
        return rec;
    }

    /// <summary>Tải SIMD: ghi / đọc kiểm tra liên tục bằng vector trên mọi khối trong khoảng thời gian cho trước.</summary>
    private (long Errors, TimeSpan Duration) RunSimd(List<ulong[]> memory, RamBlockState[] states, TimeSpan duration, Action<string> log, CancellationToken ct)
    {
        _testIndex = 7;
        _testName = "SIMD băng thông";
        _patternName = $"Vector {Vector<ulong>.Count * 64} bit";
        lock (_simdSamples) _simdSamples.Clear();
        _inSimd = true;
        log($"Tải băng thông SIMD ({Vector<ulong>.Count * 64} bit) trong {duration.TotalMinutes:0} phút...");
        var sw = Stopwatch.StartNew();
        long errors = 0;
        int round = 0;
        var moved = CountTraffic(ct);
        while (!ct.IsCancellationRequested && sw.Elapsed < duration)
        {
            int r = round++;
            Volatile.Write(ref _blocksVerified, 0);
            Parallel.For(0, memory.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, (i, loop) =>
            {
                if (ct.IsCancellationRequested || sw.Elapsed >= duration) { loop.Stop(); return; }
                Volatile.Write(ref _activeBlock, i);
                long e = SimdFillVerify(memory[i], ((ulong)r << 32) | (uint)i, moved);
                if (e > 0)
                {
                    Interlocked.Add(ref errors, e);
                    // SIMD errors mark the block as Fault but are never added to _testErrors, so
                    // TotalErrors and the per-test counts leave them out; they are reported only
                    // through the returned tuple.
                    states[i] = RamBlockState.Fault;
                }
                Interlocked.Increment(ref _blocksVerified);
            });
        }
        _inSimd = false;
        log($"SIMD: {errors} lỗi bit sau {SimEngine.Fmt(sw.Elapsed)}.");
        return (errors, sw.Elapsed);
    }

    /// <summary>Cộng lưu lượng ngay sau mỗi lượt ghi / đọc của bài (đo băng thông); false khi người dùng dừng.</summary>
    private Func<long, long, bool> CountTraffic(CancellationToken ct) => (read, written) =>
    {
        Interlocked.Add(ref _bytesRead, read);
        Interlocked.Add(ref _bytesWritten, written);
        return !ct.IsCancellationRequested;
    };

    /// <summary>Khối đã lỗi giữ trạng thái Fault đến hết phiên.</summary>
    private void Settle(RamBlockState[] states, int i, long errors, int test)
    {
        if (errors > 0)
        {
            // Interlocked, because parallel blocks can add to the same test slot at the same time.
            Interlocked.Add(ref _testErrors[test], errors);
            states[i] = RamBlockState.Fault;
        }
        else if (states[i] != RamBlockState.Fault)
        {
            states[i] = RamBlockState.Passed;
        }
    }

    /// <summary>
    /// Example: 30 of 64 blocks gives "46.9% (30/64 khối)".
    /// </summary>
    private static string CoverageNote(int done, int total)
        => total > 0 ? $"{done * 100.0 / total:0.#}% ({done}/{total} khối)" : "0%";

    // ---------------------------------------------------------------------------
    // Các mẫu kiểm tra trên một vùng nhớ. Mỗi hàm ghi rồi đọc lại, trả về số bit sai.
    // moved(byte đọc, byte ghi) được gọi sau mỗi lượt ghi / đọc; trả về false thì dừng ngay.
    // ---------------------------------------------------------------------------

    /// <summary>Bài 1: 64 lượt, từ thứ i mang bit (i + lượt) mod 64 — mọi bit của mọi từ đều được bật riêng.</summary>
    internal static long WalkingBit(Span<ulong> buf, Func<long, long, bool> moved)
    {
        long errors = 0, bytes = buf.Length * 8L;
        for (int shift = 0; shift < 64; shift++)
        {
            // (i + shift) & 63 rotates the set bit by one position each round, so after 64 rounds
            // every word has held every single-bit value. Per 64 MB block that is 4 GB written and
            // 4 GB read.
            for (int i = 0; i < buf.Length; i++) buf[i] = 1UL << ((i + shift) & 63);
            if (!moved(0, bytes)) break;
            for (int i = 0; i < buf.Length; i++) errors += BitOperations.PopCount(buf[i] ^ (1UL << ((i + shift) & 63)));
            if (!moved(bytes, 0)) break;
        }
        return errors;
    }

    /// <summary>Bài 2: mỗi từ chứa địa chỉ của chính nó, rồi phần bù của địa chỉ.</summary>
    internal static long AddressTest(Span<ulong> buf, ulong baseAddress, Func<long, long, bool> moved)
    {
        long errors = 0, bytes = buf.Length * 8L;
        for (int i = 0; i < buf.Length; i++) buf[i] = baseAddress + (ulong)i;
        if (!moved(0, bytes)) return errors;
        for (int i = 0; i < buf.Length; i++) errors += BitOperations.PopCount(buf[i] ^ (baseAddress + (ulong)i));
        if (!moved(bytes, 0)) return errors;
        for (int i = 0; i < buf.Length; i++) buf[i] = ~(baseAddress + (ulong)i);
        if (!moved(0, bytes)) return errors;
        for (int i = 0; i < buf.Length; i++) errors += BitOperations.PopCount(buf[i] ^ ~(baseAddress + (ulong)i));
        moved(bytes, 0);
        return errors;
    }

    /// <summary>Bài 3 / 4: ghi mẫu; đi lên kiểm tra và ghi phần bù; đi xuống kiểm tra phần bù và ghi lại mẫu.</summary>
    internal static long MovingInversions(Span<ulong> buf, ulong pattern, Func<long, long, bool> moved)
    {
        long errors = 0, bytes = buf.Length * 8L;
        ulong inverse = ~pattern;
        buf.Fill(pattern);
        if (!moved(0, bytes)) return errors;
        for (int i = 0; i < buf.Length; i++)
        {
            errors += BitOperations.PopCount(buf[i] ^ pattern);
            buf[i] = inverse;
        }
        // The upward sweep reads and writes every word, so both counters get a full block.
        if (!moved(bytes, bytes)) return errors;
        // The downward sweep runs in the opposite order to the upward one.
        for (int i = buf.Length - 1; i >= 0; i--)
        {
            errors += BitOperations.PopCount(buf[i] ^ inverse);
            buf[i] = pattern;
        }
        moved(bytes, bytes);
        return errors;
    }

    /// <summary>Bài 5: ghi mẫu vào nửa đầu, chép sang nửa sau, kiểm tra cả hai nửa.</summary>
    internal static long BlockMove(Span<ulong> buf, RamPatternKind kind, ulong seed, Func<long, long, bool> moved)
    {
        long errors = 0;
        int half = buf.Length / 2;
        for (int i = 0; i < half; i++) buf[i] = PatternValue(kind, seed, i);
        // Example: a 64 MB block has a half of 4,194,304 words, so 32 MB are written, then copied
        // as 32 MB read and 32 MB written.
        buf[..half].CopyTo(buf.Slice(half, half));
        // Ghi nửa đầu + chép (đọc nửa đầu, ghi nửa sau); kiểm tra đọc cả khối.
        if (!moved(half * 8L, half * 16L)) return errors;
        for (int i = 0; i < half; i++)
        {
            ulong expected = PatternValue(kind, seed, i);
            // Both halves are checked against a freshly computed expected value, not against each
            // other, so a bad bit in the first half is caught even though the copy carried it into
            // the second half.
            errors += BitOperations.PopCount(buf[i] ^ expected) + BitOperations.PopCount(buf[half + i] ^ expected);
        }
        moved(half * 16L, 0);
        return errors;
    }

    /// <summary>Giá trị từ thứ i của mẫu: 0, toàn 1, xen kẽ 0xAA../0x55.., hoặc ngẫu nhiên tái lập được từ seed.</summary>
    internal static ulong PatternValue(RamPatternKind kind, ulong seed, int i) => kind switch
    {
        RamPatternKind.AllZeros => 0,
        RamPatternKind.AllOnes => ulong.MaxValue,
        RamPatternKind.Checkerboard => (i & 1) == 0 ? 0xAAAAAAAAAAAAAAAAul : 0x5555555555555555ul,
        _ => SplitMix(seed + (ulong)i)
    };

    /// <summary>Số bit khác với giá trị mong đợi (kiểm tra Bit fade).</summary>
    internal static long CountBitErrors(ReadOnlySpan<ulong> buf, ulong expected)
    {
        long errors = 0;
        foreach (ulong v in buf) errors += BitOperations.PopCount(v ^ expected);
        return errors;
    }

    /// <summary>Ghi rồi đọc kiểm tra cả vùng bằng Vector&lt;ulong&gt; (giá trị tăng dần từ seed).</summary>
    internal static long SimdFillVerify(Span<ulong> buf, ulong seed, Func<long, long, bool> moved)
    {
        // Trailing words that do not fill a whole vector are neither written nor checked.
        var vectors = MemoryMarshal.Cast<ulong, Vector<ulong>>(buf);
        // Every lane starts at the same mixed seed value, and each next vector is one higher in
        // every lane.
        var start = new Vector<ulong>(SplitMix(seed));
        var one = Vector<ulong>.One;
        var cur = start;
        for (int k = 0; k < vectors.Length; k++)
        {
            vectors[k] = cur;
            cur += one;
        }
        long errors = 0;
        if (!moved(0, buf.Length * 8L)) return errors;
        cur = start;
        for (int k = 0; k < vectors.Length; k++)
        {
            var diff = vectors[k] ^ cur;
            // Lanes are counted only when a vector differs, so the usual error-free case stays
            // vectorized.
            if (diff != Vector<ulong>.Zero)
                for (int lane = 0; lane < Vector<ulong>.Count; lane++) errors += BitOperations.PopCount(diff[lane]);
            cur += one;
        }
        moved(buf.Length * 8L, 0);
        return errors;
    }

    /// <summary>
    /// A SplitMix64 step: the same input always gives the same output, so verification can
    /// regenerate expected values without storing them.
    /// </summary>
    private static ulong SplitMix(ulong x)
    {
        x += 0x9E3779B97F4A7C15ul;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ul;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBul;
        return x ^ (x >> 31);
    }
}
