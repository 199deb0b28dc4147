using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CydaLio.Core;

/// <summary>Một lần đọc của một viên pin. Số không rõ là NaN, chuỗi không rõ là "".</summary>
public sealed class BatteryReading
{
    public string DeviceName { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Serial { get; init; } = "";
    public string Chemistry { get; init; } = "";
    public DateOnly? ManufactureDate { get; init; }
    /// <summary>Pin báo dung lượng theo tỉ lệ (%) thay vì mWh; các trường *MWh khi đó là %.</summary>
    public bool RelativeCapacity { get; init; }
    public long DesignMWh { get; init; }
    public long FullMWh { get; init; }
    public long RemainingMWh { get; init; }
    /// <summary>Sạc đầy thực tế / thiết kế × 100; NaN nếu pin không báo.</summary>
    public double HealthPercent { get; init; } = double.NaN;
    public int CycleCount { get; init; }
    public double VoltageV { get; init; } = double.NaN;
    public double TempC { get; init; } = double.NaN;
    /// <summary>Công suất pin (W): dương là đang nạp vào, âm là pin đang cấp điện cho máy.</summary>
    public double RateW { get; init; } = double.NaN;
    public bool Charging { get; init; }
    public bool Discharging { get; init; }
    public bool PowerOnline { get; init; }
}

/// <summary>
/// Đọc pin trực tiếp từ driver pin của Windows (SetupAPI GUID_DEVICE_BATTERY +
/// IOCTL_BATTERY_QUERY_TAG / _INFORMATION / _STATUS), không cần quyền Admin.
/// </summary>
public sealed class BatteryMonitor : IDisposable
{
    private readonly List<SafeFileHandle> _handles = new();

    /// <summary>Máy có pin hệ thống đang gắn (biết ngay sau khi tạo).</summary>
    public bool HasBattery => _handles.Count > 0;

    /// <summary>Số liệu của lần <see cref="Refresh"/> gần nhất, mỗi pin một mục.</summary>
    public IReadOnlyList<BatteryReading> Batteries { get; private set; } = Array.Empty<BatteryReading>();

    /// <summary>Tổng công suất các pin (W, dương là đang nạp); NaN nếu không pin nào báo.</summary>
    public double TotalRateW
    {
        get
        {
            var rates = Batteries.Select(b => b.RateW).Where(r => !double.IsNaN(r)).ToList();
            return rates.Count > 0 ? rates.Sum() : double.NaN;
        }
    }

    public BatteryMonitor()
    {
        foreach (string path in DevicePaths())
        {
            var h = CreateFile(path, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
            if (h.IsInvalid) { h.Dispose(); continue; }
            // Only a battery that is inserted (it has a tag) and powers the system counts; a UPS
            // also shows up in this device class but lacks BATTERY_SYSTEM_BATTERY.
            if (QueryTag(h) is { } tag && QueryInfo(h, tag) is { } info && (info.Capabilities & BATTERY_SYSTEM_BATTERY) != 0)
                _handles.Add(h);
            else
                h.Dispose();
        }
    }

    /// <summary>Đọc lại số liệu mọi pin. Pin đọc lỗi vẫn có một mục (giá trị không rõ).</summary>
    public void Refresh()
    {
        var list = new List<BatteryReading>(_handles.Count);
        foreach (var h in _handles) list.Add(Read(h));
        Batteries = list;
    }

    public void Dispose()
    {
        foreach (var h in _handles) h.Dispose();
        _handles.Clear();
    }

    private static BatteryReading Read(SafeFileHandle h)
    {
        if (QueryTag(h) is not { } tag || QueryInfo(h, tag) is not { } info) return new BatteryReading();
        bool relative = (info.Capabilities & BATTERY_CAPACITY_RELATIVE) != 0;
        BATTERY_STATUS? st = QueryStatus(h, tag);
        uint temp = QueryNumber(h, tag, BatteryTemperature);
        byte[]? date = QueryBytes(h, tag, BatteryManufactureDate, 4);
        uint remaining = st?.Capacity ?? BATTERY_UNKNOWN_CAPACITY;
        uint state = st?.PowerState ?? 0;
        return new BatteryReading
        {
            DeviceName = QueryString(h, tag, BatteryDeviceName),
            Manufacturer = QueryString(h, tag, BatteryManufactureName),
            Serial = QueryString(h, tag, BatterySerialNumber),
            Chemistry = Encoding.ASCII.GetString(info.Chemistry).TrimEnd('\0', ' '),
            ManufactureDate = date is null ? null : MakeDate(date[0], date[1], BitConverter.ToUInt16(date, 2)),
            RelativeCapacity = relative,
            DesignMWh = info.DesignedCapacity,
            FullMWh = info.FullChargedCapacity,
            RemainingMWh = remaining == BATTERY_UNKNOWN_CAPACITY ? 0 : remaining,
            HealthPercent = info.DesignedCapacity > 0 && info.FullChargedCapacity > 0
                ? info.FullChargedCapacity * 100.0 / info.DesignedCapacity : double.NaN,
            CycleCount = (int)info.CycleCount,
            VoltageV = st is null || st.Value.Voltage == BATTERY_UNKNOWN_VOLTAGE ? double.NaN : st.Value.Voltage / 1000.0,
            // Temperature is in tenths of a kelvin; 0 means the battery does not report it.
            TempC = temp == 0 ? double.NaN : temp / 10.0 - 273.15,
            // With relative capacity the rate is not in mW, so no watt figure is given.
            RateW = st is null || relative || st.Value.Rate == BATTERY_UNKNOWN_RATE ? double.NaN : st.Value.Rate / 1000.0,
            Charging = (state & BATTERY_CHARGING) != 0,
            Discharging = (state & BATTERY_DISCHARGING) != 0,
            PowerOnline = (state & BATTERY_POWER_ON_LINE) != 0,
        };
    }

    private static DateOnly? MakeDate(int day, int month, int year)
    {
        try { return new DateOnly(year, month, day); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    // ---------------------------------------------------- IOCTL

    private static uint? QueryTag(SafeFileHandle h)
    {
        uint wait = 0, tag = 0;
        bool ok = DeviceIoControl(h, IOCTL_BATTERY_QUERY_TAG, ref wait, 4, out tag, 4, out _, 0);
        // Tag 0 (BATTERY_TAG_INVALID) means no battery is inserted in this slot.
        return ok && tag != 0 ? tag : null;
    }

    private static BATTERY_INFORMATION? QueryInfo(SafeFileHandle h, uint tag)
    {
        var q = new BATTERY_QUERY_INFORMATION { BatteryTag = tag, InformationLevel = BatteryInformation };
        return DeviceIoControl(h, IOCTL_BATTERY_QUERY_INFORMATION, ref q, Marshal.SizeOf<BATTERY_QUERY_INFORMATION>(),
            out BATTERY_INFORMATION info, Marshal.SizeOf<BATTERY_INFORMATION>(), out _, 0) ? info : null;
    }

    private static BATTERY_STATUS? QueryStatus(SafeFileHandle h, uint tag)
    {
        var w = new BATTERY_WAIT_STATUS { BatteryTag = tag };
        return DeviceIoControl(h, IOCTL_BATTERY_QUERY_STATUS, ref w, Marshal.SizeOf<BATTERY_WAIT_STATUS>(),
            out BATTERY_STATUS st, Marshal.SizeOf<BATTERY_STATUS>(), out _, 0) ? st : null;
    }

    private static byte[]? QueryBytes(SafeFileHandle h, uint tag, int level, int size)
    {
        var q = new BATTERY_QUERY_INFORMATION { BatteryTag = tag, InformationLevel = level };
        var buf = new byte[size];
        return DeviceIoControl(h, IOCTL_BATTERY_QUERY_INFORMATION, ref q, Marshal.SizeOf<BATTERY_QUERY_INFORMATION>(),
            buf, size, out int got, 0) && got >= size ? buf : null;
    }

    private static uint QueryNumber(SafeFileHandle h, uint tag, int level) =>
        QueryBytes(h, tag, level, 4) is { } b ? BitConverter.ToUInt32(b, 0) : 0;

    private static string QueryString(SafeFileHandle h, uint tag, int level)
    {
        var q = new BATTERY_QUERY_INFORMATION { BatteryTag = tag, InformationLevel = level };
        var buf = new byte[512];
        if (!DeviceIoControl(h, IOCTL_BATTERY_QUERY_INFORMATION, ref q, Marshal.SizeOf<BATTERY_QUERY_INFORMATION>(),
                buf, buf.Length, out int got, 0)) return "";
        return Encoding.Unicode.GetString(buf, 0, got).TrimEnd('\0').Trim();
    }

    // ---------------------------------------------------- SetupAPI

    private static List<string> DevicePaths()
    {
        var paths = new List<string>();
        Guid guid = GUID_DEVICE_BATTERY;
        nint devs = SetupDiGetClassDevs(ref guid, null, 0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (devs == -1) return paths;
        try
        {
            var iface = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            for (uint i = 0; SetupDiEnumDeviceInterfaces(devs, 0, ref guid, i, ref iface); i++)
            {
                SetupDiGetDeviceInterfaceDetail(devs, ref iface, 0, 0, out int size, 0);
                if (size <= 0) continue;
                nint detail = Marshal.AllocHGlobal(size);
                try
                {
                    // cbSize is the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit,
                    // 6 on 32-bit. The path starts right after the DWORD.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (SetupDiGetDeviceInterfaceDetail(devs, ref iface, detail, size, out _, 0)
                        && Marshal.PtrToStringUni(detail + 4) is { Length: > 0 } p)
                        paths.Add(p);
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(devs); }
        return paths;
    }

    private static readonly Guid GUID_DEVICE_BATTERY = new("72631e54-78a4-11d0-bcf7-00aa00b7b32a");
    private const uint DIGCF_PRESENT = 0x2, DIGCF_DEVICEINTERFACE = 0x10;
    private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3, FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint IOCTL_BATTERY_QUERY_TAG = 0x294040;
    private const uint IOCTL_BATTERY_QUERY_INFORMATION = 0x294044;
    private const uint IOCTL_BATTERY_QUERY_STATUS = 0x29404C;
    // BATTERY_QUERY_INFORMATION_LEVEL
    private const int BatteryInformation = 0, BatteryTemperature = 2, BatteryDeviceName = 4,
        BatteryManufactureDate = 5, BatteryManufactureName = 6, BatterySerialNumber = 8;
    private const uint BATTERY_SYSTEM_BATTERY = 0x80000000, BATTERY_CAPACITY_RELATIVE = 0x40000000;
    private const uint BATTERY_POWER_ON_LINE = 1, BATTERY_DISCHARGING = 2, BATTERY_CHARGING = 4;
    private const uint BATTERY_UNKNOWN_CAPACITY = 0xFFFFFFFF, BATTERY_UNKNOWN_VOLTAGE = 0xFFFFFFFF;
    private const int BATTERY_UNKNOWN_RATE = unchecked((int)0x80000000);

    [StructLayout(LayoutKind.Sequential)]
    private struct BATTERY_QUERY_INFORMATION { public uint BatteryTag; public int InformationLevel; public int AtRate; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BATTERY_INFORMATION
    {
        public uint Capabilities;
        public byte Technology;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Chemistry;
        public uint DesignedCapacity, FullChargedCapacity, DefaultAlert1, DefaultAlert2, CriticalBias, CycleCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BATTERY_WAIT_STATUS { public uint BatteryTag, Timeout, PowerState, LowCapacity, HighCapacity; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BATTERY_STATUS { public uint PowerState, Capacity, Voltage; public int Rate; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA { public int cbSize; public Guid InterfaceClassGuid; public int Flags; public nint Reserved; }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(ref Guid classGuid, string? enumerator, nint hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint devs, nint devInfo, ref Guid interfaceClassGuid, uint index, ref SP_DEVICE_INTERFACE_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint devs, ref SP_DEVICE_INTERFACE_DATA data, nint detail, int detailSize, out int requiredSize, nint devInfo);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint devs);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref uint inBuf, int inSize, out uint outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref BATTERY_QUERY_INFORMATION inBuf, int inSize, out BATTERY_INFORMATION outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref BATTERY_QUERY_INFORMATION inBuf, int inSize, byte[] outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref BATTERY_WAIT_STATUS inBuf, int inSize, out BATTERY_STATUS outBuf, int outSize, out int returned, nint overlapped);
}
