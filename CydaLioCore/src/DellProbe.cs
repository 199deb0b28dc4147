/*
 * Builds a plain-text report on power, battery and firmware data. Run writes a header, then a
 * series of titled sections into one shared StringBuilder, and finally saves the buffer to outPath
 * and returns that path. Section catches any exception from its body, so a failed block adds only
 * one error line and the later sections still run. The namespace list that CollectNamespaces
 * gathers decides which namespaces DumpNamespace walks, so that section must run before them.
 * Query results and class instances are printed through DumpProperties and the recursive Format,
 * while DumpSmbiosOem parses the raw SMBIOS table.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Runtime.InteropServices;
namespace CydaLio.Core;

/// <summary>Dumps charging/power related WMI and SMBIOS information into a text report.</summary>
public static partial class DellProbe
{
    /// <summary>
    /// MaxInstances caps how many instances DumpNamespace prints per class; MaxArray caps how many
    /// array elements Format prints before appending ", ...".
    /// </summary>
    const int MaxInstances = 30, MaxArray = 64;

    /// <summary>
    /// Class-name prefixes whose instances DumpNamespace leaves out when dumping a namespace.
    /// </summary>
    static readonly string[] SkipValuePrefixes =
    [
        "MSNdis", "MSiSCSI", "MSFC", "MSFCoE", "MSStorageDriver",
        "MSDiskDriver", "MSSmBios_RawSMBiosTables", "WHEA", "MSPower_DeviceWake",
        "MSKeyboard", "MSMouse", "MSRedbook", "MSSerial", "MSParallel",
    ];

    public static string Run(string outPath)
    {
        var sb = new StringBuilder();
        // Local helper that writes to the same buffer Section uses, so header lines and section
        // output stay in order.
        void line(string s = "") => sb.AppendLine(s);

        line("===== CydaLio - DÒ THÔNG TIN SẠC / NGUỒN =====");
        line($"Thời gian : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        line("Quyền Admin: " + (Elevation.IsAdmin ? "có" : "KHÔNG (một số mục sẽ không đọc được)"));
        line("Windows   : " + Environment.OSVersion.VersionString);
        line();

        Section(sb, "THÔNG TIN MÁY", () =>
        {
            DumpQuery(sb, @"root\cimv2", "SELECT Manufacturer, Model, SystemSKUNumber FROM Win32_ComputerSystem");
            DumpQuery(sb, @"root\cimv2", "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber FROM Win32_BIOS");
            DumpQuery(sb, @"root\cimv2", "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard");
        });
        Section(sb, @"PIN (root\cimv2)", () =>
        {
            DumpQuery(sb, @"root\cimv2", "SELECT * FROM Win32_Battery");
            DumpQuery(sb, @"root\cimv2", "SELECT * FROM Win32_PortableBattery");
        });

        // Filled inside the next section; if that section throws partway, the filter below works
        // on whatever was gathered before the failure.
        var namespaces = new List<string>();
        Section(sb, "DANH SÁCH NAMESPACE WMI", () =>
        {
            CollectNamespaces(@"root", 0, namespaces);
            foreach (var n in namespaces)
                line("  " + n);
        });

        // Dump both root\WMI and everything that smells like a manufacturer namespace.
        var wanted = new List<string> { @"root\WMI" };
        // Keeps a path when any backslash-separated segment equals "dcim" or contains "dell",
        // ignoring case; for example root\dcim\sysman matches on its second segment.
        wanted.AddRange(namespaces.Where(n => n.Split('\\').Any(seg => seg.Equals("dcim", StringComparison.OrdinalIgnoreCase) || seg.Contains("dell", StringComparison.OrdinalIgnoreCase))));
        // Distinct with a case-insensitive comparer prints each namespace once, even when two
        // entries differ only in letter case.
        foreach (var ns in wanted.Distinct(StringComparer.OrdinalIgnoreCase))
            Section(sb, "NAMESPACE " + ns, () => DumpNamespace(sb, ns));

        Section(sb, "SMBIOS - CẤU TRÚC RIÊNG CỦA HÃNG (type ≥ 128)", () => DumpSmbiosOem(sb));

        line("===== HẾT =====");
        // UTF8Encoding(true) writes a byte-order mark, which helps editors show the Vietnamese
        // text correctly.
        File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(true));
        return outPath;
    }

    static void Section(StringBuilder sb, string title, Action body)
    {
        sb.AppendLine();
        sb.AppendLine(new string('=', 90));
        sb.AppendLine("## " + title);
        sb.AppendLine(new string('=', 90));
        // The catch takes any exception type, so one failing section cannot abort the whole
        // report.
        try { body(); }
        catch (Exception ex) { sb.AppendLine($"  !! Lỗi: {ex.GetType().Name}: {ex.Message}"); }
    }

    // --------------------------------------------------------------- namespaces

    static void CollectNamespaces(string ns, int depth, List<string> result)
    {
        result.Add(ns);
        // The root is depth 0. Namespaces down to depth 4 are recorded, but the children of
        // depth-4 namespaces are never listed.
        if (depth >= 4) return;
        try
        {
            // Each __NAMESPACE instance is one direct child, and its Name property is the child's
            // final path segment.
            using var root = new ManagementClass(new ManagementScope(ns), new ManagementPath("__NAMESPACE"), null);
            foreach (ManagementObject child in root.GetInstances())
            using (child)
                CollectNamespaces($@"{ns}\{child["Name"]}", depth + 1, result);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // The failure is recorded as an entry in the same list, so it also appears in the
            // printed namespace list.
            result.Add(ns + "\\  (không đọc được: " + ex.Message.Trim() + ")");
        }
    }

    static void DumpQuery(StringBuilder sb, string ns, string wql)
    {
        sb.AppendLine($"-- {ns}: {wql}");
        try
        {
            // The 10-second timeout bounds each call, so a slow provider cannot stall the report
            // indefinitely.
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql),
                new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = false });
            int n = 0;
            foreach (ManagementObject o in searcher.Get())
            using (o)
            {
                n++;
                sb.AppendLine($"   [{n}]");
                DumpProperties(sb, o.Properties, "      ");
            }
            // Marks an empty result explicitly, so it is not confused with a query that never ran.
            if (n == 0) sb.AppendLine("   (không có bản ghi)");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            sb.AppendLine($"   !! {ex.Message.Trim()}");
        }
    }

    static string Params(ManagementBaseObject? p)
    {
        if (p is null) return "";
        var parts = new List<string>();
        foreach (PropertyData q in p.Properties)
        {
            // Uses the CIMTYPE qualifier when it is present and falls back to the .NET type.
            // Arrays get their MAX qualifier in brackets, for example "Data: uint8[32]", or "[]"
            // when there is no MAX.
            string type = q.Qualifiers.Cast<QualifierData>().FirstOrDefault(x => x.Name == "CIMTYPE")?.Value?.ToString() ?? q.Type.ToString();
            string max = q.Qualifiers.Cast<QualifierData>().FirstOrDefault(x => x.Name == "MAX")?.Value?.ToString() ?? "";
            parts.Add(q.Name + ": " + type + (q.IsArray ? "[" + max + "]" : ""));
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Mọi lớp của namespace: phương thức (tham số vào → ra) và tối đa MaxInstances bản ghi mỗi lớp.
    /// Lớp hệ thống (__…) bị bỏ; lớp có tên bắt đầu bằng SkipValuePrefixes không in bản ghi. Lớp
    /// không có phương thức lẫn bản ghi thì không in gì.
    /// </summary>
    static void DumpNamespace(StringBuilder sb, string ns)
    {
        // EnumerateDeep makes GetSubclasses return classes at every depth, not just the direct
        // children of the namespace root.
        var opts = new System.Management.EnumerationOptions { EnumerateDeep = true, Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = false };
        // An empty ManagementPath binds to the namespace itself, so its subclasses are all the
        // classes defined in it.
        using var root = new ManagementClass(new ManagementScope(ns), new ManagementPath(), null);
        int shown = 0;
        foreach (ManagementClass c in root.GetSubclasses(opts))
        using (c)
        {
            string name = c.ClassPath.ClassName;
            if (name.StartsWith("__", StringComparison.Ordinal)) continue;
            // Output is collected per class first, so the "-- name" header is written only when
            // there is something to show.
            var part = new StringBuilder();
            try
            {
                foreach (MethodData m in c.Methods)
                    part.AppendLine($"   phương thức {m.Name}({Params(m.InParameters)}) → ({Params(m.OutParameters)})");
                if (!SkipValuePrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    int n = 0;
                    // Chỉ bản ghi của chính lớp này; lớp con tự in khi tới lượt
                    using var instances = c.GetInstances(new System.Management.EnumerationOptions { EnumerateDeep = false, Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = false });
                    foreach (ManagementObject o in instances)
                    using (o)
                    {
                        // The counter is incremented before the check, so fetching instance 31
                        // prints the truncation note and stops without printing that instance.
                        if (++n > MaxInstances) { part.AppendLine($"   ... (chỉ in {MaxInstances} bản ghi đầu)"); break; }
                        part.AppendLine($"   [{n}]");
                        DumpProperties(part, o.Properties, "      ");
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
            {
                part.AppendLine($"   !! {ex.Message.Trim()}");
            }
            // A class with no methods, no instances and no error is dropped entirely.
            if (part.Length == 0) continue;
            shown++;
            sb.AppendLine($"-- {name}");
            sb.Append(part);
        }
        if (shown == 0) sb.AppendLine("  (không có lớp nào có phương thức hoặc bản ghi)");
    }

    static void DumpProperties(StringBuilder sb, PropertyDataCollection props, string indent)
    {
        foreach (PropertyData p in props)
        {
            // Null properties are skipped only at this top level; inside embedded objects, Format
            // prints them as (null).
            if (p.Value is null) continue;
            sb.AppendLine($"{indent}{p.Name} = {Format(p.Value)}");
        }
    }

    static string Format(object? v)
    {
        switch (v)
        {
            case null:
                return "(null)";
            case byte[] b:
            {
                // nonZero counts the whole array, but the hex covers only the first 256 bytes with
                // trailing zeros trimmed. For {01,00,02,00,00} the output is "byte[5] (khác 0: 2)
                // 01 00 02".
                int nonZero = b.Count(x => x != 0);
                int show = Math.Min(b.Length, 256);
                int end = show - 1;
                while (end >= 0 && b[end] == 0) end--;
                string hex = end < 0 ? "(toàn 0)" : BitConverter.ToString(b, 0, end + 1).Replace('-', ' ');
                // " ..." is appended only when the array is longer than 256 bytes and contains at
                // least one non-zero byte anywhere.
                return $"byte[{b.Length}] (khác 0: {nonZero}) {hex}" + (b.Length > show && nonZero > 0 ? " ..." : "");
            }
            case ManagementBaseObject o:
                // Embedded objects are matched before the Array case and are rendered recursively
                // as name=value pairs.
                return "{ " + string.Join("; ", o.Properties.Cast<PropertyData>().Select(p => p.Name + "=" + Format(p.Value))) + " }";
            case Array a:
                // Elements are formatted recursively, and only the first MaxArray of them are
                // shown.
                return $"[{a.Length}] " + string.Join(", ", a.Cast<object>().Take(MaxArray).Select(Format)) + (a.Length > MaxArray ? ", ..." : "");
            case string s:
                return "\"" + s.Trim() + "\"";
            case sbyte or byte or short or ushort or int or uint or long or ulong:
            {
                // Casting to the unsigned type of the same width makes the hex show the raw bits:
                // int -1 gives "-1 (0xFFFFFFFF)" and sbyte -1 gives "(0xFF)".
                ulong bits = v switch
                {
                    sbyte x => (byte)x,
                    byte x => x,
                    short x => (ushort)x,
                    ushort x => x,
                    int x => (uint)x,
                    uint x => x,
                    long x => (ulong)x,
                    ulong x => x,
                    _ => 0UL,
                };
                return $"{Convert.ToString(v, CultureInfo.InvariantCulture)} (0x{bits:X})";
            }
            case IFormattable f when v is not bool:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return v.ToString() ?? "";
        }
    }

    // ----------------------------------------------------------------- SMBIOS

    [DllImport("kernel32.dll")]
    static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    static void DumpSmbiosOem(StringBuilder sb)
    {
        // Packs the four ASCII letters into a uint with 'R' in the highest byte.
        const uint RSMB = 'R' << 24 | 'S' << 16 | 'M' << 8 | 'B';
        // Calling with a null buffer and size 0 returns the required buffer size; a result of 0
        // means the table could not be read.
        uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (size == 0) { sb.AppendLine("  Không đọc được bảng SMBIOS."); return; }
        var data = new byte[size];
        if (GetSystemFirmwareTable(RSMB, 0, data, size) == 0) { sb.AppendLine("  Không đọc được bảng SMBIOS."); return; }

        int offset = 8; // skip RawSMBIOSData header
        // Bytes 4–7 of the 8-byte header hold the table length. Capping it at the returned size
        // keeps the parser inside the buffer.
        int tableEnd = (int)Math.Min(size, 8 + BitConverter.ToUInt32(data, 4));
        var seen = new SortedDictionary<int, int>();
        while (offset + 4 <= tableEnd)
        {
            int type = data[offset], length = data[offset + 1];
            int handle = BitConverter.ToUInt16(data, offset + 2);
            // A length under 4 cannot hold the type, length and handle fields, and an overrun
            // means the data is corrupt, so parsing stops.
            if (length < 4 || offset + length > tableEnd) break;
            int strStart = offset + length, p = strStart;
            while (p + 1 < tableEnd && !(data[p] == 0 && data[p + 1] == 0)) p++;
            // Empty entries are dropped, so a structure with no strings yields an empty array.
            var strings = Encoding.ASCII.GetString(data, strStart, Math.Max(0, p - strStart))
                .Split('\0', StringSplitOptions.RemoveEmptyEntries);
            // Every structure type is counted for the summary line, including types that are not
            // printed.
            seen[type] = seen.GetValueOrDefault(type) + 1;
            // Only types 128 and above are printed, as the formatted area in hex followed by
            // strings numbered from 1.
            if (type >= 128 && type != 127)
            {
                sb.AppendLine($"  Type {type} (0x{type:X2}), handle 0x{handle:X4}, dài {length}:");
                sb.AppendLine("     " + BitConverter.ToString(data, offset, length).Replace('-', ' '));
                for (int i = 0; i < strings.Length; i++)
                    sb.AppendLine($"     chuỗi {i + 1}: \"{strings[i]}\"");
            }
            if (type == 127) break; // end-of-table
            // The next structure starts just past the two terminating NUL bytes.
            offset = p + 2;
        }
        // SortedDictionary lists the types in ascending order, for example "0×1, 1×1, 127×1".
        sb.AppendLine("  Thống kê type: " + string.Join(", ", seen.Select(kv => $"{kv.Key}×{kv.Value}")));
    }
}
