/*
 * Builds the hardware report shown to the user: a list of titled sections, each holding key/value
 * rows read from WMI queries, registry keys, kernel32 and TPM base services calls, EDID bytes and
 * helper readers. Build runs one filler per section in a fixed order, so each filler only has to
 * append rows. A failing filler is logged and turned into an error row, so one section cannot stop
 * the rest. Every row goes through Rows, which drops blank values and indents sub-rows by two
 * spaces. ToText turns the finished list into an aligned plain-text dump for sharing.
 */
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CydaLio.Core;

/// <summary>
/// Chi tiết phần cứng ở mức thợ máy: RAM từng thanh, CPU (cache, tập lệnh, ảo hóa),
/// card đồ họa, màn hình, mạng, âm thanh, mainboard/BIOS, pin chi tiết.
/// Dữ liệu lấy thẳng từ Registry + WMI + Win32.
/// </summary>
public static class HardwareDetails
{
    /// <summary>
    /// Section order here is the display order. The title strings matter beyond display: ToText
    /// renames "GPU", and SystemInfo and Board find their summary sections in info by exact title.
    /// </summary>
    public static List<MachineSection> Build(MachineInfo info)
    {
        // Filled by the local Add helper below, which closes over it, so Build only returns it
        // after every section has run.
        List<MachineSection> list = [];
        // Runs one filler against a fresh Rows, so a filler that throws partway keeps the rows it
        // already added and gains an error row after them.
        void Add(string title, string icon, Action<Rows> fill)
        {
            Rows r = [];
            // Any exception is caught here, so every section is always added even if its data
            // source fails.
            try { fill(r); } catch (Exception ex) { CrashLog.Write(ex, "Chi tiết phần cứng: " + title); r.Add("Lỗi", "Không đọc được phần này (đã ghi crash.log)"); }
            // An empty section still gets a single placeholder row, so every section has at least
            // one row.
            if (r.Count == 0) r.Add("Thông tin", "Không tìm thấy");
            list.Add(new(title, icon, r));
        }

        Add("Hệ thống", "Laptop24", r => SystemInfo(r, info));
        Add("Bo mạch & BIOS", "DeveloperBoard24", r => Board(r, info));
        Add("CPU", "Gauge24", Cpu);
        Add("RAM", "Ram20", Ram);
        Add("GPU", "VideoClip24", Gpu);
        Add("Màn hình", "Desktop24", Displays_);
        Add("Ổ cứng", "Storage24", Disks);
        Add("Mạng", "Wifi124", Network);
        Add("Âm thanh", "Speaker224", Audio);
        Add("Camera", "Camera24", Camera);
        Add("Thiết bị nhập", "Keyboard24", Input);
        Add("Cổng kết nối", "UsbPlug24", Ports);
        Add("Bảo mật", "Shield24", Security);
        Add("Pin", "Battery624", Battery);
        return list;
    }

    /// <summary>Xuất toàn bộ ra file văn bản để gửi cho người khác xem.</summary>
    public static string ToText(MachineInfo info, List<MachineSection> sections)
    {
        // The header carries the app version and local time, then a 70-character rule and the
        // machine title from info.
        StringBuilder sb = new();
        sb.AppendLine($"CydaLio {CrashLog.AppVersion} · Chi tiết phần cứng · {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine(new string('=', 70));
        sb.AppendLine(info.Title);
        foreach (MachineSection s in sections)
        {
            sb.AppendLine();
            // Only the "GPU" title is swapped for a longer label in the text output; every other
            // title is printed as it stands.
            sb.AppendLine($"[{(s.Title == "GPU" ? "Card đồ họa" : s.Title)}]");
            // Pads keys to the longest key in this section only, so values line up within a
            // section. Sub-row keys carry their two-space indent, so it counts toward the width.
            // For keys "Card" and "  Hãng chip", w is 11 and "Card" is padded with seven spaces.
            int w = s.Rows.Count == 0 ? 0 : s.Rows.Max(r => r.Key.Length);
            foreach ((string k, string v) in s.Rows) sb.AppendLine($"  {k.PadRight(w)} : {v}");
        }
        return sb.ToString();
    }

    // ── Hệ thống ────────────────────────────────────────
    private static void SystemInfo(Rows r, MachineInfo info)
    {
        // Lấy lại các dòng đã có ở mục cùng tên của phần tổng quan
        MachineSection? home = info.Sections.FirstOrDefault(s => s.Title == "Hệ thống");
        // Rows copied from the overview section come first. Because Rows.Add drops blanks, copying
        // goes through the same filter again.
        if (home != null) foreach ((string k, string v) in home.Rows) r.Add(k, v);

        // Each WMI result is a single property bag; later reads go through Wmi.Str, Wmi.Num and
        // Wmi.Bool, so a missing object is handled there.
        Dictionary<string, object?>? cs = Wmi.First("SELECT SystemSKUNumber, PartOfDomain, Domain, Workgroup, HypervisorPresent, TotalPhysicalMemory FROM Win32_ComputerSystem");
        Dictionary<string, object?>? prod = Wmi.First("SELECT UUID FROM Win32_ComputerSystemProduct");
        Dictionary<string, object?>? enc = Wmi.First("SELECT ChassisTypes, SMBIOSAssetTag FROM Win32_SystemEnclosure");

        // Only the first chassis code is shown even when the enclosure lists several.
        if (enc != null && enc.TryGetValue("ChassisTypes", out object? ct) && ct is ushort[] codes && codes.Length > 0)
            r.Add("Loại máy", ChassisName(codes[0]));

        r.Add("SKU", Wmi.Str(cs, "SystemSKUNumber"));
        string uuid = Wmi.Str(prod, "UUID");
        // Skips UUIDs made up only of dashes, zeros and 'F' characters, so a placeholder UUID of
        // that form never becomes a row.
        if (uuid.Length > 0 && !uuid.All(c => c is '-' or '0' or 'F')) r.Add("UUID", uuid);

        string tag = Wmi.Str(enc, "SMBIOSAssetTag");
        // Asset tags equal to "No Asset Tag" or containing "Default" are treated as filler text
        // and skipped, ignoring case.
        if (tag.Length > 0 && !tag.Equals("No Asset Tag", StringComparison.OrdinalIgnoreCase)
            && !tag.Contains("Default", StringComparison.OrdinalIgnoreCase)) r.Add("Asset tag", tag);

        // The key may be missing; the null-conditional reads then give null and Rows.Add drops
        // those rows.
        using (RegistryKey? cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            r.Add("Phiên bản Windows", cv?.GetValue("EditionID") as string);
            r.Add("Chủ sở hữu đăng ký", cv?.GetValue("RegisteredOwner") as string);
        }
        r.Add("Người dùng hiện tại", Environment.UserName);
        // The key label and the value follow the same PartOfDomain test: true shows the domain
        // name, while false or an unknown value shows the workgroup.
        r.Add(Wmi.Bool(cs, "PartOfDomain") == true ? "Domain" : "Workgroup",
              Wmi.Bool(cs, "PartOfDomain") == true ? Wmi.Str(cs, "Domain") : Wmi.Str(cs, "Workgroup"));

        // Uptime is taken from the 64-bit tick count, the milliseconds since boot, so it does not
        // wrap the way the 32-bit count does.
        TimeSpan up = TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Boot time is derived by subtracting uptime from the current local time rather than read
        // from the system.
        r.Add("Khởi động lúc", (DateTime.Now - up).ToString("HH:mm dd/MM/yyyy"));
        // Days appear only once uptime reaches one day. For 1 day 3 hours 20 minutes this gives "1
        // ngày 3 giờ 20 phút"; for 5 hours 7 minutes it gives "5 giờ 7 phút".
        r.Add("Đã chạy", up.TotalDays >= 1
            ? $"{(int)up.TotalDays} ngày {up.Hours} giờ {up.Minutes} phút" : $"{up.Hours} giờ {up.Minutes} phút");
        r.Add("Múi giờ", TimeZoneInfo.Local.DisplayName);
        r.Add("Ngôn ngữ Windows", CultureInfo.InstalledUICulture.DisplayName);
        r.Add("Định dạng vùng", CultureInfo.CurrentCulture.DisplayName);
    }

    /// <summary>
    /// Maps SMBIOS chassis type codes to labels. Any code not listed falls through to "Loại"
    /// followed by the raw number, so new codes still show.
    /// </summary>
    private static string ChassisName(ushort t) => t switch
    {
        3 => "Máy bàn", 4 => "Máy bàn mỏng", 5 => "Máy bàn (pizza box)", 6 => "Máy bàn (mini tower)",
        7 => "Máy bàn (tower)", 8 => "Máy xách tay", 9 => "Laptop", 10 => "Laptop (notebook)",
        11 => "Thiết bị cầm tay", 12 => "Dock", 13 => "Máy tính All-in-One", 14 => "Laptop mỏng nhẹ (sub-notebook)",
        15 => "Máy bàn nhỏ gọn", 16 => "Máy bàn (lunch box)", 17 => "Máy chủ", 23 => "Máy chủ (rack)",
        24 => "Máy chủ (sealed)", 30 => "Máy tính bảng", 31 => "Laptop 2-trong-1 (gập xoay)",
        32 => "Laptop 2-trong-1 (tháo rời)", 33 => "IoT Gateway", 34 => "Máy tính nhúng",
        35 => "Mini PC", 36 => "Stick PC", _ => $"Loại {t}",
    };

    // ── Bo mạch ─────────────────────────────────────────
    private static void Board(Rows r, MachineInfo info)
    {
        // As in SystemInfo, rows from the overview section of the same title are copied in first,
        // then extra board details are appended.
        MachineSection? home = info.Sections.FirstOrDefault(s => s.Title == "Bo mạch & BIOS");
        if (home != null) foreach ((string k, string v) in home.Rows) r.Add(k, v);

        Dictionary<string, object?>? bb = Wmi.First("SELECT SerialNumber, Version FROM Win32_BaseBoard");
        string sn = Wmi.Str(bb, "SerialNumber");
        // Serials containing "Default" or exactly equal to "None" are skipped. Kept serials have
        // leading and trailing '/' and '.' trimmed.
        if (sn.Length > 0 && !sn.Contains("Default", StringComparison.OrdinalIgnoreCase) && sn != "None")
            r.Add("Serial bo mạch", sn.Trim('/', '.'));

        Dictionary<string, object?>? bios = Wmi.First("SELECT SMBIOSMajorVersion, SMBIOSMinorVersion, " +
            "EmbeddedControllerMajorVersion, EmbeddedControllerMinorVersion, SystemBiosMajorVersion, SystemBiosMinorVersion FROM Win32_BIOS");
        // The SMBIOS version prints as major.minor and only when the major part is above zero.
        long sm = Wmi.Num(bios, "SMBIOSMajorVersion"), sn2 = Wmi.Num(bios, "SMBIOSMinorVersion");
        if (sm > 0) r.Add("Phiên bản SMBIOS", $"{sm}.{sn2}");

        // EC là chip quản lý bên trong máy; 255 nghĩa là không có
        long ecM = Wmi.Num(bios, "EmbeddedControllerMajorVersion"), ecN = Wmi.Num(bios, "EmbeddedControllerMinorVersion");
        // Only majors from 0 to 254 are shown, so the 255 "no EC" value noted above is excluded.
        if (ecM is >= 0 and < 255) r.Add("Phiên bản EC (chip quản lý)", $"{ecM}.{ecN}");
    }

    // ── CPU ─────────────────────────────────────────────
    [DllImport("kernel32.dll")] private static extern bool IsProcessorFeaturePresent(int feature);
    /// <summary>
    /// Called twice in Topology.Read: once with a null buffer to learn the needed length, then
    /// again to fill the buffer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, nint buffer, ref uint length);

    /// <summary>
    /// Combines three sources: Win32_Processor via WMI, the registry entry for processor 0, and
    /// native calls for topology and feature flags. Topology is preferred over WMI for the core
    /// count.
    /// </summary>
    private static void Cpu(Rows r)
    {
        Dictionary<string, object?>? p = Wmi.First(
            "SELECT Name, Manufacturer, SocketDesignation, MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors, " +
            "VirtualizationFirmwareEnabled, ProcessorId, AddressWidth FROM Win32_Processor");
        Topology.Result topo = Topology.Read();
        // The thread count is the logical processor count visible to this process, not a WMI
        // value.
        int threads = Environment.ProcessorCount;

        // The name from LiveStats wins when it is non-empty; otherwise the WMI name is used.
        r.Add("Tên", LiveStats.CpuName.Length > 0 ? LiveStats.CpuName : Wmi.Str(p, "Name"));
        string brand = Wmi.Str(p, "Manufacturer");
        // The raw CPUID vendor strings are turned into short names. Any other vendor string passes
        // through unchanged, and the virtualization label further down depends on this result.
        string vendor = brand == "GenuineIntel" ? "Intel" : brand == "AuthenticAMD" ? "AMD" : brand;
        r.Add("Hãng", vendor);
        // Reports the operating system's architecture, so a 32-bit build of the app on 64-bit
        // Windows still shows x86-64.
        r.Add("Kiến trúc", RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86-64 (64-bit)", Architecture.Arm64 => "ARM64",
            Architecture.X86 => "x86 (32-bit)", var a => a.ToString(),
        });
        r.Add("Socket", Wmi.Str(p, "SocketDesignation"));

        // Falls back to the WMI core count, clamped at zero, only when the topology walk counted
        // no cores.
        int cores = topo.Cores > 0 ? topo.Cores : (int)Math.Max(0, Wmi.Num(p, "NumberOfCores"));
        r.Add("Số nhân / luồng", $"{cores} nhân / {threads} luồng");
        // P-core / E-core: lớp hiệu năng cao nhất là nhân P. Máy có nhiều hơn 1 lớp là hybrid.
        if (topo.ClassCounts.Count > 1)
        {
            // The highest efficiency class is taken as the P cores and every other class is summed
            // as E cores. With counts {0: 8, 1: 6}, this prints 6 P + 8 E.
            int perf = topo.ClassCounts.Keys.Max(), perfN = topo.ClassCounts[perf];
            int effN = topo.ClassCounts.Where(kv => kv.Key != perf).Sum(kv => kv.Value);
            r.Add("Loại nhân", $"{perfN} nhân hiệu năng (P) + {effN} nhân tiết kiệm (E)");
        }
        if (LiveStats.CpuBaseGhz > 0) r.Add("Xung cơ bản", $"{LiveStats.CpuBaseGhz:0.00} GHz");

        // Chỉ ghi xung BIOS báo khi nó khác xung cơ bản
        long maxMhz = Wmi.Num(p, "MaxClockSpeed");
        // The BIOS maximum is shown when it differs from the base clock by more than 0.05 GHz. For
        // 4700 MHz against a 2.40 GHz base it prints "4.70 GHz"; 2400 MHz against 2.40 prints
        // nothing. If the base clock is 0, any positive maximum is shown.
        if (maxMhz > 0 && Math.Abs(maxMhz / 1000.0 - LiveStats.CpuBaseGhz) > 0.05)
            r.Add("Xung tối đa (BIOS báo)", $"{maxMhz / 1000.0:0.00} GHz");

        using (RegistryKey? cpu0 = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
        {
            // A missing key or value gives an empty string, so the regex below fails and no row is
            // added.
            string ident = cpu0?.GetValue("Identifier") as string ?? "";
            // For an identifier containing "Family 6 Model 154 Stepping 3", the row reads "6 / 154
            // (0x9A) / 3", with the model also printed in hex.
            Match m = Regex.Match(ident, @"Family (\d+) Model (\d+) Stepping (\d+)");
            if (m.Success)
                r.Add("Family / Model / Stepping",
                    $"{m.Groups[1].Value} / {m.Groups[2].Value} (0x{int.Parse(m.Groups[2].Value):X}) / {m.Groups[3].Value}");

            // Update Revision: 8 byte little-endian, phiên bản microcode thường ở byte 4-7; nếu trống thì xem byte 0-3.
            if (cpu0?.GetValue("Update Revision") is byte[] rev && rev.Length >= 8)
            {
                // BitConverter reads in the machine's byte order. For bytes 00 00 00 00 2C 01 00
                // 00, offset 4 gives 0x12C and the row shows "0x12C".
                uint ucode = BitConverter.ToUInt32(rev, 4);
                if (ucode == 0) ucode = BitConverter.ToUInt32(rev, 0);
                if (ucode != 0) r.Add("Microcode", $"0x{ucode:X}");
            }
        }
        r.Add("CPUID", Wmi.Str(p, "ProcessorId"));

        // Cache totals are summed over every cache instance found by Topology, so eight cores with
        // 32 KB L1 data each show 256 KB.
        if (topo.L1d > 0) r.Add("Bộ nhớ đệm L1 dữ liệu", FormatCache(topo.L1d));
        if (topo.L1i > 0) r.Add("Bộ nhớ đệm L1 lệnh", FormatCache(topo.L1i));
        if (topo.L2 > 0) r.Add("Bộ nhớ đệm L2", FormatCache(topo.L2));
        if (topo.L3 > 0) r.Add("Bộ nhớ đệm L3", FormatCache(topo.L3));

        // Cac tap lenh dat quan trong: thieu la app tu choi chay.
        List<string> sets = [];
        // Each feature is tested in the order listed, so the joined text keeps that order.
        // Features that are absent are left out.
        void F(int feat, string name) { if (IsProcessorFeaturePresent(feat)) sets.Add(name); }
        F(3, "MMX"); F(6, "SSE"); F(10, "SSE2"); F(13, "SSE3"); F(36, "SSSE3");
        F(37, "SSE4.1"); F(38, "SSE4.2"); F(39, "AVX"); F(40, "AVX2"); F(41, "AVX-512");
        F(28, "RDRAND"); F(12, "NX");
        if (sets.Count > 0) r.Add("Tập lệnh", string.Join(", ", sets));

        bool vm = IsProcessorFeaturePresent(20);          // PF_SECOND_LEVEL_ADDRESS_TRANSLATION
        bool? fw = Wmi.Bool(p, "VirtualizationFirmwareEnabled");
        // Only a definite true counts as a running hypervisor; false or unknown leaves the
        // decision to the firmware flag.
        bool hv = Wmi.Bool(Wmi.First("SELECT HypervisorPresent FROM Win32_ComputerSystem"), "HypervisorPresent") == true;
        // The label depends only on the vendor mapped above: AMD gets AMD-V and every other vendor
        // gets VT-x.
        string tech = vendor == "AMD" ? "AMD-V" : "VT-x";
        // Hyper-V chiếm ảo hóa: firmware tắt vẫn có ảo hóa dùng (WSL2, Sandbox, VBS)
        r.Add("Ảo hóa " + tech, hv ? "Đang bật (Hyper-V / bảo mật dựa trên ảo hóa đang chạy)"
            : fw == true ? "Đang bật trong BIOS" : fw == false ? "Đang TẮT trong BIOS" : "Không rõ");
        // The SLAT row is always added, since a missing feature still prints "Không".
        r.Add("Hỗ trợ SLAT (EPT/NPT)", vm ? "Có" : "Không");
    }

    /// <summary>
    /// Sizes under 1 MiB show as whole KB using integer division; larger sizes show MB with one
    /// optional decimal. 49152 gives "48 KB", 1572864 gives "1.5 MB" and 12582912 gives "12 MB".
    /// </summary>
    private static string FormatCache(long bytes) => bytes < 1024 * 1024
        ? $"{bytes / 1024} KB" : $"{bytes / 1048576.0:0.#} MB";

    /// <summary>Đếm nhân vật lý, lớp hiệu năng và bộ nhớ đệm qua GetLogicalProcessorInformationEx.</summary>
    private static class Topology
    {
        /// <summary>
        /// ClassCounts maps each efficiency class to its number of physical cores. The L1 to L3
        /// fields are byte totals over all cache instances.
        /// </summary>
        public sealed record Result(int Cores, Dictionary<int, int> ClassCounts, long L1d, long L1i, long L2, long L3);

        /// <summary>
        /// Walks the variable-length records returned for all relationship kinds (0xFFFF).
        /// Processor-core records add to the core count and class counts, and cache records add to
        /// the per-level byte totals. Every other record kind is skipped by its Size field.
        /// </summary>
        public static Result Read()
        {
            Dictionary<int, int> perClass = [];
            int cores = 0;
            long l1d = 0, l1i = 0, l2 = 0, l3 = 0;

            uint len = 0;
            GetLogicalProcessorInformationEx(0xFFFF, nint.Zero, ref len);   // hỏi kích thước cần cấp
            // A zero length means the size query reported nothing, so the method returns an
            // all-zero result without allocating a buffer.
            if (len == 0) return new(0, perClass, 0, 0, 0, 0);

            // Unmanaged buffer sized from the first call; the finally block frees it on every
            // path, including the early return just below.
            nint buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!GetLogicalProcessorInformationEx(0xFFFF, buf, ref len))
                    return new(0, perClass, 0, 0, 0, 0);

                int offset = 0;
                // Each record starts with a 4-byte relationship and a 4-byte size. The offset
                // advances by that size, so records of any length are stepped over correctly.
                while (offset < (int)len)
                {
                    int rel = Marshal.ReadInt32(buf, offset);
                    int size = Marshal.ReadInt32(buf, offset + 4);
                    if (size <= 0) break;   // cấu trúc lạ thì dừng, không lặp vô hạn

                    if (rel == 0)           // RelationProcessorCore
                    {
                        cores++;
                        // Byte 9 is the EfficiencyClass of the core record, right after the
                        // one-byte Flags field at offset 8.
                        int eff = Marshal.ReadByte(buf, offset + 9);   // EfficiencyClass: nhân càng hiệu năng cao số càng lớn
                        perClass[eff] = perClass.GetValueOrDefault(eff) + 1;
                    }
                    else if (rel == 2)      // RelationCache
                    {
                        // In a cache record, byte 8 is the level, the 4-byte cache size sits at
                        // offset 12 and the cache type at offset 16. Type 1 is instruction cache,
                        // so other level-1 types, including unified, count as data.
                        byte level = Marshal.ReadByte(buf, offset + 8);
                        uint sizeBytes = (uint)Marshal.ReadInt32(buf, offset + 12);
                        int type = Marshal.ReadInt32(buf, offset + 16);
                        if (level == 1 && type == 1) l1i += sizeBytes;       // CacheInstruction
                        else if (level == 1) l1d += sizeBytes;
                        else if (level == 2) l2 += sizeBytes;
                        else if (level == 3) l3 += sizeBytes;
                    }
                    offset += size;
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            // Cache levels above 3 are read but not stored in any total.
            return new(cores, perClass, l1d, l1i, l2, l3);
        }
    }

    // ── RAM ─────────────────────────────────────────────
    [DllImport("kernel32.dll")] internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Đoán chế độ kênh từ tên vị trí các thanh RAM</summary>
    private static string ChannelMode(List<MemoryModule> mods)
    {
        // With no modules the result is empty, and Rows.Add then drops the channel row entirely.
        if (mods.Count == 0) return "";
        if (mods.Count == 1) return "Kênh đơn (Single channel) - gắn thêm 1 thanh cùng loại để chạy kênh đôi";

        // Vị trí (Bank/Locator) hay mang ký tự kênh: CHANNEL A, DIMM A, CH-0 ...
        int chans = mods.Select(m => ChannelOf(m.Bank + " " + m.Slot)).Where(c => c.Length != 0).Distinct().Count();
        if (chans >= 2) return "Kênh đôi (Dual channel)";
        if (chans == 1) return "Có thể đang chạy kênh đơn (các thanh cùng một kênh)";
        // No recognisable channel marker on any module, such as "DIMM 0" and "DIMM 1", gives an
        // empty string, so no row is shown.
        return "";
    }

    /// <summary>Nhận ra ký tự kênh trong tên vị trí: "CHANNEL A DIMM 0" → A, "DIMM B" → B, "CH 1" → 1.</summary>
    private static string ChannelOf(string label)
    {
        // Patterns are tried in order: CHANNEL first, then DIMM, then CH. "CONTROLLER0-CHANNELB"
        // upper-cased matches the first pattern through "CHANNELB" and returns "B".
        string up = label.ToUpperInvariant();
        Match m = Regex.Match(up, @"CHANNEL\s*-?\s*([A-D])");      // A/B/C/D
        if (m.Success) return m.Groups[1].Value;
        m = Regex.Match(up, @"DIMM\s*-?\s*([A-D])\b");             // DIMM A..D
        if (m.Success) return m.Groups[1].Value;
        m = Regex.Match(up, @"\bCH\s*-?\s*([A-D0-3])\b");          // CH0..3 hoặc CH A..D
        return m.Success ? m.Groups[1].Value : "";                // BANK 0/1: không đủ thông tin kênh
    }

    /// <summary>
    /// The installed total is the sum of the module sizes reported by MemoryModules, not a WMI
    /// total.
    /// </summary>
    private static void Ram(Rows r)
    {
        MemoryModules mods = new();
        double total = mods.Installed.Sum(m => m.SizeGb);
        r.Add("Tổng đã gắn", $"{total:0.#} GB");
        // ullTotalPhys = phần Windows dùng được; chênh lệch với tổng đã gắn là phần phần cứng/card đồ họa giữ.
        MEMORYSTATUSEX ms = new() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // dwLength must be set to the struct size before the call, or GlobalMemoryStatusEx fails.
        // When it fails, the three memory rows are skipped.
        if (GlobalMemoryStatusEx(ref ms))
        {
            double winGb = ms.ullTotalPhys / 1024.0 / 1024 / 1024;
            // The reserved amount is shown only when it exceeds 0.3 GB. With 16 GB installed and
            // 15.4 GB usable, this appends a reserved 0.6 GB note.
            r.Add("Windows dùng được", $"{winGb:0.0} GB" + (total - winGb > 0.3 ? $" (phần cứng/card đồ họa giữ {total - winGb:0.0} GB)" : ""));
            // The used amount is total physical memory minus available memory, in GiB, next to the
            // load percentage Windows reports.
            r.Add("Đang dùng", $"{ms.dwMemoryLoad}%  ({(ms.ullTotalPhys - ms.ullAvailPhys) / 1024.0 / 1024 / 1024:0.0} GB)");
        }
        r.Add("Loại", mods.Type);
        if (mods.SpeedMts > 0) r.Add("Bus đang chạy", $"{mods.SpeedMts} MT/s");
        // Shows used slots against the total slot count, for example "2/4".
        if (mods.TotalSlots > 0) r.Add("Khe đã gắn", $"{mods.Installed.Count}/{mods.TotalSlots}");
        if (mods.MaxCapacityGb >= 1) r.Add("Hỗ trợ tối đa (theo BIOS)", $"{mods.MaxCapacityGb:0} GB");

        r.Add("Chế độ kênh", ChannelMode(mods.Installed));

        int n = 0;
        foreach (MemoryModule m in mods.Installed)
        {
            n++;
            // Headers use the slot name when present; otherwise they count modules in order as
            // "Thanh 1", "Thanh 2" and so on.
            string head = m.Slot.Length > 0 ? "Khe " + m.Slot : $"Thanh {n}";
            r.Add(head, string.Join(" ", new[] { $"{m.SizeGb:0.#} GB", m.Type, m.Manufacturer }.Where(s => s.Length > 0)));

            r.Sub("Vị trí (bank)", m.Bank);
            r.Sub("Dung lượng", $"{m.SizeGb:0.#} GB");
            if (m.SpeedMts > 0) r.Sub("Bus đang chạy", $"{m.SpeedMts} MT/s");
            // The module's own maximum speed is shown only when it differs from the running speed.
            if (m.MaxSpeedMts > 0 && m.MaxSpeedMts != m.SpeedMts) r.Sub("Bus tối đa của thanh", $"{m.MaxSpeedMts} MT/s");
            r.Sub("Hãng", m.Manufacturer);
            r.Sub("Mã linh kiện (P/N)", m.PartNumber);
            // Serials made only of zeros are skipped, since trimming '0' leaves nothing.
            if (m.Serial.Length > 0 && m.Serial.Trim('0').Length > 0) r.Sub("Số serial", m.Serial);
            r.Sub("Kiểu", m.FormFactor);
            if (m.Rank > 0) r.Sub("Rank", m.Rank == 1 ? "1 (Single rank)" : m.Rank == 2 ? "2 (Dual rank)" : m.Rank.ToString());
            // Millivolts are converted to volts with two to three decimals: 1200 gives "1.20 V"
            // and 1350 gives "1.35 V".
            if (m.VoltageMv > 0) r.Sub("Điện áp", $"{m.VoltageMv / 1000.0:0.00#} V");
            if (m.DataWidth > 0) r.Sub("Độ rộng dữ liệu", $"{m.DataWidth} bit");
        }
    }

    // ── GPU ─────────────────────────────────────────────
    private static void Gpu(Rows r)
    {
        // The adapter list from DXGI drives this section. NVIDIA details, driver registry data and
        // WMI controllers are looked up per adapter by name or vendor.
        List<DxgiAdapter> adapters = DxgiAdapters.Read();
        // The NVIDIA reader runs only when some adapter has vendor id 0x10DE; otherwise the list
        // stays empty.
        List<NvidiaCard> nv = adapters.Any(a => a.VendorId == 0x10DE) ? NvidiaInfo.Read() : [];
        Dictionary<string, (string? ver, string date, string? provider)> drivers = DisplayDrivers();
        List<Dictionary<string, object?>> vcs = Wmi.Query(
            "SELECT Name, PNPDeviceID, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, VideoProcessor FROM Win32_VideoController");
        // The system RAM type is read once and reused in the shared-memory text of every
        // integrated adapter.
        string ramType = new MemoryModules().Type;

        int i = 0;
        foreach (DxgiAdapter a in adapters)
        {
            i++;
            string vendor = a.VendorId switch
            {
                0x10DE => "NVIDIA", 0x8086 => "Intel", 0x1002 => "AMD", 0x1414 => "Microsoft", 0x5143 => "Qualcomm",
                _ => $"0x{a.VendorId:X4}",
            };
            // Card tích hợp: Intel dưới 2 GB riêng, Radeon Graphics trong APU, Qualcomm, hoặc bộ nhớ riêng dưới 512 MB
            bool integrated = (a.VendorId == 0x8086 && a.DedicatedVideo < 2UL * 1024 * 1024 * 1024)
                || a.Name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)
                || a.Name.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
                || a.VendorId == 0x5143
                || a.DedicatedVideo < 512UL * 1024 * 1024;

            // Matching drops "NVIDIA " from the card name and looks for the rest inside the
            // adapter name. "NVIDIA GeForce RTX 3060" matches "NVIDIA GeForce RTX 3060 Laptop
            // GPU". With no match and exactly one card, that card is used.
            NvidiaCard? card = a.VendorId != 0x10DE ? null
                : nv.FirstOrDefault(c => c.Name.Length > 0 && a.Name.Contains(c.Name.Replace("NVIDIA ", ""), StringComparison.OrdinalIgnoreCase))
                  ?? (nv.Count == 1 ? nv[0] : null);
            // Driver data is found by exact adapter name, ignoring case; a miss gives a blank
            // tuple, so the driver rows drop out.
            if (!drivers.TryGetValue(a.Name, out (string? ver, string date, string? provider) drv)) drv = (null, "", null);
            Dictionary<string, object?>? vc = vcs.FirstOrDefault(x => Wmi.Str(x, "Name").Equals(a.Name, StringComparison.OrdinalIgnoreCase));

            r.Add(i == 1 ? "Card" : $"Card {i}", a.Name);
            r.Sub("Hãng chip", vendor);
            r.Sub("Loại", integrated ? "Tích hợp trong CPU" : "Card rời");
            if (card?.Architecture.Length > 0) r.Sub("Kiến trúc", card.Architecture);
            if (card?.Cores > 0) r.Sub("Số nhân CUDA", card.Cores.ToString());

            if (integrated)
            {
                // For integrated adapters the shared system memory limit is shown in GiB. A
                // dedicated carve-out is added only when it is at least 64 MB.
                r.Sub("Bộ nhớ", $"Dùng chung RAM hệ thống{(ramType.Length > 0 ? " (" + ramType + ")" : "")}, tối đa {a.SharedSystem / 1073741824.0:0.#} GB");
                if (a.DedicatedVideo >= 64UL * 1024 * 1024) r.Sub("Bộ nhớ dành riêng", $"{a.DedicatedVideo / 1048576.0:0} MB (BIOS cắt từ RAM)");
            }
            else
            {
                // VRAM comes from the NVIDIA reader when it gives a positive size; otherwise from
                // DXGI dedicated memory, in GiB.
                double vram = card != null && card.MemoryTotalGb > 0 ? card.MemoryTotalGb : a.DedicatedVideo / 1073741824.0;
                r.Sub("Bộ nhớ riêng (VRAM)", $"{vram:0.#} GB");
                if (card != null && card.RamType.Length > 0) r.Sub("Loại bộ nhớ", card.RamType + (card.RamTypeEstimated ? " (ước tính theo xung nhớ)" : ""));
                else if (a.VendorId != 0x10DE) r.Sub("Loại bộ nhớ", "Driver không công bố");
                if (card?.RamMaker.Length > 0) r.Sub("Hãng chip nhớ", card.RamMaker);
                if (card?.BusWidth > 0) r.Sub("Độ rộng bus nhớ", $"{card.BusWidth} bit");
                if (card?.MaxMemoryMhz > 0)
                {
                    // The data rate is twice the memory clock in Gbps. Bandwidth multiplies that
                    // by the bus width over 8 bits: 7001 MHz gives 14.0 Gbps, and on a 192-bit bus
                    // 336 GB/s.
                    double gbps = card.MaxMemoryMhz * 2 / 1000.0;
                    string bandwidth = card.BusWidth > 0 ? $", băng thông {gbps * card.BusWidth / 8:0} GB/s" : "";
                    r.Sub("Xung nhớ tối đa", $"{card.MaxMemoryMhz} MHz ({gbps:0.#} Gbps{bandwidth})");
                }
                r.Sub("Bộ nhớ dùng chung thêm", $"{a.SharedSystem / 1073741824.0:0.#} GB (lấy từ RAM khi thiếu VRAM)");
            }

            if (card?.MaxGraphicsMhz > 0) r.Sub("Xung GPU tối đa", $"{card.MaxGraphicsMhz} MHz");
            if (card?.PcieGenMax > 0)
            {
                // The current link appears only when a current generation is known, next to the
                // maximum generation and width.
                string now = card.PcieGenNow > 0 ? $" (đang chạy Gen {card.PcieGenNow} x{card.PcieWidthNow}, card tự hạ khi rảnh)" : "";
                r.Sub("PCI Express", $"Gen {card.PcieGenMax} x{card.PcieWidthMax}{now}");
            }
            if (card != null && card.PowerLimitW > 0) r.Sub("Giới hạn công suất", $"{card.PowerLimitW:0} W");
            if (card?.Vbios.Length > 0) r.Sub("VBIOS", card.Vbios);
            // The NVIDIA driver version is appended only when the registry driver version exists,
            // since the whole row depends on it.
            if (drv.ver?.Length > 0)
                r.Sub("Driver", drv.ver + (drv.date.Length > 0 ? " (" + drv.date + ")" : "") + (card?.DriverVersion.Length > 0 ? " · NVIDIA " + card.DriverVersion : ""));
            if (drv.provider?.Length > 0) r.Sub("Nhà cung cấp driver", drv.provider);
            if (Wmi.Num(vc, "CurrentHorizontalResolution") > 0)
                r.Sub("Đang xuất hình", $"{Wmi.Num(vc, "CurrentHorizontalResolution")} × {Wmi.Num(vc, "CurrentVerticalResolution")} @ {Wmi.Num(vc, "CurrentRefreshRate")} Hz");
            // Rebuilds a PCI hardware id from the DXGI ids with fixed hex widths: 4 digits for
            // vendor and device, 8 for subsystem and 2 for revision.
            r.Sub("Mã thiết bị", $"PCI\\VEN_{a.VendorId:X4}&DEV_{a.DeviceId:X4}&SUBSYS_{a.SubSysId:X8}&REV_{a.Revision:X2}");
        }
        // A zero count means DXGI returned no adapters, so the section still gets a row.
        if (i == 0) r.Add("Card", "Không đọc được danh sách card đồ họa");
        if (adapters.Any(a => a.VendorId == 0x10DE) && nv.Count == 0)
            r.Add("Ghi chú", "Không đọc được thông số chi tiết của card NVIDIA (thiếu driver NVIDIA chính hãng hoặc card đang bị tắt).");
    }

    /// <summary>Tên card → phiên bản, ngày và nhà cung cấp driver đồ họa</summary>
    private static Dictionary<string, (string? ver, string date, string? provider)> DisplayDrivers()
    {
        // Keys are driver descriptions with surrounding spaces trimmed. A later subkey with the
        // same description overwrites an earlier one.
        Dictionary<string, (string?, string, string?)> map = new(StringComparer.OrdinalIgnoreCase);
        using RegistryKey? display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        foreach (string sub in display?.GetSubKeyNames() ?? [])
        {
            // Only four-digit numeric subkeys, the device instance entries under the class key,
            // are read; other subkeys are skipped.
            if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
            try
            {
                using RegistryKey? k = display!.OpenSubKey(sub);
                string? desc = k?.GetValue("DriverDesc") as string;
                if (desc == null) continue;
                // The driver date is passed through UsDate, so the value shows as day/month/year
                // when it parses.
                map[desc.Trim()] = (k!.GetValue("DriverVersion") as string,
                    UsDate(k.GetValue("DriverDate") as string),
                    k.GetValue("ProviderName") as string);
            }
            catch (System.Security.SecurityException) { }
        }
        return map;
    }

    // ── Màn hình ────────────────────────────────────────
    private static void Displays_(Rows r)
    {
        // Internal panels are listed first, then primary displays, so the first entry is labelled
        // without a number.
        int i = 0;
        foreach (DisplayInfo d in Displays.Read().OrderByDescending(x => x.Internal).ThenByDescending(x => x.Primary))
        {
            i++;
            r.Add(i == 1 ? "Màn hình" : $"Màn hình {i}", d.Name.Length > 0 ? d.Name : "Màn hình");
            r.Sub("Loại", (d.Internal ? "Màn laptop" : "Màn rời") + (d.Primary ? " · màn hình chính" : ""));

            byte[]? edid = Displays.RawEdid(d.MonitorId);
            if (edid != null)
            {
                // Mã hãng 3 chữ (SAM = Samsung, AUO/BOE/LGD = hãng tấm nền...) là thứ thợ tra để biết đúng loại màn
                string vendor = EdidVendor(edid);
                // The product code is stored little-endian in bytes 10 and 11: 0x34, 0x12 gives
                // 0x1234, shown after the vendor code, as in "SAM1234".
                int product = edid[10] | (edid[11] << 8);
                r.Sub("Mã hãng / mã sản phẩm", $"{vendor} / {vendor}{product:X4}");
                if (d.Internal && d.Short.Length > 0) r.Sub("Tấm nền", d.Short);
                string chip = EdidText(edid, 0xFE);                 // Tag 0xFE: chuỗi riêng hãng, laptop ghi mã tấm nền vào đây
                if (chip.Length > 0) r.Sub("Mã tấm nền", chip);
            }
            // Bytes 21 and 22 hold the image size in centimetres; the size is appended only when
            // the horizontal byte is non-zero.
            if (d.Inches > 0) r.Sub("Kích thước", $"{d.Inches:0.#} inch" + (edid != null && edid[21] > 0 ? $" ({edid[21]} × {edid[22]} cm)" : ""));
            r.Sub("Đang dùng", $"{d.Width} × {d.Height} @ {d.Hz} Hz");
            // A non-zero pixel clock in bytes 54 and 55 marks the first descriptor as a timing
            // block, so its resolution fields can be read.
            if (edid != null && (edid[54] != 0 || edid[55] != 0))
            {
                // The low 8 bits come from byte 56 and the high 4 from the upper nibble of byte
                // 58. 0x80 with 0x70 gives 0x780 = 1920. Vertical uses bytes 59 and 61 the same
                // way: 0x38 with 0x40 gives 1080.
                int paH = edid[56] | ((edid[58] & 0xF0) << 4);      // độ phân giải gốc trong block thời gian đầu tiên
                int paV = edid[59] | ((edid[61] & 0xF0) << 4);
                if (paH > 0 && paV > 0)
                {
                    // The warning is added when either dimension differs from the current mode.
                    r.Sub("Độ phân giải gốc", $"{paH} × {paV}" + (paH != d.Width || paV != d.Height ? "  (đang KHÔNG dùng độ phân giải gốc)" : ""));
                    // Tần số quét tối đa mà card cho phép ở độ phân giải gốc
                    if (d.Device.Length > 0)
                    {
                        int max = Displays.Modes(d.Device, paH, paV).Item1;
                        // The upgrade hint appears only when the highest mode at native resolution
                        // beats the current rate.
                        if (max > 0) r.Sub("Tần số quét tối đa", $"{max} Hz" + (max > d.Hz ? $"  (đang chạy {d.Hz} Hz, có thể chỉnh lên {max} Hz)" : ""));
                    }
                }
            }

            if (edid != null)
            {
                // Đầu vào số (EDID 1.4): bit 4-6 byte 20 là độ sâu màu, bit 0-3 là chuẩn cổng kết nối.
                if ((edid[20] & 0x80) != 0 && edid[19] >= 4)
                {
                    int bpc = (edid[20] >> 4 & 0x07) switch { 1 => 6, 2 => 8, 3 => 10, 4 => 12, 5 => 14, 6 => 16, _ => 0 };
                    if (bpc > 0) r.Sub("Độ sâu màu", $"{bpc} bit mỗi kênh màu" + (bpc == 6 ? " (6-bit + FRC, màu kém hơn)" : ""));
                    string plug = (edid[20] & 0x0F) switch { 1 => "DVI", 2 => "HDMI", 3 => "HDMI", 4 => "MDDI", 5 => "DisplayPort", _ => "" };
                    if (plug.Length > 0) r.Sub("Cổng kết nối", d.Internal && plug == "DisplayPort" ? "eDP (DisplayPort nội bộ)" : plug);
                }
                else if ((edid[20] & 0x80) == 0) r.Sub("Cổng kết nối", "Analog (VGA)");

                // Byte 17 counts years from 1990. A year byte of 0 skips the row, and weeks
                // outside 1 to 54 show the year alone.
                int week = edid[16], year = edid[17] + 1990;
                if (edid[17] > 0) r.Sub("Năm sản xuất", week > 0 && week <= 54 ? $"Tuần {week}/{year}" : year.ToString());

                string ser = EdidText(edid, 0xFF);
                uint serNum = BitConverter.ToUInt32(edid, 12);
                // The text serial descriptor wins. Otherwise the 32-bit number in bytes 12 to 15
                // is used unless it is 0 or 0x01010101. An empty result is dropped by Rows.
                r.Sub("Số serial", ser.Length > 0 ? ser : (serNum == 0 || serNum == 0x01010101u) ? "" : serNum.ToString());
                r.Sub("Phiên bản EDID", $"{edid[18]}.{edid[19]}");
            }
        }
        // Touch status is appended once after all displays, not per display.
        r.Add("Cảm ứng", MachineInfo.TouchStatus());
    }

    /// <summary>Mã hãng PNP 3 chữ ở byte 8-9 của EDID</summary>
    internal static string EdidVendor(byte[] edid)
    {
        // Bytes 8 and 9 form a big-endian word holding three 5-bit letters, where 1 is 'A'. 0x4C2D
        // splits into 19, 1 and 13, giving "SAM".
        int v = (edid[8] << 8) | edid[9];
        return new([(char)(64 + ((v >> 10) & 31)), (char)(64 + ((v >> 5) & 31)), (char)(64 + (v & 31))]);
    }

    /// <summary>Tag EDID 0xFF/0xFC/0xFE: chuỗi ASCII 13 ký tự, xuống dòng kết thúc, bù space</summary>
    internal static string EdidText(byte[] edid, byte tag)
    {
        // The four 18-byte descriptor slots start at offsets 54, 72, 90 and 108. The first slot
        // whose tag matches is returned, and the text starts 5 bytes into the slot.
        for (int off = 54; off <= 108; off += 18)             // 4 block mô tả
        {
            if (edid[off] != 0 || edid[off + 1] != 0) continue; // block thời gian, không phải mô tả
            if (edid[off + 3] != tag) continue;
            return System.Text.Encoding.ASCII.GetString(edid, off + 5, 13).Split('\n')[0].Trim();
        }
        return "";
    }

    // ── Ổ cứng ──────────────────────────────────────────
    private static void Disks(Rows r)
    {
        // Both queries run once; each physical disk from DiskCatalog is then joined to them, to
        // MSFT_Disk by Number and to MSFT_PhysicalDisk by DeviceId compared as the disk number's
        // text.
        List<Dictionary<string, object?>> storage = Wmi.Query("SELECT Number, PartitionStyle, IsBoot, IsSystem, LogicalSectorSize, PhysicalSectorSize, Size, " +
            "HealthStatus FROM MSFT_Disk", @"root\Microsoft\Windows\Storage");
        List<Dictionary<string, object?>> phys = Wmi.Query("SELECT DeviceId, MediaType, SpindleSpeed, HealthStatus, BusType FROM MSFT_PhysicalDisk",
            @"root\Microsoft\Windows\Storage");

        // Disks with a negative number are skipped and the rest are listed in ascending number
        // order.
        foreach (PhysicalDiskInfo d in DiskCatalog.Enumerate().Where(x => x.Number >= 0).OrderBy(x => x.Number))
        {
            Dictionary<string, object?>? s = storage.FirstOrDefault(x => Wmi.Num(x, "Number") == d.Number);
            Dictionary<string, object?>? mp = phys.FirstOrDefault(x => Wmi.Str(x, "DeviceId") == d.Number.ToString());

            r.Add($"Ổ {d.Number}", d.Model);
            // The catalog's kind text is preferred; otherwise the bus type code is mapped, and
            // unmapped codes give an empty row that is dropped.
            r.Sub("Loại", d.KindText.Length > 0 ? d.KindText : BusName(Wmi.Num(mp, "BusType")));
            long bytes = Wmi.Num(s, "Size");
            // At 1000 GB or more the size is shown in TB using 1024: 1863 GB gives "1.82 TB". The
            // exact byte count from MSFT_Disk is appended when known.
            r.Sub("Dung lượng", (d.SizeGb >= 1000 ? $"{d.SizeGb / 1024.0:0.##} TB" : $"{d.SizeGb:0.#} GB") + (bytes > 0 ? $"  ({bytes:N0} byte)" : ""));
            r.Sub("Số serial", d.Serial);
            r.Sub("Firmware", d.Firmware);
            r.Sub("Kiểu phân vùng", Wmi.Num(s, "PartitionStyle") switch { 1 => "MBR", 2 => "GPT", 0 => "Chưa khởi tạo", _ => "" });

            r.Sub("Tình trạng (Windows đánh giá)", Wmi.Num(mp, "HealthStatus") switch { 0 => "Tốt", 1 => "Cảnh báo", 2 => "Hỏng", _ => "" });

            long spin = Wmi.Num(mp, "SpindleSpeed");
            // Only speeds from 1 to 29999 rpm are shown; zero and larger values give no row.
            if (spin > 0 && spin < 30000) r.Sub("Tốc độ quay", $"{spin} vòng/phút");
            long lss = Wmi.Num(s, "LogicalSectorSize"), pss = Wmi.Num(s, "PhysicalSectorSize");
            // When the physical sector size is unknown or equal, one size is shown; 512 logical
            // with 4096 physical shows both.
            if (lss > 0) r.Sub("Kích thước sector", lss == pss || pss <= 0 ? $"{lss} byte" : $"{lss} byte (vật lý {pss} byte)");
            if (Wmi.Bool(s, "IsBoot") == true || Wmi.Bool(s, "IsSystem") == true) r.Sub("Vai trò", "Ổ chứa Windows / khởi động");

            foreach (VolumeInfo v in d.Volumes)
            {
                string space = "";
                try
                {
                    DriveInfo di = new(v.Letter);
                    if (di.IsReady)
                    {
                        double tot = di.TotalSize / 1073741824.0, free = di.AvailableFreeSpace / 1073741824.0;
                        string label = di.VolumeLabel.Length > 0 ? $"\"{di.VolumeLabel}\" · " : "";
                        // Free percentage divides by at least 0.01 GB, so a zero-size volume
                        // cannot divide by zero.
                        space = $"{label}{di.DriveFormat} · còn trống {free:0.#}/{tot:0.#} GB ({free * 100 / Math.Max(tot, 0.01):0}%)";
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { /* ổ lỗi hoặc không truy cập được */ }
                // When the volume is not ready or raised one of the caught errors, the catalog's
                // total size is used instead.
                r.Sub("Phân vùng " + v.Letter, space.Length > 0 ? space : $"{v.TotalGb:0} GB");
            }
        }
    }

    /// <summary>
    /// Only the listed bus type codes get names; anything else returns an empty string, which Rows
    /// drops.
    /// </summary>
    private static string BusName(long b) => b switch
    {
        1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 11 => "SATA", 12 => "SD", 13 => "MMC",
        17 => "NVMe", 15 => "Ổ ảo", _ => "",
    };

    // ── Mạng ────────────────────────────────────────────
    private static void Network(Rows r)
    {
        // PhysicalAdapters decides which interfaces are shown: only interfaces whose Id appears in
        // its map are listed, and each takes its driver data from that map.
        Dictionary<string, (string ver, string date, string provider)> drivers = PhysicalAdapters();
        // Hãng của từng NIC vật lý, tra theo GUID
        List<Dictionary<string, object?>> nics = Wmi.Query(
            "SELECT GUID, Manufacturer FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");

        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Chỉ lấy adapter vật lý thật (đã lọc trong PhysicalAdapters)
            if (!drivers.TryGetValue(ni.Id, out (string ver, string date, string provider) drv)) continue;

            string kind = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "WiFi" : "LAN";
            r.Add(kind, ni.Description);
            r.Sub("Hãng", Wmi.Str(nics.FirstOrDefault(x => Wmi.Str(x, "GUID").Equals(ni.Id, StringComparison.OrdinalIgnoreCase)), "Manufacturer"));
            r.Sub("Tên kết nối", ni.Name);
            // The MAC is formatted as colon-separated upper-case hex pairs, like
            // "AA:BB:CC:DD:EE:FF".
            string mac = string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            r.Sub("Địa chỉ MAC", mac);

            bool up = ni.OperationalStatus == OperationalStatus.Up;
            // Link speed is added only while the interface is up and reports a positive speed.
            r.Sub("Trạng thái", up ? "Đang kết nối" + (ni.Speed > 0 ? " · " + Speed(ni.Speed) : "") : "Chưa kết nối");

            if (up)
            {
                IPInterfaceProperties ip = ni.GetIPProperties();
                // Only the first IPv4 unicast address and the first IPv4 gateway are shown; DNS
                // lists every IPv4 server.
                UnicastIPAddressInformation? v4 = ip.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null) r.Sub("IPv4", $"{v4.Address} / {v4.PrefixLength}");
                r.Sub("Cổng mặc định", ip.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString());
                r.Sub("DNS", string.Join(", ", ip.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString())));
                // A missing IPv4 property set counts as no DHCP, so such an interface shows static
                // IP.
                r.Sub("DHCP", ip.GetIPv4Properties()?.IsDhcpEnabled ?? false ? "Tự động (DHCP)" : "IP tĩnh");
            }
            // Version, date and provider are joined, with the date and provider parts left out
            // when empty.
            r.Sub("Driver", drv.ver + (drv.date.Length > 0 ? " (" + drv.date + ")" : "") + (drv.provider.Length > 0 ? " · " + drv.provider : ""));
        }

        // Bluetooth: chỉ lấy chip thật trên USB hoặc PCI
        List<Dictionary<string, object?>> bt = Wmi.Query(
            "SELECT Name, Status, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Bluetooth'")
            .Where(x => Wmi.Str(x, "PNPDeviceID").StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)
                     || Wmi.Str(x, "PNPDeviceID").StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)).ToList();
        // Code 22 is labelled as disabled and any other positive code as a driver error.
        foreach (Dictionary<string, object?> b in bt)
            r.Add("Bluetooth", Wmi.Str(b, "Name") +
                (Wmi.Num(b, "ConfigManagerErrorCode") == 22 ? "  (đang TẮT trong Device Manager)" :
                 Wmi.Num(b, "ConfigManagerErrorCode") > 0 ? "  (driver lỗi)" : ""));
        // A single placeholder row is added when no Bluetooth device passed the USB or PCI prefix
        // filter.
        if (bt.Count == 0) r.Add("Bluetooth", "Không thấy chip Bluetooth");
    }

    /// <summary>
    /// Below 1 Gbps the speed uses whole Mbps by integer division: 866700000 gives "866 Mbps". From
    /// 1 Gbps up it uses one decimal: 2500000000 gives "2.5 Gbps".
    /// </summary>
    private static string Speed(long bps) => bps < 1_000_000_000 ? $"{bps / 1_000_000} Mbps" : $"{bps / 1e9:0.#} Gbps";

    /// <summary>Mỗi interface → driver và ngày driver, để lọc ra giao diện vật lý thật</summary>
    private static Dictionary<string, (string ver, string date, string provider)> PhysicalAdapters()
    {
        // Keys are interface GUIDs from NetCfgInstanceId, compared ignoring case so they can match
        // NetworkInterface.Id.
        Dictionary<string, (string, string, string)> map = new(StringComparer.OrdinalIgnoreCase);
        using RegistryKey? net = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
        foreach (string sub in net?.GetSubKeyNames() ?? [])
        {
            if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
            try
            {
                using RegistryKey? k = net!.OpenSubKey(sub);
                string? guid = k?.GetValue("NetCfgInstanceId") as string;
                if (guid == null) continue;
                // Characteristics 0x4 = NCF_PHYSICAL. Thiết bị giả lập bị loại.
                int chars = k?.GetValue("Characteristics") is int i ? i : 0;
                // Chỉ nhận thiết bị nằm trên bus phần cứng (PCI/USB/SD/SDIO)
                string did = ((k?.GetValue("DeviceInstanceID") as string) ?? "").ToUpperInvariant();
                // The device instance id is upper-cased first, so the prefix tests are effectively
                // case-insensitive.
                bool hardwareBus = did.StartsWith(@"PCI\") || did.StartsWith(@"USB\") || did.StartsWith(@"SD\") || did.StartsWith(@"SDIO\");
                // Both conditions must hold. A Characteristics value of 0x84 passes the bit test,
                // while 0x1 fails and the adapter is skipped.
                if ((chars & 0x4) == 0 || !hardwareBus) continue;

                map[guid] = (k?.GetValue("DriverVersion") as string ?? "",
                    UsDate(k?.GetValue("DriverDate") as string),
                    k?.GetValue("ProviderName") as string ?? "");
            }
            catch (System.Security.SecurityException) { }
        }
        return map;
    }

    // ── Âm thanh ────────────────────────────────────────
    private static void Audio(Rows r)
    {
        // Each sound device gets a numbered row. The manufacturer is appended only when the device
        // name does not already contain it.
        int i = 0;
        foreach (Dictionary<string, object?> x in Wmi.Query("SELECT Name, Manufacturer, StatusInfo, PNPDeviceID FROM Win32_SoundDevice"))
        {
            i++;
            string mfg = Wmi.Str(x, "Manufacturer");
            r.Add(i == 1 ? "Thiết bị" : $"Thiết bị {i}",
                  Wmi.Str(x, "Name") + (mfg.Length > 0 && !Wmi.Str(x, "Name").Contains(mfg, StringComparison.OrdinalIgnoreCase) ? " (" + mfg + ")" : ""));
        }
    }

    /// <summary>
    /// Camera and Image class devices both count. Disabled or failing devices keep their note after
    /// the name.
    /// </summary>
    private static void Camera(Rows r)
    {
        // Devices come through PnP, so virtual ROOT\ and SWD\ entries are already removed.
        List<(string name, string note)> cams = PnP("PNPClass = 'Camera' OR PNPClass = 'Image'");
        int i = 0;
        foreach ((string name, string note) in cams) { i++; r.Add(i == 1 ? "Camera" : $"Camera {i}", name + note); }
        if (cams.Count == 0) r.Add("Camera", "Không thấy camera (hoặc đang bị tắt bằng phím/công tắc vật lý)");
    }

    /// <summary>Thiết bị PnP thật (bỏ ROOT\, SWD\), kèm ghi chú nếu đang bị tắt hoặc lỗi driver</summary>
    private static List<(string name, string note)> PnP(string where) =>
        Wmi.Query("SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE " + where).Where(x =>
        {
            // Bỏ thiết bị ảo (ROOT\, SWD\)
            string id = Wmi.Str(x, "PNPDeviceID").ToUpperInvariant();
            // Entries with an empty name are dropped along with the ROOT\ and SWD\ ids.
            return Wmi.Str(x, "Name").Length > 0 && !id.StartsWith(@"ROOT\") && !id.StartsWith(@"SWD\");
        })
            .Select(x => (Wmi.Str(x, "Name"), Wmi.Num(x, "ConfigManagerErrorCode") switch
            {
                <= 0 => "", 22 => "  (đang TẮT)", _ => "  (driver lỗi)",
            })).ToList();

    /// <summary>Chuyển ngày kiểu en-US của Registry thành dd/MM/yyyy.</summary>
    private static string UsDate(string? s)
    {
        // Blank input returns an empty string, which Rows then drops.
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Dashes are turned into slashes so either separator parses as en-US month/day/year. Text
        // that still fails to parse is returned unchanged.
        return DateTime.TryParse(s.Replace('-', '/'), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out DateTime d)
            ? d.ToString("dd/MM/yyyy") : s;
    }

    // ── Bàn phím, touchpad, vân tay ─────────────────────
    private static void Input(Rows r)
    {
        // DistinctBy keeps the first device of each name, so duplicate keyboard entries collapse
        // to one row.
        foreach ((string name, string note) in PnP("PNPClass = 'Keyboard'").DistinctBy(x => x.name))
            r.Add("Bàn phím", name + note);

        foreach ((string name, string note) in PnP("PNPClass = 'Mouse'").DistinctBy(x => x.name))
        {
            // Nhận ra touchpad qua tên thiết bị trỏ
            bool pad = name.Contains("Touch", StringComparison.OrdinalIgnoreCase) || name.Contains("Precision", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Synaptics", StringComparison.OrdinalIgnoreCase) || name.Contains("ELAN", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Alps", StringComparison.OrdinalIgnoreCase) || name.Contains("I2C", StringComparison.OrdinalIgnoreCase);
            // A device whose name contains any of the keywords, ignoring case, is labelled a
            // touchpad; otherwise it is a generic pointer.
            r.Add(pad ? "Touchpad" : "Chuột / thiết bị trỏ", name + note);
        }
        // Cảm biến vân tay thuộc lớp Biometric riêng, tách khỏi thiết bị trỏ
        List<(string name, string note)> fp = PnP("PNPClass = 'Biometric'");
        // All biometric devices are joined into one row, with their disabled or error notes.
        r.Add("Cảm biến vân tay", fp.Count > 0 ? string.Join(", ", fp.Select(b => b.name + b.note)) : "Không có");
        r.Add("Màn hình cảm ứng", MachineInfo.TouchStatus());
    }
    // ── USB, Thunderbolt, đầu đọc thẻ ───────────────────
    private static void Ports(Rows r)
    {
        // Mỗi bộ điều khiển USB trên máy
        foreach (string ch in Wmi.Query("SELECT Name FROM Win32_USBController").Select(x => Wmi.Str(x, "Name")).Distinct())
            r.Add("Bộ điều khiển USB", ch);

        // Thunderbolt hiện dưới vài tên khác nhau tùy hãng: lọc theo từ khóa thay vì theo PNPClass
        List<string> tbt = Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%Thunderbolt%' OR Name LIKE '%USB4%'")
            .Select(x => Wmi.Str(x, "Name")).Where(n => n.Length > 0).Distinct().ToList();
        // Only the first three distinct matching names are listed.
        r.Add("Thunderbolt / USB4", tbt.Count > 0 ? string.Join(", ", tbt.Take(3)) : "Không có");

        // Card readers are found by either SD host class or name; duplicates are removed after the
        // note is appended.
        var rdr = PnP("PNPClass = 'SDHost' OR Name LIKE '%Card Reader%'");
        r.Add("Đầu đọc thẻ nhớ", rdr.Count > 0 ? string.Join(", ", rdr.Select(x => x.name + x.note).Distinct()) : "Không có");

        // The smart card row is added only when at least one reader is found.
        var smc = PnP("PNPClass = 'SmartCardReader'");
        if (smc.Count > 0) r.Add("Đầu đọc smart card", string.Join(", ", smc.Select(x => x.name + x.note).Distinct()));
    }

    // ── Bảo mật ─────────────────────────────────────────
    [DllImport("tbs.dll")] private static extern uint Tbsi_GetDeviceInfo(uint size, ref TPM_DEVICE_INFO info);

    /// <summary>
    /// Field order and 32-bit widths follow the TPM base services device info struct, and its size
    /// is passed as the first argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TPM_DEVICE_INFO { public uint structVersion, tpmVersion, tpmInterfaceType, tpmImpRevision; }

    /// <summary>
    /// Reads TPM presence and version, boot mode and Secure Boot state from the registry, VBS
    /// status from WMI, and biometric hardware through PnP.
    /// </summary>
    private static void Security(Rows r)
    {
        // --- TPM --------------------------------------------------------------------
        // WMI Win32_Tpm chỉ có trong namespace root\cimv2\Security\MicrosoftTpm (đòi quyền Admin).
        // Tbsi_GetDeviceInfo trả thẳng phiên bản TPM (1 = 1.2, 2 = 2.0) mà không cần quyền gì cả.
        TPM_DEVICE_INFO tpm = default;
        // The return code is 0 on success; a missing tbs.dll is forced to 1 so it takes the absent
        // branch.
        uint tbsRc;
        try { tbsRc = Tbsi_GetDeviceInfo((uint)Marshal.SizeOf<TPM_DEVICE_INFO>(), ref tpm); }
        catch (DllNotFoundException) { tbsRc = 1; }
        // On success, version 2 and 1 get explicit labels and any other version shows a plain
        // "Có".
        r.Add("TPM", tbsRc == 0 ? tpm.tpmVersion == 2 ? "Có, TPM 2.0" : tpm.tpmVersion == 1 ? "Có, TPM 1.2" : "Có"
            : "Không có hoặc đang tắt trong BIOS");

        // --- Secure Boot ------------------------------------------------------------
        // Registry SecureBoot\State trong HKLM là nơi Windows ghi sau lần boot gần nhất.
        using (RegistryKey? sb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
        {
            // The mere existence of the SecureBoot\State key is taken to mean UEFI boot.
            r.Add("Chế độ khởi động", sb != null ? "UEFI" : "Legacy (BIOS cũ)");
            // Only an integer value of 1 means enabled; any other integer means off, and a missing
            // or non-integer value means unsupported.
            r.Add("Secure Boot", sb?.GetValue("UEFISecureBootEnabled") is int enabled ? enabled == 1 ? "Bật" : "Tắt" : "Không hỗ trợ");
        }

        // --- VBS (Virtualization Based Security) ------------------------------------
        // VBS dùng Hyper-V để cách ly bộ nhớ nhạy cảm (Credential Guard).
        long vbs = Wmi.Num(Wmi.First("SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard",
                                     @"root\Microsoft\Windows\DeviceGuard"),
                           "VirtualizationBasedSecurityStatus");
        // Negative statuses add no row; 1 and 2 have labels and every other value shows as off.
        if (vbs >= 0) r.Add("Bảo mật dựa trên ảo hóa (VBS)", vbs switch
        {
            1 => "Đã bật nhưng chưa chạy", 2 => "Đang chạy", _ => "Tắt",
        });

        // --- Windows Hello: có cảm biến vân tay hay không ---------------------------
        r.Add("Đăng nhập vân tay (Windows Hello)", PnP("PNPClass = 'Biometric'").Count > 0
            ? "Có phần cứng hỗ trợ" : "Không có cảm biến vân tay");
    }

    // ── Pin ─────────────────────────────────────────────
    private static void Battery(Rows r)
    {
        using BatteryMonitor mon = new();
        // With no battery the section gets one row and returns before Refresh is called.
        if (!mon.HasBattery) { r.Add("Pin", "Không có (máy bàn hoặc pin bị tháo)"); return; }
        // Readings are refreshed once before the loop, so every value comes from the same moment.
        mon.Refresh();

        // Batteries are numbered only when there is more than one.
        int n = 0;
        foreach (BatteryReading b in mon.Batteries)
        {
            n++;
            r.Add(mon.Batteries.Count > 1 ? $"Pin {n}" : "Pin", b.DeviceName.Length > 0 ? b.DeviceName : "Pin");
            r.Sub("Hãng", b.Manufacturer);
            r.Sub("Số serial", b.Serial);
            r.Sub("Loại cell", b.Chemistry);
            if (b.ManufactureDate != null) r.Sub("Ngày sản xuất", ((DateOnly)b.ManufactureDate).ToString("dd/MM/yyyy"));

            // The Wh rows are skipped when capacities are relative or the design capacity is
            // unknown.
            if (!b.RelativeCapacity && b.DesignMWh > 0)
            {
                r.Sub("Dung lượng thiết kế", $"{b.DesignMWh / 1000.0:0.##} Wh");
                r.Sub("Dung lượng sạc đầy hiện tại", $"{b.FullMWh / 1000.0:0.##} Wh");
                // Wear is 100 minus health, floored at zero, so a health above 100% never shows
                // negative wear.
                r.Sub("Sức khỏe", $"{b.HealthPercent:0.#}%  (độ chai {Math.Max(0, 100 - b.HealthPercent):0.#}%)");
                // Charge is remaining over full capacity, capped at 100%: 21250 of 42500 mWh gives
                // 50%.
                if (b.FullMWh > 0) r.Sub("Mức pin hiện tại", $"{Math.Min(100, b.RemainingMWh * 100.0 / b.FullMWh):0}%  ({b.RemainingMWh / 1000.0:0.##} Wh)");
            }
            if (b.CycleCount > 0) r.Sub("Số lần sạc", b.CycleCount.ToString());
            if (!double.IsNaN(b.VoltageV)) r.Sub("Điện áp", $"{b.VoltageV:0.00} V");
            // Charging wins over discharging, which wins over plugged in; none of the three gives
            // "Không rõ".
            r.Sub("Trạng thái", b.Charging ? "Đang sạc" : b.Discharging ? "Đang dùng pin" : b.PowerOnline ? "Đang cắm sạc (không sạc thêm)" : "Không rõ");
            // NaN means no reading. Rates within 0.05 W of zero are hidden; positive rates read as
            // charging and negative ones as drain.
            if (!double.IsNaN(b.RateW) && Math.Abs(b.RateW) > 0.05)
                r.Sub("Công suất", b.RateW > 0 ? $"Sạc vào {b.RateW:0.#} W" : $"Tiêu thụ {-b.RateW:0.#} W");
            if (!double.IsNaN(b.TempC)) r.Sub("Nhiệt độ pin", $"{b.TempC:0.#} °C");
        }
    }

    /// <summary>
    /// Field order matches the Win32 MEMORYSTATUSEX layout, so it can be passed by ref to
    /// GlobalMemoryStatusEx once dwLength is set.
    /// </summary>
    internal struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>Hàng chính sát lề, hàng phụ thụt vào; hàng trống bị bỏ qua</summary>
    private sealed class Rows : List<(string Key, string Value)>
    {
        /// <summary>
        /// Hides List.Add, so null, empty or whitespace values never become rows and kept values
        /// are trimmed. Keys are not trimmed, so the indent from Sub survives.
        /// </summary>
        public new void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) base.Add((key, value.Trim()));
        }
        /// <summary>
        /// Sub-rows are marked only by the two leading spaces in the key; ToText counts them in the
        /// padding width.
        /// </summary>
        public void Sub(string key, string? value) => Add("  " + key, value);
    }
}
