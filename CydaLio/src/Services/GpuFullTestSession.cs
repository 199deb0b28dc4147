/*
 * Runs a DirectX 11 test of one or more graphics adapters, with one background thread per card,
 * and publishes each card's progress for a UI to poll. Start launches WorkerLoop for every card.
 * Each worker creates a VramD3DContext and allocates 64 MB buffer blocks. It then runs the stages
 * chosen by the mode: bandwidth and FMA peak measurement, a six-pattern write-and-verify scan, and
 * an endless compute load with periodic block verification. Workers write only through UpdateState
 * and readers only through GetSnapshots, both holding the same lock over a per-card
 * MutableCardState. The shared volatile _running flag is the single stop signal: Stop clears it,
 * and every loop and callback checks it between GPU calls.
 */
using System.Diagnostics;

namespace CydaLio.Services;

/// <summary>
/// Phiên kiểm tra toàn diện card đồ họa dùng DirectX 11 (Compute Shader / UAV Buffer) chạy trực tiếp
/// với driver GPU gốc — đo Băng thông nhớ thực tế + Băng thông Compute/GFLOPS + Kiểm tra bit VRAM.
///
/// Quy trình 3 giai đoạn chuyên sâu từng đo chính xác tới từng nhóm (Group) VRAM:
///  • Giai đoạn 1 — Đo Băng thông VRAM + Đo Đỉnh Compute (MAD liên tục): Đo tốc độ ghi/đọc thực tế
///                  (GB/s) lên bộ đệm UAV DirectX 11 và thử nghiệm ép tải FMA để tìm Đỉnh GFLOPS thực tế.
///  • Giai đoạn 2 — Quét bit VRAM toàn phần: Ghi và đối chiếu 6 lượt mẫu bit chuẩn hóa:
///                   0x55555555, 0xAAAAAAAA, 0xFFFFFFFF, 0x00000000, xen kẽ + Checkerboard & Xorshift32.
///  • Giai đoạn 3 — Kiểm tra ổn định kết hợp: Vừa ép tải Compute ở Đỉnh GFLOPS vừa tuần tra VRAM.
/// </summary>
public sealed class GpuFullTestSession : IDisposable
{
    public const int BlockSizeMb = 64;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes, the unit of every allocation, write, verify and
    /// bandwidth figure in this class.
    /// </summary>
    public const uint BlockSizeBytes = 64u * 1024u * 1024u;
    /// <summary>
    /// 67,108,864 / 4 = 16,777,216 32-bit words per block.
    /// </summary>
    public const uint UintsPerBlock = BlockSizeBytes / 4u;
    /// <summary>
    /// 16,777,216 / 1024 = 16,384.
    /// </summary>
    public const uint VramGroupsPerBlock = UintsPerBlock / 1024u;

    private readonly List<GpuAdapterInfo> _cards;
    private readonly GpuTestMode _mode;
    private readonly int _vramTargetPct;
    private readonly Action<string> _log;

    /// <summary>
    /// Volatile so each worker thread sees the write from Stop without taking _gate; it is checked
    /// between GPU calls, so a stop takes effect only after the current call returns.
    /// </summary>
    private volatile bool _running;
    private readonly List<Thread> _threads = new();
    /// <summary>
    /// Keyed by adapter Index and filled once in the constructor; UpdateState ignores any index
    /// that is not present here.
    /// </summary>
    private readonly Dictionary<uint, MutableCardState> _states = new();
    /// <summary>
    /// Guards every read and write of the MutableCardState objects.
    /// </summary>
    private readonly object _gate = new();

    public GpuFullTestSession(IEnumerable<GpuAdapterInfo> cards, GpuTestMode mode, int vramTargetPct, Action<string> log)
    {
        _cards = cards.ToList();
        _mode = mode;
        // Out-of-range targets are pinned, e.g. 10 becomes 25 and 100 becomes 95.
        _vramTargetPct = Math.Clamp(vramTargetPct, 25, 95);
        _log = log;

        foreach (var c in _cards)
        {
            // Cards with at least 256 MB dedicated report that figure; otherwise half the shared
            // memory is used, but never less than 512, e.g. 128 dedicated and 8,192 shared give
            // 4,096 MB.
            long total = c.DedicatedMb >= 256 ? c.DedicatedMb : Math.Max(512L, c.SharedMb / 2L);
            _states[c.Index] = new MutableCardState
            {
                Adapter = c,
                TotalVramMb = total,
                StageName = "Đang chuẩn bị..."
            };
        }
    }

    public bool IsRunning => _running;
    public GpuTestMode Mode => _mode;
    public IReadOnlyList<GpuAdapterInfo> Cards => _cards;

    /// <summary>
    /// Builds copies under the lock so the caller sees a consistent picture of each card;
    /// BlockStates is cloned because the worker keeps writing into its own array after this
    /// returns.
    /// </summary>
    public List<GpuFullTestCardSnapshot> GetSnapshots()
    {
        lock (_gate)
        {
            return _states.Values.Select(s => new GpuFullTestCardSnapshot
            {
                Adapter              = s.Adapter,
                FeatureLevel         = s.FeatureLevel,
                StageIndex           = s.StageIndex,
                StageName            = s.StageName,
                SubStatus            = s.SubStatus,
                StageProgressPct     = s.StageProgressPct,
                TotalVramMb          = s.TotalVramMb,
                AllocatedVramMb      = s.AllocatedVramMb,
                TotalBlocks          = s.TotalBlocks,
                ActiveBlockIndex     = s.ActiveBlockIndex,
                BlockStates          = (VramBlockState[])s.BlockStates.Clone(),
                WriteBandwidthGbPerSec = s.WriteBandwidthGbPerSec,
                ReadBandwidthGbPerSec  = s.ReadBandwidthGbPerSec,
                CopyBandwidthGbPerSec  = s.CopyBandwidthGbPerSec,
                PcieBandwidthGbPerSec  = s.PcieBandwidthGbPerSec,
                LiveBandwidthGbPerSec  = s.LiveBandwidthGbPerSec,
                GflopsNow            = s.GflopsNow,
                GflopsPeak           = s.GflopsPeak,
                LastDispatchMs       = s.LastDispatchMs,
                CurrentPatternPass   = s.CurrentPatternPass,
                TotalPatternPasses   = Patterns.Count,
                CurrentPatternName   = s.CurrentPatternName,
                TotalBytesWritten    = s.TotalBytesWritten,
                TotalBytesVerified   = s.TotalBytesVerified,
                Dispatches           = s.Dispatches,
                VramBitErrors        = s.VramBitErrors,
                ComputeErrors        = s.ComputeErrors,
                TdrDetected          = s.TdrDetected,
                LastErrorDetail      = s.LastErrorDetail,
                IsRunning            = s.IsRunning
            }).ToList();
        }
    }

    public void Start()
    {
        // Does nothing while a run is active or when there are no cards, so a second Start call
        // does not spawn duplicate workers.
        if (_running || _cards.Count == 0) return;
        _running = true;

        foreach (var c in _cards)
        {
            var card = c;
            // Background threads do not keep the process alive if the session is never stopped.
            var t = new Thread(() => WorkerLoop(card))
            {
                IsBackground = true,
                Name = $"CydaLio_GpuFullTest_{card.Index}"
            };
            _threads.Add(t);
            t.Start();
        }
    }

    public void Stop()
    {
        // Clears the flag first, then waits at most 700 ms per worker. A worker still inside a
        // long GPU call can outlive this wait and ends on its own once it next checks the flag.
        // Join exceptions are discarded.
        _running = false;
        foreach (var t in _threads)
        {
            try { t.Join(700); } catch { }
        }
        _threads.Clear();
    }

    public void Dispose() => Stop();

    // ------------------------------------------------------------
    // WORKER LOOP CHUYÊN SÂU: ĐO VRAM PEAK + COMPUTE PEAK + QUÉT BIT
    // ------------------------------------------------------------
    private void WorkerLoop(GpuAdapterInfo card)
    {
        // Declared outside the try so the finally block can dispose whatever context was created,
        // even when allocation or a stage throws.
        VramD3DContext? ctx = null;
        try
        {
            UpdateState(card.Index, s =>
            {
                s.IsRunning    = true;
                s.StageIndex   = 0;
                s.StageName    = "Khởi tạo DirectX 11 & Shader";
                s.SubStatus    = "Đang biên dịch Compute Shader cs_5_0...";
            });

            ctx = new VramD3DContext(card.Index);
            UpdateState(card.Index, s => s.FeatureLevel = ctx.FeatureLevel);

            // Tính số khối VRAM cần cấp phát theo tỉ lệ VRAM mục tiêu
            int targetBlocks = CalculateTargetBlocks(card, _vramTargetPct);
            // Compute-only runs need just a few buffers: a quarter of the target, pinned to 2..8,
            // e.g. 109 becomes 27, then 8.
            if (_mode == GpuTestMode.ComputeStressOnly)
                targetBlocks = Math.Clamp(targetBlocks / 4, 2, 8); // Chỉ cần vài khối buffer FMA nhỏ

            UpdateState(card.Index, s =>
            {
                s.TotalBlocks   = targetBlocks;
                s.BlockStates   = new VramBlockState[targetBlocks];
                s.SubStatus     = $"Đang cấp phát {targetBlocks * BlockSizeMb:N0} MB VRAM ({targetBlocks} khối × 64 MB)...";
            });

            // The first callback reports each finished block index; the second lets allocation
            // stop early once Stop clears _running. The return value is the number of blocks
            // actually created, which can be fewer than requested.
            int allocated = ctx.AllocateVramBlocks(targetBlocks, idx =>
            {
                UpdateState(card.Index, s =>
                {
                    if (idx < s.BlockStates.Length) s.BlockStates[idx] = VramBlockState.Allocated;
                    s.AllocatedVramMb = (idx + 1L) * BlockSizeMb;
                    s.StageProgressPct = ((idx + 1) * 100.0) / Math.Max(1, targetBlocks);
                });
            }, () => _running);

            // A stop during allocation ends the worker quietly; the finally block still disposes
            // the context.
            if (!_running) return;
            if (allocated == 0)
                throw new InvalidOperationException("Không cấp phát được bộ đệm VRAM DirectX 11 trên card đồ họa này.");

            // From here on, allocated rather than targetBlocks is the block count. When fewer
            // blocks were made, BlockStates is rebuilt at that size so later index checks match
            // the real buffers.
            UpdateState(card.Index, s =>
            {
                s.TotalBlocks = allocated;
                if (s.BlockStates.Length != allocated)
                {
                    var arr = new VramBlockState[allocated];
                    for (int i = 0; i < allocated; i++) arr[i] = VramBlockState.Allocated;
                    s.BlockStates = arr;
                }
                s.AllocatedVramMb = allocated * BlockSizeMb;
            });

            _log($"[{card.Name}] Đã cấp phát {allocated * BlockSizeMb:N0} MB VRAM ({allocated} khối × 64 MB, DirectX {ctx.FeatureLevel}).");

            // --- GIAI ĐOẠN 1: ĐO BĂNG THÔNG VRAM + ĐỈNH COMPUTE (MAD) ---
            if (_running && (_mode == GpuTestMode.FullCombined || _mode == GpuTestMode.VramOnly))
            {
                // Stages 1 and 2 run only in FullCombined and VramOnly; any other mode, such as
                // ComputeStressOnly, goes straight to stage 3.
                RunStage1BandwidthAndPeak(card, ctx, allocated);
            }

            // --- GIAI ĐOẠN 2: QUÉT BIT VRAM TOÀN PHẦN ---
            if (_running && (_mode == GpuTestMode.FullCombined || _mode == GpuTestMode.VramOnly))
            {
                RunStage2FullVramPatternScan(card, ctx, allocated);
            }

            // VRAM-only mode finishes here with StageIndex 4 as the done marker. Stage 3 never
            // runs in this mode. A stopped run reports no finished scan.
            if (_running && _mode == GpuTestMode.VramOnly)
            {
                UpdateState(card.Index, s =>
                {
                    s.IsRunning      = false;
                    s.ActiveBlockIndex = -1;
                    s.StageIndex     = 4;
                    s.StageName      = s.VramBitErrors == 0 ? "Hoàn tất kiểm tra VRAM (0 lỗi)" : $"Phát hiện {s.VramBitErrors} lỗi bit VRAM!";
                    s.SubStatus      = $"Đã quét {Patterns.Count} lượt mẫu bit trên {s.AllocatedVramMb:N0} MB VRAM.";
                    s.StageProgressPct = 100;
                    // Zeroing the live rates keeps the final snapshot from showing the speed of
                    // the last block.
                    s.LiveBandwidthGbPerSec = 0;
                    s.GflopsNow = 0;
                });
                _log($"[{card.Name}] Hoàn tất quét {allocated * BlockSizeMb:N0} MB VRAM ({Patterns.Count} lượt mẫu bit).");
                return;
            }

            // --- GIAI ĐOẠN 3: ÉP TẢI 100% COMPUTE KẾT HỢP TUẦN TRA VRAM ---
            if (_running)
            {
                // Stage 3 returns only once _running is cleared, so modes that reach it end only
                // through Stop or an exception.
                RunStage3CombinedMaxLoad(card, ctx, allocated);
            }
        }
        catch (Exception ex)
        {
            // A driver fault is recognised only by searching the exception text for these codes
            // and words, ignoring case; any other message is reported as a plain device stop.
            bool isTdr = ex.Message.Contains("0x887A0005", StringComparison.OrdinalIgnoreCase)
                      || ex.Message.Contains("0x887A0006", StringComparison.OrdinalIgnoreCase)
                      || ex.Message.Contains("0x887A0007", StringComparison.OrdinalIgnoreCase)
                      || ex.Message.Contains("TREO", StringComparison.OrdinalIgnoreCase)
                      || ex.Message.Contains("TDR", StringComparison.OrdinalIgnoreCase);

            UpdateState(card.Index, s =>
            {
                s.IsRunning      = false;
                // Once set, TdrDetected stays true.
                s.TdrDetected    = s.TdrDetected || isTdr;
                s.LastErrorDetail = ex.Message;
                s.StageName      = isTdr ? "LỖI TDR / RESET DRIVER!" : "Dừng do lỗi thiết bị";
                s.SubStatus      = ex.Message;
                s.GflopsNow      = 0;
                s.LiveBandwidthGbPerSec = 0;
            });
            _log($"[LỖI - {card.Name}] {ex.Message}");
        }
        finally
        {
            // Dispose failures are swallowed so the state reset below always runs.
            try { ctx?.Dispose(); } catch { }
            UpdateState(card.Index, s =>
            {
                s.IsRunning      = false;
                s.ActiveBlockIndex = -1;
                s.GflopsNow      = 0;
                s.LiveBandwidthGbPerSec = 0;
            });
            // When the last card finishes, the session flag is cleared, so IsRunning reports false
            // without a Stop call.
            if (_states.Values.All(x => !x.IsRunning)) _running = false;
        }
    }

    // ------------------------------------------------------------
    // GIAI ĐOẠN 1: ĐO BĂNG THÔNG VRAM & ĐỈNH COMPUTE
    // ------------------------------------------------------------
    private void RunStage1BandwidthAndPeak(GpuAdapterInfo card, VramD3DContext ctx, int allocatedBlocks)
    {
        // 1. Đo tốc độ Ghi Device VRAM
        UpdateState(card.Index, s =>
        {
            // Stage 1 moves progress through the fixed marks 10, 30, 55 and 75, then adds 4 per
            // FMA dispatch, reaching 99 after six dispatches.
            s.StageIndex       = 1;
            s.StageName        = "GĐ 1/3: Đo Băng thông VRAM & Đỉnh Compute";
            s.SubStatus        = "Đang đo tốc độ Ghi VRAM (Device Write)...";
            s.StageProgressPct = 10;
        });

        // Bursts use at least 1 and at most the first 8 blocks (512 MB), e.g. 3 allocated blocks
        // are all used, while 100 allocated blocks use 8.
        int burstBlocks = Math.Clamp(allocatedBlocks, 1, 8); // Tối đa 8 khối (512 MB) để đo cho nhanh
        double writeGbs = ctx.MeasureWriteBandwidth(burstBlocks, idx =>
        {
            UpdateState(card.Index, s => s.ActiveBlockIndex = idx);
        });

        UpdateState(card.Index, s =>
        {
            s.WriteBandwidthGbPerSec = writeGbs;
            s.LiveBandwidthGbPerSec  = writeGbs;
            s.TotalBytesWritten      += burstBlocks * (long)BlockSizeBytes;
            s.StageProgressPct       = 30;
            s.SubStatus              = $"Ghi VRAM: {writeGbs:0.0} GB/s — Đang đo tốc độ Đọc & Kiểm tra VRAM...";
        });

        // Checked between measurements so a stop interrupts the stage after the current
        // measurement.
        if (!_running) return;

        // 2. Đo tốc độ Đọc Device VRAM & Kiểm tra bit
        double readGbs = ctx.MeasureReadVerifyBandwidth(burstBlocks, out uint readErrs, idx =>
        {
            UpdateState(card.Index, s => s.ActiveBlockIndex = idx);
        });

        UpdateState(card.Index, s =>
        {
            s.ReadBandwidthGbPerSec  = readGbs;
            s.LiveBandwidthGbPerSec  = readGbs;
            s.TotalBytesVerified     += burstBlocks * (long)BlockSizeBytes;
            // Errors found by the verifying read count toward VramBitErrors in the same way as
            // stage 2 errors.
            s.VramBitErrors          += readErrs;
            s.StageProgressPct       = 55;
            s.SubStatus              = $"Đọc VRAM: {readGbs:0.0} GB/s — Đang đo Copy VRAM↔VRAM & PCIe...";
        });

        if (!_running) return;

        // 3. Đo Copy VRAM↔VRAM & PCIe
        double copyGbs = ctx.MeasureCopyBandwidth(burstBlocks);
        double pcieGbs = ctx.MeasurePcieBandwidth();

        UpdateState(card.Index, s =>
        {
            s.CopyBandwidthGbPerSec = copyGbs;
            s.PcieBandwidthGbPerSec = pcieGbs;
            s.LiveBandwidthGbPerSec = copyGbs;
            s.StageProgressPct      = 75;
            s.SubStatus             = $"Copy VRAM: {copyGbs:0.0} GB/s · PCIe: {pcieGbs:0.0} GB/s — Đang đo đỉnh FP32 Compute...";
        });

        if (!_running) return;

        // 4. Đo Đỉnh GFLOPS Compute (MAD liên tục) qua 6 lượt dispatch FMA
        uint groups = ctx.CalibrateFmaGroups();
        double bestGflops = 0;
        // Runs six dispatches. The best one is logged as this stage's peak, while GflopsPeak in
        // the card state keeps the maximum across all stages.
        for (int i = 0; i < 6 && _running; i++)
        {
            double ms = ctx.RunFmaDispatch(groups, out int compErr);
            // GFLOPS = groups × 256 threads × FlopsPerThread / seconds / 1e9; e.g. 2,048 groups
            // are 524,288 threads, and a 5 ms dispatch divides their total work by 0.005 s.
            double currentGflops = (groups * 256.0 * VramD3DContext.FlopsPerThread) / (ms / 1000.0) / 1e9;
            if (currentGflops > bestGflops) bestGflops = currentGflops;

            UpdateState(card.Index, s =>
            {
                s.Dispatches++;
                s.ComputeErrors += compErr;
                s.LastDispatchMs = ms;
                s.GflopsNow      = currentGflops;
                if (currentGflops > s.GflopsPeak) s.GflopsPeak = currentGflops;
                s.StageProgressPct = 75 + (i + 1) * 4;
            });
        }

        _log($"[{card.Name}] GĐ 1 — Ghi VRAM: {writeGbs:0.0} GB/s | Đọc VRAM: {readGbs:0.0} GB/s | Copy VRAM: {copyGbs:0.0} GB/s | PCIe: {pcieGbs:0.0} GB/s | Đỉnh Compute: {bestGflops:N0} GFLOPS.");
    }

    // ------------------------------------------------------------
    // GIAI ĐOẠN 2: QUÉT BIT VRAM TOÀN PHẦN (100% CHIỀU SÂU)
    // ------------------------------------------------------------
    private void RunStage2FullVramPatternScan(GpuAdapterInfo card, VramD3DContext ctx, int allocatedBlocks)
    {
        // The progress denominator counts one write and one verify per block per pattern, e.g. 6
        // patterns × 100 blocks × 2 = 1,200 steps.
        int totalSteps = Patterns.Count * allocatedBlocks * 2; // Ghi + Đọc
        int doneSteps = 0;

        // Each pattern is written to every block before any block is read back, so each verify
        // checks data that stayed in VRAM while the other blocks were written.
        for (int p = 0; p < Patterns.Count && _running; p++)
        {
            var pat = Patterns[p];

            UpdateState(card.Index, s =>
            {
                s.StageIndex         = 2;
                s.CurrentPatternPass = pat.PassNumber;
                s.CurrentPatternName = pat.Name;
                s.StageName          = $"GĐ 2/3: Quét mẫu bit VRAM (Lượt {pat.PassNumber}/{Patterns.Count})";
                s.SubStatus          = $"Đang ghi mẫu {pat.Name} lên {allocatedBlocks * BlockSizeMb:N0} MB VRAM...";
            });

            // 1. GHI
            var writeSw = Stopwatch.StartNew();
            for (int b = 0; b < allocatedBlocks && _running; b++)
            {
                int blockIdx = b;
                UpdateState(card.Index, s =>
                {
                    s.ActiveBlockIndex = blockIdx;
                    // Fault is sticky: once a block fails, later passes never relabel it as
                    // Writing, Verifying or Passed.
                    if (blockIdx < s.BlockStates.Length && s.BlockStates[blockIdx] != VramBlockState.Fault)
                        s.BlockStates[blockIdx] = VramBlockState.Writing;
                });

                double ms = ctx.WriteBlockPattern(blockIdx, pat.Mode, pat.Seed);
                // One block is about 0.0671 GB, so a 10 ms write gives 6.71 GB/s; the time is
                // floored at 1 µs to avoid dividing by zero.
                double gbs = (BlockSizeBytes / 1e9) / Math.Max(ms / 1000.0, 1e-6);

                doneSteps++;
                UpdateState(card.Index, s =>
                {
                    s.Dispatches++;
                    s.TotalBytesWritten += BlockSizeBytes;
                    s.LiveBandwidthGbPerSec = gbs;
                    // The write and read figures keep the highest per-block rate, so they can rise
                    // above the stage 1 burst results.
                    if (gbs > s.WriteBandwidthGbPerSec) s.WriteBandwidthGbPerSec = gbs;
                    s.StageProgressPct = (doneSteps * 100.0) / Math.Max(1, totalSteps);
                });
            }
            writeSw.Stop();

            // A stop between writing and verifying ends the scan with this pattern unverified.
            if (!_running) return;

            // 2. ĐỌC & KIỂM TRA TỪNG BIT
            long errInPattern = 0;
            UpdateState(card.Index, s => s.SubStatus = $"Đang đọc & đối chiếu từng bit mẫu {pat.Name} ({allocatedBlocks * BlockSizeMb:N0} MB)...");

            for (int b = 0; b < allocatedBlocks && _running; b++)
            {
                int blockIdx = b;
                UpdateState(card.Index, s =>
                {
                    s.ActiveBlockIndex = blockIdx;
                    if (blockIdx < s.BlockStates.Length && s.BlockStates[blockIdx] != VramBlockState.Fault)
                        s.BlockStates[blockIdx] = VramBlockState.Verifying;
                });

                // Mode and Seed must be the same pair used for the write. firstOff is a word
                // index, which the message multiplies by 4 to give a byte offset within the block.
                double ms = ctx.VerifyBlockPattern(blockIdx, pat.Mode, pat.Seed, out uint errCount, out uint firstOff, out uint expVal, out uint actVal);
                double gbs = (BlockSizeBytes / 1e9) / Math.Max(ms / 1000.0, 1e-6);

                doneSteps++;
                if (errCount > 0)
                {
                    errInPattern += errCount;
                    // Block #3, for example, is reported as spanning 192..256 MB.
                    string errMsg = $"Lỗi bit VRAM tại khối #{blockIdx} ({blockIdx * BlockSizeMb}..{(blockIdx + 1) * BlockSizeMb} MB), offset 0x{firstOff * 4:X8}: kỳ vọng 0x{expVal:X8}, đọc ra 0x{actVal:X8} (mẫu {pat.Name}).";
                    _log($"[CẢNH BÁO - {card.Name}] {errMsg}");

                    UpdateState(card.Index, s =>
                    {
                        s.VramBitErrors += errCount;
                        s.LastErrorDetail = errMsg;
                        if (blockIdx < s.BlockStates.Length) s.BlockStates[blockIdx] = VramBlockState.Fault;
                    });
                }
                else
                {
                    UpdateState(card.Index, s =>
                    {
                        if (blockIdx < s.BlockStates.Length && s.BlockStates[blockIdx] != VramBlockState.Fault)
                            s.BlockStates[blockIdx] = VramBlockState.Passed;
                    });
                }

                UpdateState(card.Index, s =>
                {
                    s.Dispatches++;
                    s.TotalBytesVerified += BlockSizeBytes;
                    s.LiveBandwidthGbPerSec = gbs;
                    if (gbs > s.ReadBandwidthGbPerSec) s.ReadBandwidthGbPerSec = gbs;
                    s.StageProgressPct = (doneSteps * 100.0) / Math.Max(1, totalSteps);
                });
            }

            _log($"[{card.Name}] Lượt mẫu bit {pat.PassNumber}/{Patterns.Count} ({pat.Name}): {(errInPattern == 0 ? "ĐẠT 100% (0 lỗi bit)" : $"LỖI ({errInPattern} lỗi bit)")}.");
        }
    }

    // ------------------------------------------------------------
    // GIAI ĐOẠN 3: ÉP TẢI 100% COMPUTE KẾT HỢP TUẦN TRA VRAM
    // ------------------------------------------------------------
    private void RunStage3CombinedMaxLoad(GpuAdapterInfo card, VramD3DContext ctx, int allocatedBlocks)
    {
        // Depends on the position of the last entry in Patterns. Every block is refilled with that
        // entry before the load loop, so later verifies compare against known data.
        var lastPattern = Patterns[^1]; // Dùng mẫu cuối: Xorshift32 gắn địa chỉ

        // Ghi mẫu liên tục
        for (int b = 0; b < allocatedBlocks && _running; b++)
        {
            ctx.WriteBlockPattern(b, lastPattern.Mode, lastPattern.Seed);
            int blockIdx = b;
            UpdateState(card.Index, s =>
            {
                // Blocks are marked Passed right after writing, before any verify; a later failed
                // verify turns them to Fault.
                if (blockIdx < s.BlockStates.Length && s.BlockStates[blockIdx] != VramBlockState.Fault)
                    s.BlockStates[blockIdx] = VramBlockState.Passed;
            });
        }

        // Calibrated here rather than reused from stage 1, because stage 1 does not run in
        // compute-only mode.
        uint groups = ctx.CalibrateFmaGroups(); // Nhóm tối đa đạt Đỉnh FP32 Compute
        // This is the total work of one dispatch and stays constant for the whole stage, so only
        // the measured time changes the GFLOPS figure.
        double flopsPerCycle = groups * 256.0 * VramD3DContext.FlopsPerThread;

        UpdateState(card.Index, s =>
        {
            s.StageIndex       = 3;
            s.StageName        = "GĐ 3/3: Ép tải 100% GPU Compute + Kiểm tra ổn định VRAM";
            s.SubStatus        = $"Đang ép tải 100% ({groups:N0} nhóm FMA) + tuần tra {allocatedBlocks * BlockSizeMb:N0} MB VRAM...";
            s.StageProgressPct = 100;
        });

        _log($"[{card.Name}] Bắt đầu GĐ 3: Ép tải 100% Compute ({groups:N0} nhóm) kết hợp tuần tra mẫu bit {allocatedBlocks * BlockSizeMb:N0} MB VRAM.");

        int vramVerifyCycle = 0;
        long loopCounter = 0;

        // Has no end condition of its own and runs until Stop, which is why progress was already
        // set to 100.
        while (_running)
        {
            // 1. Dispatch FMA Compute ép 100% tải (Device Write Compute)
            double ms = ctx.RunFmaDispatch(groups, out int compErr);
            double gflops = flopsPerCycle / Math.Max(ms / 1000.0, 1e-6) / 1e9;
            loopCounter++;

            // 2. Xen kẽ kiểm tra VRAM (Tuần tra mỗi 4 dispatch để đảm bảo đạt tối đa FMA dispatch rate)
            double vramGbs = 0;
            // Every fourth dispatch verifies one block in round-robin order: dispatch 4 checks
            // block 0 and dispatch 8 checks block 1, so with 8 blocks each one is rechecked every
            // 32 dispatches.
            if (allocatedBlocks > 0 && loopCounter % 4 == 0)
            {
                int blockIdx = (vramVerifyCycle++) % allocatedBlocks;
                UpdateState(card.Index, s => s.ActiveBlockIndex = blockIdx);

                double vms = ctx.VerifyBlockPattern(blockIdx, lastPattern.Mode, lastPattern.Seed, out uint vErr, out uint vOff, out uint vExp, out uint vAct);
                vramGbs = (BlockSizeBytes / 1e9) / Math.Max(vms / 1000.0, 1e-6);

                if (vErr > 0)
                {
                    string msg = $"Phát hiện lỗi bit VRAM khi ép tải nhiệt ở khối #{blockIdx} (offset 0x{vOff * 4:X8}: kỳ vọng 0x{vExp:X8}, thực tế 0x{vAct:X8})!";
                    _log($"[CẢNH BÁO NHIỆT VRAM - {card.Name}] {msg}");

                    UpdateState(card.Index, s =>
                    {
                        s.VramBitErrors += vErr;
                        s.LastErrorDetail = msg;
                        if (blockIdx < s.BlockStates.Length) s.BlockStates[blockIdx] = VramBlockState.Fault;
                    });
                }
                else
                {
                    UpdateState(card.Index, s =>
                    {
                        // Only clean verifications add to TotalBytesVerified.
                        s.TotalBytesVerified += BlockSizeBytes;
                        if (blockIdx < s.BlockStates.Length && s.BlockStates[blockIdx] != VramBlockState.Fault)
                            s.BlockStates[blockIdx] = VramBlockState.Passed;
                    });
                }
            }

            UpdateState(card.Index, s =>
            {
                s.Dispatches++;
                s.ComputeErrors += compErr;
                s.LastDispatchMs = ms;
                s.GflopsNow      = gflops;
                if (gflops > s.GflopsPeak) s.GflopsPeak = gflops;
                // Live bandwidth changes only on dispatches that included a verify; between them
                // it keeps the last read rate.
                if (vramGbs > 0) s.LiveBandwidthGbPerSec = vramGbs; // Theo dõi VRAM liên tục
            });
        }
    }

    // ------------------------------------------------------------
    // HÀM HỖ TRỢ TÍNH TOÁN & QUẢN LÝ TRẠNG THÁI
    // ------------------------------------------------------------
    private static int CalculateTargetBlocks(GpuAdapterInfo card, int targetPct)
    {
        // Cards with at least 512 MB dedicated keep 384 MB back, take targetPct of the rest,
        // divide it into 64 MB blocks and clamp to 2..240. For example, 8,192 MB at 90% gives
        // 7,808 × 90 / 100 = 7,027 MB, which is 109 blocks.
        if (card.DedicatedMb >= 512)
        {
            // Dành ~384MB cho hệ điều hành & display compositor (DWM)
            return Math.Clamp((int)((Math.Max(128L, card.DedicatedMb - 384L) * targetPct / 100L) / BlockSizeMb), 2, 240);
        }

        // GPU bo mạch chủ dùng RAM Shared (Tối đa 24 khối để an toàn hệ thống)
        BenchSystem.ReadMemory(out _, out ulong availPhys, out _);
        // Converts bytes to MB by dividing by 1,048,576.
        long availMb = (long)(availPhys / 1048576UL);
        // Shared-memory adapters take the smaller of half the shared size (1,024 MB when it is
        // unknown) and free physical RAM minus 1,200 MB (at least 256). For example, 16,384 shared
        // and 10,000 free give min(8,192, 8,800) = 8,192; 75% of that is 6,144 MB, which is 96
        // blocks, clamped to 24.
        long cap = Math.Min(card.SharedMb > 0 ? card.SharedMb / 2 : 1024, Math.Max(256L, availMb - 1200L));
        return Math.Clamp((int)((cap * targetPct / 100L) / BlockSizeMb), 2, 24);
    }

    /// <summary>
    /// Applies the change under _gate. Progress callbacks from VramD3DContext also come through
    /// here, so all writes share one lock with GetSnapshots.
    /// </summary>
    private void UpdateState(uint index, Action<MutableCardState> update)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(index, out var state))
                update(state);
        }
    }

    /// <summary>
    /// The fourth and fifth arguments of each entry are the Mode and Seed, handed unchanged to
    /// WriteBlockPattern and VerifyBlockPattern. Mode 0 entries carry the fill word named in their
    /// label. Order matters: stage 2 runs the entries first to last, and stage 3 uses the last one.
    /// </summary>
    public static readonly IReadOnlyList<VramPatternSpec> Patterns =
    [
        new VramPatternSpec(1, "0x55555555 (Xen kẽ 0101)", "Kiểm tra bit chẵn/lẻ xen kẽ 01010101", 0, 0x55555555u),
        new VramPatternSpec(2, "0xAAAAAAAA (Xen kẽ 1010)", "Kiểm tra bit đảo ngược 10101010", 0, 0xAAAAAAAAu),
        new VramPatternSpec(3, "0xFFFFFFFF (Toàn bit 1)", "Kiểm tra khả năng giữ điện áp mức cao trên toàn bộ ô nhớ", 0, 0xFFFFFFFFu),
        new VramPatternSpec(4, "0x00000000 (Toàn bit 0)", "Kiểm tra xả toàn bộ ô nhớ về 0", 0, 0x00000000u),
        new VramPatternSpec(5, "Walking-Bit & Checkerboard", "Dịch bit 1/0 phát hiện nhiễu xuyên âm (crosstalk) giữa các cell liền kề", 1, 0xA5C3A50Fu),
        new VramPatternSpec(6, "Xorshift32 gắn địa chỉ", "Băm giả ngẫu nhiên theo địa chỉ khối + ô nhớ để bắt lỗi giải mã địa chỉ VRAM", 2, 0x9E3779B9u)
    ];

    /// <summary>
    /// Per-card mutable record. Its fields are public so the lambdas passed to UpdateState can set
    /// them, and they must only be touched under _gate.
    /// </summary>
    private sealed class MutableCardState
    {
        public required GpuAdapterInfo Adapter;
        public int StageIndex;
        public double StageProgressPct;

        public long TotalVramMb;
        public long AllocatedVramMb;
        public int TotalBlocks;

        public double WriteBandwidthGbPerSec;
        public double ReadBandwidthGbPerSec;
        public double CopyBandwidthGbPerSec;
        public double PcieBandwidthGbPerSec;
        public double LiveBandwidthGbPerSec;

        public double GflopsNow;
        public double GflopsPeak;
        public double LastDispatchMs;
        public int CurrentPatternPass;

        public long TotalBytesWritten;
        public long TotalBytesVerified;
        public long Dispatches;
        public long VramBitErrors;
        public long ComputeErrors;
        public bool TdrDetected;
        public bool IsRunning;

        public string FeatureLevel = "11.0";
        public string StageName = "Đang khởi tạo...";
        public string SubStatus = "";
        /// <summary>
        /// -1 means no block is currently being written or verified.
        /// </summary>
        public int ActiveBlockIndex = -1;
        public VramBlockState[] BlockStates = Array.Empty<VramBlockState>();
        public string CurrentPatternName = "—";
        public string LastErrorDetail = "";
    }
}
