/*
 * Holds the settings, live progress snapshot, per-core results, per-second samples and final
 * report of a CPU stress test, and turns that report into readable text or CSV. A run is described
 * by CpuStressConfig, which also works out how many threads to load. Progress is carried in
 * CpuStressStat. When the run ends, CpuStressReport holds the totals, a list of CpuCoreResult rows
 * and a list of CpuTickRecord rows. ToTextSummary renders the summary and the core-by-core table,
 * and ToCsv writes one line per recorded second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;

namespace CydaLio.Services
{
    public sealed class CpuStressConfig
    {
        public int ThreadPercent { get; set; } = 100;
        /// <summary>
        /// Clamps ThreadPercent to 10–100 and scales Environment.ProcessorCount by it with
        /// Math.Round, which rounds halves to even. The result is then bounded to between 1 and the
        /// processor count. For example, 12 processors at 50% gives 6, and 10 processors at 25%
        /// gives 2.5, which rounds to 2. Two processors at 5% is clamped to 10%, giving 0.2, which
        /// rounds to 0 and is raised to 1.
        /// </summary>
        public int GetActiveThreads()
        {
            int total = Environment.ProcessorCount;
            int calculated = (int)Math.Round(total * (Math.Clamp(ThreadPercent, 10, 100) / 100.0));
            return Math.Max(1, Math.Min(total, calculated));
        }
        public int TotalDurationMinutes { get; set; } = 10;
        public bool RunCoreByCore { get; set; } = true;
        /// <summary>
        /// Only shown in the summary when RunCoreByCore is on.
        /// </summary>
        public int SecondsPerCore { get; set; } = 30;
        public bool StopOnError { get; set; } = true;
    }

    /// <summary>
    /// A live progress snapshot. Temperature and power fields are nullable so a missing sensor
    /// reading stays distinct from zero.
    /// </summary>
    public sealed class CpuStressStat
    {
        public int ElapsedSec { get; set; }
        public int RemainingSec { get; set; }
        public long TotalOperations { get; set; }
        public double OpsPerSec { get; set; }
        public long TotalErrors { get; set; }
        public double CurrentCpuPercent { get; set; }
        public double CurrentGhz { get; set; }
        public double AvgGhz { get; set; }
        public double MinGhz { get; set; }
        public double MaxGhz { get; set; }
        public double? CurrentTempC { get; set; }
        public double? MaxTempC { get; set; }
        public bool IsTempAvailable { get; set; }
        public double? CurrentPowerW { get; set; }
        public double? MinPowerW { get; set; }
        public double? AvgPowerW { get; set; }
        public double? MaxPowerW { get; set; }
        public bool IsThrottlingDetected { get; set; }
        public double ThrottlingPercent { get; set; }
        public string CurrentStageName { get; set; } = "";
        /// <summary>
        /// The array defaults to empty rather than null, so readers can enumerate it before any
        /// per-core data exists; the same holds for the two arrays below.
        /// </summary>
        public double[] PerCorePercent { get; set; } = Array.Empty<double>();
        /// <summary>
        /// Defaults to -1, which lies outside every valid core index.
        /// </summary>
        public int ActiveCoreIndex { get; set; } = -1;
        public int[] CoreErrorCounts { get; set; } = Array.Empty<int>();
        public double[] CoreOpsPerSec { get; set; } = Array.Empty<double>();
    }

    /// <summary>
    /// The outcome of testing one core; temperature and power stay null when no sensor value was
    /// available.
    /// </summary>
    public sealed class CpuCoreResult
    {
        public int CoreIndex { get; set; }
        public long OpsCount { get; set; }
        public double OpsPerSec { get; set; }
        public int ErrorCount { get; set; }
        public double AvgGhz { get; set; }
        public double? MaxTempC { get; set; }
        public double? AvgPowerW { get; set; }
        public double? MaxPowerW { get; set; }
        /// <summary>
        /// Pass or fail depends on the error count alone; speed, clock, temperature and power have
        /// no effect on it.
        /// </summary>
        public bool Passed => ErrorCount == 0;
    }

    /// <summary>
    /// One sample of the run's time series; ToCsv writes each one as a single CSV line.
    /// </summary>
    public sealed class CpuTickRecord
    {
        public int Second { get; set; }
        public string Stage { get; set; } = "";
        public double CpuPercent { get; set; }
        public double Ghz { get; set; }
        public double? TempC { get; set; }
        public double? PowerW { get; set; }
        public double OpsPerSec { get; set; }
        public long Errors { get; set; }
        public bool Throttled { get; set; }
    }

    public sealed class CpuStressReport
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public CpuStressConfig Config { get; set; } = new CpuStressConfig();
        public string CpuName { get; set; } = "";
        public int LogicalProcessors { get; set; }
        public int PhysicalCores { get; set; }
        public long L2CacheBytes { get; set; }
        public long L3CacheBytes { get; set; }
        public long TotalOperations { get; set; }
        public long TotalErrors { get; set; }
        public double AvgGhz { get; set; }
        public double MinGhz { get; set; }
        public double MaxGhz { get; set; }
        public double? MaxTempC { get; set; }
        public bool IsTempAvailable { get; set; }
        public double? MinPowerW { get; set; }
        public double? AvgPowerW { get; set; }
        public double? MaxPowerW { get; set; }
        public bool ThrottlingDetected { get; set; }
        public double ThrottlingPercent { get; set; }
        public List<CpuCoreResult> CoreResults { get; set; } = new List<CpuCoreResult>();
        public List<CpuTickRecord> TimeSeries { get; set; } = new List<CpuTickRecord>();
        /// <summary>
        /// Keeps this default unless the run sets another reason.
        /// </summary>
        public string StopReason { get; set; } = "Hoàn tất";
        public string OneLineSummary { get; set; } = "";

        public bool SwitchedToHighPerf { get; set; }
        public string? PowerPlanWarning { get; set; }
        public bool IsAdmin { get; set; }
        public string PowerSource { get; set; } = "Nguồn AC";
        public string OriginalPowerPlan { get; set; } = "";
        public string ActivePowerPlan { get; set; } = "";

        /// <summary>
        /// Builds the report from top to bottom: header and hardware, power plan and admin state,
        /// test settings, overall results, then the per-core table.
        /// </summary>
        public string ToTextSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine("                   BÁO CÁO KIỂM TRA ĐỘ ỔN ĐỊNH CPU (STRESS CPU)");
            sb.AppendLine("                                CydaLio v2");
            sb.AppendLine("================================================================================");
            sb.AppendLine($"Thời gian bắt đầu: {StartTime:yyyy-MM-dd HH:mm:ss}");
            // The "hh" format prints only the hours part of the duration, from 0 to 23, so whole
            // days are not shown.
            sb.AppendLine($"Thời gian kết thúc: {EndTime:yyyy-MM-dd HH:mm:ss} (Thời lượng: {EndTime - StartTime:hh\\:mm\\:ss})");
            sb.AppendLine($"Vi xử lý:          {CpuName}");
            sb.AppendLine($"Cấu hình phần cứng: {PhysicalCores} nhân vật lý, {LogicalProcessors} luồng xử lý");
            // The cache line is written only when at least one size is known. Integer division to
            // KB comes first, then division to MB, so 1,572,864 bytes becomes 1536 KB and then 1.5
            // MB.
            if (L2CacheBytes > 0 || L3CacheBytes > 0)
            {
                sb.AppendLine($"Bộ nhớ đệm:        L2: {L2CacheBytes / 1024 / 1024.0:0.0} MB, L3: {L3CacheBytes / 1024 / 1024.0:0.0} MB");
            }
            sb.AppendLine($"Nguồn điện hệ thống: {PowerSource} (Gói nguồn khi test: {ActivePowerPlan} | Gói nguồn ban đầu: {OriginalPowerPlan})");
            // The bracketed note is added whenever SwitchedToHighPerf is false.
            sb.AppendLine($"Gói nguồn khi test:  {ActivePowerPlan}{(SwitchedToHighPerf ? "" : " [Chưa phải gói Hiệu suất cao (High performance)]")}");
            sb.AppendLine($"Gói nguồn ban đầu:   {OriginalPowerPlan}");
            if (!string.IsNullOrWhiteSpace(PowerPlanWarning))
            {
                sb.AppendLine($"Cảnh báo gói nguồn:  {PowerPlanWarning}");
            }
            sb.AppendLine($"Quyền Admin:       {(IsAdmin ? "Có (Đọc đầy đủ cảm biến phần cứng)" : "Không (Cảm biến nhiệt độ giới hạn)")}");
            sb.AppendLine("--------------------------------------------------------------------------------");

            sb.AppendLine("CẤU HÌNH KIỂM TRA:");
            // The thread count is recalculated from Config through GetActiveThreads, which uses
            // the current machine's processor count rather than the stored LogicalProcessors.
            sb.AppendLine($"- Số luồng tải:    {Config.GetActiveThreads()} / {LogicalProcessors} luồng ({Config.ThreadPercent}%)");
            
            sb.AppendLine($"- Thời lượng đặt:  {Config.TotalDurationMinutes} phút");
            sb.AppendLine($"- Test từng nhân:  {(Config.RunCoreByCore ? $"Bật ({Config.SecondsPerCore}s / nhân)" : "Tắt")}");
            sb.AppendLine($"- Dừng khi có lỗi: {(Config.StopOnError ? "Bật" : "Tắt")}");
            sb.AppendLine("--------------------------------------------------------------------------------");

            sb.AppendLine("KẾT QUẢ TỔNG QUAN:");
            sb.AppendLine($"- Tổng phép tính:  {TotalOperations:N0} phép tính");
            sb.AppendLine($"- Lỗi tính toán:   {TotalErrors} lỗi {(TotalErrors == 0 ? "(HOÀN HẢO, KHÔNG PHÁT HIỆN LỖI ÂM THẦM)" : "(CẢNH BÁO LỖI PHẦN CỨNG!)")}");
            sb.AppendLine($"- Xung nhịp CPU:   Trung bình {AvgGhz:0.00} GHz (Min: {MinGhz:0.00} GHz, Max: {MaxGhz:0.00} GHz)");
            // A temperature is printed only when the availability flag is set and a value exists;
            // otherwise the line asks for admin rights.
            if (IsTempAvailable && MaxTempC.HasValue)
            {
                sb.AppendLine($"- Nhiệt độ CPU:    Cao nhất {MaxTempC.Value:0.0} °C");
            }
            else
            {
                sb.AppendLine($"- Nhiệt độ CPU:    Không đo được (Cần quyền Admin chạy SensorHost)");
            }
            // Average and maximum power must both exist to print the power line; a missing minimum
            // is shown as a dash instead.
            if (MaxPowerW.HasValue && AvgPowerW.HasValue)
            {
                sb.AppendLine($"- Công suất CPU:   Trung bình {AvgPowerW.Value:0.0} W (Min: {(MinPowerW.HasValue ? $"{MinPowerW.Value:0.0} W" : "—")}, Max: {MaxPowerW.Value:0.0} W)");
            }
            else
            {
                sb.AppendLine($"- Công suất CPU:   Không đo được (Cần quyền Admin chạy SensorHost)");
            }
            sb.AppendLine($"- Giảm xung (Throttling): {(ThrottlingDetected ? $"CÓ PHÁT HIỆN GIẢM XUNG ({ThrottlingPercent:0.0}%)" : "Không phát hiện (Xung nhịp ổn định)")}");
            sb.AppendLine($"- Lý do dừng:      {StopReason}");
            sb.AppendLine($"=> KẾT LUẬN:       {OneLineSummary}");
            sb.AppendLine("--------------------------------------------------------------------------------");

            // The per-core table is left out entirely when there are no core results, as when
            // core-by-core testing did not produce any.
            if (CoreResults.Count > 0)
            {
                sb.AppendLine("BẢNG KẾT QUẢ TEST TỪNG NHÂN (CORE-BY-CORE):");
                sb.AppendLine(" Nhân   | Trạng thái | Lỗi tính toán | Tốc độ (phép tính/s) | Xung nhịp TB | Nhiệt độ Max | Công suất TB");
                sb.AppendLine("--------+------------+---------------+----------------------+--------------+--------------+-------------");
                foreach (var cr in CoreResults)
                {
                    var status = cr.Passed ? "ĐẠT (PASS)" : "LỖI (FAIL)";
                    var tempStr = cr.MaxTempC.HasValue ? $"{cr.MaxTempC.Value:0.0} °C" : "N/A";
                    var pwrStr = cr.AvgPowerW.HasValue ? $"{cr.AvgPowerW.Value:0.0} W" : "N/A";
                    // The fixed field widths keep the columns lined up under the header above. The
                    // "Core" label uses a width of 2, so indexes above 99 would widen their row.
                    sb.AppendLine($" Core {cr.CoreIndex,2} | {status,-10} | {cr.ErrorCount,13} | {cr.OpsPerSec,20:N0} | {cr.AvgGhz,10:0.00} GHz | {tempStr,12} | {pwrStr,11}");
                }
                sb.AppendLine("--------------------------------------------------------------------------------");
            }

            sb.AppendLine("CydaLio v2 - Advanced System Diagnostics & Hardware Verification Suite.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the header, then one line per TimeSeries entry. Invariant culture keeps a period
        /// as the decimal separator, so commas only ever separate fields. For example, second 3725
        /// with 2,500,000 ops/s becomes "3725,01:02:05,…,2.50,…".
        /// </summary>
        public string ToCsv()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Giay,ThoiGian,GiaiDoan,TaiCpuPercent,XungGhz,NhietDoC,CongSuatW,PhepTinhMops,TongLoi,Throttling");
            foreach (var t in TimeSeries)
            {
                // A missing temperature or power value becomes an empty cell, not "0.0". Because
                // the values are formatted here, the format string below inserts them as plain
                // text.
                string tempCell = t.TempC.HasValue ? t.TempC.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
                string powerCell = t.PowerW.HasValue ? t.PowerW.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
                sb.AppendLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0},{1},\"{2}\",{3:0.0},{4:0.00},{5},{6},{7:0.00},{8},{9}",
                    t.Second,
                    TimeSpan.FromSeconds(t.Second).ToString("hh\\:mm\\:ss"),
                    t.Stage,
                    t.CpuPercent,
                    t.Ghz,
                    tempCell,
                    powerCell,
                    t.OpsPerSec / 1e6,
                    t.Errors,
                    t.Throttled ? 1 : 0));
            }
            return sb.ToString();
        }
    }
}
