/*
 * Keeps a rolling queue of samples for each series and redraws every series on each Push.
 * AddSeries returns the index that Push expects. OnRender maps each queue to points with the
 * newest sample at the right edge, then passes them to Smooth twice. The first pass gives an open
 * curve for the strokes, and the second gives a closed area down to the bottom for the gradient
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views.Dashboard;

/// <summary>Minimal chart: up to <see cref="Capacity"/> samples per series, spline stroke + gradient fill.</summary>
public sealed class SparkChart : FrameworkElement
{
    private sealed class Series
    {
        /// <summary>
        /// Samples are held oldest first, so dequeuing drops the oldest.
        /// </summary>
        public readonly Queue<double> Values = new();
        public required Color Color;
    }

    private readonly List<Series> _series = [];

    public int Capacity { get; set; } = 40;
    public double Max { get; set; } = 100;
    public SparkChart() { }
    public int AddSeries(Color color)
    {
        _series.Add(new Series { Color = color });
        return _series.Count - 1;
    }

    public void Push(int seriesIndex, double value)
    {
        var s = _series[seriesIndex];
        // NaN is stored as 0. Trimming runs on every push, so a lower Capacity drops the oldest
        // samples on the next call.
        s.Values.Enqueue(double.IsNaN(value) ? 0 : value);
        while (s.Values.Count > Capacity) s.Values.Dequeue();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var max = Max;
        // A Max of zero or less turns on autoscaling: the largest sample plus 20%, at least 1. A
        // peak of 50 scales to 60, and no samples scale to 1.
        if (max <= 0)
        {
            max = _series.SelectMany(s => s.Values).DefaultIfEmpty(1).Max();
            max = Math.Max(max * 1.2, 1);
        }

        foreach (var s in _series)
        {
            if (s.Values.Count < 2) continue;
            // Points are shifted right by the empty slots, so with Capacity 40 and 10 samples the
            // first lands at 30/39 of w and the newest at w. Values map from y=h-2 at 0 up to y=4
            // at max.
            var pts = s.Values.Select((v, i) => new Point(w * i / (Capacity - 1) + w * (Capacity - s.Values.Count) / (Capacity - 1), h - 2 - (h - 6) * Math.Clamp(v / max, 0, 1))).ToList();
            var geo = Smooth(pts, false, h);
            var area = Smooth(pts, true, h);
            // The 90° angle makes the gradient vertical, fading from 0x99 alpha at the top to
            // transparent.
            var fill = new LinearGradientBrush(Color.FromArgb(0x99, s.Color.R, s.Color.G, s.Color.B), Color.FromArgb(0, s.Color.R, s.Color.G, s.Color.B), 90);
            fill.Freeze();
            dc.DrawGeometry(fill, null, area);
            var glow = new Pen(new SolidColorBrush(Color.FromArgb(0x40, s.Color.R, s.Color.G, s.Color.B)), 6) { LineJoin = PenLineJoin.Round };
            glow.Freeze();
            dc.DrawGeometry(null, glow, geo);
            var pen = new Pen(new SolidColorBrush(s.Color), 2) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }

    private static Geometry Smooth(IReadOnlyList<Point> p, bool close, double bottom)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            if (close)
            {
                // The area starts below the first point and rises to it with an unstroked line, so
                // the figure closes along the bottom.
                ctx.BeginFigure(new Point(p[0].X, bottom), true, true);
                ctx.LineTo(p[0], false, false);
            }
            else ctx.BeginFigure(p[0], false, false);

            for (var i = 0; i < p.Count - 1; i++)
            {
                // Control points are offset by a sixth of the neighbouring point differences, a
                // Catmull-Rom curve in Bézier form. At the ends the missing neighbour is replaced
                // by the endpoint itself.
                var p0 = i > 0 ? p[i - 1] : p[i];
                var p1 = p[i];
                var p2 = p[i + 1];
                var p3 = i + 2 < p.Count ? p[i + 2] : p2;
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                ctx.BezierTo(c1, c2, p2, true, true);
            }

            if (close) ctx.LineTo(new Point(p[^1].X, bottom), false, false);
        }

        g.Freeze();
        return g;
    }
}
