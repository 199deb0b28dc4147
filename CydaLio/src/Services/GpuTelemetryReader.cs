using System.Runtime.InteropServices;
using static CydaLio.Core.GpuMonitor;
using static CydaLio.Core.NvidiaInfo;

namespace CydaLio.Services;

/// <summary>
/// Đọc thông số sống của từng VGA (khoá theo <see cref="GpuAdapterInfo.LuidKey"/>):
/// tải + VRAM qua PDH, nhiệt độ / quạt / xung nhân qua D3DKMT (gdi32), xung nhịp / công suất / lý do
/// giảm xung qua NVML trên card NVIDIA. Thiếu số đo thì để NaN / 0 / -1 như GpuCardLiveStat quy định.
/// Dùng chung được giữa nhiều luồng (vòng ép tải và bộ canh an toàn cùng gọi Sample).
/// </summary>
public sealed class GpuTelemetryReader : IDisposable
{
    private readonly object _gate = new();
    private bool _disposed;

    private nint _query, _engineCounter, _dedicatedCounter, _sharedCounter;
    private readonly Dictionary<string, uint> _kmtHandles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, uint?> _node3D = new(StringComparer.OrdinalIgnoreCase);

    // NVML: null = chưa thử khởi tạo; false = không có / lỗi.
    private bool? _nvmlOk;
    private bool _nvmlInited;
    private readonly Dictionary<string, nint> _nvmlByLuid = new(StringComparer.OrdinalIgnoreCase);

    public GpuTelemetryReader()
    {
        // Giống GpuMonitor: mở query PDH và lấy một mẫu nền, vì Utilization là đại lượng tốc độ
        // cần hai lần thu.
        if (PdhOpenQuery(null, nint.Zero, out _query) != 0) { _query = nint.Zero; return; }
        if (PdhAddEnglishCounter(_query, @"\GPU Engine(*)\Utilization Percentage", nint.Zero, out _engineCounter) != 0) _engineCounter = nint.Zero;
        if (PdhAddEnglishCounter(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", nint.Zero, out _dedicatedCounter) != 0) _dedicatedCounter = nint.Zero;
        if (PdhAddEnglishCounter(_query, @"\GPU Adapter Memory(*)\Shared Usage", nint.Zero, out _sharedCounter) != 0) _sharedCounter = nint.Zero;
        PdhCollectQueryData(_query);
    }

    public Dictionary<string, GpuCardLiveStat> Sample(IEnumerable<GpuAdapterInfo> adapters)
    {
        var result = new Dictionary<string, GpuCardLiveStat>(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            if (_disposed) return result;

            var list = adapters.Where(a => a != null).ToList();
            foreach (var a in list) result[a.LuidKey] = new GpuCardLiveStat();

            ReadPdh(result);

            foreach (var a in list)
            {
                var st = result[a.LuidKey];
                try { ReadKmt(a, st); } catch { /* thiếu D3DKMT: để NaN */ }
                if (a.VendorId == 0x10DE)
                {
                    try { ReadNvml(a, st); }
                    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                    {
                        _nvmlOk = false;
                    }
                }
            }
        }
        return result;
    }

    // ------------------------------------------------------------------ PDH
    // PdhOpenQuery / PdhCollectQueryData / ReadArray… dùng chung của GpuMonitor (Core).

    private void ReadPdh(Dictionary<string, GpuCardLiveStat> stats)
    {
        if (_query == nint.Zero || PdhCollectQueryData(_query) != 0) return;

        // Tải = max theo loại engine (3D, Compute, Copy…) sau khi cộng các tiến trình cùng loại,
        // như GpuMonitor, để không vượt 100%.
        var engines = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in ReadArray(_engineCounter))
        {
            string? key = LuidOf(name);
            if (key == null || !stats.ContainsKey(key)) continue;
            int idx = name.IndexOf("engtype_", StringComparison.OrdinalIgnoreCase);
            string eng = idx >= 0 ? name.Substring(idx + 8) : "?";
            if (!engines.TryGetValue(key, out var perType)) engines[key] = perType = new(StringComparer.OrdinalIgnoreCase);
            perType[eng] = perType.GetValueOrDefault(eng) + value;
        }
        foreach (var (key, perType) in engines)
            stats[key].UsagePercent = Math.Clamp(perType.Values.Max(), 0, 100);

        foreach (var (key, gb) in SumByLuid(_dedicatedCounter, stats)) stats[key].DedicatedUsedGb = gb;
        foreach (var (key, gb) in SumByLuid(_sharedCounter, stats)) stats[key].SharedUsedGb = gb;
    }

    private static Dictionary<string, double> SumByLuid(nint counter, Dictionary<string, GpuCardLiveStat> stats)
    {
        var sums = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in ReadArray(counter))
        {
            string? key = LuidOf(name);
            if (key == null || !stats.ContainsKey(key)) continue;
            sums[key] = sums.GetValueOrDefault(key) + value / (1024.0 * 1024 * 1024);
        }
        return sums;
    }

    /// <summary>Tách "luid_0xHHHHHHHH_0xLLLLLLLL" ra khỏi tên instance PDH.</summary>
    private static string? LuidOf(string instance)
    {
        int i = instance.IndexOf("luid_0x", StringComparison.OrdinalIgnoreCase);
        // "luid_0x" + 8 hex + "_0x" + 8 hex = 26 ký tự.
        return i >= 0 && i + 26 <= instance.Length ? instance.Substring(i, 26) : null;
    }

    // --------------------------------------------------------------- D3DKMT

    private uint KmtHandle(GpuAdapterInfo a)
    {
        if (_kmtHandles.TryGetValue(a.LuidKey, out uint h)) return h;
        var open = new D3DKMT_OPENADAPTERFROMLUID { AdapterLuid = new LUID { LowPart = a.LuidLow, HighPart = a.LuidHigh } };
        // Mở thất bại thì nhớ 0 để không thử lại mỗi giây.
        h = D3DKMTOpenAdapterFromLuid(ref open) == 0 ? open.hAdapter : 0;
        _kmtHandles[a.LuidKey] = h;
        return h;
    }

    private void ReadKmt(GpuAdapterInfo a, GpuCardLiveStat st)
    {
        uint h = KmtHandle(a);
        if (h == 0) return;
        // Xung nhân = tần số (Hz) của node engine 3D, trên mọi hãng. NVML (nếu có) ghi đè sau.
        if (Node3D(a, h) is uint node
            && QueryStruct<D3DKMT_NODE_PERFDATA>(h, KMTQAITYPE_NODEPERFDATA, new D3DKMT_NODE_PERFDATA { NodeOrdinal = node }) is { Frequency: > 0 } np)
            st.CoreClockMhz = (int)(np.Frequency / 1_000_000UL);
        if (QueryStruct<D3DKMT_ADAPTER_PERFDATA>(h, KMTQAITYPE_ADAPTERPERFDATA) is not { } perf) return;

        // Nhiệt độ tính bằng 0,1 °C; ngoài khoảng 5–125 °C coi như không đọc được.
        double c = perf.Temperature / 10.0;
        if (perf.Temperature != 0 && c > 5 && c < 125) st.TempC = c;
        if (perf.FanRPM > 0) st.FanRpm = (int)perf.FanRPM;
        // MemoryFrequency tính bằng Hz. NVML (nếu có) ghi đè sau.
        if (perf.MemoryFrequency > 0) st.MemClockMhz = (int)(perf.MemoryFrequency / 1_000_000UL);
        // Trường Power của D3DKMT là % (đơn vị 0,1%), không phải W, nên không dùng cho PowerW.
    }

    /// <summary>
    /// Node của engine 3D: hỏi metadata từng node từ 0 cho tới khi driver báo hết node (tối đa 64).
    /// Nhớ theo card, kể cả khi không thấy (null), để không hỏi lại mỗi giây.
    /// </summary>
    private uint? Node3D(GpuAdapterInfo a, uint h)
    {
        if (_node3D.TryGetValue(a.LuidKey, out uint? found)) return found;
        for (uint n = 0; n < 64 && found == null; n++)
        {
            // Word thấp là node, word cao là adapter vật lý (0).
            if (QueryStruct<D3DKMT_NODEMETADATA>(h, KMTQAITYPE_NODEMETADATA, new D3DKMT_NODEMETADATA { NodeOrdinalAndAdapterIndex = n }) is not { } meta) break;
            if (meta.EngineType == DXGK_ENGINE_TYPE_3D) found = n;
        }
        _node3D[a.LuidKey] = found;
        return found;
    }

    // ----------------------------------------------------------------- NVML

    private void ReadNvml(GpuAdapterInfo a, GpuCardLiveStat st)
    {
        if (_nvmlOk == null) _nvmlOk = _nvmlInited = nvmlInit_v2() == 0;
        if (_nvmlOk != true) return;

        if (!_nvmlByLuid.TryGetValue(a.LuidKey, out nint dev))
        {
            dev = FindNvmlDevice(a);
            _nvmlByLuid[a.LuidKey] = dev;
        }
        if (dev == nint.Zero) return;

        if (double.IsNaN(st.TempC) && nvmlDeviceGetTemperature(dev, 0, out uint t) == 0 && t > 0) st.TempC = t;
        if (nvmlDeviceGetClockInfo(dev, NVML_CLOCK_GRAPHICS, out uint core) == 0 && core > 0) st.CoreClockMhz = (int)core;
        if (nvmlDeviceGetClockInfo(dev, NVML_CLOCK_MEM, out uint mem) == 0 && mem > 0) st.MemClockMhz = (int)mem;
        if (nvmlDeviceGetPowerUsage(dev, out uint mw) == 0 && mw > 0) st.PowerW = mw / 1000.0;
        if (nvmlDeviceGetEnforcedPowerLimit(dev, out uint limMw) == 0 && limMw > 0) st.PowerLimitW = limMw / 1000.0;
        if (nvmlDeviceGetFanSpeed(dev, out uint fanPct) == 0) st.FanPercent = (int)fanPct;
        if (nvmlDeviceGetCurrentClocksThrottleReasons(dev, out ulong reasons) == 0) st.ThrottleReasons = ThrottleText(reasons);
    }

    /// <summary>
    /// Ghép thiết bị NVML với adapter theo vị trí PCI (bus/device từ D3DKMT); không đọc được vị trí
    /// thì theo mã thiết bị PCI khi chỉ có một card trùng mã.
    /// </summary>
    private nint FindNvmlDevice(GpuAdapterInfo a)
    {
        if (nvmlDeviceGetCount_v2(out uint count) != 0) return nint.Zero;
        uint h = KmtHandle(a);
        D3DKMT_ADAPTERADDRESS? addr = h != 0 ? QueryStruct<D3DKMT_ADAPTERADDRESS>(h, KMTQAITYPE_ADAPTERADDRESS) : null;
        uint pciId = (a.DeviceId << 16) | a.VendorId;
        var sameId = new List<nint>();
        for (uint i = 0; i < count; i++)
        {
            if (nvmlDeviceGetHandleByIndex_v2(i, out nint dev) != 0) continue;
            if (nvmlDeviceGetPciInfo_v3(dev, out NvmlPciInfo pci) != 0) continue;
            if (addr is { } ad && pci.bus == ad.BusNumber && pci.device == ad.DeviceNumber) return dev;
            if (pci.pciDeviceId == pciId) sameId.Add(dev);
        }
        return sameId.Count == 1 ? sameId[0] : nint.Zero;
    }

    /// <summary>
    /// Cờ giảm xung NVML. Chữ "Power Limit Cap" và "nhiệt" được BenchD3DFullBurn và cửa sổ chạy
    /// test dò theo, nên giữ nguyên. Các cờ không phải giảm xung thật (rảnh, đặt xung ứng dụng,
    /// sync boost, xung màn hình) bị bỏ qua.
    /// </summary>
    private static string ThrottleText(ulong r)
    {
        var parts = new List<string>();
        if ((r & 0x4) != 0) parts.Add("Chạm giới hạn công suất (Power Limit Cap)");
        if ((r & 0x8) != 0) parts.Add("Giảm xung phần cứng (HW Slowdown)");
        if ((r & 0x20) != 0) parts.Add("Giảm xung do nhiệt độ (SW Thermal)");
        if ((r & 0x40) != 0) parts.Add("Giảm xung do nhiệt độ phần cứng (HW Thermal)");
        if ((r & 0x80) != 0) parts.Add("Nguồn ngoài hãm công suất (HW Power Brake)");
        return string.Join(", ", parts);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_query != nint.Zero) { PdhCloseQuery(_query); _query = nint.Zero; }
            foreach (uint h in _kmtHandles.Values)
            {
                if (h == 0) continue;
                var c = new D3DKMT_CLOSEADAPTER { hAdapter = h };
                D3DKMTCloseAdapter(ref c);
            }
            _kmtHandles.Clear();
            if (_nvmlInited) { try { nvmlShutdown(); } catch { } }
            _nvmlByLuid.Clear();
        }
    }

    // ------------------------------------------------------------- P/Invoke
    // LUID, D3DKMT_ADAPTER_PERFDATA, QueryStruct, D3DKMTCloseAdapter… dùng chung của GpuMonitor;
    // nvmlInit_v2, nvmlShutdown, nvmlDeviceGetCount_v2, nvmlDeviceGetHandleByIndex_v2 của NvidiaInfo.

    private const int KMTQAITYPE_ADAPTERADDRESS = 6;
    private const int KMTQAITYPE_NODEMETADATA = 25;
    private const int KMTQAITYPE_NODEPERFDATA = 61;
    private const int DXGK_ENGINE_TYPE_3D = 1;
    private const int NVML_CLOCK_GRAPHICS = 0;
    private const int NVML_CLOCK_MEM = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_OPENADAPTERFROMLUID { public LUID AdapterLuid; public uint hAdapter; }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTERADDRESS { public uint BusNumber; public uint DeviceNumber; public uint FunctionNumber; }

    /// <summary>
    /// d3dkmthk.h gói 1 byte: NodeOrdinalAndAdapterIndex, EngineType, FriendlyName (32 WCHAR),
    /// Flags, GpuMmuSupported, IoMmuSupported = 78 byte; chỉ khai báo hai trường đầu.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 78)]
    private struct D3DKMT_NODEMETADATA
    {
        [FieldOffset(0)] public uint NodeOrdinalAndAdapterIndex;
        [FieldOffset(4)] public int EngineType;
    }

    /// <summary>56 byte: các ULONGLONG căn 8 (D3DKMT_ALIGN64), 4 byte đệm trước MaxTransitionLatency.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_NODE_PERFDATA
    {
        public uint NodeOrdinal;
        public uint PhysicalAdapterIndex;
        public ulong Frequency;
        public ulong MaxFrequency;
        public ulong MaxFrequencyOC;
        public uint Voltage;
        public uint VoltageMax;
        public uint VoltageMaxOC;
        public ulong MaxTransitionLatency;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct NvmlPciInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string busIdLegacy;
        public uint domain;
        public uint bus;
        public uint device;
        public uint pciDeviceId;
        public uint pciSubSystemId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string busId;
    }

    [DllImport("gdi32.dll")] private static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID o);

    private const string Nvml = "nvml.dll";
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPciInfo_v3(nint device, out NvmlPciInfo pci);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetTemperature(nint device, int sensor, out uint tempC);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetClockInfo(nint device, int type, out uint clockMhz);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetPowerUsage(nint device, out uint milliwatts);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetEnforcedPowerLimit(nint device, out uint milliwatts);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetFanSpeed(nint device, out uint percent);
    [DllImport(Nvml)] private static extern int nvmlDeviceGetCurrentClocksThrottleReasons(nint device, out ulong reasons);
}
