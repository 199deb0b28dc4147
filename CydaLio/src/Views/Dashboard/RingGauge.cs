/*
 * Draws a 270° ring gauge as a faint full track with a value arc over it, both stroked around the
 * centre of the control. Value is a dependency property marked AffectsRender, so each write
 * redraws the ring. SetTarget starts a per-frame loop on CompositionTarget.Rendering that writes
 * eased values into Value, and the loop unsubscribes when it arrives or on Unloaded. Pens are
 * built lazily by EnsurePens and cached until ArcBrush changes. The arc is drawn several times,
 * with wider, fainter copies under the main stroke.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views.Dashboard;

/// <summary>270° ring gauge with glow: value eases toward its target via exponential decay.</summary>
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Setting Value directly also redraws, but it jumps there without easing.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// With screen y pointing down, angles run clockwise from +X. 135° is lower left, and the sweep
    /// ends at 405° (45°, lower right), which leaves the gap at the bottom.
    /// </summary>
    private const double StartAngle = 135;
    private const double SweepTotal = 270;

    private static readonly Brush Gradient = Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new(Color.FromRgb(0x22, 0xD3, 0xEE), 0),
        new(Color.FromRgb(0x3B, 0x82, 0xF6), 0.35),
        new(Color.FromRgb(0xA8, 0x55, 0xF7), 0.65),
        new(Color.FromRgb(0xF9, 0x73, 0x16), 1)
    }, new Point(0, 1), new Point(1, 0)));

    private static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x38, 0x64, 0x74, 0x8B)));
    private static readonly Pen OuterPen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(0x30, 0x3B, 0x82, 0xF6))), 2));
    /// <summary>
    /// A null _pens or _trackPen makes EnsurePens rebuild both on the next render.
    /// </summary>
    private Brush? _arcBrush;
    private Pen[]? _pens;
    private Pen? _trackPen;
    private double _target;
    private bool _animating;
    private TimeSpan _lastFrame;

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush? ArcBrush
    {
        get => _arcBrush;
        set
        {
            _arcBrush = value;
            // Dropping the cached pens makes the glow layers rebuild with the new brush.
            _pens = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// This is the time constant in seconds for the easing in OnFrame.
    /// </summary>
    public double Smoothing { get; set; } = 0.35;

    /// <summary>Ring stroke width (DIP). Drawn in multiple layers for a soft iOS-style glow.</summary>
    public double Thickness { get; set; } = 16;

    public RingGauge() => Unloaded += (_, _) => StopAnimating();

    /// <summary>Target value; the ring eases there. Each step is proportional to the remaining gap (time constant = Smoothing), redrawn at vsync.</summary>
    public void SetTarget(double value)
    {
        _target = Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 100);
        // If a loop is already running, only _target changes and that loop chases the new value. A
        // gap of 0.05 or less starts nothing.
        if (_animating || Math.Abs(_target - Value) <= 0.05) return;
        _animating = true;
        // Clearing the timestamp makes the first frame after subscribing only record the time.
        _lastFrame = TimeSpan.Zero;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Frames with a repeated RenderingTime are skipped so dt is never zero.
        if (_lastFrame == TimeSpan.Zero || now == _lastFrame)
        {
            _lastFrame = now;
            return;
        }

        var dt = Math.Min((now - _lastFrame).TotalSeconds, 0.1);
        _lastFrame = now;
        var current = Value;
        // Smoothing is floored at 0.01 to avoid dividing by zero. With 0.35 s and dt=1/60 the
        // factor is about 0.047, so an 80-point gap moves about 3.8 on that frame.
        var next = current + (_target - current) * (1 - Math.Exp(-dt / Math.Max(Smoothing, 0.01)));
        // Testing next rather than current lets the final step land exactly on the target and end
        // the loop in the same frame.
        if (Math.Abs(_target - next) < 0.05)
        {
            Value = _target;
            StopAnimating();
            return;
        }

        Value = next;
    }

    private void StopAnimating()
    {
        if (!_animating) return;
        CompositionTarget.Rendering -= OnFrame;
        _animating = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The radius is inset by Thickness from the half-size of the smaller side.
        var radius = size / 2 - Thickness;
        EnsurePens();
        // A thin outline is drawn 2 DIP inside the square's edge.
        dc.DrawEllipse(null, OuterPen, center, size / 2 - 2, size / 2 - 2);
        dc.DrawGeometry(null, _trackPen, Arc(center, radius, StartAngle, SweepTotal));
        // Value is clamped again because it can be set directly; 50 gives a 135° sweep.
        var sweep = SweepTotal * Math.Clamp(Value, 0, 100) / 100;
        // Sweeps under half a degree are not drawn.
        if (sweep < 0.5) return;
        var geo = Arc(center, radius, StartAngle, sweep);
        // The pens are ordered widest and faintest first, so the solid main stroke lands on top.
        foreach (var pen in _pens!)
            dc.DrawGeometry(null, pen, geo);
    }

    private void EnsurePens()
    {
        if (_pens != null && _trackPen != null) return;
        var brush = _arcBrush ?? Gradient;
        _trackPen = FreezePen(RoundPen(TrackBrush, Thickness));
        var list = new List<Pen>();
        // Each pair is an extra width and an opacity: Thickness+18 at 0.07, +10 at 0.12, and +4 at
        // 0.20.
        foreach (var (extra, alpha) in new[] { (18.0, 0.07), (10.0, 0.12), (4.0, 0.20) })
        {
            // The brush is cloned because Gradient is frozen and cannot take a new Opacity; this
            // also leaves the caller's ArcBrush unchanged.
            var glow = brush.CloneCurrentValue();
            glow.Opacity = alpha;
            glow.Freeze();
            list.Add(FreezePen(RoundPen(glow, Thickness + extra)));
        }

        list.Add(FreezePen(RoundPen(brush, Thickness)));
        _pens = [.. list];
    }

    /// <summary>
    /// Round caps give both ends of the arc rounded tips.
    /// </summary>
    private static Pen RoundPen(Brush b, double t) => new(b, t) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

    /// <summary>Arc with endpoints computed from the angle (sweepDeg capped at 359.9 to avoid the start point matching endPoint → 0-length degeneration).</summary>
    public static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
    {
        Point P(double deg)
        {
            var a = deg * Math.PI / 180;
            return new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        sweepDeg = Math.Min(sweepDeg, 359.9);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(startDeg), false, false);
            // Sweeps over 180° need the large-arc flag so WPF takes the long way round; the 270°
            // track sets it.
            ctx.ArcTo(P(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
        }

        g.Freeze();
        return g;
    }

    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    private static Pen FreezePen(Pen p)
    {
        // Pens that cannot be frozen are returned still mutable instead of throwing.
        if (p.CanFreeze) p.Freeze();
        return p;
    }
}
