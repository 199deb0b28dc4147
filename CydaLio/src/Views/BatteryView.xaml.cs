/*
 * Drives a live battery page that polls a BatteryMonitor once a second while the view is loaded.
 * Each tick reads the first reported battery and fills in health, charge level, power flow and a
 * two-series power chart, then rebuilds the detail sections. While the battery discharges, it
 * keeps a smoothed drain figure that later feeds the charger-power estimate once the plug is back
 * in. Two buttons run outside work: one has powercfg write an HTML battery report and opens it,
 * the other runs an elevated probe and selects its output file in Explorer. With no battery, the
 * view blanks its fields and stops polling.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Views.Dashboard;
using Wpf.Ui.Controls;

namespace CydaLio.Views;

public partial class BatteryView : System.Windows.Controls.UserControl
{
    private readonly BatteryMonitor _monitor = new();
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Tick can set controls directly; it is started on
    /// Loaded and stopped on Unloaded.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private static readonly System.Windows.Media.Color ChargeColor = System.Windows.Media.Color.FromRgb(0x4A, 0xDE, 0x80);
    private static readonly System.Windows.Media.Color DrainColor = System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24);
    // Mức máy tiêu thụ đo được khi đang rút sạc (trung bình, W). Chưa có giá trị nếu
    // máy chưa từng chạy bằng pin kể từ lúc mở trang.
    private double _drainAvgW = double.NaN;
    /// <summary>
    /// Time of the last drain sample; it only means something once _drainAvgW holds a number, and
    /// ChargerEstimate reports its age.
    /// </summary>
    private DateTime _drainMeasuredAt;

    public BatteryView()
    {
        InitializeComponent();
        V1Host.Content = new BatteryV1View(embedded: true);
        ConsoleUi.Local = Resources;
        // Series index 0 is charging and index 1 is draining; Tick pushes values by these indices,
        // so the order of these two calls matters.
        PowerChart.AddSeries(ChargeColor);
        PowerChart.AddSeries(DrainColor);
        _timer.Tick += (_, _) => Tick();
        // Tick runs once right away so the fields are filled before the first timer interval
        // passes.
        Loaded += (_, _) => { Tick(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void Tick()
    {
        // ShowNoBattery also stops the timer, so polling stays off until the view is loaded again.
        if (!_monitor.HasBattery) { ShowNoBattery(); return; }

        _monitor.Refresh();
        // Only the first battery is shown in detail, while the rate comes from the monitor's
        // total.
        var b = _monitor.Batteries[0];
        var rate = _monitor.TotalRateW;

        // Pin không báo đủ dữ liệu thì giữ "—" thay vì hiện số sai.
        var health = b.HealthPercent;
        if (double.IsNaN(health))
        {
            HealthText.Text = "—";
            HealthLabel.Text = "KHÔNG RÕ";
        }
        else
        {
            var wear = 100 - health;                       // % hao mòn thực tế: càng cao càng mòn
            // Wear, not health, is graded against 20 and 40, and the one brush colors the text,
            // label and bar alike.
            var brush = ConsoleUi.Level(wear, 20, 40);
            HealthText.Text = $"{health:0}%";
            HealthText.Foreground = brush;
            // Example: health 75 is below 80 but at least 60, so the label reads the middle grade.
            HealthLabel.Text = health >= 80 ? "TỐT" : health >= 60 ? "CHAI VỪA" : "NÊN THAY";
            HealthLabel.Foreground = brush;
            // The bar is clamped so a health reading above 100 does not overflow it.
            HealthBar.Value = Math.Min(health, 100);
            HealthBar.Foreground = brush;
        }

        // Example: 30,000 of 50,000 mWh gives 60%. A zero full capacity gives NaN, which shows "—"
        // and an empty bar.
        var level = b.FullMWh > 0 ? Math.Min(100, b.RemainingMWh * 100.0 / b.FullMWh) : double.NaN;
        ChargeText.Text = double.IsNaN(level) ? "—" : $"{level:0}%";
        ChargeBar.Value = double.IsNaN(level) ? 0 : level;
        ChargeState.Text = b.Charging ? "Đang sạc" : b.PowerOnline ? "Đã cắm sạc" : "Đang dùng pin";

        if (double.IsNaN(rate))
        {
            PowerText.Text = "—";
            PowerState.Text = "Driver không báo";
        }
        else
        {
            // A ±0.05 W dead band treats tiny readings as idle. For example, −0.03 W shows "0 W"
            // and leaves the drain average untouched.
            var charging = rate > 0.05;
            var draining = rate < -0.05;
            PowerText.Text = charging ? $"+{rate:0.0} W" : draining ? $"−{-rate:0.0} W" : "0 W";
            PowerText.Foreground = new System.Windows.Media.SolidColorBrush(charging ? ChargeColor : draining ? DrainColor : System.Windows.Media.Color.FromRgb(0xD4, 0xD4, 0xD4));
            PowerState.Text = charging ? "đang nạp vào pin" : draining ? "máy đang tiêu thụ" : "pin không sạc/xả";
            // Each series gets only its non-negative part, so on any tick at least one of the two
            // series receives zero.
            PowerChart.Push(0, Math.Max(rate, 0));
            PowerChart.Push(1, Math.Max(-rate, 0));
            if (draining)
            {
                // This is an exponential average with weight 0.2, seeded by the first sample.
                // Example: an average of 10 W and a new drain of 15 W give 11 W.
                _drainAvgW = double.IsNaN(_drainAvgW) ? -rate : _drainAvgW * 0.8 + (-rate) * 0.2;
                _drainMeasuredAt = DateTime.Now;
            }
        }

        BuildDetails(b, rate);
    }

    private void BuildDetails(BatteryReading b, double rate)
    {
        // The details are rebuilt from scratch on every tick.
        DetailsHost.Children.Clear();

        // When the battery reports relative capacity, the three capacity figures are labelled as
        // percentages instead of mWh.
        var unit = b.RelativeCapacity ? "%" : "mWh";
        DetailsHost.Children.Add(ConsoleUi.Section("Dung lượng",
            ("Thiết kế", $"{b.DesignMWh:N0} {unit}", null),
            ("Sạc đầy thực tế", $"{b.FullMWh:N0} {unit}", null),
            ("Hiện còn", $"{b.RemainingMWh:N0} {unit}", null),
            ("Độ chai", double.IsNaN(b.HealthPercent) ? "—" : $"{Math.Max(0, 100 - b.HealthPercent):0.0}%", double.IsNaN(b.HealthPercent) ? null : ConsoleUi.Level(100 - b.HealthPercent, 20, 40)),
            ("Số lần sạc", b.CycleCount > 0 ? $"{b.CycleCount}" : "Pin không báo", null)));

        DetailsHost.Children.Add(ConsoleUi.Section("Thông tin pin",
            ("Tên pin", Or(b.DeviceName)),
            ("Hãng", Or(b.Manufacturer)),
            ("Số serial", Or(b.Serial)),
            ("Loại cell", Or(b.Chemistry)),
            ("Ngày sản xuất", b.ManufactureDate is { } d ? d.ToString("dd/MM/yyyy") : "Pin không báo"),
            ("Nhiệt độ pin", double.IsNaN(b.TempC) ? "Pin không báo" : $"{b.TempC:0.0} °C")));

        DetailsHost.Children.Add(ConsoleUi.Section("Nguồn điện",
            ("Trạng thái", b.Charging ? "Cắm sạc, đang sạc" : b.PowerOnline ? "Cắm sạc, không sạc (pin đầy hoặc bị giới hạn)" : "Rút sạc, chạy bằng pin", null),
            ("Điện áp pin", double.IsNaN(b.VoltageV) ? "—" : $"{b.VoltageV:0.00} V", null),
            ("Công suất pin", double.IsNaN(rate) ? "—" : rate >= 0 ? $"+{rate:0.0} W (nạp vào)" : $"{rate:0.0} W (xả ra)", null),
            ("Cục sạc đang cấp", ChargerEstimate(b, rate), ConsoleUi.Warn)));

        DetailsHost.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Windows không cho biết công suất ghi trên cục sạc (65 W, 90 W...). CydaLio ước tính công suất cục sạc đang cấp = công suất nạp vào pin + mức máy tiêu thụ đo được lúc rút sạc gần nhất.",
            Style = (Style)FindResource("TiConsoleKey"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new System.Windows.Thickness(0, -12, 24, 24)
        });
    }

    /// <summary>
    /// Returns guidance text until the charger is plugged in and a drain sample exists. After that,
    /// it adds the live charging rate to the last drain average. Example: 20 W charging plus a 12 W
    /// drain shows about 32 W.
    /// </summary>
    private string ChargerEstimate(BatteryReading b, double rate)
    {
        if (!b.PowerOnline) return "Đang rút sạc. Cắm sạc lại để ước tính.";
        if (double.IsNaN(_drainAvgW)) return "Rút sạc khoảng 10 giây rồi cắm lại để đo.";
        var age = DateTime.Now - _drainMeasuredAt;
        // Under a minute reads as just measured; older samples show whole minutes.
        var ago = age.TotalMinutes < 1 ? "vừa đo" : $"đo {age.TotalMinutes:0} phút trước";
        // Không có dòng chảy vào pin, mức máy tiêu thụ là một cận dưới xấp xỉ.
        if (double.IsNaN(rate) || rate <= 0.05) return $"≈ {_drainAvgW:0} W trở lên (pin không sạc nên chỉ thấy phần máy dùng, {ago})";
        return $"≈ {rate + _drainAvgW:0} W  (sạc {rate:0.0} W + máy dùng {_drainAvgW:0.0} W, {ago})";
    }

    private void ShowNoBattery()
    {
        HealthText.Text = "—";
        HealthLabel.Text = "";
        ChargeText.Text = "—";
        ChargeState.Text = "";
        PowerText.Text = "—";
        PowerState.Text = "";
        DetailsHost.Children.Clear();
        DetailsHost.Children.Add(ConsoleUi.Section("Pin", ("Trạng thái", "Không tìm thấy pin (máy bàn hoặc pin bị tháo)")));
        _timer.Stop();
    }

    /// <summary>
    /// Null, empty or whitespace-only values show the "not reported" text.
    /// </summary>
    private static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "Pin không báo" : s;

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while powercfg runs, and the finally block re-enables it even
        // on failure.
        ReportButton.IsEnabled = false;
        ReportStatus.Text = "Đang tạo báo cáo...";
        try
        {
            var dir = TiDirs.Report("Battery");
            // The name is timestamped to the minute, so two reports made within the same minute
            // share a path.
            var file = Path.Combine(dir, $"battery-report_{DateTime.Now:yyyyMMdd_HHmm}.html");
            var psi = new ProcessStartInfo("powercfg", "/batteryreport /output \"" + file + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false
            };
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Không chạy được powercfg.");
            await proc.WaitForExitAsync();
            // The exit code is not checked; success is judged only by whether the output file
            // exists.
            if (!File.Exists(file)) throw new InvalidOperationException($"powercfg kết thúc (mã {proc.ExitCode}) nhưng không tạo được file.");
            ReportStatus.Text = "Đã lưu: " + file;
            // Shell execute opens the HTML file with its default handler.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            var log = CrashLog.Write(ex, "Tạo báo cáo pin");
            // CrashLog.Write may return null, in which case no log path is appended.
            ReportStatus.Text = "Không tạo được báo cáo: " + ex.Message + (log == null ? "" : " (chi tiết: " + log + ")");
        }
        finally { ReportButton.IsEnabled = true; }
    }

    // Dò thông tin sạc cần quyền quản trị nên chạy qua elevated helper.
    private async void Probe_Click(object sender, RoutedEventArgs e)
    {
        ProbeButton.IsEnabled = false;
        ReportStatus.Text = "Đang dò thông tin sạc, có thể mất 10-30 giây...";
        try
        {
            // On success, Message holds the saved file's path; otherwise it holds the text shown
            // to the user.
            var r = await Elevation.RunAsync("dell-probe");
            if (!r.Success) { ReportStatus.Text = r.Message; return; }
            ReportStatus.Text = "Đã lưu: " + r.Message;
            // The /select switch opens Explorer with the saved file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + r.Message + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            var log = CrashLog.Write(ex, "Dò thông tin sạc");
            ReportStatus.Text = "Không dò được: " + ex.Message + (log == null ? "" : " (chi tiết: " + log + ")");
        }
        finally { ProbeButton.IsEnabled = true; }
    }
}
