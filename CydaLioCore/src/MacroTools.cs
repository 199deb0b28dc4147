/*
 * Defines small records that carry the results and options of macro-file scanning and cleaning,
 * each with one derived flag, plus a Windows touch-screen device query. TouchDevices.Find walks
 * every present device through setupapi and keeps only those whose hardware IDs name a HID
 * touch-screen collection. It joins description, instance ID, up to two ancestor IDs and hardware
 * IDs into one uppercased text to test against virtual-driver markers. The helpers return empty
 * text when a call fails, so such a device is still listed but matched on less text.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CydaLio.Core;

public sealed record MacroFileInfo(string Path, bool HasMacro, string? Error = null)
{
    /// <summary>
    /// Only the last path segment, so "C:\docs\a.xlsm" gives "a.xlsm".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

public sealed record JunkOptions(bool BrokenNames, bool HiddenSheets)
{
    public bool Any => BrokenNames || HiddenSheets;
}

public sealed record JunkReport(int BrokenNames, int HiddenSheets, string? Error = null)
{
    /// <summary>
    /// An error report with both counts at zero gives false.
    /// </summary>
    public bool Found => BrokenNames > 0 || HiddenSheets > 0;
}

public sealed record MacroCleanResult(string Source, string? Output, string? Backup, string? Error)
{
    /// <summary>
    /// Backup plays no part: a result with an output path and no error is Ok even without a backup.
    /// </summary>
    public bool Ok => Error is null && Output is not null;
}

// ---------------------------------------------------------------------------
// Lists present HID touch-screen collections (usage page 000D, usage 0004)
// through setupapi, marking virtual/remote-desktop drivers and devices that
// are disabled or not started.
// ---------------------------------------------------------------------------
internal static class TouchDevices
{
    /// <summary>
    /// Field layout must match the native structure, and cbSize must hold its marshalled size
    /// before the first enumeration call.
    /// </summary>
    private struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public uint DevInst; public nint Reserved; }

    private const uint DIGCF_PRESENT = 0x2, DIGCF_ALLCLASSES = 0x4;
    private const uint SPDRP_DEVICEDESC = 0, SPDRP_HARDWAREID = 1;

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(nint classGuid, string? enumerator, nint hwndParent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint devs, uint index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryProperty(nint devs, ref SP_DEVINFO_DATA data, uint property, out uint regType, byte[] buffer, uint bufferSize, out uint requiredSize);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceId(nint devs, ref SP_DEVINFO_DATA data, StringBuilder id, int size, out int required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint devs);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID(uint devInst, StringBuilder buffer, int bufferLen, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    public sealed record Device(string Description, string InstanceId, bool Virtual, bool Disabled);

    /// <summary>Substrings that mark virtual or remote-desktop input drivers.</summary>
    private static readonly string[] VirtualMarks =
    {
        "VIRTUAL", "VHF", "ROOT\\", "ZULER", "DESKIN", "ULTRAVIEW", "ANYDESK",
        "PARSEC", "SPLASHTOP", "TEAMVIEWER", "RUSTDESK", "VMWARE", "VBOX", "HYPER-V",
    };

    public static List<Device> Find()
    {
        var list = new List<Device>();
        // A null class GUID with DIGCF_ALLCLASSES covers every device class, and DIGCF_PRESENT
        // limits it to connected devices; failure returns the invalid handle value -1, giving an
        // empty list.
        nint devs = SetupDiGetClassDevs(nint.Zero, null, nint.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
        if (devs == new nint(-1)) return list;
        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // The same structure is reused for each index; the loop ends when enumeration returns
            // false past the last device.
            for (uint i = 0; SetupDiEnumDeviceInfo(devs, i, ref data); i++)
            {
                // Hardware IDs form a multi-string, which Property joins with spaces, so Contains
                // searches every ID at once.
                string hw = Property(devs, ref data, SPDRP_HARDWAREID).ToUpperInvariant();
                // Touch-screen collections only; mouse collections (0002) on
                // the same parent are skipped.
                if (!hw.Contains("HID_DEVICE_UP:000D_U:0004")) continue;
                string description = Property(devs, ref data, SPDRP_DEVICEDESC);
                string instance = InstanceId(devs, ref data);
                string parent = ParentId(data.DevInst);
                // Markers are uppercase, so uppercasing here makes matching case-insensitive; an
                // instance ID under the ROOT\ enumerator, for example, matches "ROOT\".
                string all = $"{description} {instance} {parent} {hw}".ToUpperInvariant();
                bool @virtual = VirtualMarks.Any(m => all.Contains(m));
                // Problem code 22 (CM_PROB_DISABLED) or the node not started
                // (DN_STARTED = 0x8).
                bool disabled = CM_Get_DevNode_Status(out uint dnStatus, out uint dnProblem, data.DevInst, 0) == 0
                    && (dnProblem == 22 || (dnStatus & 8u) == 0);
                // If the status query fails, Disabled stays false.
                list.Add(new Device(description, instance, @virtual, disabled));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(devs); }
        return list;
    }

    private static string Property(nint devs, ref SP_DEVINFO_DATA data, uint prop)
    {
        // A property longer than 4096 bytes makes the call fail, which yields empty text.
        var buffer = new byte[4096];
        if (!SetupDiGetDeviceRegistryProperty(devs, ref data, prop, out _, buffer, (uint)buffer.Length, out uint required))
            return "";
        // The required size is in bytes and is clamped to the buffer; NULs become spaces, so a
        // multi-string "A\0B\0\0" becomes "A B".
        return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(required, (uint)buffer.Length)).Replace('\0', ' ').Trim();
    }

    private static string InstanceId(nint devs, ref SP_DEVINFO_DATA data)
    {
        var id = new StringBuilder(512);
        // Failure yields empty text rather than an exception.
        return SetupDiGetDeviceInstanceId(devs, ref data, id, id.Capacity, out _) ? id.ToString() : "";
    }

    private static string ParentId(uint devInst)
    {
        var text = new StringBuilder();
        uint node = devInst;
        // Climbs at most two levels, parent then grandparent, so markers on a virtual bus above
        // the HID node are seen; it stops early when there is no parent.
        for (int i = 0; i < 2; i++)
        {
            if (CM_Get_Parent(out uint parent, node, 0) != 0) break;
            var id = new StringBuilder(512);
            // An ancestor whose ID can't be read adds no text, but the climb still continues from
            // it.
            if (CM_Get_Device_ID(parent, id, id.Capacity, 0) == 0) text.Append(id).Append(' ');
            node = parent;
        }
        return text.ToString();
    }
}
