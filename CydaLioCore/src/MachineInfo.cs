using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CydaLio.Core;

/// <summary>Một mục thông tin máy: tiêu đề, tên biểu tượng và các dòng (khóa, giá trị). Khóa có hai dấu cách đầu là dòng con.</summary>
public sealed record MachineSection(string Title, string Icon, List<(string Key, string Value)> Rows);

/// <summary>
/// Thông tin chung của máy: hãng/model, serial (Service Tag trên Dell), Windows, BIOS, và bảng
/// cấu hình gọn (CPU, RAM, card đồ họa, ổ cứng, màn hình, pin). Đọc một lần bằng <see cref="Collect"/>
/// (chậm, chạy ngoài luồng giao diện); bản đọc gần nhất giữ ở <see cref="Last"/>.
/// </summary>
public sealed class MachineInfo
{
    private static volatile MachineInfo? _last;

    /// <summary>Bản đọc gần nhất; null khi chưa đọc lần nào.</summary>
    public static MachineInfo? Last => _last;

    public string Title { get; internal set; } = "";
    public string Serial { get; private set; } = "";
    /// <summary>"Service Tag" trên máy Dell, còn lại "Serial".</summary>
    public string SerialLabel { get; private set; } = "Serial";
    public string WindowsText { get; private set; } = "";
    public string BiosVersion { get; private set; } = "";
    /// <summary>Có ít nhất hai mục "Hệ thống" và "Bo mạch & BIOS".</summary>
    public List<MachineSection> Sections { get; } = [];

    private readonly List<(string Key, string Value)> _summary = [];

    /// <summary>Bảng cấu hình gọn. Khóa: "Máy", Service Tag/Serial, "CPU", "RAM", "VGA", ổ cứng ("SSD…", "HDD…",
    /// "Ổ cứng…"), "Màn hình…", "Pin", "Windows". Không đọc được thì giá trị là "—".</summary>
    public List<(string Key, string Value)> ConfigSummary() => [.. _summary];

    public static MachineInfo Collect()
    {
        MachineInfo m = new();
        Dictionary<string, object?>? cs = Wmi.First("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        Dictionary<string, object?>? prod = Wmi.First("SELECT Version FROM Win32_ComputerSystemProduct");
        Dictionary<string, object?>? bios = Wmi.First("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
        Dictionary<string, object?>? board = Wmi.First("SELECT Manufacturer, Product FROM Win32_BaseBoard");

        string maker = Real(Wmi.Str(cs, "Manufacturer")), model = Real(Wmi.Str(cs, "Model"));
        // Lenovo ghi mã máy (20L5…) vào Model, tên dễ đọc (ThinkPad T480) nằm ở Version
        if (maker.StartsWith("LENOVO", StringComparison.OrdinalIgnoreCase) && Real(Wmi.Str(prod, "Version")).Length > 0)
            model = Real(Wmi.Str(prod, "Version"));
        // Máy ráp: hãng/model hệ thống để mặc định, lấy theo bo mạch
        if (maker.Length == 0) maker = Real(Wmi.Str(board, "Manufacturer"));
        if (model.Length == 0) model = Real(Wmi.Str(board, "Product"));
        string brand = maker.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        m.Title = brand.Length > 0 && !model.StartsWith(brand, StringComparison.OrdinalIgnoreCase) ? (brand + " " + model).Trim() : model;

        m.Serial = Safe(Smbios.SystemSerial, "Serial");
        if (maker.Contains("Dell", StringComparison.OrdinalIgnoreCase)) m.SerialLabel = "Service Tag";
        m.WindowsText = Safe(ReadWindows, "Windows");
        m.BiosVersion = Wmi.Str(bios, "SMBIOSBIOSVersion");

        List<(string, string)> sys = [];
        Add(sys, "Hãng", maker);
        Add(sys, "Model", model);
        Add(sys, m.SerialLabel, m.Serial);
        Add(sys, "Tên máy", Environment.MachineName);
        Add(sys, "Windows", m.WindowsText);
        Add(sys, "Kích hoạt Windows", Safe(Activation.StatusText, "Kích hoạt"));
        Add(sys, "Key OEM trong BIOS", Safe(Activation.OemKeyText, "Key OEM"));
        m.Sections.Add(new("Hệ thống", "Laptop24", sys));

        List<(string, string)> bb = [];
        Add(bb, "Hãng bo mạch", Wmi.Str(board, "Manufacturer"));
        Add(bb, "Mã bo mạch", Wmi.Str(board, "Product"));
        Add(bb, "Hãng BIOS", Wmi.Str(bios, "Manufacturer"));
        Add(bb, "Phiên bản BIOS", m.BiosVersion);
        // ReleaseDate dạng CIM: yyyyMMddHHmmss.ffffff+zzz
        string rd = Wmi.Str(bios, "ReleaseDate");
        if (rd.Length >= 8 && DateTime.TryParseExact(rd[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            Add(bb, "Ngày BIOS", d.ToString("dd/MM/yyyy"));
        m.Sections.Add(new("Bo mạch & BIOS", "DeveloperBoard24", bb));

        List<(string Key, string Value)> s = m._summary;
        s.Add(("Máy", Dash(m.Title)));
        s.Add((m.SerialLabel, Dash(m.Serial)));
        s.Add(("CPU", Dash(Safe(CpuText, "CPU"))));
        s.Add(("RAM", Dash(Safe(RamText, "RAM"))));
        s.Add(("VGA", Dash(Safe(VgaText, "Card đồ họa"))));
        try { s.AddRange(DiskRows()); }
        catch (Exception ex) { CrashLog.Write(ex, "Thông tin máy: ổ cứng"); s.Add(("Ổ cứng", "—")); }
        try { s.AddRange(ScreenRows()); }
        catch (Exception ex) { CrashLog.Write(ex, "Thông tin máy: màn hình"); s.Add(("Màn hình", "—")); }
        s.Add(("Pin", Dash(Safe(BatteryText, "Pin"))));
        s.Add(("Windows", Dash(m.WindowsText)));

        _last = m;
        return m;
    }

    /// <summary>Toàn bộ thông tin dạng văn bản (sao chép / xuất báo cáo).</summary>
    public string ToText()
    {
        StringBuilder sb = new();
        sb.AppendLine($"CydaLio {CrashLog.AppVersion} · Thông tin máy · {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine(new string('=', 70));
        sb.AppendLine(Title);
        foreach (MachineSection sec in Sections.Prepend(new MachineSection("Cấu hình", "", _summary)))
        {
            sb.AppendLine();
            sb.AppendLine($"[{sec.Title}]");
            int w = sec.Rows.Count == 0 ? 0 : sec.Rows.Max(r => r.Key.Length);
            foreach ((string k, string v) in sec.Rows) sb.AppendLine($"  {k.PadRight(w)} : {v}");
        }
        return sb.ToString();
    }

    // ── Cảm ứng & màn hình ──────────────────────────────
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    private const int SM_DIGITIZER = 94, SM_MAXIMUMTOUCHES = 95;
    private const int NID_INTEGRATED_TOUCH = 0x01, NID_EXTERNAL_TOUCH = 0x02, NID_INTEGRATED_PEN = 0x04, NID_EXTERNAL_PEN = 0x08, NID_READY = 0x80;

    /// <summary>Có màn hình cảm ứng đang sẵn sàng nhận chạm.</summary>
    public static bool HasTouchScreen()
    {
        int dig = GetSystemMetrics(SM_DIGITIZER);
        // Bộ số hóa chỉ do driver ảo (phần mềm điều khiển từ xa) hoặc thiết bị đã tắt thì không tính
        return (dig & (NID_INTEGRATED_TOUCH | NID_EXTERNAL_TOUCH)) != 0 && (dig & NID_READY) != 0
            && TouchDevices.Find() is var devs && (devs.Count == 0 || devs.Any(d => !d.Virtual && !d.Disabled));
    }

    /// <summary>Mô tả cảm ứng cho người đọc: có/không, bao nhiêu điểm chạm, có bút không.</summary>
    public static string TouchStatus()
    {
        int dig = GetSystemMetrics(SM_DIGITIZER);
        bool touch = (dig & (NID_INTEGRATED_TOUCH | NID_EXTERNAL_TOUCH)) != 0;
        bool pen = (dig & (NID_INTEGRATED_PEN | NID_EXTERNAL_PEN)) != 0;
        if (!touch && !pen) return "Không có màn hình cảm ứng";
        int points = GetSystemMetrics(SM_MAXIMUMTOUCHES);
        string s = !touch ? "Chỉ nhận bút cảm ứng"
            : "Có màn hình cảm ứng" + (points > 1 ? $" ({points} điểm chạm)" : points == 1 ? " (1 điểm chạm)" : "");
        if (touch && pen) s += " · nhận bút";
        if ((dig & NID_READY) == 0) s += " · chưa sẵn sàng (có thể đang tắt trong Device Manager)";
        List<TouchDevices.Device> devs = touch ? TouchDevices.Find() : [];
        if (devs.Count > 0 && devs.All(d => d.Virtual)) s += " · chỉ có driver cảm ứng ảo (" + string.Join(", ", devs.Select(d => d.Description)) + ")";
        return s;
    }

    /// <summary>Các màn hình đang bật (cùng cách đọc với <see cref="Displays.Read"/>).</summary>
    public static List<DisplayInfo> ListDisplays() => Displays.Read();

    // ── Các dòng cấu hình ───────────────────────────────
    private static string CpuText()
    {
        string name = LiveStats.CpuName.Length > 0 ? LiveStats.CpuName : Wmi.Str(Wmi.First("SELECT Name FROM Win32_Processor"), "Name");
        int cores = CpuTopology.Read().Cores;
        return name + (cores > 0 ? $" ({cores} nhân / {Environment.ProcessorCount} luồng)" : "");
    }

    private static string RamText()
    {
        MemoryModules mods = new();
        double gb = mods.Installed.Sum(x => x.SizeGb);
        // Không đọc được SMBIOS thì lấy tổng bộ nhớ Windows thấy
        if (gb <= 0) gb = Math.Round(Wmi.Num(Wmi.First("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"), "TotalPhysicalMemory") / 1073741824.0);
        if (gb <= 0) return "";
        return string.Join(" ", new[] { $"{gb:0.#} GB", mods.Type, mods.SpeedMts > 0 ? $"{mods.SpeedMts} MT/s" : "" }.Where(x => x.Length > 0))
            + (mods.Installed.Count > 0 ? $" ({mods.Installed.Count} thanh)" : "");
    }

    private static string VgaText() => string.Join(" + ", DxgiAdapters.Read()
        .Where(a => a.VendorId != 0x1414)          // Microsoft Basic Render / Remote Display
        .Select(a => a.Name + (a.DedicatedVideo >= 512UL * 1024 * 1024 ? $" ({a.DedicatedVideo / 1073741824.0:0.#} GB)" : "")));

    private static IEnumerable<(string, string)> DiskRows()
    {
        // Chỉ ổ gắn trong máy: bỏ USB và ổ tháo lắp (usb, thẻ nhớ)
        List<PhysicalDiskInfo> disks = DiskCatalog.Enumerate()
            .Where(d => d.Number >= 0 && !d.Removable && d.Bus != "USB").OrderBy(d => d.Number).ToList();
        if (disks.Count == 0) return [("Ổ cứng", "—")];
        return disks.Select(d =>
        {
            string kind = d.IsSsd == true ? "SSD" : d.IsSsd == false ? "HDD" : "Ổ cứng";
            string size = d.SizeGb >= 1000 ? $"{d.SizeGb / 1024.0:0.##} TB" : $"{d.SizeGb:0} GB";
            return ((kind + " " + d.Bus).Trim(), d.Model + (d.SizeGb > 0 ? " · " + size : ""));
        });
    }

    private static IEnumerable<(string, string)> ScreenRows()
    {
        List<DisplayInfo> list = Displays.Read().OrderByDescending(x => x.Internal).ThenByDescending(x => x.Primary).ToList();
        if (list.Count == 0) return [("Màn hình", "—")];
        return list.Select((d, i) =>
        {
            string name = d.Name.Length > 0 ? d.Name : d.Internal ? "Màn laptop" : "Màn rời";
            string inch = d.Inches > 0 ? $" {d.Inches:0.#} inch" : "";
            string hz = d.Hz > 1 ? $" @ {d.Hz} Hz" : "";
            return (i == 0 ? "Màn hình" : $"Màn hình {i + 1}", $"{name}{inch} · {d.Width} × {d.Height}{hz}");
        });
    }

    private static string BatteryText()
    {
        using BatteryMonitor mon = new();
        if (!mon.HasBattery) return "Không có";
        mon.Refresh();
        return string.Join(" + ", mon.Batteries.Select(b =>
        {
            if (double.IsNaN(b.HealthPercent)) return "Có pin";
            string wh = !b.RelativeCapacity && b.DesignMWh > 0 ? $" ({b.FullMWh / 1000.0:0.#}/{b.DesignMWh / 1000.0:0.#} Wh)" : "";
            return $"Sức khỏe {b.HealthPercent:0}%{wh}" + (b.CycleCount > 0 ? $" · {b.CycleCount} lần sạc" : "");
        }));
    }

    private static string ReadWindows()
    {
        using RegistryKey? cv = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        string name = cv?.GetValue("ProductName") as string ?? "Windows";
        int.TryParse(cv?.GetValue("CurrentBuildNumber") as string, out int build);
        // Windows 11 vẫn ghi "Windows 10" trong ProductName; build từ 22000 trở lên là Windows 11
        if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
        string ver = cv?.GetValue("DisplayVersion") as string ?? cv?.GetValue("ReleaseId") as string ?? "";
        string ubr = cv?.GetValue("UBR") is int u ? "." + u : "";
        return $"{name} {ver}".Trim() + (build > 0 ? $" (build {build}{ubr})" : "");
    }

    // ── Trợ giúp ────────────────────────────────────────
    /// <summary>Một phần đọc lỗi thì ghi crash.log và trả chuỗi rỗng, các phần khác vẫn đọc tiếp.</summary>
    private static string Safe(Func<string> read, string what)
    {
        try { return read().Trim(); }
        catch (Exception ex) { CrashLog.Write(ex, "Thông tin máy: " + what); return ""; }
    }

    private static string Dash(string v) => v.Length > 0 ? v : "—";

    /// <summary>Dòng trống bị bỏ qua.</summary>
    private static void Add(List<(string, string)> rows, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) rows.Add((key, value.Trim()));
    }

    /// <summary>Bỏ các chuỗi mặc định nhà sản xuất để trống (To be filled by O.E.M., System Product Name…).</summary>
    private static string Real(string s) =>
        s.Length == 0 || s.Contains("O.E.M.", StringComparison.OrdinalIgnoreCase) || s.Contains("Default string", StringComparison.OrdinalIgnoreCase)
        || s.Equals("System manufacturer", StringComparison.OrdinalIgnoreCase) || s.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)
        || s.Equals("System Version", StringComparison.OrdinalIgnoreCase) ? "" : s;
}
