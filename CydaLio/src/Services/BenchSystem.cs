using System;
using System.Linq;
using System.Runtime.InteropServices;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>
/// Tiện ích hệ thống dùng chung cho module Full Benchmark V2 6-box tĩnh:
/// đọc RAM qua GlobalMemoryStatusEx P/Invoke (giá trị mặc định 0 nếu lỗi).
/// </summary>
public static class BenchSystem
{
    /// <summary>
    /// Field order and widths must match the native MEMORYSTATUSEX layout exactly; the call reads
    /// and writes this struct by position, so reordering or retyping a field shifts every value
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>
    /// Đọc thông số RAM vật lý qua P/Invoke GlobalMemoryStatusEx.
    /// Nếu GlobalMemoryStatusEx báo lỗi, gán out 0 để UI không bị vỡ.
    /// </summary>
    public static void ReadMemory(out ulong totalBytes, out ulong availBytes, out uint loadPercent)
    {
        // dwLength must be set to the struct size before the call, or GlobalMemoryStatusEx rejects
        // the buffer and returns false.
        MEMORYSTATUSEX mem = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>()
        };

        // On failure all three outputs are zero, so callers must treat a total of 0 as "unknown"
        // rather than dividing by it.
        if (GlobalMemoryStatusEx(ref mem))
        {
            totalBytes = mem.ullTotalPhys;
            availBytes = mem.ullAvailPhys;
            loadPercent = mem.dwMemoryLoad;
        }
        else
        {
            totalBytes = 0;
            availBytes = 0;
            loadPercent = 0;
        }
    }

    // --- Kiểm tra Độ ổn định (Stability Test): chống máy ngủ (Anti-sleep) & Đọc công suất hệ thống ---

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>Giữ luồng luôn thức + màn hình sáng trong lúc chạy test để tránh ngủ đông/tắt màn hình làm hỏng/ngắt đoạn test.</summary>
    public static void KeepAwake(bool on)
    {
        try
        {
            const uint ES_CONTINUOUS = 0x80000000;
            const uint ES_SYSTEM_REQUIRED = 0x00000001;
            const uint ES_DISPLAY_REQUIRED = 0x00000002;
            // ES_CONTINUOUS alone clears the earlier system and display requirements, so
            // KeepAwake(false) must be called after the test to let the machine sleep again.
            SetThreadExecutionState(on
                ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED
                : ES_CONTINUOUS);
        }
        catch { /* Nền an toàn */ }
    }

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(
        int informationLevel,
        IntPtr inputBuffer,
        uint inputBufferLength,
        out SYSTEM_BATTERY_STATE outputBuffer,
        uint outputBufferLength);

    /// <summary>
    /// Layout must match the native battery state struct: four one-byte flags, four spare bytes,
    /// then 32-bit fields; the I1 marshalling keeps each bool at one byte instead of four.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_BATTERY_STATE
    {
        [MarshalAs(UnmanagedType.I1)] public bool AcOnLine;
        [MarshalAs(UnmanagedType.I1)] public bool BatteryPresent;
        [MarshalAs(UnmanagedType.I1)] public bool Charging;
        [MarshalAs(UnmanagedType.I1)] public bool Discharging;
        public byte Spare1;
        public byte Spare2;
        public byte Spare3;
        public byte Spare4;
        public uint MaxCapacity;
        public uint RemainingCapacity;
        /// <summary>Tốc mW (tích cực khi sạc, tiêu cực khi pin xả).</summary>
        public int Rate;
        public uint EstimatedTime;
        public uint DefaultAlert1;
        public uint DefaultAlert2;
    }

    /// <summary>
    /// Đọc công suất hệ thống tổng (Total System Power) ở thời điểm hiện tại.
    /// Ưu tiên 1: Tốc độ xả pin trực tiếp qua CallNtPowerInformation
    /// Ưu tiên 2: Cảm biến xả pin trong ảnh chụp cảm biến
    /// Ưu tiên 3: Ước tính công suất = CPU Package + GPU + Nền hệ thống
    /// </summary>
    public static (double? Watts, string Label, bool IsEstimated) ReadTotalSystemPowerWatts(
        SensorSnapshot snap, double? gpuPowerW)
    {
        bool isAc = true;
        bool hasBattery = false;

        try
        {
            uint size = (uint)Marshal.SizeOf<SYSTEM_BATTERY_STATE>();
            // Information level 5 requests SYSTEM_BATTERY_STATE; a return of 0 means success, and
            // any other value leaves the AC-online and has-battery defaults in place.
            uint ret = CallNtPowerInformation(5, IntPtr.Zero, 0, out var state, size);
            if (ret == 0)
            {
                isAc = state.AcOnLine;
                hasBattery = state.BatteryPresent;

                // Rate is only used on battery power and when nonzero; on AC the rate reflects
                // charging, not system draw.
                if (hasBattery && !isAc && state.Rate != 0)
                {
                    double watts = Math.Abs(state.Rate);
                    // Rate is in milliwatts, so 1500..350000 keeps readings between 1.5 W and 350
                    // W; for example a Rate of -45000 gives 45.0 W.
                    if (watts >= 1500 && watts <= 350000) // Giới hạn vật lý từ 1.5W đến 350W
                    {
                        return (watts / 1000.0, "Đo trực tiếp (Tốc độ xả pin Windows)", false);
                    }
                }
            }
        }
        catch { /* Nền an toàn */ }

        // If the battery query failed, isAc stays true and the sensor fallback is skipped, going
        // straight to the estimate.
        if (!isAc)
        {
            // 2. Tìm cảm biến công suất của pin trong ảnh chụp cảm biến
            if (snap?.Items != null)
            {
                var batterySensor = snap.Items.FirstOrDefault(i =>
                    i.Type == "Power" && i.Value >= 1.5 && i.Value <= 350 &&
                    i.Hardware.Contains("Battery", StringComparison.OrdinalIgnoreCase));

                if (batterySensor != null)
                {
                    return (batterySensor.Value, "Đo trực tiếp (Cảm biến xả pin)", false);
                }
            }
        }

        // 3. Ước tính công suất dựa trên dữ liệu hiện có
        double? cpuPower = BenchCpuStress.ReadCpuPowerWatts(snap);
        // A GPU value outside 0.5..600 W, or NaN, is discarded and the sensor snapshot is searched
        // instead.
        double? gpu = (gpuPowerW.HasValue && !double.IsNaN(gpuPowerW.Value) &&
                       gpuPowerW.Value > 0.5 && gpuPowerW.Value < 600)
            ? gpuPowerW.Value : (double?)null;

        if (!gpu.HasValue)
        {
            if (snap?.Items != null)
            {
                // Only the first Power sensor on matching hardware is taken, so with several GPUs
                // or several power sensors per GPU the result depends on snapshot order.
                var gpuSensor = snap.Items.FirstOrDefault(i =>
                    i.Type == "Power" && i.Value > 0.5 && i.Value < 600 &&
                    (i.Hardware.Contains("GPU", StringComparison.OrdinalIgnoreCase) ||
                     i.Hardware.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                     i.Hardware.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ||
                     i.Hardware.Contains("Arc", StringComparison.OrdinalIgnoreCase)));

                if (gpuSensor != null)
                {
                    gpu = gpuSensor.Value;
                }
            }
        }

        if (cpuPower.HasValue || gpu.HasValue)
        {
            // The fixed baseline stands for the rest of the system: 15 W when a battery is
            // present, 22 W otherwise. For example, CPU 40 W plus GPU 100 W on a desktop gives 162
            // W.
            double baseload = hasBattery ? 15.0 : 22.0;
            double estimated = (cpuPower ?? 0) + (gpu ?? 0) + baseload;
            string desc = (cpuPower.HasValue && gpu.HasValue) ? "Ước tính (CPU + GPU + nền hệ thống)" :
                          cpuPower.HasValue ? "Ước tính (CPU Package + nền hệ thống)" : "Ước tính (GPU + nền hệ thống)";
            return (estimated, desc, true);
        }

        // An empty label with a null value means no source was available; IsEstimated is false
        // here.
        return (null, "", false);
    }
}
