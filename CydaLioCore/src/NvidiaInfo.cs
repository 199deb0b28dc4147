/*
 * Collects hardware details for each GPU into NvidiaCard objects in three steps, all run by Read.
 * NVML builds the card list, with one card per device handle it can open, and fills each field
 * whose query succeeds. NvAPI then adds the memory type and maker to cards it can match by name.
 * Last, any card still lacking a memory type gets one guessed from its memory clock and bus width.
 * NVML is initialised and shut down within its single pass, and a missing library ends a step
 * without throwing to the caller.
 */
namespace CydaLio.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// String fields default to empty and numbers to zero. Every reader leaves them that way when a
/// query fails, so empty or zero means unknown.
/// </summary>
public sealed class NvidiaCard
{
    public string Name { get; set; } = "";
    public string Vbios { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string RamType { get; set; } = "";
    public string RamMaker { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public int Cores { get; set; }
    public int BusWidth { get; set; }
    public int MaxGraphicsMhz { get; set; }
    public int MaxMemoryMhz { get; set; }
    public int PcieGenMax { get; set; }
    public int PcieWidthMax { get; set; }
    public int PcieGenNow { get; set; }
    public int PcieWidthNow { get; set; }
    public double PowerLimitW { get; set; }
    public double MemoryTotalGb { get; set; }
    /// <summary>
    /// True only when RamType came from the clock-based guess in Read rather than from NvAPI.
    /// </summary>
    public bool RamTypeEstimated { get; set; }
}

// Two layers: NVML first (also yields VBIOS etc), then private NvAPI for the
// memory type and maker. Without either, the memory type is estimated from
// the memory clock and bus width.
public static class NvidiaInfo
{
    /// <summary>
    /// Loaded by name on first call; a missing file surfaces as DllNotFoundException, which Read
    /// catches.
    /// </summary>
    private const string Nvml = "nvml.dll";

    /// <summary>
    /// If NVML cannot be loaded or lacks an entry point, Read returns the cards added before the
    /// failure, which may be none, and skips the NvAPI and estimate steps. NvAPI load failures are
    /// swallowed so the NVML data still comes back.
    /// </summary>
    public static List<NvidiaCard> Read()
    {
        var cards = new List<NvidiaCard>();
        try { ReadNvml(cards); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return cards;
        }
        try { ReadNvapi(cards); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or BadImageFormatException or AccessViolationException) { }

        foreach (var c in cards.Where(c => c.RamType.Length == 0 && c.MaxMemoryMhz > 0))
        {
            // Doubles the memory clock and scales it to thousands; for example, 10501 MHz gives
            // 21.002, which passes the 18.5 test and yields GDDR6X.
            double gbps = c.MaxMemoryMhz * 2 / 1000.0;
            // A bus of 1024 bits or more gives HBM whatever the clock; a rate below 6 leaves the
            // type empty.
            c.RamType = c.BusWidth >= 1024 ? "HBM"
                : gbps >= 26 ? "GDDR7"
                : gbps >= 18.5 ? "GDDR6X"
                : gbps >= 11 ? "GDDR6"
                : gbps >= 6 ? "GDDR5"
                : "";
            // Flagged only when a band matched, so an empty result still reads as unknown.
            c.RamTypeEstimated = c.RamType.Length > 0;
        }
        return cards;
    }

    // --- NVML (nvml.dll, ships with the driver) ----------

    [DllImport(Nvml, EntryPoint = "nvmlInit_v2")]
    public static extern int nvmlInit_v2();

    [DllImport(Nvml, EntryPoint = "nvmlShutdown")]
    public static extern int nvmlShutdown();

    [DllImport(Nvml, CharSet = CharSet.Ansi)]
    private static extern int nvmlSystemGetDriverVersion(StringBuilder version, uint length);

    [DllImport(Nvml)]
    public static extern int nvmlDeviceGetCount_v2(out uint count);

    [DllImport(Nvml)]
    public static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out nint device);

    [DllImport(Nvml, CharSet = CharSet.Ansi)]
    private static extern int nvmlDeviceGetName(nint device, StringBuilder name, uint length);

    [DllImport(Nvml, CharSet = CharSet.Ansi)]
    private static extern int nvmlDeviceGetVbiosVersion(nint device, StringBuilder version, uint length);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetMemoryBusWidth(nint device, out uint busWidth);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetMaxClockInfo(nint device, int type, out uint clockMhz);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetMaxPcieLinkGeneration(nint device, out uint gen);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetMaxPcieLinkWidth(nint device, out uint width);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetCurrPcieLinkGeneration(nint device, out uint gen);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetCurrPcieLinkWidth(nint device, out uint width);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetPowerManagementDefaultLimit(nint device, out uint milliwatts);

    [StructLayout(LayoutKind.Sequential)]
    private struct NvmlMemory { public ulong Total; public ulong Free; public ulong Used; }

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetMemoryInfo(nint device, out NvmlMemory memory);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetNumGpuCores(nint device, out uint cores);

    [DllImport(Nvml)]
    private static extern int nvmlDeviceGetArchitecture(nint device, out uint arch);

    private static void ReadNvml(List<NvidiaCard> cards)
    {
        // A failed init returns before the try, so nvmlShutdown runs only after a successful init.
        if (nvmlInit_v2() != 0) return;
        try
        {
            // One 96-character buffer is reused for the driver version, name and VBIOS; it is
            // cleared before each call, and the length passed matches its capacity.
            var sb = new StringBuilder(96);
            if (nvmlSystemGetDriverVersion(sb, 96) != 0) sb.Clear();
            // Queried once and copied into every card.
            string drv = sb.ToString();
            // A count failure leaves the list empty, and the finally block still shuts NVML down.
            if (nvmlDeviceGetCount_v2(out uint count) != 0) return;
            for (uint i = 0; i < count; i++)
            {
                // A device whose handle cannot be opened is skipped, so list positions need not
                // match NVML indexes.
                if (nvmlDeviceGetHandleByIndex_v2(i, out nint dev) != 0) continue;
                var c = new NvidiaCard { DriverVersion = drv };
                sb.Clear(); if (nvmlDeviceGetName(dev, sb, 96) == 0) c.Name = sb.ToString();
                sb.Clear(); if (nvmlDeviceGetVbiosVersion(dev, sb, 96) == 0) c.Vbios = sb.ToString();
                if (nvmlDeviceGetMemoryBusWidth(dev, out uint bw) == 0) c.BusWidth = (int)bw;
                // Clock type 0 is stored as the graphics maximum and type 2 as the memory maximum;
                // the memory value later drives the type estimate.
                if (nvmlDeviceGetMaxClockInfo(dev, 0, out uint gclk) == 0) c.MaxGraphicsMhz = (int)gclk;
                if (nvmlDeviceGetMaxClockInfo(dev, 2, out uint mclk) == 0) c.MaxMemoryMhz = (int)mclk;
                if (nvmlDeviceGetMaxPcieLinkGeneration(dev, out uint g) == 0) c.PcieGenMax = (int)g;
                if (nvmlDeviceGetMaxPcieLinkWidth(dev, out uint w) == 0) c.PcieWidthMax = (int)w;
                if (nvmlDeviceGetCurrPcieLinkGeneration(dev, out uint cg) == 0) c.PcieGenNow = (int)cg;
                if (nvmlDeviceGetCurrPcieLinkWidth(dev, out uint cw) == 0) c.PcieWidthNow = (int)cw;
                // A zero limit is ignored; 450000 mW becomes 450 W.
                if (nvmlDeviceGetPowerManagementDefaultLimit(dev, out uint mw) == 0 && mw > 0)
                    c.PowerLimitW = mw / 1000.0;
                // Converts bytes to GiB; for example, 25769803776 / 1073741824 = 24.0.
                if (nvmlDeviceGetMemoryInfo(dev, out NvmlMemory mem) == 0)
                    c.MemoryTotalGb = mem.Total / (1024.0 * 1024 * 1024);
                // core count and architecture entry points are missing from older drivers
                try { if (nvmlDeviceGetNumGpuCores(dev, out uint cores) == 0) c.Cores = (int)cores; }
                catch (EntryPointNotFoundException) { }
                // An architecture code outside ArchName's table yields an empty string.
                try { if (nvmlDeviceGetArchitecture(dev, out uint a) == 0) c.Architecture = ArchName(a); }
                catch (EntryPointNotFoundException) { }
                cards.Add(c);
            }
        }
        finally { nvmlShutdown(); }
    }

    /// <summary>
    /// Codes not listed map to "", leaving Architecture empty.
    /// </summary>
    private static string ArchName(uint a) => a switch
    {
        2 => "Kepler", 3 => "Maxwell", 4 => "Pascal", 5 => "Volta", 6 => "Turing",
        7 => "Ampere", 8 => "Ada Lovelace", 9 => "Hopper", 10 => "Blackwell", _ => "",
    };

    // --- NvAPI functions, resolved by query id ----------------

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NvQuery(uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvInit();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvEnumGpus([Out] nint[] handles, out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvGetName(nint gpu, [Out] byte[] name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NvGetInt(nint gpu, out int value);

    /// <summary>
    /// Resolves a function pointer by query id through nvapi_QueryInterface; a zero pointer yields
    /// null so callers can skip that function. A missing nvapi64.dll throws here and is caught in
    /// Read.
    /// </summary>
    private static T? Fn<T>(uint id) where T : Delegate
    {
        nint p = NvQuery(id);
        return p == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    // memory type and maker per GPU, matched to the NVML cards by name
    private static void ReadNvapi(List<NvidiaCard> cards)
    {
        // Runs only in 64-bit processes, since only nvapi64.dll is imported.
        if (!Environment.Is64BitProcess) return;
        var init = Fn<NvInit>(0x0150E828);
        var enumGpus = Fn<NvEnumGpus>(0xE5AC921F);
        var getName = Fn<NvGetName>(0xCEEE8E9F);
        var getRamType = Fn<NvGetInt>(0x57F7CAAC);
        var getRamMaker = Fn<NvGetInt>(0x42AEA16A);
        // Init and enumeration are required; the name, type and maker functions are optional and
        // each is checked before use.
        if (init == null || enumGpus == null || init() != 0) return;
        // Holds up to 64 handles; the loop below stops at the smaller of the returned count and
        // 64.
        var handles = new nint[64];
        if (enumGpus(handles, out int n) != 0) return;
        for (int i = 0; i < n && i < 64; i++)
        {
            string name = "";
            if (getName != null)
            {
                var buf = new byte[64];
                if (getName(handles[i], buf) == 0)
                    name = System.Text.Encoding.ASCII.GetString(buf).TrimEnd('\0').Trim();
            }
            // Takes the first NVML card whose name contains the NvAPI name with every "NVIDIA "
            // removed, ignoring case. With no name or no match, a lone card is used; otherwise
            // this GPU is skipped.
            var c = cards.FirstOrDefault(c => name.Length > 0 && c.Name
                .Contains(name.Replace("NVIDIA ", ""), StringComparison.OrdinalIgnoreCase)) ?? (cards.Count == 1 ? cards[0] : null);
            if (c == null) continue;
            // An unknown type code maps to "", so Read's estimate still fills it in.
            if (getRamType != null && getRamType(handles[i], out int t) == 0)
                c.RamType = RamTypeName(t);
            if (getRamMaker != null && getRamMaker(handles[i], out int mk) == 0)
                c.RamMaker = RamMakerName(mk);
        }
    }

    /// <summary>
    /// Codes outside 1 to 10 return "".
    /// </summary>
    private static string RamTypeName(int t) => t switch
    {
        1 => "SDRAM", 2 => "DDR", 3 => "DDR2", 4 => "GDDR2", 5 => "GDDR3", 6 => "GDDR4",
        7 => "DDR3", 8 => "GDDR5", 9 => "LPDDR2", 10 => "GDDR5X", _ => "",
    };

    /// <summary>
    /// Unlisted maker codes return "", leaving RamMaker empty.
    /// </summary>
    private static string RamMakerName(int m) => m switch
    {
        1 => "Samsung", 2 => "Qimonda", 3 => "Elpida", 4 => "Etron", 5 => "Nanya",
        6 => "SK Hynix", 7 => "Mosel", 8 => "Winbond", 9 => "Elite", 10 => "Micron", _ => "",
    };
}
