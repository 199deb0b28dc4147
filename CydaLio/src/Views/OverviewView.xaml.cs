/*
 * Drives a live system dashboard. A one-second DispatcherTimer, started on Loaded and stopped on
 * Unloaded, calls Tick. Tick runs SampleAll on a thread-pool thread, which reads CPU/RAM stats,
 * sensors, network adapter, disks, battery, GPU and power into fields. UpdateUi then copies those
 * fields into text, rings, bars and the drawn battery on the UI thread. Slow-changing data
 * (adapter details, disk list, disk rows) refreshes only every tenth tick, and a _sampling flag
 * stops ticks from overlapping. Separately, the constructor starts an async machine-info read that
 * fills the configuration rows and enables the copy and export buttons.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Services;
using CydaLio.Views.Dashboard;
using Button = Wpf.Ui.Controls.Button;
using Path = System.IO.Path;

namespace CydaLio.Views;

/// <summary>Màn hình Tổng quan: CPU / GPU / RAM / Disk / Network / Pin</summary>
public partial class OverviewView : UserControl
{
    /// <summary>
    /// The vi-VN culture gives Vietnamese day names for the date line in UpdateUi.
    /// </summary>
    static readonly CultureInfo Vi = new("vi-VN");
    /// <summary>
    /// One frozen brush is shared by every instance, because it is static and never changes.
    /// </summary>
    static readonly Brush GpuGradient = MakeGpuGradient();
    readonly LiveStats _stats = new();
    /// <summary>
    /// The one-second interval matters beyond refresh rate: UpdateNet adds a per-second rate on
    /// each tick to estimate session totals.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly GpuMonitor _gpu = new();
    readonly BatteryMonitor _battery = new();
    readonly MemoryModules _ram = new();
    /// <summary>
    /// Running sums of download/upload bytes-per-second samples, one per UI update, so they
    /// approximate bytes moved while the timer runs.
    /// </summary>
    double _sessionDownBytes;
    double _sessionUpBytes;
    (double? Watts, string Source, bool Detailed) _power;
    /// <summary>
    /// These counters are incremented on the worker thread, so % 10 is true on the first sample and
    /// then every tenth.
    /// </summary>
    int _netInfoSample;
    /// <summary>
    /// Written by SampleAll on a worker thread and read on the UI thread, hence volatile: each read
    /// sees the latest assigned reference.
    /// </summary>
    volatile NetInfoSnapshot? _netInfo;
    volatile SensorSnapshot? _sensors;
    volatile List<PhysicalDiskInfo>? _disks;
    /// <summary>
    /// The disk list is reread when this is 0, 10, 20...; between those ticks the previous list
    /// stays in _disks.
    /// </summary>
    int _diskSampleTick;
    int _diskSpaceTick;
    /// <summary>
    /// Created in BuildBatteryArt, so it is null only before that call; SetBatteryLevel checks for
    /// null anyway.
    /// </summary>
    Rectangle? _batteryFill;
    /// <summary>
    /// Drawable height of the fill inside the 80-high shell drawn at top 8; SetBatteryLevel anchors
    /// the fill's bottom at 13 + 70 = 83.
    /// </summary>
    const double BatteryInnerHeight = 70.0;
    /// <summary>
    /// Read and written only on the UI thread in Tick, so no lock is used.
    /// </summary>
    bool _sampling;
    /// <summary>
    /// Stays null until BuildMachineInfo succeeds; Copy_Click and Export_Click return early while
    /// it is null.
    /// </summary>
    MachineInfo? _info;

    /// <summary>
    /// Adapter details captured together so the UI never mixes fields from two different reads.
    /// </summary>
    sealed record NetInfoSnapshot(string Type, string Adapter, string Ip, string Speed);

    /// <summary>
    /// Builds a diagonal gradient from bottom-left (0,1) to top-right (1,0), running green, teal,
    /// blue, then purple, for the GPU ring arc.
    /// </summary>
    static Brush MakeGpuGradient()
    {
        var stops = new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(0x22, 0xC5, 0x5E), 0),
            new GradientStop(Color.FromRgb(0x14, 0xB8, 0xA6), 0.35),
            new GradientStop(Color.FromRgb(0x3B, 0x82, 0xF6), 0.7),
            new GradientStop(Color.FromRgb(0xA8, 0x55, 0xF7), 1),
        };
        var brush = new LinearGradientBrush(stops, new Point(0, 1), new Point(1, 0));
        // Freezing makes the brush immutable, which lets the single static instance be shared
        // safely.
        brush.Freeze();
        return brush;
    }

    public OverviewView()
    {
        // Must run first: the named controls used below, and the canvas Width/Height read by
        // BuildChipPins, come from the XAML.
        InitializeComponent();
        RamIcon.Symbol = CydaLio.Navigation.IconHelper.Parse("Ram20");
        BuildChipPins(ChipPins, Color.FromArgb(0x99, 0x4F, 0x8D, 0xF7));
        BuildChipPins(GpuChipPins, Color.FromArgb(0x99, 0x22, 0xC5, 0x5E));
        GpuRing.ArcBrush = GpuGradient;
        CpuName.Text = CydaLio.Core.LiveStats.CpuName;
        CpuName.ToolTip = CydaLio.Core.LiveStats.CpuName;
        GpuName.Text = _gpu.Available ? _gpu.Name : "Không đọc được GPU";
        GpuName.ToolTip = GpuName.Text;
        BuildBatteryArt();
        BuildRamArt();
        BuildMachineInfo();
        ShowRamInfo();
        // Base clock is shown until the first tick; UpdateUi replaces it with the current clock
        // whenever CpuGhzNow is not NaN.
        CpuGhz.Text = CydaLio.Core.LiveStats.CpuBaseGhz > 0 ? $"{CydaLio.Core.LiveStats.CpuBaseGhz:0.00} GHz" : "";
        CpuGhz.ToolTip = $"{CydaLio.Core.LiveStats.CpuName}\nXung cơ bản: {CydaLio.Core.LiveStats.CpuBaseGhz:0.00} GHz\nSố hiển thị là xung hiện tại (giống Task Manager).";
        _timer.Tick += (_, _) => Tick();
        // Calling Tick right away fills the view at once instead of leaving it blank for the first
        // second.
        Loaded += (_, _) => { Tick(); _timer.Start(); };
        // Stopping on Unloaded halts sampling while the view is out of the visual tree; Loaded
        // restarts it.
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// The await resumes on the UI thread, so UpdateUi can touch controls. On failure it logs and
    /// returns without UpdateUi, while finally still clears _sampling so the next tick can run.
    /// </summary>
    async void Tick()
    {
        // Bỏ lượt mẫu này nếu lượt trước chưa đọc xong.
        if (_sampling) return;
        _sampling = true;
        try { await Task.Run(SampleAll); }
        catch (Exception ex) { CrashLog.Write(ex, "Đọc số liệu Tổng quan"); return; }
        finally { _sampling = false; }
        UpdateUi();
    }

    /// <summary>
    /// Runs on a thread-pool thread and only writes fields; it must not touch any control.
    /// </summary>
    void SampleAll()
    {
        _stats.Sample();
        _sensors = SensorHost.ReadSnapshot();
        if (_netInfoSample++ % 10 == 0) _netInfo = ReadNetInfo();
        // Danh sách ổ đĩa gần như không đổi, nên chỉ đọc 10 giây một lần.
        if (_diskSampleTick++ % 10 == 0) try { _disks = DiskCatalog.Enumerate().Where(d => d.Volumes.Count > 0).ToList(); } catch (Exception ex) { CrashLog.Write(ex, "Liệt kê ổ cứng"); }
        if (_stats.Power.HasBattery) _battery.Refresh();
        if (_gpu.Available) _gpu.Sample();
        // Pin đang xả thì đúng là công suất tiêu thụ tổng của máy, không cần ước
        // tính từ sensor. Âm nghĩa là đang xả. Còn lại thì ước tính từ cảm biến.
        var battery = _stats.Power.HasBattery && !_stats.Power.PluggedIn ? _battery.TotalRateW : double.NaN;
        if (battery < -0.05) _power = (-battery, "Đo trực tiếp (driver pin)", false);
        else try { _power = BenchSystem.ReadTotalSystemPowerWatts(_sensors, null); } catch { _power = (null, "", false); }
    }

    void UpdateUi()
    {
        var now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm:ss");
        // Title-cases the Vietnamese day and date string formatted with the vi-VN culture.
        DateText.Text = Vi.TextInfo.ToTitleCase(now.ToString("dddd, dd/MM/yyyy", Vi));
        var cpu = _stats.CpuPercent;
        CpuBig.Text = cpu.ToString("0");
        // A NaN reading leaves the previous clock text in place rather than showing NaN.
        if (!double.IsNaN(_stats.CpuGhzNow)) CpuGhz.Text = $"{_stats.CpuGhzNow:0.00} GHz";
        UpdateCpuTemp();
        UpdateNet();
        CpuRing.SetTarget(cpu);

        UpdateGpu();

        RamBig.Text = _stats.RamPercent.ToString("0");
        RamSub.Text = $"{_stats.RamUsedGb:0.0} / {_stats.RamTotalGb:0} GB";
        AnimateBar(RamBar, _stats.RamPercent);

        // Rebuilds the disk list on every tenth UI update from whatever _disks holds. On the first
        // update _disks has already been set by the first SampleAll.
        if (_diskSpaceTick++ % 10 == 0) BuildDiskRows();
        NetIcon.Opacity = _stats.NetworkUp ? 1.0 : 0.35;
        NetIcon.ToolTip = _stats.NetworkUp ? "Đã kết nối mạng" : "Không có mạng";

        var p = _stats.Power;
        if (p.HasBattery)
        {
            BatBig.Text = p.Percent.ToString();
            BatTopText.Text = $"{p.Percent}%";
            ShowBatteryCapacity();
            var batteryRate = _battery.TotalRateW;
            // Hours come from TotalHours truncated, so remainders over a day still show; for
            // example, 26 h 5 min shows as 26 giờ 5 phút.
            var timeText = p.Remaining is { } r ? $"Còn khoảng {(int)r.TotalHours} giờ {r.Minutes} phút" : "Đang dùng pin";
            // Priority: charging, then plugged in, then estimated time left.
            BatSub.Text = p.Charging ? "Đang sạc" : p.PluggedIn ? "Đã cắm sạc" : timeText;
            ChargingTag.Visibility = Visibility.Visible;
            // Driver pin trả công suất theo đúng nghĩa: dương là nạp vào pin, âm
            // là pin đang cấp điện cho máy. Khi so với bằng 0 phải chừa một vùng
            // nhỏ vì số đọc được hay dao động ở mức vài mW. `NaN` là driver không
            // báo công suất.
            if (double.IsNaN(batteryRate))
            {
                ChargingText.Text = p.Charging ? "Đang sạc" : p.PluggedIn ? "Đã cắm sạc" : "Đang dùng pin";
                ChargingTag.ToolTip = "Driver pin không báo công suất.";
            }
            else if (batteryRate > 0.05)
            {
                ChargingText.Text = $"Sạc vào +{batteryRate:0.0} W";
                ChargingTag.ToolTip = "Công suất đang nạp vào pin (không phải công suất ghi trên cục sạc).";
            }
            else if (batteryRate < -0.05)
            {
                ChargingText.Text = $"Tiêu thụ {-batteryRate:0.0} W";
                ChargingTag.ToolTip = "Máy đang lấy điện từ pin với công suất này.";
            }
            else
            {
                ChargingText.Text = p.PluggedIn ? "Dùng điện từ sạc" : "0 W";
                ChargingTag.ToolTip = "Pin không sạc cũng không xả (thường do pin đã đầy).";
            }
            // Amber only when the battery is clearly discharging; NaN and near-zero rates compare
            // false and stay green.
            var rateBrush = new SolidColorBrush(batteryRate < -0.05 ? Color.FromRgb(0xD9, 0x77, 0x06) : Color.FromRgb(0x16, 0xA3, 0x4A));
            ChargingText.Foreground = rateBrush;
            ChargingIcon.Foreground = rateBrush;
            BatBar.SetTarget(p.Percent);
            BatBar.IsCharging = p.Charging;
            // The discharging flag follows the plug state, not the measured rate.
            BatBar.IsDischarging = !p.PluggedIn;
            SetBatteryLevel(p.Percent);
        }
        else
        {
            BatBig.Text = "—";
            BatTopText.Text = "";
            BatIcon.Visibility = Visibility.Collapsed;
            BatSub.Text = "Máy không có pin (máy bàn)";
            BatCapacity.Visibility = Visibility.Collapsed;
            ChargingTag.Visibility = Visibility.Collapsed;
            BatBar.SetTarget(0);
            BatBar.IsCharging = false;
            BatBar.IsDischarging = false;
            SetBatteryLevel(0);
        }

        UpdateStatus(cpu, _stats.RamPercent, p);
    }

    void ShowBatteryCapacity()
    {
        // Batteries that report relative capacity, or a zero design capacity, are skipped because
        // their mWh figures cannot be summed as energy.
        var bats = _battery.Batteries.Where(b => !b.RelativeCapacity && b.DesignMWh != 0).ToList();
        if (bats.Count == 0) { BatCapacity.Visibility = Visibility.Collapsed; return; }
        // mWh are summed across batteries and divided by 1000 for Wh. Example: full 45000 and
        // design 50000 give 45 / 50 Wh and health 90%.
        var full = bats.Sum(b => b.FullMWh) / 1000.0;
        var design = bats.Sum(b => b.DesignMWh) / 1000.0;
        var health = design > 0 ? full * 100 / design : 0;
        BatCapacity.Visibility = Visibility.Visible;
        BatCapFull.Text = $"{full:0.#}";
        BatCapDesign.Text = $" / {design:0.#} Wh";
        // Wear is 100 − health, clamped at 0 so a pack above its design capacity never shows
        // negative wear.
        BatCapacity.ToolTip = $"Dung lượng sạc đầy thực tế: {full:0.##} Wh\nDung lượng thiết kế: {design:0.##} Wh\n" +
                              $"Sức khỏe pin: {health:0.#}% (độ chai {Math.Max(0, 100 - health):0.#}%)";
    }

    void ShowRamInfo()
    {
        // Without BIOS module data, only a message is shown and the tooltip is left unset.
        if (!_ram.Available) { RamInfo.Text = "Không đọc được thông tin thanh RAM từ BIOS"; return; }
        // Each field is added only when present, so the line shrinks to what is known, such as
        // "DDR4 · Bus 3200 · 2/4 khe".
        var parts = new List<string>();
        if (_ram.Manufacturers.Length > 0) parts.Add(_ram.Manufacturers);
        if (_ram.Type.Length > 0) parts.Add(_ram.Type);
        if (_ram.SpeedMts > 0) parts.Add($"Bus {_ram.SpeedMts}");
        if (_ram.TotalSlots > 0) parts.Add($"{_ram.Installed.Count}/{_ram.TotalSlots} khe");
        RamInfo.Text = string.Join(" · ", parts);
        // The tooltip has one line per installed module; an empty slot name shows as "Khe ?", and
        // missing speed is left blank.
        RamInfo.ToolTip = string.Join("\n", _ram.Installed.Select(m =>
            $"{(m.Slot.Length > 0 ? m.Slot : "Khe ?")}: {m.SizeGb:0.#} GB {m.Type} " +
            $"{(m.SpeedMts > 0 ? $"{m.SpeedMts} MT/s" : "")} " +
            (m.Manufacturer + " " + m.PartNumber).Trim()));
    }

    /// <summary>Nhiệt độ CPU: lấy cảm biến phần cứng, thiếu thì dùng nhiệt độ từ số liệu hệ thống.</summary>
    double CpuTemp() => (_sensors is { } s ? SensorHost.CpuTemperature(s) : null) ?? _stats.CpuTempC;

    /// <summary>
    /// CpuTemp prefers the hardware sensor snapshot and falls back to the system value; ShowTemp
    /// turns NaN into the missing message.
    /// </summary>
    void UpdateCpuTemp() => ShowTemp(CpuTempPanel, CpuTempIcon, CpuTempText, CpuTemp(),
        "Nhiệt độ CPU từ cảm biến phần cứng (nếu chưa bật cảm biến Admin thì lấy từ Windows).",
        "Chưa đọc được nhiệt độ CPU. Bật 'Đọc cảm biến Admin' ở trang Cảm biến để xem.");

    void UpdateGpu()
    {
        // With no readable GPU, the number, percent sign and VRAM line are blanked and the
        // temperature shows as missing.
        if (!_gpu.Available)
        {
            GpuBig.Text = "—";
            GpuPct.Visibility = Visibility.Collapsed;
            GpuVram.Text = "";
            ShowTemp(GpuTempPanel, GpuTempIcon, GpuTempText, double.NaN, "", "Không đọc được thông tin GPU từ driver.");
            return;
        }
        var usage = _gpu.UsagePercent;
        // A NaN usage shows a dash and hides the percent sign.
        GpuBig.Text = double.IsNaN(usage) ? "—" : usage.ToString("0");
        GpuPct.Visibility = double.IsNaN(usage) ? Visibility.Collapsed : Visibility.Visible;
        GpuRing.SetTarget(usage);
        // Three forms: nothing when used VRAM is unknown, used only when the total is unknown,
        // otherwise used/total.
        GpuVram.Text = double.IsNaN(_gpu.VramUsedGb) ? ""
            : double.IsNaN(_gpu.VramTotalGb) ? $"VRAM {_gpu.VramUsedGb:0.0} GB"
            : $"VRAM {_gpu.VramUsedGb:0.0}/{_gpu.VramTotalGb:0} GB";
        GpuVram.ToolTip = _gpu.IsDiscrete ? "Bộ nhớ riêng của card rời" : "GPU tích hợp: dùng chung RAM hệ thống";
        ShowTemp(GpuTempPanel, GpuTempIcon, GpuTempText, _gpu.TempC,
            "Nhiệt độ GPU do driver báo (giống Task Manager).",
            "Driver GPU này không báo nhiệt độ (thường gặp ở GPU tích hợp đời cũ).");
    }

    void UpdatePower()
    {
        // Detailed comes from the sensor-based estimate and switches the title to the estimated
        // wording; direct battery readings pass false.
        var (watts, source, detailed) = _power;
        PowerTitle.Text = detailed ? "Công suất tiêu thụ ước tính" : "Công suất tiêu thụ";
        // Null watts means neither battery discharge nor sensors gave a figure, so a dash and a
        // hint to enable admin sensors are shown.
        if (watts is { } w)
        {
            PowerBig.Text = w.ToString("0.0");
            PowerPanel.ToolTip = $"Công suất tiêu thụ tổng của máy: {w:0.0} W\nNguồn đo: {source}";
        }
        else
        {
            PowerBig.Text = "—";
            PowerPanel.ToolTip = "Máy đang cắm sạc và chưa có cảm biến công suất CPU/GPU. Bật 'Đọc cảm biến Admin' ở trang Cảm biến để ước tính.";
        }
    }

    void UpdateNet()
    {
        // Power is refreshed here so it updates on the same per-tick path as the network figures.
        UpdatePower();

        // Each tick adds one second's worth of the current rate. Example: 2 MB/s held for 60 ticks
        // adds about 120 MB.
        _sessionDownBytes += _stats.DownloadBytesPerSec;
        _sessionUpBytes += _stats.UploadBytesPerSec;
        NetSessionDownText.Text = NetTotal(_sessionDownBytes);
        NetSessionUpText.Text = NetTotal(_sessionUpBytes);
        UpdateNetInfo();
    }

    /// <summary>
    /// Tìm card mạng Ethernet/Wi-Fi đang bật và có gateway, lấy loại kết nối, tên card,
    /// IPv4 và tốc độ liên kết.
    /// </summary>
    static NetInfoSnapshot ReadNetInfo()
    {
        // Takes the first adapter in enumeration order that is up, is Ethernet or Wi-Fi, and has a
        // gateway; adapters without a gateway are skipped.
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                && n.GetIPProperties().GatewayAddresses.Count > 0);
        // The placeholder snapshot still replaces any older one, so a lost connection clears the
        // old adapter details.
        if (nic == null) return new NetInfoSnapshot("Không có mạng", "—", "—", "—");
        var props = nic.GetIPProperties();
        // Only an IPv4 address is shown; an adapter with just IPv6 shows a dash.
        var ip4 = props.UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        return new NetInfoSnapshot(
            nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet",
            nic.Description,
            ip4?.Address.ToString() ?? "—",
            nic.Speed > 0 ? $"{nic.Speed / 1000000:0} Mbps" : "—");
    }

    void UpdateNetInfo()
    {
        // Copies the volatile field once so all four labels come from the same snapshot; it is
        // null until the first read.
        var info = _netInfo;
        if (info == null) return;
        NetTypeText.Text = info.Type;
        NetAdapterText.Text = info.Adapter;
        NetAdapterText.ToolTip = info.Adapter;
        NetIpText.Text = info.Ip;
        NetSpeedText.Text = info.Speed;
    }

    /// <summary>
    /// Switches to GB at 1 GiB. Example: 1.5 × 2^30 bytes gives "1.50 GB", and 500 MiB gives "500.0
    /// MB".
    /// </summary>
    static string NetTotal(double bytes) => bytes >= 1024d * 1024 * 1024
        ? $"{bytes / (1024d * 1024 * 1024):0.00} GB"
        : $"{bytes / (1024d * 1024):0.0} MB";

    /// <summary>
    /// Switches to MB/s at 1 MiB/s. Example: 1.5 MiB/s gives "1.5 MB/s", and 300 KiB/s gives "300
    /// KB/s".
    /// </summary>
    static string NetRate(double bytesPerSec) => bytesPerSec >= 1024d * 1024
        ? $"{bytesPerSec / (1024d * 1024):0.0} MB/s"
        : $"{bytesPerSec / 1024:0} KB/s";

    /// <summary>Hiện nhiệt độ (màu theo mức) hoặc thông báo không đọc được.</summary>
    static void ShowTemp(Panel panel, Wpf.Ui.Controls.SymbolIcon icon, TextBlock text, double t, string tip, string missingTip)
    {
        // A missing reading dims the whole panel to half opacity and puts the reason in the
        // tooltip.
        if (double.IsNaN(t))
        {
            text.Text = "—";
            panel.Opacity = 0.5;
            panel.ToolTip = missingTip;
            return;
        }
        // Colour bands: 90 °C and up is red, 75 up to 90 is amber, below 75 is green; for example,
        // 80 °C is amber.
        var brush = new SolidColorBrush(t >= 90 ? Color.FromRgb(0xDC, 0x26, 0x26)
            : t >= 75 ? Color.FromRgb(0xD9, 0x77, 0x06) : Color.FromRgb(0x16, 0xA3, 0x4A));
        text.Text = $"{t:0} °C";
        text.Foreground = brush;
        icon.Foreground = brush;
        panel.Opacity = 1;
        panel.ToolTip = tip;
    }

    void UpdateStatus(double cpu, double ram, PowerInfo p)
    {
        var cpuTemp = CpuTemp();
        var gpuTemp = _gpu.TempC;
        // Only the first matching rule is shown, in order: CPU temperature, GPU temperature, CPU
        // load, RAM, then low battery on battery power. Example: CPU 95% with RAM 92% shows only
        // the CPU load warning.
        string? warn =
            !double.IsNaN(cpuTemp) && cpuTemp >= 90 ? $"CPU đang rất nóng ({cpuTemp:0} °C)"
            : !double.IsNaN(gpuTemp) && gpuTemp >= 90 ? $"GPU đang rất nóng ({gpuTemp:0} °C)"
            : cpu >= 90 ? $"CPU đang tải cao ({cpu:0}%)"
            : ram >= 90 ? $"RAM gần đầy ({ram:0}%)"
            : p.HasBattery && !p.PluggedIn && p.Percent <= 15 ? $"Pin yếu ({p.Percent}%), nên cắm sạc"
            : null;
        var color = warn == null ? Color.FromRgb(0x16, 0xA3, 0x4A) : Color.FromRgb(0xD9, 0x77, 0x06);
        var brush = new SolidColorBrush(color);
        StatusTitle.Text = warn == null ? "Hệ thống ổn định" : "Cần chú ý";
        StatusText.Text = warn ?? "Mọi thông số đang bình thường";
        StatusTitle.Foreground = brush;
        StatusIcon.Foreground = brush;
        StatusIcon.Symbol = warn == null ? Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24 : Wpf.Ui.Controls.SymbolRegular.Warning24;
        // The dot reuses the status colour at low alpha (0x26) as a tinted background.
        StatusDot.Background = new SolidColorBrush(Color.FromArgb(0x26, color.R, color.G, color.B));
    }

    static void AnimateBar(System.Windows.Controls.ProgressBar bar, double value)
    {
        // Each call starts a new 600 ms animation from the current animated value to the new one,
        // replacing the previous animation.
        bar.BeginAnimation(ProgressBar.ValueProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(600)));
    }

    /// <summary>Vẽ 6 đinh trên mỗi cạnh của chip</summary>
    static void BuildChipPins(Canvas host, Color color)
    {
        // Frozen because the same brush fills all 24 pins.
        var pin = new SolidColorBrush(color);
        pin.Freeze();

        void AddPin(double x, double y, double pw, double ph)
        {
            var r = new Rectangle { Width = pw, Height = ph, Fill = pin, RadiusX = 1, RadiusY = 1 };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, y);
            host.Children.Add(r);
        }

        var w = host.Width;
        var hh = host.Height;
        // 6 đinh mỗi cạnh, rải đều theo chu vi chip
        for (var i = 0; i < 6; i++)
        {
            // Pins are spread evenly between 30 from each end of the edge. Example: a 160-wide
            // canvas gives x = 30, 50, 70, 90, 110, 130; the −1.5 offset centres the 3-wide pin.
            var x = 30 + i * (w - 60) / 5.0;
            var y = 25 + i * (hh - 50) / 5.0;
            AddPin(x - 1.5, 4, 3, 10);               // trên
            AddPin(x - 1.5, hh - 14, 3, 10);         // dưới
            AddPin(4, y - 1.5, 10, 3);               // trái
            AddPin(w - 14, y - 1.5, 10, 3);          // phải
        }
    }

    void BuildBatteryArt()
    {
        // Shapes are added back to front, so the bolt added last draws above the level fill.
        var green = Color.FromRgb(0x4A, 0xDE, 0x80);
        // Glow
        var glow = new Ellipse { Width = 80, Height = 22, Fill = new RadialGradientBrush(Color.FromArgb(0x88, 0x22, 0xD3, 0xEE), Color.FromArgb(0, 0x22, 0xD3, 0xEE)) };
        Canvas.SetLeft(glow, 0);
        Canvas.SetTop(glow, 82);
        BatteryArt.Children.Add(glow);
        // Cực
        var cap = new Rectangle { Width = 16, Height = 6, RadiusX = 2, RadiusY = 2, Fill = new SolidColorBrush(green) };
        Canvas.SetLeft(cap, 32);
        Canvas.SetTop(cap, 2);
        BatteryArt.Children.Add(cap);
        // Vỏ
        var outer = new Rectangle
        {
            Width = 44, Height = 80, RadiusX = 8, RadiusY = 8,
            StrokeThickness = 2.5, Stroke = new SolidColorBrush(green),
            Fill = new SolidColorBrush(Color.FromArgb(0x22, green.R, green.G, green.B)),
        };
        Canvas.SetLeft(outer, 18);
        Canvas.SetTop(outer, 8);
        BatteryArt.Children.Add(outer);
        // Mức % (sẽ resize ở SetBatteryLevel)
        _batteryFill = new Rectangle
        {
            Width = 34, Height = 0, RadiusX = 4, RadiusY = 4,
            Fill = new LinearGradientBrush(Color.FromRgb(0x4A, 0xDE, 0x80), Color.FromRgb(0x22, 0xD3, 0xEE), 90),
        };
        // The 34-wide fill at left 23 sits 5 inside the 44-wide shell at left 18; its top and
        // height are set by SetBatteryLevel.
        Canvas.SetLeft(_batteryFill, 23);
        BatteryArt.Children.Add(_batteryFill);
        // Tia sét
        var bolt = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = Wpf.Ui.Controls.SymbolRegular.FlashOn24,
            FontSize = 26,
            Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x53, 0x2D)),
            Filled = true,
            Opacity = 0.85,
        };
        Canvas.SetLeft(bolt, 27);
        Canvas.SetTop(bolt, 34);
        BatteryArt.Children.Add(bolt);
    }

    void SetBatteryLevel(int percent)
    {
        if (_batteryFill is null) return;
        // The fill grows upward from a fixed bottom. Example: 40% gives h = 28 and top = 13 + 42 =
        // 55, so the bottom stays at 83; Clamp keeps out-of-range percents inside the shell.
        var h = BatteryInnerHeight * Math.Clamp(percent, 0, 100) / 100;
        _batteryFill.Height = h;
        Canvas.SetTop(_batteryFill, 13 + (BatteryInnerHeight - h));
    }

    void BuildRamArt()
    {
        // Glow under
        var glow = new Ellipse { Width = 130, Height = 26, Fill = new RadialGradientBrush(Color.FromArgb(0x99, 0x7C, 0x3A, 0xED), Color.FromArgb(0, 0x7C, 0x3A, 0xED)) };
        Canvas.SetTop(glow, 64);
        RamArt.Children.Add(glow);
        // PCB
        var pcb = new Rectangle
        {
            Width = 118, Height = 44, RadiusX = 3, RadiusY = 3,
            StrokeThickness = 1.5,
            Stroke = new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)),
            Fill = new LinearGradientBrush(Color.FromRgb(0x1E, 0x3A, 0x8A), Color.FromRgb(0x1E, 0x1B, 0x4B), 90),
        };
        Canvas.SetLeft(pcb, 6);
        Canvas.SetTop(pcb, 18);
        RamArt.Children.Add(pcb);
        // 4 chip
        for (var i = 0; i < 4; i++)
        {
            var chip = new Rectangle
            {
                Width = 20, Height = 18, RadiusX = 2, RadiusY = 2,
                Fill = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x93, 0xC5, 0xFD)),
                StrokeThickness = 1,
            };
            // Four 20-wide chips start at 14, 41, 68 and 95, leaving a 7-wide gap between them.
            Canvas.SetLeft(chip, 14 + i * 27);
            Canvas.SetTop(chip, 24);
            RamArt.Children.Add(chip);
        }
        // 22 pin gold
        var gold = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24));
        gold.Freeze();
        for (var i = 0; i < 22; i++)
        {
            var pin = new Rectangle { Width = 3, Height = 7, Fill = gold };
            // The 22 contacts sit at x = 10, 15, ..., 115 along the bottom of the board.
            Canvas.SetLeft(pin, 10 + i * 5);
            Canvas.SetTop(pin, 52);
            RamArt.Children.Add(pin);
        }
    }

    void BuildDiskRows()
    {
        // Before the first disk read there is no list, so the current rows stay as they are.
        if (_disks is not { } disks) return;
        DiskRows.Children.Clear();
        // Ổ hệ thống lên đầu, rồi theo số thứ tự ổ.
        var ordered = disks.ToList();
        // The Windows directory root, such as "C:\", with its trailing backslash removed, is
        // compared case-insensitively against each volume's Letter.
        var sys = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
        // The disk holding the system volume sorts first; the rest sort by disk number, with
        // negative numbers placed last.
        ordered = ordered.OrderByDescending(d => d.Volumes.Any(v => v.Letter.Equals(sys, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(d => d.Number < 0 ? int.MaxValue : d.Number).ToList();
        // row keeps counting across disks, so every volume bar gets its own index.
        var row = 0;
        foreach (var disk in ordered)
        {
            // Dòng tiêu đề: tên ổ, loại ổ và dung lượng.
            var parts = new List<string> { disk.Model };
            if (disk.KindText.Length > 0) parts.Add(disk.KindText);
            if (disk.SizeGb > 0) parts.Add(VolumeBar.FormatSize(disk.SizeGb));
            var meta = new TextBlock
            {
                Text = string.Join(" · ", parts),
                Style = (Style)FindResource("DSub"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, DiskRows.Children.Count == 0 ? 0 : 6, 0, 2),
            };
            meta.ToolTip = meta.Text;
            DiskRows.Children.Add(meta);
            foreach (var v in disk.Volumes)
                DiskRows.Children.Add(VolumeBar.Create(v.Letter, v.UsedGb, v.TotalGb, row++,
                    barHeight: 13, letterWidth: 78, sizeWidth: 118));
        }
        // Reached only when the filtered list is empty, so the section does not stay blank.
        if (ordered.Count == 0)
            DiskRows.Children.Add(new TextBlock { Text = "Không đọc được ổ đĩa", Style = (Style)FindResource("DSub") });
    }

    // ===================== Tab Thông tin máy =====================

    async void BuildMachineInfo()
    {
        // Runs from the constructor; Collect executes on a worker thread, and the await resumes on
        // the UI thread to build the rows.
        InfoStatus.Text = "Đang đọc thông tin máy...";
        MachineInfo info;
        try { info = await Task.Run(MachineInfo.Collect); }
        catch (Exception ex)
        {
            var log = CrashLog.Write(ex, "Đọc thông tin máy");
            // When the crash log returns a path, it is appended so the user can find the details.
            InfoStatus.Text = "Không đọc được thông tin máy" + (log == null ? "" : $" (chi tiết: {log})");
            return;
        }
        _info = info;

        ConfigRows.Children.Clear();
        var rows = info.ConfigSummary();
        // The last row is flagged so ConfigRow omits its bottom divider.
        for (var i = 0; i < rows.Count; i++)
            ConfigRows.Children.Add(ConfigRow(rows[i].Key, rows[i].Value, i == rows.Count - 1));

        InfoStatus.Text = $"cập nhật lúc {DateTime.Now:HH:mm}";
        // Enabled only after a successful read, which pairs with the _info null checks in the
        // handlers.
        CopyButton.IsEnabled = true;
        ExportButton.IsEnabled = true;
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        // Clipboard.SetText throws COMException when another process holds the clipboard, which is
        // why only that type is caught here.
        try { Clipboard.SetText(_info.ToText()); InfoStatus.Text = "Đã sao chép toàn bộ thông tin máy vào clipboard"; }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            CrashLog.Write(ex, "Sao chép thông tin máy");
            InfoStatus.Text = "Clipboard đang bận, anh thử bấm lại sau giây lát";
        }
    }

    void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        try
        {
            // Invalid filename characters and spaces become '_' and edge underscores are trimmed.
            // Example: title "My PC" with serial "AB/12" gives "My_PC_AB_12".
            var safe = new string((_info.Title + "_" + _info.Serial).Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c).ToArray()).Trim('_');
            var dir = TiDirs.Report("BaoCao");
            // An empty name falls back to "May", and the timestamp down to the minute keeps
            // exports from different minutes apart.
            var file = Path.Combine(dir, $"{(safe.Length > 0 ? safe : "May")}_{DateTime.Now:yyyyMMdd_HHmm}.txt");
            File.WriteAllText(file, _info.ToText(), System.Text.Encoding.UTF8);
            InfoStatus.Text = $"Đã xuất: {file}";
            // Opens the new report with the shell's default handler for .txt files.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            var log = CrashLog.Write(ex, "Xuất báo cáo thông tin máy");
            InfoStatus.Text = $"Không xuất được báo cáo: {ex.Message}" + (log == null ? "" : $" (chi tiết: {log})");
        }
    }

    FrameworkElement ConfigRow(string key, string value, bool last)
    {
        var border = new Border
        {
            Padding = new Thickness(0, 10, 0, 10),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
        // A resource reference keeps the divider colour in step with the current theme.
        border.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var keyText = new TextBlock { Text = key, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        keyText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var valueText = new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        valueText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        FrameworkElement valueElem = valueText;
        // Only Service Tag and Serial rows with a real value become click-to-copy chips; a dash
        // placeholder stays plain text.
        if ((key == "Service Tag" || key == "Serial") && value.Length > 0 && value != "—")
            valueElem = CopyChip(valueText, value);

        Grid.SetColumn(valueElem, 1);
        grid.Children.Add(keyText);
        grid.Children.Add(valueElem);
        border.Child = grid;
        return border;
    }

    /// <summary>Mã serial bấm để sao chép: hiện nền chip khi rê chuột.</summary>
    FrameworkElement CopyChip(TextBlock text, string value)
    {
        text.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        text.FontSize = 15;
        var chip = new Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 3, 10, 4),
            Margin = new Thickness(-10, -3, 0, -4),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Bấm để sao chép",
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Child = text,
        };
        // The hover colours are theme resource references; MouseLeave resets them to transparent.
        chip.MouseEnter += (_, _) =>
        {
            chip.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        };
        chip.MouseLeave += (_, _) => { chip.Background = System.Windows.Media.Brushes.Transparent; chip.BorderBrush = System.Windows.Media.Brushes.Transparent; };
        // On a successful copy the chip turns green for 1.5 s and then clears; a busy clipboard
        // shows a message and leaves the chip unchanged.
        chip.MouseLeftButtonUp += async (_, _) =>
        {
            try { Clipboard.SetText(value); }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                CrashLog.Write(ex, "Sao chép Service Tag");
                InfoStatus.Text = "Clipboard đang bận, anh thử bấm lại sau giây lát";
                return;
            }
            InfoStatus.Text = $"Đã sao chép: {value}";
            chip.Background = new SolidColorBrush(Color.FromArgb(0x30, 0x16, 0xA3, 0x4A));
            chip.BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0x16, 0xA3, 0x4A));
            await Task.Delay(1500);
            chip.Background = System.Windows.Media.Brushes.Transparent; chip.BorderBrush = System.Windows.Media.Brushes.Transparent;
        };
        return chip;
    }

    FrameworkElement InfoSection(string title, string icon, params (string Key, string Value)[] rows)
    {
        var card = new Border { Style = (Style)FindResource("DashCard"), Margin = new Thickness(0, 0, 12, 12) };
        var stack = new StackPanel();

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var headIcon = new Wpf.Ui.Controls.SymbolIcon { Symbol = CydaLio.Navigation.IconHelper.Parse(icon), FontSize = 16, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        if (TryFindResource("AccentTextFillColorPrimaryBrush") is System.Windows.Media.Brush accent) headIcon.Foreground = accent;
        head.Children.Add(headIcon);
        var headTitle = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        headTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        head.Children.Add(headTitle);
        stack.Children.Add(head);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Keys starting with two spaces are sub-rows: trimmed, with a smaller font, a 12-pixel
            // indent, and tighter margins.
            var sub = rows[i].Key.StartsWith("  ");
            var key = new TextBlock
            {
                Text = rows[i].Key.Trim(),
                FontSize = sub ? 12 : 13,
                Margin = new Thickness(sub ? 12 : 0, sub ? 1 : 3, 8, sub ? 1 : 3),
            };
            key.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var val = new TextBlock
            {
                Text = rows[i].Value,
                FontSize = sub ? 12 : 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, sub ? 1 : 3, 0, sub ? 1 : 3),
            };
            val.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            Grid.SetRow(key, i);
            Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }

        stack.Children.Add(grid);
        card.Child = stack;
        return card;
    }

    void HardwareDetail_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when the hosting window is a MainWindow; otherwise the click
        // does nothing.
        if (Window.GetWindow(this) is MainWindow mw) mw.OpenChild("hardware", "overview");
    }
}
