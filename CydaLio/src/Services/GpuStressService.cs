using System.Globalization;
using System.Runtime.InteropServices;

namespace CydaLio.Services;

/// <summary>
/// Một VGA trong hệ thống. <see cref="Index"/> là
/// chỉ số dùng để chọn VGA ở tab StressTest (0, 1, 2...).
/// </summary>
public sealed class GpuAdapterInfo
{
    public uint   Index { get; init; }
    public string Name  { get; init; } = "";
    public uint   VendorId { get; init; }
    public uint   DeviceId { get; init; }
    public long   DedicatedMb { get; init; }
    public long   SharedMb { get; init; }
    /// <summary>Đúng khi là VGA rời, sai khi là onboard/đồ hoạ tích hợp.</summary>
    public bool   IsDiscrete { get; init; }
    public string DriverVersion { get; init; } = "—";
    public string DriverDate    { get; init; } = "—";

    /// <summary>Phần thấp của LUID adapter.</summary>
    public uint LuidLow  { get; init; }
    /// <summary>Phần cao của LUID adapter.</summary>
    public int  LuidHigh { get; init; }

    /// <summary>Chuỗi khoá "luid_0xHHHHHHHH_0xLLLLLLLL".</summary>
    public string LuidKey => $"luid_0x{LuidHigh:X8}_0x{LuidLow:X8}";

    /// <summary>
    /// PCI vendor IDs map to brand names; 0x1002 and 0x1022 both read as AMD, and any other ID
    /// falls back to its four-digit hex form.
    /// </summary>
    public string VendorName => VendorId switch
    {
        0x10DE => "NVIDIA",
        0x1002 or 0x1022 => "AMD",
        0x8086 => "Intel",
        _ => $"0x{VendorId:X4}"
    };

    /// <summary>Nhãn ngắn: "VGA rời" / "VGA onboard".</summary>
    public string KindLabel => IsDiscrete ? "VGA rời" : "VGA onboard";

    /// <summary>
    /// With dedicated memory, 1024 MB or more shows in GB with one optional decimal (1536 MB gives
    /// "1.5 GB"); zero or less shows shared memory instead (8192 MB gives "Dùng chung (8 GB)").
    /// </summary>
    public string VramText => DedicatedMb > 0
        ? (DedicatedMb >= 1024 ? (DedicatedMb / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " GB" : $"{DedicatedMb} MB")
        : "Dùng chung (" + (SharedMb / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " GB)";

    public uint NativeWidth  { get; init; }
    public uint NativeHeight { get; init; }

    /// <summary>
    /// Gives a label like "[VGA RỜI] Name (8 GB)" for lists that display the object directly.
    /// </summary>
    public override string ToString() => $"[{KindLabel.ToUpperInvariant()}] {Name} ({VramText})";
}

/// <summary>
/// Thông số động trong lúc stress: GPU %, VRAM/bộ đệm chung, clock, nhiệt độ, công suất, quạt.
/// </summary>
public sealed class GpuCardLiveStat
{
    /// <summary>
    /// NaN marks a reading that is not available, so a missing sensor stays apart from a real zero.
    /// </summary>
    public double UsagePercent    { get; set; } = double.NaN;
    public double DedicatedUsedGb { get; set; } = double.NaN;
    public double SharedUsedGb    { get; set; } = double.NaN;
    /// <summary>
    /// Clocks default to 0 rather than NaN, so 0 here also means no reading.
    /// </summary>
    public int    CoreClockMhz    { get; set; }
    public int    MemClockMhz     { get; set; }
    /// <summary>Core temp (GPU die / global). NaN nếu không có.</summary>
    public double TempC           { get; set; } = double.NaN;
    /// <summary>Hot Spot / junction. NaN nếu không có.</summary>
    public double HotspotTempC    { get; set; } = double.NaN;
    /// <summary>VRAM temp. NaN nếu không có.</summary>
    public double MemoryTempC     { get; set; } = double.NaN;
    /// <summary>Package power (W). NaN nếu không có.</summary>
    public double PowerW          { get; set; } = double.NaN;
    /// <summary>
    /// NaN when no power limit is reported, same as PowerW.
    /// </summary>
    public double PowerLimitW     { get; set; } = double.NaN;
    /// <summary>Tốc độ quạt (RPM).</summary>
    public int    FanRpm          { get; set; }
    /// <summary>Tốc độ quạt (%). -1 nếu chưa có.</summary>
    public int FanPercent { get; set; } = -1;
    public string ActiveEngines { get; set; } = "";
    public string ThrottleReasons { get; set; } = "";
}

/// <summary>
/// Trạng thái + thông số realtime của một VGA trong phiên stress (tab StressTest).
/// </summary>
public sealed class GpuStressCardState
{
    /// <summary>VGA đang stress.</summary>
    public required GpuAdapterInfo Adapter { get; init; }

    /// <summary>Số workgroup compute đang dispatch.</summary>
    public uint   Groups        { get; set; }

    /// <summary>Sức tính toán theo thời gian thực (GFLOPS), và đỉnh đã đạt được trong phiên.</summary>
    public double GflopsNow     { get; set; }
    /// <summary>
    /// Highest GflopsNow seen in the session, so it should only grow while the session runs.
    /// </summary>
    public double GflopsPeak    { get; set; }

    /// <summary>Thời gian của dispatch gần nhất (ms).</summary>
    public double LastDispatchMs { get; set; }

    /// <summary>Số dispatch đã hoàn tất và số lỗi tính toán.</summary>
    public long Dispatches { get; set; }
    public long ComputeErrors { get; set; }

    /// <summary>Nhiệt độ tối thiểu / tối đa từng quan sát được trong phiên.</summary>
    public double MinTempC { get; set; } = double.NaN;
    public double MaxTempC { get; set; } = double.NaN;

    public bool   IsRunning     { get; set; }
    public string StatusText    { get; set; } = "Chưa chạy";

    public string FeatureLevel  { get; set; } = "—";

    public bool   HasFault      { get; set; }
}
