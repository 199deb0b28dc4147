/*
 * Data shapes for a GPU burn test: a per-second telemetry sample, a live progress snapshot and a
 * final report. They are plain property bags with no behaviour of their own, except that the
 * report turns its stop-reason and conclusion enums into display labels. The report holds a list
 * of samples as its timeline. Every property is init-only except the report's two saved-path
 * properties, which stay settable after construction.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace CydaLio.Services
{
    /// <summary>
    /// One telemetry reading per elapsed second; the counters ending in Total are cumulative, not
    /// per-second deltas.
    /// </summary>
    public sealed class GpuFullBurnSecondSample
    {
        public int ElapsedSec { get; init; }
        public string Timestamp { get; init; } = "";
        /// <summary>
        /// Fractional sensor readings default to NaN rather than 0, so a value that was never set
        /// can be told apart from a real zero reading.
        /// </summary>
        public double GpuLoadPercent { get; init; } = double.NaN;
        public double VramUsedGb { get; init; } = double.NaN;
        public double VramTotalGb { get; init; } = double.NaN;
        public int CoreClockMhz { get; init; }
        public int MemClockMhz { get; init; }
        public double TempC { get; init; } = double.NaN;
        public double HotspotTempC { get; init; } = double.NaN;
        public double MemoryTempC { get; init; } = double.NaN;
        public double PowerW { get; init; } = double.NaN;
        public double PowerLimitW { get; init; } = double.NaN;
        public int FanRpm { get; init; }
        /// <summary>
        /// Defaults to -1 rather than 0, so an unset fan percentage differs from a fan at 0 %.
        /// </summary>
        public int FanPercent { get; init; } = -1;
        public double RenderFps { get; init; }
        public long VramErrorsTotal { get; init; }
        public long ComputeErrorsTotal { get; init; }
        public bool IsThrottled { get; init; }
        public string ThrottleReason { get; init; } = "";
    }

    /// <summary>
    /// Snapshot of the running test for live display, with VRAM block progress and the latest
    /// rendered frame.
    /// </summary>
    public sealed class GpuFullBurnLiveTick
    {
        public double ElapsedSeconds { get; init; }
        public double TargetSeconds { get; init; }
        public double RenderFps { get; init; }
        public long AllocatedVramMb { get; init; }
        public double TargetVramPercent { get; init; }
        public int TotalVramBlocks { get; init; }
        public int ActiveVramBlock { get; init; }
        /// <summary>
        /// No initializer, so this stays null unless the producer sets it; the same holds for
        /// LatestFrameBgra.
        /// </summary>
        public VramBlockState[] BlockStates { get; init; }
        public long VramBitErrors { get; init; }
        public long ComputeErrors { get; init; }
        public uint FrameWidth { get; init; }
        public uint FrameHeight { get; init; }
        public int[] LatestFrameBgra { get; init; }
        public string StatusLine { get; init; } = "";
    }

    public sealed class GpuFullBurnReport
    {
        /// <summary>
        /// The only required member; an initializer that omits it fails to compile.
        /// </summary>
        public required GpuAdapterInfo Adapter { get; init; }
        public string DirectXFeatureLevel { get; init; } = "11.0";
        public uint RenderWidth { get; init; }
        public uint RenderHeight { get; init; }
        public DateTime StartedAt { get; init; }
        public DateTime EndedAt { get; init; }
        public TimeSpan PlannedDuration { get; init; }
        public TimeSpan ActualDuration { get; init; }

        public double ThermalLimitC { get; init; }
        public GpuFullBurnStopReason StopReason { get; init; }
        public string StopReasonLabel
        {
            // Computed on each read, so it follows StopReason and ThermalLimitC. The thermal case
            // formats the limit with no decimals, so 87.6 shows as 88. Any enum value not listed
            // falls to the default label.
            get => StopReason switch
            {
                GpuFullBurnStopReason.CompletedTime => "Hết thời gian đặt trước",
                GpuFullBurnStopReason.UserStopped => "Người dùng chủ động dừng",
                GpuFullBurnStopReason.ThermalLimitReached => $"Chạm ngưỡng nhiệt độ an toàn ({ThermalLimitC:0} °C)",
                GpuFullBurnStopReason.StabilityOrDriverError => "Dừng do lỗi ổn định / mất phản hồi GPU",
                _ => "Không rõ"
            };
        }

        public string StopReasonDetail { get; init; } = "";
        public GpuFullBurnConclusion Conclusion { get; init; }
        public string ConclusionLabel
        {
            // Any Conclusion value not matched here shows a dash.
            get => Conclusion switch
            {
                GpuFullBurnConclusion.Stable => "ỔN ĐỊNH",
                GpuFullBurnConclusion.Throttled => "CÓ THROTTLE (GIẢM XUNG)",
                GpuFullBurnConclusion.StoppedByThermalLimit => "DỪNG VÌ NHIỆT ĐỘ",
                GpuFullBurnConclusion.HasError => "CÓ LỖI ỔN ĐỊNH / DỮ LIỆU",
                _ => "—"
            };
        }
        public string ConclusionSummary { get; init; } = "";
        public long AllocatedVramMb { get; init; }
        public double AllocatedVramRatioPercent { get; init; }
        public long TotalVramBitErrors { get; init; }
        public long TotalComputeErrors { get; init; }
        public bool DriverResetOrUnresponsive { get; init; }
        public string DriverErrorDetail { get; init; } = "";
        public bool ThrottleDetected { get; init; }
        public string ThrottleCause { get; init; } = "Không phát hiện giảm xung";
        /// <summary>
        /// Stays -1, with the dash timestamp below, when the initializer sets no throttle start.
        /// </summary>
        public int ThrottleStartSecond { get; init; } = -1;
        public string ThrottleStartTimestamp { get; init; } = "—";
        public string OriginalPowerPlan { get; init; } = "";
        public string ActivePowerPlan { get; init; } = "";
        public string PowerSourceText { get; init; } = "";
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add samples without a null
        /// check.
        /// </summary>
        public List<GpuFullBurnSecondSample> Timeline { get; init; } = new();
        /// <summary>
        /// Uses set instead of init, so the path can be filled in after the report is built and
        /// written out; SavedCsvPath works the same way.
        /// </summary>
        public string SavedTextReportPath { get; set; } = "";
        public string SavedCsvPath { get; set; } = "";
    }
}
