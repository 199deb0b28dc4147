using System.Linq;
using System.Runtime.InteropServices;

namespace CydaLio.Core;

/// <summary>Một thanh RAM.</summary>
public sealed record MemoryModule(string Slot, double SizeGb, string Type, int SpeedMts,
    string Manufacturer, string PartNumber, string Bank = "", string FormFactor = "",
    string Serial = "", int Rank = 0, int VoltageMv = 0, int MaxSpeedMts = 0,
    int DataWidth = 0);

/// <summary>
/// Thông tin RAM đọc SMBIOS/DMI (bảng Type 16 là số khe thật, Type 17 là từng thanh): bao nhiêu
/// khe, dung lượng tối đa bo mạch cho phép, chạy mấy MHz, DDR mấy. Không đọc được thì thuộc tính
/// trả 0/rỗng.
/// </summary>
public sealed class MemoryModules
{
    /// <summary>Số khe RAM bo mạch có (Type 16, NumDevices); không đọc được thì đếm số bảng
    /// Type 17.</summary>
    public int TotalSlots { get; private set; }

    /// <summary>Dung lượng tối đa bo mạch hỗ trợ (tổng MaximumCapacity các mảng bộ nhớ, GB); 0 nếu
    /// không đọc được.</summary>
    public double MaxCapacityGb { get; private set; }

    public List<MemoryModule> Installed { get; } = [];

    /// <summary>
    /// True when either a slot count or at least one module was read.
    /// </summary>
    public bool Available => TotalSlots > 0 || Installed.Count > 0;

    /// <summary>Hãng RAM (khác nhau giữa các thanh thì nối bằng " + "); rỗng nếu không đọc được.</summary>
    public string Manufacturers => string.Join(" + ",
        Installed.Select(m => m.Manufacturer).Where(m => m.Length > 0).Distinct());

    public string Type => Installed.Select(m => m.Type).FirstOrDefault(t => t.Length > 0) ?? "";

    /// <summary>Tốc độ nhỏ nhất đang chạy giữa các thanh (RAM không đồng đều thì lấy mức chậm
    /// nhất); 0 nếu không đọc được.</summary>
    public int SpeedMts => Installed.Where(m => m.SpeedMts > 0)
        .Select(m => m.SpeedMts).DefaultIfEmpty(0).Min();

    /// <summary>
    /// A read failure is logged and left with whatever was already filled in, so the constructor
    /// never throws.
    /// </summary>
    public MemoryModules()
    {
        try
        {
            Read();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc thông tin RAM (SMBIOS)");
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId,
        nint buffer, uint size);

    private void Read()
    {
        const uint rsmb = 0x52534D42;          // 'RSMB'
        // The first call, made with a null buffer, only returns the size that is needed.
        uint size = GetSystemFirmwareTable(rsmb, 0, 0, 0);
        if (size == 0) return;
        var raw = new byte[size];
        var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            if (GetSystemFirmwareTable(rsmb, 0, handle.AddrOfPinnedObject(), size) == 0) return;
        }
        finally { handle.Free(); }

        // Raw SMBIOS data has an 8-byte header; the Length field at offset 4 gives the table size,
        // and the structures begin at offset 8. The end is clamped to the buffer so that a Length
        // larger than the buffer cannot make reads go past the array.
        int tableLength = BitConverter.ToInt32(raw, 4);   // RawSMBIOSData: Used20CallingMethod, MajorVersion, Minor, DmiRevision, Length
        int pos = 8;
        int end = Math.Min(raw.Length, 8 + tableLength);
        int type17 = 0;
        int maxDevices = 0;

        while (pos + 4 <= end)
        {
            byte type = raw[pos];
            byte len = raw[pos + 1];
            // Độ dài < 4 (hoặc quá bảng) là dữ liệu rác (bản SMBIOS dị dạng) — dừng.
            if (len < 4 || pos + len > end) break;
            // The string set must be walked even for types that are skipped, because the next
            // structure starts only after it; pos advances to next at the bottom.
            var strings = ReadStrings(raw, pos + len, end, out int next);

            if (type == 16 && len >= 15)                                  // mảng bộ nhớ (khe thật)
            {
                maxDevices += BitConverter.ToUInt16(raw, pos + 13);       // NumberOfMemoryDevices
                uint maxKb = BitConverter.ToUInt32(raw, pos + 7);         // MaximumCapacity (KB)
                // 0x80000000 in MaximumCapacity means the real value is in
                // ExtendedMaximumCapacity, in bytes. Otherwise the value is in KB; for example,
                // 33554432 KB / 1048576 = 32 GB.
                double gb = maxKb == 0x80000000u && len >= 23
                    ? BitConverter.ToUInt64(raw, pos + 15) / 1073741824d  // ExtendedMaximumCapacity (byte)
                    : maxKb / 1048576d;
                MaxCapacityGb += gb;
            }
            else if (type == 17 && len >= 21)                             // từng thanh
            {
                type17++;
                double moduleGb = SizeGb(raw, pos, len);
                // Type 17 entries with no usable size (empty slots or an unknown size) are counted
                // in type17 but are not added to Installed.
                if (moduleGb > 0)
                {
                    // ConfiguredMemorySpeed có thể là 0 — khi đó lấy Speed.
                    int speed = len >= 23 ? BitConverter.ToUInt16(raw, pos + 21) : 0;
                    int configured = len >= 34 ? BitConverter.ToUInt16(raw, pos + 32) : 0;
                    // Configured speed takes priority over rated speed. If neither is usable, the
                    // speed is reported as 0.
                    int mts = configured is > 0 and < 0xFFFF ? configured
                        : speed is > 0 and < 0xFFFF ? speed
                        : 0;
                    string part = len >= 27 ? Str(strings, raw[pos + 26]) : "";
                    string maker = len >= 24 ? Str(strings, raw[pos + 23]) : "";
                    int dataWidth = BitConverter.ToUInt16(raw, pos + 10);         // bit; 0 hoặc 65535 là không rõ
                    int voltage = len >= 40 ? BitConverter.ToUInt16(raw, pos + 38) : 0;
                    Installed.Add(new MemoryModule(
                        Str(strings, raw[pos + 16]),
                        moduleGb,
                        TypeName(raw[pos + 18]),
                        mts,
                        MakerName(maker, part),
                        part,
                        Str(strings, raw[pos + 17]),
                        FormFactorName(raw[pos + 14]),
                        len >= 25 ? Str(strings, raw[pos + 24]) : "",
                        len >= 28 ? raw[pos + 27] & 0x0F : 0,
                        // SMBIOS: 0/0xFFFF là "không rõ" — ghi 0.
                        voltage is > 0 and < 0xFFFF ? voltage : 0,        // Configured Voltage (mV)
                        speed is > 0 and < 0xFFFF ? speed : 0,
                        dataWidth is > 0 and < 0xFFFF ? dataWidth : 0));
                }
            }
            else if (type == 127) break;                                  // End-of-Table

            pos = next;
        }
        // The slot count from Type 16 is trusted only if it is at least the number of modules
        // found. For example, with maxDevices 2 and 4 modules, the Type 17 count of 4 is used
        // instead.
        TotalSlots = maxDevices > 0 && maxDevices >= Installed.Count ? maxDevices : type17;
    }

    // Type 17, form factor (SMBIOS 7.18.1).
    private static string FormFactorName(byte f) => f switch
    {
        0x0D => "SODIMM",          // 9 = DIMM, 13 = SODIMM
        0x09 => "DIMM",
        0x0B or 0x05 => "Hàn trên bo (onboard)",
        0x08 => "Thẻ riêng của hãng",
        0x0C => "RIMM",
        0x0F => "FB-DIMM",
        0x10 => "Die",
        _ => ""
    };

    /// <summary>Dung lượng thanh RAM theo GB: 0/0xFFFF là không rõ, 0x7FFF → Extended Size (MB),
    /// bit 0x8000 = đơn vị KB, còn lại là MB.</summary>
    private static double SizeGb(byte[] raw, int pos, byte len)
    {
        ushort size = BitConverter.ToUInt16(raw, pos + 12);
        if (size == 0 || size == 0xFFFF) return 0;
        // 0x7FFF means the size is in Extended Size, in MB; for example, 65536 MB / 1024 = 64 GB.
        // When the structure is too short to hold that field, 0x7FFF is read as a plain MB value
        // instead.
        if (size == 0x7FFF && len >= 32) return BitConverter.ToUInt32(raw, pos + 28) / 1024d; // MB → GB
        // If bit 0x8000 is set, the lower 15 bits are in KB: 0x8200 gives 512 KB, which is about
        // 0.00049 GB. Otherwise the value is in MB: 8192 gives 8 GB.
        return (size & 0x8000) != 0 ? (size & 0x7FFF) / 1048576d : size / 1024d;              // KB|MB → GB
    }

    /// <summary>Cụm chuỗi kết thúc bằng khối rỗng; next = vị trí đầu cấu trúc kế tiếp.</summary>
    private static List<string> ReadStrings(byte[] raw, int start, int end, out int next)
    {
        var list = new List<string>();
        int p = start;
        // Two zero bytes right after the formatted area mean the structure has no strings at all.
        if (p + 1 < end && raw[p] == 0 && raw[p + 1] == 0) { next = p + 2; return list; }
        while (p < end)
        {
            int strStart = p;
            while (p < end && raw[p] != 0) p++;
            list.Add(System.Text.Encoding.ASCII.GetString(raw, strStart, p - strStart).Trim());
            p++;                                      // qua số 0 cuối chuỗi
            // A zero byte right after a string's terminator marks the end of the set. If end is
            // reached first, next may point past end, and the outer loop condition stops the walk.
            if (p < end && raw[p] == 0) { p++; break; } // khối rỗng → hết cụm
        }
        next = p;
        return list;
    }

    /// <summary>
    /// String indexes are 1-based, and 0 means no string, so out-of-range indexes give an empty
    /// string.
    /// </summary>
    private static string Str(List<string> strings, byte index)
        => index > 0 && index <= strings.Count ? strings[index - 1] : "";

    private static string TypeName(byte t) => t switch
    {
        0x12 => "DDR", 0x13 => "DDR2", 0x18 => "DDR3", 0x1A => "DDR4", 0x22 => "DDR5",
        0x1B => "LPDDR", 0x1C => "LPDDR2", 0x1D => "LPDDR3", 0x1E => "LPDDR4", 0x23 => "LPDDR5",
        _ => ""
    };

    /// <summary>
    /// Tên hãng RAM: chuỗi chữ thì lấy thẳng; chuỗi mã hex thì tra mã JEDEC; không ra thì đoán từ
    /// tem trên thanh (Part Number).
    /// </summary>
    private static string MakerName(string maker, string part)
    {
        string bm = maker.Trim().ToUpperInvariant();
        string hex = new string((bm.Where(Uri.IsHexDigit)).ToArray());
        var jep = new (string Code, string Name)[]
        {
            ("CE", "Samsung"), ("AD", "SK Hynix"), ("2C", "Micron"), ("9B", "Crucial"),
            ("98", "Kingston"), ("CB", "ADATA"), ("7A", "Apacer"), ("EF", "Team Group"),
            ("CD", "G.Skill"), ("9E", "Corsair"), ("F1", "Ramaxel"), ("1C", "Patriot"),
            ("4F", "Transcend"), ("C1", "Infineon"), ("51", "Qimonda"), ("8A", "Elpida"),
            ("FE", "Elpida"), ("29", "Nanya"), ("0B", "Nanya"), ("3D", "PNY"), ("94", "Smart Modular"),
        };
        // Text names win over code lookups. Values made only of hex digits and spaces, or
        // placeholder text containing UNKNOWN or starting with MANUFACTURER, fall through to the
        // code and part-number lookups.
        if (bm.Length > 0 && !bm.All(c => Uri.IsHexDigit(c) || c == ' ') && !bm.Contains("UNKNOWN")
                              && !bm.StartsWith("MANUFACTURER"))
        {
            if (bm.Contains("SAMSUNG")) return "Samsung";
            if (bm.Contains("HYNIX")) return "SK Hynix";
            if (bm.Contains("MICRON")) return "Micron";
            if (bm.Contains("KINGSTON")) return "Kingston";
            return maker.Trim();
        }
        // The table is searched in order, and within each code only at even offsets, so the first
        // table entry found anywhere in the byte pairs wins. Pairs equal to 80 or 00 never match.
        if (hex.Length >= 2)
            foreach (var (code, name) in jep)
                for (int i = 0; i + 1 < hex.Length; i += 2)
                    if (hex.Substring(i, 2) == code && hex.Substring(i, 2) is not ("80" or "00"))
                        return name;

        // Đoán từ tem: model số của từng hãng RAM.
        string pn = part.Trim().ToUpperInvariant();
        // Part-number prefixes are checked in order, so for overlapping prefixes the earlier rule
        // wins.
        if (pn.StartsWith("M3") || pn.StartsWith("M4") || pn.StartsWith("K4")) return "Samsung";
        if (pn.StartsWith("HMA") || pn.StartsWith("HMT") || pn.StartsWith("HMC") || pn.StartsWith("H9")) return "SK Hynix";
        if (pn.StartsWith("MT")) return "Micron";
        if (pn.StartsWith("CT")) return "Crucial";
        if (pn.StartsWith("KVR") || pn.StartsWith("KF") || pn.StartsWith("KHX") || pn.StartsWith("9905")) return "Kingston";
        if (pn.StartsWith("F4-") || pn.StartsWith("F5-")) return "G.Skill";
        if (pn.StartsWith("CM")) return "Corsair";
        if (pn.StartsWith("AD4") || pn.StartsWith("AX4") || pn.StartsWith("AD5")) return "ADATA";
        if (pn.StartsWith("TF") || pn.StartsWith("TED")) return "Team Group";
        return "";
    }
}
