namespace CydaLio.Services;

/// <summary>Cấu hình một phiên Stress RAM (trang Kiểm tra → RAM).</summary>
public sealed class RamStressConfig
{
    /// <summary>Mỗi vòng (bài 1–5) được tính 14 phút, bài SIMD thêm 15 phút (như trang RAM ước tính).</summary>
    public const int MinutesPerRound = 14;
    public const int SimdMinutes = 15;

    /// <summary>Phần trăm RAM khả dụng được cấp phát để test (10–95).</summary>
    public int TargetPercent { get; set; } = 50;
    public int Rounds { get; set; } = 1;
    public int BitFadeWaitMinutes { get; set; } = 1;
    public bool StopOnError { get; set; }
    public bool IncludeSimd { get; set; }
    public RamRunMode Mode { get; set; } = RamRunMode.StandardStress;
    /// <summary>Chỉ chạy lại các bài có số thứ tự này (1–6); null hoặc rỗng = chạy tất cả.</summary>
    public List<int>? SpecificTestsToRerun { get; set; }

    /// <summary>Thời lượng phần lặp (bài 1–5): số vòng × 14 phút.</summary>
    public int WorkDurationMinutes => Rounds * MinutesPerRound;

    /// <summary>Tổng thời lượng: vòng × 14 + Bit fade + 15 nếu có SIMD (VD: 3 vòng, 2 phút, SIMD = 59).</summary>
    public int OverallTotalMinutes => WorkDurationMinutes + BitFadeWaitMinutes + (IncludeSimd ? SimdMinutes : 0);
}

/// <summary>Kết quả một bài (một mẫu) trong một vòng, hoặc bài Bit fade chạy một lần.</summary>
public sealed class SingleTestRecord
{
    /// <summary>Số thứ tự bài: 1 Walking bit · 2 Address · 3 Moving inversions · 4 Random inversion · 5 Block move · 6 Bit fade.</summary>
    public int TestIndex { get; set; }
    public string TestName { get; set; } = "";
    /// <summary>Tên mẫu dữ liệu (chỉ bài Block move), rỗng với các bài khác.</summary>
    public string PatternName { get; set; } = "";
    /// <summary>False khi bài bị bỏ qua vì vòng đã dừng (hết giờ / bấm dừng / dừng khi có lỗi).</summary>
    public bool Executed { get; set; }
    public long ErrorCount { get; set; }
    public string CoverageNote { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public bool Passed => ErrorCount == 0;
}

/// <summary>Một vòng phần lặp (bài 1–5).</summary>
public sealed class PassRecord
{
    public int PassIndex { get; set; }
    public bool IsCompleted { get; set; }
    /// <summary>Lý do vòng chưa xong (hết giờ, người dùng dừng, dừng khi có lỗi).</summary>
    public string Note { get; set; } = "";
    public List<string> ExecutionOrder { get; } = new();
    public List<string> PatternOrder { get; } = new();
    public List<SingleTestRecord> Tests { get; } = new();
    public long TotalErrors => Tests.Sum(t => t.ErrorCount);
    public bool Passed => TotalErrors == 0;
}

/// <summary>Kế hoạch cấp phát: bao nhiêu khối 64 MB ứng với % RAM khả dụng đã chọn.</summary>
public sealed class RamStressPlan
{
    public bool IsValid { get; init; }
    public string ErrorMessage { get; init; } = "";
    public int TargetPercent { get; init; }
    public double TotalRamGb { get; init; }
    public double AvailRamGb { get; init; }
    public int BlockCount { get; init; }
    /// <summary>True khi số khối bị giảm để chừa phần RAM dự phòng cho hệ thống.</summary>
    public bool LimitedByReserve { get; init; }
    public int Rounds { get; init; }
    public int BitFadeWaitMinutes { get; init; }
    public bool IncludeSimd { get; init; }
    public int OverallTotalMinutes { get; init; }

    public double TestedRamGb => BlockCount * (double)BenchRamStress.BlockBytes / BenchRamStress.Gb;

    public string ToSummaryText()
    {
        if (!IsValid) return ErrorMessage;
        string limitNote = LimitedByReserve ? " (đã giảm để chừa RAM cho hệ thống)" : "";
        return $"• Cấp phát: {TestedRamGb:0.00} GB ({BlockCount} khối × 64 MB) ≈ {TargetPercent}% của {AvailRamGb:0.00} GB RAM khả dụng{limitNote}\n" +
               $"• Tổng RAM vật lý: {TotalRamGb:0.00} GB · Luôn chừa ≥ {BenchRamStress.ReserveBytes / (1024 * 1024)} MB cho hệ thống\n" +
               $"• Thời lượng ước tính: {OverallTotalMinutes} phút ({Rounds} vòng × {RamStressConfig.MinutesPerRound} phút + {BitFadeWaitMinutes} phút Bit fade{(IncludeSimd ? $" + {RamStressConfig.SimdMinutes} phút SIMD" : "")})";
    }
}
