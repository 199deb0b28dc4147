using CydaLio.Services;
using Xunit;

namespace CydaLio.Tests;

public class GpuFullBurnConclusionTests
{
    /// <summary>
    /// Fixes the 90 °C limit and the throttle reason and time texts. Only the faults, stop reason,
    /// throttle flag and duration vary.
    /// </summary>
    private static GpuFullBurnConclusion Conclude(bool reset, long vramErr, long computeErr, GpuFullBurnStopReason stop, bool throttled, out string summary, double minutes = 2.5) =>
        BenchD3DFullBurn.Conclude(reset, vramErr, computeErr, stop, 90, throttled, "Giảm xung do nhiệt độ (SW Thermal)", "10:00:20 (giây thứ 20)",
            TimeSpan.FromMinutes(minutes), 7680, out summary);

    // Thứ tự ưu tiên: lỗi > dừng vì nhiệt > throttle > ổn định.
    [Theory]
    [InlineData(false, 3, 0, GpuFullBurnStopReason.ThermalLimitReached, true, GpuFullBurnConclusion.HasError)]
    [InlineData(false, 0, 0, GpuFullBurnStopReason.StabilityOrDriverError, false, GpuFullBurnConclusion.HasError)]
    [InlineData(false, 0, 0, GpuFullBurnStopReason.ThermalLimitReached, true, GpuFullBurnConclusion.StoppedByThermalLimit)]
    [InlineData(false, 0, 0, GpuFullBurnStopReason.UserStopped, true, GpuFullBurnConclusion.Throttled)]
    [InlineData(false, 0, 0, GpuFullBurnStopReason.CompletedTime, false, GpuFullBurnConclusion.Stable)]
    public void Conclusion_FollowsPriority(bool reset, long vramErr, long computeErr, GpuFullBurnStopReason stop, bool throttled, GpuFullBurnConclusion expected)
    {
        // Row 2 shows that a driver-error stop counts as an error even with zero bit errors.
        Assert.Equal(expected, Conclude(reset, vramErr, computeErr, stop, throttled, out _));
    }

    [Fact]
    public void Summary_NamesEachFaultAndTheStopKind()
    {
        Conclude(true, 1234, 0, GpuFullBurnStopReason.StabilityOrDriverError, false, out string err);
        Assert.Contains("driver bị reset", err);
        // Swapping '.' for ',' accepts either thousands separator, whatever the culture.
        Assert.Contains("1,234 lỗi bit VRAM", err.Replace('.', ','));
        // A zero compute error count is left out of the summary.
        Assert.DoesNotContain("Compute", err);

        Conclude(false, 0, 0, GpuFullBurnStopReason.ThermalLimitReached, false, out string thermal);
        Assert.Contains("(90 °C)", thermal);

        Conclude(false, 0, 0, GpuFullBurnStopReason.CompletedTime, true, out string thr);
        Assert.Contains("SW Thermal", thr);
        Assert.Contains("giây thứ 20", thr);

        Conclude(false, 0, 0, GpuFullBurnStopReason.CompletedTime, false, out string done);
        Conclude(false, 0, 0, GpuFullBurnStopReason.UserStopped, false, out string user);
        Assert.Contains("suốt 2.5 phút", done);
        Assert.Contains("trước khi người dùng dừng", user);
        // A run that completed its time must not mention the user.
        Assert.DoesNotContain("người dùng", done);
    }
}
