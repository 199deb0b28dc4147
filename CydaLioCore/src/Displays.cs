using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CydaLio.Core;

/// <summary>
/// Danh sách màn hình đang bật: tên, kích thước (inch, từ EDID), độ phân giải và vị trí theo pixel
/// thật (physical), màn laptop hay màn rời. Đọc qua EnumDisplayDevices / EnumDisplaySettings,
/// EDID lấy trong Registry của thiết bị màn hình.
/// </summary>
public static class Displays
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
    private const int DISPLAY_DEVICE_ACTIVE = 0x1;

    /// <summary>Mọi màn hình đang xuất hình. Không đọc được thì trả danh sách rỗng.</summary>
    public static List<DisplayInfo> Read()
    {
        List<DisplayInfo> list = [];
        Dictionary<string, long> tech = OutputTechnologies();
        DISPLAY_DEVICE adapter = NewDevice();
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter = NewDevice())
        {
            // Mỗi "adapter" ở đây là một nguồn hình (\\.\DISPLAYn); chỉ lấy nguồn đang gắn vào desktop
            if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            DEVMODE dm = NewMode();
            if (!EnumDisplaySettingsEx(adapter.DeviceName, ENUM_CURRENT_SETTINGS, ref dm, 0)) continue;

            // Màn hình gắn vào nguồn này. Tên giao diện thiết bị có dạng
            // \\?\DISPLAY#DELA0B1#5&2a1b&0&UID4353#{e6f07b5f-...} → mã thiết bị DISPLAY\DELA0B1\5&2a1b&0&UID4353
            string monitorId = "", monitorText = "";
            DISPLAY_DEVICE mon = NewDevice();
            for (uint j = 0; EnumDisplayDevices(adapter.DeviceName, j, ref mon, EDD_GET_DEVICE_INTERFACE_NAME); j++, mon = NewDevice())
            {
                if ((mon.StateFlags & DISPLAY_DEVICE_ACTIVE) == 0) continue;
                monitorId = InstanceId(mon.DeviceID);
                monitorText = mon.DeviceString.Trim();
                break;
            }

            byte[]? edid = RawEdid(monitorId);
            string name = edid != null ? HardwareDetails.EdidText(edid, 0xFC) : "";
            // "Generic PnP Monitor" không nói lên gì, để trống cho nơi gọi tự đặt tên
            if (name.Length == 0 && !monitorText.StartsWith("Generic", StringComparison.OrdinalIgnoreCase)) name = monitorText;

            // VideoOutputTechnology: 0x80000000 = nối bên trong, 6 = LVDS, 11 = eDP, 13 = UDI nhúng
            bool isInternal = monitorId.Length > 0 && tech.TryGetValue(monitorId, out long t)
                && t is 0x80000000L or 6 or 11 or 13;

            list.Add(new DisplayInfo(name, edid != null ? Inches(edid) : 0, dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency,
                (adapter.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0, isInternal, edid != null ? PanelMaker(edid) : "",
                adapter.DeviceName, dm.dmPositionX, dm.dmPositionY, monitorId));
        }
        return list;
    }

    /// <summary>EDID gốc (ít nhất 128 byte) của màn có mã thiết bị <paramref name="monitorId"/>; null nếu không có.</summary>
    public static byte[]? RawEdid(string monitorId)
    {
        if (string.IsNullOrEmpty(monitorId)) return null;
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + monitorId + @"\Device Parameters");
            return k?.GetValue("EDID") is byte[] b && b.Length >= 128 ? b : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Các tần số quét card cho phép ở độ phân giải <paramref name="w"/> × <paramref name="h"/> trên nguồn
    /// <paramref name="device"/> (\\.\DISPLAYn). Mục đầu là tần số cao nhất (0 nếu không có chế độ nào),
    /// mục sau là toàn bộ tần số, giảm dần.
    /// </summary>
    public static (int MaxHz, List<int> AllHz) Modes(string device, int w, int h)
    {
        SortedSet<int> hz = [];
        DEVMODE dm = NewMode();
        for (int i = 0; EnumDisplaySettingsEx(device, i, ref dm, 0); i++, dm = NewMode())
            // 0 và 1 là "mặc định của phần cứng", không phải tần số thật
            if (dm.dmPelsWidth == w && dm.dmPelsHeight == h && dm.dmDisplayFrequency > 1) hz.Add(dm.dmDisplayFrequency);
        List<int> all = hz.Reverse().ToList();
        return (all.Count > 0 ? all[0] : 0, all);
    }

    /// <summary>Mã thiết bị màn hình → kiểu kết nối (WmiMonitorConnectionParams, InstanceName có đuôi "_0").</summary>
    private static Dictionary<string, long> OutputTechnologies()
    {
        Dictionary<string, long> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object?> x in Wmi.Query("SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams", @"root\wmi"))
        {
            string inst = Wmi.Str(x, "InstanceName");
            int cut = inst.LastIndexOf('_');
            if (cut > 0) map[inst[..cut]] = Wmi.Num(x, "VideoOutputTechnology");
        }
        return map;
    }

    private static string InstanceId(string interfaceName)
    {
        if (!interfaceName.StartsWith(@"\\?\", StringComparison.Ordinal)) return "";
        string s = interfaceName[4..];
        int guid = s.LastIndexOf("#{", StringComparison.Ordinal);
        if (guid > 0) s = s[..guid];
        return s.Replace('#', '\\');
    }

    /// <summary>Đường chéo (inch) từ kích thước ảnh tính bằng mm trong block thời gian đầu tiên, thiếu thì lấy số cm ở byte 21-22.</summary>
    private static double Inches(byte[] edid)
    {
        double wMm = edid[66] | ((edid[68] & 0xF0) << 4), hMm = edid[67] | ((edid[68] & 0x0F) << 8);
        if ((edid[54] == 0 && edid[55] == 0) || wMm <= 0 || hMm <= 0) { wMm = edid[21] * 10; hMm = edid[22] * 10; }
        return wMm > 0 && hMm > 0 ? Math.Round(Math.Sqrt(wMm * wMm + hMm * hMm) / 25.4, 1) : 0;
    }

    /// <summary>Hãng tấm nền theo mã PNP 3 chữ ở byte 8-9; hãng lạ thì trả luôn mã 3 chữ.</summary>
    private static string PanelMaker(byte[] edid)
    {
        string id = HardwareDetails.EdidVendor(edid);
        return id switch
        {
            "AUO" => "AU Optronics", "BOE" => "BOE", "LGD" => "LG Display", "SDC" => "Samsung Display",
            "SHP" => "Sharp", "CMN" or "INX" => "Innolux", "IVO" => "InfoVision", "CSO" => "CSOT",
            "NCP" => "Panda", "TMA" => "Tianma", _ => id,
        };
    }

    private static DISPLAY_DEVICE NewDevice() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
    private static DEVMODE NewMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    // ---- Win32 ----
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsExW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsEx(string device, int modeNum, ref DEVMODE dm, uint flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW dạng màn hình (220 byte): dmPosition nằm trong union thay cho các trường máy in.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
