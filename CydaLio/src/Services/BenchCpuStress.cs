/*
 * Stress-tests the CPU and checks that its results stay correct. The static constructor builds
 * fixed 64x64 float matrices and an integer buffer from a seeded shift-xor generator, then records
 * the reference checksum and hash of computing on them. RunAsync's workers repeat the same work on
 * private clones and count every mismatch as an error, first with one worker pinned to each
 * logical processor in turn (stage 1, if configured) and then with many threads for the remaining
 * time (stage 2). A one-second sampling loop reads clock, temperature, power and per-processor
 * usage into onTick stats and the report's time series, while the workers update shared counters
 * through Interlocked and Volatile. A linked cancellation source lets either the caller or a
 * failing worker end the run, after which the power plan is restored and the report is completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CydaLio.Core;

namespace CydaLio.Services
{
    /// <summary>
    /// Has no instance fields; all per-run state lives in RunAsync locals that the worker lambdas
    /// capture, so separate RunAsync calls do not share counters.
    /// </summary>
    public sealed class BenchCpuStress
    {
        /// <summary>
        /// With 64 per side a multiply does 64*64*64 = 262,144 multiply-adds, which the workers
        /// credit as 524,288 operations.
        /// </summary>
        private const int MatrixDim = 64;
        private const int MatrixElements = MatrixDim * MatrixDim;
        
        // Precomputed deterministic master matrices and masters
        private static readonly float[] MasterA;
        /// <summary>
        /// The master arrays are only read after construction, because workers clone them before
        /// computing.
        /// </summary>
        private static readonly float[] MasterB;
        private static readonly uint[] MasterIntBuf;
        /// <summary>
        /// The reference values are computed once at type initialization on the running machine, so
        /// an error means a later result differs in some bit from that first result.
        /// </summary>
        private static readonly ulong ExpectedMatrixChecksum;
        private static readonly uint ExpectedIntegerHash;

        /// <summary>
        /// One generator state runs through A and B interleaved and then through the integer
        /// buffer, so the inputs and both reference values come out the same on every run.
        /// </summary>
        static BenchCpuStress()
        {
            MasterA = new float[MatrixElements];
            MasterB = new float[MatrixElements];
            // A local struct passed by ref, so each Next call advances this one state rather than
            // a copy.
            Xorshift64Star seed;
            seed.seed = 11400714819323198485UL; // Fibonacci hashing constant (0x9E3779B97F4A7C15)
            for (int i = 0; i < MatrixElements; i++)
            {
                // Next % 2000 gives 0..1999, and dividing by 1000 then subtracting 1 maps that to
                // -1.000..0.999 in steps of 0.001; for example 1500 gives 0.5.
                MasterA[i] = (float)((Next(ref seed) % 2000UL) / 1000.0 - 1.0);
                MasterB[i] = (float)((Next(ref seed) % 2000UL) / 1000.0 - 1.0);
            }

            // A scratch product used only to derive the reference checksum; workers use the same
            // MultiplyMatrices path, so they compute with the same operation order.
            float[] tempC = new float[MatrixElements];
            MultiplyMatrices(MasterA, MasterB, tempC);
            ExpectedMatrixChecksum = CalculateMatrixChecksum(tempC);

            MasterIntBuf = new uint[1024];
            for (int i = 0; i < MasterIntBuf.Length; i++)
            {
                // The cast keeps only the low 32 bits of each 64-bit generator output.
                MasterIntBuf[i] = (uint)Next(ref seed);
            }
            ExpectedIntegerHash = ComputeIntegerAluRound(MasterIntBuf);
        }

        /// <summary>
        /// Computes c = a * b for row-major 64x64 arrays in i-k-j order, so the inner loop walks b
        /// and c along contiguous rows. Clearing c first is required because the loop accumulates
        /// with +=; workers reuse one output array, and without the clear each pass would add onto
        /// the last product and never match the reference. Each array must hold at least
        /// MatrixElements values.
        /// </summary>
        private static void MultiplyMatrices(float[] a, float[] b, float[] c)
        {
            Array.Clear(c, 0, c.Length);
            for (int i = 0; i < MatrixDim; i++)
            {
                int rowIdx = i * MatrixDim;
                for (int k = 0; k < MatrixDim; k++)
                {
                    float valA = a[rowIdx + k];
                    int rowIdxK = k * MatrixDim;
                    for (int j = 0; j < MatrixDim; j++)
                    {
                        // Adds a[i][k] * b[k][j] to c[i][j]. The reference and the workers both
                        // run this exact loop, so any change to the order of the sums changes
                        // float rounding on both sides alike.
                        c[rowIdx + j] += valA * b[rowIdxK + j];
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the raw IEEE bit pattern of each float rather than its value, so any single-bit
        /// difference changes the result, including 0.0 versus -0.0. The running value is
        /// multiplied by 0x100000001B3 and then the whole 32-bit word is xored in, with wrapping
        /// 64-bit arithmetic.
        /// </summary>
        private static ulong CalculateMatrixChecksum(float[] c)
        {
            ulong checksum = 0xCBF29CE484222325UL; // FNV-1a 64-bit offset basis
            for (int i = 0; i < c.Length; i++)
            {
                uint bits = (uint)BitConverter.SingleToInt32Bits(c[i]);
                checksum = (checksum * 0x100000001B3UL) ^ bits;
            }
            return checksum;
        }

        /// <summary>
        /// Runs each word through xor-shift and multiply steps, then folds it into h by xor
        /// followed by a multiply by 0x01000193, all wrapping in the default unchecked context. An
        /// empty buffer returns the starting value unchanged.
        /// </summary>
        private static uint ComputeIntegerAluRound(uint[] buf)
        {
            uint h = 0x811C9DC5U; // FNV-1a 32-bit offset basis
            for (int i = 0; i < buf.Length; i++)
            {
                uint x = buf[i];
                x ^= x >> 16;
                x *= 0x85EBCA77U;
                x ^= x >> 13;
                x *= 0xC2B2AE3DU;
                x ^= x >> 16;
                h = (h ^ x) * 0x01000193U;
            }
            return h;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct Xorshift64Star
        {
            public ulong seed;
        }

        /// <summary>
        /// Advances the state with three shift-xor steps (left 13, right 7, left 17) and returns
        /// the new state. A zero state would stay zero forever, which is why the static constructor
        /// seeds it with a nonzero constant.
        /// </summary>
        private static ulong Next(ref Xorshift64Star r)
        {
            r.seed ^= r.seed << 13;
            r.seed ^= r.seed >> 7;
            r.seed ^= r.seed << 17;
            return r.seed;
        }

        /// <summary>
        /// Sequential layout so Marshal reads each record in field order. RunAsync steps through
        /// the native buffer with Marshal.SizeOf of this struct as the stride, and it uses only
        /// IdleTime, KernelTime and UserTime.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION
        {
            public long IdleTime;
            public long KernelTime;
            public long UserTime;
            public long DpcTime;
            public long InterruptTime;
            public uint InterruptCount;
        }

        /// <summary>
        /// Returns an NTSTATUS in which zero means success; SampleCoreUsage skips a sample on any
        /// other value.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQuerySystemInformation(
            int SystemInformationClass,
            IntPtr SystemInformation,
            int SystemInformationLength,
            out int ReturnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Bit i of the mask selects logical processor i, so only processors 0-63 can be addressed.
        /// In C# a ulong shift count is taken modulo 64, so 1UL &lt;&lt; 64 would become 1 and
        /// select processor 0; the callers' &lt; 64 checks prevent that.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nuint SetThreadAffinityMask(IntPtr hThread, nuint dwThreadAffinityMask);

        /// <summary>
        /// Reads CPU package power (W) from a sensor snapshot, excluding GPU/Radeon/NVIDIA/Battery hardware.
        /// Returns null if no suitable power sensor is found.
        /// </summary>
        public static double? ReadCpuPowerWatts(SensorSnapshot snap)
        {
            // A null snapshot, null item list or empty list returns null, and only Power readings
            // above zero are kept as candidates.
            if (snap == null || snap.Items == null || snap.Items.Count == 0) return null;
            var powers = snap.Items
                .Where(i => i.Type == "Power" && i.Value > 0)
                .ToList();
            if (powers.Count == 0) return null;

            // Tried in this order, and the first candidate that matches anything wins; "CPU
            // Package" is therefore preferred over the looser "Package" or "Total".
            string[] candidates = { "CPU Package", "Package Power", "CPU Total", "Package", "Core Power", "CPU Cores", "PPT", "Total" };
            foreach (var c in candidates)
            {
                // An exact name match is accepted on any hardware. A substring match is accepted
                // only when the hardware name contains none of the excluded words, so a name
                // containing "Package" on excluded hardware is passed over.
                var item = powers.FirstOrDefault(p => p.Name.Equals(c, StringComparison.OrdinalIgnoreCase) ||
                                                     (p.Name.Contains(c, StringComparison.OrdinalIgnoreCase) &&
                                                      !p.Hardware.Contains("GPU", StringComparison.OrdinalIgnoreCase) &&
                                                      !p.Hardware.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                                                      !p.Hardware.Contains("Radeon", StringComparison.OrdinalIgnoreCase) &&
                                                      !p.Hardware.Contains("Battery", StringComparison.OrdinalIgnoreCase)));
                if (item != null) return item.Value;
            }

            // Fallback to the first non-GPU power sensor
            var firstCpu = powers.FirstOrDefault(p =>
                !p.Hardware.Contains("GPU", StringComparison.OrdinalIgnoreCase) &&
                !p.Hardware.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                !p.Hardware.Contains("Radeon", StringComparison.OrdinalIgnoreCase) &&
                !p.Hardware.Contains("Battery", StringComparison.OrdinalIgnoreCase));
            // Null when every positive power reading sits on excluded hardware.
            return firstCpu?.Value;
        }

        /// <summary>
        /// The log callback is invoked directly, and also from worker threads when they report
        /// errors, so it must be non-null and handle concurrent calls. onTick may be null and is
        /// called once per sampled second from this method's loop. Returns the completed report on
        /// normal completion, on stop-on-error and on caller cancellation.
        /// </summary>
        public async Task<CpuStressReport> RunAsync(CpuStressConfig config, Action<string> log, Action<CpuStressStat> onTick, CancellationToken ct)
        {
            var startTime = DateTime.Now;
            int logicalCores = Environment.ProcessorCount;

            // A physical core count of zero or less falls back to the logical processor count.
            var (physCores, l2Bytes, l3Bytes) = CpuTopology.Read();
            int actualPhysCores = physCores > 0 ? physCores : logicalCores;

            using var powerScope = new BenchPowerPlanScope(log);
            log($"Gói nguồn: {powerScope.OriginalName} → {powerScope.ActiveNameDuringTest}");

            var liveStats = new LiveStats();
            liveStats.Sample(); // Warmup

            bool isAdmin = SensorHost.IsRunning;
            string powerSource = powerScope.PowerSourceSummary;

            var report = new CpuStressReport
            {
                StartTime = startTime,
                Config = config,
                CpuName = LiveStats.CpuName,
                LogicalProcessors = logicalCores,
                PhysicalCores = actualPhysCores,
                L2CacheBytes = l2Bytes,
                L3CacheBytes = l3Bytes,
                PowerSource = powerSource,
                OriginalPowerPlan = powerScope.OriginalName,
                ActivePowerPlan = powerScope.ActiveNameDuringTest,
                SwitchedToHighPerf = powerScope.SwitchedSuccessfully,
                PowerPlanWarning = powerScope.SwitchWarning,
                IsAdmin = isAdmin
            };

            log($"Bắt đầu phiên Stress CPU: {report.CpuName} ({actualPhysCores} nhân, {logicalCores} luồng).");
            log($"Nguồn: {powerSource} (Gói nguồn khi test: {report.ActivePowerPlan} | Ban đầu: {report.OriginalPowerPlan}).");

            // The total duration covers both stages, and stage 1 seconds count against it. For
            // example, 10 minutes gives 600 s, 8 logical processors at 10 s each use 80 s, and
            // stage 2 then runs for up to 520 s.
            int totalSeconds = config.TotalDurationMinutes * 60;
            int activeThreads = config.GetActiveThreads();

            // These arrays are indexed by logical processor. Only stage 1 adds to perCoreOps and
            // sets perCoreOpsPerSec; stage 2 adds only to totalOps and maps its errors onto the
            // processor indices.
            var perCoreErrors = new int[logicalCores];
            long totalErrors = 0;

            var perCoreOps = new long[logicalCores];
            long totalOps = 0;

            var perCoreOpsPerSec = new double[logicalCores];

            var coreResults = new List<CpuCoreResult>();
            var clockHistory = new List<double>();
            int multiStartIdx = 0;
            var tempHistory = new List<double>();
            var powerHistory = new List<double>();

            // The default reason; the catch block replaces it only while it is still this default,
            // so a stop-on-error reason survives.
            string stopReason = "Hoàn thành thời gian thử nghiệm";

            // Per-core processor time counters
            int structSize = Marshal.SizeOf<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>();
            // One record per logical processor in unmanaged memory, freed in the finally block.
            IntPtr perfBuffer = Marshal.AllocHGlobal(structSize * logicalCores);

            var lastIdles = new long[logicalCores];
            var lastTotals = new long[logicalCores];

            int outRet;
            // A baseline read so that the first SampleCoreUsage call measures from here. The
            // status is not checked on this call.
            NtQuerySystemInformation(8, perfBuffer, structSize * logicalCores, out outRet);
            for (int i = 0; i < logicalCores; i++)
            {
                var info = Marshal.PtrToStructure<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>(perfBuffer + i * structSize);
                lastIdles[i] = info.IdleTime;
                lastTotals[i] = info.KernelTime + info.UserTime;
            }

            double[] currentCorePercentages = new double[logicalCores];

            // Fills busy percentages per processor from the change since the previous read. For
            // example, a kernel+user delta of 1,000,000 with an idle delta of 250,000 gives 75%.
            // If the query fails, every entry keeps its previous value; if a processor's total did
            // not advance, its entry is left unchanged.
            void SampleCoreUsage(double[] outPercentages)
            {
                int retLen;
                int status = NtQuerySystemInformation(8, perfBuffer, structSize * logicalCores, out retLen);
                if (status != 0) return;

                for (int i = 0; i < logicalCores; i++)
                {
                    var info = Marshal.PtrToStructure<SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION>(perfBuffer + i * structSize);
                    long currIdle = info.IdleTime;
                    long currTotal = info.KernelTime + info.UserTime;

                    long deltaIdle = currIdle - lastIdles[i];
                    long deltaTotal = currTotal - lastTotals[i];

                    // The baseline is updated before the zero check, so the next delta always
                    // starts from this read.
                    lastIdles[i] = currIdle;
                    lastTotals[i] = currTotal;

                    if (deltaTotal > 0)
                    {
                        double percent = ((deltaTotal - deltaIdle) * 100.0) / deltaTotal;
                        outPercentages[i] = Math.Clamp(percent, 0.0, 100.0);
                    }
                }
            }

            // Counts sampling ticks, one per one-second delay, rather than measured wall time.
            int elapsedOverallSec = 0;
            // Linked to the caller's token so a caller cancellation stops everything. Workers
            // cancel this source on stop-on-error without touching ct, which decides whether the
            // catch block runs.
            using var runnerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var rToken = runnerCts.Token;

            try
            {
                // Stage 1: Core-by-core test
                if (config.RunCoreByCore && !rToken.IsCancellationRequested)
                {
                    log($"[Giai đoạn 1] Bắt đầu kiểm tra độc lập từng nhân ({logicalCores} nhân, {config.SecondsPerCore}s/nhân)...");
                    for (int coreIdx = 0; coreIdx < logicalCores && !rToken.IsCancellationRequested; coreIdx++)
                    {
                        log($"Đang ép tải nhân Core #{coreIdx}...");
                        // Starts at zero because each processor's counter is used by exactly one
                        // stage 1 pass.
                        long coreStartOps = 0;
                        var coreClockSamples = new List<double>();
                        var corePowerSamples = new List<double>();
                        double? coreMaxTemp = null;
                        double? coreMaxPower = null;

                        // Launch core-specific high-intensity worker ON A DEDICATED THREAD
                        using var coreCts = CancellationTokenSource.CreateLinkedTokenSource(rToken);
                        // Linked to rToken, so stop-on-error or a caller cancellation also ends
                        // this worker. The using inside the loop disposes it at the end of each
                        // processor's pass.
                        var coreToken = coreCts.Token;
                        // LongRunning gives the worker its own thread, so the affinity mask pins
                        // that thread for the whole pass. The lambda captures the loop variable
                        // coreIdx itself, which holds steady only because the worker is awaited
                        // before the loop advances.
                        var workerTask = Task.Factory.StartNew(() =>
                        {
                            if (coreIdx < 64)
                            {
                                SetThreadAffinityMask(GetCurrentThread(), (nuint)(1UL << coreIdx));
                            }
                            // Private clones so no two workers share buffers; localC is reused
                            // every pass because MultiplyMatrices clears it.
                            float[] localA = (float[])MasterA.Clone();
                            float[] localB = (float[])MasterB.Clone();
                            float[] localC = new float[MatrixElements];
                            uint[] localIntBuf = (uint[])MasterIntBuf.Clone();

                            while (!coreToken.IsCancellationRequested)
                            {
                                MultiplyMatrices(localA, localB, localC);
                                ulong checksum = CalculateMatrixChecksum(localC);
                                if (checksum != ExpectedMatrixChecksum)
                                {
                                    Interlocked.Increment(ref perCoreErrors[coreIdx]);
                                    Interlocked.Increment(ref totalErrors);
                                    log($"[CẢNH BÁO LỖI] Core #{coreIdx} sai kết quả tính toán SIMD! Checksum={checksum:X16}, Expected={ExpectedMatrixChecksum:X16}");
                                    // With StopOnError the worker records the reason, cancels the
                                    // whole run and exits. Without it, the worker keeps going and
                                    // logs and counts the mismatch on every later pass that fails.
                                    if (config.StopOnError)
                                    {
                                        stopReason = $"Phát hiện lỗi tính toán sai lệch tại Core #{coreIdx}";
                                        runnerCts.Cancel();
                                        break;
                                    }
                                }
                                // Credits 2 operations for each of the 262,144 multiply-adds,
                                // whether or not the checksum matched.
                                Interlocked.Add(ref perCoreOps[coreIdx], 64L * 64L * 64L * 2L);
                                Interlocked.Add(ref totalOps, 64L * 64L * 64L * 2L);

                                uint h = ComputeIntegerAluRound(localIntBuf);
                                if (h != ExpectedIntegerHash)
                                {
                                    Interlocked.Increment(ref perCoreErrors[coreIdx]);
                                    Interlocked.Increment(ref totalErrors);
                                    log($"[CẢNH BÁO LỖI] Core #{coreIdx} sai kết quả tính toán Integer ALU! Hash={h:X8}, Expected={ExpectedIntegerHash:X8}");
                                    if (config.StopOnError)
                                    {
                                        stopReason = $"Phát hiện lỗi tính toán sai lệch tại Core #{coreIdx}";
                                        runnerCts.Cancel();
                                        break;
                                    }
                                }
                                // Credits 1024 words x 64 = 65,536 operations for each hash round.
                                Interlocked.Add(ref perCoreOps[coreIdx], 1024L * 64L);
                                Interlocked.Add(ref totalOps, 1024L * 64L);
                            }
                        }, coreToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                        for (int sec = 0; sec < config.SecondsPerCore && !rToken.IsCancellationRequested; sec++)
                        {
                            // The delay ignores cancellation so every tick lasts a full second; a
                            // cancellation is noticed by the loop condition at most one second
                            // later.
                            await Task.Delay(1000, CancellationToken.None);
                            elapsedOverallSec++;

                            liveStats.Sample();
                            SampleCoreUsage(currentCorePercentages);
                            // Falls back to the base clock when the live reading is NaN, so NaN
                            // never enters the clock history.
                            double currentGhz = double.IsNaN(liveStats.CpuGhzNow) ? LiveStats.CpuBaseGhz : liveStats.CpuGhzNow;
                            clockHistory.Add(currentGhz);
                            coreClockSamples.Add(currentGhz);

                            var snap = SensorHost.ReadSnapshot();
                            // Prefers the sensor snapshot's CPU temperature, then the live reading
                            // if it is not NaN, and otherwise null; only non-null values enter the
                            // history.
                            double? currentTemp = (snap != null ? SensorHost.CpuTemperature(snap) : null) ?? (!double.IsNaN(liveStats.CpuTempC) ? (double?)liveStats.CpuTempC : null);
                            if (currentTemp.HasValue)
                            {
                                tempHistory.Add(currentTemp.Value);
                                // On the first reading the ?? seeds the maximum with the reading
                                // itself.
                                coreMaxTemp = Math.Max(coreMaxTemp ?? currentTemp.Value, currentTemp.Value);
                            }

                            double? currentPower = ReadCpuPowerWatts(snap);
                            if (currentPower.HasValue && currentPower.Value > 0.0)
                            {
                                powerHistory.Add(currentPower.Value);
                                corePowerSamples.Add(currentPower.Value);
                                coreMaxPower = Math.Max(coreMaxPower ?? currentPower.Value, currentPower.Value);
                            }

                            // The change in this processor's counter since the previous tick;
                            // because ticks are one-second delays, it serves as operations per
                            // second.
                            long currentTotalOps = Volatile.Read(ref perCoreOps[coreIdx]);
                            double opsPerSec = (double)(currentTotalOps - coreStartOps);
                            coreStartOps = currentTotalOps;
                            perCoreOpsPerSec[coreIdx] = opsPerSec;

                            // The arrays are cloned so the consumer gets a snapshot that later
                            // ticks do not mutate.
                            var stat = new CpuStressStat
                            {
                                ElapsedSec = elapsedOverallSec,
                                RemainingSec = Math.Max(0, totalSeconds - elapsedOverallSec),
                                CurrentStageName = $"Kiểm tra riêng nhân: Core #{coreIdx} ({sec + 1}/{config.SecondsPerCore}s)",
                                TotalOperations = Volatile.Read(ref totalOps),
                                OpsPerSec = opsPerSec,
                                TotalErrors = Volatile.Read(ref totalErrors),
                                CurrentCpuPercent = liveStats.CpuPercent,
                                PerCorePercent = (double[])currentCorePercentages.Clone(),
                                CurrentGhz = currentGhz,
                                AvgGhz = clockHistory.Count > 0 ? clockHistory.Average() : currentGhz,
                                MinGhz = clockHistory.Count > 0 ? clockHistory.Min() : currentGhz,
                                MaxGhz = clockHistory.Count > 0 ? clockHistory.Max() : currentGhz,
                                CurrentTempC = currentTemp,
                                MaxTempC = tempHistory.Count > 0 ? tempHistory.Max() : (double?)null,
                                IsTempAvailable = currentTemp.HasValue,
                                CurrentPowerW = currentPower,
                                MinPowerW = powerHistory.Count > 0 ? powerHistory.Min() : (double?)null,
                                AvgPowerW = powerHistory.Count > 0 ? powerHistory.Average() : (double?)null,
                                MaxPowerW = powerHistory.Count > 0 ? powerHistory.Max() : (double?)null,
                                ActiveCoreIndex = coreIdx,
                                CoreErrorCounts = (int[])perCoreErrors.Clone(),
                                CoreOpsPerSec = (double[])perCoreOpsPerSec.Clone()
                            };

                            // Stage 1 rows never mark throttling; only stage 2 computes it.
                            report.TimeSeries.Add(new CpuTickRecord
                            {
                                Second = elapsedOverallSec,
                                Stage = $"Core-{coreIdx}",
                                CpuPercent = liveStats.CpuPercent,
                                Ghz = currentGhz,
                                TempC = currentTemp,
                                PowerW = currentPower,
                                OpsPerSec = opsPerSec,
                                Errors = Volatile.Read(ref totalErrors),
                                Throttled = false
                            });

                            onTick?.Invoke(stat);
                        }

                        // Stops this processor's worker and waits for it before moving on, so only
                        // one stage 1 worker runs at a time.
                        coreCts.Cancel();
                        try { await workerTask; } catch { }

                        long finalOps = Volatile.Read(ref perCoreOps[coreIdx]);
                        int finalErrors = Volatile.Read(ref perCoreErrors[coreIdx]);
                        // Averages only the clock samples taken while this processor was loaded,
                        // or uses the base clock when there were none.
                        double avgCoreGhz = coreClockSamples.Count > 0 ? coreClockSamples.Average() : LiveStats.CpuBaseGhz;
                        // Divides by the configured seconds, with at least 1, not by the seconds
                        // actually run; for example 1,000,000 operations over a 10 s setting gives
                        // 100,000 per second.
                        double finalOpsPerSec = (double)finalOps / Math.Max(1, config.SecondsPerCore);

                        var coreResult = new CpuCoreResult
                        {
                            CoreIndex = coreIdx,
                            OpsCount = finalOps,
                            OpsPerSec = finalOpsPerSec,
                            ErrorCount = finalErrors,
                            AvgGhz = avgCoreGhz,
                            MaxTempC = coreMaxTemp,
                            AvgPowerW = corePowerSamples.Count > 0 ? corePowerSamples.Average() : (double?)null,
                            MaxPowerW = coreMaxPower
                        };
                        coreResults.Add(coreResult);
                        log($"Hoàn tất Core #{coreIdx}: {finalOpsPerSec:N0} phép tính/s, {finalErrors} lỗi {(finalErrors == 0 ? "(Tốt)" : "(LỖI!)")}.");
                    }
                }

                // Stage 2: Multi-threaded test
                if (!rToken.IsCancellationRequested && elapsedOverallSec < totalSeconds)
                {
                    log($"[Giai đoạn 2] Bắt đầu ép tải đa luồng toàn diện ({activeThreads} luồng tải nặng)...");
                    var workerTasks = new List<Task>();
                    for (int t = 0; t < activeThreads; t++)
                    {
                        // A fresh copy for each iteration, so each worker lambda keeps its own
                        // index even though the loop moves on at once.
                        int threadIdx = t;
                        workerTasks.Add(Task.Factory.StartNew(() =>
                        {
                            // Pins workers only when there is exactly one per logical processor;
                            // otherwise the OS places the threads.
                            if (threadIdx < 64 && activeThreads == logicalCores)
                            {
                                SetThreadAffinityMask(GetCurrentThread(), (nuint)(1UL << threadIdx));
                            }
                            float[] localA = (float[])MasterA.Clone();
                            float[] localB = (float[])MasterB.Clone();
                            float[] localC = new float[MatrixElements];
                            uint[] localIntBuf = (uint[])MasterIntBuf.Clone();

                            while (!rToken.IsCancellationRequested)
                            {
                                MultiplyMatrices(localA, localB, localC);
                                ulong checksum = CalculateMatrixChecksum(localC);
                                if (checksum != ExpectedMatrixChecksum)
                                {
                                    // Modulo maps a thread index onto a processor index when
                                    // threads outnumber logical processors.
                                    int coreMapped = threadIdx % logicalCores;
                                    Interlocked.Increment(ref perCoreErrors[coreMapped]);
                                    Interlocked.Increment(ref totalErrors);
                                    log($"[CẢNH BÁO LỖI] Luồng #{threadIdx} (Core #{coreMapped}) sai kết quả SIMD! Checksum={checksum:X16}, Expected={ExpectedMatrixChecksum:X16}");
                                    if (config.StopOnError)
                                    {
                                        stopReason = $"Phát hiện lỗi tính toán sai lệch tại Luồng #{threadIdx}";
                                        runnerCts.Cancel();
                                        break;
                                    }
                                }
                                // Only the total is updated in this stage, so per-core operation
                                // figures in ticks and the report still reflect stage 1.
                                Interlocked.Add(ref totalOps, 64L * 64L * 64L * 2L);

                                uint h = ComputeIntegerAluRound(localIntBuf);
                                if (h != ExpectedIntegerHash)
                                {
                                    int coreMapped = threadIdx % logicalCores;
                                    Interlocked.Increment(ref perCoreErrors[coreMapped]);
                                    Interlocked.Increment(ref totalErrors);
                                    log($"[CẢNH BÁO LỖI] Luồng #{threadIdx} (Core #{coreMapped}) sai kết quả Integer ALU! Hash={h:X8}, Expected={ExpectedIntegerHash:X8}");
                                    if (config.StopOnError)
                                    {
                                        stopReason = $"Phát hiện lỗi tính toán sai lệch tại Luồng #{threadIdx}";
                                        runnerCts.Cancel();
                                        break;
                                    }
                                }
                                Interlocked.Add(ref totalOps, 1024L * 64L);
                            }
                        }, rToken, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                    }

                    // Marks where stage 2 samples begin in the clock history, so throttling checks
                    // ignore stage 1 single-core clocks.
                    multiStartIdx = clockHistory.Count;
                    long overallStartOps = Volatile.Read(ref totalOps);
                    while (!rToken.IsCancellationRequested && elapsedOverallSec < totalSeconds)
                    {
                        await Task.Delay(1000, CancellationToken.None);
                        elapsedOverallSec++;

                        liveStats.Sample();
                        SampleCoreUsage(currentCorePercentages);
                        double currentGhz = double.IsNaN(liveStats.CpuGhzNow) ? LiveStats.CpuBaseGhz : liveStats.CpuGhzNow;
                        clockHistory.Add(currentGhz);

                        var snap = SensorHost.ReadSnapshot();
                        double? currentTemp = (snap != null ? SensorHost.CpuTemperature(snap) : null) ?? (!double.IsNaN(liveStats.CpuTempC) ? (double?)liveStats.CpuTempC : null);
                        if (currentTemp.HasValue)
                        {
                            tempHistory.Add(currentTemp.Value);
                        }

                        double? currentPower = ReadCpuPowerWatts(snap);
                        if (currentPower.HasValue && currentPower.Value > 0.0)
                        {
                            powerHistory.Add(currentPower.Value);
                        }

                        long currentTotalOps = Volatile.Read(ref totalOps);
                        // The change in the global counter since the previous one-second tick.
                        double opsPerSec = (double)(currentTotalOps - overallStartOps);
                        overallStartOps = currentTotalOps;

                        // Throttling detection: compare average of first 30s vs last 30s
                        bool throttlingDetected = false;
                        double throttlePercent = 0.0;
                        // Needs at least 60 samples so the first 30 and last 30 never overlap; only
                        // samples from stage 2 are compared, so stage 1 single-core clocks are not
                        // the baseline.
                        if (clockHistory.Count - multiStartIdx >= 60)
                        {
                            double avgFirst30 = clockHistory.Skip(multiStartIdx).Take(30).Average();
                            double avgLast30 = clockHistory.Skip(clockHistory.Count - 30).Average();
                            // Throttling means the last 30 samples average more than 15% below the
                            // first 30. For example, 4.0 GHz then 3.2 GHz gives 3.2 < 3.4, so 20%
                            // is reported.
                            if (avgFirst30 > 0.0 && avgLast30 < avgFirst30 * 0.85)
                            {
                                throttlingDetected = true;
                                throttlePercent = (avgFirst30 - avgLast30) / avgFirst30 * 100.0;
                            }
                        }

                        var stat = new CpuStressStat
                        {
                            ElapsedSec = elapsedOverallSec,
                            RemainingSec = Math.Max(0, totalSeconds - elapsedOverallSec),
                            CurrentStageName = $"Ép tải đa luồng ({activeThreads} luồng, {config.ThreadPercent}%)",
                            TotalOperations = currentTotalOps,
                            OpsPerSec = opsPerSec,
                            TotalErrors = Volatile.Read(ref totalErrors),
                            CurrentCpuPercent = liveStats.CpuPercent,
                            PerCorePercent = (double[])currentCorePercentages.Clone(),
                            CurrentGhz = currentGhz,
                            AvgGhz = clockHistory.Count > 0 ? clockHistory.Average() : currentGhz,
                            MinGhz = clockHistory.Count > 0 ? clockHistory.Min() : currentGhz,
                            MaxGhz = clockHistory.Count > 0 ? clockHistory.Max() : currentGhz,
                            CurrentTempC = currentTemp,
                            MaxTempC = tempHistory.Count > 0 ? tempHistory.Max() : (double?)null,
                            IsTempAvailable = currentTemp.HasValue,
                            CurrentPowerW = currentPower,
                            MinPowerW = powerHistory.Count > 0 ? powerHistory.Min() : (double?)null,
                            AvgPowerW = powerHistory.Count > 0 ? powerHistory.Average() : (double?)null,
                            MaxPowerW = powerHistory.Count > 0 ? powerHistory.Max() : (double?)null,
                            IsThrottlingDetected = throttlingDetected,
                            ThrottlingPercent = throttlePercent,
                            ActiveCoreIndex = -1, // all active
                            CoreErrorCounts = (int[])perCoreErrors.Clone(),
                            CoreOpsPerSec = (double[])perCoreOpsPerSec.Clone()
                        };

                        report.TimeSeries.Add(new CpuTickRecord
                        {
                            Second = elapsedOverallSec,
                            Stage = "Multi-Thread",
                            CpuPercent = liveStats.CpuPercent,
                            Ghz = currentGhz,
                            TempC = currentTemp,
                            PowerW = currentPower,
                            OpsPerSec = opsPerSec,
                            Errors = Volatile.Read(ref totalErrors),
                            Throttled = throttlingDetected
                        });

                        onTick?.Invoke(stat);
                    }

                    // Stops the stage 2 workers after time runs out. This cancels only the linked
                    // source, so ct stays uncancelled and no exception follows unless the caller
                    // cancelled.
                    runnerCts.Cancel();
                    // Waits for every worker to leave its loop; the cancellation exceptions from
                    // tasks that never started are swallowed.
                    try { await Task.WhenAll(workerTasks); } catch { }
                }
                // Turns a caller cancellation into an OperationCanceledException for the catch
                // block; stop-on-error cancels only runnerCts, so it is not caught here and keeps
                // its own reason.
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                if (string.IsNullOrEmpty(stopReason) || stopReason == "Hoàn thành thời gian thử nghiệm")
                {
                    stopReason = "Người dùng yêu cầu dừng";
                }
            }
            finally
            {
                // Runs on every path, including exceptions that propagate, in this order: free the
                // buffer, dispose the live stats, then restore the power plan.
                Marshal.FreeHGlobal(perfBuffer);
                liveStats.Dispose();
                powerScope.Restore(log);
            }

            report.EndTime = DateTime.Now;
            // All workers have been awaited by now, except when stage 2 was skipped, so these
            // totals are final.
            report.TotalOperations = Volatile.Read(ref totalOps);
            report.TotalErrors = Volatile.Read(ref totalErrors);
            report.CoreResults = coreResults;

            if (clockHistory.Count > 0)
            {
                report.AvgGhz = clockHistory.Average();
                report.MinGhz = clockHistory.Min();
                report.MaxGhz = clockHistory.Max();

                // Repeats the per-tick check over the full stage 2 history; only this final check
                // sets the report's throttling fields.
                if (clockHistory.Count - multiStartIdx >= 60)
                {
                    double avgFirst30 = clockHistory.Skip(multiStartIdx).Take(30).Average();
                    double avgLast30 = clockHistory.Skip(clockHistory.Count - 30).Average();
                    if (avgFirst30 > 0.0 && avgLast30 < avgFirst30 * 0.85)
                    {
                        report.ThrottlingDetected = true;
                        report.ThrottlingPercent = (avgFirst30 - avgLast30) / avgFirst30 * 100.0;
                    }
                }
            }
            else
            {
                // With no samples, for example when cancelled before the first tick, all three
                // clock figures fall back to the base clock.
                report.AvgGhz = report.MinGhz = report.MaxGhz = LiveStats.CpuBaseGhz;
            }

            // Without any temperature reading, MaxTempC and IsTempAvailable are left at their
            // defaults.
            if (tempHistory.Count > 0)
            {
                report.MaxTempC = tempHistory.Max();
                report.IsTempAvailable = true;
            }

            if (powerHistory.Count > 0)
            {
                report.MinPowerW = powerHistory.Min();
                report.AvgPowerW = powerHistory.Average();
                report.MaxPowerW = powerHistory.Max();
            }

            report.StopReason = stopReason;
            // The summary follows a fixed priority: any computation error first, then throttling,
            // otherwise a pass line.
            if (report.TotalErrors > 0)
            {
                report.OneLineSummary = $"CẢNH BÁO: Phát hiện {report.TotalErrors} lỗi tính toán sai lệch trên CPU! Hệ thống không ổn định.";
            }
            else if (report.ThrottlingDetected)
            {
                report.OneLineSummary = $"Ổn định (0 lỗi), nhưng có hiện tượng giảm xung Throttling ({report.ThrottlingPercent:0.0}%) do quá nhiệt.";
            }
            else
            {
                // Mentions the peak temperature only when at least one reading was recorded.
                string tempCat = report.MaxTempC.HasValue ? $"nhiệt cao nhất {report.MaxTempC.Value:0.0}°C" : "hoàn toàn ổn định";
                report.OneLineSummary = $"ĐẠT CHUẨN: CPU hoạt động hoàn hảo, 0 lỗi tính toán, xung trung bình {report.AvgGhz:0.00} GHz, {tempCat}.";
            }

            return report;
        }
    }
}
