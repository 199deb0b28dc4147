/*
 * Reads firmware tables by first asking for the size and then copying into a pinned managed array.
 * The SMBIOS walk keeps the first usable serial of each structure type 1, 2 and 3, and prefers
 * them in that order. Activation reports the genuine state from slwga.dll and a masked view of the
 * key in the MSDM table.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CydaLio.Core;

// Đọc bảng SMBIOS raw (provider "RSMB") và lấy serial thật từ cấu trúc Type 1, rồi Type 2, rồi Type 3.
internal static class Smbios
{
    [DllImport("kernel32.dll")] internal static extern uint GetSystemFirmwareTable(uint provider, uint tableId, IntPtr buffer, uint size);

    public static string SystemSerial()
    {
        const uint RSMB = 0x52534D42U;        // 'RSMB' -- provider SMBIOS
        uint need = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
        if (need == 0)
            return "";
        var buf = new byte[need];
        var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            if (GetSystemFirmwareTable(RSMB, 0, handle.AddrOfPinnedObject(), need) == 0)
                return "";
        }
        finally
        {
            handle.Free();
        }
        // Bytes 4 to 7 give the table length; adding the 8-byte header and capping at the array
        // size keeps a bad length from reading past the buffer.
        int total = Math.Min(buf.Length, 8 + BitConverter.ToInt32(buf, 4)); // bộ nhớ SMBIOS sau 8 byte
        int p = 8;
        var serials = new Dictionary<byte, string>();
        while (p + 4 <= total)
        {
            byte type = buf[p];
            byte structLen = buf[p + 1];
            // A formatted part shorter than its 4-byte header, or one running past the table,
            // stops parsing.
            if (structLen < 4 || p + structLen > total)
                break;
            var strings = new List<string>();
            int end = p + structLen;
            while (end < total)          // vùng string: 0-terminated, kết thúc bằng 0,0
            {
                int start = end;
                while (end < total && buf[end] != 0)
                    end++;
                // An empty string right after the formatted part means the structure has no
                // strings and ends with two zero bytes, so both are skipped.
                if (end == start)
                {
                    end += 2;
                    break;
                }
                strings.Add(Encoding.ASCII.GetString(buf, start, end - start).Trim());
                end++;
                // A second zero after a terminator closes the string area, leaving end at the next
                // structure.
                if (end < total && buf[end] == 0)
                {
                    end++;
                    break;
                }
            }
            if ((type == 1 || type == 2 || type == 3) && structLen > 7)
            {
                // Offset 7 is a 1-based index into the strings, so index 2 picks strings[1]; 0 or
                // an out-of-range index gives an empty string.
                byte idx = buf[p + 7];
                string s = (idx > 0 && idx <= strings.Count) ? strings[idx - 1] : "";
                if (IsRealSerial(s) && !serials.ContainsKey(type))
                    serials[type] = s;
            }
            if (type == 127)
                break;
            p = end;
        }
        foreach (var t in new byte[] { 1, 2, 3 })
            if (serials.TryGetValue(t, out var v))
                return v;
        return "";
    }

    private static bool IsRealSerial(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return false;
        string v = s.Trim();
        foreach (var ph in new[] { "To be filled by O.E.M.", "Default string", "System Serial Number",
                                   "Chassis Serial Number", "Base Board Serial Number", "Not Specified",
                                   "Not Available", "None", "Invalid", "-" })
            if (v.Equals(ph, StringComparison.OrdinalIgnoreCase))
                return false;
        // Beyond the placeholder list, a value of only zeros and whitespace, such as "0000 0000",
        // is rejected.
        return v.Any(c => c != '0' && !char.IsWhiteSpace(c));
    }
}

// Trạng thái kích hoạt qua slwga.dll trực tiếp
// + đọc MSDM (OEM product key nhúng trong BIOS).
internal static class Activation
{
    private static Guid WindowsAppId = new("55c92734-d682-4d71-983e-d6ec3f16059f");

    [DllImport("slwga.dll")]
    private static extern int SLIsGenuineLocal(ref Guid appId, out int genuineState, IntPtr options);

    public static string StatusText()
    {
        try
        {
            int hr = SLIsGenuineLocal(ref WindowsAppId, out int state, IntPtr.Zero);
            if (hr != 0)
                return "Không xác định";
            return state switch
            {
                0 => "Đã kích hoạt",
                1 => "Chưa kích hoạt",
                2 => "Bị can thiệp (tampered)",
                3 => "Đã hết hạn / không hợp lệ",
                _ => "Không xác định",
            };
        }
        catch (DllNotFoundException) { return "Không xác định"; }
        catch (EntryPointNotFoundException) { return "Không xác định"; }
    }

    public static string OemKeyText()
    {
        string key = ReadOemKey();
        // Only a 29-character key is reported, and only its last five characters are shown.
        return key.Length == 29 ? "Có (XXXXX-XXXXX-XXXXX-XXXXX-" + key[^5..] + ")" : "Không có";
    }

    public static string ReadOemKey()
    {
        const uint ACPI = 0x41435049U;
        const uint MSDM = 0x4D44534DU;
        uint need = Smbios.GetSystemFirmwareTable(ACPI, MSDM, IntPtr.Zero, 0);
        // Fewer than 85 bytes cannot hold the 29 bytes read from offset 56, since 56 + 29 = 85.
        if (need < 85)
            return "";
        var buf = new byte[need];
        var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            if (Smbios.GetSystemFirmwareTable(ACPI, MSDM, handle.AddrOfPinnedObject(), need) == 0)
                return "";
        }
        finally
        {
            handle.Free();
        }
        // Zero bytes and spaces are trimmed from both ends, so a padded short key fails the
        // 29-length check in OemKeyText.
        return Encoding.ASCII.GetString(buf, 56, 29).Trim('\0', ' ');
    }
}
