/*
 * Reports the system volume's total and free space and, from the physical disk holding that
 * volume, a model string, bus name and SSD/HDD guess. The constructor derives the drive letter,
 * fills the space figures, then calls ReadPhysical, logging any failure to CrashLog so
 * construction still completes with partial data. ReadPhysical maps the volume to its
 * PhysicalDrive number, then reads the device descriptor and the seek-penalty property into one
 * shared 1024-byte buffer. RefreshSpace can be called again later to update only the space
 * figures.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CydaLio.Core;

/// <summary>Thông tin ổ hệ thống: model, loại (SSD/HDD), kiểu giao tiếp (NVMe/SATA), dung lượng.</summary>
public sealed class DiskInfo
{
    private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400, IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
    private const int StorageDeviceProperty = 0, StorageDeviceSeekPenaltyProperty = 7, PropertyStandardQuery = 0;

    public string DriveLetter { get; private set; } = "C:";
    public string Model { get; private set; } = "";
    public string Bus { get; private set; } = "";        // NVMe / SATA / USB
    public bool? IsSsd { get; private set; }              // null nếu không xác định
    public double TotalGb { get; private set; }
    public double FreeGb { get; private set; }

    public string KindText
    {
        get
        {
            // Only non-empty parts are joined: Bus "NVMe" with IsSsd true gives "NVMe SSD"; an
            // unknown bus and null IsSsd give "".
            return string.Join(" ", new[] { Bus, IsSsd == true ? "SSD" : IsSsd == false ? "HDD" : "" }.Where(s => s.Length > 0));
        }
    }
    public double UsedGb => TotalGb - FreeGb;
    /// <summary>
    /// NaN rather than 0 when TotalGb is 0, for example after RefreshSpace failed, so "no data"
    /// stays distinct from an empty disk.
    /// </summary>
    public double UsedPercent => TotalGb > 0 ? UsedGb * 100.0 / TotalGb : double.NaN;

    public DiskInfo()
    {
        // A system directory of C:\Windows\System32 gives root "C:\", trimmed to "C:", which Open
        // later turns into the volume path \\.\C:.
        DriveLetter = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
        RefreshSpace();
        try { ReadPhysical(); }
        catch (Exception ex) { CrashLog.Write(ex, "Đọc thông tin ổ cứng"); }
    }

    public void RefreshSpace()
    {
        try
        {
            // On a caught failure the previous values stay, which are 0 on the first call.
            var d = new DriveInfo(DriveLetter);
            TotalGb = d.TotalSize / 1073741824.0;
            FreeGb = d.AvailableFreeSpace / 1073741824.0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { CrashLog.Write(ex, "Đọc dung lượng ổ hệ thống"); }
    }

    void ReadPhysical()
    {
        // The volume handle is closed at the end of this block, before the physical drive is
        // opened.
        int num;
        // PhysicalDrive# chứa ổ hệ thống
        using (var vh = Open("\\\\.\\" + DriveLetter))
        {
            if (vh.IsInvalid) return;
            if (!DeviceIoControl(vh, IOCTL_STORAGE_GET_DEVICE_NUMBER, 0, 0, out var dn, Marshal.SizeOf<STORAGE_DEVICE_NUMBER>(), out _, 0))
                return;
            num = (int)dn.DeviceNumber;
        }
        using var h = Open($"\\\\.\\PhysicalDrive{num}");
        if (h.IsInvalid) return;

        var q = new STORAGE_PROPERTY_QUERY { PropertyId = StorageDeviceProperty, QueryType = PropertyStandardQuery };
        // Both queries share this buffer, so the descriptor strings must be read before the
        // seek-penalty query overwrites it.
        IntPtr buf = Marshal.AllocHGlobal(1024);
        try
        {
            // Mô tả thiết bị: hãng, model, bus
            if (DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(), buf, 1024, out _, 0))
            {
                var d = Marshal.PtrToStructure<STORAGE_DEVICE_DESCRIPTOR>(buf);
                string vendor = AnsiAt(buf, d.VendorIdOffset);
                string product = AnsiAt(buf, d.ProductIdOffset);
                // The vendor is prefixed only when the product lacks it: vendor "Samsung" with
                // product "SSD 970" gives "Samsung SSD 970", while product "Samsung SSD" stays
                // unchanged.
                Model = (vendor.Length > 0 && !product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase)
                    ? vendor + " " + product : product).Trim();
                // Unlisted BusType values give "", which KindText then leaves out; 8 stays "RAID"
                // here.
                Bus = d.BusType switch
                {
                    17 => "NVMe",
                    11 => "SATA",
                    3 => "ATA",
                    7 => "USB",
                    1 => "SCSI",
                    10 => "SAS",
                    12 => "SD",
                    13 => "MMC",
                    8 => "RAID",
                    _ => ""
                };
            }
            // Có quay đĩa hay không
            var q2 = new STORAGE_PROPERTY_QUERY { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
            if (DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q2, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(), buf, 1024, out _, 0))
            {
                var dp = Marshal.PtrToStructure<DEVICE_SEEK_PENALTY_DESCRIPTOR>(buf);
                // No seek penalty is taken as SSD; if the query fails, IsSsd stays null unless the
                // bus is NVMe.
                IsSsd = !dp.IncursSeekPenalty;
            }
            else if (Bus == "NVMe") IsSsd = true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    static string AnsiAt(IntPtr buf, uint offset)
    {
        // Offset 0 means the descriptor has no such string; offsets at or past 1024 would point
        // outside the allocated buffer.
        if (offset == 0 || offset >= 1024) return "";
        return (Marshal.PtrToStringAnsi(buf + (int)offset) ?? "").Trim();
    }

    /// <summary>
    /// Desired access 0 opens the device only for queries, and sharing read and write avoids
    /// conflicting with other open handles.
    /// </summary>
    static SafeFileHandle Open(string path) =>
        CreateFile(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

    // ---- Win32 ----
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref STORAGE_PROPERTY_QUERY inBuf, int inSize,
        IntPtr outBuf, int outSize, out uint returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize,
        out STORAGE_DEVICE_NUMBER outBuf, int outSize, out uint returned, IntPtr overlapped);

    [StructLayout(LayoutKind.Sequential)]
    struct STORAGE_PROPERTY_QUERY
    {
        public int PropertyId, QueryType;
        public byte AdditionalParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct STORAGE_DEVICE_NUMBER
    {
        public uint DeviceType, DeviceNumber, PartitionNumber;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct STORAGE_DEVICE_DESCRIPTOR
    {
        public uint Version, Size;
        public byte DeviceType, DeviceTypeModifier;
        [MarshalAs(UnmanagedType.U1)] public bool RemovableMedia, CommandQueueing;
        public uint VendorIdOffset, ProductIdOffset, ProductRevisionOffset, SerialNumberOffset;
        public int BusType;          // 11 = SATA, 17 = NVMe, 7 = USB, 8 = RAID
        public uint RawPropertiesLength;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct DEVICE_SEEK_PENALTY_DESCRIPTOR
    {
        public uint Version, Size;
        /// <summary>
        /// Marshalled as one byte to match the native BOOLEAN, placed right after the two 4-byte
        /// fields.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }
}
