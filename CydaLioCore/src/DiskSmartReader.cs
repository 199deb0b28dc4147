/*
 * Reads SMART health data for one physical drive and turns it into a DiskSmart record. Read
 * chooses the path by bus name: SATA drives get an ATA SMART READ DATA command and their 30-entry
 * attribute table is decoded, while NVMe drives first ask Windows for the Health Information log
 * page. When that NVMe query fails, the code tries the Intel RST miniport tunnel and then the
 * Windows Storage reliability counters; both log sources share ParseNvme. Read's failures come
 * back as records holding only the disk number and a message, and the static RstTrace list
 * collects the steps of the latest RST attempt so that message can show them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CydaLio.Core;

/// <summary>
/// <para>Đọc dữ liệu SMART trực tiếp từ phần cứng, không cần phần mềm bên thứ ba: ổ SATA qua lệnh
/// SMART_READ_DATA, ổ NVMe qua lệnh Get Log Page (Health Information 02h).</para>
/// <para>Quyền Administrator: Windows từ chối mở PhysicalDrive khi không có BUILTIN\Administrators.</para>
/// <para>Với ổ NVMe sau driver Intel RST: khi truy vấn của Windows thất bại, gửi Get Log Page qua
/// IOCTL_SCSI_MINIPORT với chữ ký "IntelNvm".</para>
/// </summary>
public static partial class DiskSmartReader
{
    /// <summary>
    /// Two DeviceIoControl overloads bind the same entry: the pointer form is used with
    /// AllocHGlobal buffers, and the byte-array form lets one managed array serve as both input and
    /// output.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, nint inBuf, int inSize, nint outBuf, int outSize, out uint returned, nint overlapped);
    [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[]? outBuf, int outSize, out int returned, nint overlapped);

    /// <summary>
    /// The CreateFile calls below pass share mode 3 (FILE_SHARE_READ | FILE_SHARE_WRITE) and
    /// creation value 3 (OPEN_EXISTING), so other handles to the drive stay usable and nothing is
    /// created.
    /// </summary>
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint IoctlSmartRcvDriveData = 0x0007C088;      // SMART_RCV_DRIVE_DATA
    private const uint IoctlStorageQueryProperty = 0x002D1400;   // IOCTL_STORAGE_QUERY_PROPERTY
    /// <summary>
    /// This is 2^40 bytes, so every TB figure produced here is a binary tebibyte.
    /// </summary>
    private const double Tib = 1099511627776.0;
    // Miniport passthrough dành cho driver RAID Intel.
    private const uint IoctlScsiMiniport = 0x0004D008;
    private const uint IoctlScsiGetAddress = 0x00041018;
    private const uint IntelNvmControlCode = 0xF0002808;

    /// <summary>
    /// Dispatch is a case-sensitive match on "NVMe"; any other bus string, including null, takes
    /// the ATA path. Exceptions thrown by either path are caught and returned as an error record
    /// carrying the exception message.
    /// </summary>
    public static DiskSmart Read(int number, string bus)
    {
        try { return bus == "NVMe" ? ReadNvme(number) : ReadAta(number); }
        catch (Exception ex) { return Fail(number, ex.Message); }
    }

    private static DiskSmart ReadAta(int n)
    {
        using SafeFileHandle h = CreateFile($@"\\.\PhysicalDrive{n}", GenericRead | GenericWrite, 3, 0, 3, 0, 0);
        if (h.IsInvalid) return Fail(n, "Không mở được ổ. Cần quyền Admin.");

        byte[]? data = AtaReadSmart(h);
        if (data is null) return Fail(n, "Ổ không trả dữ liệu SMART (có thể đang tắt SMART trong BIOS, hoặc ổ đi qua bộ chuyển USB).");
        var attrs = new List<SmartAttr>();
        var raw = new Dictionary<int, (int val, long raw)>();
        // After the 2-byte revision field the page holds 30 entries of 12 bytes, entry i at 2 +
        // i*12, and id 0 marks an unused slot. Byte 3 of an entry is the normalized value and
        // bytes 5..10 are the raw counter.
        for (int i = 0; i < 30; i++)
        {
            int o = 2 + i * 12, id = data[o];
            if (id == 0) continue;
            int val = data[o + 3];
            long r = 0;
            // Builds the 48-bit raw value little-endian by walking from the highest byte down;
            // bytes 10 27 00 00 00 00 give 0x2710 = 10000.
            for (int j = 5; j >= 0; j--) r = (r << 8) | data[o + 5 + j];
            // A repeated id overwrites the earlier raw entry, though both entries still appear in
            // attrs.
            raw[id] = (val, r);
            attrs.Add(new SmartAttr(id, AttrName(id), FormatAta(id, r), IsWarnAta(id, val, r)));
        }
        attrs.Sort((a, b) => a.Id.CompareTo(b.Id));
        // -1 means absent; raw values are at most 48 bits, so they are never negative and the
        // sentinel is unambiguous.
        long Raw(int k) => raw.TryGetValue(k, out var v) ? v.raw : -1;
        // Temperature is the low byte of attribute 194, falling back to 190; raw 0x1E gives 30.
        double? temp = Raw(194) >= 0 ? Raw(194) & 0xFF : (Raw(190) >= 0 ? Raw(190) & 0xFF : null);
        int? health = null;
        // Health is the normalized value of the first of 231, 233 and 173 that is present and
        // within 1..100; a present id with an out-of-range value is skipped, not accepted.
        foreach (int k in new[] { 231, 233, 173 })
            if (raw.TryGetValue(k, out var t) && t.val >= 1 && t.val <= 100) { health = t.val; break; }
        // Attributes 241/242 are counted as 512-byte sectors: raw 2147483648 × 512 / Tib = 1.0 TB.
        // Warning is set when any attribute was flagged by IsWarnAta.
        return new DiskSmart
        {
            Number = n, Source = "ATA SMART", HealthPercent = health, TempC = temp,
            PowerOnHours = Raw(9) < 0 ? null : Raw(9), PowerCycles = Raw(12) < 0 ? null : Raw(12),
            WrittenTb = Raw(241) < 0 ? null : Raw(241) * 512.0 / Tib,
            ReadTb = Raw(242) < 0 ? null : Raw(242) * 512.0 / Tib,
            Warning = attrs.Any(a => a.Warn),
            Attrs = attrs,
        };
    }

    /// <summary>
    /// Input is a 32-byte SENDCMDINPARAMS. Output is 528 bytes: a 16-byte SENDCMDOUTPARAMS header
    /// plus the 512-byte SMART page. Both unmanaged buffers are freed in finally, including on the
    /// early null return.
    /// </summary>
    private static byte[]? AtaReadSmart(SafeFileHandle h)
    {
        nint inBuf = Marshal.AllocHGlobal(32);
        nint outBuf = Marshal.AllocHGlobal(528);
        try
        {
            // SENDCMDINPARAMS: cBufferSize = 512, thanh ghi IDE cho SMART READ DATA
            byte[] cmd = new byte[32];
            BitConverter.GetBytes(512).CopyTo(cmd, 0);
            cmd[4] = 0xD0;   // Features: SMART READ DATA
            // cmd[5..10] fill the remaining IDE registers in order: sector count, sector number,
            // cylinder low, cylinder high, drive/head and command.
            cmd[5] = 1;
            cmd[6] = 1;
            cmd[7] = 0x4F;
            cmd[8] = 0xC2;
            cmd[9] = 0xA0;
            cmd[10] = 0xB0;  // Command: SMART
            Marshal.Copy(cmd, 0, inBuf, 32);
            // A failed IOCTL yields null, which ReadAta reports as the drive returning no SMART
            // data; the Win32 error code is not kept.
            if (!DeviceIoControl(h, IoctlSmartRcvDriveData, inBuf, 32, outBuf, 528, out uint _, 0)) return null;
            var result = new byte[528];
            Marshal.Copy(outBuf, result, 0, result.Length);
            // Bỏ 16 byte đầu của SENDCMDOUTPARAMS, còn lại là trang SMART 512 byte.
            return result[16..];
        }
        finally
        {
            Marshal.FreeHGlobal(inBuf);
            Marshal.FreeHGlobal(outBuf);
        }
    }

    private static DiskSmart ReadNvme(int n)
    {
        using SafeFileHandle h = CreateFile($@"\\.\PhysicalDrive{n}", GenericRead, 3, 0, 3, 0, 0);
        if (h.IsInvalid) return Fail(n, "Không mở được ổ. Cần quyền Admin.");

        nint query = Marshal.AllocHGlobal(48);
        nint output = Marshal.AllocHGlobal(560);
        try
        {
            // STORAGE_PROPERTY_QUERY kèm yêu cầu NVMe: log page 02h, 512 byte dữ liệu tại offset 40.
            byte[] q = new byte[48];
            // Bytes 0..7 hold the property id and query type, and the protocol-specific block
            // starts at byte 8. Its data offset of 40 therefore places the 512-byte log at 8 + 40
            // = 48 in the output, which is why buf[48..560] is parsed and why the output buffer is
            // 48 + 512 = 560 bytes.
            WriteU32(q, 0, 49);
            WriteU32(q, 4, 0);
            WriteU32(q, 8, 3);
            WriteU32(q, 12, 2);
            WriteU32(q, 16, 2);
            WriteU32(q, 20, 0);
            WriteU32(q, 24, 40);
            WriteU32(q, 28, 512);
            Marshal.Copy(q, 0, query, 48);
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, query, 48, output, 560, out uint _, 0))
            {
                // The error code is read first, before the fallback calls can overwrite the
                // thread's last Win32 error. The Intel RST tunnel is tried before the Windows
                // Storage counters, and the message embeds RstTrace as the RST attempt left it, or
                // "không chạy" when it is empty.
                int err = Marshal.GetLastWin32Error();
                DiskSmart? result = ReadIntelRstNvme(n) ?? ReadNvmeReliability(n);
                return result ?? Fail(n, $"Ổ NVMe không trả Health Log (mã lỗi Windows {err}). Intel RST: {(RstTrace.Count > 0 ? string.Join("; ", RstTrace) : "không chạy")}. Windows Storage cũng không có số liệu.");
            }
            var buf = new byte[560];
            Marshal.Copy(output, buf, 0, 560);
            return ParseNvme(n, buf[48..560], "NVMe Health Log");
        }
        finally
        {
            Marshal.FreeHGlobal(query);
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// Returns a WMI property as a long, or null when it is missing, null or not convertible; only
    /// the listed lookup and conversion exceptions are swallowed.
    /// </summary>
    private static long? Prop(ManagementBaseObject o, string name)
    {
        try
        {
            object? v = o[name];
            return v != null ? Convert.ToInt64(v) : null;
        }
        catch (Exception ex) when (ex is ManagementException or FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Số liệu Windows tự đọc từ ổ (MSFT_StorageReliabilityCounter) khi driver chặn Health Log.
    /// Ít hơn Health Log: không có số TB đã ghi/đọc. Null khi Windows không có số liệu nào.
    /// </summary>
    private static DiskSmart? ReadNvmeReliability(int diskNumber)
    {
        // The first counter object with at least one non-null field wins, objects with all six
        // fields null are skipped, and each object is disposed after its pass. The listed WMI, COM
        // and access exceptions end in null, like an empty result.
        try
        {
            // DeviceId của bộ đếm trùng số ổ (MSFT_Disk.Number / MSFT_PhysicalDisk.DeviceId)
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                $"SELECT * FROM MSFT_StorageReliabilityCounter WHERE DeviceId = '{diskNumber}'");
            foreach (ManagementBaseObject o in searcher.Get())
            using (o)
            {
                long? temp = Prop(o, "Temperature"), wear = Prop(o, "Wear"), hours = Prop(o, "PowerOnHours"),
                      cycles = Prop(o, "StartStopCycleCount"), readErr = Prop(o, "ReadErrorsUncorrected"), writeErr = Prop(o, "WriteErrorsUncorrected");
                if (temp is null && wear is null && hours is null && cycles is null && readErr is null && writeErr is null) continue;
                // Nhiệt độ 0 nghĩa là ổ không báo
                double? tempC = temp > 0 ? temp : null;
                // The lifted comparison temp > 0 is false for null, so both a missing and a 0
                // temperature become null.
                var attrs = new List<SmartAttr>();
                // Id 0 is used because these counters carry no SMART id; temperature ≥ 70 °C and
                // wear ≥ 90% set only the attribute's own Warn flag.
                if (tempC != null) attrs.Add(new SmartAttr(0, "Nhiệt độ", $"{tempC:0} °C", tempC >= 70));
                if (wear != null) attrs.Add(new SmartAttr(0, "Mức hao mòn", $"{wear}%", wear >= 90));
                if (hours != null) attrs.Add(new SmartAttr(0, "Giờ đã chạy", $"{hours:N0} giờ", false));
                if (cycles != null) attrs.Add(new SmartAttr(0, "Số lần bật nguồn", cycles.Value.ToString("N0"), false));
                if (readErr != null) attrs.Add(new SmartAttr(0, "Lỗi đọc không sửa được", readErr.Value.ToString("N0"), readErr > 0));
                if (writeErr != null) attrs.Add(new SmartAttr(0, "Lỗi ghi không sửa được", writeErr.Value.ToString("N0"), writeErr > 0));
                // Health is 100 − wear clamped to 0..100, so wear 12 gives 88. The record Warning
                // reflects only uncorrected read/write errors, and WrittenTb/ReadTb stay unset.
                return new DiskSmart
                {
                    Number = diskNumber, Source = "Windows Storage (MSFT_StorageReliabilityCounter)",
                    HealthPercent = wear is null ? null : (int)Math.Clamp(100 - wear.Value, 0, 100),
                    TempC = tempC, PowerOnHours = hours, PowerCycles = cycles,
                    Warning = readErr > 0 || writeErr > 0,
                    Attrs = attrs,
                };
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Shared static log of the most recent Intel RST attempt: cleared and appended by
    /// ReadIntelRstNvme, appended by IntelNvm, and read by ReadNvme's error message.
    /// </summary>
    private static readonly List<string> RstTrace = new();

    /// <summary>Đọc Health Log page 02h qua NVMe tunnel của driver RAID Intel.</summary>
    private static DiskSmart? ReadIntelRstNvme(int n)
    {
        RstTrace.Clear();
        // sa receives a SCSI_ADDRESS: a 4-byte length, then port, path, target and lun in bytes
        // 4..7, so fewer than 8 returned bytes counts as failure. The drive handle closes at the
        // end of this block, before the Scsi port device is opened.
        byte[] sa = new byte[8];
        using (SafeFileHandle h = CreateFile($@"\\.\PhysicalDrive{n}", GenericRead | GenericWrite, 3, 0, 3, 0, 0))
        {
            if (h.IsInvalid)
            {
                RstTrace.Add($"mở PhysicalDrive lỗi {Marshal.GetLastWin32Error()}");
                return null;
            }
            if (!DeviceIoControl(h, IoctlScsiGetAddress, null, 0, sa, sa.Length, out int bw, 0) || bw < 8)
            {
                RstTrace.Add($"GET_ADDRESS lỗi {Marshal.GetLastWin32Error()}");
                return null;
            }
        }
        byte port = sa[4], path = sa[5], target = sa[6], lun = sa[7];
        RstTrace.Add($"SCSI port {port} path {path} target {target} lun {lun}");
        // Get Log Page 02h, nsid toàn cục, cdw10 = LID | (số dword - 1) << 16
        byte[]? log = IntelNvm(port, path, target, lun, 0x02, 0xFFFFFFFF, 0x7F0002, 512);
        // If the first read fails, one command with opcode 06h is sent and its result discarded,
        // then the log read is retried once; a second failure returns null.
        if (log is null) { IntelNvm(port, path, target, lun, 0x06, 0, 1, 4096); log = IntelNvm(port, path, target, lun, 0x02, 0xFFFFFFFF, 0x7F0002, 512); }
        if (log is null) return null;
        // A log that IntelNvm accepted as non-zero can still be rejected here by the temperature
        // range check.
        if (!PlausibleNvmeLog(log)) { RstTrace.Add("log trả về không hợp lệ"); return null; }
        return ParseNvme(n, log, "Intel RST NVMe (IOCTL_SCSI_MINIPORT)");
    }

    /// <summary>
    /// Builds one SRB_IO_CONTROL request with the "IntelNvm" signature in a 4260-byte buffer used
    /// as both input and output: a 28-byte header plus 4232 bytes of payload.
    /// </summary>
    private static byte[]? IntelNvm(byte port, byte path, byte target, byte lun, byte opcode, uint nsid, uint cdw10, int dataLen)
    {
        using SafeFileHandle h = CreateFile($@"\\.\Scsi{port}:", GenericRead | GenericWrite, 3, 0, 3, 0, 0);
        if (h.IsInvalid) { RstTrace.Add($"mở Scsi{port}: lỗi {Marshal.GetLastWin32Error()}"); return null; }

        var buf = new byte[4260];
        WriteU32(buf, 0, 28);                  // SRB_IO_CONTROL.HeaderLength
        Encoding.ASCII.GetBytes("IntelNvm").CopyTo(buf, 4);  // SRB_IO_CONTROL.Signature
        WriteU32(buf, 12, 10);                 // Timeout
        WriteU32(buf, 16, unchecked((int)IntelNvmControlCode)); // SRB_IO_CONTROL.ControlCode
        WriteU32(buf, 24, 4232);               // Length phần sau header
        buf[28] = 1;
        buf[29] = path; buf[30] = target; buf[31] = lun;
        buf[32] = opcode;                      // mã lệnh NVMe
        WriteU32(buf, 36, (int)nsid);          // NamespaceId
        WriteU32(buf, 72, (int)cdw10);         // CDW10
        // Offsets 116 and 120 give the data area's start (164) and size (4096). Since 164 + 4096 =
        // 4260, the data area runs to the buffer's end, and dataLen cannot exceed 4096 without the
        // copy below throwing.
        WriteU32(buf, 116, 164);
        WriteU32(buf, 120, 4096);
        if (!DeviceIoControl(h, IoctlScsiMiniport, buf, buf.Length, buf, buf.Length, out int bw, 0))
        { RstTrace.Add($"miniport lỗi {Marshal.GetLastWin32Error()} (opcode {opcode:X2})"); return null; }

        // The ReturnCode at offset 20 must be 0 or 1; anything else is logged in hex and treated
        // as failure.
        uint srbCtrl = BitConverter.ToUInt32(buf, 20);
        if (srbCtrl != 0 && srbCtrl != 1) { RstTrace.Add($"SRB status {srbCtrl:X8} (opcode {opcode:X2})"); return null; }
        uint cpl = BitConverter.ToUInt32(buf, 108);
        // The completion dword sits at offset 108. Shift binds tighter than &, so bits 17..27 are
        // tested; cpl 0x00020000 gives status 1 and fails.
        if ((cpl >> 17 & 0x7FF) != 0) { RstTrace.Add($"NVMe status {(cpl >> 17 & 0x7FF):X} (opcode {opcode:X2})"); return null; }
        var data = new byte[dataLen];
        Buffer.BlockCopy(buf, 164, data, 0, dataLen);
        // An all-zero reply is treated as no data and returns null.
        return data.Any(b => b != 0) ? data : null;
    }

    /// <summary>Nhiệt độ bằng 0 hoặc trong 233..400 K, và log không toàn số 0.</summary>
    private static bool PlausibleNvmeLog(byte[] log)
    {
        // Temperature in Kelvin comes from bytes 1–2, little-endian; 233..400 K is about −40 °C to
        // 127 °C, and 0 passes as "not reported".
        int tk = log[1] | (log[2] << 8);
        return (tk == 0 || (tk >= 233 && tk <= 400)) && log.Any(b => b != 0);
    }

    /// <summary>
    /// Reads the NVMe Health Information layout: critical warning at byte 0, composite temperature
    /// in Kelvin at 1–2, available spare at 3, spare threshold at 4, percentage used at 5, and the
    /// counters from offset 32, each taken as its low 8 bytes.
    /// </summary>
    internal static DiskSmart ParseNvme(int n, byte[] log, string source)
    {
        int crit = log[0];
        int tk = log[1] | log[2] << 8;   // Kelvin
        // tk 310 gives 36.85, shown as "37 °C"; tk 0 means no reading.
        double? temp = tk > 0 ? tk - 273.15 : null;
        int used = log[5];
        long mediaErr = U64(log, 160), unsafeShut = U64(log, 144);
        long written = U64(log, 48), read = U64(log, 32);
        long cycles = U64(log, 112), hours = U64(log, 128);
        var attrs = new List<SmartAttr>
        {
            new SmartAttr(0, "Cảnh báo nghiêm trọng", crit == 0 ? "Không có" : $"Mã {crit:X2}", crit != 0),
            new SmartAttr(0, "Nhiệt độ", temp is null ? "—" : $"{temp:0} °C", temp >= 70),
            new SmartAttr(0, "Mức hao mòn", $"{used}%", used >= 90),
            new SmartAttr(0, "Dự phòng còn lại", $"{log[3]}%", log[3] <= log[4]),
            new SmartAttr(0, "Lỗi phương tiện", mediaErr.ToString("N0"), mediaErr > 0),
            new SmartAttr(0, "Tắt máy đột ngột", unsafeShut.ToString("N0"), false),
        };
        // Health is 100 − percentage used clamped to 0..100, so a used byte above 100 gives 0.
        // Data units count 512,000 bytes each, so 1,000,000 units ≈ 0.47 TB. The spare attribute
        // warns when the remaining spare is at or below the threshold, but the record Warning
        // follows only critical warnings and media errors.
        return new DiskSmart
        {
            Number = n, Source = source,
            HealthPercent = Math.Clamp(100 - used, 0, 100),
            TempC = temp, PowerOnHours = hours, PowerCycles = cycles,
            WrittenTb = written * 512000.0 / Tib, ReadTb = read * 512000.0 / Tib,
            Warning = crit != 0 || mediaErr > 0,
            Attrs = attrs,
        };
    }

    private static long U64(byte[] b, int off) => BitConverter.ToInt64(b, off);
    /// <summary>
    /// Both helpers go through BitConverter, so bytes follow the machine's byte order; callers cast
    /// unsigned values with unchecked, which keeps the bit pattern.
    /// </summary>
    private static void WriteU32(byte[] b, int off, int v) { BitConverter.GetBytes(v).CopyTo(b, off); }

    /// <summary>
    /// Error records set only Number and Error, leaving every reading null.
    /// </summary>
    private static DiskSmart Fail(int n, string msg) => new() { Number = n, Error = msg };

    /// <summary>
    /// Error and reallocation counters warn on any nonzero raw value. The wear ids warn only on a
    /// normalized value of 1..10, so 0 is excluded along with all other ids.
    /// </summary>
    internal static bool IsWarnAta(int id, int value, long raw) => id switch
    {
        5 or 187 or 196 or 197 or 198 or 199 => raw > 0,
        // 173/231/233 tùy hãng: không cảnh báo bằng số thô
        173 or 231 or 233 => value <= 10 && value >= 1,
        _ => false,
    };

    /// <summary>
    /// Temperatures show the low raw byte, so raw 0x1E reads "30 °C"; 241/242 convert sectors to TB
    /// with up to two decimals.
    /// </summary>
    internal static string FormatAta(int id, long raw) => id switch
    {
        190 or 194 => $"{raw & 0xFF} °C",
        9 => $"{raw:N0} giờ",
        241 or 242 => $"{raw * 512.0 / Tib:0.##} TB",
        _ => raw.ToString("N0"),
    };

    /// <summary>
    /// Unknown ids fall back to the id in hex, so 202 becomes "Thuộc tính CA".
    /// </summary>
    private static string AttrName(int id) => id switch
    {
        1 => "Tỷ lệ lỗi đọc", 3 => "Thời gian quay đĩa", 4 => "Số lần bật/tắt", 5 => "Sector bị thay thế",
        9 => "Giờ đã chạy", 10 => "Quay lại thất bại", 12 => "Số lần bật nguồn", 170 => "Dung lượng dự phòng",
        171 => "Lỗi ghi chương trình", 172 => "Lỗi xóa khối", 173 => "Cân bằng mòn", 174 => "Mất nguồn đột ngột",
        177 => "Chênh lệch mòn", 187 => "Lỗi không sửa được", 188 => "Quá thời gian lệnh", 190 => "Nhiệt độ luồng khí",
        194 => "Nhiệt độ", 195 => "Lỗi ECC đã sửa", 196 => "Sự kiện thay thế sector", 197 => "Sector chờ thay thế",
        198 => "Sector không sửa được", 199 => "Lỗi CRC đường truyền", 231 => "Tuổi thọ SSD còn lại",
        233 => "Chỉ số hao mòn", 241 => "Tổng dữ liệu đã ghi", 242 => "Tổng dữ liệu đã đọc",
        _ => $"Thuộc tính {id:X2}",
    };
}
