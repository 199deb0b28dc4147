/*
 * A WPF touchpad test with two modes. When PtpRaw reports a device and raw-input registration
 * succeeds on load, WM_INPUT reports feed finger positions into a live map and a coverage grid.
 * Otherwise the mouse events draw strokes. Both modes share a row of tiles indexed by the T_
 * constants: Hit counts a tile, and once every count is non-zero it posts a single completion
 * message box. A window hook turns wheel messages into scroll and zoom hits. A 33 ms timer expires
 * lifted fingers, scores the multi-finger and coverage tiles and repaints. ChooseTiles must run
 * before Start, because Reset walks the arrays ChooseTiles builds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Kiểm tra touchpad: đếm được các cử chỉ (chạm trái / phải / nhấp đúp,
/// cuộn lên / xuống, cuộn sang, phóng to thu nhỏ) là bật, xong thì pop-up;
/// trong ô vẽ rê tay thử chuột chạy theo.
/// </summary>
public class TouchpadView : UserControl
{
    /// <summary>
    /// Indices into names, tiles, tileTexts and counts. Index 8 is "sweep the whole pad" in PTP
    /// mode and "drag" in drawing mode. Drawing mode has only nine names, so Hit ignores T_F2..T_F4
    /// there.
    /// </summary>
    private const int T_LEFT = 0, T_RIGHT = 1, T_DOUBLE = 2, T_UP = 3, T_DOWN = 4,
                      T_HL = 5, T_HR = 6, T_ZOOM = 7, T_X8 = 8;

    private static readonly Color Muted = Color.FromRgb(100, 116, 139);
    private static readonly Color Good = Color.FromRgb(22, 163, 74);
    private static readonly Color PadBg = Color.FromRgb(24, 28, 36);

    // Mỗi ngón đặt lên một màu, khỏi lẫn khi có nhiều ngón.
    private static readonly Color[] fingerColors =
    {
        Color.FromRgb(255, 200, 60), Color.FromRgb(80, 180, 255), Color.FromRgb(255, 110, 110),
        Color.FromRgb(170, 120, 255), Color.FromRgb(120, 230, 160)
    };
    /// <summary>
    /// Last reported position of one contact and when it was seen; OnTick drops entries older than
    /// 120 ms.
    /// </summary>
    private class Live { public double X, Y; public DateTime T; }

    // Ô đặt 2 / 3 / 4 ngón (chỉ có ở chế độ PTP).
    private const int T_F2 = 9, T_F3 = 10, T_F4 = 11;

    /// <summary>
    /// Starts from PtpRaw.Present() and is cleared on load if registration fails; it picks the
    /// painter, the tile set and whether WM_INPUT is read.
    /// </summary>
    private bool ptp;
    /// <summary>
    /// Gates Hit, Hook and OnTick; set by Start, cleared by Stop.
    /// </summary>
    private bool active;
    /// <summary>
    /// Keeps the completion box to one showing per Reset.
    /// </summary>
    private bool doneShown;
    private string[] names = [];
    private Border[] tiles = [];
    private TextBlock[] tileTexts = [];
    private int[] counts = [];
    private readonly TextBlock hint;
    private readonly WrapPanel tilePanel;
    private readonly TextBlock info;
    private readonly PadCanvas pad;
    private readonly DispatcherTimer tick;
    private HwndSource? src;

    // --- chế độ PTP: vị trí ngón + lưới phủ ---
    private readonly Dictionary<uint, Live> live = [];
    private bool[,]? cells;            // [x, y], ô đã từng có ngón chạm
    private PtpRaw.Dev? dev;
    /// <summary>
    /// maxFingers is the highest finger count seen, presses counts button up-to-down edges, and
    /// frameCount holds the last non-zero contact count the device reported.
    /// </summary>
    private int maxFingers, presses, frameCount;
    /// <summary>
    /// Previous button state, so a held button counts as one press, not one per report.
    /// </summary>
    private bool btnDown;
    /// <summary>
    /// GX stays 20; SetupGrid recomputes GY from the pad's aspect ratio.
    /// </summary>
    private int GX = 20, GY = 12;      // số ô lưới, giữ tỉ lệ mặt pad

    // --- chế độ vẽ (touchpad cũ): nét vẽ ---
    private readonly List<Stroke> strokes = [];
    /// <summary>
    /// True until the first DrawMove, while the placeholder text is shown.
    /// </summary>
    private bool blank = true;
    /// <summary>
    /// Frozen pens keyed by colour and width. Hues step by 2 degrees, so there are at most 180
    /// rainbow colours plus the drag colour, and the cache stays bounded.
    /// </summary>
    private readonly Dictionary<string, Pen> penCache = [];
    private Point last;
    private bool hasLast;
    private bool drawing;
    /// <summary>
    /// Manhattan distance moved while the left button is held; over 60 on release counts as a drag.
    /// </summary>
    private double dragDist;
    /// <summary>
    /// Advances 2 degrees per hover move, cycling the rainbow colour of thin strokes.
    /// </summary>
    private int hue;

    private class Stroke { public Point A, B; public Color C; public double W; }

    /// <summary>Ô vẽ tự vẽ bằng OnRender.</summary>
    private class PadCanvas : FrameworkElement
    {
        /// <summary>
        /// Called on every render with the element's actual size, so the mode check happens at
        /// paint time.
        /// </summary>
        public Action<DrawingContext, double, double>? Painter;
        protected override void OnRender(DrawingContext dc)
        {
            if (Painter is not null) Painter(dc, ActualWidth, ActualHeight);
        }
    }

    public TouchpadView()
    {
        SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        // Only a first guess: the Loaded handler can still switch to drawing mode.
        ptp = PtpRaw.Present();

        var root = new DockPanel { Margin = new Thickness(20) };
        hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 60, 110))
        };
        var hintBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(225, 236, 250)), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12),
            Child = hint
        };
        DockPanel.SetDock(hintBorder, Dock.Top);
        root.Children.Add(hintBorder);

        // Nút "Làm lại" nằm bên phải.
        var reset = new Button { Content = "Làm lại", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        reset.Click += (_, _) => Reset();
        DockPanel.SetDock(reset, Dock.Right);
        root.Children.Add(reset);

        tilePanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(tilePanel, Dock.Top);
        root.Children.Add(tilePanel);

        info = new TextBlock
        {
            TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold,
            // Nền mặt pad tối hẳn: dòng đếm chỉ số phải SÁNG, một màu xám duy nhất
            // không đọc được (lại dùng TextFillColorPrimaryBrush thì theme sáng hóa đen,
            // nằm trên nền pad tối vẫn chìm). Màu trắng hẳn đọc được cả 2 theme.
            Foreground = new SolidColorBrush(Color.FromRgb(220, 225, 235)),
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        var infoBorder = new Border
        {
            Background = new SolidColorBrush(PadBg), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 12, 0, 0), Child = info
        };
        DockPanel.SetDock(infoBorder, Dock.Bottom);
        root.Children.Add(infoBorder);

        // ptp is read on each render, so a fallback made on load shows up at the next repaint.
        pad = new PadCanvas { Painter = (dc, w, h) => { if (ptp) PaintPad(dc, w, h); else PaintDraw(dc, w, h); } };
        pad.MouseLeftButtonDown += (_, e) =>
        {
            // Every left press counts as a left click, and the second press of a double click also
            // counts as a double click.
            Hit(T_LEFT);
            if (e.ClickCount == 2) Hit(T_DOUBLE);
            drawing = true;
            last = e.GetPosition(pad);
            hasLast = true;
            dragDist = 0;
            // Capture makes the button-up arrive even when it is released outside the pad, so
            // drawing and the drag check end properly.
            pad.CaptureMouse();
        };
        pad.MouseLeftButtonUp += (_, _) =>
        {
            // The drag tile exists only in drawing mode; in PTP mode index 8 is scored by coverage
            // in OnTick.
            if (!ptp && dragDist > 60) Hit(T_X8);
            drawing = false;
            pad.ReleaseMouseCapture();
        };
        pad.MouseRightButtonDown += (_, _) => Hit(T_RIGHT);
        pad.MouseMove += (_, e) =>
        {
            if (!ptp) DrawMove(e.GetPosition(pad));
        };
        // Without this, the next stroke would join the exit point to the re-entry point.
        pad.MouseLeave += (_, _) => hasLast = false;
        root.Children.Add(pad);
        Content = root;

        // About 30 ticks per second drive finger expiry and repaint in PTP mode.
        tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        tick.Tick += (_, _) => OnTick();
        tick.Start();

        Loaded += (_, _) =>
        {
            // The window handle exists only once the control is in a visual tree; it is needed for
            // both the hook and raw-input registration.
            src = PresentationSource.FromVisual(this) as HwndSource;
            src?.AddHook(Hook);
            // If raw-input registration fails, the view falls back to drawing mode; the tiles and
            // the hint are chosen after registering, so they follow the mode actually in use.
            if (ptp && src is not null && !PtpRaw.Register(src.Handle)) ptp = false;
            // ChooseTiles must come before Start, because Start calls Reset, which indexes the
            // arrays ChooseTiles creates.
            ChooseTiles();
            Start();
        };
        Unloaded += (_, _) =>
        {
            // Removing the hook and stopping here means a later Loaded attaches a fresh hook and
            // rebuilds the tiles.
            if (src is not null) src.RemoveHook(Hook);
            Stop();
        };
        // At construction names is still empty, so this only clears the grid, strokes and info
        // text.
        Reset();
    }

    /// <summary>Dựng các ô và lời dặn theo chế độ (PTP hay vẽ).</summary>
    private void ChooseTiles()
    {
        // Both lists agree on indices 0 to 7, differ at 8, and only PTP mode has the finger tiles
        // 9 to 11.
        names = ptp
            ? ["Click trái", "Click phải", "Nhấp đúp", "Cuộn lên", "Cuộn xuống", "Cuộn trái", "Cuộn phải",
               "Phóng to / thu nhỏ", "Quét kín mặt pad", "Đặt 2 ngón", "Đặt 3 ngón", "Đặt 4 ngón"]
            : ["Click trái", "Click phải", "Nhấp đúp", "Cuộn lên", "Cuộn xuống", "Cuộn trái", "Cuộn phải",
               "Phóng to / thu nhỏ", "Kéo thả"];
        // The arrays are rebuilt on every call, so counts start at zero for the chosen mode.
        tiles = new Border[names.Length];
        tileTexts = new TextBlock[names.Length];
        counts = new int[names.Length];
        hint.Text = ptp
            ? "Chế độ Precision Touchpad: CydaLio đọc trực tiếp vị trí ngón tay trên mặt touchpad. " +
              "Rê ngón tay khắp mặt pad đến khi phủ xanh hết (ô xám còn lại = vùng có thể bị liệt). " +
              "Test đa điểm: đặt 2 / 3 / 4 ngón lên và GIỮ YÊN (đừng chạm nhanh hay vuốt vì Windows sẽ hiểu là cử chỉ)."
            : "Touchpad này không phải loại Precision Touchpad nên không đọc được vị trí ngón tay → " +
              "test bằng cách vẽ: nét vẽ phải liền, không giật. Thử click, nhấp đúp, giữ để kéo thả, cuộn 2 ngón, chụm 2 ngón.";
        pad.Cursor = ptp ? Cursors.Arrow : Cursors.Cross;
        tilePanel.Children.Clear();
        for (var i = 0; i < names.Length; i++)
        {
            tileTexts[i] = new TextBlock
            {
                Text = names[i], TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
            tileTexts[i].SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            tiles[i] = new Border
            {
                Width = 170, Height = 40, Margin = new Thickness(3), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6), BorderThickness = new Thickness(1), Child = tileTexts[i]
            };
            tiles[i].SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            tiles[i].SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            tilePanel.Children.Add(tiles[i]);
        }
    }

    /// <summary>
    /// Every Start begins from a clean slate.
    /// </summary>
    public void Start() { active = true; Reset(); }
    /// <summary>
    /// Clearing live stops stale finger dots from being drawn after the view is unloaded.
    /// </summary>
    public void Stop() { active = false; live.Clear(); }

    /// <summary>
    /// Returns each tile to its idle look and clears finger, coverage and stroke state; SetupGrid
    /// allocates an empty grid.
    /// </summary>
    private void Reset()
    {
        for (var i = 0; i < names.Length; i++)
        {
            counts[i] = 0;
            tileTexts[i].Text = names[i];
            tiles[i].SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            tileTexts[i].SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        }
        doneShown = false;
        maxFingers = presses = 0;
        live.Clear();
        SetupGrid();
        strokes.Clear(); blank = true; hasLast = false;
        UpdateInfo();
        pad.InvalidateVisual();
    }

    private void SetupGrid()
    {
        // Until a device reports its size, a 1.6:1 pad is assumed. With GX=20 that gives
        // 20/1.6=12.5, which Math.Round takes to 12. A 4:1 pad would give 5, which is clamped up
        // to 6.
        var aspect = 1.6;
        if (dev is not null && dev.WidthMm > 0 && dev.HeightMm > 0)
            aspect = dev.WidthMm / dev.HeightMm;
        GX = 20;
        GY = Math.Max(6, Math.Min(20, (int)Math.Round(GX / aspect)));
        cells = new bool[GX, GY];
    }

    private void Hit(int i)
    {
        // Skips indices beyond the current tile set and any input while inactive.
        if (i >= names.Length || !active) return;
        counts[i]++;
        // Tiles 0 to 7 show a running count, for example "✔ Cuộn lên (3)"; later tiles just show
        // the tick.
        tileTexts[i].Text = (i < 8 ? "✔ " + names[i] + $"  ({counts[i]})" : "✔ " + names[i]);
        tiles[i].SetResourceReference(Border.BackgroundProperty, "SystemFillColorSuccessBackgroundBrush");
        tileTexts[i].Foreground = new SolidColorBrush(Good);
        if (doneShown) return;
        // Completion needs every tile, including the finger and sweep tiles in PTP mode.
        foreach (var c in counts)
            if (c == 0) return;
        doneShown = true;
        // Posting the box lets the current handler or hook return before the dialog's modal loop
        // starts.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MessageBox.Show(Window.GetWindow(this), "Touchpad đã qua đủ các bài test.", "Test touchpad",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }));
    }

    /// <summary>
    /// These are the Win32 constants WM_INPUT (0x00FF), WM_MOUSEWHEEL (0x020A) and WM_MOUSEHWHEEL
    /// (0x020E). The high word of wParam is the signed wheel delta, and bit 0x8 is MK_CONTROL.
    /// </summary>
    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // While inactive, every message passes through untouched.
        if (!active) return IntPtr.Zero;
        if (msg == 0x00FF && ptp) { ReadRaw(lParam); }
        else if (msg == 0x020A || msg == 0x020E)
        {
            var w = wParam.ToInt64();
            var delta = (short)((w >> 16) & 0xFFFF);
            var ctrl = (w & 0x8) != 0 || (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // A vertical wheel with Control held, from wParam or the keyboard, counts as zoom;
            // otherwise the delta's sign picks up or down.
            if (msg == 0x020A) Hit(ctrl ? T_ZOOM : (delta > 0 ? T_UP : T_DOWN));
            else Hit(delta > 0 ? T_HR : T_HL);
            // Only wheel messages are marked handled; WM_INPUT is left for normal processing.
            handled = true;
        }
        return IntPtr.Zero;
    }

    // ---------------- Chế độ PTP ----------------

    private void ReadRaw(IntPtr lParam)
    {
        var contacts = new List<PtpRaw.Contact>();
        // Read fills contacts and reports the scan count, the button state and whether that state
        // was present; a null device means nothing is recorded.
        var d = PtpRaw.Read(lParam, contacts, out var scan, out var down, out var got);
        if (d is null) return;
        // A different device object rebuilds the grid at its aspect ratio, which also discards
        // coverage so far.
        if (!ReferenceEquals(dev, d))
        {
            dev = d;
            SetupGrid();
        }
        var now = DateTime.Now;
        foreach (var c in contacts)
        {
            // Contacts are keyed by Id, so each report refreshes that finger's position and time.
            live[c.Id] = new Live { X = c.X, Y = c.Y, T = now };
            // X and Y are scaled by the grid size as fractions of the pad. Math.Min keeps 1.0
            // inside the grid: 1.0×20=20 becomes cell 19.
            var cx = Math.Min(GX - 1, (int)(c.X * GX));
            var cy = Math.Min(GY - 1, (int)(c.Y * GY));
            cells![cx, cy] = true;
        }
        // Zero is not stored, so a report without a count keeps the previous value.
        if (scan > 0) frameCount = scan;
        if (got)
        {
            // Counts only the transition from up to down.
            if (down && !btnDown) presses++;
            btnDown = down;
        }
    }

    private void OnTick()
    {
        if (!ptp || !active) return;
        var now = DateTime.Now;
        // Ngón nhấc khỏi pad thì không còn báo về; quá 120ms không thấy coi như đã nhấc.
        var gone = new List<uint>();
        foreach (var kv in live)
            if ((now - kv.Value.T).TotalMilliseconds > 120) gone.Add(kv.Key);
        foreach (var k in gone) live.Remove(k);
        // Takes the larger of the tracked contacts and the device's count, but only while a
        // contact is live. For example, with 2 tracked and frameCount 3, three fingers count.
        var fingers = Math.Max(live.Count, live.Count > 0 ? frameCount : 0);
        // Resetting here stops an old device count from inflating the next touch.
        if (live.Count == 0) frameCount = 0;
        if (fingers > maxFingers) maxFingers = fingers;

        // Each finger tile is hit once; a larger count also satisfies the smaller tiles in the
        // same tick.
        if (fingers >= 2 && counts[T_F2] == 0) Hit(T_F2);
        if (fingers >= 3 && counts[T_F3] == 0) Hit(T_F3);
        if (fingers >= 4 && counts[T_F4] == 0) Hit(T_F4);
        // On a 20×12 grid, 95% means at least 228 of 240 cells.
        if (Coverage() >= 0.95 && counts[T_X8] == 0) Hit(T_X8);
        UpdateInfo();
        pad.InvalidateVisual();
    }

    private double Coverage()
    {
        if (cells is null) return 0;
        var hit = 0;
        foreach (var c in cells) if (c) hit++;
        // The fraction of cells touched, from 0 to 1.
        return (double)hit / (GX * GY);
    }

    private void UpdateInfo()
    {
        if (ptp)
        {
            var sizeText = dev is not null && dev.WidthMm > 0
                ? "   •   Kích thước pad ≈ " + dev.WidthMm.ToString("0") + " × " + dev.HeightMm.ToString("0") + " mm"
                : "";
            // Invariant culture keeps the number formatting fixed. The line shows live.Count
            // rather than the combined finger count used for the tiles.
            info.Text = string.Format(CultureInfo.InvariantCulture,
                "Đã quét {0:0}% mặt pad   •   Đang chạm: {1} ngón   •   Tối đa: {2} ngón   •   Bấm phím vật lý: {3} lần{4}",
                Coverage() * 100, live.Count, maxFingers, presses, sizeText);
        }
        else
        {
            info.Text = "Chế độ vẽ (touchpad không hỗ trợ đọc vị trí ngón tay)";
        }
    }

    // Mặt pad nằm giữa ô vẽ, đúng tỉ lệ của chính touchpad trên mặt phím.
    private Rect PadRect(double W0, double H0)
    {
        // This leaves 20 px on the left and right and 15 px on the top and bottom; areas under 10
        // px yield an empty rect, and nothing is drawn.
        var W = W0 - 40; var H = H0 - 30;
        if (W < 10 || H < 10) return Rect.Empty;
        var ratio = (double)GX / GY;
        if (dev is not null && dev.WidthMm > 0 && dev.HeightMm > 0) ratio = dev.WidthMm / dev.HeightMm;
        double w = W, h = W / ratio;
        // The rect fits the width first and falls back to the height if too tall. For 540×330, the
        // usable area is 500×300; at ratio 1.6, h=312.5>300, so the pad is 480×300 at (30,15).
        if (h > H) { h = H; w = H * ratio; }
        return new Rect((W0 - w) / 2, (H0 - h) / 2, w, h);
    }

    private void PaintPad(DrawingContext dc, double W0, double H0)
    {
        dc.DrawRectangle(new SolidColorBrush(PadBg), null, new Rect(0, 0, W0, H0));
        var r = PadRect(W0, H0);
        if (r.IsEmpty || cells is null) return;

        // Local brush for untouched cells; it hides the drawing-mode field of the same name only
        // inside this method.
        var blank = new SolidColorBrush(Color.FromRgb(52, 58, 70));
        var done = new SolidColorBrush(Color.FromRgb(46, 160, 90));
        var grid = new Pen(new SolidColorBrush(PadBg), 1);
        for (var x = 0; x < GX; x++)
        {
            for (var y = 0; y < GY; y++)
            {
                // Tính từng biên riêng thay vì rộng đều mỗi ô, để các ô phủ kín mặt pad.
                var x0 = r.Left + r.Width * x / GX; var x1 = r.Left + r.Width * (x + 1) / GX;
                var y0 = r.Top + r.Height * y / GY; var y1 = r.Top + r.Height * (y + 1) / GY;
                var cell = new Rect(x0, y0, x1 - x0, y1 - y0);
                dc.DrawRectangle(cells[x, y] ? done : blank, grid, cell);
            }
        }
        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(150, 160, 175)), 2), r);
        if (live.Count == 0 && Coverage() == 0)
            DrawCentered(dc, "Rê ngón tay trên touchpad", 21, Color.FromRgb(200, 210, 225), r);

        // Fingers are numbered in dictionary enumeration order, and colours cycle through the five
        // entries.
        var i = 0;
        // Radius of each finger dot; the number label is centred in the dot's 40×40 box.
        const int dot = 20;
        foreach (var kv in live)
        {
            var x = r.Left + kv.Value.X * r.Width;
            var y = r.Top + kv.Value.Y * r.Height;
            var c = fingerColors[i % fingerColors.Length];
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(200, c.R, c.G, c.B)), null,
                new Point(x, y), dot, dot);
            DrawCentered(dc, (i + 1).ToString(), 13, Colors.Black, new Rect(x - dot, y - dot, dot * 2, dot * 2), bold: true);
            i++;
        }
    }

    // ---------------- Chế độ vẽ (fallback) ----------------

    private void DrawMove(Point p)
    {
        // With the button held, a 4 px yellow segment is added and the drag distance grows.
        // Hovering adds a 2 px rainbow segment. Each case needs a previous point.
        if (drawing && hasLast) { strokes.Add(new Stroke { A = last, B = p, C = Color.FromRgb(255, 200, 60), W = 4 }); dragDist += Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y); }
        else if (hasLast) { hue = (hue + 2) % 360; strokes.Add(new Stroke { A = last, B = p, C = FromHue(hue), W = 2 }); }
        // Keeps the newest 20000 segments by dropping the oldest.
        if (strokes.Count > 20000) strokes.RemoveRange(0, strokes.Count - 20000);
        blank = false; last = p; hasLast = true;
        pad.InvalidateVisual();
    }

    private void PaintDraw(DrawingContext dc, double W0, double H0)
    {
        dc.DrawRectangle(new SolidColorBrush(PadBg), null, new Rect(0, 0, W0, H0));
        // All kept segments are redrawn on every render, which is why the list is capped.
        foreach (var st in strokes) dc.DrawLine(PenFor(st.C, st.W), st.A, st.B);
        if (blank) DrawCentered(dc, "Vẽ thử ở đây", 21, Color.FromRgb(90, 100, 120), new Rect(0, 0, W0, H0));
    }

    private static void DrawCentered(DrawingContext dc, string text, double px, Color color, Rect r, bool bold = false)
    {
        var f = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), px, new SolidColorBrush(color), 1);
        // Centres the measured text box inside r.
        dc.DrawText(f, new Point(r.X + (r.Width - f.Width) / 2, r.Y + (r.Height - f.Height) / 2));
    }

    private Pen PenFor(Color c, double w)
    {
        // Colours compare by their string form, so equal colours share one pen.
        var key = c.ToString() + "/" + w;
        if (!penCache.TryGetValue(key, out var pen))
        {
            // Frozen brushes and pens can be reused across renders without change tracking.
            var b = new SolidColorBrush(c); b.Freeze();
            pen = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            penCache[key] = pen;
        }
        return pen;
    }

    private static Color FromHue(int h)
    {
        // Converts a hue at full saturation and value. s ramps within each 60° sector: h=90 gives
        // 1.5%2=1.5, and |1.5−1|=0.5.
        var s = 1 - Math.Abs(h / 60d % 2 - 1);
        double r = 0, gg = 0, b = 0;
        if (h < 60) { r = 1; gg = s; }
        else if (h < 120) { r = s; gg = 1; }
        else if (h < 180) { gg = 1; b = s; }
        else if (h < 240) { gg = s; b = 1; }
        else if (h < 300) { r = s; b = 1; }
        else { r = 1; b = s; }
        // Channels are mapped to 55–255 so none goes fully dark. h=90 gives r=0.5 and g=1, which
        // is (155,255,55).
        return Color.FromRgb((byte)(r * 200 + 55), (byte)(gg * 200 + 55), (byte)(b * 200 + 55));
    }
}
