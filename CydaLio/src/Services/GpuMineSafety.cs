namespace CydaLio.Services;

/// <summary>
/// One row of the GPU mining safety guard's in-run telemetry timeline.
/// Sampled every 500 ms while a 3D probe is active so the UI can plot a real curve
/// instead of a single final number.
/// </summary>
public readonly record struct GpuThermalSample(
    double ElapsedSeconds,
    double TempC,
    double PowerW,
    int CoreClockMhz,
    int MemClockMhz,
    double LoadPct);

/// <summary>
/// Safety guardrails for the GPU mining stress tests: samples GPU temperature / power / clocks
/// every 500 ms, trips the probe (cancels its CancellationToken) if the configured thermal limit
/// or user-configured power limit is reached, and records TDR (Timeout Detection and Recovery) —
/// a dropped/reset GPU device — as a distinct failure mode.
/// </summary>
public sealed class GpuSafetyGuard : IDisposable
{
    private readonly GpuAdapterInfo _adapter;
    private readonly GpuTelemetryReader _telemetry;
    private readonly System.Threading.Timer _timer;
    private readonly System.Threading.CancellationTokenSource _safetyCts = new();
    private readonly object _gate = new();
    private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<GpuThermalSample> _samples = new();

    public GpuSafetyGuard(GpuAdapterInfo adapter, GpuTelemetryReader telemetry, bool thermalEnabled, double thermalLimitC)
    {
        _adapter = adapter;
        _telemetry = telemetry;
        ThermalLimitEnabled = thermalEnabled;
        ThermalLimitC = thermalLimitC;

        // Capture an immediate baseline before the probe starts, so InitialDedicatedVramGb reflects
        // what was already allocated on the card (by other apps) before this run added its own load.
        SampleOnce();
        // SampleOnce already fills the Initial values on the first valid reading, so these copies
        // only repeat them; if the first read failed, both stay NaN and are set by the first later
        // valid sample.
        InitialDedicatedVramGb = CurrentDedicatedVramGb;
        InitialSharedVramGb = CurrentSharedVramGb;

        // The first timer tick comes 500 ms after the baseline sample. Ticks run on thread-pool
        // threads and can overlap a slow Sample call, which is why all state changes go through
        // _gate.
        _timer = new System.Threading.Timer(_ => SampleOnce(), null, dueTime: 500, period: 500);
    }

    /// <summary>Cancels the internal safety token when the configured thermal or power limit is reached.</summary>
    public CancellationToken Token => _safetyCts.Token;

    /// <summary>
    /// The constructor always overwrites these defaults, so they only matter to code that reads the
    /// properties before it runs.
    /// </summary>
    public bool ThermalLimitEnabled { get; set; } = true;
    public double ThermalLimitC { get; set; } = 90.0;

    /// <summary>0 = no power ceiling configured. Set by the caller after construction to arm/re-arm the power trip.</summary>
    public double PowerLimitW { get; set; }

    public bool IsSafetyTripped { get; private set; }
    public string TripReason { get; private set; } = "";
    public int TdrCount { get; private set; }

    public double CurrentTempC { get; private set; } = double.NaN;
    public double MinTempC { get; private set; } = double.NaN;
    public double MaxTempC { get; private set; } = double.NaN;

    public double CurrentPowerW { get; private set; } = double.NaN;
    public double MaxPowerW { get; private set; }

    public int CurrentCoreClockMhz { get; private set; }
    public int MaxCoreClockMhz { get; private set; }
    public int CurrentMemClockMhz { get; private set; }

    public double CurrentDedicatedVramGb { get; private set; } = double.NaN;
    public double InitialDedicatedVramGb { get; private set; } = double.NaN;
    public double PeakDedicatedVramGb { get; private set; } = double.NaN;
    public double CurrentSharedVramGb { get; private set; } = double.NaN;
    public double InitialSharedVramGb { get; private set; } = double.NaN;
    public double PeakSharedVramGb { get; private set; } = double.NaN;

    /// <summary>Records a TDR / lost GPU device reported by a probe.</summary>
    public void RecordTdr(int hr, string detail)
    {
        // A TDR counts and records its reason but does not set IsSafetyTripped or cancel Token;
        // callers must check TdrCount themselves.
        lock (_gate)
        {
            TdrCount++;
            TripReason = $"Phát hiện lỗi TDR / mất thiết bị GPU (mã 0x{hr:X8}): {detail}";
        }
    }

    public List<GpuThermalSample> GetTimelineSnapshot()
    {
        // A copy is returned so the UI can enumerate it while the timer keeps appending.
        lock (_gate) { return new List<GpuThermalSample>(_samples); }
    }

    public void SampleOnce()
    {
        try
        {
            // An adapter missing from the result simply skips this tick, so no timeline row is
            // added and nothing can trip.
            if (!_telemetry.Sample([_adapter]).TryGetValue(_adapter.LuidKey, out var live))
                return;

            lock (_gate)
            {
                // On a card that is not discrete, the "dedicated" figure tracks shared usage, so
                // both pairs of values follow the same number.
                CurrentDedicatedVramGb = _adapter.IsDiscrete ? live.DedicatedUsedGb : live.SharedUsedGb;
                if (double.IsNaN(InitialDedicatedVramGb) && !double.IsNaN(CurrentDedicatedVramGb))
                    InitialDedicatedVramGb = CurrentDedicatedVramGb;
                if (!double.IsNaN(CurrentDedicatedVramGb))
                    PeakDedicatedVramGb = double.IsNaN(PeakDedicatedVramGb) ? CurrentDedicatedVramGb : Math.Max(PeakDedicatedVramGb, CurrentDedicatedVramGb);

                CurrentSharedVramGb = live.SharedUsedGb;
                if (double.IsNaN(InitialSharedVramGb) && !double.IsNaN(CurrentSharedVramGb))
                    InitialSharedVramGb = CurrentSharedVramGb;
                if (!double.IsNaN(CurrentSharedVramGb))
                    PeakSharedVramGb = double.IsNaN(PeakSharedVramGb) ? CurrentSharedVramGb : Math.Max(PeakSharedVramGb, CurrentSharedVramGb);

                // Only readings inside a plausible 5-135 °C window are used, so a transient NaN or
                // garbage sensor value can't distort Math.Max/Min below or trip the limit.
                if (!double.IsNaN(live.TempC) && live.TempC > 5 && live.TempC < 135)
                {
                    CurrentTempC = live.TempC;
                    MinTempC = double.IsNaN(MinTempC) ? live.TempC : Math.Min(MinTempC, live.TempC);
                    MaxTempC = double.IsNaN(MaxTempC) ? live.TempC : Math.Max(MaxTempC, live.TempC);
                    // IsSafetyTripped latches, so the first limit crossed owns TripReason and the
                    // token is cancelled only once. A later TDR can still overwrite the reason.
                    if (ThermalLimitEnabled && live.TempC >= ThermalLimitC && !IsSafetyTripped)
                    {
                        IsSafetyTripped = true;
                        TripReason = $"Nhiệt độ GPU đạt {live.TempC:0.0}°C (vượt ngưỡng an toàn {ThermalLimitC:0}°C).";
                        try { _safetyCts.Cancel(); } catch { /* never let a sample failure crash the guard thread */ }
                    }
                }

                // A zero or negative reading is treated as "no sensor": CurrentPowerW keeps its
                // last value and MaxPowerW stays 0 until real power is seen.
                if (!double.IsNaN(live.PowerW) && live.PowerW > 0)
                {
                    CurrentPowerW = live.PowerW;
                    if (live.PowerW > MaxPowerW)
                        MaxPowerW = live.PowerW;
                    // PowerLimitW is read on every tick, so raising it or setting it to 0 after
                    // construction takes effect at the next sample. It cannot un-trip a guard that
                    // has already tripped.
                    if (PowerLimitW > 0 && live.PowerW >= PowerLimitW && !IsSafetyTripped)
                    {
                        IsSafetyTripped = true;
                        TripReason = $"Công suất GPU đạt {live.PowerW:0.0} W (vượt ngưỡng đặt trước {PowerLimitW:0} W).";
                        try { _safetyCts.Cancel(); } catch { /* never let a sample failure crash the guard thread */ }
                    }
                }

                // Clock readings of 0 keep the previous value, so a dropped sensor shows the last
                // known clock rather than a zero on the chart.
                if (live.CoreClockMhz > 0)
                {
                    CurrentCoreClockMhz = live.CoreClockMhz;
                    if (live.CoreClockMhz > MaxCoreClockMhz)
                        MaxCoreClockMhz = live.CoreClockMhz;
                }
                if (live.MemClockMhz > 0)
                    CurrentMemClockMhz = live.MemClockMhz;

                // Bounded at 7200 rows (≈1 hour at 500 ms) as a pragmatic safety valve against
                // runaway memory use on pathologically long runs.
                if (_samples.Count < 7200)
                    _samples.Add(new GpuThermalSample(_sw.Elapsed.TotalSeconds, CurrentTempC, CurrentPowerW, CurrentCoreClockMhz, CurrentMemClockMhz, double.IsNaN(live.UsagePercent) ? 0.0 : live.UsagePercent));
            }
        }
        catch
        {
            // Telemetry sampling is best-effort; a transient driver read failure must never
            // cascade into tripping the safety cancellation token on its own.
        }
    }

    public void Dispose()
    {
        // The timer is disposed first so no new tick can touch the token source after it is
        // disposed. A tick already running can still reach Cancel, which the try/catch around it
        // absorbs.
        try { _timer.Dispose(); } catch { }
        try { _safetyCts.Dispose(); } catch { }
    }
}
