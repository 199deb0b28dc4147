namespace CydaLio.Core;

/// <summary>Kết quả đọc SMART của một ổ đĩa.</summary>
public sealed class DiskSmart
{
    public int Number { get; init; }
    public int? HealthPercent { get; init; }      // % sức khỏe
    public double? TempC { get; init; }
    public long? PowerOnHours { get; init; }
    public long? PowerCycles { get; init; }
    public double? WrittenTb { get; init; }       // SMART "Ổ cứng đã ghi"
    public double? ReadTb { get; init; }
    /// <summary>
    /// A single flag that combines the critical-warning, SMART-fail and temperature conditions.
    /// </summary>
    public bool Warning { get; init; }            // CriticalWarning/SMART fail/nhiệt
    public string Source { get; init; } = "";     // từ đâu ra
    public string Error { get; init; } = "";      // vì sao không đọc được
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<SmartAttr> Attrs { get; init; } = new();
}

/// <summary>
/// Value holds display text rather than a number. Warn marks this attribute on its own.
/// </summary>
public sealed record SmartAttr(int Id, string Name, string Value, bool Warn);
