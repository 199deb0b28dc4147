/*
 * Finds hardware GPUs through DXGI and runs a floating-point compute kernel on a chosen one
 * through Direct3D 11. Every COM method is called by reading a function pointer out of the
 * object's vtable. ListAdapters builds GpuAdapter entries whose Index is the raw DXGI enumeration
 * position. Runner enumerates again with that index and builds the device, shader and buffers
 * once; Calibrate and Run then dispatch repeatedly. GpuStress starts one background thread per
 * adapter, each owning its own Runner, and puts a GFLOPS figure per card into a locked dictionary
 * that Info reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace CydaLio.Services
{
    // DirectX 11 compute — không cần SDK/thư viện ngoài (gọi trực tiếp DXGI/D3D11/D3DCompiler của Windows)
    public static class D3D
    {
        /// <summary>
        /// Field order and sizes must match the native adapter description exactly, because
        /// PtrToStructure copies it byte for byte; the fixed 128-character name and the LUID split
        /// into low and high halves are part of that layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct AdapterDesc1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint VendorId, DeviceId, SubSysId, Revision;
            public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }

        /// <summary>
        /// Filled by Map; Run only reads pData, since the staging buffer is one flat row.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Mapped { public nint pData; public uint RowPitch, DepthPitch; }

        [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);
        [DllImport("d3d11.dll")] static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
            int[] levels, uint numLevels, uint sdk, out nint device, out int level, out nint context);
        [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)] static extern int D3DCompile(
            [MarshalAs(UnmanagedType.LPStr)] string src, nuint size, [MarshalAs(UnmanagedType.LPStr)] string name,
            nint defines, nint include, [MarshalAs(UnmanagedType.LPStr)] string entry, [MarshalAs(UnmanagedType.LPStr)] string target,
            uint f1, uint f2, out nint code, out nint errors);

        /// <summary>
        /// Treats obj as a COM pointer whose first word is its vtable, reads the entry at index
        /// times pointer size (8 bytes per slot in a 64-bit process) and wraps it as T. The index
        /// must match the method's slot and T its native signature, or the call lands on the wrong
        /// function.
        /// </summary>
        static T Fn<T>(nint obj, int index) where T : class
        {
            nint vtbl = Marshal.ReadIntPtr(obj);
            nint p = Marshal.ReadIntPtr(vtbl, index * nint.Size);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        /// <summary>
        /// Zero pointers are skipped, so fields that were never created or were already cleared can
        /// be passed without checks.
        /// </summary>
        static void Release(nint p) { if (p != 0) Fn<ReleaseFn>(p, 2)(p); }

        public class GpuAdapter
        {
            public uint Index;
            public string Name;
            public uint Vendor;
            public long DedicatedMB;
            public bool Discrete;
            public uint LuidLow;
            public int LuidHigh;
            public long SharedMB;
            /// <summary>
            /// Example: LuidHigh 0 and LuidLow 0xD3A1 give "luid_0x00000000_0x0000D3A1"; a negative
            /// high half prints as its 32-bit two's-complement hex.
            /// </summary>
            public string LuidKey => string.Format("luid_0x{0:X8}_0x{1:X8}", LuidHigh, LuidLow);
            public override string ToString()
            {
                // Example: 8192 MB shows as "(8 GB)", 1536 MB as "(1.5 GB)", 512 MB as "(512 MB)",
                // and 0 MB adds no suffix.
                return (Discrete ? "[VGA RỜI]  " : "[VGA ONBOARD]  ") + Name + (DedicatedMB > 0 ? "   (" + (DedicatedMB >= 1024 ? (DedicatedMB / 1024.0).ToString("0.#") + " GB" : DedicatedMB + " MB") + ")" : "");
            }
        }

        /// <summary>
        /// Callers own the returned pointer and must Release it; a failing HRESULT becomes an
        /// exception showing the code in hex.
        /// </summary>
        static nint Factory()
        {
            Guid iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387"); // IDXGIFactory1
            nint f;
            int hr = CreateDXGIFactory1(ref iid, out f);
            if (hr != 0) throw new Exception("Không khởi tạo được DXGI (mã 0x" + hr.ToString("X8") + ")");
            return f;
        }

        // Liệt kê card phần cứng thật (loại bộ kết xuất phần mềm)
        public static List<GpuAdapter> ListAdapters()
        {
            List<GpuAdapter> list = new List<GpuAdapter>();
            nint factory = Factory();
            try
            {
                var enumAdapters = Fn<EnumAdapters1Fn>(factory, 12);
                // Enumeration stops at the first index the factory rejects, which is the end of
                // the adapter list, and never goes past 16 entries.
                for (uint i = 0; i < 16; i++)
                {
                    nint a;
                    if (enumAdapters(factory, i, out a) != 0) break;
                    // The 1024-byte buffer leaves room beyond the structure; the finally frees it
                    // and releases the adapter even when continue skips this entry.
                    nint desc = Marshal.AllocHGlobal(1024);
                    try
                    {
                        var getDesc = Fn<GetDesc1Fn>(a, 10);
                        if (getDesc(a, desc) != 0) continue;
                        var d = (AdapterDesc1)Marshal.PtrToStructure(desc, typeof(AdapterDesc1));
                        const uint SOFTWARE = 2, MICROSOFT = 0x1414;
                        // Skipped adapters still advance i, so Index stays the raw enumeration
                        // position that Runner's constructor passes back to the factory.
                        if ((d.Flags & SOFTWARE) != 0) continue;
                        if (d.VendorId == MICROSOFT) continue; // bộ kết xuất cơ bản
                        // Whole megabytes, truncated. Example: an AMD adapter reporting 512 MB
                        // counts as onboard, an Intel one with 2048 MB as discrete, and any NVIDIA
                        // adapter as discrete regardless of memory.
                        long dedMB = (long)(d.DedicatedVideoMemory.ToUInt64() / (1024 * 1024));
                        // VGA onboard (APU/igpu) của AMD/Intel báo dedicated VRAM rất nhỏ
                        // mặc dù RAM chung có thể nhiều GB. Coi là rời khi:
                        // NVIDIA, AMD có >= 1 GB hoặc Intel có >= 2 GB VRAM riêng.
                        bool discrete = d.VendorId == 0x10DE ||
                                        (d.VendorId == 0x1002 && dedMB >= 1024) ||
                                        (d.VendorId == 0x8086 && dedMB >= 2048);
                        var g = new GpuAdapter
                        {
                            Index = i,
                            Name = d.Description.Trim(),
                            Vendor = d.VendorId,
                            DedicatedMB = dedMB,
                            Discrete = discrete,
                            LuidLow = d.LuidLow,
                            LuidHigh = d.LuidHigh,
                            SharedMB = (long)(d.SharedSystemMemory.ToUInt64() / (1024 * 1024))
                        };
                        list.Add(g);
                    }
                    finally { Marshal.FreeHGlobal(desc); Release(a); }
                }
            }
            finally { Release(factory); }
            return list;
        }

        // ================= chạy spin-kernel trên 1 card xác định =================
        public class Runner : IDisposable
        {
            // ================= spin-kernel: mad(v, const, const) per lane, 1024 iterations =================
            const string Hlsl = @"RWStructuredBuffer<uint> outBuf : register(u0);
[numthreads(256, 1, 1)]
void main(uint3 id : SV_DispatchThreadID)
{
    float4 v = float4(1.0 + (id.x & 4095) * 0.0001, 1.1, 1.2, 1.3);
    const float4 m = float4(0.99990, 0.99991, 0.99992, 0.99993);
    const float4 a = float4(0.00010, 0.00011, 0.00012, 0.00013);
    [loop] for (uint i = 0; i < ITERS; i++)
    {
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
        v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a); v = mad(v, m, a);
    }
    outBuf[id.x] = asuint(v.x) ^ (asuint(v.y) * 3u) ^ (asuint(v.z) * 5u) ^ (asuint(v.w) * 7u);
}
";
            /// <summary>
            /// Substituted for ITERS in the shader source before compiling. The shader writes a
            /// combined hash of all four lanes to the buffer, which keeps the arithmetic observable
            /// so it is not removed as dead code.
            /// </summary>
            public const int Iters = 1024;
            /// <summary>
            /// 1024 * 4 * 2 * 8 = 65,536 FLOP per thread, the figure GpuStress multiplies by the
            /// thread count of each dispatch.
            /// </summary>
            public const double FlopsPerThread = Iters * 4.0 * 2 * 8; // iter * 4 làn * 2 FLOP/FMA * 8 lệnh mad

            /// <summary>
            /// Upper bound for the groups passed to Run. Both buffers hold 16384 * 256 = 4,194,304
            /// uints (16 MiB), one per thread of the largest dispatch, and output arrays need that
            /// many elements.
            /// </summary>
            public const uint MaxGroups = 16384;

            /// <summary>
            /// COM pointers owned by this Runner and released only in Dispose; every method after
            /// the constructor uses them.
            /// </summary>
            nint dev, ctx, cs, buf, staging, uav;
            CsSetShaderFn setShader;
            CsSetUavsFn setUavs;
            DispatchFn dispatch;
            CopyResourceFn copy;
            MapFn map; UnmapFn unmap;

            public string FeatureLevel;

            /// <summary>
            /// The factory and adapter are only needed to create the device, so the finally
            /// releases them; dev and ctx stay live until Dispose.
            /// </summary>
            public Runner(uint adapterIndex)
            {
                FeatureLevel = "";
                nint factory = Factory();
                nint adapter = 0;
                try
                {
                    var enumAdapters = Fn<EnumAdapters1Fn>(factory, 12);
                    if (enumAdapters(factory, adapterIndex, out adapter) != 0) throw new Exception("Không tìm thấy card đồ họa đã chọn");
                    // thử 11.1 rồi fallback 11.0
                    int[] levels = new int[] { 0xB100, 0xB000 };
                    // If the request listing 11.1 first fails, the next call asks for 11.0 alone,
                    // and gotLevel from whichever call succeeded sets FeatureLevel.
                    int hr = D3D11CreateDevice(adapter, 0, 0, 0, levels, 2, 7, out dev, out int gotLevel, out ctx);
                    if (hr != 0)
                        hr = D3D11CreateDevice(adapter, 0, 0, 0, new int[] { 0xB000 }, 1, 7, out dev, out gotLevel, out ctx);
                    if (hr != 0) throw new Exception("Không tạo được thiết bị DirectX 11 trên card này (mã 0x" + hr.ToString("X8") + "). Card/driver có thể không hỗ trợ DirectX 11.");
                    FeatureLevel = gotLevel >= 0xB100 ? "11.1" : "11.0";
                }
                finally { Release(adapter); Release(factory); }

                // biên dịch shader
                string hlsl = Hlsl.Replace("ITERS", Iters.ToString());
                int compileHr;
                nint code, err;
                try
                {
                    // The length is the character count, which equals the byte count for this
                    // ASCII-only source. A missing compiler DLL surfaces here as
                    // DllNotFoundException and is turned into a readable message.
                    compileHr = D3DCompile(hlsl, (uint)hlsl.Length, "stress", 0, 0, "main", "cs_5_0", (1 << 15) | (1 << 13) /*optimized, IEEE strict*/, 0, out code, out err);
                }
                catch (DllNotFoundException)
                {
                    throw new Exception("Thiếu thư viện d3dcompiler_47.dll (cần Windows 10/11 hoặc cập nhật DirectX)");
                }
                if (compileHr != 0)
                {
                    string msg = "";
                    // The error blob's text is copied into a managed string before the blob is
                    // released. On success any warning blob is released just below.
                    if (err != 0) { msg = Marshal.PtrToStringAnsi(Fn<BlobPtrFn>(err, 3)(err)); Release(err); }
                    throw new Exception("Lỗi biên dịch shader (0x" + compileHr.ToString("X8") + "): " + msg);
                }
                if (err != 0) Release(err);
                try
                {
                    // The bytecode pointer and size come from the blob and are only valid until
                    // Release(code), so the shader is created inside this try.
                    nint codePtr = Fn<BlobPtrFn>(code, 3)(code);
                    nuint codeLen = Fn<BlobSizeFn>(code, 4)(code);
                    Check(Fn<CreateCsFn>(dev, 18)(dev, codePtr, codeLen, 0, out cs), "CreateComputeShader");
                }
                finally { Release(code); }

                // buffer GPU-only
                BufferDesc bd = new BufferDesc { ByteWidth = MaxGroups * 256 * 4, Usage = 0 /*DEFAULT*/, BindFlags = 128 /*UAV*/,
                    CPUAccessFlags = 0, MiscFlags = 0x40 /*BUFFER_STRUCTURED*/, StructureByteStride = 4 };
                // GPU-only structured buffer with a 4-byte stride, matching the shader's
                // RWStructuredBuffer<uint>.
                Check(Fn<CreateBufferFn>(dev, 3)(dev, ref bd, 0, out buf), "CreateBuffer");
                // staging để copy ngược
                BufferDesc sd = new BufferDesc { ByteWidth = bd.ByteWidth, Usage = 3 /*STAGING*/, BindFlags = 0, CPUAccessFlags = 0x20000 /*READ*/, MiscFlags = 0, StructureByteStride = 0 };
                // The default buffer cannot be mapped by the CPU, so each Run copies it into this
                // same-sized, CPU-readable staging buffer before reading.
                Check(Fn<CreateBufferFn>(dev, 3)(dev, ref sd, 0, out staging), "CreateBuffer (staging)");
                // A null description makes the view cover the whole buffer.
                Check(Fn<CreateUavFn>(dev, 8)(dev, buf, 0, out uav), "CreateUnorderedAccessView");

                // Context methods are resolved once here, so Run only calls cached delegates.
                setShader = Fn<CsSetShaderFn>(ctx, 69);
                setUavs = Fn<CsSetUavsFn>(ctx, 68);
                dispatch = Fn<DispatchFn>(ctx, 41);
                copy = Fn<CopyResourceFn>(ctx, 47);
                map = Fn<MapFn>(ctx, 14);
                unmap = Fn<UnmapFn>(ctx, 15);
            }

            static void Check(int hr, string what) { if (hr != 0) throw new Exception(what + " lỗi (mã 0x" + hr.ToString("X8") + ")"); }

            // Dispatch một lượt & đồng bộ. output (groups*256 int) để kiểm tra GPU đang chạy thật
            public double Run(uint groups, int[] output)
            {
                // Requires groups <= MaxGroups and output holding at least groups * 256 ints. Map
                // without flags waits for the copy, and so for the dispatch before it, which makes
                // the elapsed time include the GPU work and not just submission.
                Stopwatch sw = Stopwatch.StartNew();
                setShader(ctx, cs, 0, 0);
                setUavs(ctx, 0, 1, new nint[] { uav }, 0);
                dispatch(ctx, groups, 1, 1);
                copy(ctx, staging, buf);
                int hr = map(ctx, staging, 0, 1 /*READ*/, 0, out Mapped m);
                if (hr != 0)
                {
                    // DEVICE_REMOVED 0x887A0005, DEVICE_HUNG 0x887A0006, DEVICE_RESET 0x887A0007
                    if (hr == unchecked((int)0x887A0005) || hr == unchecked((int)0x887A0006) || hr == unchecked((int)0x887A0007))
                        throw new Exception("CARD ĐỒ HỌA BỊ TREO / DRIVER BỊ RESET (mã 0x" + hr.ToString("X8") + ") - dấu hiệu card lỗi, quá nhiệt hoặc thiếu nguồn");
                    throw new Exception("Đọc kết quả GPU lỗi (mã 0x" + hr.ToString("X8") + ")");
                }
                // Unmap sits in finally so the staging buffer is not left mapped if the copy
                // throws.
                try { Marshal.Copy(m.pData, output, 0, (int)groups * 256); }
                finally { unmap(ctx, staging, 0); }
                sw.Stop();
                return sw.Elapsed.TotalMilliseconds;
            }

            // Calibrate to target duration without triggering TDR
            public uint Calibrate(int[] tmp)
            {
                // Starts small and grows the group count until one Run takes at least 80 ms,
                // keeping each dispatch short enough not to trip the driver's timeout.
                uint g = 64;
                Run(g, tmp); // warm-up (pipeline creation, shader compile)
                for (int i = 0; i < 12; i++)
                {
                    double ms = Run(g, tmp);
                    // After 12 timed runs with neither exit condition, the last scaled value is
                    // returned without having been measured.
                    if (ms >= 80 || g >= MaxGroups) break;
                    // The growth factor is 100 / ms clamped to 1.5..8. Example: 64 groups in 5 ms
                    // gives 8, so 512; 512 in 40 ms gives 2.5, so 1280; 1280 in 100 ms exits and
                    // returns 1280.
                    double scale = Math.Max(1.5, Math.Min(8.0, 100.0 / Math.Max(ms, 1)));
                    g = (uint)Math.Min(MaxGroups, g * scale);
                }
                return g;
            }

            public void Dispose()
            {
                // The view and resources are released before the context and device that created
                // them.
                Release(uav); Release(staging); Release(buf); Release(cs); Release(ctx); Release(dev);
                // Zeroing makes a second Dispose harmless, since Release skips zero.
                uav = staging = buf = cs = ctx = dev = 0;
            }
        }

        // ================= vtable delegates & structs =================
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint ReleaseFn(nint self);
        /// <summary>
        /// Each delegate must match the native signature of the vtable slot Fn reads for it;
        /// StdCall is the COM calling convention on Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDesc1Fn(nint self, nint desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateBufferFn(nint self, ref BufferDesc desc, nint init, out nint buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateUavFn(nint self, nint resource, nint desc, out nint uav);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int CreateCsFn(nint self, nint code, nuint len, nint linkage, out nint cs);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CsSetShaderFn(nint self, nint cs, nint inst, uint n);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CsSetUavsFn(nint self, uint start, uint n, nint[] uavs, nint counts);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void DispatchFn(nint self, uint x, uint y, uint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void CopyResourceFn(nint self, nint dst, nint src);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int MapFn(nint self, nint res, uint sub, uint type, uint flags, out Mapped m);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate void UnmapFn(nint self, nint res, uint sub);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate nint BlobPtrFn(nint self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate nuint BlobSizeFn(nint self);
    }

    // GPU stress on the selected adapter; one thread per adapter
    public class GpuStress
    {
        List<D3D.GpuAdapter> cards;
        Action<string> log;
        /// <summary>
        /// Volatile because worker threads poll it every loop while Stop writes it from another
        /// thread.
        /// </summary>
        volatile bool running;
        List<Thread> threads = new List<Thread>();
        /// <summary>
        /// Keyed by the shortened card name and guarded by lk; workers write to it and Info reads
        /// it. Stop does not clear it, so Info keeps the last figure or the error marker.
        /// </summary>
        Dictionary<string, string> state = new Dictionary<string, string>();
        object lk = new object();
        public GpuStress(List<D3D.GpuAdapter> cards, Action<string> log) { this.cards = cards; this.log = log; }
        public bool Any { get { return cards.Count > 0; } }

        /// <summary>
        /// Each call starts one more thread per card; each thread keeps looping until Stop clears
        /// running.
        /// </summary>
        public void Start()
        {
            running = true;
            foreach (D3D.GpuAdapter c in cards)
            {
                D3D.GpuAdapter card = c;
                Thread t = new Thread(() => Work(card)) { IsBackground = true, Name = "EpVGA" + card.Index };
                threads.Add(t); t.Start();
            }
        }
        public void Stop()
        {
            running = false;
            // Each join waits at most 5 seconds; a thread still inside a long Run is left behind,
            // and being a background thread it does not keep the process alive.
            foreach (Thread t in threads) t.Join(5000);
            threads.Clear();
        }

        public string Info()
        {
            List<string> parts = new List<string>();
            lock (lk) foreach (KeyValuePair<string, string> kv in state) parts.Add(kv.Key + " " + kv.Value);
            // Example: two entries give "ép VGA: A 120 GFLOPS, B LỖI"; with no entries the result
            // is empty.
            return parts.Count > 0 ? "ép VGA: " + string.Join(", ", parts.ToArray()) : "";
        }

        static string Short(string name)
        {
            string s = name.Replace("(R)", "").Replace("(TM)", "").Replace("NVIDIA ", "").Replace("GeForce ", "")
                           .Replace("AMD ", "").Replace("Radeon(TM) ", "");
            // Names longer than 22 characters keep only the first 22, so two cards whose shortened
            // names match share one state entry.
            return s.Length > 22 ? s.Substring(0, 22) : s;
        }

        void Work(D3D.GpuAdapter card)
        {
            string label = (card.Discrete ? "VGA rời " : "VGA onboard ") + card.Name;
            string key = Short(card.Name);
            try
            {
                using (D3D.Runner run = new D3D.Runner(card.Index))
                {
                    // Sized to MaxGroups * 256 ints, so any group count Calibrate returns fits.
                    int[] tmp = new int[4194304];
                    uint groups = run.Calibrate(tmp);
                    log("Ép " + label + ": 100% (DirectX " + run.FeatureLevel + ")");
                    Stopwatch rep = Stopwatch.StartNew();
                    double acc = 0;
                    long lastRep = 0;
                    while (running)
                    {
                        run.Run(groups, tmp);
                        // Example: 1280 groups add 1280 * 256 * 65,536, about 21.5e9 FLOP, per
                        // Run.
                        acc += groups * 256.0 * D3D.Runner.FlopsPerThread;
                        // The figure is refreshed at most every 2 seconds, averaged over the real
                        // elapsed time since the last report.
                        if (rep.ElapsedMilliseconds - lastRep >= 2000)
                        {
                            double dt = (rep.ElapsedMilliseconds - lastRep) / 1000.0;
                            // Example: 20 runs of 21.5e9 FLOP over 2.0 s give about 215 GFLOPS.
                            double gflops = acc / dt / 1e9;
                            lock (lk) state[key] = gflops.ToString("N0") + " GFLOPS";
                            acc = 0; lastRep = rep.ElapsedMilliseconds;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in device creation, calibration or any Run (including a lost device)
                // ends only this card's thread; other cards keep running.
                lock (lk) state[key] = "LỖI";
                log("  ✗ Ép " + label + " bị dừng: " + ex.Message);
            }
        }
    }
}
