using CydaLio.Services;
using Xunit;

namespace CydaLio.Tests;

public class SimulatorTests
{
    // --- SimEngine.Fmt ---

    [Theory]
    [InlineData(65, "1:05")]
    [InlineData(90000, "25:00:00")]
    [InlineData(-5, "0:00")]
    public void Fmt_ShowsHoursOnlyFromOneHour(int seconds, string expected)
        => Assert.Equal(expected, SimEngine.Fmt(TimeSpan.FromSeconds(seconds)));

    // --- round planning ---

    static SimSettings All() => new() { Video = true, Word = true, Excel = true, Game = true };

    [Fact]
    public void Plan_KeepsTickedOrderWithoutShuffle()
    {
        var s = All(); s.Excel = false;
        // Without Shuffle the Random is not used and the ticked order stays.
        Assert.Equal(new[] { SimStep.Video, SimStep.Word, SimStep.Game }, SimEngine.Plan(s, new Random(1)));
    }

    [Fact]
    public void Plan_ShuffleKeepsEveryStepOnce()
    {
        var s = All(); s.Shuffle = true;
        var plans = Enumerable.Range(0, 20).Select(i => SimEngine.Plan(s, new Random(i))).ToList();
        Assert.All(plans, p => Assert.Equal(new[] { SimStep.Video, SimStep.Word, SimStep.Excel, SimStep.Game }, p.OrderBy(x => x)));
        // Across 20 seeds, at least two orders must differ.
        Assert.True(plans.Select(p => string.Join(",", p)).Distinct().Count() > 1);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void Plan_AddsStressStepOnlyWhenRandom(bool random, int expected)
    {
        var s = All(); s.StressCpu = true; s.StressRandom = random;
        // StressCpu alone adds no Stress step to the round plan.
        Assert.Equal(expected, SimEngine.Plan(s, new Random(3)).Count(x => x == SimStep.Stress));
    }

    [Theory]
    [InlineData(0, 0, 1000, 100.0, false)]   // lặp mãi
    [InlineData(3, 0, 2, 100.0, false)]
    [InlineData(3, 0, 3, 0.0, true)]
    [InlineData(0, 2, 50, 1.99, false)]
    [InlineData(0, 2, 0, 2.0, true)]
    public void Finished_StopsAtLoopsOrHours(int loops, int hours, int done, double elapsedHours, bool expected)
    {
        // 0 for Loops or MaxHours means no limit. Either limit is reached at exactly its value.
        var s = new SimSettings { Loops = loops, MaxHours = hours };
        Assert.Equal(expected, SimEngine.Finished(s, done, TimeSpan.FromHours(elapsedHours)));
    }

    [Theory]
    [InlineData(5000, 60, 3600)]    // dài hơn giới hạn: cắt
    [InlineData(5000, 0, 5000)]     // 0 = không cắt
    [InlineData(null, 2, 120)]      // không biết độ dài
    [InlineData(null, 0, 600)]
    public void ClipSeconds_CutsAtMaxMinutes(int? length, int maxMinutes, int expected)
        => Assert.Equal(expected, SimEngine.ClipSeconds(length, maxMinutes));

    // --- low-battery decision ---

    [Fact]
    public void LowBattery_AlertsOncePerDischargeAndClearsOnCharger()
    {
        // The flag persists through ref. 25 at threshold 25 does not alert; only going below does,
        // and only once. The Charger verdict re-arms it, so 21 on battery alerts again.
        bool alerted = false;
        Assert.Equal(LowBatteryRule.Verdict.None, LowBatteryRule.Decide(true, true, 25, 25, ref alerted));
        Assert.Equal(LowBatteryRule.Verdict.Alert, LowBatteryRule.Decide(true, true, 24, 25, ref alerted));
        Assert.Equal(LowBatteryRule.Verdict.None, LowBatteryRule.Decide(true, true, 20, 25, ref alerted));
        Assert.Equal(LowBatteryRule.Verdict.Charger, LowBatteryRule.Decide(true, false, 20, 25, ref alerted));
        Assert.Equal(LowBatteryRule.Verdict.None, LowBatteryRule.Decide(true, false, 21, 25, ref alerted));
        Assert.Equal(LowBatteryRule.Verdict.Alert, LowBatteryRule.Decide(true, true, 21, 25, ref alerted));
    }

    [Theory]
    [InlineData(false, 10)]   // máy không có pin
    [InlineData(true, -1)]    // không rõ % pin
    public void LowBattery_SilentWithoutReading(bool hasBattery, int pct)
    {
        bool alerted = false;
        // No battery or an unknown reading (-1) never alerts.
        Assert.Equal(LowBatteryRule.Verdict.None, LowBatteryRule.Decide(hasBattery, true, pct, 25, ref alerted));
    }
}
