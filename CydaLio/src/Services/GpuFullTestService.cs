/*
 * Holds an init-only snapshot of one GPU card's test state, covering the pipeline stage, VRAM
 * allocation, bandwidth, compute, pattern passes and faults. It also defines a record for
 * describing one pattern pass and a helper that shortens adapter names. Snapshot properties can
 * only be set when the object is built, so reflecting a change means creating a new snapshot.
 */
using System;
using System.Collections.Concurrent;

namespace CydaLio.Services;

public sealed class GpuFullTestCardSnapshot
{
    public required GpuAdapterInfo Adapter { get; init; }
    public string FeatureLevel { get; init; } = "11.0";

    // ---- Pipeline state ----
    public int StageIndex { get; init; }
    public string StageName { get; init; } = "Sẵn sàng";
    public double StageProgressPct { get; init; }
    public string SubStatus { get; init; } = "";

    // ---- Allocation ----
    public long TotalVramMb { get; init; }
    public long AllocatedVramMb { get; init; }
    public int TotalBlocks { get; init; }
    public VramBlockState[] BlockStates { get; init; } = Array.Empty<VramBlockState>();
    /// <summary>
    /// Defaults to -1, which is outside every valid index of BlockStates.
    /// </summary>
    public int ActiveBlockIndex { get; init; } = -1;

    // ---- Bandwidth ----
    public double WriteBandwidthGbPerSec { get; init; }
    public double ReadBandwidthGbPerSec { get; init; }
    public double CopyBandwidthGbPerSec { get; init; }
    public double PcieBandwidthGbPerSec { get; init; }
    public double LiveBandwidthGbPerSec { get; init; }

    // ---- Compute ----
    public double GflopsNow { get; init; }
    public double GflopsPeak { get; init; }
    public double LastDispatchMs { get; init; }

    // ---- Pattern stage ----
    public int CurrentPatternPass { get; init; }
    public int TotalPatternPasses { get; init; } = 6;
    public string CurrentPatternName { get; init; } = "—";
    public long TotalBytesWritten { get; init; }
    public long TotalBytesVerified { get; init; }
    public long Dispatches { get; init; }

    // ---- Faults ----
    public long VramBitErrors { get; init; }
    public long ComputeErrors { get; init; }
    public bool TdrDetected { get; init; }
    public string LastErrorDetail { get; init; } = "";

    /// <summary>
    /// Derived on each read rather than stored, so it stays consistent with the fault fields; for
    /// example, ComputeErrors = 1 with no bit errors and no TDR still gives true.
    /// </summary>
    public bool HasFault => TdrDetected || VramBitErrors > 0 || ComputeErrors > 0;
    public bool IsRunning { get; init; }
}

public readonly record struct VramPatternSpec(int PassNumber, string Name,
    string Description, uint Mode, uint Seed);

public sealed class GpuStressSession
{
    /// <summary>
    /// Removal order matters: stripping "(TM)" from "AMD Radeon(TM) RX 7900 XTX" first lets "AMD "
    /// and then "Radeon " match, giving "RX 7900 XTX". After trimming, any result longer than 26
    /// characters is cut to its first 26.
    /// </summary>
    public static string ShortenGpuName(string name)
    {
        // Bo bot prefix hang san xuat va (R)/(TM) trade mark thua
        var clean = name
            .Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("NVIDIA ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("GeForce ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("AMD ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Radeon ", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
        // Toi da 26 ky tu
        return clean.Length <= 26 ? clean : clean[..26];
    }
}
