using System.Globalization;
using CydaLio.Services;
using Xunit;

namespace CydaLio.Tests;

public class StressTests
{
    // --- Stability run: segment plan ---

    [Theory]
    [InlineData(0, 3, 60)]
    [InlineData(2, 3, 120)]
    [InlineData(3, 4, 180)]
    [InlineData(5, 5, 300)]
    [InlineData(10, 6, 600)]
    public void GenerateRandomSegments_SplitsTotalIntoSegments(int minutes, int count, int totalSec)
    {
        // Even 0 minutes plans 60 s. The segment count grows with the length, indexes run from 1,
        // and each segment's groups are distinct and sorted.
        var segs = PerfStabilityRunner.GenerateRandomSegments(PerfRunMode.MixedRandom, minutes);

        Assert.Equal(count, segs.Count);
        Assert.Equal(totalSec, segs.Sum(s => s.PlannedSeconds));
        Assert.Equal(Enumerable.Range(1, count), segs.Select(s => s.SegmentIndex));
        Assert.All(segs, s => Assert.Equal(s.Groups.Distinct().OrderBy(g => g), s.Groups));
    }

    [Theory]
    [InlineData(PerfRunMode.LockSingle1Of3, PerfSegmentKind.Single1Of3, 1)]
    [InlineData(PerfRunMode.LockCombo2Of3, PerfSegmentKind.Combo2Of3, 2)]
    [InlineData(PerfRunMode.LockFull3Of3, PerfSegmentKind.Full3Of3, 3)]
    public void GenerateRandomSegments_LockedModeKeepsKind(PerfRunMode mode, PerfSegmentKind kind, int groups)
    {
        var segs = PerfStabilityRunner.GenerateRandomSegments(mode, 6);

        // Locked modes keep one kind with a fixed group count of 1, 2 or 3.
        Assert.All(segs, s => { Assert.Equal(kind, s.Kind); Assert.Equal(groups, s.Groups.Count); });
    }

    // --- RAM report ---

    private static RamStressReport SampleRamReport()
    {
        var pass1 = new PassRecord { PassIndex = 1, IsCompleted = true };
        pass1.ExecutionOrder.AddRange(["1. Walking bit", "5. Block move"]);
        pass1.PatternOrder.Add("Toàn 0");
        pass1.Tests.Add(new SingleTestRecord { TestIndex = 1, TestName = "Walking bit", Executed = true, CoverageNote = "100%" });
        pass1.Tests.Add(new SingleTestRecord { TestIndex = 5, TestName = "Block move", PatternName = "Toàn 0", Executed = true, ErrorCount = 3, CoverageNote = "100%" });
        // An incomplete pass with a note must appear as "CHƯA XONG (hết giờ)".
        var pass2 = new PassRecord { PassIndex = 2, IsCompleted = false, Note = "hết giờ" };
        pass2.Tests.Add(new SingleTestRecord { TestIndex = 1, TestName = "Walking bit", Executed = false });
        return new RamStressReport
        {
            CompletedPasses = 1,
            IncompletePasses = 1,
            TotalErrors = 3,
            Passes = [pass1, pass2],
            BitFadeRecord = new SingleTestRecord { TestIndex = 6, TestName = "Bit fade", Executed = true, CoverageNote = "100%" },
            Timeline = [new RamStressStat { ElapsedSec = 5, CurrentPass = 2, CurrentTestName = "5. Block move", CurrentPatternName = "a,\"b", ReadGbps = 12.346, CumulativeErrors = 3 }]
        };
    }

    [Fact]
    public void RamReport_TextListsPassesTestsAndBitFade()
    {
        string text = SampleRamReport().ToTextSummary();

        Assert.Contains("1 vòng đầy đủ (+ 1 vòng chưa xong do hết giờ)", text);
        Assert.Contains("[VÒNG #1 - ĐẦY ĐỦ] - Tổng lỗi: 3 lỗi · CÓ LỖI", text);
        Assert.Contains("[5] Block move, Mẫu: Toàn 0: LỖI (3 lỗi", text);
        Assert.Contains("[VÒNG #2 - CHƯA XONG (hết giờ)] - Tổng lỗi: 0 lỗi · ĐẠT", text);
        Assert.Contains("[1] Walking bit: BỎ QUA", text);
        Assert.Contains("[6] Bit fade: ĐẠT (0 lỗi", text);
    }

    [Fact]
    public void RamReport_CsvQuotesTextAndKeepsColumns()
    {
        string[] lines = SampleRamReport().ToCsv().TrimEnd().Split(Environment.NewLine);

        Assert.Equal(2, lines.Length);
        Assert.StartsWith("5,", lines[1]);
        // The pattern name holds a comma and a quote, so it is quoted with the quote doubled.
        // ReadGbps 12.346 prints as "12.35".
        Assert.Contains(",2,5. Block move,\"a,\"\"b\",0.0,12.35,", lines[1]);
        Assert.EndsWith(",0,0,0,0,0,0,3", lines[1]);
    }

    // --- RAM plan ---

    [Fact]
    public void CalculatePlan_TakesPercentOfAvailableIn64MbBlocks()
    {
        // 50 % of 8 GB available = 4096 MB = 64 blocks of 64 MB.
        var plan = BenchRamStress.CalculatePlan(new RamStressConfig { TargetPercent = 50, Rounds = 2, BitFadeWaitMinutes = 3, IncludeSimd = true }, 16, 8);

        Assert.True(plan.IsValid);
        Assert.Equal(64, plan.BlockCount);
        Assert.False(plan.LimitedByReserve);
        Assert.Contains("46 phút", plan.ToSummaryText());
    }

    [Fact]
    public void CalculatePlan_KeepsReserveForSystem()
    {
        // 95 % of 1 GB would be 15 blocks. The system reserve cuts it to 8 (512 MB).
        var plan = BenchRamStress.CalculatePlan(new RamStressConfig { TargetPercent = 95 }, 4, 1);

        Assert.True(plan.IsValid);
        Assert.Equal(8, plan.BlockCount);
        Assert.True(plan.LimitedByReserve);
    }

    [Theory]
    [InlineData(50, 0.5)]
    [InlineData(5, 8)]
    public void CalculatePlan_RejectsTooLittleMemoryOrBadPercent(int percent, double availGb)
    {
        var plan = BenchRamStress.CalculatePlan(new RamStressConfig { TargetPercent = percent }, 16, availGb);

        Assert.False(plan.IsValid);
        Assert.NotEmpty(plan.ErrorMessage);
    }

    // --- RAM test patterns ---

    // Each kernel runs on clean memory, then with two bits (one in each half) flipped when it reports
    // its first write, before it reads the data back: it must count exactly those bits.
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(5)]
    [InlineData(7)]
    public void RamPatterns_CountBitsFlippedBetweenWriteAndVerify(int test)
    {
        foreach (bool flip in new[] { false, true })
        {
            // The two flipped bits land in words 100 and 900, one in each half of the 1024 words.
            // `pending` makes the flip happen only on the first callback. Returning true lets the
            // kernel go on.
            var buf = new ulong[1024];
            bool pending = flip;
            Func<long, long, bool> moved = (_, _) =>
            {
                if (pending) { buf[100] ^= 1ul << 9; buf[900] ^= 1ul << 40; }
                pending = false;
                return true;
            };
            long errors = test switch
            {
                1 => BenchRamStress.WalkingBit(buf, moved),
                2 => BenchRamStress.AddressTest(buf, 4096, moved),
                3 => BenchRamStress.MovingInversions(buf, 0x1234, moved),
                5 => BenchRamStress.BlockMove(buf, RamPatternKind.Random, 77, moved),
                _ => BenchRamStress.SimdFillVerify(buf, 9, moved)
            };
            Assert.Equal(flip ? 2 : 0, errors);
        }
        // Checkerboard values are checked only once, in the case for test 5.
        if (test != 5) return;
        Assert.Equal(0xAAAAAAAAAAAAAAAAul, BenchRamStress.PatternValue(RamPatternKind.Checkerboard, 0, 0));
        Assert.Equal(0x5555555555555555ul, BenchRamStress.PatternValue(RamPatternKind.Checkerboard, 0, 1));
    }

    [Fact]
    public void CountBitErrors_CountsFlippedBits()
    {
        var buf = Enumerable.Repeat(ulong.MaxValue, 64).ToArray();
        // 0b1011 has three set bits, so three errors.
        buf[10] ^= 0b1011;

        Assert.Equal(3, BenchRamStress.CountBitErrors(buf, ulong.MaxValue));
    }

    // --- CPU report ---

    [Fact]
    public void CpuReport_CsvUsesInvariantNumbersAndEmptyMissingCells()
    {
        var prev = CultureInfo.CurrentCulture;
        // A comma decimal separator proves the CSV ignores the current culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = comma;
        try
        {
            var report = new CpuStressReport();
            report.TimeSeries.Add(new CpuTickRecord { Second = 3725, Stage = "Toàn bộ nhân", CpuPercent = 99.5, Ghz = 4.2, OpsPerSec = 2_500_000, Errors = 1, Throttled = true });
            report.TimeSeries.Add(new CpuTickRecord { Second = 1, TempC = 71.26, PowerW = 45 });

            string[] lines = report.ToCsv().TrimEnd().Split(Environment.NewLine);

            // 3725 s = 01:02:05. Missing temperature and power leave empty cells, 2,500,000 ops
            // print as "2.50" (millions), and true prints as 1.
            Assert.Equal("3725,01:02:05,\"Toàn bộ nhân\",99.5,4.20,,,2.50,1,1", lines[1]);
            // 71.26 rounds to 71.3, and an empty stage is still quoted.
            Assert.Equal("1,00:00:01,\"\",0.0,0.00,71.3,45.0,0.00,0,0", lines[2]);
        }
        finally { CultureInfo.CurrentCulture = prev; }
    }
}
