/*
 * Reads and changes Windows activation state through WMI classes in root\cimv2. Query gathers the
 * firmware-embedded key and the first activated license, or else the first Windows license, into a
 * LicenseInfo. StatusText, Channel and KeyEdition turn those fields into Vietnamese labels.
 * InstallAndActivate clears the stored key and KMS host, installs a key, finds the matching
 * license by its last five characters and asks it to activate, recording every call through Step.
 * Errors maps hex error strings to explanations.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Management;

namespace CydaLio.Services;

/// <summary>
/// Reads and repairs Windows activation through SoftwareLicensingService. Each step is logged
/// with its error code instead of being swallowed.
/// </summary>
public static class WinLicense
{
    private const string Cim = @"root\cimv2";
    /// <summary>
    /// Both SoftwareLicensingProduct queries filter on this ApplicationID, so only licenses
    /// registered under this one application are considered.
    /// </summary>
    private const string WinAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

    /// <summary>
    /// Reads a property as trimmed text. A missing property, a null value or any access exception
    /// all yield "", which Query treats as "absent".
    /// </summary>
    private static string S(ManagementBaseObject o, string name)
    {
        try { return o[name]?.ToString()?.Trim() ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Returns -1 for a null or unreadable property. StatusText maps -1 to its default "unreadable"
    /// label.
    /// </summary>
    private static long D(ManagementBaseObject o, string name)
    {
        try { return o[name] == null ? -1 : Convert.ToInt64(o[name]); } catch { return -1; }
    }

    /// <summary>Caption such as "Microsoft Windows 11 Pro". Used to tell the user which edition is installed.</summary>
    public static string OsCaption()
    {
        // Returns the Caption of the first Win32_OperatingSystem instance. A WMI failure or an
        // empty result set falls through to the "unknown" text.
        try
        {
            using var s = new ManagementObjectSearcher(Cim, "SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementObject o in s.Get()) return S(o, "Caption");
        }
        catch { }
        return "Không xác định";
    }

    /// <summary>Clears the old key and KMS settings, installs the given key and activates it. Returns a human-readable log.</summary>
    public static string InstallAndActivate(string key)
    {
        var log = new System.Text.StringBuilder();
        ManagementObject? svc = null;
        // The service lookup is not wrapped in a try. A failing query, or finding no instance,
        // throws to the caller instead of adding a log line.
        using (var s = new ManagementObjectSearcher(Cim, "SELECT * FROM SoftwareLicensingService"))
            foreach (ManagementObject o in s.Get()) { svc = o; break; }
        if (svc == null) throw new Exception("Không truy cập được dịch vụ bản quyền của Windows (SoftwareLicensingService)");

        // Both clearing steps ignore their result, so a failure is logged and the install still
        // proceeds.
        Step(log, "Xóa key cũ khỏi registry", () => svc.InvokeMethod("ClearProductKeyFromRegistry", null));
        Step(log, "Xóa cấu hình máy chủ KMS cũ", () => svc.InvokeMethod("ClearKeyManagementServiceMachine", null));

        // The key install is the only step that aborts on failure; it returns the log written so
        // far.
        if (!Step(log, "Nạp key BIOS", () => svc.InvokeMethod("InstallProductKey", new object[] { key }))) return log.ToString();
        Step(log, "Làm mới trạng thái bản quyền", () => svc.InvokeMethod("RefreshLicenseStatus", null));

        // The key must have at least five characters, otherwise Substring throws. For a key ending
        // in "-ABCDE", tail is "ABCDE".
        string tail = key.Substring(key.Length - 5);
        ManagementObject? prod = null;
        // PartialProductKey holds the last five characters of an installed key. A case-insensitive
        // comparison with tail therefore picks the license that was just installed.
        using (var s = new ManagementObjectSearcher(Cim, "SELECT ID, PartialProductKey FROM SoftwareLicensingProduct WHERE ApplicationID='" + WinAppId + "' AND PartialProductKey IS NOT NULL"))
            foreach (ManagementObject o in s.Get())
                if (string.Equals(S(o, "PartialProductKey"), tail, StringComparison.OrdinalIgnoreCase)) { prod = o; break; }
        // This message is appended directly because it is not a Step. When no license matches,
        // activation is skipped.
        if (prod == null) { log.AppendLine("✗ Không tìm thấy giấy phép vừa nạp"); return log.ToString(); }

        // The activation result does not change the flow. A refresh follows either way so the
        // reported status is current.
        Step(log, "Kích hoạt online với Microsoft", () => prod.InvokeMethod("Activate", null));
        Step(log, "Làm mới trạng thái bản quyền", () => svc.InvokeMethod("RefreshLicenseStatus", null));
        return log.ToString();
    }

    /// <summary>
    /// Returns true only if the action ran without throwing, and writes one ✓ or ✗ line. WMI and
    /// COM codes are cast to uint and printed as 8-digit hex, matching the keys in Errors. For
    /// example, ErrorCode -1073418218 becomes 0xC004E016.
    /// </summary>
    private static bool Step(System.Text.StringBuilder log, string name, Action a)
    {
        try { a(); log.AppendLine("✓ " + name); return true; }
        catch (ManagementException me) { log.AppendLine("✗ " + name + ": lỗi 0x" + ((uint)me.ErrorCode).ToString("X8") + " - " + me.Message.Trim()); }
        catch (System.Runtime.InteropServices.COMException ce) { log.AppendLine("✗ " + name + ": lỗi 0x" + ((uint)ce.ErrorCode).ToString("X8") + " - " + ce.Message.Trim()); }
        catch (Exception ex) { log.AppendLine("✗ " + name + ": " + ex.Message.Trim()); }
        return false;
    }

    /// <summary>
    /// Runs two independent queries. If the first fails, Query returns at once with WmiOk false. If
    /// the second fails, any BIOS key data already read is kept.
    /// </summary>
    public static LicenseInfo Query()
    {
        var li = new LicenseInfo();
        // 1) key gốc theo máy mainboard
        try
        {
            using var s = new ManagementObjectSearcher(Cim, "SELECT OA3xOriginalProductKey, OA3xOriginalProductKeyDescription FROM SoftwareLicensingService");
            // Stops at the first non-empty OA3x key. If every instance is empty, the values from
            // the last instance remain.
            foreach (ManagementObject o in s.Get())
            {
                li.BiosKey = S(o, "OA3xOriginalProductKey");
                li.BiosKeyDesc = S(o, "OA3xOriginalProductKeyDescription");
                if (li.BiosKey != "") break;
            }
        }
        catch { li.WmiOk = false; return li; }

        // 2) các sản phẩm Windows đã cài giấy phép
        try
        {
            using var s = new ManagementObjectSearcher(Cim,
                "SELECT LicenseStatus, Description, PartialProductKey FROM SoftwareLicensingProduct " +
                "WHERE PartialProductKey IS NOT NULL AND ApplicationID='" + WinAppId + "'");
            foreach (ManagementObject o in s.Get())
            {
                string desc = S(o, "Description");
                if (desc.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) < 0) continue;
                li.ProductCount++;
                int st = (int)D(o, "LicenseStatus");
                // The first Windows product is recorded as a fallback, so an unactivated machine
                // still reports a key, description and status.
                if (li.Partial == "") { li.Partial = S(o, "PartialProductKey"); li.Description = desc; li.Status = st; }
                // Status 1 overwrites the fallback and ends the scan. ProductCount then counts
                // only the products up to and including the activated one.
                if (st == 1)
                {
                    li.Activated = true; li.Status = 1;
                    li.Partial = S(o, "PartialProductKey");
                    li.Description = desc;
                    break;
                }
            }
        }
        catch { li.WmiOk = false; }
        return li;
    }

    /// <summary>
    /// Covers LicenseStatus 0 to 6. The -1 from D, or any other value, gets the unreadable label.
    /// </summary>
    public static string StatusText(int st) => st switch
    {
        0 => "Chưa kích hoạt", 1 => "Đã kích hoạt", 2 => "Đang dùng thử",
        3 => "Hết hạn dùng thử", 4 => "Không chính hãng", 5 => "Cần kích hoạt lại",
        6 => "Đang gia hạn", _ => "Không đọc được",
    };

    public static string Channel(LicenseInfo li)
    {
        string d = li.Description.ToUpperInvariant();
        // IsKms is tested before the OEM and RETAIL substrings, so a KMS license is labelled
        // Volume even if its description contains those words.
        if (li.IsKms) return "Volume / KMS (thường là crack)";
        if (d.Contains("OEM")) return "OEM (key theo máy)";
        if (d.Contains("RETAIL")) return "Retail (key bán lẻ / bản quyền số)";
        return "-";
    }

    /// <summary>Description is an internal id such as "Windows(R), CoreSingleLanguage edition". Turn it into a readable name.</summary>
    public static string KeyEdition(string desc)
    {
        // Order matters: a specific substring is tested before any general one it contains. For
        // example, "professionaleducation" is tested before "professional", and
        // "coresinglelanguage" before "core". Unmatched text is returned trimmed.
        if (string.IsNullOrEmpty(desc)) return "";
        string d = desc.ToLowerInvariant();
        if (d.Contains("coresinglelanguage")) return "Windows Home Single Language";
        if (d.Contains("corecountryspecific")) return "Windows Home China";
        if (d.Contains("professionaleducation")) return "Windows Pro Education";
        if (d.Contains("professionalworkstation")) return "Windows Pro for Workstations";
        if (d.Contains("professional")) return "Windows Pro";
        if (d.Contains("core")) return "Windows Home";
        if (d.Contains("enterprise")) return "Windows Enterprise";
        if (d.Contains("education")) return "Windows Education";
        return desc.Trim();
    }

    /// <summary>
    /// Keys use the "0x" plus 8 uppercase hex digits form that Step writes. The comparer ignores
    /// case, so "0xc004e016" also matches. Two codes share the admin-rights text.
    /// </summary>
    public static readonly Dictionary<string, string> Errors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0xC004E016"] = "Key không hợp lệ với phiên bản Windows đang cài (vd: key Home nhưng máy chạy Pro)",
        ["0xC004F069"] = "Key không dành cho phiên bản Windows này",
        ["0xC004F050"] = "Key không hợp lệ",
        ["0xC004C003"] = "Key bị máy chủ Microsoft chặn",
        ["0xC004C008"] = "Key đã được dùng quá số lần cho phép",
        ["0xC004C060"] = "Key không còn được Microsoft hỗ trợ",
        ["0xC004F074"] = "Không liên hệ được máy chủ KMS (tàn dư crack)",
        ["0x8007232B"] = "Không tìm thấy máy chủ KMS",
        ["0xC004F213"] = "Không tìm thấy giấy phép cho phần cứng này (thường do thay mainboard)",
        ["0xC004F012"] = "Dịch vụ cấp phép thiếu dữ liệu",
        ["0x80072F8F"] = "Lỗi kết nối bảo mật - thường do sai ngày giờ hệ thống",
        ["0x80072EE7"] = "Không kết nối được máy chủ Microsoft (lỗi mạng / DNS)",
        ["0x8007251D"] = "Không tìm thấy máy chủ kích hoạt (lỗi mạng)",
        ["0x80070005"] = "Thiếu quyền Admin",
        ["0xC004F025"] = "Thiếu quyền Admin",
    };
}
