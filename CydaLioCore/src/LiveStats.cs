using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static CydaLio.Core.GpuMonitor;

namespace CydaLio.Core;

/// <summary>
/// Số liệu hệ thống đọc định kỳ (mỗi lần gọi <see cref="Sample"/>): tải CPU, xung hiện tại,
/// nhiệt độ (vùng nhiệt ACPI), RAM, ổ đĩa, mạng, nguồn điện. Không cần quyền Admin.
/// Giá trị chưa đọc được là NaN.
/// </summary>
public sealed class LiveStats : IDisposable
{
    /// <summary>Tên CPU (ProcessorNameString trong registry), "" nếu không đọc được.</summary>
    public static string CpuName { get; } = ReadCpuName();

    /// <summary>Xung cơ bản (GHz) theo registry "~MHz", 0 nếu không đọc được.</summary>
    public static double CpuBaseGhz { get; } = ReadBaseGhz();

    public double CpuPercent { get; private set; }
    /// <summary>Xung hiện tại = xung cơ bản × "% Processor Performance" (cách Task Manager tính).</summary>
    public double CpuGhzNow { get; private set; } = double.NaN;
    public double CpuTempC { get; private set; } = double.NaN;
    public double RamPercent { get; private set; }
    public double RamUsedGb { get; private set; }
    public double RamTotalGb { get; private set; }
    /// <summary>Thời gian bận của ổ đĩa (100 - % Idle Time, mọi ổ).</summary>
    public double DiskPercent { get; private set; }
    public bool NetworkUp { get; private set; }
    public double DownloadBytesPerSec { get; private set; }
    public double UploadBytesPerSec { get; private set; }
    public PowerInfo Power { get; private set; }

    private readonly object _lock = new();
    private nint _query, _cpuCounter, _perfCounter, _diskCounter, _tempCounter;
    private long _lastRx = -1, _lastTx = -1;
    private DateTime _lastNetAt;
    private bool _disposed;

    public LiveStats()
    {
        const string cpuPath = @"\Processor Information(_Total)\% Processor Time";
        const string perfPath = @"\Processor Information(_Total)\% Processor Performance";
        const string diskPath = @"\PhysicalDisk(_Total)\% Idle Time";
        const string tempPath = @"\Thermal Zone Information(*)\Temperature";
        if (PdhOpenQuery(null, 0, out _query) != 0) { _query = 0; return; }
        // A counter that does not exist on this machine stays 0 and its reading is skipped.
        if (PdhAddEnglishCounter(_query, cpuPath, 0, out _cpuCounter) != 0) _cpuCounter = 0;
        if (PdhAddEnglishCounter(_query, perfPath, 0, out _perfCounter) != 0) _perfCounter = 0;
        if (PdhAddEnglishCounter(_query, diskPath, 0, out _diskCounter) != 0) _diskCounter = 0;
        if (PdhAddEnglishCounter(_query, tempPath, 0, out _tempCounter) != 0) _tempCounter = 0;
        // Rate counters need two collections; this first one makes the first Sample() meaningful.
        PdhCollectQueryData(_query);
    }

    /// <summary>Đọc một lượt số liệu. Có thể gọi từ luồng nền.</summary>
    public void Sample()
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (_query != 0 && PdhCollectQueryData(_query) == 0)
            {
                if (Read(_cpuCounter) is { } cpu) CpuPercent = Math.Clamp(cpu, 0, 100);
                // Performance goes above 100% while boosting: 3.0 GHz base at 130% shows 3.9 GHz.
                if (CpuBaseGhz > 0 && Read(_perfCounter) is { } perf) CpuGhzNow = CpuBaseGhz * perf / 100;
                if (Read(_diskCounter) is { } idle) DiskPercent = Math.Clamp(100 - idle, 0, 100);
                // Thermal zones report Kelvin; the hottest zone stands for the CPU. Zones reading 0 K
                // are not real sensors.
                var zones = ReadArray(_tempCounter).Select(z => z.Value).Where(k => k > 0).ToList();
                CpuTempC = zones.Count > 0 ? zones.Max() - 273.15 : double.NaN;
            }

            var mem = new HardwareDetails.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<HardwareDetails.MEMORYSTATUSEX>() };
            if (HardwareDetails.GlobalMemoryStatusEx(ref mem) && mem.ullTotalPhys > 0)
            {
                const double Gb = 1024.0 * 1024 * 1024;
                RamTotalGb = mem.ullTotalPhys / Gb;
                RamUsedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / Gb;
                RamPercent = (mem.ullTotalPhys - mem.ullAvailPhys) * 100.0 / mem.ullTotalPhys;
            }

            SampleNetwork();
            Power = PowerInfo.Read();
        }
    }

    private void SampleNetwork()
    {
        NetworkUp = NetworkInterface.GetIsNetworkAvailable();
        long rx = 0, tx = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            try
            {
                var st = nic.GetIPStatistics();
                rx += st.BytesReceived;
                tx += st.BytesSent;
            }
            catch (NetworkInformationException) { }
        }
        var now = DateTime.UtcNow;
        double secs = (now - _lastNetAt).TotalSeconds;
        // The first sample only sets the baseline. A counter that went down (an adapter dropped
        // out) gives 0 for that sample rather than a negative rate.
        if (_lastRx >= 0 && secs > 0)
        {
            DownloadBytesPerSec = Math.Max(0, rx - _lastRx) / secs;
            UploadBytesPerSec = Math.Max(0, tx - _lastTx) / secs;
        }
        _lastRx = rx;
        _lastTx = tx;
        _lastNetAt = now;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            if (_query != 0) { PdhCloseQuery(_query); _query = 0; }
        }
    }

    private static string ReadCpuName()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (k?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }

    private static double ReadBaseGhz()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return k?.GetValue("~MHz") is int mhz && mhz > 0 ? mhz / 1000.0 : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return 0;
        }
    }

    // ---------------------------------------------------- PDH

    private static double? Read(nint counter)
    {
        if (counter == 0) return null;
        // CStatus 0 (PDH_CSTATUS_VALID_DATA) and 1 (PDH_CSTATUS_NEW_DATA) both mean valid data.
        if (PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, out _, out PDH_FMT_COUNTERVALUE v) != 0
            || v.CStatus > 1) return null;
        return v.doubleValue;
    }

    // PdhOpenQuery, ReadArray… và các cấu trúc PDH khác dùng chung của GpuMonitor (using static);
    // MEMORYSTATUSEX / GlobalMemoryStatusEx của HardwareDetails.
    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);
}
