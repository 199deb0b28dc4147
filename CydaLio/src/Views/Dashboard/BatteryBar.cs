/*
 * Draws a rounded track and a gradient fill whose width follows _value, which eases toward _target
 * on each WPF rendering frame. SetTarget, the IsCharging and IsDischarging setters, and the Loaded
 * event all go through UpdateLoop. UpdateLoop hooks OnFrame to CompositionTarget.Rendering only
 * while the control is loaded and something is moving. OnFrame advances the value and the two
 * phase counters, then invalidates so OnRender draws the new state. While charging or discharging,
 * the fill's right edge becomes a scrolling sine wave, and charging adds a clipped shimmer sweep
 * and a pulsing glow.
 */
using System;
using System.Management;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views.Dashboard;

/// <summary>Value bar: fill eases toward the target via exponential decay + sweep shimmer while charging.</summary>
public sealed class BatteryBar : FrameworkElement
{
    private static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x1A, 0x64, 0x74, 0x8B)));
    static readonly Color C1 = Color.FromRgb(0x63, 0x66, 0xF1);
    static readonly Color C2 = Color.FromRgb(0x3B, 0x82, 0xF6);
    static readonly Color C3 = Color.FromRgb(0x06, 0xB6, 0xD4);
    private static readonly Brush FillBrush = Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new(C1, 0),
        new(C2, 0.55),
        new(C3, 1)
    }, 0));
    private static readonly Brush GlowBrush = Freeze(new RadialGradientBrush(C3, Color.FromArgb(0, C3.R, C3.G, C3.B)));
    private static readonly Brush SweepBrush = Freeze(new LinearGradientBrush(new GradientStopCollection
    {
        new(Color.FromArgb(0, 255, 255, 255), 0),
        new(Color.FromArgb(0x8C, 255, 255, 255), 0.5),
        new(Color.FromArgb(0, 255, 255, 255), 1)
    }, 0));

    /// <summary>
    /// Both values are percents from 0 to 100. _value is what is drawn, and _target is the clamped
    /// goal set by SetTarget.
    /// </summary>
    private double _value, _target;
    private bool _charging, _discharging, _loopOn;
    /// <summary>
    /// Zero means no frame has been timed yet, so the next frame only records its time.
    /// </summary>
    private TimeSpan _last;
    /// <summary>
    /// Both values stay within [0,1). _phase positions the sweep and drives the glow pulse, and
    /// _wave offsets the wave edge.
    /// </summary>
    private double _phase;
    private double _wave;

    public BatteryBar()
    {
        Loaded += (_, _) => UpdateLoop();
        Unloaded += (_, _) => StopLoop();
    }

    public bool IsCharging
    {
        get => _charging;
        set
        {
            if (_charging == value) return;
            _charging = value;
            UpdateLoop();
            InvalidateVisual();
        }
    }

    public bool IsDischarging
    {
        get => _discharging;
        set
        {
            if (_discharging == value) return;
            _discharging = value;
            UpdateLoop();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// From 99.5% upward the edge is drawn straight even while charging or discharging.
    /// </summary>
    private bool WaveMode => (_charging || _discharging) && _value < 99.5;

    public void SetTarget(double percent)
    {
        // NaN becomes 0 and out-of-range input is clamped, so 130 becomes 100 and -5 becomes 0.
        _target = Math.Clamp(double.IsNaN(percent) ? 0 : percent, 0, 100);
        UpdateLoop();
    }

    private void UpdateLoop()
    {
        // IsLoaded is false before Loaded, which is why the Loaded handler runs this again. A gap
        // of 0.05 or less counts as settled.
        var needed = IsLoaded && (_charging || _discharging || Math.Abs(_target - _value) > 0.05);
        // _loopOn keeps OnFrame from being subscribed twice, which would double the animation
        // speed.
        if (needed && !_loopOn)
        {
            _loopOn = true;
            // Clearing the timestamp stops the first frame after a restart from seeing a long gap
            // since the last run.
            _last = TimeSpan.Zero;
            CompositionTarget.Rendering += OnFrame;
        }
        else if (!needed) StopLoop();
    }

    private void StopLoop()
    {
        if (!_loopOn) return;
        CompositionTarget.Rendering -= OnFrame;
        _loopOn = false;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once with the same RenderingTime; skipping those frames
        // avoids a zero dt.
        if (_last == TimeSpan.Zero || now == _last)
        {
            _last = now;
            return;
        }

        // dt is capped at 0.1 s so a stall doesn't jump the animation. At 60 fps, dt is about
        // 0.0167, giving 1-exp(-0.0167/0.3) ≈ 0.054, so a 50-point gap closes by about 2.7 on that
        // frame.
        var dt = Math.Min((now - _last).TotalSeconds, 0.1);
        _last = now;
        const double tau = 0.3;
        _value += (_target - _value) * (1 - Math.Exp(-dt / tau));
        // Without this snap the exponential approach would never reach the target exactly, and the
        // loop could not stop.
        if (Math.Abs(_target - _value) < 0.05) _value = _target;
        if (_charging) _phase = (_phase + dt / 1.6) % 1;
        // One wave cycle lasts 1.2 s, and the direction is reversed when discharging. Adding 1
        // before the modulo keeps the result positive when dt is subtracted.
        if (WaveMode) _wave = (_wave + (_charging ? dt : -dt) / 1.2 + 1) % 1;
        InvalidateVisual();
        // The loop stops only once the value has settled with no sweep or wave left to animate.
        if (!_charging && !WaveMode && _value == _target) StopLoop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        double r = h / 2;
        dc.DrawRoundedRectangle(TrackBrush, null, new Rect(0, 0, w, h), r, r);
        var fillW = w * _value / 100;
        // Fills under 1 DIP are not drawn. Others are widened to at least h so both rounded ends
        // fit; for example, w=200, h=10, value 3 gives 6, widened to 10.
        if (fillW < 1) return;
        fillW = Math.Max(fillW, h);
        var wave = WaveMode;
        // For h=10 the amplitude is max(2.5, 2.2) = 2.5.
        double amp = wave ? Math.Max(2.5, h * 0.22) : 0;
        // The wave edge swings from fillW-2·amp to fillW, so this minimum keeps it at least 2 DIP
        // right of the left semicircle.
        if (wave) fillW = Math.Max(fillW, r + amp * 2 + 2);
        Geometry fill = wave ? WaveShape(fillW - amp, h, r, amp, _wave) : new RectangleGeometry(new Rect(0, 0, fillW, h), r, r);
        dc.DrawGeometry(FillBrush, null, fill);

        if (!_charging) return;
        dc.PushClip(fill);
        var sweepW = Math.Max(48, w * 0.18);
        // At phase 0 the sweep sits just left of the bar; at phase 1 it has moved past the fill's
        // right edge.
        var x = -sweepW + _phase * (fillW + sweepW);
        dc.DrawRectangle(SweepBrush, null, new Rect(x, 0, sweepW, h));
        dc.Pop();
        // Opacity oscillates between 0 and 0.7 once per sweep cycle.
        var pulse = 0.35 + 0.35 * Math.Sin(_phase * Math.PI * 2);
        dc.PushOpacity(pulse);
        dc.DrawEllipse(GlowBrush, null, new Point(fillW - amp, r), h * 1.1, h * 1.1);
        dc.Pop();
    }

    private static Geometry WaveShape(double edgeX, double h, double r, double amp, double phase)
    {
        // The edge traces 1.5 sine periods over the height, centred on edgeX.
        double X(double y) => edgeX + amp * Math.Sin((y / h * 1.5 + phase) * Math.PI * 2);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(r, 0), true, true);
            ctx.LineTo(new Point(X(0), 0), true, true);
            // Sampling uses about two points per DIP of height, with at least 8; h=10 gives 20
            // segments.
            var steps = Math.Max(8, (int)h * 2);
            for (var k = 1; k <= steps; k++)
            {
                var y = h * k / steps;
                ctx.LineTo(new Point(X(y), y), true, true);
            }

            ctx.LineTo(new Point(r, h), true, true);
            // Clockwise from bottom to top with radius h/2 draws the left semicircular cap that
            // closes the shape.
            ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
        }

        g.Freeze();
        return g;
    }

    /// <summary>
    /// Frozen brushes are immutable, which lets these static instances be shared by every bar.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }
}
