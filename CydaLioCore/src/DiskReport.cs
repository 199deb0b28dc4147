using System.IO;

namespace CydaLio.Core;

/// <summary>One mounted volume, as reported by DriveInfo.</summary>
public sealed record VolumeInfo(string Letter, string Label, string FileSystem, double TotalGb, double FreeGb)
{
    public double UsedGb => TotalGb - FreeGb;
    /// <summary>
    /// Returns 0 for a zero-size volume instead of dividing by zero; 100 GB with 25 free gives 75.
    /// </summary>
    public double UsedPercent => TotalGb > 0 ? UsedGb * 100.0 / TotalGb : 0;
}

/// <summary>One physical disk with the volumes mapped to it.</summary>
public sealed class PhysicalDiskInfo
{
    public int Number { get; init; }
    public string Model { get; init; } = "";
    public string Serial { get; init; } = "";
    public string Firmware { get; init; } = "";

    /// <summary>Bus type as reported by Windows – NVMe / SATA / USB / ...</summary>
    public string Bus { get; init; } = "";

    /// <summary>null when Windows does not know.</summary>
    public bool? IsSsd { get; init; }
    public bool Removable { get; init; }
    public double SizeGb { get; init; }

    /// <summary>
    /// Empty parts are dropped, so NVMe with unknown media gives "NVMe" and SATA with SSD gives
    /// "SATA SSD".
    /// </summary>
    public string KindText => string.Join(" ", new[] { Bus, IsSsd is null ? "" : IsSsd == true ? "SSD" : "HDD" }.Where(s => s.Length > 0));

    /// <summary>
    /// Filled after construction by the code that maps volumes to this disk.
    /// </summary>
    public List<VolumeInfo> Volumes { get; } = new();
}
