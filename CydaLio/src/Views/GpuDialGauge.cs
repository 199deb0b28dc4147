/*
 * Draws a 260-degree dial with tick marks, a track, a glowing value arc, a needle and a hub. Value
 * is a dependency property that affects rendering, so every assignment redraws. SetTarget starts a
 * Rendering-driven loop in OnFrame that eases Value toward the target and unsubscribes when close.
 * Accent-coloured pens and brushes are cached; the AccentColor setter clears them, and
 * EnsureResources rebuilds them lazily inside OnRender.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views
{
    public sealed class GpuDialGauge : FrameworkElement
    {
        /// <summary>
        /// AffectsRender is what makes each animation step in OnFrame redraw the dial.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(GpuDialGauge),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Value {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private Color _accentColor = Color.FromRgb(56, 189, 248);
        
        public Color AccentColor
        {
            get => _accentColor;
            set
            {
                if (_accentColor == value) return;
                _accentColor = value;
                // Clearing all three caches makes EnsureResources rebuild every accent-coloured
                // resource on the next render.
                _pens = null; _needlePen = null; _capBrush = null;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Easing time constant in seconds; anything below 0.02 is treated as 0.02.
        /// </summary>
        public double Smoothing { get; set; } = 0.22;
        public double ArcThickness { get; set; } = 10;

        /// <summary>
        /// Degrees in screen coordinates with y pointing down, so angles grow clockwise. 140 is
        /// lower left, and 140+260 = 400 (40) is lower right, leaving a 100-degree gap at the
        /// bottom.
        /// </summary>
        private const double StartAngle = 140;
        private const double SweepTotal = 260;

        public GpuDialGauge()
        {
            Unloaded += (_, _) => StopAnimating();
        }

        /// <summary>
        /// The track width is fixed at 10, equal to the default ArcThickness.
        /// </summary>
        private static readonly Pen TrackPen = FreezePen(new Pen(FreezeBrush(Color.FromArgb(64, 71, 85, 105)), 10)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        private static readonly Pen TickMinorPen = FreezePen(new Pen(FreezeBrush(Color.FromArgb(85, 148, 163, 184)), 1.2));
        private static readonly Pen TickMajorPen = FreezePen(new Pen(FreezeBrush(Color.FromArgb(170, 203, 213, 225)), 1.8));
        private static readonly Brush HubInnerBrush = FreezeBrush(Color.FromRgb(15, 23, 42));
        
        private Pen[] _pens;
        private Pen _needlePen;
        private Brush _capBrush;
        
        private double _target;
        private bool _animating;
        private TimeSpan _lastFrame;

        /// <summary>
        /// While a loop is already running, only the target changes and the running OnFrame picks
        /// it up.
        /// </summary>
        public void SetTarget(double percent)
        {
            _target = Math.Clamp(double.IsNaN(percent) ? 0 : percent, 0, 100);
            if (!_animating && Math.Abs(_target - Value) > 0.08)
            {
                _animating = true;
                // A zero timestamp makes the first callback a baseline, so dt cannot span idle
                // time.
                _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnFrame;
            }
        }

        private void OnFrame(object sender, EventArgs e)
        {
            var frameTime = ((RenderingEventArgs)e).RenderingTime;
            // Repeated timestamps are also skipped, which keeps dt above zero.
            if (_lastFrame == TimeSpan.Zero || frameTime == _lastFrame) { _lastFrame = frameTime; return; }
            // Capping dt at 0.08 s limits the jump after a stalled frame.
            double dt = Math.Min((frameTime - _lastFrame).TotalSeconds, 0.08);
            _lastFrame = frameTime;
            double current = Value;
            // With Smoothing 0.22 and dt = 1/60 the factor is about 0.073, so going from 0 toward
            // 100 gives about 7.3.
            double next = current + (_target - current) * (1.0 - Math.Exp(-dt / Math.Max(Smoothing, 0.02)));
            // Within 0.08 of the target the value snaps and the loop stops, because the
            // exponential approach alone would never end.
            if (Math.Abs(_target - next) < 0.08) { Value = _target; StopAnimating(); return; }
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
            double s = Math.Min(ActualWidth, ActualHeight);
            if (s <= 24) return;
            EnsureResources();
            // The centre is shifted down 4 to balance the open gap at the bottom.
            var center = new Point(ActualWidth / 2, ActualHeight / 2 + 4);
            // For a 200x200 control with thickness 10, radius is 100-10-4 = 86 and tickR is 86+5+3
            // = 94.
            double radius = s / 2 - ArcThickness - 4;
            if (radius <= 8) return;
            double tickR = radius + ArcThickness / 2 + 3;

            // 21 ticks 13 degrees apart; i at 0, 5, 10, 15 and 20 (0, 25, 50, 75 and 100 percent)
            // are longer major ticks drawn inward from tickR.
            for (int i = 0; i <= 20; i++)
            {
                bool major = (i % 5 == 0);
                double ang = (StartAngle + SweepTotal * (i / 20.0)) * Math.PI / 180.0;
                double cos = Math.Cos(ang), sin = Math.Sin(ang);
                double r0 = major ? tickR - 6 : tickR - 3.5;
                dc.DrawLine(major ? TickMajorPen : TickMinorPen,
                    new Point(center.X + r0 * cos, center.Y + r0 * sin),
                    new Point(center.X + tickR * cos, center.Y + tickR * sin));
            }

            dc.DrawGeometry(null, TrackPen, BuildArc(center, radius, StartAngle, SweepTotal));

            double v = Math.Clamp(Value, 0, 100);
            double sweep = SweepTotal * (v / 100.0);
            // A sweep under 0.6 degrees, about 0.23 percent, draws no value arc.
            if (sweep >= 0.6)
            {
                var geo = BuildArc(center, radius, StartAngle, sweep);
                // Pens go widest and faintest first, so the solid stroke sits on top of its two
                // glow layers.
                foreach (var p in _pens) dc.DrawGeometry(null, p, geo);
            }

            // The needle points at the end of the value arc. Its tip is 5 inside the arc and its
            // tail extends 8 past the centre on the opposite side.
            double a = (StartAngle + sweep) * Math.PI / 180.0;
            double nl = radius - 5;
            var tip  = new Point(center.X + nl * Math.Cos(a), center.Y + nl * Math.Sin(a));
            var tail = new Point(center.X - 8 * Math.Cos(a), center.Y - 8 * Math.Sin(a));
            dc.DrawLine(_needlePen, tail, tip);
            dc.DrawEllipse(_capBrush, null, center, 5.5, 5.5);
            dc.DrawEllipse(HubInnerBrush, null, center, 2.5, 2.5);
        }

        private void EnsureResources()
        {
            // Pens are built only after a reset or before the first render, using the ArcThickness
            // current at that moment.
            if (_pens != null && _needlePen != null && _capBrush != null) return;
            var solid = FreezeBrush(_accentColor);
            // Two translucent copies of the accent colour, alpha 24 and 54, for the glow layers.
            var glowL = FreezeBrush(Color.FromArgb(24, _accentColor.R, _accentColor.G, _accentColor.B));
            var glowM = FreezeBrush(Color.FromArgb(54, _accentColor.R, _accentColor.G, _accentColor.B));
            _pens = new[]
            {
                FreezePen(new Pen(glowL, ArcThickness + 10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }),
                FreezePen(new Pen(glowM, ArcThickness + 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }),
                FreezePen(new Pen(solid, ArcThickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round })
            };
            _needlePen = FreezePen(new Pen(solid, 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Triangle });
            _capBrush = solid;
        }

        private static Geometry BuildArc(Point c, double r, double startDeg, double sweepDeg)
        {
            Point Pt(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
            // An arc whose start and end points coincide draws nothing, so the sweep is kept just
            // under a full turn.
            sweepDeg = Math.Min(sweepDeg, 359.9);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(Pt(startDeg), false, false);
                // The large-arc flag is required above 180 degrees, as for the 260-degree track.
                ctx.ArcTo(Pt(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180,
                    SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            return g;
        }

        private static SolidColorBrush FreezeBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static Pen FreezePen(Pen p) { if (p.CanFreeze) p.Freeze(); return p; }
    }
}
