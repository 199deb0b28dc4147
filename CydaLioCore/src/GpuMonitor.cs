/*
 * Picks one graphics adapter through the gdi32 D3DKMT calls, then samples that adapter's engine
 * load, dedicated memory use and temperature. The constructor runs PickAdapter first, which
 * enumerates adapters, scores them and records the chosen handle, name and LUID key. It then runs
 * InitPdh, which opens a PDH query holding one engine counter and one memory counter. Each Sample
 * call reads temperature straight from the adapter and keeps only the PDH instances whose names
 * contain the LUID key. Dispose closes the query and every adapter handle that enumeration opened.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CydaLio.Core;

/// <summary>
/// Giám sát GPU: tải nhân (3D), VRAM, nhiệt độ — gdi32 (D3DKMT) + pdh, không cần
/// thư viện C. Nhắm vào adapter đang vẽ ĐỒ HOẠ chính (rời > tích hợp).
/// </summary>
public sealed class GpuMonitor : System.IDisposable
{
    /// <summary>
    /// True only after PickAdapter finds a usable adapter. While it is false, InitPdh opens nothing
    /// and Sample returns at once.
    /// </summary>
    public bool Available { get; private set; }
    public bool IsDiscrete { get; private set; }
    public string Name { get; private set; } = "GPU";

    /// <summary>
    /// These stay NaN until a sample produces a value. A later failed PDH read keeps the previous
    /// usage and VRAM values, but TempC is overwritten on every Sample.
    /// </summary>
    public double UsagePercent { get; private set; } = double.NaN;
    public double TempC { get; private set; } = double.NaN;
    public double VramUsedGb { get; private set; } = double.NaN;
    public double VramTotalGb { get; private set; } = double.NaN;

    /// <summary>
    /// Handle of the chosen adapter, or zero when no adapter was picked.
    /// </summary>
    private uint _hAdapter;
    private nint _query, _engineCounter, _memCounter;
    /// <summary>
    /// Built in PickAdapter in a form such as "luid_0x00000000_0x00001234". PDH instance names that
    /// contain it belong to the chosen adapter.
    /// </summary>
    private string _luidKey = "";
    /// <summary>
    /// Holds every handle returned by enumeration, whether chosen or skipped, so that Dispose can
    /// close all of them.
    /// </summary>
    private readonly List<uint> _openHandles = new();

    public GpuMonitor()
    {
        // Any exception from either step is logged and leaves the monitor unavailable, so
        // construction itself does not throw.
        try
        {
            PickAdapter();
            InitPdh();
        }
        catch (System.Exception ex)
        {
            CrashLog.Write(ex, "Khởi tạo theo dõi GPU");
            Available = false;
        }
    }

    /// <summary>Gọi theo định kỳ từ nền. Lỗi từng phần sẽ để lại giá trị NaN.</summary>
    public void Sample()
    {
        if (!Available) return;

        TempC = ReadTemperature();

        if (_query == nint.Zero) return;
        // If collection fails, the method returns before usage and memory are touched, so both
        // keep their previous values.
        if (PdhCollectQueryData(_query) != 0) return;

        // Tải 3D = max tải theo từng "engtype" (dùng max thay vì tổng để không bị vượt 100%)
        var engines = new Dictionary<string, double>();
        foreach (var (name, value) in ReadArray(_engineCounter))
        {
            if (!name.Contains(_luidKey, System.StringComparison.OrdinalIgnoreCase)) continue;
            int idx = name.IndexOf("engtype_", System.StringComparison.OrdinalIgnoreCase);
            // The text after the 8-character "engtype_" marker becomes the key, so a name ending
            // in "engtype_3D" gives "3D".
            string eng = idx >= 0 ? name.Substring(idx + 8) : "?";
            // Instances of the same engine type are summed, then the maximum over types is taken.
            // For example, 3D instances at 30 and 25 plus a Copy instance at 10 give 55.
            engines[eng] = engines.GetValueOrDefault(eng) + value;
        }
        if (engines.Count > 0)
            UsagePercent = System.Math.Clamp(System.Linq.Enumerable.Max(engines.Values), 0, 100);

        double used = 0;
        bool anyMem = false;
        foreach (var (name, value) in ReadArray(_memCounter))
        {
            if (!name.Contains(_luidKey, System.StringComparison.OrdinalIgnoreCase)) continue;
            used += value;
            anyMem = true;
        }
        // Converts bytes to GiB, so 2147483648 bytes gives 2.0.
        if (anyMem) VramUsedGb = used / (1024.0 * 1024 * 1024);
    }

    // ---------------------------------------------------- chọn adapter đồ hoạ

    private void PickAdapter()
    {
        var enum2 = new D3DKMT_ENUMADAPTERS2();
        // The first call passes no adapter buffer and only fills NumAdapters. With zero adapters
        // the method returns and Available stays false.
        if (D3DKMTEnumAdapters2(ref enum2) != 0 || enum2.NumAdapters == 0u) return;

        int infoSize = Marshal.SizeOf<D3DKMT_ADAPTERINFO>();
        enum2.pAdapters = Marshal.AllocHGlobal(infoSize * (int)enum2.NumAdapters);
        try
        {
            // The second call fills the allocated buffer with one D3DKMT_ADAPTERINFO per adapter.
            if (D3DKMTEnumAdapters2(ref enum2) != 0) return;

            // Ưu tiên: rời > tích hợp; Basic Render Driver xếp cuối
            (int score, D3DKMT_ADAPTERINFO info, string name, bool discrete)? best = null;

            for (int i = 0; i < (int)enum2.NumAdapters; i++)
            {
                var info = Marshal.PtrToStructure<D3DKMT_ADAPTERINFO>(enum2.pAdapters + i * infoSize);
                // The handle is recorded before any filtering, so Dispose also closes adapters
                // that are skipped below.
                _openHandles.Add(info.hAdapter);

                // A failed query yields type 0, which lacks the render bit, so that adapter is
                // skipped.
                uint type = QueryStruct<uint>(info.hAdapter, KMTQAITYPE_ADAPTERTYPE) ?? 0;
                bool isRender = (type & 0x1) != 0;
                bool isSoftware = (type & 0x4) != 0;
                bool isDiscrete = (type & 0x10) != 0;
                if (!isRender || isSoftware) continue;

                string name = QueryAdapterName(info.hAdapter) ?? "GPU";
                if (name.Contains("Basic Render", System.StringComparison.OrdinalIgnoreCase)) continue;

                // A name match marks the adapter as discrete even when the 0x10 type flag is
                // absent.
                bool hintDiscrete = isDiscrete
                    || name.Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Radeon RX", System.StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Arc", System.StringComparison.OrdinalIgnoreCase);

                int score = hintDiscrete ? 2 : 1;
                // The strict comparison keeps the earlier adapter on a tie, so of two discrete
                // adapters the first one enumerated wins.
                if (best == null || score > best.Value.score)
                    best = (score, info, name, hintDiscrete);
            }

            if (best != null)
            {
                var b = best.Value;
                _hAdapter = b.info.hAdapter;
                Name = b.name;
                IsDiscrete = b.discrete;
                // Each half of the LUID is printed as eight upper-case hex digits to match the
                // instance names of the PDH GPU counters.
                _luidKey = $"luid_0x{b.info.AdapterLuid.HighPart:X8}_0x{b.info.AdapterLuid.LowPart:X8}";

                if (QueryStruct<D3DKMT_SEGMENTSIZEINFO>(_hAdapter, KMTQAITYPE_GETSEGMENTSIZE) is { } seg)
                {
                    // iGPU chia sẻ RAM: dùng bộ nhớ dedicated nếu có, không thì shared
                    ulong vram = seg.DedicatedVideoMemorySize > 0 ? seg.DedicatedVideoMemorySize : seg.SharedSystemMemorySize;
                    // For example, 8589934592 bytes gives 8.0. If the segment query fails,
                    // VramTotalGb stays NaN.
                    VramTotalGb = vram / (1024.0 * 1024 * 1024);
                }
                // Available is set even when the segment-size query failed, because usage and
                // temperature can still be sampled.
                Available = true;
            }
        }
        finally
        {
            // Runs on every path after allocation, including the early return when the second
            // enumeration fails.
            Marshal.FreeHGlobal(enum2.pAdapters);
        }
    }

    private double ReadTemperature()
    {
        if (QueryStruct<D3DKMT_ADAPTER_PERFDATA>(_hAdapter, KMTQAITYPE_ADAPTERPERFDATA) is not { } perf) return double.NaN;
        // A zero reading is reported as NaN rather than 0 °C.
        if (perf.Temperature == 0) return double.NaN;
        // The raw value is taken as tenths of a degree, so 655 becomes 65.5. Results outside the
        // open range 5 to 125 become NaN.
        double c = perf.Temperature / 10.0;
        return c > 5 && c < 125 ? c : double.NaN;
    }

    private static string? QueryAdapterName(uint hAdapter)
    {
        int size = Marshal.SizeOf<D3DKMT_ADAPTERREGISTRYINFO>();
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            var q = new D3DKMT_QUERYADAPTERINFO
            {
                hAdapter = hAdapter,
                Type = KMTQAITYPE_ADAPTERREGISTRYINFO,
                pPrivateDriverData = buf,
                PrivateDriverDataSize = (uint)size,
            };
            // A non-zero status means the query failed, and the caller then falls back to "GPU".
            if (D3DKMTQueryAdapterInfo(ref q) != 0) return null;
            var reg = Marshal.PtrToStructure<D3DKMT_ADAPTERREGISTRYINFO>(buf);
            return reg.AdapterString?.Trim();
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Query nhận buffer struct rồi trả về bản copy đã điền dữ liệu.</summary>
    /// <param name="input">Các trường vào (node, adapter vật lý) cho loại query cần chúng.</param>
    public static T? QueryStruct<T>(uint hAdapter, int type, T? input = null) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        nint buf = Marshal.AllocHGlobal(size);
        try
        {
            // The buffer is zeroed so that fields set neither by input nor by the driver read as
            // zero.
            for (int i = 0; i < size; i++) Marshal.WriteByte(buf, i, 0);
            // fDeleteOld is false because the fresh buffer holds no earlier marshaled data to
            // free.
            if (input is { } value) Marshal.StructureToPtr(value, buf, false);
            var q = new D3DKMT_QUERYADAPTERINFO
            {
                hAdapter = hAdapter,
                Type = type,
                pPrivateDriverData = buf,
                PrivateDriverDataSize = (uint)size,
            };
            if (D3DKMTQueryAdapterInfo(ref q) != 0) return null;
            // The managed copy is made here, before the finally block frees the buffer.
            return Marshal.PtrToStructure<T>(buf);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // ------------------------------------------------------------- PDH plumbing

    private void InitPdh()
    {
        // Without a picked adapter there is no LUID to filter by, so no query is opened.
        if (!Available) return;
        const string usagePath = @"\GPU Engine(*)\Utilization Percentage";
        const string memPath = @"\GPU Adapter Memory(*)\Dedicated Usage";

        // On failure the handle is reset to zero, which makes Sample and Dispose skip the query.
        if (PdhOpenQuery(null, nint.Zero, out _query) != 0) { _query = nint.Zero; return; }
        // English counter paths do not depend on the system language. A counter that fails is set
        // to zero, and ReadArray then returns an empty list for it.
        if (PdhAddEnglishCounter(_query, usagePath, nint.Zero, out _engineCounter) != 0) _engineCounter = nint.Zero;
        if (PdhAddEnglishCounter(_query, memPath, nint.Zero, out _memCounter) != 0) _memCounter = nint.Zero;

        PdhCollectQueryData(_query); // mẫu nền — lần Sample() đầu sẽ có dữ liệu
    }

    public static List<(string Name, double Value)> ReadArray(nint counter)
    {
        var list = new List<(string, double)>();
        if (counter == nint.Zero) return list;

        uint bufSize = 0, itemCount = 0;
        // This size probe passes no buffer and expects PDH_MORE_DATA with bufSize filled in. Any
        // other status, including success with nothing to return, gives an empty list.
        if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref bufSize, ref itemCount, nint.Zero) != PDH_MORE_DATA)
            return list;

        nint buf = Marshal.AllocHGlobal((int)bufSize);
        try
        {
            // The second call fills buf and may update bufSize and itemCount, and the loop below
            // uses the updated count.
            if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref bufSize, ref itemCount, buf) != 0)
                return list;

            int itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            for (int i = 0; i < itemCount; i++)
            {
                var it = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(buf + i * itemSize);
                // CStatus 0 (PDH_CSTATUS_VALID_DATA) and 1 (PDH_CSTATUS_NEW_DATA) both mean valid data;
                // items with any other status are skipped rather than being counted as 0, so a
                // bad instance cannot pull down the maximum or the sum.
                if (it.FmtValue.CStatus > 1) continue;
                // szName points inside buf, so the name is copied to a managed string here, before
                // the finally block frees the buffer.
                list.Add((Marshal.PtrToStringUni(it.szName) ?? "", it.FmtValue.doubleValue));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }

        return list;
    }

    public void Dispose()
    {
        // Resetting the handle to zero makes a repeated Dispose skip the close.
        if (_query != nint.Zero) { PdhCloseQuery(_query); _query = nint.Zero; }
        foreach (var h in _openHandles)
        {
            var c = new D3DKMT_CLOSEADAPTER { hAdapter = h };
            D3DKMTCloseAdapter(ref c);
        }
        // Clearing the list keeps a second Dispose from closing the same handles again.
        _openHandles.Clear();
    }

    // -------------------------------------------------------------- P/Invoke

    private const int KMTQAITYPE_GETSEGMENTSIZE = 3;
    private const int KMTQAITYPE_ADAPTERREGISTRYINFO = 8;
    private const int KMTQAITYPE_ADAPTERTYPE = 15;
    public const int KMTQAITYPE_ADAPTERPERFDATA = 62;

    /// <summary>
    /// These are combined in ReadArray to request double values without the 100 cap.
    /// </summary>
    internal const uint PDH_FMT_DOUBLE = 0x00000200;
    internal const uint PDH_FMT_NOCAP100 = 0x00008000;
    internal const uint PDH_MORE_DATA = 0x800007D2;

    /// <summary>
    /// Mirrors the native LUID layout. Its two halves form the instance-name key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LUID { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ENUMADAPTERS2 { public uint NumAdapters; public nint pAdapters; }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTERINFO
    {
        public uint hAdapter;
        public LUID AdapterLuid;
        public uint NumOfSources;
        public int bPrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public int Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D3DKMT_CLOSEADAPTER { public uint hAdapter; }

    /// <summary>
    /// Holds four fixed 260-character Unicode fields. Only AdapterString is read, and trimmed, by
    /// QueryAdapterName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct D3DKMT_ADAPTERREGISTRYINFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? AdapterString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? BiosString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? DacType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string? ChipType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_SEGMENTSIZEINFO
    {
        public ulong DedicatedVideoMemorySize;
        public ulong DedicatedSystemMemorySize;
        public ulong SharedSystemMemorySize;
    }

    /// <summary>
    /// The field order follows the native adapter performance structure. ReadTemperature uses only
    /// Temperature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        public uint Temperature;
        public byte PowerStateOverride;
    }

    [DllImport("gdi32.dll")] private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 e);
    [DllImport("gdi32.dll")] private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO q);
    [DllImport("gdi32.dll")] public static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER c);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    public static extern uint PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")] public static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    internal static extern uint PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll")] public static extern uint PdhCloseQuery(nint query);

    [StructLayout(LayoutKind.Explicit)]
    internal struct PDH_FMT_COUNTERVALUE
    {
        [FieldOffset(0)] public uint CStatus;
        /// <summary>
        /// The double sits at offset 8, after the status and padding, which mirrors the native
        /// union layout.
        /// </summary>
        [FieldOffset(8)] public double doubleValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PDH_FMT_COUNTERVALUE_ITEM
    {
        /// <summary>
        /// Points to a name string held in the same buffer as the item array.
        /// </summary>
        public nint szName;
        public PDH_FMT_COUNTERVALUE FmtValue;
    }
}
