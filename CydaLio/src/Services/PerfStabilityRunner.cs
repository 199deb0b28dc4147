/*
 * Plans and runs a timed stability session that loads CPU, RAM and GPU in sequential segments,
 * each segment starting only its chosen groups at once. GenerateRandomSegments builds the ordered
 * plan of PerfSegmentResult items. RunAsync walks that plan in order: it starts one workload task
 * per group under a per-segment linked cancellation source, and polls telemetry once a second to
 * fill each segment's summaries and the report's time series. It also pauses for a rest between
 * segments. The RAM workload publishes the gigabytes it holds through a volatile field that the
 * polling loop reads from another thread. Cancelling the caller's token stops the current segment,
 * tears down its workloads and ends the run with a report marked as not completed.
 */
using System.Diagnostics;

namespace CydaLio.Services;

/// <summary>
/// Core Orchestrator driving feature-level segmented isolation stability tests (CPU, RAM, GPU)
/// with strict scheduling, instant lifecycle teardown, and retained telemetry statistics.
/// </summary>
public sealed class PerfStabilityRunner
{
    /// <summary>
    /// Divide the total stability check duration into 3-6 equal, interleaved feature isolation segments.
    /// - 60 seconds: 3 segments x 20s
    /// - 120 seconds: 3 segments x 40s
    /// - 180 seconds: 4 phiên x 45 giây
    /// - 240 seconds: 4 phiên x 60 giây
    /// - 300 seconds: 5 phiên x 60 giây
    /// - 360 seconds: 6 phiên x 60 giây
    ///
    /// Design: Introduces variations of Single, Combo, and Full layers, while randomly
    /// SHUFFLING the relative sequence of CPU, RAM, and GPU inside each layer. This
    /// ensures no layer concurrency repeats in exactly the same internal cycle, preventing rhythmic harmonic heat stacking.
    /// </summary>
    public static List<PerfSegmentResult> GenerateRandomSegments(PerfRunMode mode, int totalDurationMinutes)
    {
        // Uses the process-wide shared generator, so plans differ from call to call and cannot be
        // reproduced from a seed.
        Random rnd = Random.Shared;
        // Durations below one minute, including zero or negative input, are raised to a 60-second
        // session.
        int totalSec = Math.Max(60, totalDurationMinutes * 60);

        // Maps minutes to a segment count of 3 to 6. One minute or less and 2 minutes give 3, 3–4
        // give 4, and 5 and 6 give themselves. Anything longer is capped at 6, so a 10-minute
        // session gets six 100-second segments.
        int segmentsCount = totalDurationMinutes switch
        {
            <= 1 => 3,
            2 => 3,
            >= 3 and <= 4 => 4,
            >= 5 and <= 6 => totalDurationMinutes,
            _ => 6
        };

        // Splits the session evenly between segments. For 4 minutes this is 240 / 4 = 60 seconds
        // each with remainder 0.
        int baseTime = totalSec / segmentsCount;
        int remainder = totalSec % segmentsCount;

        var planList = new List<PerfSegmentResult>(segmentsCount);
        // With no previous kind, the first segment's choice is unconstrained.
        PerfSegmentKind? lastKind = null;
        // Holds the sorted group set of the last segment whose selection was accepted; each new
        // candidate is compared against it.
        string lastFingerprint = "";

        for (int i = 0; i < segmentsCount; i++)
        {
            // Segment i gets one extra second while i is below the remainder, so the durations
            // always sum back to totalSec.
            int dur = baseTime + (i < remainder ? 1 : 0);

            PerfSegmentKind assignedKind;

            // Resolve locked modes directly or pick Semi-Random variations
            if (mode == PerfRunMode.LockSingle1Of3)
            {
                // Locked modes give every segment the same kind; only the group selection still
                // varies.
                assignedKind = PerfSegmentKind.Single1Of3;
            }
            else if (mode == PerfRunMode.LockCombo2Of3)
            {
                assignedKind = PerfSegmentKind.Combo2Of3;
            }
            else if (mode == PerfRunMode.LockFull3Of3)
            {
                assignedKind = PerfSegmentKind.Full3Of3;
            }
            else
            {
                // Semi-random modes draw a kind uniformly from the three.
                PerfSegmentKind[] options = [PerfSegmentKind.Single1Of3, PerfSegmentKind.Combo2Of3, PerfSegmentKind.Full3Of3];
                assignedKind = options[rnd.Next(options.Length)];

                // Usually avoid back-to-back repeats of the same pattern group layer
                if (lastKind.HasValue && assignedKind == lastKind.Value && rnd.NextDouble() < 0.75)
                {
                    // When the draw repeats the previous kind, it is redrawn from the two other
                    // kinds with 75% probability. A repeat therefore survives with a chance of 1/3
                    // × 1/4 = 1/12 per segment.
                    PerfSegmentKind[] alternatives = options.Where(k => k != lastKind.Value).ToArray();
                    assignedKind = alternatives[rnd.Next(alternatives.Length)];
                }
            }

            // Remembered for the next iteration's repeat check.
            lastKind = assignedKind;
            // The kind sets how many of the three groups run together: one, two, or all three.
            int itemCount = assignedKind switch
            {
                PerfSegmentKind.Single1Of3 => 1,
                PerfSegmentKind.Combo2Of3 => 2,
                _ => 3
            };

            // Try up to 5 random shuffles so this segment's internal item set
            // differs from the immediately preceding segment layout
            List<PerfGroup> finalGroups = new();
            // Each attempt shuffles, takes the first itemCount groups, and accepts the set if it
            // differs from the previous segment's. Full segments accept at once because all three
            // is the only possible set. If all five attempts repeat, the last one is used anyway
            // and lastFingerprint stays unchanged.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                List<PerfGroup> items = [PerfGroup.Cpu, PerfGroup.Ram, PerfGroup.Gpu];

                // Fisher-Yates internal sequence shuffle
                for (int j = items.Count - 1; j > 0; j--)
                {
                    // Fisher–Yates step: swaps position j with a uniform index in 0..j, giving
                    // every ordering equal probability.
                    int swapIdx = rnd.Next(j + 1);
                    (items[j], items[swapIdx]) = (items[swapIdx], items[j]);
                }

                // Pick top N items and canonicalize to stable internal array indexing
                finalGroups = items.Take(itemCount).OrderBy(g => (int)g).ToList();
                // Sorting by enum value makes the fingerprint depend only on which groups were
                // chosen, not on their shuffled order. It also fixes the order in which groups are
                // started and listed, so the shuffle affects selection only.
                string candidateFingerprint = string.Join("+", finalGroups.Select(g => g.ShortName()));

                if (itemCount == 3 || candidateFingerprint != lastFingerprint)
                {
                    // Only accepted sets update the fingerprint.
                    lastFingerprint = candidateFingerprint;
                    break;
                }
            }

            // Each planned segment starts Queued with a one-based index; its telemetry fields are
            // left for RunAsync to reset and fill.
            planList.Add(new PerfSegmentResult
            {
                SegmentIndex = i + 1,
                Kind = assignedKind,
                Groups = finalGroups,
                PlannedSeconds = dur,
                State = PerfModuleState.Queued,
                StatusNote = $"Chờ đoạn #{i + 1}"
            });
        }

        return planList;
    }

    /// <summary>
    /// 8,388,608 longs × 8 bytes = 67,108,864 bytes = 64 MiB, matching RamChunkBytes; the two must
    /// change together.
    /// </summary>
    private const int RamChunkLongs = 8_388_608; // 64 MB chunk
    private const long RamChunkBytes = 67_108_864L;
    /// <summary>
    /// Available memory the RAM workload tries to leave untouched: 480 MiB. It both caps the
    /// allocation target and stops the fill early.
    /// </summary>
    private const long KeepSystemFreeBytes = 480L * 1024 * 1024; // Safety reserve overhead
    /// <summary>
    /// Gigabytes currently held by the RAM workload. The worker thread writes it and the polling
    /// loop reads it, hence Volatile access on both sides. It is reset to 0 when the workload or
    /// the run ends.
    /// </summary>
    private double _currentRamHeldGb = 0;
    public double CurrentRamHeldGb => Volatile.Read(ref _currentRamHeldGb);

    /// <summary>
    /// Runs the configured segments SEQUENTIALLY (items within a segment run concurrently)
    /// and returns the stability report.
    /// </summary>
    public async Task<PerfStabilityReport> RunAsync(
        PerfStabilityConfig config,
        IReadOnlyList<GpuAdapterInfo> adapters,
        Func<(double CpuPct, double CpuGhz, double? CpuTemp, double RamPct, double RamUsed, double RamTotal, double RamAvail, double GpuPct, double? GpuTemp, double GpuVramUsed, double GpuVramTotal, int GpuClockMhz, string GpuName, double? PowerWatts, string PowerSource, bool IsEstimated)> readTelemetry,
        Action<string> log,
        Action<PerfLiveSnapshot, IReadOnlyList<PerfSegmentResult>> onTick,
        CancellationToken ct)
    {
        // Local wall-clock start, paired with the EndTime set in the finally block.
        DateTime start = DateTime.Now;

        (int physicalCores, long l2Kb, long l3Kb) coreCounts = CydaLio.Core.CpuTopology.Read();
        int knownPhysical = coreCounts.physicalCores;
        int knownLogical = Math.Max(1, Environment.ProcessorCount);
        // Falls back to the logical count when topology reports no physical cores, so the report
        // never shows zero.
        if (knownPhysical <= 0)
        {
            knownPhysical = knownLogical;
        }

        BenchSystem.ReadMemory(out ulong totalBytes, out ulong availBytes, out uint memPct);
        // Converts bytes to GiB; for example, 17,179,869,184 bytes gives 16.0.
        double ramTotalGb = totalBytes / (double)(1024L * 1024 * 1024);

        // The battery warning below checks this string's prefix, so both messages must keep their
        // current opening words.
        string batteryStatus = BenchRamStress.IsRunningOnBattery(out string pwrText)
            ? $"Đang dùng PIN ({pwrText}) - Khuyến nghị cắm sạc AC"
            : $"Đang cắm sạc AC ({pwrText})";

        bool adminState = CydaLio.Core.Elevation.IsAdmin;
        // Prefers the first discrete adapter, else the first listed. It is null when the list is
        // empty, in which case the GPU workload only waits for cancellation.
        GpuAdapterInfo? primaryGpu = adapters.FirstOrDefault(a => a.IsDiscrete) ?? adapters.FirstOrDefault();
        string gpuLabel = primaryGpu != null
            ? $"{primaryGpu.Name} ({primaryGpu.KindLabel}, VRAM {primaryGpu.VramText})"
            : "Không tìm thấy card đồ họa DXGI";

        PerfStabilityReport report = new()
        {
            StartTime = start,
            Config = config,
            CpuName = CydaLio.Core.LiveStats.CpuName,
            PhysicalCores = knownPhysical,
            LogicalCores = knownLogical,
            TotalRamGb = ramTotalGb,
            GpuSummary = gpuLabel,
            PowerSource = batteryStatus,
            IsAdmin = adminState
        };

        // Initialize metrics limits for each segment
        foreach (PerfSegmentResult seg in config.Segments)
        {
            // These segment objects are shared between config.Segments and report.SegmentResults,
            // so updates made during the run appear in both. Clearing them here keeps values from
            // an earlier run of the same plan out of this report.
            seg.ActualSeconds = 0;
            seg.AvgLoadSummary = "—";
            seg.MaxTempC = null;
            seg.AvgClockSummary = "—";
            seg.IssueCount = 0;
            seg.State = PerfModuleState.Queued;
            seg.StatusNote = $"Chờ đoạn #{seg.SegmentIndex}";
            report.SegmentResults.Add(seg);
        }

        // SEQUENTIAL ARCHITECTURE: Total duration = sum(segment durations) + inter-segment rests
        int totalSessionSec = config.GetTotalSessionSecondsWithRest();
        // Counts every second spent in segments and in rests. It drives TotalElapsedSec,
        // TotalRemainingSec and the even-second sampling.
        int sessionElapsedSec = 0;

        // Thermal monitoring triggers
        bool cpuTempWarned = false;
        // Each thermal warning is logged at most once per run, however long the temperature stays
        // high.
        bool gpuTempWarned = false;
        // Only positive power readings are collected; the average and maximum are recomputed over
        // the whole list on each tick.
        List<double> powerSamples = new();
        string powerSourceNote = "";

        log($"BẮT ĐẦU PHIÊN KIỂM TRA ĐỘ ỔN ĐỊNH ({config.GetModeDisplayName()}).");
        log($"Chuỗi {config.Segments.Count} đoạn đã chọn: {config.GetSegmentsFlowSummaryText()}.");
        log($"Điều kiện chạy: Nguồn [{batteryStatus}] · Quyền Admin: {(adminState ? "Có" : "Không")}.");
        if (batteryStatus.StartsWith("Đang dùng PIN"))
        {
            log("⚠ CẢNH BÁO NGUỒN ĐIỆN: Máy đang chạy bằng PIN. Hiệu năng xung nhịp có thể bị giới hạn.");
        }

        // Keeps the system awake for the run; it is switched back off in the finally block. The
        // power plan scope below is disposed when the method returns.
        BenchSystem.KeepAwake(true);
        using BenchPowerPlanScope powerScope = new(msg => log(msg));

        // Reads one telemetry sample, updates the power statistics and thermal warnings, pushes a
        // live snapshot to onTick, and on even session seconds appends a time-series sample.
        // segIdx is the running segment, or during rests the upcoming one; isResting tells which
        // case applies.
        void UpdateUiState(int segIdx, bool isResting, int segRemain, string headline, string subline)
        {
            (double cpuActualPct, double cpuGhz, double? cpuTemp, double ramActualPct, double ramUsedGb, double ramTotalGb, double ramAvailGb, double gpuActualPct, double? gpuTemp, double gpuVramUsedGb, double gpuVramTotalGb, int gpuClockMhz, string gpuShortName, double? totalPowerWsNow, string pSource, bool pEst) = readTelemetry();
            double ramHeldGb = Volatile.Read(ref _currentRamHeldGb);

            if (totalPowerWsNow.HasValue && totalPowerWsNow.Value > 0)
            {
                powerSamples.Add(totalPowerWsNow.Value);
                powerSourceNote = pSource;
                report.TotalPowerSourceNote = powerSourceNote;
                report.AvgTotalPowerW = powerSamples.Average();
                report.MaxTotalPowerW = powerSamples.Max();
            }

            // 92 °C for the CPU and 86 °C for the GPU trigger the one-time warnings; a missing
            // reading never triggers one.
            if (!cpuTempWarned && cpuTemp.HasValue && cpuTemp.Value >= 92)
            {
                cpuTempWarned = true;
                log($"⚠ CẢNH BÁO NHIỆT ĐỘ CPU: Đạt {cpuTemp.Value:0.0} °C trong lúc tải.");
            }
            if (!gpuTempWarned && gpuTemp.HasValue && gpuTemp.Value >= 86)
            {
                gpuTempWarned = true;
                log($"⚠ CẢNH BÁO NHIỆT ĐỘ GPU: Đạt {gpuTemp.Value:0.0} °C trong lúc tải.");
            }

            // During rests, or with an out-of-range index, no group is active, so CpuActiveThreads
            // reports 0.
            IReadOnlyList<PerfGroup> activeGroups = isResting || segIdx < 0 || segIdx >= config.Segments.Count
                ? Array.Empty<PerfGroup>()
                : config.Segments[segIdx].Groups;

            // Module state for the current segment or rest phase
            PerfModuleState MapState(PerfGroup group)
            {
                // With an index outside the plan, groups used anywhere in the plan show Queued and
                // the rest show Excluded.
                if (segIdx < 0 || segIdx >= config.Segments.Count)
                {
                    return config.IsGroupInAnySegment(group) ? PerfModuleState.Queued : PerfModuleState.Excluded;
                }

                // During a rest, planned groups show Resting.
                if (isResting)
                {
                    return config.IsGroupInAnySegment(group) ? PerfModuleState.Resting : PerfModuleState.Excluded;
                }
                // In a running segment only its own groups show Running; planned groups outside
                // this segment show Excluded as well.
                return config.Segments[segIdx].Groups.Contains(group) ? PerfModuleState.Running : PerfModuleState.Excluded;
            }

            PerfLiveSnapshot snapshot = new()
            {
                IsRunning = true,
                IsResting = isResting,
                CurrentSegmentIndex = segIdx,
                ActiveGroups = activeGroups,
                SegmentRemainingSec = Math.Max(0, segRemain),
                TotalElapsedSec = sessionElapsedSec,
                TotalRemainingSec = Math.Max(0, totalSessionSec - sessionElapsedSec),
                StageHeadline = headline,
                StageSubline = subline,
                CpuState = MapState(PerfGroup.Cpu),
                RamState = MapState(PerfGroup.Ram),
                GpuState = MapState(PerfGroup.Gpu),
                CpuTargetPct = config.CpuPercent,
                RamTargetPct = config.RamPercent,
                GpuTargetPct = config.GpuPercent,
                CpuActualPct = cpuActualPct,
                CpuGhz = cpuGhz,
                CpuTempC = cpuTemp,
                CpuActiveThreads = activeGroups.Contains(PerfGroup.Cpu) ? config.GetCpuActiveThreads() : 0,
                RamActualPct = ramActualPct,
                RamUsedGb = ramUsedGb,
                RamTotalGb = ramTotalGb,
                RamAvailGb = ramAvailGb,
                RamHeldGb = ramHeldGb,
                GpuActualPct = gpuActualPct,
                GpuTempC = gpuTemp,
                GpuVramUsedGb = gpuVramUsedGb,
                GpuVramTotalGb = gpuVramTotalGb,
                GpuCoreClockMhz = gpuClockMhz,
                GpuShortName = gpuShortName,
                TotalPowerWattsNow = totalPowerWsNow,
                TotalPowerWattsAvg = report.AvgTotalPowerW,
                TotalPowerWattsMax = report.MaxTotalPowerW,
                TotalPowerSourceLabel = pSource,
                TotalPowerIsEstimated = pEst
            };

            // The report's own list is handed over, so the receiver sees segment fields as they
            // change.
            onTick(snapshot, report.SegmentResults);

            // The time series keeps one sample per two seconds, at elapsed 0, 2, 4 and so on.
            // Segment ticks and rest ticks both count, since sessionElapsedSec advances in both.
            if (sessionElapsedSec % 2 == 0)
            {
                // During rests segIdx points at the next segment, so the label is that segment's
                // badge; itemsLabel marks the rest instead.
                string segmentLabel = segIdx >= 0 && segIdx < config.Segments.Count
                    ? config.Segments[segIdx].GetShortBadgeText()
                    : "Nghỉ";

                string itemsLabel = isResting
                    ? "Nghỉ giữa đoạn"
                    : string.Join(" + ", activeGroups.Select(g => g.ShortName()));

                report.TimeSeries.Add(new PerfTimeSample
                {
                    ElapsedSecond = sessionElapsedSec,
                    SegmentLabel = segmentLabel,
                    ActiveItemsLabel = itemsLabel,
                    CpuLoadPercent = cpuActualPct,
                    CpuGhz = cpuGhz,
                    CpuTempC = cpuTemp,
                    RamLoadPercent = ramActualPct,
                    RamUsedGb = ramUsedGb,
                    RamHeldGb = ramHeldGb,
                    GpuLoadPercent = gpuActualPct,
                    GpuTempC = gpuTemp,
                    GpuClockMhz = gpuClockMhz,
                    TotalPowerWatts = totalPowerWsNow
                });
            }
        }

        try
        {
            // Segments run strictly one after another. A fault in one segment is recorded and the
            // run moves on, while cancellation ends the loop.
            for (int s = 0; s < config.Segments.Count; s++)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                PerfSegmentResult seg = config.Segments[s];
                seg.State = PerfModuleState.Running;
                // Lists each active group with its target percent; the text is reused for the log,
                // the status note and the headline.
                string concurrentList = string.Join(" + ", seg.Groups.Select(g => $"{g.ShortName()} ({config.GetTargetPercent(g)}%)"));
                seg.StatusNote = $"Đang chạy: {concurrentList}";

                log($"▶ [ĐOẠN #{seg.SegmentIndex}/{config.Segments.Count} · {seg.Kind.Label()}] Chạy đồng thời ({seg.PlannedSeconds}s): {concurrentList}.");

                int segElapsed = 0;
                int segPlanned = seg.PlannedSeconds;

                // Telemetry stats accumulators per segment
                Dictionary<PerfGroup, List<double>> perGroupLoads = seg.Groups.ToDictionary(g => g, _ => new List<double>());
                // Per-segment accumulators: loads per group, CPU GHz and GPU MHz readings above
                // zero, peak RAM held, and the highest relevant temperature.
                List<double> cpuClockList = [];
                List<int> gpuClockList = [];
                double peakRamHeld = 0;
                double? segMaxTemp = null;
                // First fault from any workload in this segment; after teardown it decides the
                // Faulted state.
                Exception? segFault = null;

                using CancellationTokenSource segCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One task per group. The linked source lets the segment stop its own workloads
                // without cancelling the whole run, while the caller's token still stops them too.
                List<Task> runningTasks = new(seg.Groups.Count);

                // Spin up ONLY the selected items for this segment simultaneously
                foreach (var group in seg.Groups)
                {
                    // Task.CompletedTask covers any other enum value, so the list still gets one
                    // entry per group.
                    Task t = group switch
                    {
                        PerfGroup.Cpu => StartCpuIsolatedWorkloadAsync(config.CpuPercent, segCts.Token),
                        PerfGroup.Ram => StartRamIsolatedWorkloadAsync(config.RamPercent, log, segCts.Token),
                        PerfGroup.Gpu => StartGpuIsolatedWorkloadAsync(config.GpuPercent, primaryGpu, log, segCts.Token),
                        _ => Task.CompletedTask
                    };
                    runningTasks.Add(t);
                }

                // Each pass takes one second: check for faulted workloads, publish the UI state,
                // wait, then fold a fresh telemetry reading into the segment's summaries. A
                // segment with no groups still waits out its planned time.
                while (segElapsed < segPlanned && !ct.IsCancellationRequested)
                {
                    // A faulted workload ends the segment at once; GetBaseException unwraps the
                    // aggregate to the underlying error.
                    Task? faulted = runningTasks.FirstOrDefault(t => t.IsFaulted);
                    if (faulted != null)
                    {
                        segFault = faulted.Exception?.GetBaseException();
                        break;
                    }

                    string headline = $"ĐOẠN #{seg.SegmentIndex}/{config.Segments.Count} [{seg.Kind.Label().ToUpperInvariant()}] — ĐANG CHẠY CÙNG LÚC: {concurrentList.ToUpperInvariant()}";
                    string subline = $"Các nhóm chạy đồng thời trong đoạn #{seg.SegmentIndex}: {seg.GetConcurrentGroupsText(config)}";
                    // Remaining time is published before the wait, so the first tick shows the
                    // full planned duration.
                    UpdateUiState(s, false, segPlanned - segElapsed, headline, subline);

                    try
                    {
                        // Cancellation interrupts the wait and exits the loop without counting the
                        // partial second.
                        await Task.Delay(1000, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    segElapsed++;
                    sessionElapsedSec++;
                    // ActualSeconds counts only completed seconds, so a stopped segment reports
                    // how far it got.
                    seg.ActualSeconds = segElapsed;

                    // This second reading, taken after the wait, feeds the statistics; the reading
                    // inside UpdateUiState only feeds the snapshot and time series.
                    var (cpuActualPct, cpuGhz, cpuTemp, ramActualPct, _, _, _, gpuActualPct, gpuTemp, _, _, gpuClockMhz, _, _, _, _) = readTelemetry();

                    foreach (PerfGroup group in seg.Groups)
                    {
                        double actualPct = group switch
                        {
                            PerfGroup.Cpu => cpuActualPct,
                            PerfGroup.Ram => ramActualPct,
                            PerfGroup.Gpu => gpuActualPct,
                            _ => 0
                        };
                        perGroupLoads[group].Add(actualPct);

                        // Temperatures count only for groups running in this segment: CPU
                        // temperature for the CPU group, GPU temperature for the GPU group.
                        if (group == PerfGroup.Cpu && cpuTemp.HasValue)
                        {
                            segMaxTemp = segMaxTemp.HasValue ? Math.Max(segMaxTemp.Value, cpuTemp.Value) : cpuTemp.Value;
                        }

                        if (group == PerfGroup.Gpu && gpuTemp.HasValue)
                        {
                            segMaxTemp = segMaxTemp.HasValue ? Math.Max(segMaxTemp.Value, gpuTemp.Value) : gpuTemp.Value;
                        }

                        if (group == PerfGroup.Cpu && cpuGhz > 0)
                        {
                            cpuClockList.Add(cpuGhz);
                        }
                        else if (group == PerfGroup.Ram)
                        {
                            // Tracks the peak held amount. It rises during the fill and can fall
                            // when the workload releases chunks under memory pressure.
                            double currentHeld = CurrentRamHeldGb;
                            if (currentHeld > peakRamHeld)
                            {
                                peakRamHeld = currentHeld;
                            }
                        }
                        else if (group == PerfGroup.Gpu && gpuClockMhz > 0)
                        {
                            gpuClockList.Add(gpuClockMhz);
                        }
                    }

                    // When no running group supplied a temperature, as in a RAM-only segment, the
                    // first available reading is taken, CPU before GPU. Once any value is set,
                    // this fallback no longer applies.
                    if (!segMaxTemp.HasValue)
                    {
                        double? highestTemp = cpuTemp ?? gpuTemp;
                        if (highestTemp.HasValue) segMaxTemp = highestTemp.Value;
                    }
                    seg.MaxTempC = segMaxTemp;

                    // Summaries are rebuilt every second from the full lists, so they stay current
                    // if the segment stops early; groups with no samples are left out.
                    string loadAvgStr = string.Join(" · ", perGroupLoads.Where(kv => kv.Value.Count > 0)
                        .Select(kv => $"{kv.Key.ShortName()} {kv.Value.Average():0.0}%"));
                    seg.AvgLoadSummary = loadAvgStr;

                    List<string> clockParts = new();
                    if (cpuClockList.Count > 0)
                    {
                        clockParts.Add($"CPU {cpuClockList.Average():0.00}GHz");
                    }

                    // RAM appears only once more than 0.01 GB has been held. With no clock or RAM
                    // figures at all, the summary falls back to a fixed stable label.
                    if (peakRamHeld > 0.01)
                    {
                        clockParts.Add($"RAM giữ {peakRamHeld:0.0}GB");
                    }

                    if (gpuClockList.Count > 0)
                    {
                        clockParts.Add($"GPU {gpuClockList.Average():0}MHz");
                    }

                    seg.AvgClockSummary = clockParts.Count > 0 ? string.Join(" · ", clockParts) : "Ổn định";
                }

                // Stops this segment's workloads whether the loop finished, faulted or was
                // cancelled. Awaiting them afterwards means no threads, memory or GPU work overlap
                // the next segment.
                segCts.Cancel();
                try
                {
                    // Cancellation is expected here and ignored; any other exception is kept only
                    // if no fault was caught earlier.
                    await Task.WhenAll(runningTasks);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    segFault ??= ex;
                }

                // A fault takes precedence over cancellation. A faulted segment does not stop the
                // run, whereas a cancelled one breaks out and skips the rest period.
                if (segFault != null)
                {
                    seg.IssueCount++;
                    seg.State = PerfModuleState.Faulted;
                    seg.StatusNote = $"Lỗi: {segFault.Message}";
                    log($"✗ [ĐOẠN #{seg.SegmentIndex}] Gặp sự cố: {segFault.Message}");
                }
                else if (ct.IsCancellationRequested)
                {
                    seg.State = PerfModuleState.StoppedEarly;
                    seg.StatusNote = $"Dừng ở {seg.ActualSeconds}s / {seg.PlannedSeconds}s";
                    log($"⏹ [ĐOẠN #{seg.SegmentIndex}] Đã dừng ở {seg.ActualSeconds}s / {seg.PlannedSeconds}s.");
                    break;
                }
                else
                {
                    seg.State = PerfModuleState.Completed;
                    seg.StatusNote = $"Hoàn thành ổn định";
                    log($"✓ [ĐOẠN #{seg.SegmentIndex}/{config.Segments.Count}] Hoàn thành ({seg.ActualSeconds}s · Tải TB: {seg.AvgLoadSummary}).");
                }

                // --- NGHỈ GIỮA CÁC ĐOẠN (REST BETWEEN SEGMENTS) ---
                if (s < config.Segments.Count - 1 && config.RestSeconds > 0 && !ct.IsCancellationRequested)
                {
                    // Rests come only between segments, never after the last one, and only when
                    // RestSeconds is positive and the run is not cancelled.
                    PerfSegmentResult nextSeg = config.Segments[s + 1];
                    log($"⏳ Nghỉ giữa các đoạn {config.RestSeconds} giây trước khi sang {nextSeg.GetShortBadgeText()}...");

                    for (int r = 0; r < config.RestSeconds && !ct.IsCancellationRequested; r++)
                    {
                        int remainRest = config.RestSeconds - r;
                        string restHead = $"NGHỈ GIỮA CÁC ĐOẠN ({remainRest}s) — CHUẨN BỊ {nextSeg.GetShortBadgeText().ToUpperInvariant()}";
                        string restSub = $"Tiếp theo: {nextSeg.GetConcurrentGroupsText(config)}";
                        // Rest ticks pass the next segment's index with isResting true. The
                        // snapshot therefore shows planned groups as Resting and counts down from
                        // RestSeconds to 1.
                        UpdateUiState(s + 1, true, remainRest, restHead, restSub);

                        try
                        {
                            await Task.Delay(1000, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        // Rest seconds advance the session clock but not any segment's
                        // ActualSeconds.
                        sessionElapsedSec++;
                    }
                }
            }

            // Stopped and completed runs are told apart only by the caller's token here; a run
            // with faulted segments still counts as completed normally.
            if (ct.IsCancellationRequested)
            {
                report.CompletedNormally = false;
                report.StopReason = "Người dùng chủ động bấm Dừng (hoặc Esc)";
                log("⏹ Đã dừng phiên kiểm tra theo yêu cầu người dùng. Toàn bộ luồng và bộ nhớ đã được giải phóng sạch.");
            }
            else
            {
                report.CompletedNormally = true;
                report.StopReason = "Hoàn thành toàn bộ các đoạn trong phiên chạy";
                log($"🏁 HOÀN TẤT PHIÊN KIỂM TRA ĐỘ ỔN ĐỊNH: {report.ConclusionLine}");
            }
        }
        finally
        {
            // Runs on every exit path, including exceptions: clears the held-RAM figure, lets the
            // system sleep again and stamps the end time.
            Volatile.Write(ref _currentRamHeldGb, 0);
            BenchSystem.KeepAwake(false);
            report.EndTime = DateTime.Now;
        }

        return report;
    }

    // --- ISOLATED FEATURE WORKLOADS ---

    /// <summary>
    /// Isolated CPU workload on dedicated threads, scaled to the target share of logical cores
    /// with a per-thread duty cycle.
    /// </summary>
    private static Task StartCpuIsolatedWorkloadAsync(int cpuPercent, CancellationToken ct)
    {
        // A pool thread creates the spinning threads and blocks until all of them end. Passing
        // CancellationToken.None means the task always starts, and the threads handle cancellation
        // themselves.
        return Task.Run(() =>
        {
            int cores = Math.Max(1, Environment.ProcessorCount);
            // The number of spinning threads is the target share of logical cores, rounded and
            // kept within 1..cores. For example, 12 cores at 30% gives round(3.6) = 4 threads.
            int activeCores = Math.Clamp((int)Math.Round(cores * (cpuPercent / 100.0)), 1, cores);
            double theoreticalPct = activeCores * 100.0 / cores;
            // The per-thread duty makes up the gap between the requested share and the share those
            // threads represent, with a floor of 0.15. Continuing the example, 4 of 12 cores is
            // 33.3%, so duty = 30 / 33.3 = 0.9.
            double perThreadDuty = Math.Clamp(cpuPercent / Math.Max(1.0, theoreticalPct), 0.15, 1.0);

            List<Thread> computeThreads = new(activeCores);
            for (int i = 0; i < activeCores; i++)
            {
                int seed = i + 1;
                Thread thread = new(() =>
                {
                    // Mixes the thread index into the starting state, so each thread's sequence
                    // differs.
                    ulong xState = 0x9E3779B97F4A7C15ul ^ (ulong)seed;
                    double df1 = 1.000001 + (seed * 1e-6);
                    double df2 = 0.999999 - (seed * 1e-6);
                    Stopwatch sw = Stopwatch.StartNew();

                    while (!ct.IsCancellationRequested)
                    {
                        long blockStartMs = sw.ElapsedMilliseconds;

                        // A fixed burst of xorshift integer mixing plus two fused multiply-adds
                        // per step. Subtracting 2 whenever a double passes 4 keeps both values
                        // bounded.
                        for (int burst = 0; burst < 120_000; burst++)
                        {
                            xState ^= xState << 13;
                            xState ^= xState >> 7;
                            xState ^= xState << 17;
                            df1 = Math.FusedMultiplyAdd(df1, 1.00000001, (xState & 0xFF) * 1e-9);
                            df2 = Math.FusedMultiplyAdd(df2, 0.99999999, df1 * 1e-8);
                            if (df1 > 4.0)
                            {
                                df1 -= 2.0;
                            }

                            if (df2 > 4.0)
                            {
                                df2 -= 2.0;
                            }
                        }

                        // Threads at 98% duty or more never sleep. Otherwise idle = busy × (1 −
                        // duty) / duty, clamped to 1–50 ms; at duty 0.9, an 18 ms burst is
                        // followed by 2 ms of sleep.
                        if (perThreadDuty < 0.98 && !ct.IsCancellationRequested)
                        {
                            long fastMs = Math.Max(1, sw.ElapsedMilliseconds - blockStartMs);
                            int idleMs = (int)Math.Clamp(fastMs * (1.0 - perThreadDuty) / perThreadDuty, 1, 50);
                            Thread.Sleep(idleMs);
                        }
                    }

                    if (df1 < -1e9 && df2 < -1e9)
                    {
                        Trace.WriteLine(xState);
                    }
                })
                {
                    // Background threads do not keep the process alive, and below-normal priority
                    // schedules them after normal-priority work.
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = $"PerfCpuIso_{i}"
                };
                computeThreads.Add(thread);
                thread.Start();
            }

            // Joining every thread means the returned task completes only after all spinning has
            // stopped, which RunAsync's WhenAll waits on before the next segment.
            foreach (Thread th in computeThreads)
            {
                try
                {
                    th.Join();
                }
                catch
                {
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Isolated RAM allocation workload and background lifecycle watchdog.
    /// Always leaves a safety reserve of available memory for the system.
    /// </summary>
    private Task StartRamIsolatedWorkloadAsync(int ramPercentOfFree, Action<string> log, CancellationToken ct)
    {
        // This is an instance method because it publishes the held amount in _currentRamHeldGb.
        // The task ends only when ct is cancelled or an exception escapes, and the finally block
        // releases everything either way.
        return Task.Run(() =>
        {
            List<long[]> chunks = [];

            try
            {
                BenchSystem.ReadMemory(out ulong _, out ulong initialAvail, out uint _);

                // The target is the requested share of available memory, with the percent clamped
                // to 10–95 and the result capped at available minus the reserve. For example, 8
                // GiB available at 50% gives 4 GiB, below the 7.53 GiB cap, which is 64 chunks.
                long usableBytes = Math.Max(0L, (long)initialAvail - KeepSystemFreeBytes);
                long targetBytes = (long)(initialAvail * (Math.Clamp(ramPercentOfFree, 10, 95) / 100.0));
                targetBytes = Math.Min(targetBytes, usableBytes);
                // At least one chunk is always planned, but the fill loop's own check can still
                // allocate none: with 500 MiB available, the guard needs more than 544 MiB.
                int targetChunks = Math.Max(1, (int)(targetBytes / RamChunkBytes));

                log($"  • [RAM] Cấp phát mục tiêu: ~{targetChunks * RamChunkBytes / 1_073_741_824.0:0.00} GB ({ramPercentOfFree}% lượng RAM trống).");

                // Initial fill phase
                for (int i = 0; i < targetChunks && !ct.IsCancellationRequested; i++)
                {
                    BenchSystem.ReadMemory(out ulong _, out ulong availNow, out uint _);
                    // Rechecks available memory before each chunk and stops once less than the
                    // reserve plus one chunk remains, so other memory use during the fill also
                    // shrinks it.
                    if ((long)availNow <= KeepSystemFreeBytes + RamChunkBytes)
                    {
                        break;
                    }

                    try
                    {
                        // Allocation skips zeroing; the loop writes one long every 512 elements
                        // (every 4 KiB), so each page of that size is actually touched.
                        long[] chunk = GC.AllocateUninitializedArray<long>(RamChunkLongs, pinned: false);
                        ulong filler = 0x5A5AA5A50F0FF0F0ul ^ (ulong)i;
                        for (int k = 0; k < chunk.Length; k += 512)
                        {
                            chunk[k] = (long)filler + k;
                        }
                        chunks.Add(chunk);
                        // Published after each chunk, so the UI sees the amount rise during the
                        // fill.
                        Volatile.Write(ref _currentRamHeldGb, chunks.Count * (double)RamChunkBytes / 1_073_741_824.0);
                    }
                    catch (OutOfMemoryException)
                    {
                        // An allocation failure ends the fill with whatever was obtained so far;
                        // the workload itself keeps running.
                        break;
                    }
                }

                // Main touch cycle loop
                int touchPhase = 0;

                while (!ct.IsCancellationRequested)
                {
                    BenchSystem.ReadMemory(out ulong _, out ulong avail, out uint _);
                    // Below 240 MiB available, the workload gives back one chunk per pass, about
                    // four per second, but always keeps at least one.
                    bool isCollapsed = (long)avail < 240L * 1024 * 1024;

                    if (isCollapsed && chunks.Count > 1)
                    {
                        chunks.RemoveAt(chunks.Count - 1);
                        Volatile.Write(ref _currentRamHeldGb, chunks.Count * (double)RamChunkBytes / 1_073_741_824.0);
                        GC.Collect();
                    }

                    // Each pass flips one long every 8192 elements (every 64 KiB) in every chunk,
                    // starting at an offset that moves 4 KiB per pass. Over eight passes, the
                    // offsets cover the first eight 4 KiB pages of each 64 KiB span.
                    int offset = (touchPhase % 8) * 512;
                    foreach (long[] chunk in chunks)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }

                        for (int p = offset; p < chunk.Length; p += 8192)
                        {
                            chunk[p] ^= 1L;
                        }
                    }

                    touchPhase++;

                    // Waits 250 ms between passes, returning early when cancelled.
                    ct.WaitHandle.WaitOne(250);
                }
            }
            finally
            {
                // Drops every chunk reference and reports zero held. It then forces a blocking,
                // compacting full collection and waits for finalizers, so the collection finishes
                // before the task completes.
                chunks.Clear();
                Volatile.Write(ref _currentRamHeldGb, 0);
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Isolated GPU compute shader overload thread.
    /// </summary>
    private static Task StartGpuIsolatedWorkloadAsync(int gpuPercent, GpuAdapterInfo? adapter, Action<string> log, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Without an adapter, the task logs once and blocks until cancellation, so it neither
            // faults nor finishes early and the segment runs its full time.
            if (adapter == null)
            {
                log("  ⚠ [GPU] Không tìm thấy card đồ họa hỗ trợ DirectX 11 để chạy bài tải GPU.");
                ct.WaitHandle.WaitOne();
                return;
            }

            using BenchD3D.Runner runner = new(adapter.Index);
            // The iteration count scales the calibrated baseline by the square root of the target
            // fraction, with a minimum of 16. For example, a baseline of 4000 at 25% gives 4000 ×
            // 0.5 = 2000.
            uint baselineIters = runner.CalibrateLightweight();
            // The target fraction is kept within 10–100%.
            double targetFrac = Math.Clamp(gpuPercent / 100.0, 0.10, 1.00);
            uint gpuIters = Math.Max(16u, (uint)Math.Round(baselineIters * Math.Sqrt(targetFrac)));

            log($"  • [GPU] Đã khởi tạo DirectX {runner.FeatureLevel} trên {adapter.Name} (Mức tải đặt: {gpuPercent}%).");

            // Loops until cancelled; the runner is disposed when the task body exits.
            while (!ct.IsCancellationRequested)
            {
                double dispatchMs = runner.RunGpuSyncOnly(gpuIters);

                // Below 98%, each dispatch is followed by proportional idle time: wait = dispatch
                // × (1 − f) / f, clamped to 1–180 ms. At 25%, a 20 ms dispatch waits 60 ms.
                if (targetFrac < 0.98 && !ct.IsCancellationRequested)
                {
                    int waitMs = (int)Math.Clamp(dispatchMs * (1.0 - targetFrac) / targetFrac, 1, 180);
                    ct.WaitHandle.WaitOne(waitMs);
                }
            }
        }, CancellationToken.None);
    }
}
