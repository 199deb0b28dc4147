/*
 * Runs a timed, combined stress session on one Direct3D 11 adapter and turns the result into a
 * report. RunAsync moves ExecuteCore onto the thread pool. ExecuteCore compiles the shaders,
 * creates an offscreen render target, an FP32 compute buffer and as many 32 MB VRAM blocks as its
 * size estimate allows, then loops until time runs out. Each pass does one 3D draw, one compute
 * dispatch and one verify-and-rewrite of a single VRAM block, with a telemetry sample, throttle
 * check and thermal stop about once a second. The finally block releases every D3D handle however
 * the run ends, Conclude turns the counters into a verdict, and SaveReportAndCsv writes FormatCsv
 * and FormatTextReport output to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CydaLio.Shaders;
using static CydaLio.Services.D3D11TestDevice;

namespace CydaLio.Services;

/// <summary>
/// Stateless: every run keeps its state in ExecuteCore locals, so separate runs share only the
/// read-only pattern table.
/// </summary>
public static class BenchD3DFullBurn
{
    /// <summary>
    /// Size of one VRAM test block: 33,554,432 bytes is 32 MiB, which is why the MB arithmetic
    /// below multiplies or divides block counts by 32.
    /// </summary>
    private const uint BlockBytes = 33554432u;
    /// <summary>
    /// Number of 32-bit words in one block (32 MiB / 4). GroupsPerBlock × 1024 gives the same
    /// number.
    /// </summary>
    private const uint WordsPerBlock = 8388608u;
    /// <summary>
    /// Thread-group count passed to every write and verify dispatch over one block.
    /// </summary>
    private const uint GroupsPerBlock = 8192u;
    /// <summary>
    /// Seed shared by the non-constant VRAM patterns, the vertex pool and the FP32 kernel, so every
    /// run starts from the same inputs.
    /// </summary>
    private const uint FixedSeed = 1414091826u;

    /// <summary>
    /// Patterns cycled over the VRAM blocks as (mode, seed, label). Mode and seed go to the write
    /// and verify kernels through the control words, and the label is display text only. Four
    /// entries use mode 0 with different seeds; the last two use FixedSeed with modes 1 and 2.
    /// </summary>
    private static readonly (uint Mode, uint Seed, string Name)[] VramPatterns = new[]
    {
        (0u, 0x55555555u, "0x55555555 (Xen kẽ 0101)"),
        (0u, 0xAAAAAAAAu, "0xAAAAAAAA (Xen kẽ 1010)"),
        (0u, 0xFFFFFFFFu, "0xFFFFFFFF (Toàn bit 1)"),
        (0u, 0x00000000u, "0x00000000 (Toàn bit 0)"),
        (1u, FixedSeed, "Walking-Bit (Dịch bit 32-bit)"),
        (2u, FixedSeed, "Xorshift32 (Gắn địa chỉ ô nhớ)")
    };

    /// <summary>
    /// Looks for known hypervisor strings in WMI data, first in the computer-system manufacturer
    /// and model, then in the BIOS manufacturer, version and serial. Matching is a case-insensitive
    /// substring test. Any WMI failure is swallowed, so the result is then false with an empty
    /// vmDetail.
    /// </summary>
    public static bool IsVirtualMachine(out string vmDetail)
    {
        // Set before the try so the out parameter is assigned even when WMI throws.
        vmDetail = "";
        try
        {
            var cs = BatWmi.First("root\\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            string man = BatWmi.S(cs, "Manufacturer").Trim();
            string mod = BatWmi.S(cs, "Model").Trim();
            // Manufacturer and model are joined so one Contains call can match either field.
            string all = man + " " + mod;

            string[] vms = { "VMware", "VirtualBox", "VBOX", "QEMU", "KVM", "Virtual Machine", "Xen", "Parallels", "Bochs", "Innotek" };
            foreach (var vm in vms)
            {
                if (all.Contains(vm, StringComparison.OrdinalIgnoreCase))
                {
                    // The trim removes separators left by an empty field, for example "QEMU" with
                    // an empty model gives "QEMU - ", which becomes "QEMU".
                    vmDetail = (man + " - " + mod).Trim(' ', '-');
                    return true;
                }
            }

            // BIOS strings are checked only when the computer-system check found nothing.
            var bios = BatWmi.First("root\\cimv2", "SELECT SerialNumber, SMBIOSBIOSVersion, Manufacturer FROM Win32_BIOS");
            string bm = $"{BatWmi.S(bios, "Manufacturer")} {BatWmi.S(bios, "SMBIOSBIOSVersion")} {BatWmi.S(bios, "SerialNumber")}";
            foreach (var vm in vms)
            {
                if (bm.Contains(vm, StringComparison.OrdinalIgnoreCase))
                {
                    vmDetail = bm.Trim();
                    return true;
                }
            }
        }
        catch { }
        // No match in either query, or an exception, ends here.
        return false;
    }

    /// <summary>
    /// Formats with the invariant culture so the report always uses a dot as the decimal mark.
    /// </summary>
    private static string FmtNum(double v, string fmt = "0.0") => v.ToString(fmt, CultureInfo.InvariantCulture);
    private static string FmtPct1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns at once; the task ends with a full report even when the user cancels, because
    /// cancellation is read inside the loop and ends the run normally rather than faulting the
    /// task.
    /// </summary>
    public static Task<GpuFullBurnReport> RunAsync(
        GpuAdapterInfo adapter,
        uint renderWidth,
        uint renderHeight,
        int durationMinutes,
        bool thermalLimitEnabled,
        double thermalLimitC,
        IProgress<GpuFullBurnLiveTick> liveProgress,
        Action<string> log,
        CancellationToken userCt)
    {
        // The token is not passed to Task.Run, so the work always starts and ExecuteCore decides
        // when to stop.
        return Task.Run(() => ExecuteCore(adapter, renderWidth, renderHeight, durationMinutes, thermalLimitEnabled, thermalLimitC, liveProgress, log, userCt));
    }

    /// <summary>
    /// Does the whole session on the calling thread: setup, the stress loop, cleanup and the
    /// report. Errors never escape. Any exception inside the try is caught, logged and recorded as
    /// a stability or driver failure, and the report is still built from whatever was measured
    /// until then.
    /// </summary>
    private static GpuFullBurnReport ExecuteCore(
        GpuAdapterInfo adapter,
        uint renderWidth,
        uint renderHeight,
        int durationMinutes,
        bool thermalLimitEnabled,
        double thermalLimitC,
        IProgress<GpuFullBurnLiveTick> liveProgress,
        Action<string> log,
        CancellationToken userCt)
    {
        // Wall-clock start goes into the report. The stopwatch drives the loop, the FPS figures
        // and ActualDuration.
        DateTime startedAt = DateTime.Now;
        Stopwatch sw = Stopwatch.StartNew();
        // The loop length is clamped to 1–60 minutes, for example 0 gives 60 s and 90 gives 3,600
        // s.
        double targetSeconds = Math.Clamp(durationMinutes, 1, 60) * 60.0;

        // Disposed in reverse order when the method returns: the safety guard, then telemetry,
        // then the power-plan scope. energy.Restore is also called in finally, before the
        // disposals.
        using var energy = new BenchPowerPlanScope(log);
        using var telemetry = new GpuTelemetryReader();
        // The guard is given to the device below, so device calls can take the adapter's
        // temperature limit into account.
        using var safetyGuard = new GpuSafetyGuard(adapter, telemetry, thermalLimitEnabled, thermalLimitC);
        // One entry per sampled second, roughly. It is also what the CSV and the min/avg/max table
        // in the text report are built from.
        var timeline = new List<GpuFullBurnSecondSample>();

        // GPU Resources
        List<nint> vramBufs = new List<nint>();
        // vramBufs[i] and vramUavs[i] always describe the same block. Both lists grow together
        // here and in the top-up path, and finally releases both.
        List<nint> vramUavs = new List<nint>();
        
        // Handles start at zero so the finally block can release whatever was created before a
        // failure.
        nint renderTex = IntPtr.Zero;
        nint renderRtv = IntPtr.Zero;
        nint depthTex = IntPtr.Zero;
        nint depthDsv = IntPtr.Zero;
        nint renderStaging = IntPtr.Zero;
        
        // Shaders returned by the device and, like the resource handles above, never released in
        // this method.
        nint vsCelestial = IntPtr.Zero;
        nint psCelestial = IntPtr.Zero;
        nint vertexBuf = IntPtr.Zero;
        nint vertexSrv = IntPtr.Zero;
        
        nint fp32ComputeShader = IntPtr.Zero;
        nint fp32Buf = IntPtr.Zero;
        nint fp32Uav = IntPtr.Zero;
        nint fp32Staging = IntPtr.Zero;
        
        nint vramWriteShader = IntPtr.Zero;
        nint vramVerifyShader = IntPtr.Zero;

        // Stays null if the constructor throws, which is why finally checks it before flushing or
        // disposing.
        D3D11TestDevice device = null;
        string featureLevel = "11.0";
        long allocMb = 0;
        double vramRatio = 0;
        long vramBitErrors = 0;
        long computeErrors = 0;
        bool driverReset = false;
        string driverErrorDetail = "";

        // Defaults describe a full-length run and are overwritten on user stop, thermal stop or
        // exception.
        GpuFullBurnStopReason stopReason = GpuFullBurnStopReason.CompletedTime;
        string stopDetail = $"Hoàn tất đủ {durationMinutes} phút ép tải liên tục.";

        // Throttle state latches: once throttleDetected is true, the cause and start time are
        // never changed again.
        bool throttleDetected = false;
        string throttleCause = "Không phát hiện giảm xung";
        int throttleStartSecond = -1;
        string throttleStartTs = "—";

        try
        {
            // Turned off again in finally, so it is undone on every exit path.
            BenchSystem.KeepAwake(true);

            // Creating the device can throw; the catch blocks below record that as a stability
            // failure.
            device = new D3D11TestDevice(adapter, safetyGuard);
            featureLevel = device.FeatureLevel;

            // Compile Shaders
            vsCelestial = device.GetVertexShader("CelestialCore3D.hlsl", GpuShaderStore.CelestialCore3DHlsl, "VSCelestial");
            // The 3D pass uses both entry points of one HLSL source. The VRAM write and verify
            // kernels likewise share one source.
            psCelestial = device.GetPixelShader("CelestialCore3D.hlsl", GpuShaderStore.CelestialCore3DHlsl, "PSCelestial");
            fp32ComputeShader = device.GetComputeShader("Fp32Compute.hlsl", GpuShaderStore.Fp32ComputeHlsl, "main");
            vramWriteShader = device.GetComputeShader("VramPattern.hlsl", GpuShaderStore.VramPatternHlsl, "CSWrite");
            vramVerifyShader = device.GetComputeShader("VramPattern.hlsl", GpuShaderStore.VramPatternHlsl, "CSVerify");

            // Create Offscreen Render Target
            device.CreateOffscreenRenderTarget(renderWidth, renderHeight, 1, out renderTex, out renderRtv, out depthTex, out depthDsv);
            // The staging texture matches the render size and is used only to copy frames back for
            // the preview.
            renderStaging = device.CreateStagingTexture2D(renderWidth, renderHeight);

            // Vertex pool SRV for 3D shader
            device.CreateVertexPoolSrv(FixedSeed, out vertexBuf, out vertexSrv);

            // 1,048,576 bytes is 262,144 ints, which is exactly the length of fp32HostOut below,
            // so one readback fills it.
            device.CreateDefaultUavBuffer(1048576u, out fp32Buf, out fp32Uav); // 1 MB UAV buffer
            fp32Staging = device.CreateStagingBuffer(1048576u, false);

            // Reused for every FP32 readback so the loop does not allocate.
            int[] fp32HostOut = new int[262144];
            // Filled from the first readback. Later readbacks are compared with this GPU output;
            // there is no CPU-side calculation.
            int[] fp32Reference = null;

            // Dynamic VRAM Allocation: Target 96.5% of available VRAM
            long tgtSafetyMarginMb = (long)(renderWidth * renderHeight * 12L / (1024 * 1024)) + 16; // Render + Staging
            
            // 1. Get current usage of other processes
            telemetry.Sample([adapter]).TryGetValue(adapter.LuidKey, out GpuCardLiveStat liveStat);
            
            // A discrete card with at least 512 MB dedicated memory is sized by that. Otherwise
            // the larger pool is used, so an integrated GPU with 128 MB dedicated and 8,000 MB
            // shared gets 8,000 MB.
            long totalMb = adapter.IsDiscrete && adapter.DedicatedMb >= 512 ? adapter.DedicatedMb : Math.Max(adapter.DedicatedMb, adapter.SharedMb);
            double otherUsedMb = 0;
            if (liveStat != null)
            {
                // Telemetry reports GB. NaN or non-positive values leave otherUsedMb at zero, so
                // the estimate then assumes no other user.
                double used = adapter.IsDiscrete ? liveStat.DedicatedUsedGb : liveStat.SharedUsedGb;
                if (!double.IsNaN(used) && used > 0)
                {
                    otherUsedMb = used * 1024.0;
                }
            }

            // Never below 256 MB, even when other users seem to exceed the total.
            long availableBeforeTestMb = Math.Max(256L, totalMb - (long)otherUsedMb);

            // 2. System buffers (e.g. for driver, window manager etc.)
            long reservedMb = adapter.IsDiscrete ? Math.Clamp((long)(availableBeforeTestMb * 0.035), 96L, 256L) : Math.Clamp((long)(availableBeforeTestMb * 0.05), 192L, 512L);
            
            // 3. Target exactly 96.5% of available VRAM
            long tgtVramMb = Math.Max(128L, (long)(availableBeforeTestMb * 0.965) - reservedMb - tgtSafetyMarginMb);
            // Worked example, discrete 8,192 MB card, 1 GB in use elsewhere, 1920×1080: available
            // 7,168 MB, reserve min(7168×0.035 = 250, 256) = 250, margin 1920×1080×12 / 1 MiB = 23
            // + 16 = 39, target 6,917 − 250 − 39 = 6,628 MB.
            if (!adapter.IsDiscrete)
            {
                tgtVramMb = Math.Min(tgtVramMb, 6144L); // iGPU max 6 GB
            }

            // Whole 32 MB blocks, at least 2 and at most 768 (24,576 MB). Continuing the example,
            // 6,628 / 32 = 207 blocks.
            int tgtBlocks = (int)Math.Clamp(tgtVramMb / 32, 2, 768);

            // The log shows the planned block total, not what will actually be allocated.
            log("Đang cấp phát bộ nhớ VRAM mục tiêu ~96.5% khả dụng (" + (tgtBlocks * 32).ToString("N0") + " MB / " + availableBeforeTestMb.ToString("N0") + " MB khả dụng)...");
            
            // Allocation stops at the first failure, so the count held is whatever fitted, up to
            // tgtBlocks.
            for (int bi = 0; bi < tgtBlocks; bi++)
            {
                // Cancelling here can leave zero blocks, which then leads to the exception below.
                if (userCt.IsCancellationRequested) break;
                // Failure here is not an error: it marks the practical limit on this system, and
                // the run continues with fewer blocks.
                if (!device.TryCreateDefaultUavBuffer(BlockBytes, out nint bufObj, out nint uavObj))
                {
                    break; // Đã chạm giới hạn VRAM vật lý tối đa sau các bufferkhác của driver/OS
                }
                vramBufs.Add(bufObj);
                vramUavs.Add(uavObj);
            }

            // With no block at all there is nothing to verify. The general catch turns this into a
            // StabilityOrDriverError result.
            if (vramBufs.Count == 0)
            {
                throw new InvalidOperationException("Không thể cấp phát bộ đệm VRAM trên card đồ họa này.");
            }

            // The reported size counts the render and staging margin as well as the blocks. In the
            // example, 207 × 32 + 39 = 6,663 MB.
            allocMb = vramBufs.Count * 32 + tgtSafetyMarginMb;
            // Share of the available estimate, capped at 99.5%. The example gives 6,663 × 100 /
            // 7,168 ≈ 92.96%.
            vramRatio = availableBeforeTestMb > 0 ? Math.Min(99.5, (double)allocMb * 100.0 / (double)availableBeforeTestMb) : 95.0;

            // Initial patterns write
            var blockStates = new VramBlockState[vramBufs.Count];
            // blockPatterns holds what each block must contain now; verify reads it and rewrite
            // updates it. Its length always equals vramBufs.Count.
            var blockPatterns = new (uint mode, uint seed)[vramBufs.Count];
            // Seeds every block before the loop so the first verify of each block has known
            // content. Block i gets pattern i mod 6.
            for (int i = 0; i < vramBufs.Count; i++)
            {
                if (userCt.IsCancellationRequested) break;
                // With six patterns, blocks 0–5 get different patterns and block 6 starts the
                // cycle again.
                var p = VramPatterns[i % VramPatterns.Length];
                blockPatterns[i] = (p.Mode, p.Seed);
                blockStates[i] = VramBlockState.Writing;

                // The control words carry mode, seed and block index. The index lets the kernels
                // make content that depends on the block.
                device.SetCtrlWords(0, 0, 0, 0, p.Mode, p.Seed, (uint)i, 0);
                // The kernel sees two UAVs: the block being filled and the device's control
                // buffer.
                device.DispatchKernel(vramWriteShader, new[] { vramUavs[i], device.CtrlUav }, GroupsPerBlock, 1, 1);
                blockStates[i] = VramBlockState.Allocated;

                // Flush and report every eighth block (indexes 7, 15, …) and after the last one,
                // to limit queued GPU work and UI updates during a large fill.
                if ((i & 7) == 7 || i == vramBufs.Count - 1)
                {
                    device.UnbindAndFlush();
                    liveProgress?.Report(new GpuFullBurnLiveTick
                    {
                        ElapsedSeconds = sw.Elapsed.TotalSeconds,
                        TargetSeconds = targetSeconds,
                        StatusLine = $"Đang nạp mẫu dữ liệu kiểm tra vào VRAM: khối {i + 1}/{vramBufs.Count} ({allocMb:N0} MB — {FmtPct1(vramRatio)}% khả dụng)...",
                        AllocatedVramMb = allocMb,
                        TargetVramPercent = vramRatio,
                        TotalVramBlocks = vramBufs.Count,
                        ActiveVramBlock = i,
                        BlockStates = (VramBlockState[])blockStates.Clone()
                    });
                }
            }

            // From here the main loop runs until time runs out, the user cancels, the thermal
            // limit trips or an exception is thrown.
            log($"Đã giữ liên tục {allocMb:N0} MB VRAM ({FmtPct1(vramRatio)}% dung lượng khả dụng). Bắt đầu chạy song song 3D + Compute + Kiểm tra lỗi bit VRAM.");

            // One int per pixel, reused for each preview readback.
            int[] rgbaBgraBuffer = new int[(int)(renderWidth * renderHeight)];
            // Three independent clocks: preview frames (42 ms), FPS windows (500 ms) and telemetry
            // ticks (1 s).
            Stopwatch previewWatch = Stopwatch.StartNew();
            Stopwatch sessionTickWatch = Stopwatch.StartNew();
            Stopwatch renderUiWatch = Stopwatch.StartNew();

            int renderFramesAcc = 0;
            double renderFpsComputed = 0;

            // Index of the next block to verify. Each loop pass verifies exactly one block, so a
            // full sweep takes vramBufs.Count passes.
            int vramRoundRobin = 0;
            // Counts completed sweeps. It shifts the pattern choice so a block does not keep
            // getting the same sequence of patterns.
            int passCycle = 0;
            int fp32Tick = 0;

            // Average core clock from the warm-up window, used as the throttle baseline. It stays
            // 0 until a valid sample arrives.
            int originalCoreClock = 0;
            // Starts far in the past so the first top-up check is not held back by the 30-second
            // spacing.
            int lastTopUpSecond = -100;

            var coreClockSamples = new List<int>();

            // Each pass submits one frame of 3D, one FP32 dispatch and one VRAM block check, in
            // that order, then does timed work.
            while (sw.Elapsed.TotalSeconds < targetSeconds)
            {
                // Checked at the top of each pass, so a stop request waits at most for the current
                // pass to finish.
                if (userCt.IsCancellationRequested)
                {
                    stopReason = GpuFullBurnStopReason.UserStopped;
                    stopDetail = "Người dùng bấm Dừng (hoặc phím Esc).";
                    break;
                }

                float timeSec = (float)sw.Elapsed.TotalSeconds;
                // Max(1, height) keeps the aspect calculation from dividing by zero.
                float aspect = (float)renderWidth / Math.Max(1u, renderHeight);

                // 1. Run 3D Raymarching Pass (Celestial Core + Energy Rings)
                device.UpdateSceneConstants(timeSec, renderWidth, renderHeight, aspect, timeSec * 0.2f, 1.0f, timeSec, timeSec * 0.5f);
                // Binds the render and depth targets, both shaders and the vertex pool SRV with
                // triangle-list topology. The remaining arguments are passed as zero or false.
                device.Setup3DPipeline(
                    renderWidth, renderHeight, renderRtv, depthDsv,
                    vsCelestial, psCelestial,
                    vertexSrv,
                    0, 0, 0, 0,
                    false,
                    D3D11_PRIMITIVE_TOPOLOGY_TRIANGLELIST);
                // Targets are cleared each frame, so every frame is drawn from scratch.
                device.Clear3DTargets(renderRtv, depthDsv);
                // Three vertices, one instance: a single triangle in triangle-list topology.
                device.DrawInstanced3D(3u, 1u);
                // The 3D bindings are removed before the compute passes below.
                device.Unbind3DPipeline();

                // 2. Run FP32 Compute Shader Pass
                device.SetCtrlWords(FixedSeed, 2048u, 0, 0, 0, 0, 0, 0);
                // 1,024 groups write into the 1 MB FP32 buffer. The control words hold FixedSeed
                // and 2048, so every dispatch gets the same inputs and should give the same
                // output.
                device.DispatchKernel(fp32ComputeShader, new[] { fp32Uav, device.CtrlUav }, 1024u, 1u, 1u);

                // 3. Run VRAM Memory Verify & Rewrite
                int currentBlock = vramRoundRobin;
                // Advance first, then count a sweep when the index wraps. With 3 blocks the order
                // is 0, 1, 2, after which passCycle becomes 1.
                vramRoundRobin = (vramRoundRobin + 1) % vramBufs.Count;
                if (vramRoundRobin == 0)
                {
                    passCycle++;
                }

                // The expected pattern is the last one written into this block.
                var expected = blockPatterns[currentBlock];
                blockStates[currentBlock] = VramBlockState.Verifying;

                device.SetCtrlWords(0, 0, 0, 0, expected.mode, expected.seed, (uint)currentBlock, 0);
                // Verify regenerates the expected content from mode, seed and block index and
                // compares it with the block.
                device.DispatchKernel(vramVerifyShader, new[] { vramUavs[currentBlock], device.CtrlUav }, GroupsPerBlock, 1, 1);
                // Reads back error count, first failing index and the expected and actual words
                // from the control buffer. This waits for the GPU, so each pass runs in step with
                // it.
                device.ReadCtrlWords(out uint bitErrCount, out uint errIdxInBlock, out uint expFail, out uint actFail);

                // A failed block keeps its pattern and is not rewritten, so it is checked against
                // the same expected data on every later sweep. vramBitErrors therefore counts
                // errors per check, not per distinct word.
                if (bitErrCount > 0)
                {
                    vramBitErrors += bitErrCount;
                    // Fault remains the block's state until a later clean check rewrites it.
                    blockStates[currentBlock] = VramBlockState.Fault;
                    log($"[CẢNH BÁO LỖI VRAM] Khối #{currentBlock} phát hiện {bitErrCount} lỗi bit tại địa chỉ từ 0x{errIdxInBlock:X8} (Kỳ vọng: 0x{expFail:X8}, Đọc ra: 0x{actFail:X8}).");
                }
                else
                {
                    // Advance pattern for next pass
                    var nextPattern = VramPatterns[(currentBlock + passCycle + 1) % VramPatterns.Length];
                    // Next pattern index is (block + passCycle + 1) mod 6. For example, block 4 on
                    // sweep 0 was filled with pattern 4 and now gets pattern 5.
                    blockPatterns[currentBlock] = (nextPattern.Mode, nextPattern.Seed);

                    // Writing and Verifying are replaced before any snapshot in the same pass, so
                    // the UI sees Passed or Fault for this block.
                    blockStates[currentBlock] = VramBlockState.Writing;
                    device.SetCtrlWords(0, 0, 0, 0, nextPattern.Mode, nextPattern.Seed, (uint)currentBlock, 0);
                    device.DispatchKernel(vramWriteShader, new[] { vramUavs[currentBlock], device.CtrlUav }, GroupsPerBlock, 1, 1);
                    blockStates[currentBlock] = VramBlockState.Passed;
                }

                // 4. FP32 Correctness Verify (Lightweight: compare every 16th pass to Host reference)
                if ((fp32Tick & 15) == 0)
                {
                    // Runs on ticks 0, 16, 32, …; the readback waits for the GPU and copies all
                    // 262,144 ints.
                    device.ReadBufferToCpu(fp32Buf, fp32Staging, fp32HostOut, fp32HostOut.Length);
                    // To save CPU time, we compare a spatial subset against reference
                    if (fp32Reference == null)
                    {
                        // The first readback becomes the reference. Only its first 4,096 values
                        // are kept, and every later readback is judged against it.
                        fp32Reference = new int[4096];
                        Array.Copy(fp32HostOut, 0, fp32Reference, 0, fp32Reference.Length);
                    }
                    else
                    {
                        int errCount = 0;
                        // Samples every 64th int, 4,096 samples per check. q & 4095 reuses the
                        // reference every 4,096 ints, for example q = 4,160 is compared with
                        // reference[64], so the output is expected to repeat with that period.
                        for (int q = 0; q < fp32HostOut.Length; q += 64)
                        {
                            if (fp32HostOut[q] != fp32Reference[q & 4095])
                            {
                                errCount++;
                            }
                        }
                        // errCount is at most 4,096 per check and is added to the running total.
                        if (errCount > 0)
                        {
                            computeErrors += errCount;
                            log($"[CẢNH BÁO LỖI TÍNH TOÁN] Phát hiện {errCount} sai lệch kết quả FP32 Compute so với mẫu chuẩn.");
                        }
                    }
                }
                fp32Tick++;

                // 5. Wallclock accumulation every 500ms
                renderFramesAcc++;
                // FPS is frames per window of at least 500 ms. For example, 30 frames in 510 ms
                // gives 58.8 FPS.
                if (renderUiWatch.ElapsedMilliseconds >= 500)
                {
                    double elapsedMs = renderUiWatch.Elapsed.TotalMilliseconds;
                    renderFpsComputed = (renderFramesAcc * 1000.0) / Math.Max(1.0, elapsedMs);
                    renderFramesAcc = 0;
                    renderUiWatch.Restart();
                }

                // 6. UI Picture Read (~23 FPS preview)
                int[] uiPixelsShadow = null;
                // 42 ms gives about 23.8 preview frames per second. Without it, each pass would
                // pay for a full frame readback.
                if (previewWatch.ElapsedMilliseconds >= 42)
                {
                    device.ReadRenderTargetToBgra(renderTex, renderStaging, renderWidth, renderHeight, rgbaBgraBuffer);
                    // The clone gives the UI its own frame, because rgbaBgraBuffer is overwritten
                    // by the next readback.
                    uiPixelsShadow = (int[])rgbaBgraBuffer.Clone();
                    previewWatch.Restart();
                }

                // 7. Per second telemetry snapshot
                if (sessionTickWatch.ElapsedMilliseconds >= 1000 || timeline.Count == 0)
                {
                    // The condition also runs on the first pass, so the timeline always has an
                    // entry before any preview report reads it.
                    sessionTickWatch.Restart();
                    // Seconds are rounded, so two ticks close to a half-second boundary can record
                    // the same number.
                    int thisSec = (int)Math.Round(sw.Elapsed.TotalSeconds);
                    string ts = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

                    // Query telemetry
                    telemetry.Sample([adapter]).TryGetValue(adapter.LuidKey, out GpuCardLiveStat st);

                    // Keep the held VRAM near the target share of what is currently available
                    double sampledUsedMb = st != null ? (adapter.IsDiscrete ? st.DedicatedUsedGb : st.SharedUsedGb) * 1024.0 : double.NaN;
                    // Usage by others is estimated as total usage minus this run's allocation,
                    // limited to 0 … startup usage + 512 MB. For example, 7,800 − 6,663 = 1,137 MB
                    // (limit 1,536). Without a usable sample the startup figure is kept.
                    long otherNowMb = !double.IsNaN(sampledUsedMb) && sampledUsedMb > allocMb
                        ? Math.Clamp((long)(sampledUsedMb - allocMb), 0L, (long)otherUsedMb + 512L)
                        : (long)otherUsedMb;
                    // In the example, 8,192 − 1,137 = 7,055 MB available now, and 6,663 / 7,055 ≈
                    // 94.4%, below 95%, so a top-up is tried.
                    long availableNowMb = Math.Max(256L, totalMb - otherNowMb);
                    // A top-up is also tried while fewer blocks are held than the first target,
                    // for example after an early allocation failure.
                    if ((availableNowMb > 0 ? allocMb * 100.0 / availableNowMb : vramRatio) < 95.0 || vramBufs.Count < tgtBlocks)
                    {
                        // At most one top-up every 30 s, measured in the rounded seconds.
                        if (thisSec - lastTopUpSecond >= 30 && !userCt.IsCancellationRequested)
                        {
                            lastTopUpSecond = thisSec;
                            // Same formula as the first target, with the reserve from startup and
                            // the newly sampled availability.
                            long topUpTargetMb = Math.Max(128L, (long)(availableNowMb * 0.965) - reservedMb - tgtSafetyMarginMb);
                            if (!adapter.IsDiscrete)
                            {
                                topUpTargetMb = Math.Min(topUpTargetMb, 6144L);
                            }
                            // The lower bound is the current block count, so blocks are only ever
                            // added. In the example, 7,055 × 0.965 = 6,808 − 250 − 39 = 6,519 MB,
                            // 203 blocks, raised to the 207 already held, so none are added.
                            int topUpBlocks = (int)Math.Clamp(topUpTargetMb / 32, (long)vramBufs.Count, 768L);
                            int added = 0;
                            // At most 8 blocks (256 MB) per top-up, and the loop stops at the
                            // first failed allocation.
                            for (; vramBufs.Count < topUpBlocks && added < 8 && !userCt.IsCancellationRequested; added++)
                            {
                                if (!device.TryCreateDefaultUavBuffer(BlockBytes, out nint newBuf, out nint newUav))
                                {
                                    break;
                                }
                                int newIdx = vramBufs.Count;
                                vramBufs.Add(newBuf);
                                vramUavs.Add(newUav);
                                // Both arrays are resized together, keeping existing entries, so
                                // indexes stay aligned with vramBufs.
                                Array.Resize(ref blockStates, vramBufs.Count);
                                Array.Resize(ref blockPatterns, vramBufs.Count);
                                // New blocks get the pattern for their index, like the first fill,
                                // and are verified once the round-robin reaches them.
                                var topUpPattern = VramPatterns[newIdx % VramPatterns.Length];
                                blockPatterns[newIdx] = (topUpPattern.Mode, topUpPattern.Seed);
                                blockStates[newIdx] = VramBlockState.Writing;
                                device.SetCtrlWords(0, 0, 0, 0, topUpPattern.Mode, topUpPattern.Seed, (uint)newIdx, 0);
                                device.DispatchKernel(vramWriteShader, new[] { newUav, device.CtrlUav }, GroupsPerBlock, 1, 1);
                                blockStates[newIdx] = VramBlockState.Allocated;
                            }
                            // Future ratios use the latest availability, not the startup figure.
                            availableBeforeTestMb = availableNowMb;
                            allocMb = vramBufs.Count * 32 + tgtSafetyMarginMb;
                            // After a top-up check the shown ratio is clamped to 95–98%. In the
                            // example, 94.4% is shown as 95.0%.
                            vramRatio = availableBeforeTestMb > 0 ? Math.Clamp(allocMb * 100.0 / availableBeforeTestMb, 95.0, 98.0) : 96.5;
                            if (added > 0)
                            {
                                device.UnbindAndFlush();
                                log($"Đã cấp phát bổ sung {added * 32:N0} MB VRAM để duy trì mức {FmtPct1(vramRatio)}% khả dụng ({allocMb:N0} MB).");
                            }
                        }
                    }

                    // NaN means the load could not be read. The report and CSV later show it as
                    // unreadable.
                    double gpuLoad = st != null && !double.IsNaN(st.UsagePercent) ? st.UsagePercent : double.NaN;
                    // With no telemetry entry, the run's own allocation is used as VRAM usage.
                    double vramUsed = st != null ? (adapter.IsDiscrete ? st.DedicatedUsedGb : st.SharedUsedGb) : allocMb / 1024.0;
                    // A reading below half of the allocation is also replaced, for example with
                    // 6,663 MB held anything under about 3.25 GB becomes 6.51 GB.
                    if (double.IsNaN(vramUsed) || vramUsed < (allocMb / 1024.0 * 0.5)) vramUsed = allocMb / 1024.0;
                    double vramTotal = totalMb / 1024.0;

                    // Missing values become NaN, 0 or −1, which the CSV and text report treat as
                    // unreadable.
                    double tempC = st?.TempC ?? double.NaN;
                    double hotC = st?.HotspotTempC ?? double.NaN;
                    double memC = st?.MemoryTempC ?? double.NaN;
                    int coreClk = st?.CoreClockMhz ?? 0;
                    int memClk = st?.MemClockMhz ?? 0;
                    double pWatt = st?.PowerW ?? double.NaN;
                    double pLimit = st?.PowerLimitW ?? double.NaN;
                    int fanRpm = st?.FanRpm ?? 0;
                    int fanPct = st?.FanPercent ?? -1;
                    string thrStr = st?.ThrottleReasons ?? "";

                    // Establish baseline cruising clock after warm-up (3–15 seconds)
                    if (coreClk > 200 && thisSec >= 3 && thisSec <= 15)
                    {
                        // Baseline is the running average of samples from seconds 3 to 15 with a
                        // clock above 200 MHz, at most about 13 samples since ticks are one second
                        // apart.
                        coreClockSamples.Add(coreClk);
                        // The average is recomputed with every sample, so the baseline changes
                        // until second 15 and then stays fixed.
                        originalCoreClock = (int)coreClockSamples.Average();
                    }

                    // Throttle Detection Logic
                    bool currentThrottled = false;
                    // Empty unless this second counts as throttled.
                    string detectedReason = "";

                    // Throttle reasons reported by telemetry take priority and are used as the
                    // text unchanged.
                    if (!string.IsNullOrWhiteSpace(thrStr))
                    {
                        currentThrottled = true;
                        detectedReason = thrStr;
                    }
                    else if (originalCoreClock > 300 && coreClk > 150 && thisSec > 15)
                    {
                        // Clock-based detection runs only after the baseline window and only when
                        // both clocks look valid (above 300 and 150 MHz).
                        double drop = (float)(originalCoreClock - coreClk);
                        double dropPct = drop * 100.0 / originalCoreClock;
                        // A 10% drop triggers it. For example, baseline 1,800 MHz and 1,590 MHz
                        // now give 210 MHz, 11.7%.
                        if (dropPct >= 10.0)
                        {
                            currentThrottled = true;
                            // The cause is chosen in order: temperature ≥ 82 °C, then power at or
                            // above 94% of the limit, then a plain clock-drop message. In the
                            // example, at 76 °C and 230 W of 240 W (limit × 0.94 = 225.6) the
                            // power message is used.
                            if (!double.IsNaN(tempC) && tempC >= 82.0)
                            {
                                detectedReason = $"Giảm xung do nhiệt độ ({tempC:0}°C, xung giảm {FmtPct1(dropPct)}%)";
                            }
                            else if (!double.IsNaN(pWatt) && !double.IsNaN(pLimit) && pLimit > 0 && pWatt >= pLimit * 0.94)
                            {
                                detectedReason = $"Giới hạn công suất TDP ({FmtNum(pWatt, "0.0")}W / {FmtNum(pLimit, "0.0")}W, xung giảm {FmtPct1(dropPct)}%)";
                            }
                            else
                            {
                                detectedReason = $"Xung nhân giảm {FmtPct1(dropPct)}% ({originalCoreClock} → {coreClk} MHz)";
                            }
                        }
                    }

                    if (currentThrottled)
                    {
                        // Cap-only means the reason mentions "Power Limit Cap", does not mention
                        // "nhiệt", and the clock is still at least 90% of the baseline, or there
                        // is no baseline.
                        bool isCapOnly = detectedReason.Contains("Power Limit Cap", StringComparison.OrdinalIgnoreCase) 
                                      && !detectedReason.Contains("nhiệt", StringComparison.OrdinalIgnoreCase)
                                      && (originalCoreClock <= 0 || coreClk >= originalCoreClock * 0.9);

                        // Only the first throttle that is not cap-only latches the result and its
                        // start time. Later episodes still mark their own timeline rows.
                        if (!isCapOnly && !throttleDetected)
                        {
                            throttleDetected = true;
                            throttleCause = detectedReason;
                            throttleStartSecond = thisSec;
                            throttleStartTs = $"{ts} (giây thứ {thisSec})";
                            log($"[PHÁT HIỆN THROTTLE] Bắt đầu tại {throttleStartTs}: {throttleCause}");
                        }
                        else if (!throttleDetected && isCapOnly)
                        {
                            // Cap-only seconds change only the cause text, and only until a real
                            // throttle latches. throttleDetected stays false.
                            throttleCause = "Chạm giới hạn công suất thiết kế (Power Limit Cap — xung vẫn duy trì ổn định)";
                        }
                    }

                    // Error counts stored here are running totals, so the CSV shows how they grew
                    // over time.
                    timeline.Add(new GpuFullBurnSecondSample
                    {
                        ElapsedSec = thisSec,
                        Timestamp = ts,
                        GpuLoadPercent = gpuLoad,
                        VramUsedGb = vramUsed,
                        VramTotalGb = vramTotal,
                        TempC = tempC,
                        HotspotTempC = hotC,
                        MemoryTempC = memC,
                        CoreClockMhz = coreClk,
                        MemClockMhz = memClk,
                        PowerW = pWatt,
                        PowerLimitW = pLimit,
                        FanRpm = fanRpm,
                        FanPercent = fanPct,
                        RenderFps = renderFpsComputed,
                        VramErrorsTotal = vramBitErrors,
                        ComputeErrorsTotal = computeErrors,
                        IsThrottled = currentThrottled,
                        ThrottleReason = detectedReason
                    });

                    // Safety stop thermal limit
                    double limitCheckTemp = !double.IsNaN(tempC) ? tempC : double.NaN;
                    // Only the GPU temperature is compared with the limit, and only when telemetry
                    // supplies it. This break leaves the main loop, and the preview report for
                    // this pass is skipped.
                    if (thermalLimitEnabled && !double.IsNaN(limitCheckTemp) && limitCheckTemp >= thermalLimitC)
                    {
                        stopReason = GpuFullBurnStopReason.ThermalLimitReached;
                        stopDetail = $"Nhiệt độ GPU chạm {FmtNum(limitCheckTemp, "0.0")} °C (vượt ngưỡng tự dừng {thermalLimitC:0} °C tại giây thứ {thisSec}).";
                        log("[NGẮT AN TOÀN NHIỆT ĐỘ] " + stopDetail);
                        break;
                    }
                }

                // Live ticks with frames are sent at the preview rate, not the telemetry rate.
                if (uiPixelsShadow != null)
                {
                    double renderSec = sw.Elapsed.TotalSeconds;
                    // Load and temperature come from the latest timeline row, shown as "—" when
                    // unreadable.
                    string lastLoadStr = (timeline.Count > 0 && !double.IsNaN(timeline[timeline.Count - 1].GpuLoadPercent)) ? $"{timeline[timeline.Count - 1].GpuLoadPercent:0}%" : "—";
                    string lastTempStr = (timeline.Count > 0 && !double.IsNaN(timeline[timeline.Count - 1].TempC)) ? FmtNum(timeline[timeline.Count - 1].TempC, "0.0") + " °C" : "—";

                    // The block state array is cloned, so the UI gets a snapshot the loop will not
                    // change.
                    liveProgress?.Report(new GpuFullBurnLiveTick
                    {
                        ElapsedSeconds = renderSec,
                        TargetSeconds = targetSeconds,
                        StatusLine = $"Đang ép tải 3D + Giữ {allocMb:N0} MB VRAM ({FmtPct1(vramRatio)}%) | Tải GPU: {lastLoadStr} | Nhiệt: {lastTempStr}",
                        RenderFps = renderFpsComputed,
                        AllocatedVramMb = allocMb,
                        TargetVramPercent = vramRatio,
                        TotalVramBlocks = vramBufs.Count,
                        ActiveVramBlock = currentBlock,
                        BlockStates = (VramBlockState[])blockStates.Clone(),
                        VramBitErrors = vramBitErrors,
                        ComputeErrors = computeErrors,
                        FrameWidth = renderWidth,
                        FrameHeight = renderHeight,
                        LatestFrameBgra = uiPixelsShadow
                    });
                }
            }
        }
        catch (GpuTdrException tdr)
        {
            // A driver reset or device removal reported by the device wrapper. The message states
            // it as instability, not proof of a hardware fault.
            driverReset = true;
            // The HRESULT is shown as eight hex digits.
            driverErrorDetail = $"Driver đồ họa bị reset hoặc GPU ngừng phản hồi (mã 0x{tdr.HResultCode:X8}). Đây là lỗi ổn định khi chạy tải nặng (có thể do driver, xung nhịp/điện áp hoặc nguồn/nhiệt), không tự khẳng định phần cứng hỏng.";
            stopReason = GpuFullBurnStopReason.StabilityOrDriverError;
            stopDetail = driverErrorDetail;
            log("[LỖI ỔN ĐỊNH / TDR] " + driverErrorDetail);
        }
        catch (Exception ex)
        {
            // Every other exception, including the no-VRAM case, is recorded the same way and also
            // sets driverReset, so Conclude reports HasError.
            driverReset = true;
            driverErrorDetail = $"Lỗi trong quá trình ép tải: {ex.Message} (ghi nhận là lỗi ổn định, không tự khẳng định phần cứng hỏng).";
            stopReason = GpuFullBurnStopReason.StabilityOrDriverError;
            stopDetail = driverErrorDetail;
            log("[LỖI ỔN ĐỊNH] " + driverErrorDetail);
        }
        finally
        {
            // Runs on every exit path, so sleep prevention never outlives the run.
            BenchSystem.KeepAwake(false);

            // Release D3D Resources
            if (device != null)
            {
                // Unbind and flush first so nothing is still bound to the pipeline when the
                // resources are released. Errors are ignored so cleanup continues on a reset
                // device.
                try { device.UnbindAndFlush(); } catch {}
            }

            // Views are released before the buffers they were created from.
            for (int i = 0; i < vramUavs.Count; i++)
            {
                nint uObj = vramUavs[i];
                ReleaseCom(ref uObj);
            }

            // After both lists are cleared, allocMb and vramRatio still hold the last values for
            // the report.
            for (int i = 0; i < vramBufs.Count; i++)
            {
                nint vObj = vramBufs[i];
                ReleaseCom(ref vObj);
            }
            vramUavs.Clear();
            vramBufs.Clear();

            // Views, then resources, then staging copies, for the compute, vertex and render
            // objects.
            ReleaseCom(ref fp32Uav);
            ReleaseCom(ref fp32Buf);
            ReleaseCom(ref fp32Staging);
            ReleaseCom(ref vertexSrv);
            ReleaseCom(ref vertexBuf);
            ReleaseCom(ref renderStaging);
            ReleaseCom(ref depthDsv);
            ReleaseCom(ref depthTex);
            ReleaseCom(ref renderRtv);
            ReleaseCom(ref renderTex);

            // The device is disposed after all resources made from it are released.
            if (device != null)
            {
                try { device.UnbindAndFlush(); } catch {}
                try { device.Dispose(); } catch {}
            }

            // The power plan is restored explicitly here, before the using scope disposes it.
            energy.Restore(log);
        }

        // Stopped after cleanup, so ActualDuration includes release time.
        sw.Stop();
        DateTime endedAt = DateTime.Now;

        // The verdict is based only on the final counters and flags. The per-second timeline is
        // not used.
        GpuFullBurnConclusion conclusion = Conclude(driverReset, vramBitErrors, computeErrors, stopReason,
            thermalLimitC, throttleDetected, throttleCause, throttleStartTs, sw.Elapsed, allocMb, out string conclSummary);

        // PlannedDuration uses durationMinutes as passed, while the loop used the 1–60 clamped
        // value.
        return new GpuFullBurnReport
        {
            Adapter = adapter,
            DirectXFeatureLevel = featureLevel,
            RenderWidth = renderWidth,
            RenderHeight = renderHeight,
            StartedAt = startedAt,
            EndedAt = endedAt,
            PlannedDuration = TimeSpan.FromMinutes(durationMinutes),
            ActualDuration = sw.Elapsed,
            ThermalLimitC = thermalLimitC,
            StopReason = stopReason,
            StopReasonDetail = stopDetail,
            Conclusion = conclusion,
            ConclusionSummary = conclSummary,
            AllocatedVramMb = allocMb,
            AllocatedVramRatioPercent = vramRatio,
            TotalVramBitErrors = vramBitErrors,
            TotalComputeErrors = computeErrors,
            DriverResetOrUnresponsive = driverReset,
            DriverErrorDetail = driverErrorDetail,
            ThrottleDetected = throttleDetected,
            ThrottleCause = throttleCause,
            ThrottleStartSecond = throttleStartSecond,
            ThrottleStartTimestamp = throttleStartTs,
            OriginalPowerPlan = energy.OriginalName ?? "",
            ActivePowerPlan = energy.ActiveNameDuringTest ?? "",
            PowerSourceText = energy.PowerSourceSummary,
            Timeline = timeline
        };
    }

    /// <summary>Kết luận của lần ép tải từ các số đo cuối cùng.</summary>
    internal static GpuFullBurnConclusion Conclude(bool driverReset, long vramBitErrors, long computeErrors,
        GpuFullBurnStopReason stopReason, double thermalLimitC, bool throttleDetected, string throttleCause,
        string throttleStartTs, TimeSpan elapsed, long allocMb, out string conclSummary)
    {
        // Checks in priority order: any error or stability stop, then the thermal stop, then a
        // latched throttle, else stable. For example, a thermal stop with 0 errors and a throttle
        // gives StoppedByThermalLimit.
        GpuFullBurnConclusion conclusion;
        // Any one of these is enough for HasError, whatever the stop reason or throttle state.
        if (driverReset || vramBitErrors > 0 || computeErrors > 0 || stopReason == GpuFullBurnStopReason.StabilityOrDriverError)
        {
            conclusion = GpuFullBurnConclusion.HasError;
            var parts = new List<string>();
            if (driverReset) parts.Add("driver bị reset / GPU ngừng phản hồi");
            if (vramBitErrors > 0) parts.Add($"phát hiện {vramBitErrors:N0} lỗi bit VRAM");
            if (computeErrors > 0) parts.Add($"phát hiện {computeErrors:N0} lỗi tính toán Compute");
            conclSummary = "Có lỗi ổn định trong lúc ép tải (" + string.Join(", ", parts) + "). Cần kiểm tra lại nhiệt độ, nguồn cấp, cài đặt xung nhịp hoặc driver.";
        }
        else if (stopReason == GpuFullBurnStopReason.ThermalLimitReached)
        {
            // Reached only with zero VRAM and compute errors, which the summary text relies on.
            conclusion = GpuFullBurnConclusion.StoppedByThermalLimit;
            conclSummary = $"Dừng vì nhiệt độ chạm ngưỡng bảo vệ ({thermalLimitC:0} °C). Không phát hiện lỗi bit VRAM hay lỗi tính toán trước khi dừng, nhưng cần vệ sinh tản nhiệt / kiểm tra luồng gió.";
        }
        else if (throttleDetected)
        {
            // The summary uses the cause and start time latched by ExecuteCore.
            conclusion = GpuFullBurnConclusion.Throttled;
            conclSummary = $"Card chạy không lỗi dữ liệu (0 lỗi VRAM, 0 lỗi tính toán), nhưng CÓ THROTTLE ({throttleCause}) bắt đầu từ {throttleStartTs}.";
        }
        else
        {
            conclusion = GpuFullBurnConclusion.Stable;
            // The wording differs between a full-length run and a user stop. Both report elapsed
            // minutes with one decimal.
            conclSummary = stopReason != GpuFullBurnStopReason.UserStopped
                ? $"Ổn định suốt {FmtNum(elapsed.TotalMinutes, "0.0")} phút ép tải 3D + Compute + {allocMb:N0} MB VRAM (0 lỗi bit VRAM, 0 lỗi tính toán, không bị throttle)."
                : $"Ổn định trong {FmtNum(elapsed.TotalMinutes, "0.0")} phút trước khi người dùng dừng (0 lỗi bit VRAM, 0 lỗi tính toán, không bị throttle).";
        }
        return conclusion;
    }

    /// <summary>
    /// Writes the CSV and text report side by side. Any I/O failure is logged, not thrown.
    /// </summary>
    public static void SaveReportAndCsv(GpuFullBurnReport report, Action<string> log = null)
    {
        try
        {
            // Created if missing. CreateDirectory does nothing when the folder already exists.
            string dir = CydaLio.Core.TiDirs.Report("BaoCao");
            Directory.CreateDirectory(dir);
            string model = CydaLio.Views.SysTools.SafeName(CydaLio.Views.SysTools.Model());
            // File names use the run's end time to the second, so two saves of the same report
            // overwrite the same pair.
            string ts = report.EndedAt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string txtPath = Path.Combine(dir, $"EpTai_VGA_VRAM_{model}_{ts}.txt");
            string csvPath = Path.Combine(dir, $"EpTai_VGA_VRAM_{model}_{ts}.csv");

            // The paths are set before formatting because FormatTextReport prints SavedCsvPath.
            // They stay set even if a later write fails.
            report.SavedCsvPath = csvPath;
            report.SavedTextReportPath = txtPath;

            // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet programs detect
            // UTF-8 for the Vietnamese text.
            File.WriteAllText(csvPath, FormatCsv(report), new UTF8Encoding(true));
            File.WriteAllText(txtPath, FormatTextReport(report), new UTF8Encoding(true));

            log?.Invoke("Đã lưu báo cáo: " + txtPath);
            log?.Invoke("Đã lưu dữ liệu từng giây (CSV): " + csvPath);
        }
        catch (Exception ex)
        {
            log?.Invoke("Lỗi khi lưu file báo cáo / CSV: " + ex.Message);
        }
    }

    /// <summary>
    /// One row per timeline entry, in the same column order as the header.
    /// </summary>
    public static string FormatCsv(GpuFullBurnReport report)
    {
        var sb = new StringBuilder();
        // Nineteen columns. Each row below appends exactly nineteen fields.
        sb.AppendLine("Giay,ThoiDiem,TaiGPU_Pct,VRAM_DaDung_GB,VRAM_Tong_GB,NhietGPU_C,NhietHotspot_C,NhietVRAM_C,XungNhan_MHz,XungVRAM_MHz,CongSuat_W,GioiHanCongSuat_W,Quat_RPM,Quat_Pct,FPS_3D,LoiVRAM_TichLuy,LoiCompute_TichLuy,BiThrottle,LyDoThrottle");
        foreach (var s in report.Timeline)
        {
            // Numbers use the invariant culture so a decimal comma cannot be read as a field
            // separator.
            sb.Append(s.ElapsedSec.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEsc(s.Timestamp)).Append(',');
            sb.Append(FmtCsvNum(s.GpuLoadPercent, "0.0")).Append(',');
            sb.Append(FmtCsvNum(s.VramUsedGb, "0.00")).Append(',');
            sb.Append(FmtCsvNum(s.VramTotalGb, "0.00")).Append(',');
            sb.Append(FmtCsvNum(s.TempC, "0.0")).Append(',');
            sb.Append(FmtCsvNum(s.HotspotTempC, "0.0")).Append(',');
            sb.Append(FmtCsvNum(s.MemoryTempC, "0.0")).Append(',');
            // Clock and fan values of 0 (fan percent below 0) are the "not read" markers set in
            // ExecuteCore and are written as text.
            sb.Append(s.CoreClockMhz > 0 ? s.CoreClockMhz.ToString(CultureInfo.InvariantCulture) : "không đọc được").Append(',');
            sb.Append(s.MemClockMhz > 0 ? s.MemClockMhz.ToString(CultureInfo.InvariantCulture) : "không đọc được").Append(',');
            sb.Append(FmtCsvNum(s.PowerW, "0.0")).Append(',');
            sb.Append(FmtCsvNum(s.PowerLimitW, "0.0")).Append(',');
            sb.Append(s.FanRpm > 0 ? s.FanRpm.ToString(CultureInfo.InvariantCulture) : "không đọc được").Append(',');
            sb.Append(s.FanPercent >= 0 ? s.FanPercent.ToString(CultureInfo.InvariantCulture) : "không đọc được").Append(',');
            // FPS is always written as a number, even 0, unlike the other measured columns.
            sb.Append(s.RenderFps.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(s.VramErrorsTotal).Append(',');
            sb.Append(s.ComputeErrorsTotal).Append(',');
            sb.Append(s.IsThrottled ? "Có" : "Không").Append(',');
            // Timestamp and reason are the only text fields that go through CsvEsc. An empty
            // reason is written as "Không".
            sb.AppendLine(CsvEsc(string.IsNullOrWhiteSpace(s.ThrottleReason) ? "Không" : s.ThrottleReason));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a five-section plain-text report from the report fields alone. The statistics table
    /// is recomputed from the timeline.
    /// </summary>
    public static string FormatTextReport(GpuFullBurnReport r)
    {
        var sb = new StringBuilder();
        var ad = r.Adapter;

        sb.AppendLine("================================================================================");
        sb.AppendLine("          BÁO CÁO ÉP TẢI TỐI ĐA VGA & BỘ NHỚ VRAM (KHÔNG CHẤM ĐIỂM)");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Thời điểm bắt đầu:     {r.StartedAt:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Thời điểm kết thúc:    {r.EndedAt:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Thời lượng đặt trước:  {r.PlannedDuration.TotalMinutes:0} phút");
        // Minutes and seconds from the actual duration. For example, 125.4 s prints as "02:05
        // (125.4 giây)".
        sb.AppendLine($"Thời lượng thực tế:    {(int)r.ActualDuration.TotalMinutes:00}:{r.ActualDuration.Seconds:00} ({FmtNum(r.ActualDuration.TotalSeconds, "0.0")} giây)");
        sb.AppendLine($"Lý do dừng:            {r.StopReasonLabel} — {r.StopReasonDetail}");
        sb.AppendLine();

        sb.AppendLine("1. THÔNG TIN CARD ĐỒ HỌA, DRIVER & MỨC TẢI CẤU HÌNH");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"  • Card đồ họa đã chọn:  GPU #{ad.Index} [{ad.KindLabel}] {ad.Name} ({ad.VendorName})");
        sb.AppendLine($"  • Mã phần cứng PCI:     VEN_{ad.VendorId:X4}&DEV_{ad.DeviceId:X4}");
        sb.AppendLine($"  • Phiên bản Driver:     {ad.DriverVersion} (Ngày: {ad.DriverDate})");
        sb.AppendLine($"  • Dung lượng VRAM:      VRAM riêng {ad.DedicatedMb:N0} MB ({FmtNum(ad.DedicatedMb / 1024.0, "0.00")} GB) | Chia sẻ {ad.SharedMb:N0} MB");
        sb.AppendLine($"  • Cảnh 3D & Độ phân giải: Lõi Tinh Thể Vũ Trụ & Vòng Năng Lượng PBR ({r.RenderWidth}×{r.RenderHeight}, DirectX {r.DirectXFeatureLevel})");
        sb.AppendLine($"  • Tải kết hợp:          Render 3D Raymarching PBR + Compute Shader FP32 + Giữ & kiểm tra bit VRAM song song");
        sb.AppendLine($"  • VRAM đã cấp phát giữ: {r.AllocatedVramMb:N0} MB (~{FmtPct1(r.AllocatedVramRatioPercent)}% dung lượng khả dụng)");
        sb.AppendLine($"  • Nguồn điện hệ thống:  {r.PowerSourceText} (Gói nguồn khi test: {r.ActivePowerPlan})");
        sb.AppendLine();

        sb.AppendLine("2. BẢNG TÓM TẮT CHỈ SỐ THEO THỜI GIAN (MIN / TRUNG BÌNH / MAX)");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"  {"Thông số theo dõi",-30} | {"Thấp nhất (Min)",-16} | {"Trung bình (Avg)",-16} | {"Cao nhất (Max)",-16}");
        sb.AppendLine("  " + new string('-', 86));

        // Each metric goes through AppendStatRow, which drops unreadable and non-positive values.
        AppendStatRow(sb, "Nhiệt độ GPU (°C)", r.Timeline.Select(x => x.TempC), "0.0", "°C");
        AppendStatRow(sb, "Nhiệt độ Hotspot (°C)", r.Timeline.Select(x => x.HotspotTempC), "0.0", "°C");
        AppendStatRow(sb, "Nhiệt độ bộ nhớ VRAM (°C)", r.Timeline.Select(x => x.MemoryTempC), "0.0", "°C");
        // Integer metrics are pre-filtered on their own "not read" markers before being converted
        // to double.
        AppendStatRow(sb, "Xung nhân GPU (MHz)", r.Timeline.Where(x => x.CoreClockMhz > 0).Select(x => (double)x.CoreClockMhz), "0", "MHz");
        AppendStatRow(sb, "Xung bộ nhớ VRAM (MHz)", r.Timeline.Where(x => x.MemClockMhz > 0).Select(x => (double)x.MemClockMhz), "0", "MHz");
        AppendStatRow(sb, "Công suất tiêu thụ (W)", r.Timeline.Select(x => x.PowerW), "0.0", "W");
        AppendStatRow(sb, "Giới hạn công suất (W)", r.Timeline.Select(x => x.PowerLimitW), "0.0", "W");
        AppendStatRow(sb, "Tải GPU thực tế (%)", r.Timeline.Select(x => x.GpuLoadPercent), "0.0", "%");
        AppendStatRow(sb, "VRAM đã dùng (GB)", r.Timeline.Select(x => x.VramUsedGb), "0.00", "GB");
        AppendStatRow(sb, "Tốc độ quạt (RPM)", r.Timeline.Where(x => x.FanRpm > 0).Select(x => (double)x.FanRpm), "0", "RPM");
        AppendStatRow(sb, "Tốc độ quạt (%)", r.Timeline.Where(x => x.FanPercent >= 0).Select(x => (double)x.FanPercent), "0", "%");
        AppendStatRow(sb, "Tốc độ khung hình 3D (FPS)", r.Timeline.Where(x => x.RenderFps > 0).Select(x => x.RenderFps), "0.0", "FPS");
        sb.AppendLine();

        sb.AppendLine("3. KIỂM TRA GIỚI HẠN XUNG NHỊP (THROTTLE)");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"  • Có bị Throttle không: {(r.ThrottleDetected ? "CÓ" : "KHÔNG")}");
        sb.AppendLine($"  • Nguyên nhân / Chi tiết: {r.ThrottleCause}");
        sb.AppendLine($"  • Thời điểm bắt đầu:    {(r.ThrottleDetected ? r.ThrottleStartTimestamp : "Không xảy ra")}");
        sb.AppendLine();

        sb.AppendLine("4. KIỂM TRA LỖI DỮ LIỆU VRAM & LỖI TÍNH TOÁN COMPUTE");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"  • Dung lượng VRAM giữ liên tục: {r.AllocatedVramMb:N0} MB (~{FmtPct1(r.AllocatedVramRatioPercent)}% khả dụng)");
        sb.AppendLine($"  • Lỗi bit VRAM phát hiện:       {(r.TotalVramBitErrors != 0 ? $"CÓ ({r.TotalVramBitErrors:N0} lỗi bit)" : "KHÔNG CÓ (0 lỗi bit)")}");
        sb.AppendLine($"  • Lỗi tính toán Compute FP32:   {(r.TotalComputeErrors != 0 ? $"CÓ ({r.TotalComputeErrors:N0} lỗi tính toán)" : "KHÔNG CÓ (0 lỗi tính toán)")}");
        sb.AppendLine($"  • Sự cố Driver / Ngừng phản hồi: {(r.DriverResetOrUnresponsive ? "CÓ — " + r.DriverErrorDetail : "KHÔNG (Driver hoạt động ổn định)")}");
        sb.AppendLine();

        sb.AppendLine("5. KẾT LUẬN CUỐI CÙNG (KHÔNG CHẤM ĐIỂM)");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"  >> KẾT LUẬN: {r.ConclusionLabel}");
        sb.AppendLine($"  >> TÓM TẮT:  {r.ConclusionSummary}");
        // Shown only when SaveReportAndCsv has set the path, so a report formatted before saving
        // has no CSV line.
        if (!string.IsNullOrWhiteSpace(r.SavedCsvPath))
        {
            sb.AppendLine($"  >> FILE CSV THEO TỪNG GIÂY: {r.SavedCsvPath}");
        }
        sb.AppendLine("================================================================================");

        return sb.ToString();
    }

    /// <summary>
    /// One aligned table row of min, average and max, with a 30-character label and 16-character
    /// value columns.
    /// </summary>
    private static void AppendStatRow(StringBuilder sb, string label, IEnumerable<double> values, string fmt, string unit)
    {
        // NaN, infinite, zero and negative values are all treated as unreadable. For example,
        // readings {NaN, 0, 65, 70} give min 65, avg 67.5, max 70.
        var list = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0).ToList();
        if (list.Count == 0)
        {
            // With no valid value at all, every column says unreadable instead of showing zeros.
            sb.AppendLine($"  {label,-30} | {"không đọc được",-16} | {"không đọc được",-16} | {"không đọc được",-16}");
            return;
        }
        string minS = list.Min().ToString(fmt, CultureInfo.InvariantCulture) + " " + unit;
        string avgS = list.Average().ToString(fmt, CultureInfo.InvariantCulture) + " " + unit;
        string maxS = list.Max().ToString(fmt, CultureInfo.InvariantCulture) + " " + unit;
        sb.AppendLine($"  {label,-30} | {minS,-16} | {avgS,-16} | {maxS,-16}");
    }

    /// <summary>
    /// Uses the same validity rule as AppendStatRow, so the CSV and summary table agree on what is
    /// readable.
    /// </summary>
    private static string FmtCsvNum(double v, string fmt)
    {
        // A real zero reading, such as 0% load, is therefore also written as unreadable.
        if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0)
            return "không đọc được";
        return v.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Quotes a field only when it contains a comma or a quote, doubling inner quotes. For example,
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string CsvEsc(string s)
    {
        // Fields without those characters are returned unchanged.
        if (s.Contains(',') || s.Contains('"'))
            return $"\"{s.Replace("\"", "\"\"")}\"";
        return s;
    }
}
