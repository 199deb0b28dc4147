using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Trang Stress GPU: chọn card, độ phân giải, thời lượng và ngưỡng nhiệt rồi chạy
/// <see cref="GpuStressRunSession"/> (BenchD3DFullBurn). Phiên là singleton nên bài test vẫn chạy
/// khi rời trang; trang chỉ đọc lại trạng thái của phiên. Bên cạnh đó là bài kiểm tra toàn diện
/// <see cref="GpuFullTestSession"/> trên card đã chọn; hai bài không chạy cùng lúc.
/// </summary>
public partial class GpuStressView : UserControl, IKeepOnThemeChange
{
    private static readonly (uint W, uint H)[] Resolutions = { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160) };
    private static readonly int[] ThermalLimits = { 75, 80, 85, 90, 95 };
    private static readonly (GpuTestMode Mode, string Label)[] FullModes =
    {
        (GpuTestMode.FullCombined, "Toàn diện 3 giai đoạn (băng thông + quét bit VRAM + ép tải kết hợp)"),
        (GpuTestMode.VramOnly, "Chỉ kiểm tra VRAM (băng thông + quét bit)"),
        (GpuTestMode.ComputeStressOnly, "Chỉ ép tải Compute"),
    };

    private readonly GpuStressRunSession _session = GpuStressRunSession.Shared;
    private List<GpuAdapterInfo> _adapters = new();
    private bool _vmChecked;

    // Bài kiểm tra toàn diện: trang đọc GetSnapshots() mỗi 500 ms trong lúc chạy.
    private GpuFullTestSession? _fullTest;
    private readonly DispatcherTimer _fullTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private bool _fullStopped;
    // Sau Stop, luồng nền có thể còn giữ VRAM: trang vẫn coi là đang chạy đến khi trạng thái card hết chạy.
    private bool FullRunning => _fullTest is { } t && (t.IsRunning || t.GetSnapshots().Any(s => s.IsRunning));

    /// <summary>Giữ trang khi đổi theme trong lúc phiên đang chạy.</summary>
    public bool KeepOnThemeChange => _session.IsRunning || FullRunning;

    public GpuStressView()
    {
        InitializeComponent();

        foreach (var (w, h) in Resolutions)
            CmbResolution.Items.Add(new ComboBoxItem { Content = $"{w}×{h}", Tag = (w, h) });
        foreach (int t in ThermalLimits)
            CmbThermalLimit.Items.Add(new ComboBoxItem { Content = $"{t} °C", Tag = t });
        foreach (var (_, label) in FullModes)
            CmbFullMode.Items.Add(label);
        CmbFullMode.SelectedIndex = 0;
        _fullTimer.Tick += (_, _) => FullTick();

        // Giá trị mặc định lấy từ phiên (1280×720, 5 phút, 90 °C) hoặc từ lần chạy trước.
        CmbResolution.SelectedIndex = Math.Max(0, Array.FindIndex(Resolutions, r => r.W == _session.RenderWidth && r.H == _session.RenderHeight));
        CmbThermalLimit.SelectedIndex = Math.Max(0, Array.IndexOf(ThermalLimits, _session.ThermalLimitC));
        TxtDurationMin.Text = _session.DurationMinutes.ToString(CultureInfo.InvariantCulture);
        ChkThermalLimit.IsChecked = _session.ThermalLimitEnabled;

        LoadGauge.AccentColor = GpuStressRunSession.ColorCyan;
        VramGauge.AccentColor = GpuStressRunSession.ColorPurple;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static string Fmt(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);

    private GpuAdapterInfo? SelectedAdapter => CmbAdapter.SelectedItem as GpuAdapterInfo;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _session.StateChanged += OnSessionStateChanged;
        _session.LogsChanged += OnSessionLogsChanged;
        _session.TelemetrySampled += OnTelemetrySampled;

        if (_adapters.Count == 0)
        {
            try { _adapters = BenchD3D.ListAdapters(); }
            catch (Exception ex)
            {
                CrashLog.Write(ex, "Liệt kê card đồ họa (Stress GPU)");
                _adapters = new List<GpuAdapterInfo>();
            }
            CmbAdapter.ItemsSource = _adapters;
            // Ưu tiên card phiên đang theo dõi, rồi đến VGA rời.
            CmbAdapter.SelectedItem = _adapters.FirstOrDefault(a => a.LuidKey == _session.ActiveAdapter?.LuidKey)
                ?? _adapters.FirstOrDefault(a => a.IsDiscrete)
                ?? _adapters.FirstOrDefault();
        }

        BatteryWarningBorder.Visibility = BenchRamStress.IsRunningOnBattery(out _) ? Visibility.Visible : Visibility.Collapsed;
        CheckVirtualMachine();

        _session.EnsureTelemetryMonitoring(SelectedAdapter);
        SyncFromSession();
        ConsoleLogBox.Text = _session.FullLogText;
        ConsoleLogBox.ScrollToEnd();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _session.LogsChanged -= OnSessionLogsChanged;
        _session.TelemetrySampled -= OnTelemetrySampled;
        _session.StopTelemetryIfIdle();
    }

    /// <summary>
    /// Máy ảo thường chỉ có card đồ họa giả lập, kết quả ép tải không phản ánh phần cứng thật.
    /// WMI chậm nên chạy nền, và chỉ kiểm tra một lần cho mỗi trang.
    /// </summary>
    private async void CheckVirtualMachine()
    {
        if (_vmChecked) return;
        _vmChecked = true;
        var (isVm, detail) = await Task.Run(() => (BenchD3DFullBurn.IsVirtualMachine(out string d), d));
        if (!isVm) return;
        VmWarningText.Text = $"Phát hiện máy ảo ({detail}). Card đồ họa ảo không phản ánh phần cứng thật; kết quả ép tải chỉ mang tính tham khảo.";
        VmWarningBorder.Visibility = Visibility.Visible;
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _session.IsRunning)
        {
            e.Handled = true;
            _session.RequestStop("ĐÃ DỪNG NGAY THEO PHÍM ESC CỦA NGƯỜI DÙNG (TẠI TRANG STRESS GPU).");
        }
        else if (e.Key == Key.Escape && FullRunning)
        {
            e.Handled = true;
            StopFullTest();
        }
    }

    private void CmbAdapter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || SelectedAdapter is not { } adapter) return;
        _session.SetSelectedAdapterWhenIdle(adapter);
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_session.IsRunning)
        {
            StressRunWindow.ShowOrActivate();
            return;
        }

        if (SelectedAdapter is not { } adapter)
        {
            ShowConfigError("* Không tìm thấy card đồ họa hỗ trợ DirectX 11 để ép tải.");
            return;
        }
        if (!int.TryParse(TxtDurationMin.Text.Trim(), out int minutes) || minutes < 1 || minutes > 60)
        {
            ShowConfigError("* Thời lượng phải từ 1 đến 60 phút.");
            return;
        }
        TxtConfigError.Visibility = Visibility.Collapsed;

        var (w, h) = CmbResolution.SelectedItem is ComboBoxItem { Tag: ValueTuple<uint, uint> res } ? res : (1280u, 720u);
        int limitC = CmbThermalLimit.SelectedItem is ComboBoxItem { Tag: int t } ? t : 90;
        bool thermalOn = ChkThermalLimit.IsChecked == true;

        bool onBattery = BenchRamStress.IsRunningOnBattery(out _);
        int batteryPct = 0;
        if (onBattery)
        {
            using var live = new LiveStats();
            live.Sample();
            batteryPct = live.Power.Percent;
        }

        // Cửa sổ theo dõi mở trước để nhận ngay trạng thái đầu tiên của phiên.
        StressRunWindow.ShowOrActivate();
        try
        {
            await _session.StartOrAttachAsync(adapter, w, h, minutes, thermalOn, limitC, onBattery, batteryPct);
        }
        catch (Exception ex)
        {
            // Phiên đã ghi lỗi vào log và trạng thái; ở đây chỉ lưu crash log.
            CrashLog.Write(ex, "Stress GPU");
        }
        SyncFromSession();
    }

    private void ShowConfigError(string text)
    {
        TxtConfigError.Text = text;
        TxtConfigError.Visibility = Visibility.Visible;
    }

    private void Stop_Click(object sender, RoutedEventArgs e) =>
        _session.RequestStop("Người dùng bấm nút Dừng trên trang Stress GPU.");

    private void ReopenRunWindow_Click(object sender, RoutedEventArgs e) => StressRunWindow.ShowOrActivate();

    private void FullStart_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAdapter is not { } adapter)
        {
            ShowFullError("* Không tìm thấy card đồ họa hỗ trợ DirectX 11 để kiểm tra.");
            return;
        }
        if (!int.TryParse(TxtVramTargetPct.Text.Trim(), out int pct) || pct < 25 || pct > 95)
        {
            ShowFullError("* Mức VRAM phải từ 25 đến 95%.");
            return;
        }
        TxtFullError.Visibility = Visibility.Collapsed;

        var (mode, label) = FullModes[Math.Max(0, CmbFullMode.SelectedIndex)];
        // Log của phiên (từ luồng nền) đi vào log của trang qua AppendLog.
        _fullTest = new GpuFullTestSession(new[] { adapter }, mode, pct, _session.AppendLog);
        _fullStopped = false;
        _session.AppendLog($"Bắt đầu kiểm tra toàn diện: {label} — {adapter.Name}, mức VRAM {pct}%.");
        _fullTest.Start();
        _fullTimer.Start();
        FullTick();
        SyncFromSession();
    }

    private void ShowFullError(string text)
    {
        TxtFullError.Text = text;
        TxtFullError.Visibility = Visibility.Visible;
    }

    private void FullStop_Click(object sender, RoutedEventArgs e) => StopFullTest();

    /// <summary>
    /// Dừng bài kiểm tra toàn diện nếu đang chạy (nút Dừng, phím Esc, khi thoát hẳn ứng dụng).
    /// Stop chờ mỗi luồng tối đa 700 ms.
    /// </summary>
    public void StopFullTest()
    {
        if (_fullTest?.IsRunning != true) return;
        _fullStopped = true;
        _fullTest.Stop();
        _session.AppendLog("Đã dừng bài kiểm tra toàn diện VRAM & Compute.");
        FullTick();
    }

    /// <summary>Đọc ảnh chụp trạng thái của card đang kiểm tra; luồng nền hết chạy thì dừng đồng hồ và mở lại nút.</summary>
    private void FullTick()
    {
        if (_fullTest is null) return;
        foreach (var s in _fullTest.GetSnapshots()) ShowFullSnapshot(s);
        if (!FullRunning) _fullTimer.Stop();
        SyncFromSession();
    }

    private void ShowFullSnapshot(GpuFullTestCardSnapshot s)
    {
        FullStageText.Text = !_fullStopped ? $"{s.Adapter.Name}: {s.StageName} ({Fmt(s.StageProgressPct, "0")}%)"
            : s.IsRunning ? $"{s.Adapter.Name}: Đang dừng, chờ giải phóng VRAM... ({s.StageName})"
            : $"{s.Adapter.Name}: Đã dừng kiểm tra theo yêu cầu (tại: {s.StageName})";
        FullProgress.Value = s.StageProgressPct;
        FullSubStatusText.Text = s.SubStatus;
        FullStatText.Text =
            $"Băng thông VRAM: ghi {Fmt(s.WriteBandwidthGbPerSec, "0.0")} · đọc {Fmt(s.ReadBandwidthGbPerSec, "0.0")} · copy {Fmt(s.CopyBandwidthGbPerSec, "0.0")} GB/s\n" +
            $"Compute:         {Fmt(s.GflopsNow, "0")} GFLOPS (đỉnh {Fmt(s.GflopsPeak, "0")})\n" +
            $"Mẫu bit:         lượt {s.CurrentPatternPass}/{s.TotalPatternPasses} · {s.CurrentPatternName}\n" +
            $"Đã ghi/đã kiểm:  {Fmt(s.TotalBytesWritten / 1073741824.0, "0.0")} / {Fmt(s.TotalBytesVerified / 1073741824.0, "0.0")} GB";
        FullFaultText.Text = $"Lỗi bit VRAM: {s.VramBitErrors:N0} · Lỗi Compute: {s.ComputeErrors:N0} · TDR: {(s.TdrDetected ? "CÓ" : "không")}"
            + (s.LastErrorDetail.Length > 0 ? "\n" + s.LastErrorDetail : "");
        FullFaultText.Foreground = s.HasFault ? GpuStressRunSession.BrushRed : GpuStressRunSession.BrushGreen;
        FullBlockMapTitle.Text = $"Sơ đồ khối VRAM (mỗi ô = 64 MB): {s.AllocatedVramMb:N0} / {s.TotalVramMb:N0} MB";
        FullBlockMap.UpdateBlocks(s.BlockStates, s.ActiveBlockIndex);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_session.LastReport is { } report)
            {
                BenchD3DFullBurn.SaveReportAndCsv(report, _session.AppendLog);
                if (File.Exists(report.SavedTextReportPath))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{report.SavedTextReportPath}\"") { UseShellExecute = true });
            }
            else
            {
                // Chưa có kết quả: mở thư mục BaoCao như trang Stress CPU.
                string dir = TiDirs.Report("BaoCao");
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                _session.AppendLog("Chưa có kết quả để xuất. Đã mở thư mục BaoCao: " + dir);
            }
        }
        catch (Exception ex)
        {
            _session.AppendLog("Không mở được thư mục BaoCao: " + ex.Message);
        }
    }

    private void OnSessionStateChanged()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(SyncFromSession)); return; }
        SyncFromSession();
    }

    private void OnSessionLogsChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ConsoleLogBox.Text = _session.FullLogText;
            ConsoleLogBox.ScrollToEnd();
        }));
    }

    private void SyncFromSession()
    {
        bool running = _session.IsRunning;
        bool fullRunning = FullRunning;
        // Hai bài không chạy cùng lúc: bài này chạy thì nút bắt đầu của bài kia tắt.
        BtnStart.IsEnabled = !running && !fullRunning;
        BtnStop.IsEnabled = running;
        CmbAdapter.IsEnabled = !running && !fullRunning;
        BtnFullStart.IsEnabled = !running && !fullRunning;
        BtnFullStop.IsEnabled = _fullTest?.IsRunning == true;
        BtnReopenRunWindow.Visibility = running || _session.LastReport != null ? Visibility.Visible : Visibility.Collapsed;

        HeaderTitleText.Text = _session.HeaderTitle;
        ElapsedText.Text = $"{_session.ElapsedText}  ·  {_session.RemainingText}";
        ConclusionText.Text = _session.ConclusionText;
        ConclusionText.Foreground = _session.ConclusionBrush;
        StatusLineText.Text = _session.StatusLineText;
        SummaryReportText.Text = _session.SummaryReportText;
    }

    private void OnTelemetrySampled(GpuAdapterInfo? adapter, GpuCardLiveStat? stat)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => OnTelemetrySampled(adapter, stat))); return; }

        double load = stat?.UsagePercent ?? double.NaN;
        LoadGauge.SetTarget(load);
        LoadGaugeText.Text = double.IsNaN(load) ? "Tải GPU: —" : $"Tải GPU: {Fmt(load, "0")}%";

        // Tổng VRAM tính như cửa sổ chạy test: bộ nhớ riêng nếu ≥ 512 MB, không thì phần lớn hơn.
        double totalGb = adapter is null ? double.NaN
            : (adapter.DedicatedMb >= 512 ? adapter.DedicatedMb : Math.Max(adapter.DedicatedMb, adapter.SharedMb)) / 1024.0;
        double usedGb = stat is null || adapter is null ? double.NaN : (adapter.IsDiscrete ? stat.DedicatedUsedGb : stat.SharedUsedGb);
        double vramPct = !double.IsNaN(usedGb) && totalGb > 0 ? Math.Min(100, usedGb * 100.0 / totalGb) : double.NaN;
        VramGauge.SetTarget(vramPct);
        VramGaugeText.Text = double.IsNaN(vramPct) ? "VRAM: —" : $"VRAM: {Fmt(usedGb, "0.0")}/{Fmt(totalGb, "0.0")} GB";

        string temp = stat is not null && !double.IsNaN(stat.TempC) ? $"{Fmt(stat.TempC, "0.0")} °C" : "—";
        string clock = stat is { CoreClockMhz: > 0 } ? $"{stat.CoreClockMhz} MHz" : "—";
        string power = stat is not null && !double.IsNaN(stat.PowerW) && stat.PowerW > 0 ? $"{Fmt(stat.PowerW, "0.0")} W" : "—";
        LiveStatText.Text = $"Nhiệt độ:  {temp}\nXung nhân: {clock}\nCông suất: {power}";
    }
}
