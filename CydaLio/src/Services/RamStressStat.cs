/*
 * An immutable snapshot of one moment in a RAM stress run: bandwidth, memory and page-file load,
 * CPU use, power state, error counts per test, and progress. Every property is init-only with a
 * default, so callers build a snapshot with an object initializer or a `with` copy.
 */
using System;

namespace CydaLio.Services;

public sealed record RamStressStat
{
    /// <summary>
    /// Defaults to local time when the object is constructed, but a `with` copy keeps the source's
    /// value unless it is set again.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public int ElapsedSec { get; init; } = 0;
    
    // 内存带宽
    public double ReadGbps { get; init; } = 0;
    public double WriteGbps { get; init; } = 0;

    // 内存负载
    public double UsedRamGb { get; init; } = 0;
    public double TotalRamGb { get; init; } = 0;
    public double AvailRamGb { get; init; } = 0; // 显式可用物理内存
    public double RamPercent { get; init; } = 0;

    public double PageFileUsedGb { get; init; } = 0.0;
    public double PageFileTotalGb { get; init; } = 0.0;

    public double CpuPercent { get; init; } = 0;
    public string PowerStateText { get; init; } = "Nguồn AC";

    // MemTest 级错误聚合统计
    public long CumulativeErrors { get; init; } = 0;
    public long WalkingBitErrors { get; init; } = 0;
    public long AddressTestErrors { get; init; } = 0;
    public long MovingInversionsErrors { get; init; } = 0;
    public long RandomInversionErrors { get; init; } = 0;
    public long BlockMoveErrors { get; init; } = 0;
    public long BitFadeErrors { get; init; } = 0;

    // 测试进度反馈
    public int BlocksVerified { get; init; } = 0;
    public int TotalBlocks { get; init; } = 0; // 物理真实寻址总数
    /// <summary>
    /// Set by the producer, not derived here; for example, 250 of 1000 blocks gives 25 only if the
    /// caller computes it that way.
    /// </summary>
    public double CoveragePercent { get; init; } = 0; // 做完百分比
    public int CurrentPass { get; init; } = 0;
    public int TotalPasses { get; init; } = 0;
    public int CurrentTestIndex { get; init; } = 0; // 当前第几个
    public string CurrentTestName { get; init; } = "1. Walking bit";
    public string CurrentPatternName { get; init; } = "";
    public int BitFadeRemainingSec { get; init; } = 0; // 当前BitFade静默剩余秒数
}
