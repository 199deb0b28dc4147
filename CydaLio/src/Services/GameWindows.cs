/*
 * Provides drawing helpers and a base game window that runs one update per WPF render pass. On
 * each CompositionTarget.Rendering event it checks the stop callback and the duration limit,
 * derives a clamped time step, and refreshes the fps figure. It then calls the subclass Step and
 * invalidates an inner surface whose OnRender calls Draw. The render hook is attached on Loaded
 * and removed on Closed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Services;

#region Vẽ

public static class GameDraw
{
    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared and rendered more cheaply.
    /// </summary>
    public static SolidColorBrush Br(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static Color A(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    public static void Text(DrawingContext dc, string s, double size, bool bold, Brush b, Rect r,
                            TextAlignment align, double ppd)
    {
        if (string.IsNullOrEmpty(s)) return;
        var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, b, ppd)
        { MaxTextWidth = Math.Max(1, r.Width), Trimming = TextTrimming.CharacterEllipsis, TextAlignment = align };
        // This centres the text vertically in r. For example, a 40-high rect with 20-high text is
        // drawn 10 below r.Y.
        dc.DrawText(ft, new Point(r.X, r.Y + (r.Height - ft.Height) / 2));
    }

    /// <summary>Cung arc, startDeg/sweepDeg theo độ (0 = phải, sweep dương).</summary>
    public static void Arc(DrawingContext dc, Pen pen, Point c, double r, double startDeg, double sweepDeg)
    {
        if (sweepDeg <= 0) return;
        // The sweep is capped below 360 because an arc whose end point equals its start point
        // draws nothing.
        if (sweepDeg >= 359.9) sweepDeg = 359.9;
        double a0 = startDeg * Math.PI / 180, a1 = (startDeg + sweepDeg) * Math.PI / 180;
        var p0 = new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0));
        var p1 = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
        var fig = new PathFigure { StartPoint = p0, IsClosed = false };
        // The large-arc flag is set past 180 degrees. With y pointing down, clockwise follows
        // increasing angles, so start 0 with sweep 90 runs from the right point to the bottom
        // point.
        fig.Segments.Add(new ArcSegment(p1, new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
        var g = new PathGeometry(); g.Figures.Add(fig);
        dc.DrawGeometry(null, pen, g);
    }
}

#endregion

#region Khung cửa sổ game

public abstract class GameWindowBase : Window
{
    protected bool auto;
    protected readonly long durationMs;
    private readonly Func<bool>? stopFn;
    private readonly Action<TimeSpan>? tickFn;
    /// <summary>
    /// total spans the whole window life and drives the duration and average fps. clock measures
    /// the gap between frames and is restarted every frame.
    /// </summary>
    protected readonly Stopwatch total = Stopwatch.StartNew();
    protected readonly Stopwatch clock = Stopwatch.StartNew();
    protected readonly Random rnd = new();
    protected bool ready;
    protected double fps;
    private double fpsAcc; private int fpsFrames; private long frames;
    private readonly GameSurface surface;

    protected GameWindowBase(bool autoPlay, long durationMs, Func<bool>? stop,
                             Action<TimeSpan>? tick, string title)
    {
        auto = autoPlay; this.durationMs = durationMs; stopFn = stop; tickFn = tick;
        Title = title;
        Background = GameDraw.Br(Color.FromRgb(15, 23, 42));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Focusable = true;
        surface = new GameSurface(this);
        Content = surface;
        // Restarting clock here keeps construction and layout time out of the first frame's dt.
        Loaded += (_, _) => { Activate(); clock.Restart(); CompositionTarget.Rendering += OnRendering; };
        // Detaching matters because the static Rendering event would otherwise keep calling into
        // the closed window.
        Closed += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>Mỗi khung: tính trạng thái mô phỏng.</summary>
    protected abstract void Step(float dt);

    /// <summary>Vẽ khung hiện tại vào dc.</summary>
    public abstract void Draw(DrawingContext dc);

    protected double W => surface.ActualWidth;
    protected double H => surface.ActualHeight;
    protected double Ppd => VisualTreeHelper.GetDpi(surface).PixelsPerDip;

    public double AvgFps => total.Elapsed.TotalSeconds > 0 ? frames / total.Elapsed.TotalSeconds : 0;

    /// <summary>Thời gian mô phỏng còn lại.</summary>
    protected string Remaining()
        => durationMs <= 0 ? "" : SimEngine.Fmt(TimeSpan.FromMilliseconds(Math.Max(0, durationMs - total.ElapsedMilliseconds)));

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!IsLoaded) return;
        // Either exit closes the window, which also ends the wait in GameRun.RunModal.
        if (stopFn != null && stopFn())
        {
            Close();
            return;
        }
        if (durationMs > 0 && total.ElapsedMilliseconds >= durationMs)
        {
            Close();
            return;
        }

        float dt = (float)clock.Elapsed.TotalSeconds;
        clock.Restart();
        // Long stalls are stepped as at most 50 ms. For example, a 200 ms hitch advances the
        // simulation by only 0.05 s.
        if (dt > 0.05f) dt = 0.05f;

        fpsAcc += dt; fpsFrames++; frames++;
        // fps is recomputed about every half second, so 30 frames in 0.5 s gives 60. The tick
        // callback reports time left at the same pace, but only when a duration is set.
        if (fpsAcc >= 0.5)
        {
            fps = fpsFrames / fpsAcc;
            fpsAcc = 0; fpsFrames = 0;
            if (tickFn != null && durationMs > 0)
                tickFn(TimeSpan.FromMilliseconds(durationMs - total.ElapsedMilliseconds));
        }

        Step(dt);
        // Invalidating the surface schedules its OnRender, which draws the state just stepped.
        surface.InvalidateVisual();
    }

    /// <summary>
    /// The surface's actual size supplies W and H, and its DPI supplies Ppd.
    /// </summary>
    private sealed class GameSurface : FrameworkElement
    {
        private readonly GameWindowBase owner;
        public GameSurface(GameWindowBase owner) => this.owner = owner;
        protected override void OnRender(DrawingContext dc) => owner.Draw(dc);
    }
}

#endregion
