/*
 * Drives a Direct3D 11 compute device on one chosen adapter to fill, check and time GPU memory and
 * to load its arithmetic units. The constructor creates the device, compiles three HLSL compute
 * shaders from source and creates the fixed buffers. AllocateVramBlocks then adds block buffers
 * until creation fails, the caller stops it, or the cap is reached. Write, verify and bandwidth
 * calls pass parameters and results through one eight-uint control buffer: SetControlParams
 * uploads it and ReadControlResult reads it back, and that blocking readback is what makes each
 * timing cover finished GPU work. Device methods are called through vtable slots read from the COM
 * objects, and Dispose releases every handle the class holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CydaLio.Services;

/// <summary>
/// VRAM-first Driver Benchmark
/// ──────────────────────────────────────────────────────────────────────────────
/// • Nhồi VRAM trước, tải FMA điều chỉnh để đốt nhiệt lõi
/// </summary>
internal sealed class VramD3DContext : IDisposable
{
    // ── HLSL Compute shaders (compiled at runtime via D3DCompile) ──
    private const string HlslFma = @"RWStructuredBuffer<uint> outBuf : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float4 v = float4(1.0 + (id.x & 4095) * 0.0001, 1.1, 1.2, 1.3);
    const float4 m = float4(0.99990, 0.99991, 0.99992, 0.99993);
    const float4 a = float4(0.00010, 0.00011, 0.00012, 0.00013);
    [loop] for (uint i = 0; i < 4096; i++)
    {
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
    }
    outBuf[id.x] = asuint(v.x) ^ (asuint(v.y) * 3u) ^ (asuint(v.z) * 5u) ^ (asuint(v.w) * 7u);
}";

    // ── 64MB VRAM Generators (4 uint/thread) ──
    private const string HlslVramWrite = @"RWStructuredBuffer<uint> vramBuf : register(u0);
RWStructuredBuffer<uint> ctrlBuf : register(u1);

uint MakePattern(uint idx, uint mode, uint seed, uint blockIdx)
{
    if (mode == 0u) return seed;
    if (mode == 1u)
    {
        uint s = (idx + blockIdx) & 31u;
        uint rot = (0x00010001u << s) | (0x00010001u >> (32u - s));
        return ((idx & 1u) != 0u ? ~rot : rot) ^ seed;
    }
    uint x = idx ^ (blockIdx * 0x9E3779B9u) ^ seed;
    x ^= x << 13;
    x ^= x >> 17;
    x ^= x << 5;
    return x;
}

[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    uint mode = ctrlBuf[4];
    uint seed = ctrlBuf[5];
    uint blockIdx = ctrlBuf[6];
    uint baseIdx = id.x * 4u;
    vramBuf[baseIdx + 0u] = MakePattern(baseIdx + 0u, mode, seed, blockIdx);
    vramBuf[baseIdx + 1u] = MakePattern(baseIdx + 1u, mode, seed, blockIdx);
    vramBuf[baseIdx + 2u] = MakePattern(baseIdx + 2u, mode, seed, blockIdx);
    vramBuf[baseIdx + 3u] = MakePattern(baseIdx + 3u, mode, seed, blockIdx);
    if (id.x == 0u) ctrlBuf[7] = seed ^ 0xA5A5A5A5u;
}";

    /// <summary>
    /// Recomputes each thread's four expected values with the same MakePattern as the write shader
    /// and compares them with memory. Control slot 0 counts mismatches, slots 1 to 3 hold the
    /// index, expected and actual value of the first recorded mismatch, and slots 4 to 6 hold mode,
    /// seed and block index. InterlockedAdd returns the count before the increment, so only the
    /// thread that raises it from zero stores the details. Mode 0 expects the seed everywhere, mode
    /// 1 a rotated 0x00010001 word inverted on odd indices, and any other mode an xorshift of the
    /// index mixed with the block index.
    /// </summary>
    private const string HlslVramVerify = @"RWStructuredBuffer<uint> vramBuf : register(u0);
RWStructuredBuffer<uint> ctrlBuf : register(u1);

uint MakePattern(uint idx, uint mode, uint seed, uint blockIdx)
{
    if (mode == 0u) return seed;
    if (mode == 1u)
    {
        uint s = (idx + blockIdx) & 31u;
        uint rot = (0x00010001u << s) | (0x00010001u >> (32u - s));
        return ((idx & 1u) != 0u ? ~rot : rot) ^ seed;
    }
    uint x = idx ^ (blockIdx * 0x9E3779B9u) ^ seed;
    x ^= x << 13;
    x ^= x >> 17;
    x ^= x << 5;
    return x;
}

[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    uint mode = ctrlBuf[4];
    uint seed = ctrlBuf[5];
    uint blockIdx = ctrlBuf[6];
    uint baseIdx = id.x * 4u;

    [unroll]
    for (uint k = 0u; k < 4u; k++)
    {
        uint idx = baseIdx + k;
        uint expVal = MakePattern(idx, mode, seed, blockIdx);
        uint actVal = vramBuf[idx];
        if (actVal != expVal)
        {
            uint prev = 0u;
            InterlockedAdd(ctrlBuf[0], 1u, prev);
            if (prev == 0u)
            {
                ctrlBuf[1] = idx;
                ctrlBuf[2] = expVal;
                ctrlBuf[3] = actVal;
            }
        }
    }
}";

    public const int Iters = 4096;
    /// <summary>
    /// Each of the 4096 loop iterations in the FMA shader runs eight mad calls on a float4, that is
    /// 32 fused multiply-adds or 64 flops, so a thread does 4096 × 64 = 262,144 flops.
    /// </summary>
    public const int FlopsPerThread = Iters * 64;
    /// <summary>
    /// The FMA buffers and _fmaOutput are sized for 65,535 × 256 threads with one uint each, so no
    /// FMA dispatch may use more groups than this.
    /// </summary>
    private const uint MaxFmaGroups = 65535;
    /// <summary>
    /// Set in the constructor to "11.1" or "11.0" from the level the device was actually created
    /// with.
    /// </summary>
    public string FeatureLevel { get; }

    // DX11 Pointers
    private nint _dev, _ctx;
    /// <summary>
    /// Compute shaders for the FMA load, the pattern write and the pattern verify, each created by
    /// CompileComputeShader.
    /// </summary>
    private nint _csFma, _csWrite, _csVerify;
    /// <summary>
    /// GPU result buffer of the FMA shader, its CPU-readable staging twin, and the view bound to
    /// slot u0.
    /// </summary>
    private nint _fmaBuf, _fmaStaging, _fmaUav;
    /// <summary>
    /// The 32-byte control buffer shared by the write and verify shaders, plus one staging buffer
    /// used for both upload and readback.
    /// </summary>
    private nint _ctrlBuf, _ctrlStaging, _ctrlUav;
    /// <summary>
    /// A 16 MiB GPU and staging pair for the PCIe copy test; their creation results are not
    /// checked, so either handle may stay zero.
    /// </summary>
    private nint _pcieGpuBuf, _pcieStagingBuf;

    // VRAM block arrays
    private readonly List<nint> _vramBuffers = new();
    /// <summary>
    /// Parallel to _vramBuffers: entry i is the view for buffer i, and both lists grow together in
    /// AllocateVramBlocks.
    /// </summary>
    private readonly List<nint> _vramUavs = new();
    /// <summary>
    /// Host copy of FMA results, reused on every run and large enough for the biggest allowed
    /// dispatch.
    /// </summary>
    private readonly int[] _fmaOutput = new int[MaxFmaGroups * 256];
    /// <summary>
    /// Reference FMA outputs captured on the first readback that has at least 256 threads; null
    /// until then.
    /// </summary>
    private int[]? _expectedFmaPattern;

    // Vtables
    private readonly CsSetShaderFn _setShader;
    /// <summary>
    /// Context methods are looked up once here, so the timed loops don't re-read vtables on every
    /// call.
    /// </summary>
    private readonly CsSetUavsFn _setUavs;
    private readonly DispatchFn _dispatch;
    private readonly CopyResourceFn _copy;
    private readonly MapFn _map;
    private readonly UnmapFn _unmap;

    /// <summary>
    /// Throws InvalidOperationException if the factory, adapter, device, any shader or any core
    /// buffer can't be created.
    /// </summary>
    public VramD3DContext(uint adapterIndex)
    {
        var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        int hr = CreateDXGIFactory1(ref iid, out nint factory);
        if (hr != 0 || factory == 0) throw new InvalidOperationException($"Không khởi tạo được DXGI (mã 0x{hr:X8}).");
        nint adapter = 0;
        try
        {
            // A non-zero result or a null adapter, as for an index past the last adapter, ends
            // construction with an error.
            int e1 = Fn<EnumAdapters1Fn>(factory, 12)(factory, adapterIndex, out adapter);
            if (e1 != 0 || adapter == 0) throw new InvalidOperationException("Không tìm thấy card đồ họa đã chọn.");
            // Asks for 11.1 first, with 11.0 as a fallback in the same call.
            int[] levels = { 0xB100, 0xB000 };
            hr = D3D11CreateDevice(adapter, 0, 0, 0, levels, (uint)levels.Length, 7, out _dev, out int level, out _ctx);
            // If the first call fails, tries once more with only the 11.0 level in the list.
            if (hr != 0) hr = D3D11CreateDevice(adapter, 0, 0, 0, new[] { 0xB000 }, 1, 7, out _dev, out level, out _ctx);
            if (hr != 0) throw new InvalidOperationException($"Không khởi tạo được DirectX 11 trên card đồ họa (mã 0x{hr:X8}).");
            FeatureLevel = level >= 0xB100 ? "11.1" : "11.0";
        }
        finally { Release(adapter); Release(factory); }

        // Shaders are compiled only after device creation, because CompileComputeShader creates
        // them on _dev.
        _csFma = CompileComputeShader(HlslFma, "fma");
        _csWrite = CompileComputeShader(HlslVramWrite, "vram_write");
        _csVerify = CompileComputeShader(HlslVramVerify, "vram_verify");

        // 65,535 × 256 × 4 = 67,107,840 bytes, one uint per FMA thread.
        var fmaDesc = new BufferDesc { ByteWidth = MaxFmaGroups * 256u * 4u, BindFlags = 0x80, MiscFlags = 0x40, StructureByteStride = 4 };
        Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref fmaDesc, 0, out _fmaBuf), "CreateBuffer(FMA)");
        // Same size as the FMA buffer; it is only the target of CopyResource and is mapped for CPU
        // reads.
        var stagingDesc = new BufferDesc { ByteWidth = MaxFmaGroups * 256u * 4u, Usage = 3, CPUAccessFlags = 0x20000 };
        Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref stagingDesc, 0, out _fmaStaging), "CreateBuffer(FMA Staging)");
        Check(Fn<CreateUavFn>(_dev, 8)(_dev, _fmaBuf, 0, out _fmaUav), "CreateUAV(FMA)");

        // Eight uints; the slot layout is described on the verify shader.
        var ctrlDesc = new BufferDesc { ByteWidth = 32, BindFlags = 0x80, MiscFlags = 0x40, StructureByteStride = 4 };
        Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref ctrlDesc, 0, out _ctrlBuf), "CreateBuffer(Ctrl)");
        var ctrlStagingDesc = new BufferDesc { ByteWidth = 32, Usage = 3, CPUAccessFlags = 0x30000 };
        Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref ctrlStagingDesc, 0, out _ctrlStaging), "CreateBuffer(CtrlStaging)");
        Check(Fn<CreateUavFn>(_dev, 8)(_dev, _ctrlBuf, 0, out _ctrlUav), "CreateUAV(Ctrl)");

        // Buffer 16MB cho PCIe burst copy
        var pcieDesc = new BufferDesc { ByteWidth = 16 * 1024 * 1024u, BindFlags = 0x80, MiscFlags = 0x40, StructureByteStride = 4 };
        // Results are ignored here; MeasurePcieBandwidth returns 0 when either buffer is missing.
        Fn<CreateBufferFn>(_dev, 3)(_dev, ref pcieDesc, 0, out _pcieGpuBuf);
        var pcieStagingDesc = new BufferDesc { ByteWidth = 16 * 1024 * 1024u, Usage = 3, CPUAccessFlags = 0x30000 };
        Fn<CreateBufferFn>(_dev, 3)(_dev, ref pcieStagingDesc, 0, out _pcieStagingBuf);

        _setShader = Fn<CsSetShaderFn>(_ctx, 69);
        _setUavs = Fn<CsSetUavsFn>(_ctx, 68);
        _dispatch = Fn<DispatchFn>(_ctx, 41);
        _copy = Fn<CopyResourceFn>(_ctx, 47);
        _map = Fn<MapFn>(_ctx, 14);
        _unmap = Fn<UnmapFn>(_ctx, 15);
    }

    /// <summary>
    /// Adds equal-size blocks one at a time until maxBlocks is reached, shouldContinue returns
    /// false, or the driver refuses a buffer or view. Each new block is filled with mode 0 and seed
    /// 0x55555555 before onBlockAllocated runs, so the read test later finds the pattern it checks
    /// for. Returns the total number of blocks held.
    /// </summary>
    public int AllocateVramBlocks(int maxBlocks, Action<int> onBlockAllocated, Func<bool> shouldContinue)
    {
        var blockDesc = new BufferDesc { ByteWidth = GpuFullTestSession.UintsPerBlock * 4u, BindFlags = 0x80, MiscFlags = 0x40, StructureByteStride = 4 };
        var createBuf = Fn<CreateBufferFn>(_dev, 3);
        var createUav = Fn<CreateUavFn>(_dev, 8);

        for (int i = 0; i < maxBlocks && shouldContinue(); i++)
        {
            // A refused buffer ends the loop without an error, and earlier blocks stay allocated.
            if (createBuf(_dev, ref blockDesc, 0, out nint buf) != 0 || buf == 0) break;
            if (createUav(_dev, buf, 0, out nint uav) != 0 || uav == 0)
            {
                // Releases the buffer that has no view, so the two lists stay paired.
                Release(buf);
                break;
            }

            _vramBuffers.Add(buf);
            _vramUavs.Add(uav);
            WriteBlockPattern(i, 0, 0x55555555);
            onBlockAllocated(i);
        }
        return _vramBuffers.Count;
    }

    /// <summary>
    /// Returns milliseconds from just after the control upload to the end of the blocking readback,
    /// so the time includes GPU completion of the dispatch and not only its submission.
    /// </summary>
    public double WriteBlockPattern(int blockIndex, uint mode, uint seed)
    {
        SetControlParams(mode, seed, (uint)blockIndex);
        var sw = Stopwatch.StartNew();
        _setShader(_ctx, _csWrite, 0, 0);
        _setUavs(_ctx, 0, 2, new[] { _vramUavs[blockIndex], _ctrlUav }, 0);
        // Each group of 256 threads writes 4 uints per thread, which is 1024 uints per group.
        _dispatch(_ctx, GpuFullTestSession.VramGroupsPerBlock, 1, 1);
        // The values are discarded; the readback only waits for the GPU.
        ReadControlResult(out _, out _, out _, out _);
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// errCount is 0 when the block matches mode, seed and blockIndex; otherwise the other out
    /// values describe the first recorded mismatch.
    /// </summary>
    public double VerifyBlockPattern(int blockIndex, uint mode, uint seed, out uint errCount, out uint firstBadOffset, out uint expectedVal, out uint actualVal)
    {
        SetControlParams(mode, seed, (uint)blockIndex);
        var sw = Stopwatch.StartNew();
        _setShader(_ctx, _csVerify, 0, 0);
        _setUavs(_ctx, 0, 2, new[] { _vramUavs[blockIndex], _ctrlUav }, 0);
        _dispatch(_ctx, GpuFullTestSession.VramGroupsPerBlock, 1, 1);
        ReadControlResult(out errCount, out firstBadOffset, out expectedVal, out actualVal);
        return sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>Burst Write: Ghi xoay vòng qua các khối VRAM 64MB (không readback) để đo Write BW</summary>
    public double MeasureWriteBandwidth(int burstBlocks, Action<int> onBlock)
    {
        if (_vramUavs.Count == 0) return 0;
        // For example, 0 becomes 1, and 100 with 40 blocks held becomes 40.
        int actualBlocks = Math.Clamp(burstBlocks, 1, _vramUavs.Count);
        // Mode 0 ignores the block index, so one upload serves every block in the burst.
        SetControlParams(0, 0x55555555u, 0);

        var sw = Stopwatch.StartNew();
        _setShader(_ctx, _csWrite, 0, 0);
        for (int i = 0; i < actualBlocks; i++)
        {
            onBlock(i);
            _setUavs(_ctx, 0, 2, new[] { _vramUavs[i], _ctrlUav }, 0);
            _dispatch(_ctx, GpuFullTestSession.VramGroupsPerBlock, 1, 1); // 64MB transaction
        }
        ReadControlResult(out _, out _, out _, out _); // Stall pipeline đúng 1 lần ở cuối

        // The one-microsecond floor avoids dividing by zero.
        double sec = Math.Max(sw.Elapsed.TotalSeconds, 0.000001);
        // Each block counts as 67,108,864 bytes; 10 blocks in 0.1 s give 671,088,640 / 1e9 / 0.1 ≈
        // 6.71 GB/s.
        return (actualBlocks * 67108864.0) / 1e9 / sec; // GB/s (1GB = 10^9)
    }

    /// <summary>Burst Read: Verify xoay vòng qua các khối VRAM 64MB để đo Read BW</summary>
    public double MeasureReadVerifyBandwidth(int burstBlocks, out uint totalErrors, Action<int> onBlock)
    {
        totalErrors = 0;
        if (_vramUavs.Count == 0) return 0;
        int actualBlocks = Math.Clamp(burstBlocks, 1, _vramUavs.Count);
        // Every block in the burst must still hold mode 0 with seed 0x55555555, the fill from
        // AllocateVramBlocks; blocks rewritten with another pattern count as errors.
        SetControlParams(0, 0x55555555u, 0);

        var sw = Stopwatch.StartNew();
        _setShader(_ctx, _csVerify, 0, 0);
        for (int i = 0; i < actualBlocks; i++)
        {
            onBlock(i);
            _setUavs(_ctx, 0, 2, new[] { _vramUavs[i], _ctrlUav }, 0);
            _dispatch(_ctx, GpuFullTestSession.VramGroupsPerBlock, 1, 1); // 64MB transaction
        }
        // Slot 0 is not cleared between dispatches, so totalErrors sums mismatches over all blocks
        // in the burst.
        ReadControlResult(out totalErrors, out _, out _, out _);

        double sec = Math.Max(sw.Elapsed.TotalSeconds, 0.000001);
        return (actualBlocks * 67108864.0) / 1e9 / sec; // GB/s (1GB = 10^9)
    }

    /// <summary>Burst Copy: Sao chép khối VRAM 64MB sang khối kế tiếp (đọc + ghi) để đo Copy BW</summary>
    public double MeasureCopyBandwidth(int burstBlocks)
    {
        // With fewer than two blocks there is no copy target, so this returns one-block write
        // bandwidth instead, or 0 when no blocks are held.
        if (_vramBuffers.Count < 2) return MeasureWriteBandwidth(1, _ => { });
        // The upper bound is count − 1 because block i is copied into block i + 1.
        int actualBlocks = Math.Clamp(burstBlocks, 1, _vramBuffers.Count - 1);

        var sw = Stopwatch.StartNew();
        for (int i = 0; i < actualBlocks; i++)
        {
            _copy(_ctx, _vramBuffers[i + 1], _vramBuffers[i]);
        }
        // The one-group dispatch plus readback makes the timing wait for the copies. It rewrites
        // the first 1024 uints of block 0 with whatever mode and seed the control buffer last
        // held.
        _setShader(_ctx, _csWrite, 0, 0);
        _setUavs(_ctx, 0, 2, new[] { _vramUavs[0], _ctrlUav }, 0);
        _dispatch(_ctx, 1, 1, 1);
        ReadControlResult(out _, out _, out _, out _); // Stall pipeline đúng 1 lần ở cuối

        double sec = Math.Max(sw.Elapsed.TotalSeconds, 0.000001);
        // Each copied byte is read once and written once, hence the factor 2.
        return (actualBlocks * 67108864.0 * 2.0) / 1e9 / sec; // GB/s (1GB = 10^9)
    }

    /// <summary>PCIe Workload: Sao chép 16MB sang staging 8 lượt rồi map để đo băng thông</summary>
    public double MeasurePcieBandwidth()
    {
        if (_pcieGpuBuf == 0 || _pcieStagingBuf == 0) return 0;
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 8; i++)
        {
            _copy(_ctx, _pcieStagingBuf, _pcieGpuBuf);
        }
        
        // Mapping for read waits for all eight copies; if the map fails, the time is still
        // reported.
        if (_map(_ctx, _pcieStagingBuf, 0, 1, 0, out Mapped m) == 0) _unmap(_ctx, _pcieStagingBuf, 0);
        double sec = Math.Max(sw.Elapsed.TotalSeconds, 0.000001);
        // 8 × 16,777,216 = 134,217,728 bytes divided by the elapsed time.
        return (8.0 * 16777216.0) / 1e9 / sec; // GB/s (1GB = 10^9)
    }

    /// <summary>
    /// Searches for a group count whose FMA run, readback included, takes at least 75 ms, capped at
    /// MaxFmaGroups. After one warm-up at 64 groups, each of up to 12 rounds multiplies g by 90 ms
    /// over the measured time, clamped to 1.5–8. For example, 10 ms gives 9, clamped to 8, so 64
    /// becomes 512; then 40 ms gives 2.25, so 512 becomes 1152.
    /// </summary>
    public uint CalibrateFmaGroups()
    {
        uint g = 64;
        // When no reference exists yet, this first run captures _expectedFmaPattern from 64 × 256
        // threads, so the reference has length 4096.
        RunFmaDispatch(g, out _);

        for (int attempt = 0; attempt < 12; attempt++)
        {
            double ms = RunFmaDispatch(g, out _);
            if (ms >= 75.0 || g >= MaxFmaGroups) break;
            double mul = Math.Clamp(90.0 / Math.Max(ms, 1.0), 1.5, 8.0);
            g = (uint)Math.Min(MaxFmaGroups, g * mul);
        }
        return g;
    }

    /// <summary>
    /// Returns milliseconds covering dispatch, copy, blocking map and copy-out of groups × 256
    /// results, so groups must be from 1 to MaxFmaGroups.
    /// </summary>
    public double RunFmaDispatch(uint groups, out int computeErrors)
    {
        computeErrors = 0;
        var sw = Stopwatch.StartNew();
        _setShader(_ctx, _csFma, 0, 0);
        _setUavs(_ctx, 0, 1, new[] { _fmaUav }, 0);
        _dispatch(_ctx, groups, 1, 1);
        
        _copy(_ctx, _fmaStaging, _fmaBuf);
        CheckMapHr(_map(_ctx, _fmaStaging, 0, 1, 0, out var m));
        int totalThreads = (int)groups * 256;
        try { Marshal.Copy(m.pData, _fmaOutput, 0, totalThreads); }
        finally { _unmap(_ctx, _fmaStaging, 0); }
        double ms = sw.Elapsed.TotalMilliseconds;

        int compareCount = Math.Min(4096, totalThreads);
        // The shader's starting value depends only on id.x & 4095, so its outputs repeat every
        // 4096 threads and the first 4096 can serve as the reference.
        if (_expectedFmaPattern == null && compareCount >= 256)
        {
            _expectedFmaPattern = new int[compareCount];
            Array.Copy(_fmaOutput, 0, _expectedFmaPattern, 0, compareCount);
        }
        else if (_expectedFmaPattern != null)
        {
            // The mask acts as a modulo only for power-of-two lengths; with length 4096 it maps
            // thread i to i & 4095.
            int pMask = _expectedFmaPattern.Length - 1;
            // Checks every 64th thread, so a 512-group run compares 2048 values.
            for (int i = 0; i < totalThreads; i += 64)
                if (_fmaOutput[i] != _expectedFmaPattern[i & pMask]) computeErrors++;
        }
        return ms;
    }

    /// <summary>
    /// Clears error slots 0 to 3 and slot 7, stores mode, seed and block index in slots 4 to 6,
    /// then copies the staging buffer to the GPU. It must run before the dispatch that reads these
    /// values.
    /// </summary>
    private void SetControlParams(uint mode, uint seed, uint blockIndex)
    {
        CheckMapHr(_map(_ctx, _ctrlStaging, 0, 2, 0, out var m));
        try
        {
            Marshal.WriteInt32(m.pData, 0, 0);
            Marshal.WriteInt32(m.pData, 4, 0);
            Marshal.WriteInt32(m.pData, 8, 0);
            Marshal.WriteInt32(m.pData, 12, 0);
            Marshal.WriteInt32(m.pData, 16, (int)mode);
            Marshal.WriteInt32(m.pData, 20, (int)seed);
            Marshal.WriteInt32(m.pData, 24, (int)blockIndex);
            Marshal.WriteInt32(m.pData, 28, 0);
        }
        finally { _unmap(_ctx, _ctrlStaging, 0); }
        _copy(_ctx, _ctrlBuf, _ctrlStaging);
    }

    /// <summary>
    /// Copying back and mapping for read blocks until earlier GPU work on the control buffer is
    /// done, which is why callers use this call to end their timing.
    /// </summary>
    private void ReadControlResult(out uint errCount, out uint badOffset, out uint expVal, out uint actVal)
    {
        _copy(_ctx, _ctrlStaging, _ctrlBuf);
        CheckMapHr(_map(_ctx, _ctrlStaging, 0, 1, 0, out var m));
        try
        {
            errCount = (uint)Marshal.ReadInt32(m.pData, 0);
            badOffset = (uint)Marshal.ReadInt32(m.pData, 4);
            expVal = (uint)Marshal.ReadInt32(m.pData, 8);
            actVal = (uint)Marshal.ReadInt32(m.pData, 12);
        }
        finally { _unmap(_ctx, _ctrlStaging, 0); }
    }

    /// <summary>
    /// Three specific codes get a message reporting a GPU hang or driver reset under load; any
    /// other non-zero result gets a generic GPU memory sync error.
    /// </summary>
    private static void CheckMapHr(int hr)
    {
        if (hr == 0) return;
        uint u = (uint)hr;
        if (u == 0x887A0005u || u == 0x887A0006u || u == 0x887A0007u)
            throw new InvalidOperationException($"PHÁT HIỆN LỖI TDR / DRIVER RESET (mã 0x{hr:X8}) — Card đồ họa bị treo hoặc văng driver khi chịu tải nặng!");
        throw new InvalidOperationException($"Lỗi đồng bộ bộ nhớ GPU (mã 0x{hr:X8}).");
    }

    /// <summary>
    /// Compiles the source with entry point main for target cs_5_0, then creates the shader from
    /// the bytecode blob, whose vtable slots 3 and 4 give its pointer and size. On failure it
    /// throws with the compiler's text when an error blob exists.
    /// </summary>
    private nint CompileComputeShader(string hlsl, string name)
    {
        int hr = D3DCompile(hlsl, (uint)hlsl.Length, name, 0, 0, "main", "cs_5_0", (1 << 15) | (1 << 13), 0, out nint code, out nint errors);
        if (hr != 0)
        {
            string msg = "";
            if (errors != 0) { msg = Marshal.PtrToStringAnsi(Fn<BlobPtrFn>(errors, 3)(errors)) ?? ""; Release(errors); }
            throw new InvalidOperationException($"Lỗi biên dịch shader {name} (0x{hr:X8}): {msg}");
        }
        // An error blob can come back alongside success; it is released unread.
        if (errors != 0) Release(errors);
        try
        {
            nint p = Fn<BlobPtrFn>(code, 3)(code);
            nuint size = Fn<BlobSizeFn>(code, 4)(code);
            Check(Fn<CreateCsFn>(_dev, 18)(_dev, p, size, 0, out nint cs), "CreateComputeShader(" + name + ")");
            return cs;
        }
        finally { Release(code); }
    }

    private static void Check(int hr, string what) { if (hr != 0) throw new InvalidOperationException($"{what} lỗi (mã 0x{hr:X8})"); }

    /// <summary>
    /// Releases views before their buffers and the context before the device, then zeroes each
    /// handle; because Release skips zero, a second call releases nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (nint u in _vramUavs) Release(u);
        _vramUavs.Clear();
        foreach (nint b in _vramBuffers) Release(b);
        _vramBuffers.Clear();
        Release(_pcieStagingBuf); Release(_pcieGpuBuf);
        Release(_ctrlUav); Release(_ctrlStaging); Release(_ctrlBuf);
        Release(_fmaUav); Release(_fmaStaging); Release(_fmaBuf);
        Release(_csVerify); Release(_csWrite); Release(_csFma);
        Release(_ctx); Release(_dev);
        _pcieStagingBuf = _pcieGpuBuf = _ctrlUav = _ctrlStaging = _ctrlBuf = 0;
        _fmaUav = _fmaStaging = _fmaBuf = _csVerify = _csWrite = _csFma = _ctx = _dev = 0;
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the entry at index × pointer size, and wraps that
    /// entry as a delegate of type T.
    /// </summary>
    private static T Fn<T>(nint obj, int index) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), index * nint.Size));
    /// <summary>
    /// Slot 2 of every COM vtable is Release; zero handles are skipped.
    /// </summary>
    private static void Release(nint p) { if (p != 0) Fn<ReleaseFn>(p, 2)(p); }

    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, int[] levels, uint numLevels, uint sdk, out nint device, out int level, out nint context);
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)] private static extern int D3DCompile([MarshalAs(UnmanagedType.LPStr)] string src, nuint size, [MarshalAs(UnmanagedType.LPStr)] string name, nint defines, nint include, [MarshalAs(UnmanagedType.LPStr)] string entry, [MarshalAs(UnmanagedType.LPStr)] string target, uint f1, uint f2, out nint code, out nint errors);

    /// <summary>
    /// Field order must match the native buffer description, because the struct is passed by
    /// reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }
    /// <summary>
    /// pData is the CPU address of the mapped data and stays valid only until the matching unmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Mapped { public nint pData; public uint RowPitch, DepthPitch; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateBufferFn(nint self, ref BufferDesc desc, nint init, out nint buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateUavFn(nint self, nint resource, nint desc, out nint uav);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateCsFn(nint self, nint code, nuint len, nint linkage, out nint cs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CsSetShaderFn(nint self, nint cs, nint inst, uint n);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CsSetUavsFn(nint self, uint start, uint n, nint[] uavs, nint counts);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void DispatchFn(nint self, uint x, uint y, uint z);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopyResourceFn(nint self, nint dst, nint src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapFn(nint self, nint res, uint sub, uint type, uint flags, out Mapped m);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(nint self, nint res, uint sub);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint BlobPtrFn(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nuint BlobSizeFn(nint self);
}
