/*
 * Holds the results of one RAM stress run as init-only properties and renders them two ways: a
 * Vietnamese plain-text report and a per-sample CSV timeline. ToTextSummary writes the report in a
 * fixed order: the header fields, an optional SIMD bandwidth section, each pass with its tests,
 * the optional one-off bit-fade record, then performance figures, a diagnostic note and the SMBIOS
 * module lines. ToCsv writes one row per Timeline sample and runs text fields through CsvEsc.
 * Durations are formatted by SimEngine.Fmt, and GetPatternName turns a RamPatternKind into the
 * label shown to users.
 */
using System.Text;

namespace CydaLio.Services;

/// <summary>
/// Báo cáo chi tiết biên bản kiểm tra RAM kèm danh sách phần lặp (Pass), xuất TXT/CSV.
/// </summary>
public sealed class RamStressReport
{
    /// <summary>
    /// These defaults are taken when the object is built, so a report whose times are not set shows
    /// almost equal start and end times; Duration is set separately and is not computed from them.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;
    public DateTime StartTime { get; init; } = DateTime.Now;
    public DateTime EndTime { get; init; } = DateTime.Now;
    public TimeSpan Duration { get; init; }
    public int TargetPercent { get; init; }
    public double TotalRamGb { get; init; }
    public double TestedRamGb { get; init; }
    public int TotalBlocks { get; init; }
    public int CompletedPasses { get; init; }
    public int IncompletePasses { get; init; }
    public long TotalErrors { get; init; }
    /// <summary>
    /// Only TotalErrors decides this result; for example TotalErrors 0 with SimdTotalErrors 3 still
    /// gives true, because the SIMD run is judged by SimdPassed.
    /// </summary>
    public bool Passed => TotalErrors == 0;

    public long WalkingBitErrors { get; init; }
    public long AddressTestErrors { get; init; }
    public long MovingInversionsErrors { get; init; }
    public long RandomInversionErrors { get; init; }
    public long BlockMoveErrors { get; init; }
    public long BitFadeErrors { get; init; }

    public double AvgReadGbps { get; init; }
    public double MaxReadGbps { get; init; }
    public double AvgWriteGbps { get; init; }
    public double MaxWriteGbps { get; init; }

    public double PeakRamPercent { get; init; }
    public double PeakCpuPercent { get; init; }

    /// <summary>
    /// These texts appear in the report whenever the caller does not set them.
    /// </summary>
    public string StopReason { get; init; } = "Hoàn thành thời lượng cấu hình";
    public string OneLineSummary { get; init; } = "";
    public string PowerStatusNote { get; init; } = "Nguồn AC (Cắm sạc)";
    public List<string> ModulesInfo { get; init; } = new();
    public List<PassRecord> Passes { get; init; } = new();
    public List<SingleTestRecord> AllTestRecords { get; init; } = new();
    public List<RamStressStat> Timeline { get; init; } = new();

    // ── SIMD Extra 15-minute test results ──────────────────────────────
    public bool HasSimdResult { get; init; }
    public long SimdTotalErrors { get; init; }
    public TimeSpan SimdDuration { get; init; }
    /// <summary>
    /// Unlike the init-only properties, this one has a public setter and can be assigned after
    /// construction; when it is non-null, ToTextSummary adds a separate bit-fade section.
    /// </summary>
    public SingleTestRecord? BitFadeRecord { get; set; }

    /// <summary>
    /// All three conditions must hold: HasSimdResult true, zero SIMD errors and a stability of at
    /// least 80; for example 0 errors with a stability of 79.9 gives false.
    /// </summary>
    public bool SimdPassed => HasSimdResult && SimdTotalErrors == 0 && BandwidthStabilityPercent >= 80.0;

    public double InitialBandwidthGbps { get; init; }
    public double FinalBandwidthGbps { get; init; }
    /// <summary>
    /// The same 80 percent threshold is applied here and in the stability label that ToTextSummary
    /// prints.
    /// </summary>
    public double BandwidthStabilityPercent { get; init; }

    public string ToTextSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("        BÁO CÁO TỔNG HỢP KIỂM TRA ĐỘ ỔN ĐỊNH BỘ NHỚ RAM (STRESS RAM)         ");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Máy tính             : {MachineName}");
        sb.AppendLine($"Thời gian bắt đầu    : {StartTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Thời gian kết thúc   : {EndTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Thời lượng test      : {SimEngine.Fmt(Duration)}");
        sb.AppendLine($"Trạng thái nguồn     : {PowerStatusNote}");

        sb.AppendLine($"Mức tải cấu hình     : {TargetPercent}% RAM khả dụng ({TestedRamGb:0.00} GB / {TotalRamGb:0.00} GB tổng)");
        // The 64 MB block size is fixed text, so the tested span shown is TotalBlocks times 64 MB.
        sb.AppendLine($"Số khối đã test      : {TotalBlocks} khối × 64 MB");
        // With CompletedPasses 3 and IncompletePasses 1, the line ends "3 vòng đầy đủ (+ 1 vòng
        // chưa xong do hết giờ)"; when IncompletePasses is zero or below, nothing is added after
        // the count.
        sb.AppendLine($"Số vòng hoàn thành   : {CompletedPasses} vòng đầy đủ{(IncompletePasses > 0 ? $" (+ {IncompletePasses} vòng chưa xong do hết giờ)" : "")}");
        sb.AppendLine($"Tổng số lỗi bit      : {TotalErrors} lỗi");
        sb.AppendLine($"Kết luận tổng hợp    : {OneLineSummary}");
        sb.AppendLine($"Lý do dừng bài test  : {StopReason}");
        // The section also appears when only a starting bandwidth was recorded; in that case the
        // status, duration and error lines are left out, but the three bandwidth lines still
        // print.
        if (HasSimdResult || InitialBandwidthGbps > 0)
        {
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("KẾT QUẢ BÀI BĂNG THÔNG SIMD (+15 PHÚT) (GHI RIÊNG):");
            if (HasSimdResult)
            {
                sb.AppendLine($"  - Trạng thái bài SIMD       : {(SimdPassed ? "ĐẠT (0 lỗi bit & băng thông ổn định ≥ 80%)" : "CÓ LỖI HOẶC SỤT BĂNG THÔNG")}");
                sb.AppendLine($"  - Thời lượng SIMD thực tế   : {SimEngine.Fmt(SimdDuration)}");
                sb.AppendLine($"  - Lỗi bit dữ liệu SIMD      : {SimdTotalErrors} lỗi bit");
            }
            sb.AppendLine($"  - Băng thông ban đầu (30s đầu): {InitialBandwidthGbps:0.00} GB/s");
            sb.AppendLine($"  - Băng thông kết thúc (30s cuối): {FinalBandwidthGbps:0.00} GB/s");
            sb.AppendLine($"  - Độ ổn định băng thông       : {BandwidthStabilityPercent:0.0}% {(BandwidthStabilityPercent >= 80.0 ? "(Ổn định ≥ 80%)" : "(Sụt giảm < 80%)")}");
        }
        sb.AppendLine("--------------------------------------------------------------------------------");

        sb.AppendLine("CHI TIẾT KẾT QUẢ TỪNG VÒNG PHẦN LẶP (BÀI 1–5):");
        foreach (var p in Passes)
        {
            // For an incomplete pass, its Note is shown in brackets to explain why it stopped.
            string completeStatus = p.IsCompleted ? "ĐẦY ĐỦ" : $"CHƯA XONG ({p.Note})";
            sb.AppendLine($"[VÒNG #{p.PassIndex} - {completeStatus}] - Tổng lỗi: {p.TotalErrors} lỗi · {(p.Passed ? "ĐẠT" : "CÓ LỖI")}");
            sb.AppendLine($"  • Thứ tự thực hiện: {string.Join(" → ", p.ExecutionOrder)}");
            // The pattern-order line is left out for passes that recorded no pattern order.
            if (p.PatternOrder.Count > 0) sb.AppendLine($"  • Thứ tự 4 mẫu   : {string.Join(" → ", p.PatternOrder)}");
            sb.AppendLine("  • Kết quả chi tiết từng bài & mẫu:");
            foreach (var t in p.Tests)
            {
                // A test that did not run shows as skipped whatever its Passed value; a test that
                // ran shows coverage and duration, plus its error count when it failed.
                string resStr = !t.Executed
                    ? "BỎ QUA"
                    : (t.Passed
                        ? $"ĐẠT (0 lỗi · độ phủ: {t.CoverageNote} · {SimEngine.Fmt(t.Duration)})"
                        : $"LỖI ({t.ErrorCount} lỗi · độ phủ: {t.CoverageNote} · {SimEngine.Fmt(t.Duration)})");
                // When PatternName is null or empty, the pattern suffix is dropped and the line
                // ends at the test name.
                string patStr = !string.IsNullOrEmpty(t.PatternName) ? $", Mẫu: {t.PatternName}" : "";
                sb.AppendLine($"      - [{t.TestIndex}] {t.TestName}{patStr}: {resStr}");
            }
        }

        // The bit-fade test is reported once, outside the pass loop, and its Executed flag is not
        // checked here: a non-null record always prints as passed or failed.
        if (BitFadeRecord != null)
        {
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("PHẦN MỘT LẦN (BÀI 6 - BIT FADE):");
            string resStr = BitFadeRecord.Passed
                ? $"ĐẠT (0 lỗi · độ phủ: {BitFadeRecord.CoverageNote} · {SimEngine.Fmt(BitFadeRecord.Duration)})"
                : $"LỖI ({BitFadeRecord.ErrorCount} lỗi · độ phủ: {BitFadeRecord.CoverageNote} · {SimEngine.Fmt(BitFadeRecord.Duration)})";
            sb.AppendLine($"  - [{BitFadeRecord.TestIndex}] {BitFadeRecord.TestName}: {resStr}");
        }

        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("HIỆU NĂNG BĂNG THÔNG & MỨC TẢI:");
        sb.AppendLine($"  - Băng thông Đọc (Read) : TB {AvgReadGbps:0.00} GB/s  |  Đỉnh {MaxReadGbps:0.00} GB/s");
        sb.AppendLine($"  - Băng thông Ghi (Write): TB {AvgWriteGbps:0.00} GB/s  |  Đỉnh {MaxWriteGbps:0.00} GB/s");
        sb.AppendLine($"  - Mức dùng RAM cao nhất : {PeakRamPercent:0.0}%");
        sb.AppendLine($"  - Tải CPU cao nhất      : {PeakCpuPercent:0.0}%");
        sb.AppendLine("--------------------------------------------------------------------------------");
        
        sb.AppendLine("GHI CHÚ CHẨN ĐOÁN LỖI:");
        sb.AppendLine("  * Lưu ý: Lỗi bộ nhớ có thể do thanh RAM bị hỏng tế bào nhớ / suy giảm chất lượng,");
        sb.AppendLine("    hoặc do ứng dụng bên thứ ba gây can thiệp ghi đè vùng nhớ khi hệ thống bị thiếu RAM.");
        sb.AppendLine("    Hãy thử bấm 'Chạy lại các bài lỗi' hoặc test ở môi trường sạch/WinPE để xác định chính xác.");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("THÔNG TIN THANH RAM (SMBIOS):");
        // When no module lines were collected, one fallback line says the SMBIOS type 17 table
        // could not be read.
        if (ModulesInfo.Count > 0) foreach (var m in ModulesInfo) sb.AppendLine($"  - {m}");
        else sb.AppendLine("  - Không đọc được bảng SMBIOS kiểu 17.");
        sb.AppendLine("================================================================================");
        return sb.ToString();
    }

    /// <summary>
    /// The header has 21 columns, and the append chain below must keep the same order and count: 14
    /// sample fields, the 6 per-test error counters, and the cumulative total last.
    /// </summary>
    public string ToCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Giay,ThoiGian,VongPass,BaiTest,MauDuLieu,DoPhu_Pct,BangThongDoc_GBs,BangThongGhi_GBs,RamDaDung_GB,RamTong_GB,RamKhaDung_GB,RamPercent,PageFile_GB,CpuPercent,LoiWalkingBit,LoiAddress,LoiMovingInv,LoiRandom,LoiBlockMove,LoiBitFade,LoiTong");
        foreach (var s in Timeline)
        {
            // Decimal fields use the invariant culture so the decimal point is always a dot; under
            // a culture such as vi-VN, 12.5 would otherwise print as "12,5" and split into two CSV
            // columns.
            sb.Append(s.ElapsedSec).Append(',')
              .Append(s.Timestamp.ToString("HH:mm:ss")).Append(',')
              .Append(s.CurrentPass).Append(',')
              .Append(CsvEsc(s.CurrentTestName)).Append(',')
              .Append(CsvEsc(s.CurrentPatternName)).Append(',')
              .Append(s.CoveragePercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.ReadGbps.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.WriteGbps.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.UsedRamGb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.TotalRamGb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.AvailRamGb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.RamPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.PageFileUsedGb.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.CpuPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(s.WalkingBitErrors).Append(',')
              .Append(s.AddressTestErrors).Append(',')
              .Append(s.MovingInversionsErrors).Append(',')
              .Append(s.RandomInversionErrors).Append(',')
              .Append(s.BlockMoveErrors).Append(',')
              .Append(s.BitFadeErrors).Append(',')
              .Append(s.CumulativeErrors)
              .AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a field the CSV way when it contains a comma, a double quote or a newline, doubling
    /// any inner quotes; for example a,"b becomes "a,""b". Null or empty input gives an empty
    /// field.
    /// </summary>
    private static string CsvEsc(string val)
    {
        if (string.IsNullOrEmpty(val)) return "";
        if (val.Contains(',') || val.Contains('"') || val.Contains('\n'))
            return "\"" + val.Replace("\"", "\"\"") + "\"";
        return val;
    }

    /// <summary>
    /// Any enum value without its own case gets the same label as Random.
    /// </summary>
    public static string GetPatternName(RamPatternKind pat)
    {
        return pat switch
        {
            RamPatternKind.Random       => "Ngẫu nhiên",
            RamPatternKind.AllZeros     => "Toàn 0",
            RamPatternKind.AllOnes      => "Toàn 1",
            RamPatternKind.Checkerboard => "Xen kẽ (0xAA / 0x55)",
            _ => "Ngẫu nhiên"
        };
    }
}
