using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CydaLio.Core;

namespace CydaLio.Services;

/// <summary>Nhóm thành phần có thể kết hợp chạy đồng thời.</summary>
public enum PerfGroup
{
    Cpu,
    Ram,
    Gpu
}

public static class PerfGroupExtensions
{
    /// <summary>
    /// The "—" fallback covers values cast from integers outside the enum.
    /// </summary>
    public static string ShortName(this PerfGroup g) => g switch
    {
        PerfGroup.Cpu => "CPU",
        PerfGroup.Ram => "RAM",
        PerfGroup.Gpu => "GPU",
        _ => "—"
    };

    public static string FullName(this PerfGroup g) => g switch
    {
        PerfGroup.Cpu => "CPU · Vi xử lý",
        PerfGroup.Ram => "RAM · Bộ nhớ trong",
        PerfGroup.Gpu => "GPU · Card đồ họa",
        _ => "—"
    };
}

/// <summary>Loại đoạn chạy tải trong chuỗi.</summary>
public enum PerfSegmentKind
{
    Single1Of3,
    Combo2Of3,
    Full3Of3
}

public static class PerfSegmentKindExtensions
{
    public static string Label(this PerfSegmentKind kind) => kind switch
    {
        PerfSegmentKind.Single1Of3 => "Bài lẻ (1/3)",
        PerfSegmentKind.Combo2Of3 => "Tổ hợp (2/3)",
        PerfSegmentKind.Full3Of3 => "Đủ ba (3/3)",
        _ => "—"
    };
}

/// <summary>Trạng thái hoàn thành của bài thử độc lập.</summary>
public enum PerfModuleState
{
    Excluded,
    Queued,
    Running,
    Passed,
    Issue,
    Skipped,
    Resting,
    Completed,
    Faulted,
    StoppedEarly
}

public enum PerfRunMode { MixedRandom, LockSingle1Of3, LockCombo2Of3, LockFull3Of3 }
public enum GpuTestMode { FullCombined, VramOnly, ComputeStressOnly }
public enum GpuFullBurnConclusion { Stable, Throttled, StoppedByThermalLimit, HasError }
public enum GpuFullBurnStopReason { CompletedTime, UserStopped, ThermalLimitReached, StabilityOrDriverError }

/// <summary>
/// Cấu hình của một đoạn chạy tải đồng thời.
/// Mọi nhóm thành phần (Groups) chọn trong đoạn này đều chạy song song đồng thời ngay từ giây bắt đầu đến giây kết thúc.
/// </summary>
public sealed class PerfSegmentResult
{
    public int SegmentIndex { get; set; }
    public PerfSegmentKind Kind { get; set; }
    /// <summary>Các nhóm thành phần chạy tải đồng thời trong đoạn này.</summary>
    public List<PerfGroup> Groups { get; set; } = new();
    /// <summary>Thời lượng chạy dự định (giây).</summary>
    public int PlannedSeconds { get; set; }
    /// <summary>Thời lượng chạy thực tế (giây) trước khi chuyển đoạn/nghỉ hoặc dốc độ tải.</summary>
    public int ActualSeconds { get; set; }
    /// <summary>Tải trung bình máy thực sự giữ trong suốt đoạn chạy (VD: "CPU: 49.8% · RAM: 52.1% · GPU: 50.2%").</summary>
    public string AvgLoadSummary { get; set; } = "—";
    /// <summary>Tải/xung nhịp trung bình trong đoạn (VD: "CPU: 3.85 GHz · GPU: 1720 MHz").</summary>
    public string AvgClockSummary { get; set; } = "—";
    /// <summary>Nhiệt độ cao nhất trong đoạn chạy (°C). Null nếu đoạn không chạy CPU/GPU hoặc không đọc được nhiệt.</summary>
    public double? MaxTempC { get; set; }
    /// <summary>Số sự cố (lỗi CPU cores, R/W/G RAM, GPU texture) bắt được trong đoạn.</summary>
    public int IssueCount { get; set; }
    /// <summary>Trạng thái tổng hợp của đoạn (Issue nếu có sự cố, Skipped nếu bỏ qua, Passed nếu hoàn tất thành công, Running nếu đang chạy).</summary>
    public PerfModuleState State { get; set; } = PerfModuleState.Queued;
    /// <summary>Ghi chú tóm tắt hiển thị dưới cùng của đoạn.</summary>
    public string StatusNote { get; set; } = "Chờ tới lượt";

    public string GetConcurrentGroupsText(PerfStabilityConfig cfg)
    {
        // Each group is shown with its own target percent from the config, e.g. "CPU (50%) + GPU
        // (70%)".
        var parts = Groups.Select(g => $"{g.ShortName()} ({cfg.GetTargetPercent(g)}%)");
        // A single group or an empty list omits the "concurrent" tag; with no groups the text
        // begins directly with the bracket.
        if (Groups.Count <= 1)
        {
            return $"{string.Join(" + ", parts)} [{PlannedSeconds}s]";
        }
        return $"{string.Join(" + ", parts)} [Đồng thời · {PlannedSeconds}s]";
    }

    public string GetShortBadgeText()
    {
        // Any kind other than single or combo, including undefined values, shows as 3/3.
        string kindStr = Kind switch
        {
            PerfSegmentKind.Single1Of3 => "1/3",
            PerfSegmentKind.Combo2Of3 => "2/3",
            _ => "3/3"
        };
        var groupStr = string.Join(" + ", Groups.Select(g => g.ShortName()));
        return $"Đoạn #{SegmentIndex} [{kindStr}: {groupStr}]";
    }
}

/// <summary>Cấu hình chung cho toàn bộ bài thử Công cụ đo Độ ổn định (Full Benchmark v2.0).</summary>
public sealed class PerfStabilityConfig
{
    /// <summary>Chế độ chạy tải tổng thể của bài test.</summary>
    public PerfRunMode Mode { get; set; }

    /// <summary>
    /// This is the user-entered total; the segment plan is what drives timing, so
    /// GetTotalLoadSeconds can differ from this value times 60.
    /// </summary>
    public int TotalDurationMinutes { get; set; } = 3;
    
    public int CpuPercent { get; set; } = 50;
    public int RamPercent { get; set; } = 50;
    public int GpuPercent { get; set; } = 50;

    /// <summary>Thời gian nghỉ (giây) giữa các đoạn chạy tải.</summary>
    public int RestSeconds { get; set; } = 3;

    /// <summary>Danh sách các đoạn chạy tải đã được tự động quy hoạch.</summary>
    public List<PerfSegmentResult> Segments { get; set; } = new();

    /// <summary>Lấy tỷ lệ đặt tải (%) cho nhóm thành phần được chỉ định.</summary>
    public int GetTargetPercent(PerfGroup g) => g switch
    {
        PerfGroup.Cpu => CpuPercent,
        PerfGroup.Ram => RamPercent,
        PerfGroup.Gpu => GpuPercent,
        _ => 50
    };

    /// <summary>Số luồng CPU tỉ lệ chạy dựa trên tổng luồng logic máy.</summary>
    public int GetCpuActiveThreads()
    {
        int logical = Math.Max(1, Environment.ProcessorCount);
        // CpuPercent is clamped to 10..100 before scaling and the result to 1..logical. For
        // example, with 12 logical threads at 50%, that is 6 threads; at 5%, the 10% floor gives
        // round(1.2) = 1.
        return Math.Clamp((int)Math.Round(logical * (Math.Clamp(CpuPercent, 10, 100) / 100.0)), 1, logical);
    }

    /// <summary>
    /// True if the group appears in at least one segment; a group with no segment is never loaded
    /// during the session.
    /// </summary>
    public bool IsGroupInAnySegment(PerfGroup g) => Segments.Any(s => s.Groups.Contains(g));

    /// <summary>Tổng thời gian tải thực tế (giây) của toàn bộ các đoạn trong chuỗi.</summary>
    public int GetTotalLoadSeconds() => Segments.Sum(s => s.PlannedSeconds);

    /// <summary>Số lần nghỉ dự kiến (số đoạn - 1).</summary>
    public int GetTotalRestCount() => Math.Max(0, Segments.Count - 1);

    /// <summary>Tổng thời gian thực tế dự kiến (bao gồm cả nghỉ giữa các đoạn).</summary>
    public int GetTotalSessionSecondsWithRest() => GetTotalLoadSeconds() + GetTotalRestCount() * RestSeconds;

    public string GetModeDisplayName() => Mode switch
    {
        PerfRunMode.MixedRandom => "Ngẫu nhiên hỗn hợp",
        PerfRunMode.LockSingle1Of3 => "Đã khoá kiểu: Chỉ chạy Bài lẻ (1/3)",
        PerfRunMode.LockCombo2Of3 => "Đã khoá kiểu: Chỉ chạy Tổ hợp đồng thời (2/3)",
        PerfRunMode.LockFull3Of3 => "Đã khoá kiểu: Chỉ chạy Đủ ba đồng thời (3/3)",
        _ => "Ngẫu nhiên hỗn hợp"
    };

    public string GetSegmentsFlowSummaryText()
    {
        if (Segments.Count == 0)
        {
            return "Chưa có đoạn nào";
        }
        // With zero rest the separator drops the rest note, so the flow text reads only as segment
        // badges joined by arrows.
        return string.Join(RestSeconds > 0 ? $"  ➔ (Nghỉ {RestSeconds}s) ➔  " : "  ➔  ",
            Segments.Select(s => $"{s.GetShortBadgeText()} ({s.PlannedSeconds}s)"));
    }
}

/// <summary>Ảnh chụp số liệu surveillance mỗi giây, đẩy về UI.</summary>
public sealed class PerfLiveSnapshot
{
    public bool IsRunning { get; set; }
    /// <summary>Đang ở giai đoạn nghỉ giữa hai đoạn tải.</summary>
    public bool IsResting { get; set; }
    /// <summary>Chỉ số đoạn tải hiện tại đang chạy (0-based), mặc định -1.</summary>
    public int CurrentSegmentIndex { get; set; } = -1;
    
    /// <summary>Các nhóm thành phần đang chạy tải đồng thời ở giây này.</summary>
    public IReadOnlyList<PerfGroup> ActiveGroups { get; set; } = Array.Empty<PerfGroup>();

    public int SegmentRemainingSec { get; set; }
    public int TotalElapsedSec { get; set; }
    public int TotalRemainingSec { get; set; }

    public double CpuActualPct { get; set; }
    public double CpuGhz { get; set; }
    public double? CpuTempC { get; set; }
    public int CpuActiveThreads { get; set; }

    public double RamActualPct { get; set; }
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double RamAvailGb { get; set; }
    public double RamHeldGb { get; set; }

    public double GpuActualPct { get; set; }
    public double? GpuTempC { get; set; }
    public double GpuVramUsedGb { get; set; }
    public double GpuVramTotalGb { get; set; }
    public int GpuCoreClockMhz { get; set; }
    public string GpuShortName { get; set; } = "GPU";

    public double? TotalPowerWattsNow { get; set; }
    public double? TotalPowerWattsAvg { get; set; }
    public double? TotalPowerWattsMax { get; set; }
    public bool TotalPowerIsEstimated { get; set; }
    public string TotalPowerSourceLabel { get; set; } = "";

    public string StageHeadline { get; set; } = "Sẵn sàng chạy kiểm tra độ ổn định";
    public string StageSubline { get; set; } = "";

    public PerfModuleState CpuState { get; set; } = PerfModuleState.Queued;
    public PerfModuleState RamState { get; set; } = PerfModuleState.Queued;
    public PerfModuleState GpuState { get; set; } = PerfModuleState.Queued;

    public int CpuTargetPct { get; set; } = 50;
    public int RamTargetPct { get; set; } = 50;
    public int GpuTargetPct { get; set; } = 50;
}

/// <summary>Một điểm mẫu chặn thời gian (vẽ đồ thị inline).</summary>
public sealed class PerfTimeSample
{
    public int ElapsedSecond { get; set; }
    public string SegmentLabel { get; set; } = "";
    public string ActiveItemsLabel { get; set; } = "";

    public double CpuLoadPercent { get; set; }
    public double CpuGhz { get; set; }
    public double? CpuTempC { get; set; }

    public double RamLoadPercent { get; set; }
    public double RamUsedGb { get; set; }
    public double RamHeldGb { get; set; }

    public double GpuLoadPercent { get; set; }
    public double? GpuTempC { get; set; }
    public int GpuClockMhz { get; set; }

    public double? TotalPowerWatts { get; set; }
}

/// <summary>Báo cáo tổng hợp Full Benchmark V2 kết xuất dạng TXT/CSV sau test.</summary>
public sealed class PerfStabilityReport
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }

    public int PhysicalCores { get; set; }
    public int LogicalCores { get; set; }
    public double TotalRamGb { get; set; }
    public bool IsAdmin { get; set; }
    public bool CompletedNormally { get; set; }

    public double? AvgTotalPowerW { get; set; }
    public double? MaxTotalPowerW { get; set; }

    /// <summary>
    /// Recomputed on each read from the segment results, so adding results later changes the
    /// conclusion.
    /// </summary>
    public int TotalIssues => SegmentResults.Sum(s => s.IssueCount);

    /// <summary>
    /// Issues take priority over completion: any issue yields the error line even when the run
    /// finished; an early stop with no issues quotes StopReason.
    /// </summary>
    public string ConclusionLine => TotalIssues > 0
        ? $"PHÁT HIỆN {TotalIssues} SỰ CỐ / LỖI TRONG QUÁ TRÌNH CHẠY TẢI."
        : CompletedNormally
            ? "HỆ THỐNG HOẠT ĐỘNG ỔN ĐỊNH (0 lỗi / sự cố qua toàn bộ các đoạn tải)."
            : $"Đã dừng sớm ({StopReason}) — Chưa ghi nhận lỗi trong thời gian đã chạy.";

    public PerfStabilityConfig Config { get; set; } = new();
    public List<PerfSegmentResult> SegmentResults { get; } = new();
    public List<PerfTimeSample> TimeSeries { get; } = new();

    public string CpuName { get; set; } = "";
    public string GpuSummary { get; set; } = "";
    public string PowerSource { get; set; } = "";
    public string TotalPowerSourceNote { get; set; } = "";
    /// <summary>Lý do kết thúc test: hoàn tất / bấm dừng / phát hiện sự cố.</summary>
    public string StopReason { get; set; } = "Hoàn thành toàn bộ các đoạn";

    public string ToTextSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("        BÁO CÁO KIỂM TRA ĐỘ ỔN ĐỊNH HỆ THỐNG (CPU · RAM · GPU) - CYDALIO V2     ");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Thời gian bắt đầu:  {StartTime:yyyy-MM-dd HH:mm:ss}");
        // The hh format wraps at 24 hours and drops days, so runs of a day or longer show a
        // truncated duration.
        sb.AppendLine($"Thời gian kết thúc: {EndTime:yyyy-MM-dd HH:mm:ss} (Tổng thời gian thực tế: {EndTime - StartTime:hh\\:mm\\:ss})");
        sb.AppendLine($"Vi xử lý (CPU):     {CpuName} ({PhysicalCores} nhân vật lý, {LogicalCores} luồng logic)");
        sb.AppendLine($"Bộ nhớ (RAM):       {TotalRamGb:0.0} GB");
        sb.AppendLine($"Card đồ họa (GPU):  {GpuSummary}");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("ĐIỀU KIỆN & CẤU HÌNH CHẠY:");
        sb.AppendLine($"- Chế độ chạy:      {Config.GetModeDisplayName()}");
        sb.AppendLine($"- Chuỗi các đoạn:   {Config.GetSegmentsFlowSummaryText()}");
        sb.AppendLine($"- Thời gian nhập:   {Config.TotalDurationMinutes} phút ({Config.GetTotalLoadSeconds()}s chạy tải) · Nghỉ giữa các đoạn: {Config.RestSeconds} giây");
        sb.AppendLine($"- Tỷ lệ tải đặt:    CPU {Config.CpuPercent}% ({Config.GetCpuActiveThreads()}/{LogicalCores} luồng) · RAM {Config.RamPercent}% RAM trống · GPU {Config.GpuPercent}%");
        sb.AppendLine($"- Nguồn điện:       {PowerSource}");
        sb.AppendLine($"- Quyền Admin:      {(IsAdmin ? "Có (Đọc đầy đủ cảm biến nhiệt độ, xung nhịp & công suất)" : "Không (Một số cảm biến phần cứng có thể bị ẩn)")}");
        
        // Power is printed only when both average and maximum exist; one without the other falls
        // back to the "not available" line.
        if (AvgTotalPowerW.HasValue && MaxTotalPowerW.HasValue)
            sb.AppendLine($"- Công suất tổng:   Trung bình {AvgTotalPowerW.Value:0.0} W · Cao nhất {MaxTotalPowerW.Value:0.0} W [{TotalPowerSourceNote}]");
        else
            sb.AppendLine("- Công suất tổng:   Không hiển thị (Không đọc được cảm biến nguồn trên cấu hình hiện tại)");

        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("BẢNG KẾT QUẢ TỪNG ĐOẠN (CÁC NHÓM TRONG ĐOẠN CHẠY ĐỒNG THỜI):");
        sb.AppendLine(" Đoạn    | Kiểu đoạn     | Các nhóm chạy đồng thời            | TG thực tế | Tải trung bình          | Nhiệt Max | Xung TB / Chi tiết     | Trạng thái");
        sb.AppendLine("---------+---------------+------------------------------------+------------+-------------------------+-----------+------------------------+----------------");
        foreach (var seg in SegmentResults)
        {
            string maxTempStr = seg.MaxTempC.HasValue ? $"{seg.MaxTempC.Value:0.0} °C" : "N/A";
            string actualVsPlanned = $"{seg.ActualSeconds}s / {seg.PlannedSeconds}s";
            string groupsStr = string.Join(" + ", seg.Groups.Select(g => $"{g.ShortName()}({Config.GetTargetPercent(g)}%)"));
            
            // Column widths are padding minimums only; longer values push later columns right
            // rather than being cut.
            sb.AppendLine($" Đoạn #{seg.SegmentIndex} | {seg.Kind.Label(),-13} | {groupsStr,-34} | {actualVsPlanned,-10} | {seg.AvgLoadSummary,-23} | {maxTempStr,-9} | {seg.AvgClockSummary,-22} | {seg.StatusNote}");
        }
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"- Lý do kết thúc:   {StopReason}");
        sb.AppendLine($"=> KẾT LUẬN:        {ConclusionLine}");
        sb.AppendLine("================================================================================");
        return sb.ToString();
    }

    public string ToCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Giay,ThoiGian,Doan,CacNhomChayDongThoi,TaiCpuPercent,XungCpuGhz,NhietCpuC,TaiRamPercent,RamDangDungGB,RamCapPhatTestGB,TaiGpuPercent,NhietGpuC,XungGpuMhz,CongSuatTongW");
        foreach (var s in TimeSeries)
        {
            // Missing temperatures and power are written as empty fields so the column count stays
            // fixed.
            string cpuT = s.CpuTempC.HasValue ? s.CpuTempC.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
            string gpuT = s.GpuTempC.HasValue ? s.GpuTempC.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
            string p = s.TotalPowerWatts.HasValue ? s.TotalPowerWatts.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
            // The invariant culture keeps the decimal point as '.', so commas inside numbers
            // cannot split CSV fields; the two label fields are quoted but not escaped, so a quote
            // inside a label would break the row.
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},\"{2}\",\"{3}\",{4:0.0},{5:0.00},{6},{7:0.0},{8:0.00},{9:0.00},{10:0.0},{11},{12},{13}",
                s.ElapsedSecond,
                TimeSpan.FromSeconds(s.ElapsedSecond).ToString(@"hh\:mm\:ss"),
                s.SegmentLabel,
                s.ActiveItemsLabel,
                s.CpuLoadPercent,
                s.CpuGhz,
                cpuT,
                s.RamLoadPercent,
                s.RamUsedGb,
                s.RamHeldGb,
                s.GpuLoadPercent,
                gpuT,
                s.GpuClockMhz,
                p));
        }
        return sb.ToString();
    }
}
