using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace CydaLio.Core;

/// <summary>Danh mục toàn bộ ổ vật lý qua DeviceIoControl. Tên đã làm sạch (bỏ "NVMe", chuẩn hóa tên hãng):
/// "KINGSTON SNV2S1000G", "Samsung 970 EVO Plus 1TB". Tách BusType RAID bằng tên có "NVMe".</summary>
public static class DiskCatalog
{
    /// <summary>
    /// Control codes are passed to DeviceIoControl as they stand. The query code is used for both
    /// the device descriptor (property 0) and seek penalty (property 7).
    /// </summary>
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;

    static readonly string[] Brands = { "Samsung", "Toshiba", "Kioxia", "Kingston", "Crucial",
        "Micron", "SK hynix", "Hynix", "SanDisk", "Western Digital", "Intel", "Lexar",
        "Transcend", "ADATA", "Seagate", "Phison", "Silicon Power", "Netac", "Lite-On", "Hitachi", "Gigabyte" };
    /// <summary>
    /// These are Samsung part-number prefixes. A model containing any of them is flagged NVMe, even
    /// when the name itself no longer says so.
    /// </summary>
    static readonly string[] SamsungNvmeParts = { "MZVL", "MZVK", "MZVP", "MZAL", "MZ9L" };

    /// <summary>
    /// Mọi ổ vật lý (PhysicalDrive0..31) kèm các phân vùng có ký tự ổ của nó. Phân vùng không
    /// biết thuộc ổ nào (ổ động, Storage Spaces…) gom vào một mục Number = -1.
    /// </summary>
    public static List<PhysicalDiskInfo> Enumerate()
    {
        List<PhysicalDiskInfo> disks = [];
        for (int n = 0; n < 32; n++)
            if (ReadDisk(n) is { } d) disks.Add(d);

        PhysicalDiskInfo? other = null;
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
            VolumeInfo v;
            try
            {
                if (!drive.IsReady) continue;
                v = new VolumeInfo(drive.Name.TrimEnd('\\'), drive.VolumeLabel, drive.DriveFormat,
                    drive.TotalSize / 1073741824.0, drive.AvailableFreeSpace / 1073741824.0);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }   // ổ vừa rút hoặc bị khóa

            int? num = DiskNumberOf(v.Letter);
            PhysicalDiskInfo? disk = num is int k ? disks.FirstOrDefault(x => x.Number == k) : null;
            if (disk == null) disk = other ??= new PhysicalDiskInfo { Number = -1, Model = "Ổ khác" };
            disk.Volumes.Add(v);
        }
        if (other != null) disks.Add(other);
        return disks;
    }

    /// <summary>Ổ đĩa (ví dụ "C:") → số ổ vật lý (0, 1, 2...), null nếu không đọc được.</summary>
    private static int? DiskNumberOf(string letter)
    {
        // Opens the volume path, for example "\\.\C:" for "C:". Returns null if the volume cannot
        // be opened or cannot report its physical disk number.
        using var h = Open("\\\\.\\" + letter);
        if (h.IsInvalid) return null;
        if (!DeviceIoControl(h, IOCTL_STORAGE_GET_DEVICE_NUMBER, 0, 0, out STORAGE_DEVICE_NUMBER sdn,
                Marshal.SizeOf<STORAGE_DEVICE_NUMBER>(), out _, 0)) return null;
        return (int)sdn.DeviceNumber;
    }

    static PhysicalDiskInfo? ReadDisk(int n)
    {
        using var h = Open($"\\\\.\\PhysicalDrive{n}");
        if (h.IsInvalid) return null;
        string model = "", serial = "", fw = "", bus = "";
        bool removable = false;
        bool? ssd = null;
        double sizeGb = 0;
        // One 1024-byte buffer serves all three queries, and each query overwrites it. The
        // descriptor strings are copied into managed strings before the next query reuses it.
        IntPtr buf = Marshal.AllocHGlobal(1024);
        try
        {
            // 1) Thiết bị: hãng + model + serial + firmware + kiểu giao tiếp
            var q = new STORAGE_PROPERTY_QUERY { PropertyId = 0, QueryType = 0 };
            // If this query fails, model, serial, firmware and bus stay empty and removable stays
            // false.
            if (DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                    buf, 1024, out _, 0))
            {
                var d = Marshal.PtrToStructure<STORAGE_DEVICE_DESCRIPTOR>(buf);
                var vendor = AnsiAt(buf, d.VendorIdOffset);
                var product = AnsiAt(buf, d.ProductIdOffset);
                model = CleanModel(vendor, product);
                fw = AnsiAt(buf, d.ProductRevisionOffset);
                // Trailing dots are stripped from the serial.
                serial = AnsiAt(buf, d.SerialNumberOffset).TrimEnd('.');
                removable = d.RemovableMedia;
                // These are STORAGE_BUS_TYPE numbers. Any value not listed becomes an empty bus.
                bus = d.BusType switch
                {
                    17 => "NVMe", 11 => "SATA", 3 => "ATA", 7 => "USB",
                    1 => "SCSI", 10 => "SAS", 12 => "SD", 13 => "MMC", 8 => "RAID", _ => ""
                };
            }
            // BusType 8 = RAID — cổng PCIe của NVMe cũng trả RAID
            if (bus == "RAID") bus = model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe" : "";
            // Bỏ chữ "NVMe" khỏi tên model
            model = Regex.Replace(model, @"\s*\bNVMe\b\s*", " ").Trim();
            // The Samsung part check only fills the bus when the device reported none. A bus read
            // from the descriptor is never overridden here.
            var fix = FixModelName(model);
            model = fix.Name;
            if (fix.Nvme && bus.Length == 0) bus = "NVMe";
            if (model.Length == 0 && bus == "NVMe") model = "Ổ NVMe";

            // 2) Loại ổ: quay đĩa hay không (seek penalty)
            var q2 = new STORAGE_PROPERTY_QUERY { PropertyId = 7, QueryType = 0 };
            if (DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q2, Marshal.SizeOf<STORAGE_PROPERTY_QUERY>(),
                    buf, 1024, out _, 0))
            {
                // Byte 8 is IncursSeekPenalty, after the two uint fields Version and Size. If the
                // query fails on a non-NVMe drive, ssd stays null (unknown).
                ssd = Marshal.ReadByte(buf, 8) == 0;      // IncursSeekPenalty == false → SSD
            }
            else if (bus == "NVMe") ssd = true;            // không đọc được seek penalty: NVMe coi là SSD
            // Dung lượng
            if (DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, 0, 0, buf, 1024, out _, 0))
                sizeGb = Marshal.ReadInt64(buf, 24) / 1073741824.0;
        }
        finally { Marshal.FreeHGlobal(buf); }

        if (model.Length == 0 && sizeGb <= 0) return null;   // không có ổ ở số này
        return new PhysicalDiskInfo
        {
            Number = n, Model = model.Length > 0 ? model : $"Ổ {n}", Serial = serial,
            Firmware = fw, Bus = bus, IsSsd = ssd, Removable = removable, SizeGb = sizeGb,
        };
    }

    /// <summary>Chuẩn hóa tên: thẻ cuối là tiền tố (≥3 ký tự) của tên hãng dài hơn → đưa tên hãng lên đầu
    /// ("P41 Plus Hyn" → "Hynix P41 Plus"); viết tên hãng ở đầu đúng chữ hoa/thường; nhận ra mã NVMe của Samsung.</summary>
    static (string Name, bool Nvme) FixModelName(string model)
    {
        var s = model.Trim(); bool nvme = false;
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A single-word model is never reordered.
        if (words.Count >= 2)
        {
            string w = words[^1];
            // Only the last word is tested. It must be at least 3 characters and shorter than the
            // brand, so a full brand name at the end stays put. The first brand in list order
            // wins: "Hyn" matches "Hynix", not "SK hynix".
            string hit = Brands.FirstOrDefault(b => w.Length >= 3 && w.Length < b.Length && b.StartsWith(w, StringComparison.OrdinalIgnoreCase));
            if (hit != null) { words.RemoveAt(words.Count - 1); s = hit + " " + string.Join(" ", words); }
        }
        // Rewrites a leading brand in the list's casing, for example "SAMSUNG 970" becomes
        // "Samsung 970". A brand must be followed by a space, so a one-word name is left
        // unchanged.
        foreach (var b in Brands)
            if (s.StartsWith(b + " ", StringComparison.OrdinalIgnoreCase)) { s = b + s[b.Length..]; break; }
        // Matches the part code anywhere in the name, ignoring case.
        nvme = SamsungNvmeParts.Any(p => s.Contains(p, StringComparison.OrdinalIgnoreCase));
        return (s.Trim(), nvme);
    }

    static string CleanModel(string vendor, string product)
    {
        // Generic vendor strings are dropped so they never prefix the name. For example, vendor
        // "ATA" with product "Samsung SSD 860" gives "Samsung SSD 860".
        if (new[] { "NVMe", "ATA", "SCSI", "USB", "Generic" }.Any(f => vendor.Equals(f, StringComparison.OrdinalIgnoreCase))) vendor = "";
        // The vendor is added only when the product does not already begin with it, which avoids
        // "Kingston Kingston …".
        var clean = vendor.Length > 0 && !product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase)
            ? vendor + " " + product : product;
        // Collapses the space padding inside the reported fields into single spaces.
        return Regex.Replace(clean, @"\s+", " ").Trim();
    }

    static string AnsiAt(IntPtr buf, uint offset)
    {
        // Offset 0 means the field is absent. Offsets of 1024 or more would point past the buffer.
        if (offset == 0 || offset >= 1024) return "";
        return (Marshal.PtrToStringAnsi(buf + (int)offset) ?? "").Trim();
    }

    static SafeFileHandle Open(string path) =>
        CreateFile(path, 0, /*FILE_SHARE_READ|WRITE*/ 1 | 2, IntPtr.Zero, 3, 0, IntPtr.Zero);

    // ---- Win32 ----
    [StructLayout(LayoutKind.Sequential)]
    struct STORAGE_PROPERTY_QUERY
    {
        public int PropertyId, QueryType;
        /// <summary>
        /// With padding, Marshal.SizeOf gives 12 bytes, which is the size passed as the input
        /// length.
        /// </summary>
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
        /// <summary>
        /// Native BOOLEAN is one byte. Default bool marshalling uses 4 bytes, which would shift
        /// every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool RemovableMedia, CommandQueueing;
        public uint VendorIdOffset, ProductIdOffset, ProductRevisionOffset, SerialNumberOffset;
        public int BusType; // 11 SATA, 17 NVMe, 7 USB...
        public uint RawPropertiesLength;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, ref STORAGE_PROPERTY_QUERY inBuf, int inSize,
        IntPtr outBuf, int outSize, out uint returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize,
        IntPtr outBuf, int outSize, out uint returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize,
        out STORAGE_DEVICE_NUMBER outBuf, int outSize, out uint returned, IntPtr overlapped);
}
