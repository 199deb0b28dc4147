/*
 * Finds and reads a Windows Precision Touchpad through the raw input and HID parser APIs. Present
 * scans the raw input device list for a HID device with the touch pad usage, and Register sends
 * that device's WM_INPUT messages to a window. Read takes each WM_INPUT lParam, loads and caches
 * the device's report layout through Load, and extracts touching fingers, contact count and
 * primary button from every report in the packet. Coordinates are scaled to 0..1 from each
 * finger's logical range, and ToMm derives the pad size in millimetres from the HID physical
 * units.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CydaLio.Services;

/// <summary>
/// Touchpad Precision (báo cáo HID thô): đọc vị trí các ngón chạm, số ngón và nút bấm qua hid.dll.
/// Chỉ đọc input, không thay đổi trạng thái thiết bị.
/// </summary>
public static class PtpRaw
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST
    {
        public nint Device;
        public uint Type;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_VALUE_CAPS     // 72 bytes
    {
        public ushort UsagePage;
        public byte ReportID, IsAlias;
        public ushort BitField, LinkCollection, LinkUsage, LinkUsagePage;
        public byte IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
        public ushort BitSize, ReportCount, R1, R2, R3, R4, R5;
        public uint UnitsExp, Units;
        public int LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
        public ushort UsageMin, UsageMax, StringMin, StringMax, DesignatorMin, DesignatorMax, DataIndexMin, DataIndexMax;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
            NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
            NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    /// <summary>
    /// One finger slot of the device, identified by its HID link collection, with the logical
    /// ranges of its X and Y values.
    /// </summary>
    public class Finger
    {
        public ushort Coll;
        public int XMin, XMax, YMin, YMax;
    }

    public class Dev
    {
        /// <summary>
        /// Preparsed HID data allocated in Load; it stays allocated while the Dev is cached,
        /// because every parsing call in Read needs it.
        /// </summary>
        public nint Pre;
        public bool HasId, HasCount;
        /// <summary>
        /// Link collection that carries the ContactCount value, which is read once per report.
        /// </summary>
        public ushort CountColl;
        public double WidthMm, HeightMm;
        public List<Finger> Fingers = new();
    }

    public class Contact
    {
        public uint Id;          // ContactID phần cứng (bền giữa các frame), không phải chỉ số vòng lặp
        public double X, Y;      // 0..1
    }

    /// <summary>
    /// Keyed by raw input device handle. A device whose Load failed is stored as null, so later
    /// messages from it return at once without reloading.
    /// </summary>
    private static readonly Dictionary<nint, Dev> cache = new();
    /// <summary>
    /// HID parser status for success; every HidP call here is compared against it.
    /// </summary>
    private const int OK = 0x00110000;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDI_DEVICEINFO = 0x2000000B;

    /// <summary>
    /// Size of RAWINPUTHEADER: two 32-bit fields followed by two pointer-sized fields, which is 24
    /// bytes in a 64-bit process and 16 in a 32-bit one.
    /// </summary>
    private static uint HeaderSize => (uint)(8 + 2 * nint.Size);

    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] d, uint n, uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(nint h, uint cmd, nint data, ref uint size, uint headerSize);
    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceInfo(nint dev, uint cmd, nint data, ref uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceList(nint list, ref uint n, uint size);
    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint pre, out HIDP_CAPS caps);
    [DllImport("hid.dll")] private static extern int HidP_GetValueCaps(int type, [Out] HIDP_VALUE_CAPS[] caps, ref ushort len, nint pre);
    [DllImport("hid.dll")] private static extern int HidP_GetUsageValue(int type, ushort page, ushort link, ushort usage, out uint val, nint pre, byte[] rep, uint len);
    [DllImport("hid.dll")] private static extern int HidP_GetUsages(int type, ushort page, ushort link, [Out] ushort[] list, ref uint len, nint pre, byte[] rep, uint replen);

    public static bool Present()
    {
        try
        {
            uint n = 0, sz = (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICELIST));
            GetRawInputDeviceList(IntPtr.Zero, ref n, sz);
            if (n == 0) return false;
            var buf = Marshal.AllocHGlobal((int)(n * sz));
            try
            {
                if (GetRawInputDeviceList(buf, ref n, sz) == uint.MaxValue) return false;
                for (int i = 0; i < n; i++)
                {
                    var d = (RAWINPUTDEVICELIST)Marshal.PtrToStructure(buf + i * (int)sz, typeof(RAWINPUTDEVICELIST))!;
                    if (d.Type != 2) continue;
                    var info = Marshal.AllocHGlobal(64);
                    try
                    {
                        // RID_DEVICE_INFO needs cbSize set. For a HID entry, the usage page and
                        // usage sit at offsets 20 and 22, after the size, type, vendor, product
                        // and version fields.
                        Marshal.WriteInt32(info, 0, 32);
                        uint si = 32;
                        if (GetRawInputDeviceInfo(d.Device, RIDI_DEVICEINFO, info, ref si) == uint.MaxValue) continue;
                        ushort up = (ushort)Marshal.ReadInt16(info, 20), us = (ushort)Marshal.ReadInt16(info, 22);
                        // Digitizer page 0x0D with usage 0x05 is the touch pad collection. The
                        // first match ends the scan, and exceptions anywhere in the scan also give
                        // false.
                        if (up == 0x0D && us == 0x05) return true;
                    }
                    finally { Marshal.FreeHGlobal(info); }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { }
        return false;
    }

    /// <summary>Đăng ký nhận WM_INPUT của touchpad vào cửa sổ hwnd.</summary>
    public static bool Register(nint hwnd)
    {
        var d = new[]
        {
            new RAWINPUTDEVICE { UsagePage = 0x0D, Usage = 0x05, Flags = 0, Target = hwnd }
        };
        try { return RegisterRawInputDevices(d, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))); }
        catch { return false; }
    }

    internal static double ToMm(int phys, uint units, uint exp)
    {
        if (phys <= 0) return 0;
        // The unit exponent is a signed 4-bit nibble: 0..7 stay as they are and 8..15 become
        // -8..-1, so 0xE means 10^-2.
        int e = (int)(exp & 0xF); if (e > 7) e -= 16;
        double len = phys * Math.Pow(10, e);                      // quy về đơn vị cơ sở
        uint u = units & 0xF;
        // The length nibble (bits 4..7) must be 1. The system nibble then selects 1 for
        // centimetres (times 10) or 3 for inches (times 25.4), and any other value gives 0.
        // Example: phys 1050 with units 0x11 and exponent 0xE gives 10.5 cm, which is 105 mm; phys
        // 400 with units 0x13 gives 4 in, which is 101.6 mm.
        if (((units >> 4) & 0xF) != 1) return 0;                  // chỉ hệ Centimeter
        return u == 0x1 ? len * 10 : u == 0x3 ? len * 25.4 : 0;
    }

    private static Dev? Load(nint device)
    {
        uint si = 0;
        GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, IntPtr.Zero, ref si);
        if (si == 0) return null;
        var pre = Marshal.AllocHGlobal((int)si);
        if (GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, pre, ref si) == uint.MaxValue) { Marshal.FreeHGlobal(pre); return null; }
        // Each failure path frees pre, because only a returned Dev keeps it.
        if (HidP_GetCaps(pre, out var caps) != OK) { Marshal.FreeHGlobal(pre); return null; }
        ushort n = caps.NumberInputValueCaps;
        var vcs = new HIDP_VALUE_CAPS[Math.Max((int)n, 1)];
        if (n == 0 || HidP_GetValueCaps(0, vcs, ref n, pre) != OK) { Marshal.FreeHGlobal(pre); return null; }

        var dev = new Dev { Pre = pre };
        var phys = new Dictionary<ushort, HIDP_VALUE_CAPS>();
        foreach (var vc in vcs)
        {
            // The first pass indexes Y caps by link collection and records whether ContactID
            // (0x51) and ContactCount (0x54) exist. This lets the second pass pair each X with the
            // Y of its own collection whatever the caps order.
            if (vc.UsagePage == 0x01 && vc.UsageMin == 0x31) phys[vc.LinkCollection] = vc;       // Y
            if (vc.UsagePage == 0x0D && vc.UsageMin == 0x51) dev.HasId = true;
            if (vc.UsagePage == 0x0D && vc.UsageMin == 0x54) { dev.HasCount = true; dev.CountColl = vc.LinkCollection; }
        }
        foreach (var vc in vcs)
        {
            if (vc.UsagePage == 0x01 && vc.UsageMin == 0x30 && phys.TryGetValue(vc.LinkCollection, out var py))
            {
                dev.Fingers.Add(new Finger { Coll = vc.LinkCollection, XMin = vc.LogicalMin, XMax = vc.LogicalMax, YMin = py.LogicalMin, YMax = py.LogicalMax });
                // Only the first paired finger sets the pad size. If ToMm returns 0, the next
                // finger gets to try again.
                if (dev.WidthMm == 0) { dev.WidthMm = ToMm(vc.PhysicalMax - vc.PhysicalMin, vc.Units, vc.UnitsExp); dev.HeightMm = ToMm(py.PhysicalMax - py.PhysicalMin, py.Units, py.UnitsExp); }
            }
        }
        // A device with no X/Y pair is not usable as a touchpad, so it is rejected.
        if (dev.Fingers.Count == 0) { Marshal.FreeHGlobal(pre); return null; }
        return dev;
    }

    private static bool HasUsage(Dev d, ushort page, ushort coll, ushort usage, byte[] rep)
    {
        // HidP_GetUsages lists the usages that are currently on in that collection, bounded to 64
        // entries; a failing call counts as the usage being absent.
        var list = new ushort[64]; uint len = (uint)list.Length;
        if (HidP_GetUsages(0, page, coll, list, ref len, d.Pre, rep, (uint)rep.Length) != OK) return false;
        for (int i = 0; i < len; i++) if (list[i] == usage) return true;
        return false;
    }

    /// <summary>
    /// Đọc một WM_INPUT. Trả Dev, hoặc null nếu không phải touchpad PTP.
    /// Quét MỌI report trong packet (RawInput gộp nhiều input report 1 lần): ContactCount lấy
    /// lớn nhất giữa các report, report sau báo 0 không ghi đè.
    /// </summary>
    public static Dev? Read(nint lParam, List<Contact> contacts, out int count, out bool button, out bool hasButton)
    {
        count = 0; button = false; hasButton = false;
        uint si = 0, hdr = HeaderSize;
        GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref si, hdr);
        if (si == 0) return null;
        var buf = Marshal.AllocHGlobal((int)si);
        try
        {
            if (GetRawInputData(lParam, RID_INPUT, buf, ref si, hdr) == uint.MaxValue) return null;
            if (Marshal.ReadInt32(buf) != 2) return null;                       // RIM_TYPEHID
            nint device = Marshal.ReadIntPtr(buf, 8);
            if (!cache.TryGetValue(device, out var dev)) cache[device] = dev = Load(device)!;
            if (dev == null) return null;

            // After the header comes RAWHID: the length of one report, then the number of reports
            // packed right after these two fields.
            int size = Marshal.ReadInt32(buf, (int)hdr);
            int count2 = Marshal.ReadInt32(buf, (int)hdr + 4);
            for (int r = 0; r < count2; r++)
            {
                // Report r starts at hdr + 8 + r * size. For example, with a 24-byte header, size
                // 30 and two reports, they begin at offsets 32 and 62.
                var rep = new byte[size];
                Marshal.Copy(buf + (int)hdr + 8 + r * size, rep, 0, size);

                if (dev.HasCount && HidP_GetUsageValue(0, 0x0D, dev.CountColl, 0x54, out uint c, dev.Pre, rep, (uint)rep.Length) == OK)
                    count = Math.Max(count, (int)c);

                // Ngón chạm: chỉ lấy ngón đang chạm thật (Tip switch bật).
                foreach (var f in dev.Fingers)
                {
                    if (!HasUsage(dev, 0x0D, f.Coll, 0x42, rep)) continue;     // Tip switch
                    if (HidP_GetUsageValue(0, 0x01, f.Coll, 0x30, out uint x, dev.Pre, rep, (uint)rep.Length) != OK) continue;
                    if (HidP_GetUsageValue(0, 0x01, f.Coll, 0x31, out uint y, dev.Pre, rep, (uint)rep.Length) != OK) continue;
                    // Without a ContactID usage, the link collection number is used as the id.
                    uint cid = f.Coll;
                    if (dev.HasId) HidP_GetUsageValue(0, 0x0D, f.Coll, 0x51, out cid, dev.Pre, rep, (uint)rep.Length);
                    // Scaled against the finger's logical range and clamped: XMin 0, XMax 1000 and
                    // x 250 give 0.25, while an empty or inverted range gives 0.
                    double nx = f.XMax > f.XMin ? (x - f.XMin) / (double)(f.XMax - f.XMin) : 0;
                    double ny = f.YMax > f.YMin ? (y - f.YMin) / (double)(f.YMax - f.YMin) : 0;
                    // Contacts are appended to the caller's list, which Read never clears, once
                    // per touching finger per report.
                    contacts.Add(new Contact { Id = cid, X = Math.Max(0, Math.Min(1, nx)), Y = Math.Max(0, Math.Min(1, ny)) });
                }

                var bl = new ushort[16]; uint bltr = (uint)bl.Length;
                // The button page 0x09 is read from link collection 0. hasButton means at least
                // one report parsed, and button means usage 1 was pressed in any report.
                if (HidP_GetUsages(0, 0x09, 0, bl, ref bltr, dev.Pre, rep, (uint)rep.Length) == OK)
                {
                    hasButton = true;
                    for (int i = 0; i < bltr; i++) if (bl[i] == 1) button = true;
                }
            }
            return dev;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
