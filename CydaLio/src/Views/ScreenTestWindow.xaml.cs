/*
 * Runs a full-screen display test in one of three modes chosen at construction: a stepped series
 * of solid colours and test patterns, a moving-box ghosting test driven by the render loop, or a
 * touch-coverage grid. Every mode puts its visuals into one content grid beneath a floating hint
 * panel (the OSD). The OSD appears on key presses or mouse movement and fades out on a timer, and
 * in non-touch modes the cursor is hidden when it fades. Once the native handle exists, the window
 * is moved onto the target display's rectangle, or maximized when no target size is known.
 * Stepping past the last pattern closes the window, ghosting unhooks its per-frame handler on
 * close, and touch mode swaps the OSD for a permanent toolbar that counts painted cells and the
 * peak number of simultaneous touches.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using CydaLio.Core;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfKey = System.Windows.Input.Key;

namespace CydaLio.Views;

/// <summary>Công cụ kiểm tra màn hình: mẫu màu, bóng mờ (response time), cảm ứng. Chạy fullscreen rồi tự đóng.</summary>
public sealed class ScreenTestWindow : Window
{
    /// <summary>
    /// Selects which test the constructor builds; it is fixed for the window's lifetime because
    /// key, mouse and OSD handling all branch on it.
    /// </summary>
    public enum Mode { Patterns, Ghosting, Touch }

    private readonly Mode _mode;
    /// <summary>
    /// Target rectangle and refresh rate; null or a non-positive width makes the window maximize
    /// instead, and Hz is only read for the ghosting title.
    /// </summary>
    private readonly DisplayInfo? _target;

    // Tất cả nội dung test (kể cả chế độ cảm ứng) nằm trong _content; OSD gợi ý nổi trên cùng.
    private readonly Grid _root = new();
    private readonly Grid _content = new();
    private readonly Border _osd;
    private readonly TextBlock _osdTitle;
    private readonly TextBlock _osdHint;
    private readonly TextBlock _osdKeys;
    /// <summary>
    /// Every ShowOsd call restarts this timer, so the hint fades 2.5 seconds after the last key
    /// press or mouse movement.
    /// </summary>
    private readonly DispatcherTimer _osdTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// NaN means no position has been seen yet, so the first mouse move always counts as real
    /// movement.
    /// </summary>
    private Point _lastMouse = new(double.NaN, double.NaN);

    // ---------------- Patterns ----------------
    private sealed record Pattern(string Name, string Hint, Func<UIElement> Build);
    /// <summary>
    /// Each entry's Build delegate creates a fresh element every time that pattern is shown.
    /// </summary>
    private readonly List<Pattern> _patterns;
    /// <summary>
    /// Index of the pattern on screen; Step keeps it between 0 and Count - 1.
    /// </summary>
    private int _index;

    // ---------------- Ghosting ----------------
    private static readonly double[] Speeds = [480, 960, 1440, 1920]; // px/giây
    /// <summary>
    /// Index into Speeds, starting at 960 px/s; ChangeSpeed clamps it to the array bounds.
    /// </summary>
    private int _speedIndex = 1;
    private Canvas? _ghostCanvas;
    /// <summary>
    /// Each box with its vertical offset; rebuilt on every host resize, while all boxes share one
    /// horizontal position.
    /// </summary>
    private readonly List<(FrameworkElement Box, double Top)> _ghostBoxes = [];
    /// <summary>
    /// RenderingTime of the last processed frame; zero means none yet, which gives the first frame
    /// a delta of 0.
    /// </summary>
    private TimeSpan _lastFrame;
    /// <summary>
    /// Horizontal travel in pixels, wrapped at canvas width plus 120 so the boxes leave on the
    /// right and come back in from off-screen left.
    /// </summary>
    private double _pos;
    private int _frames;
    private DateTime _fpsStart = DateTime.Now;
    /// <summary>
    /// Last measured frame rate; it stays 0 until a full second has been counted, and while it is 0
    /// the title omits the fps text.
    /// </summary>
    private double _fps;

    // ---------------- Touch ----------------
    private static readonly Brush CellEmpty = Frozen(Color.FromRgb(20, 22, 26));
    private static readonly Brush CellLine = Frozen(Color.FromRgb(42, 46, 54));
    private static readonly Brush CellDone = Frozen(Color.FromRgb(22, 163, 74));
    /// <summary>
    /// Cells are stored row by row, so a cell's index is row * _cols + column.
    /// </summary>
    private UniformGrid? _cells;
    /// <summary>
    /// _cols stays 0 until the first layout, and MarkAt ignores input while it is 0; _filled counts
    /// cells painted CellDone.
    /// </summary>
    private int _cols, _rows, _filled;
    /// <summary>
    /// One indicator ellipse per active touch device id; entries are removed on touch up or lost
    /// capture.
    /// </summary>
    private readonly Dictionary<int, Ellipse> _touchDots = [];
    private int _maxTouches;
    private Canvas? _dotLayer;
    private TextBlock? _touchStatus;

    /// <summary>
    /// Builds the OSD and root layout and wires the shared key, mouse and close handlers, then
    /// builds only the content of the selected mode.
    /// </summary>
    public ScreenTestWindow(Mode mode, DisplayInfo? target)
    {
        _mode = mode;
        _target = target;
        Title = "CydaLio - Kiểm tra màn hình";
        // Không dùng AllowsTransparency + WindowStyle=None (dễ lỗi/crash rendering ở một số máy);
        // nền đen tự nó đủ để che desktop vì cửa sổ thực tế chỉ phủ chính xác vùng màn hình đích.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;

        // Hiển thị mẫu ở chế độ rõ nét.
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Display formatting snaps glyphs to whole pixels, so the small-text pattern shows the
        // panel's real sharpness.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _osdTitle = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
        _osdHint = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(229, 231, 235)), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        _osdKeys = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)), Margin = new Thickness(0, 8, 0, 0) };
        _osd = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 28, 0, 0),
            Padding = new Thickness(20, 12, 20, 12),
            CornerRadius = new CornerRadius(12),
            MaxWidth = 720,
            Background = new SolidColorBrush(Color.FromArgb(224, 31, 34, 40)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = new StackPanel { Children = { _osdTitle, _osdHint, _osdKeys } },
        };
        // The OSD is added after the content so it draws on top of the test visuals.
        _root.Children.Add(_content);
        _root.Children.Add(_osd);
        Content = _root;

        // Built in every mode, but only the Patterns mode reads the list.
        _patterns = BuildPatterns();

        _osdTimer.Tick += (_, _) => HideOsd();
        PreviewKeyDown += OnKey;
        MouseMove += OnMouseMove;
        // CompositionTarget.Rendering is a static event, so the ghosting handler has to be removed
        // or it keeps firing after close; removing a handler that was never added has no effect.
        Closed += (_, _) =>
        {
            _osdTimer.Stop();
            CompositionTarget.Rendering -= OnGhostFrame;
        };

        switch (mode)
        {
            case Mode.Patterns:
                // Left click advances and right click steps back; these handlers are attached only
                // in Patterns mode.
                MouseLeftButtonUp += (_, _) => Step(1);
                MouseRightButtonUp += (_, _) => Step(-1);
                ShowPattern(0);
                break;
            case Mode.Ghosting:
                BuildGhosting();
                break;
            case Mode.Touch:
                BuildTouch();
                break;
        }
    }

    // ==================================================================
    // Cửa sổ / OSD
    // ==================================================================

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Runs once the native window handle exists, which SetWindowPos needs.
        base.OnSourceInitialized(e);
        if (_target is null || _target.Width <= 0)
        {
            // Without target bounds, the window simply maximizes on whichever monitor it opened
            // on.
            WindowState = WindowState.Maximized;
            return;
        }

        // Ép thẳng vào đúng rect màn hình đích (dùng tọa độ physical) để tránh sai tỉ lệ DPI.
        var hwnd = new WindowInteropHelper(this).Handle;
        // HWND_TOPMOST keeps the window above others, and SWP_SHOWWINDOW also makes it visible
        // while moving and sizing it.
        SetWindowPos(hwnd, HWND_TOPMOST, _target.X, _target.Y, _target.Width, _target.Height, SWP_SHOWWINDOW);
        // Một số máy reset vị trí cửa sổ sau khi Show (DPI scaling). Áp dụng lại sau khi UI đã sẵn sàng.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            SetWindowPos(hwnd, HWND_TOPMOST, _target.X, _target.Y, _target.Width, _target.Height, SWP_SHOWWINDOW));
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_SHOWWINDOW = 0x0040;

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // WindowStyle=None đôi lúc không tự nhận phím, ép focus để bắt được Esc và các nút.
        Activate();
        Focus();
    }

    private void OnKey(object sender, KeyEventArgs keyEvent)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; unwrapping
        // it lets the switch match the actual key.
        var key = keyEvent.Key == WpfKey.System ? keyEvent.SystemKey : keyEvent.Key;
        switch (key)
        {
            case WpfKey.Escape: Close(); break;
            // The when guard covers the whole or-pattern, so in other modes these keys fall
            // through to default and only show the OSD.
            case WpfKey.Right or WpfKey.Space or WpfKey.PageDown or WpfKey.Enter when _mode == Mode.Patterns:
                Step(1); break;
            case WpfKey.Left or WpfKey.Back or WpfKey.PageUp when _mode == Mode.Patterns:
                Step(-1); break;
            case WpfKey.Up when _mode == Mode.Ghosting: ChangeSpeed(1); break;
            case WpfKey.Down when _mode == Mode.Ghosting: ChangeSpeed(-1); break;
            default: ShowOsd(); break; // phím lạ = hiện bảng gợi ý
        }
        // Every key is marked handled, including those that only show the OSD, which stops further
        // routing of the key event.
        keyEvent.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(this);
        // Movement under 3 units is ignored; for example, going from (100,100) to (101,102) is
        // about 2.24 and does not count.
        if (!double.IsNaN(_lastMouse.X) && (pos - _lastMouse).Length < 3) return; // bỏ qua rung cảm biến nhỏ
        _lastMouse = pos;
        // Touch mode has no OSD on screen, so there movement only updates _lastMouse.
        if (_mode != Mode.Touch) ShowOsd();
    }

    private void ShowOsd()
    {
        // Passing null removes the running fade animation; otherwise the animated value would
        // override the Opacity set next.
        _osd.BeginAnimation(OpacityProperty, null);
        _osd.Opacity = 1;
        // Restores the default cursor that HideOsd may have hidden.
        Cursor = null;
        // Stopping before starting restarts the full 2.5-second countdown instead of continuing
        // the old one.
        _osdTimer.Stop();
        _osdTimer.Start();
    }

    private void HideOsd()
    {
        _osdTimer.Stop();
        // Fades to 0 over 400 ms, and the animation holds that value until ShowOsd clears it.
        _osd.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(400)));
        // Touch mode keeps the cursor visible so the mouse can still be used to paint cells.
        if (_mode != Mode.Touch) Cursor = Cursors.None;
    }

    private void SetOsd(string title, string hint, string keys)
    {
        _osdTitle.Text = title;
        _osdHint.Text = hint;
        // An empty hint collapses its line so no blank gap is left in the panel.
        _osdHint.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _osdKeys.Text = keys;
        ShowOsd();
    }

    // ==================================================================
    // Patterns
    // ==================================================================

    private List<Pattern> BuildPatterns() =>
    [
        new("Trắng", "Tìm chấm đen hoặc chấm màu (điểm chết), vệt ố vàng, vùng tối hơn xung quanh.", () => Solid(255, 255, 255)),
        new("Đen", "Tìm chấm sáng (điểm kẹt). Tắt đèn phòng để soi hở sáng ở viền và góc màn.", () => Solid(0, 0, 0)),
        new("Đỏ", "Tìm chấm không lên màu đỏ hoặc chấm sáng màu khác.", () => Solid(255, 0, 0)),
        new("Xanh lá", "Tìm chấm không lên màu xanh lá hoặc chấm sáng màu khác.", () => Solid(0, 255, 0)),
        new("Xanh dương", "Tìm chấm không lên màu xanh dương hoặc chấm sáng màu khác.", () => Solid(0, 0, 255)),
        new("Xám", "Màu phải đều khắp màn. Để ý vùng loang, ố, vệt ngang/dọc.", () => Solid(128, 128, 128)),
        new("Xám tối", "Soi mây sáng (vùng sáng loang lổ) và hở sáng ở viền, nên tắt đèn phòng.", () => Solid(24, 24, 24)),
        new("Dải màu chuyển", "Các dải phải chuyển mượt, không bị sọc bậc thang hoặc ngả màu lạ.", BuildGradients),
        new("Lưới", "Đường kẻ phải thẳng, đều; hình tròn phải tròn (màn không bị méo, không có sọc).", () => new GridPattern()),
        new("Chữ nhỏ", "Chữ phải nét, không nhòe hay có bóng mờ cạnh chữ.", BuildText),
        new("Viền màn hình", "Phải thấy đủ 4 cạnh viền đỏ và 4 góc (hình không bị cắt, không lệch).", () => new BorderPattern()),
    ];

    /// <summary>
    /// Moving forward past the last pattern closes the window, and moving back from the first one
    /// stays on it. Example with 11 patterns: at index 10, Step(1) gives 11 and closes; at index 0,
    /// Step(-1) gives -1, which is clamped to 0 and reshown.
    /// </summary>
    private void Step(int dir)
    {
        var next = _index + dir;
        if (next >= _patterns.Count) { Close(); return; }
        if (next < 0) next = 0;
        ShowPattern(next);
    }

    private void ShowPattern(int i)
    {
        _index = i;
        var p = _patterns[i];
        // Clearing first keeps exactly one pattern element in the content grid.
        _content.Children.Clear();
        _content.Children.Add(p.Build());
        // The extra note appears only on the last pattern, because stepping forward from there
        // closes the window.
        var last = i == _patterns.Count - 1 ? "  ·  bài cuối, bấm → để kết thúc" : "";
        SetOsd($"{i + 1}/{_patterns.Count}  ·  {p.Name}", p.Hint, $"← → hoặc click để chuyển bài  ·  Esc thoát{last}");
    }

    /// <summary>
    /// A childless Border stretches over the whole content grid, giving a full-screen flat colour.
    /// </summary>
    private static UIElement Solid(byte r, byte g, byte b) =>
        new Border { Background = new SolidColorBrush(Color.FromRgb(r, g, b)) };

    private static UIElement BuildGradients()
    {
        // Four equal full-width bands stacked top to bottom.
        var grid = new UniformGrid { Rows = 4, Columns = 1 };
        foreach (var c in new[] { Colors.White, Color.FromRgb(255, 0, 0), Color.FromRgb(0, 255, 0), Color.FromRgb(0, 0, 255) })
            grid.Children.Add(new Border { Background = new LinearGradientBrush(Colors.Black, c, 0) });
        return grid;
    }

    private static UIElement BuildText()
    {
        // Builds one block of sample lines at eight font sizes, using the given background and
        // text colours.
        StackPanel Half(Brush bg, Brush fg)
        {
            var sp = new StackPanel { Background = bg, Margin = new Thickness(0) };
            foreach (var size in new double[] { 8, 9, 10, 11, 12, 14, 16, 20 })
                sp.Children.Add(new TextBlock
                {
                    Text = $"{size:0}px  Thằng bé Quý ghé nhà Dũng xem phim, ăn kẹo ngọt. ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz 0123456789",
                    FontSize = size,
                    Foreground = fg,
                    Margin = new Thickness(40, 6, 40, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            return sp;
        }
        // Two equal rows: dark text on white above, light text on black below.
        var g = new UniformGrid { Rows = 2, Columns = 1 };
        var white = Half(Brushes.White, Brushes.Black);
        white.Margin = new Thickness(0);
        g.Children.Add(new Border { Background = Brushes.White, Child = white, Padding = new Thickness(0, 110, 0, 0) });
        g.Children.Add(new Border { Background = Brushes.Black, Child = Half(Brushes.Black, Brushes.White), Padding = new Thickness(0, 20, 0, 0) });
        return g;
    }

    /// <summary>Lưới ô 50px + đường chéo + vòng tròn để soi méo hình.</summary>
    private sealed class GridPattern : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Black backdrop over the whole element before the lines are drawn.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
            var line = new Pen(new SolidColorBrush(Color.FromRgb(176, 176, 176)), 1);
            line.Freeze();
            var hot = new Pen(Brushes.White, 1);
            hot.Freeze();
            var guidelines = new GuidelineSet();
            // The 1-px lines sit on half-pixel positions (0.5, 50.5, 100.5, ...) and the guideline
            // set snaps them to device pixels, so each line covers one crisp pixel instead of
            // blurring across two.
            for (var x = 0.5; x < w; x += 50) guidelines.GuidelinesX.Add(x);
            for (var y = 0.5; y < h; y += 50) guidelines.GuidelinesY.Add(y);
            dc.PushGuidelineSet(guidelines);
            for (var x = 0.5; x < w; x += 50) dc.DrawLine(line, new Point(x, 0), new Point(x, h));
            for (var y = 0.5; y < h; y += 50) dc.DrawLine(line, new Point(0, y), new Point(w, y));
            dc.Pop();
            // The diagonals are drawn after Pop, so they are not snapped to the guidelines.
            dc.DrawLine(hot, new Point(0, 0), new Point(w, h));
            dc.DrawLine(hot, new Point(w, 0), new Point(0, h));
            // The outer circle's radius is 42% of the shorter side; at 1920×1080 that gives about
            // 453.6, with an inner circle of about 226.8.
            var r = Math.Min(w, h) * 0.42;
            dc.DrawEllipse(null, new Pen(Brushes.White, 2), new Point(w / 2, h / 2), r, r);
            dc.DrawEllipse(null, hot, new Point(w / 2, h / 2), r / 2, r / 2);
        }
    }

    /// <summary>Khung viền đo biên: đỏ sát 4 mép để thấy cắt hình/lệch tâm, kèm kích thước px ở giữa.</summary>
    private sealed class BorderPattern : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
            var red = new Pen(Brushes.Red, 2);
            red.Freeze();
            // The rectangle is inset by 1 because the 2-px pen is centred on its path, so the
            // stroke covers the outermost 2 pixels on each side.
            dc.DrawRectangle(null, red, new Rect(1, 1, w - 2, h - 2));
            var corner = new Pen(Brushes.White, 4);
            // Each tuple is a corner plus the direction pointing into the screen; together they
            // draw an L of two 58-unit strokes, each starting 2 units in from the edges.
            foreach (var c in new[] { (0.0, 0.0, 1, 1), (w, 0.0, -1, 1), (0.0, h, 1, -1), (w, h, -1, -1) })
            {
                var (cx, cy, dx, dy) = c;
                dc.DrawLine(corner, new Point(cx + dx * 2, cy + dy * 2), new Point(cx + dx * 60, cy + dy * 2));
                dc.DrawLine(corner, new Point(cx + dx * 2, cy + dy * 2), new Point(cx + dx * 2, cy + dy * 60));
            }
            // ActualWidth and ActualHeight are in device-independent units, so these numbers match
            // physical pixels only at 96 DPI.
            var size = new FormattedText($"{w:0} × {h:0}", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 28, Brushes.White, 1);
            dc.DrawText(size, new Point((w - size.Width) / 2, (h - size.Height) / 2));
        }
    }

    // ==================================================================
    // Ghosting
    // ==================================================================

    private void BuildGhosting()
    {
        // Three equal coloured lanes sit behind a canvas that carries the moving boxes;
        // ClipToBounds hides any box while it is outside the canvas.
        var lanes = new UniformGrid { Rows = 3, Columns = 1 };
        _ghostCanvas = new Canvas { ClipToBounds = true };
        var host = new Grid();
        host.Children.Add(lanes);
        host.Children.Add(_ghostCanvas);
        _content.Children.Add(host);

        (Color Lane, Color Box)[] lanePairs =
        [
            (Color.FromRgb(0, 0, 0), Colors.White),    // trắng chạy trên nền đen: vệt xám mờ phía sau => phản hồi chậm
            (Colors.White, Colors.Black),              // đen chạy trên nền trắng: test ngược lại
            (Color.FromRgb(128, 128, 128), Color.FromRgb(0, 120, 212)), // xanh chạy trên nền xám
        ];
        // Only the lane colours are used here; the box colours are read later when the boxes are
        // built.
        foreach (var (lane, _) in lanePairs)
            lanes.Children.Add(new Border { Background = new SolidColorBrush(lane) });

        // The boxes are created on resize because their size depends on lane height, so nothing
        // moves until the first layout pass.
        host.SizeChanged += (_, _) =>
        {
            _ghostCanvas.Children.Clear();
            _ghostBoxes.Clear();
            var h = host.ActualHeight / 3;
            // A box side is half the lane height, capped at 120. For example, a 1080-tall window
            // gives 360-high lanes and 120 boxes; a 180-tall one gives 60-high lanes and 30 boxes.
            var size = Math.Min(120, h * 0.5);
            for (var i = 0; i < 3; i++)
            {
                var box = new Rectangle { Width = size, Height = size, Fill = new SolidColorBrush(lanePairs[i].Box) };
                // Centres each box vertically within its own lane.
                var top = h * i + (h - size) / 2;
                Canvas.SetTop(box, top);
                _ghostCanvas.Children.Add(box);
                _ghostBoxes.Add((box, top));
            }
        };

        // Fires once per composition frame until the Closed handler removes it.
        CompositionTarget.Rendering += OnGhostFrame;
        UpdateGhostOsd();
    }

    private void OnGhostFrame(object? sender, EventArgs e)
    {
        // Rendering can fire more than once with the same RenderingTime; skipping repeats prevents
        // the boxes from advancing twice in one frame.
        if (_ghostCanvas is null || e is not RenderingEventArgs args || args.RenderingTime == _lastFrame) return;
        var dt = _lastFrame == TimeSpan.Zero ? 0 : (args.RenderingTime - _lastFrame).TotalSeconds;
        _lastFrame = args.RenderingTime;
        var width = _ghostCanvas.ActualWidth;
        // The canvas width is 0 before layout, and the modulo below needs a real width.
        if (width <= 0) return;

        // The delta is capped at 0.1 s so a stall does not make the boxes jump. At 960 px/s and 60
        // fps, dt is about 0.0167, or about 16 px per frame; on a 1920-wide canvas the position
        // wraps at 2040.
        _pos = (_pos + Speeds[_speedIndex] * Math.Min(dt, 0.1)) % (width + 120);
        foreach (var (box, _) in _ghostBoxes)
            Canvas.SetLeft(box, _pos - 120);

        // Đếm khung hình thực tế để người dùng biết tốc độ quét tương ứng bao nhiêu Hz.
        _frames++;
        var now = DateTime.Now;
        // The rate is measured over at least one second of frames.
        if ((now - _fpsStart).TotalSeconds >= 1)
        {
            _fps = _frames / (now - _fpsStart).TotalSeconds;
            _frames = 0;
            _fpsStart = now;
            // The title is refreshed only while the OSD is mostly visible, and keepTimer stops
            // these per-second updates from keeping it on screen.
            if (_osd.Opacity > 0.5) UpdateGhostOsd(keepTimer: true);
        }
    }

    private void ChangeSpeed(int dir)
    {
        // Clamped, so pressing Up at the fastest speed or Down at the slowest does nothing.
        _speedIndex = Math.Clamp(_speedIndex + dir, 0, Speeds.Length - 1);
        UpdateGhostOsd();
    }

    private void UpdateGhostOsd(bool keepTimer = false)
    {
        var fpsInfo = _fps > 0 ? $"  ·  khoảng {_fps:0} khung hình/giây" : "";
        var monitorInfo = _target is { Hz: > 0 } ? $" (màn {_target.Hz} Hz)" : "";
        var title = $"Bóng mờ  ·  tốc độ {Speeds[_speedIndex]:0} px/giây{fpsInfo}{monitorInfo}";
        if (keepTimer)
            _osdTitle.Text = title; // chỉ cập nhật số khung hình, không reset thời gian hiển thị của OSD
        else
            SetOsd(title,
                "Nhìn theo ô vuông: phía sau có vệt mờ kéo dài hoặc viền màu lạ là màn bị bóng mờ (phản hồi chậm). " +
                "Hơi mờ nhẹ là bình thường.",
                "↑ ↓ đổi tốc độ  ·  Esc thoát");
    }

    // ==================================================================
    // Touch (kiểm tra cảm ứng qua lưới tô màu)
    // ==================================================================

    private void BuildTouch()
    {
        // The cells take input, and the dot layer above them has hit testing off so touches pass
        // through to the cells.
        var host = new Grid { Background = Brushes.Black };
        _cells = new UniformGrid();
        _dotLayer = new Canvas { IsHitTestVisible = false };
        host.Children.Add(_cells);
        host.Children.Add(_dotLayer);
        _content.Children.Add(host);

        _touchStatus = new TextBlock
        {
            FontSize = 15,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        var resetBtn = MakeTouchButton("Làm lại", (_, _) => ResetTouch());
        var doneBtn = MakeTouchButton("Xong", (_, _) => Close());
        // Thanh công cụ luôn hiển thị ở mép trên để dùng được khi đã tô kín màn hình.
        var panel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 24, 0, 0),
            Padding = new Thickness(18, 10, 10, 10),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(224, 31, 34, 40)),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _touchStatus, resetBtn, doneBtn },
            },
        };
        // The toolbar takes the OSD's place in the root grid.
        _root.Children.Remove(_osd); // chế độ cảm ứng không dùng OSD
        _root.Children.Add(panel);

        // Every resize rebuilds the grid, which also throws away any painted progress.
        host.SizeChanged += (_, _) => BuildCells(host.ActualWidth, host.ActualHeight);
        // Touch down captures the device, so move and up events keep reaching the grid even if the
        // finger leaves it.
        _cells.TouchDown += (_, e) => OnTouch(e, down: true);
        _cells.TouchMove += (_, e) => OnTouch(e, down: false);
        _cells.TouchUp += (_, e) => EndTouch(e);
        // Lost capture is handled like touch up, so no indicator dot is left behind.
        _cells.LostTouchCapture += (_, e) => EndTouch(e);
        // Test bằng chuột (nếu máy không có touchscreen): kéo để tô.
        _cells.MouseMove += (_, e) =>
        {
            // StylusDevice is non-null for mouse events promoted from touch or stylus; checking
            // for null keeps a touch from also painting through the mouse path.
            if (e.LeftButton == MouseButtonState.Pressed && e.StylusDevice is null)
                MarkAt(e.GetPosition(_cells));
        };
        _cells.MouseLeftButtonDown += (_, e) =>
        {
            if (e.StylusDevice is null) MarkAt(e.GetPosition(_cells));
        };
    }

    private static Button MakeTouchButton(string text, RoutedEventHandler click)
    {
        // Focusable is false, so clicking a button does not move keyboard focus onto it.
        var btn = new Button
        {
            Content = text,
            FontSize = 15,
            MinWidth = 90,
            Height = 40,
            Margin = new Thickness(14, 0, 0, 0),
            Padding = new Thickness(16, 0, 16, 0),
            Focusable = false,
        };
        btn.Click += click;
        return btn;
    }

    private void BuildCells(double w, double h)
    {
        if (_cells is null || w <= 0 || h <= 0) return;
        // Columns are about width / 90 with at least 8, and rows are chosen to keep cells roughly
        // square with at least 5. At 1920×1080: cols = round(21.33) = 21, cell width is about
        // 91.43, rows = round(11.81) = 12, giving 252 cells.
        _cols = Math.Max(8, (int)Math.Round(w / 90)); // ô khoảng 90px
        _rows = Math.Max(5, (int)Math.Round(h / (w / _cols)));
        _cells.Columns = _cols;
        _cells.Rows = _rows;
        _cells.Children.Clear();
        for (var i = 0; i < _cols * _rows; i++)
            _cells.Children.Add(new Border { Background = CellEmpty, BorderBrush = CellLine, BorderThickness = new Thickness(0.5) });
        // The count restarts at zero because every cell is new.
        _filled = 0;
        UpdateTouchStatus();
    }

    private void OnTouch(TouchEventArgs e, bool down)
    {
        if (_cells is null || _dotLayer is null) return;
        if (down) _cells.CaptureTouch(e.TouchDevice);
        var p = e.GetTouchPoint(_cells).Position;
        MarkAt(p);

        // A dot is created the first time a device id appears, and each new dot can raise the peak
        // count of simultaneous touches.
        if (!_touchDots.TryGetValue(e.TouchDevice.Id, out var dot))
        {
            dot = new Ellipse
            {
                Width = 56, Height = 56, StrokeThickness = 3,
                Stroke = new SolidColorBrush(Color.FromRgb(76, 194, 255)),
                Fill = new SolidColorBrush(Color.FromArgb(64, 76, 194, 255)),
            };
            _dotLayer.Children.Add(dot);
            _touchDots[e.TouchDevice.Id] = dot;
            if (_touchDots.Count > _maxTouches)
            {
                _maxTouches = _touchDots.Count;
                UpdateTouchStatus();
            }
        }
        // Offsetting by half the 56-unit size centres the dot on the touch point.
        Canvas.SetLeft(dot, p.X - 28);
        Canvas.SetTop(dot, p.Y - 28);
        e.Handled = true;
    }

    private void EndTouch(TouchEventArgs e)
    {
        if (_touchDots.Remove(e.TouchDevice.Id, out var dot))
            _dotLayer?.Children.Remove(dot);
        // Releasing capture matches the CaptureTouch made on touch down.
        _cells?.ReleaseTouchCapture(e.TouchDevice);
        e.Handled = true;
    }

    private void MarkAt(Point p)
    {
        if (_cells is null || _cols == 0) return;
        // A point maps to a column by dividing by the cell width; with 21 columns across 1920,
        // cells are about 91.43 wide, so x = 1000 falls in column 10.
        var x = (int)(p.X / (_cells.ActualWidth / _cols));
        var y = (int)(p.Y / (_cells.ActualHeight / _rows));
        // Points outside the grid, which can arrive while touch is captured, are ignored.
        if (x < 0 || y < 0 || x >= _cols || y >= _rows) return;
        // Comparing by reference counts each cell only once, so stroking over an already painted
        // cell does not increase _filled.
        if (_cells.Children[y * _cols + x] is Border b && !ReferenceEquals(b.Background, CellDone))
        {
            b.Background = CellDone;
            _filled++;
            UpdateTouchStatus();
        }
    }

    private void ResetTouch()
    {
        if (_cells is null) return;
        // Every child is a Border created by BuildCells, so the cast in foreach holds.
        foreach (Border b in _cells.Children)
            b.Background = CellEmpty;
        _filled = 0;
        // The peak resets to the number of fingers currently down rather than to zero.
        _maxTouches = _touchDots.Count;
        UpdateTouchStatus();
    }

    private void UpdateTouchStatus()
    {
        if (_touchStatus is null) return;
        // total is 0 before the first layout, which keeps the completed branch from matching then.
        var total = _cols * _rows;
        var maxInfo = _maxTouches > 0 ? $"  ·  chạm cùng lúc tối đa {_maxTouches} ngón" : "  ·  đặt nhiều ngón cùng lúc để đếm điểm chạm";
        // Once every cell is painted, the status switches to the completed message in green.
        if (total > 0 && _filled >= total)
        {
            _touchStatus.Text = $"Đã tô kín {total}/{total} ô: cảm ứng nhận đủ toàn màn{maxInfo}";
            _touchStatus.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));
        }
        else
        {
            _touchStatus.Text = $"Dùng ngón tay tô kín các ô  ·  đã tô {_filled}/{total}{maxInfo}";
            _touchStatus.Foreground = Brushes.White;
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed, so one instance can be shared by many cells and kept in
    /// static fields.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
