/*
 * Lists hardware GPUs through DXGI, adds driver and resolution details from WMI, and runs a
 * DirectX 11 compute-shader stress kernel on one chosen adapter. The Index from ListAdapters is
 * the DXGI enumeration index that the Runner constructor takes. A runner is then sized with
 * Calibrate or CalibrateLightweight, driven by repeated Run or RunGpuSyncOnly calls, and freed
 * with Dispose. Run keeps a reference sample of the first large enough output and compares later
 * batches against it. Every COM call goes through raw vtable slots read by Fn, and each interface
 * pointer is freed with Release.
 */
using System.Runtime.InteropServices;

namespace CydaLio.Services;

public static class BenchD3D
{
    /// <summary>
    /// Each thread does ITERS loop rounds of eight four-wide multiply-adds. It then folds the
    /// result bits into one uint. The start value depends only on id.x &amp; 4095, so the output
    /// repeats every 4096 threads and is the same on every batch; Run's check relies on this.
    /// </summary>
    private const string Hlsl = @"RWStructuredBuffer<uint> outBuf : register(u0);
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
}";

    /// <summary>
    /// Returns an empty list if the factory cannot be created. Software and basic-render adapters
    /// are skipped but keep their index i, so Index values can have gaps and still match what the
    /// Runner constructor enumerates.
    /// </summary>
    public static List<GpuAdapterInfo> ListAdapters()
    {
        var list = new List<GpuAdapterInfo>();
        var factoryIid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        if (CreateDXGIFactory1(ref factoryIid, out var factory) != 0 || factory == IntPtr.Zero) return list;
        // WMI is queried once, before enumeration, so every adapter is matched against the same
        // controller list and the same fallback resolution.
        var wmi = QueryWmiVideoControllers(out uint primW, out uint primH);
        try
        {
            // The function is read from vtable slot 12 of the factory. The loop stops at the first
            // failing index, which is how the end of the adapter list shows up, and it checks at
            // most 16 indices.
            var enumFn = Fn<EnumAdapters1Fn>(factory, 12);
            for (uint i = 0; i < 16; i++)
            {
                if (enumFn(factory, i, out var adapter) != 0) break;
                if (adapter == IntPtr.Zero) break;
                try
                {
                    // If an adapter's description cannot be read, it is left out, but later
                    // indices are still tried. The finally block still releases it.
                    if (Fn<GetDesc1Fn>(adapter, 10)(adapter, out var desc) != 0) continue;
                    bool isSoftware = (desc.Flags & 2u) != 0; // DXGI_ADAPTER_FLAG_SOFTWARE
                    bool isMicrosoftBasic = desc.VendorId == 0x1414; // Microsoft Basic Render Driver / WARP
                    if (isSoftware || isMicrosoftBasic) continue;
                    // Bytes become whole MiB by integer division: 8589934592 bytes gives 8192.
                    long ded = (long)(desc.DedicatedVideoMemory / 1048576UL);
                    long shr = (long)(desc.SharedSystemMemory / 1048576UL);
                    string name = (desc.Description ?? "").Trim();
                    // Vendor 0x10DE always counts as discrete. 0x1002 needs at least 1024 MB of
                    // dedicated memory. 0x8086 needs 2048 MB or "Arc" in the name. Any other
                    // vendor is treated as not discrete.
                    bool discrete = desc.VendorId == 0x10DE
                        || (desc.VendorId == 0x1002 && ded >= 1024)
                        || (desc.VendorId == 0x8086 && (ded >= 2048 || name.Contains("Arc", StringComparison.OrdinalIgnoreCase)));
                    // The tag has the form VEN_xxxx&DEV_yyyy, with four hex digits each, so it can
                    // be found inside the WMI PNPDeviceID. If no ID matches, the code falls back
                    // to a name match, and an empty name never matches.
                    string pciTag = $"VEN_{desc.VendorId:X4}&DEV_{desc.DeviceId:X4}";
                    var meta = wmi.FirstOrDefault(w => w.PnpId.Contains(pciTag, StringComparison.OrdinalIgnoreCase))
                        ?? wmi.FirstOrDefault(w => !string.IsNullOrEmpty(name) && w.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
                    // The matched controller's own resolution is used only when it is at least
                    // 640×480. Otherwise the primary resolution from QueryWmiVideoControllers is
                    // used.
                    uint nativeW = meta is not null && meta.Width >= 640 ? meta.Width : primW;
                    uint nativeH = meta is not null && meta.Height >= 480 ? meta.Height : primH;
                    list.Add(new GpuAdapterInfo
                    {
                        Index = i,
                        Name = name.Length > 0 ? name : $"GPU #{i}",
                        VendorId = desc.VendorId,
                        DeviceId = desc.DeviceId,
                        DedicatedMb = ded,
                        SharedMb = shr,
                        IsDiscrete = discrete,
                        LuidLow = desc.LuidLow,
                        LuidHigh = desc.LuidHigh,
                        DriverVersion = meta?.DriverVersion ?? "—",
                        DriverDate = meta?.DriverDate ?? "—",
                        NativeWidth = nativeW,
                        NativeHeight = nativeH,
                    });
                }
                finally { Release(adapter); }
            }
        }
        finally { Release(factory); }
        return list;
    }

    /// <summary>
    /// Sets the primary resolution from the screen metrics first, raised to at least 640×480. Each
    /// WMI controller with a current mode of at least 640×480 then overwrites it, so the last such
    /// controller wins. If the query throws, the list and the primary values stay as far as they
    /// got.
    /// </summary>
    private static List<WmiVideoMeta> QueryWmiVideoControllers(out uint primaryW, out uint primaryH)
    {
        var list = new List<WmiVideoMeta>();
        primaryW = (uint)Math.Max(640, GetSystemMetrics(0));
        primaryH = (uint)Math.Max(480, GetSystemMetrics(1));
        try
        {
            foreach (var o in BatWmi.Query("root\\cimv2",
                "SELECT Name, PNPDeviceID, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
            {
                string name = BatWmi.S(o, "Name").Trim();
                string pnp = BatWmi.S(o, "PNPDeviceID").Trim();
                string drv = BatWmi.S(o, "DriverVersion").Trim();
                string ddate = BatWmi.S(o, "DriverDate").Trim();
                // The driver date is read as yyyyMMdd… and written as dd/MM/yyyy. Any value
                // shorter than 8 characters becomes "—".
                string dateFmt = ddate.Length >= 8
                    ? $"{ddate.Substring(6, 2)}/{ddate.Substring(4, 2)}/{ddate.Substring(0, 4)}"
                    : "—";
                // Negative values are raised to 0, so the cast to uint cannot wrap. A 0 then fails
                // the 640×480 test below.
                uint w = (uint)Math.Max(0, (int)BatWmi.D(o, "CurrentHorizontalResolution"));
                uint h = (uint)Math.Max(0, (int)BatWmi.D(o, "CurrentVerticalResolution"));
                if (w >= 640 && h >= 480) { primaryW = w; primaryH = h; }
                list.Add(new WmiVideoMeta(name, pnp, drv.Length > 0 ? drv : "—", dateFmt, w, h));
            }
        }
        catch { }
        return list;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Width and Height hold the controller's current resolution as WMI reports it.
    /// </summary>
    private sealed record WmiVideoMeta(string Name, string PnpId, string DriverVersion, string DriverDate, uint Width, uint Height);

    /// <summary>
    /// Owns one device, its immediate context, the compiled shader, a GPU output buffer with its
    /// unordered-access view, and a readback buffer. Calls on one instance are not synchronized.
    /// </summary>
    public sealed class Runner : IDisposable
    {
        public const int Iters = 1024;
        /// <summary>
        /// Eight multiply-adds per loop round, counted as two flops each over four components: 1024
        /// × 8 × 2 × 4 = 65536 flops per thread.
        /// </summary>
        public const double FlopsPerThread = Iters * 8.0 * 2.0 * 4.0;
        /// <summary>
        /// 16384 groups × 256 threads × 4 bytes per uint is exactly the 16777216-byte size of both
        /// buffers. A larger group count would write past them.
        /// </summary>
        public const uint MaxGroups = 16384;

        private IntPtr _dev, _ctx, _cs, _buf, _staging, _uav;
        private readonly CsSetShaderFn _setShader;
        private readonly CsSetUavsFn _setUavs;
        private readonly DispatchFn _dispatch;
        private readonly CopyResourceFn _copy;
        private readonly MapFn _map;
        private readonly UnmapFn _unmap;
        /// <summary>
        /// Null until the first Run whose output has at least 256 elements. After that it stays
        /// fixed for the life of the runner.
        /// </summary>
        private int[]? _expectedPattern;
        public string FeatureLevel { get; }

        /// <summary>Tạo thiết bị DirectX 11 trên đúng card đã chọn.</summary>
        public Runner(uint adapterIndex)
        {
            var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            int hr = CreateDXGIFactory1(ref iid, out var factory);
            if (hr != 0 || factory == IntPtr.Zero)
                throw new InvalidOperationException($"Không khởi tạo được DXGI (mã 0x{hr:X8}).");
            IntPtr adapter = IntPtr.Zero; uint flevel; int created;
            try
            {
                // The index is the same DXGI enumeration index that ListAdapters reports as Index.
                if (Fn<EnumAdapters1Fn>(factory, 12)(factory, adapterIndex, out adapter) != 0 || adapter == IntPtr.Zero)
                    throw new InvalidOperationException("Không tìm thấy card đồ họa đã chọn.");

                var levels11 = new[] { 0xB100, 0xB000 };
                // Feature levels 11.1 and 11.0 are requested first. If that call fails, it is
                // retried with 11.0 alone. The adapter and factory are released in finally either
                // way, so the runner keeps only the device and context.
                created = D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0, levels11, 2, 7, out _dev, out flevel, out _ctx);
                if (created != 0)
                    created = D3D11CreateDevice(adapter, 0, IntPtr.Zero, 0, new[] { 0xB000 }, 1, 7, out _dev, out flevel, out _ctx);
                if (created != 0)
                    throw new InvalidOperationException($"Không tạo được thiết bị DirectX 11 trên card này (mã 0x{created:X8}). Card hoặc driver có thể không hỗ trợ DirectX 11.");
                FeatureLevel = flevel >= 0xB100 ? "11.1" : "11.0";
            }
            finally { Release(adapter); Release(factory); }
            // Invariant culture makes sure the loop count is inserted as plain digits.
            string src = Hlsl.Replace("ITERS", Iters.ToString(System.Globalization.CultureInfo.InvariantCulture));
            int hrC;
            IntPtr code, err;
            // The length passed is the char count. The source is pure ASCII, so this equals the
            // ANSI byte length after marshaling.
            try { hrC = D3DCompile(src, (nuint)src.Length, "stress", IntPtr.Zero, IntPtr.Zero, "main", "cs_5_0", 0xA000, 0, out code, out err); }
            catch (DllNotFoundException) { Dispose(); throw new InvalidOperationException("Thiếu thư viện d3dcompiler_47.dll (cần Windows 10/11 hoặc cập nhật DirectX)."); }
            if (hrC != 0)
            {
                // Slot 3 of the error blob gives its text pointer. The compiler message is read
                // before the blob is released.
                string msg = err != IntPtr.Zero ? Marshal.PtrToStringAnsi(Fn<BlobPtrFn>(err, 3)(err)) ?? "" : "";
                if (err != IntPtr.Zero) Release(err);
                Dispose(); throw new InvalidOperationException($"Lỗi biên dịch shader (0x{hrC:X8}): {msg}");
            }
            if (err != IntPtr.Zero) Release(err);
            try
            {
                // Slots 3 and 4 of the code blob give the bytecode pointer and size. The blob is
                // released once the shader object exists.
                var ptr = Fn<BlobPtrFn>(code, 3)(code);
                var len = Fn<BlobSizeFn>(code, 4)(code);
                Check(Fn<CreateCsFn>(_dev, 18)(_dev, ptr, len, IntPtr.Zero, out _cs), "CreateComputeShader");
            }
            finally { Release(code); }

            // The shader's GPU-side structured output buffer, with a 4-byte stride to match uint
            // elements.
            var bd = new BufferDesc { ByteWidth = 16777216, Usage = 0, BindFlags = 0x80, CPUAccessFlags = 0, MiscFlags = 0x40, StructureByteStride = 4 };
            Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref bd, IntPtr.Zero, out _buf), "CreateBuffer");
            // The CPU-readable copy target. Run copies the output buffer into it and maps it,
            // because the GPU buffer itself is not mapped.
            var bd2 = new BufferDesc { ByteWidth = 16777216, Usage = 3, BindFlags = 0, CPUAccessFlags = 0x20000, MiscFlags = 0, StructureByteStride = 0 };
            Check(Fn<CreateBufferFn>(_dev, 3)(_dev, ref bd2, IntPtr.Zero, out _staging), "CreateBuffer (staging)");
            Check(Fn<CreateUavFn>(_dev, 8)(_dev, _buf, IntPtr.Zero, out _uav), "CreateUnorderedAccessView");

            // Context methods are looked up once here, so each batch calls cached delegates
            // instead of reading the vtable again.
            _setShader = Fn<CsSetShaderFn>(_ctx, 69);
            _setUavs = Fn<CsSetUavsFn>(_ctx, 68);
            _dispatch = Fn<DispatchFn>(_ctx, 41);
            _copy = Fn<CopyResourceFn>(_ctx, 47);
            _map = Fn<MapFn>(_ctx, 14);
            _unmap = Fn<UnmapFn>(_ctx, 15);
        }

        private static void Check(int hr, string what)
        {
            if (hr != 0) throw new InvalidOperationException($"{what} lỗi (mã 0x{hr:X8})");
        }

        /// <summary>
        /// Chạy 1 mẻ và xác minh dữ liệu GPU trả về (quét mẫu vài % số phần tử,
        /// mẫu đầu tiên tự lưu lại làm "mặt bằng" tham chiếu). Giảm số lần quét để
        /// không chiếm thêm xung CPU đang được stress.
        /// </summary>
        public double Run(uint groups, int[] output, out int computeErrors)
        {
            computeErrors = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _setShader(_ctx, _cs, IntPtr.Zero, 0);
            _setUavs(_ctx, 0, 1, new[] { _uav }, IntPtr.Zero);
            _dispatch(_ctx, groups, 1, 1);
            _copy(_ctx, _staging, _buf);
            int hrMap = _map(_ctx, _staging, 0, 1, 0, out var m);
            if (hrMap != 0)
            {
                uint u = unchecked((uint)hrMap);
                // These three codes are the ones the message reports as a hung card or a driver
                // reset. Any other failure gets the general read error.
                if (u == 0x887A0005 || u == 0x887A0006 || u == 0x887A0007)
                    throw new InvalidOperationException($"CARD ĐỒ HỌA BỊ TREO / DRIVER BỊ RESET (mã 0x{hrMap:X8}) - dấu hiệu card lỗi, quá nhiệt hoặc thiếu nguồn.");
                throw new InvalidOperationException($"Đọc kết quả GPU lỗi (mã 0x{hrMap:X8}).");
            }
            int n = (int)groups * 256;
            // Unmap runs in finally, so the readback buffer is released even if the copy throws.
            try { Marshal.Copy(m.pData, output, 0, n); }
            finally { _unmap(_ctx, _staging, 0); }
            double ms = sw.Elapsed.TotalMilliseconds;

            int sample = Math.Min(4096, n);
            // The first qualifying batch becomes the baseline. Later batches compare every 64th
            // element with baseline[i & (pLen - 1)]. Starting with 64 groups gives n = 16384 and a
            // 4096-element baseline, which matches the shader's period. A 16384-element batch then
            // gets 256 checks.
            if (_expectedPattern is null && sample >= 256)
            {
                _expectedPattern = new int[sample];
                Array.Copy(output, 0, _expectedPattern, 0, sample);
            }
            else if (_expectedPattern is not null)
            {
                int pLen = _expectedPattern.Length;
                int step = 64;
                for (int i = 0; i < n; i += step)
                    if (output[i] != _expectedPattern[i & (pLen - 1)]) computeErrors++;
            }
            return ms;
        }

        /// <summary>
        /// Tăng số khối tới khi một mẻ chạy ≥ 80ms (nhắm khoảng 100ms), tối đa <see cref="MaxGroups"/>.
        /// </summary>
        public uint Calibrate(int[] tmp)
        {
            uint groups = 64;
            Run(groups, tmp, out _); // bỏ qua lần đầu tiên (warm-up)
            for (int i = 0; i < 12; i++)
            {
                double ms = Run(groups, tmp, out _);
                if (ms >= 80 || groups >= MaxGroups) break;
                // The growth factor is clamped to 1.5–8. For example, 10 ms gives 100/10 = 10,
                // clamped to 8, so 64 groups become 512. 40 ms gives 2.5, so 512 becomes 1280. If
                // all 12 rounds run, the last scaled count is returned without being timed.
                double factor = Math.Clamp(100.0 / Math.Max(ms, 1.0), 1.5, 8.0);
                groups = (uint)Math.Min(MaxGroups, groups * factor);
            }
            return groups;
        }

        /// <summary>Chạy 1 mẻ và chỉ chờ GPU xong, không đọc dữ liệu về.</summary>
        public double RunGpuSyncOnly(uint groups)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _setShader(_ctx, _cs, IntPtr.Zero, 0);
            _setUavs(_ctx, 0, 1, new[] { _uav }, IntPtr.Zero);
            _dispatch(_ctx, groups, 1, 1);
            _copy(_ctx, _staging, _buf);
            // Mapping only forces the wait for the GPU. Nothing is copied out, so the baseline and
            // error counting are not touched.
            int hrMap = _map(_ctx, _staging, 0, 1, 0, out _);
            if (hrMap != 0)
            {
                uint u = unchecked((uint)hrMap);
                if (u == 0x887A0005 || u == 0x887A0006 || u == 0x887A0007)
                    throw new InvalidOperationException($"CARD ĐỒ HỌA BỊ TREO / DRIVER BỊ RESET (mã 0x{hrMap:X8}) - dấu hiệu card lỗi, quá nhiệt hoặc thiếu nguồn.");
                throw new InvalidOperationException($"Đồng bộ kết quả GPU lỗi (mã 0x{hrMap:X8}).");
            }
            _unmap(_ctx, _staging, 0);
            return sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>Hiệu chuẩn nhẹ: tăng số khối tới khi một mẻ chạy ≥ 45ms (nhắm khoảng 55ms).</summary>
        public uint CalibrateLightweight()
        {
            uint groups = 64;
            RunGpuSyncOnly(groups);
            for (int i = 0; i < 10; i++)
            {
                double ms = RunGpuSyncOnly(groups);
                if (ms >= 45 || groups >= MaxGroups) break;
                // The factor is 55 / ms, clamped to 1.4–6, with up to 10 timed rounds. For
                // example, 20 ms gives 2.75, so 64 groups become 176.
                double factor = Math.Clamp(55.0 / Math.Max(ms, 1.0), 1.4, 6.0);
                groups = (uint)Math.Min(MaxGroups, groups * factor);
            }
            return groups;
        }

        /// <summary>
        /// Releases in reverse order of use and then zeroes every pointer, so a second Dispose
        /// releases nothing.
        /// </summary>
        public void Dispose()
        {
            Release(_uav); Release(_staging); Release(_buf); Release(_cs); Release(_ctx); Release(_dev);
            _uav = _staging = _buf = _cs = _ctx = _dev = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at slot index, and wraps it as
    /// a delegate of type T.
    /// </summary>
    private static T Fn<T>(IntPtr obj, int index) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), index * IntPtr.Size));
    /// <summary>
    /// Slot 2 is Release in every COM interface. A zero pointer is ignored.
    /// </summary>
    private static void Release(IntPtr p) { if (p != IntPtr.Zero) Fn<ReleaseFn>(p, 2)(p); }

    // --- Delegates khớp thứ tự vtable của Direct3D 11 / DXGI ---
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr BlobPtrFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nuint BlobSizeFn(IntPtr self);
    [StructLayout(LayoutKind.Sequential)]
    private struct BufferDesc { public uint ByteWidth, Usage, BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateBufferFn(IntPtr self, ref BufferDesc desc, IntPtr init, out IntPtr buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateCsFn(IntPtr self, IntPtr code, nuint len, IntPtr linkage, out IntPtr cs);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateUavFn(IntPtr self, IntPtr resource, IntPtr desc, out IntPtr uav);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CsSetShaderFn(IntPtr self, IntPtr cs, IntPtr inst, uint n);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CsSetUavsFn(IntPtr self, uint start, uint n, IntPtr[] uavs, IntPtr counts);
    /// <summary>
    /// The layout must match the native descriptor exactly: a 128-wide-char name followed by the
    /// numeric fields. A shifted field would corrupt every value after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow; public int LuidHigh; public uint Flags;
    }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DispatchFn(IntPtr self, uint x, uint y, uint z);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(IntPtr self, out DXGI_ADAPTER_DESC1 desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(IntPtr self, IntPtr res, uint sub, uint type, uint flags, out Mapped m);
    /// <summary>
    /// Only pData is used. Both buffers are one-dimensional, so the pitch fields are not read.
    /// </summary>
    private struct Mapped { public IntPtr pData; public uint RowPitch, DepthPitch; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapFn(IntPtr self, IntPtr res, uint sub);

    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
    /// <summary>
    /// sdk is passed as 7 on both calls in the constructor.
    /// </summary>
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, int[] levels, uint numLevels, uint sdk, out IntPtr device, out uint level, out IntPtr context);
    [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
    private static extern int D3DCompile([MarshalAs(UnmanagedType.LPStr)] string src, nuint size, [MarshalAs(UnmanagedType.LPStr)] string name, IntPtr defines, IntPtr include, [MarshalAs(UnmanagedType.LPStr)] string entry, [MarshalAs(UnmanagedType.LPStr)] string target, uint f1, uint f2, out IntPtr code, out IntPtr errors);
}
