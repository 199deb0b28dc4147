/*
 * Draws a RAM test panel by hand in `OnRender`. It shows a grid of colored blocks, one per
 * `RamBlockState`, and moving read/write particles over it. A usage bar at the bottom shows system
 * usage and test allocation. `UpdateData` is the only input: it stores a snapshot and redraws. It
 * also starts or stops a per-frame `CompositionTarget.Rendering` hook. The hook runs only while
 * the control is loaded and the snapshot says the test is running. Each frame, `OnRendering` moves
 * the particles faster as reported bandwidth rises, then invalidates so `OnRender` draws the new
 * positions.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Bảng hình ảnh trực quan hóa bản đồ địa chỉ RAM (Address Map Matrix):
/// - Vẽ lưới pixel blocks biểu diễn bản đồ vùng nhớ (Unallocated, Allocated, Writing, Verifying, Passed, Fault).
/// - Vẽ hiệu ứng luồng dữ liệu (Bus traffic) như các hạt ánh sáng cho thấy tốc độ đọc/ghi thời gian thực.
/// - Tính toán động kích thước block theo số lượng block và kích thước khung hiển thị.
/// </summary>
public sealed class RamMatrixVisual : FrameworkElement
{
    private static readonly Brush BgBrush = Freeze(Color.FromArgb(0xEE, 0x0A, 0x0F, 0x1D));
    private static readonly Brush BorderBrushTheme = Freeze(Color.FromArgb(0x44, 0x38, 0xBD, 0xF8));
    private static readonly Pen BorderPenTheme = FreezePen(new Pen(BorderBrushTheme, 1));

    private static readonly Brush CellUnallocBrush = Freeze(Color.FromArgb(0x35, 0x33, 0x41, 0x55));
    private static readonly Brush CellAllocBrush = Freeze(Color.FromRgb(0x1E, 0x3A, 0x5F));
    private static readonly Brush CellWriteBrush = Freeze(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly Brush CellVerifyBrush = Freeze(Color.FromRgb(0x06, 0xB6, 0xD4));
    private static readonly Brush CellPassBrush = Freeze(Color.FromRgb(0x10, 0xB9, 0x81));
    private static readonly Brush CellFaultBrush = Freeze(Color.FromRgb(0xEF, 0x44, 0x44));
    private static readonly Pen CellActivePen = FreezePen(new Pen(Freeze(Color.FromRgb(0x38, 0xBD, 0xF8)), 1.5));

    private static readonly Pen BusLinePen = FreezePen(new Pen(Freeze(Color.FromArgb(0x28, 0x38, 0xBD, 0xF8)), 1));

    private RamBlockState[] _states = Array.Empty<RamBlockState>();
    /// <summary>
    /// -1 means no block gets the highlight outline.
    /// </summary>
    private int _activeBlock = -1;
    private double _readGbps;
    private double _writeGbps;
    private double _usedRamGb;
    private double _testAllocatedGb;
    private bool _isRunning;
    /// <summary>
    /// Starts at 16 and changes only when `UpdateData` receives a positive total, so a zero or
    /// negative total keeps the last good value.
    /// </summary>
    private double _totalRamGb = 16;

    // Hạt phân tử di chuyển
    private sealed class Particle
    {
        /// <summary>
        /// `X` and `Y` are fractions (0–1) of the drawing area, and `OnRender` scales them to
        /// pixels.
        /// </summary>
        public double X;
        public double Y;
        public double Speed;
        public double Size;
        public byte Alpha;
        public bool IsWrite;
    }
    private readonly List<Particle> _particles = new();
    private readonly Random _rand = new();
    /// <summary>
    /// `TimeSpan.Zero` marks that there is no previous frame yet to measure elapsed time from.
    /// </summary>
    private TimeSpan _lastRenderTime = TimeSpan.Zero;
    /// <summary>
    /// Guards against subscribing `OnRendering` twice, which would move the particles twice per
    /// frame.
    /// </summary>
    private bool _hooked;

    public RamMatrixVisual()
    {
        // Subscribing only after `Loaded`, and detaching on `Unloaded`, keeps the static
        // `Rendering` event from holding a removed control.
        Loaded += (_, _) => UpdateHook();
        Unloaded += (_, _) => DetachRendering();

        // Khởi tạo một số hạt di chuyển ngẫu nhiên ban đầu
        for (int i = 0; i < 32; i++)
        {
            // Speed is 0.2–0.7 of the width per second at multiplier 1, and size is a 2–4.5 px
            // radius.
            _particles.Add(new Particle
            {
                X = _rand.NextDouble(),
                Y = _rand.NextDouble(),
                Speed = 0.2 + _rand.NextDouble() * 0.5,
                Size = 2.0 + _rand.NextDouble() * 2.5,
                Alpha = (byte)_rand.Next(120, 255),
                IsWrite = _rand.Next(2) == 0
            });
        }
    }

    public void UpdateData(RamBlockState[] states, int activeBlock, double readGbps, double writeGbps, double usedGb, double totalGb, double testGb, bool isRunning)
    {
        // A null array is treated as empty, so `OnRender` then draws 48 unallocated blocks.
        _states = states ?? Array.Empty<RamBlockState>();
        _activeBlock = activeBlock;
        _readGbps = readGbps;
        _writeGbps = writeGbps;
        _usedRamGb = usedGb;
        if (totalGb > 0) _totalRamGb = totalGb;
        _testAllocatedGb = testGb;
        _isRunning = isRunning;

        // This must run after `_isRunning` is stored, since `UpdateHook` reads it to decide
        // whether to attach or detach.
        UpdateHook();
        InvalidateVisual();
    }

    private void UpdateHook()
    {
        // `IsLoaded` is checked because `UpdateData` can arrive before the control is in the tree,
        // and `Loaded` will attach the hook later.
        if (IsLoaded && _isRunning)
        {
            if (!_hooked)
            {
                CompositionTarget.Rendering += OnRendering;
                _hooked = true;
            }
        }
        else
        {
            DetachRendering();
        }
    }

    private void DetachRendering()
    {
        if (_hooked)
        {
            CompositionTarget.Rendering -= OnRendering;
            _hooked = false;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Detaches on its own once a snapshot says the test has stopped.
        if (!_isRunning)
        {
            DetachRendering();
            return;
        }

        var args = (RenderingEventArgs)e;
        // The first frame only records its time, because there is nothing to measure a delta from.
        if (_lastRenderTime == TimeSpan.Zero)
        {
            _lastRenderTime = args.RenderingTime;
            return;
        }

        double dt = (args.RenderingTime - _lastRenderTime).TotalSeconds;
        _lastRenderTime = args.RenderingTime;
        // A gap longer than 0.1 s, such as after a stall or a restart, would make the particles
        // jump, so one ~60 fps step is used instead.
        if (dt <= 0 || dt > 0.1) dt = 0.016; // fallback an toàn (60fps target)

        // Vận tốc hạt phụ thuộc vào băng thông đọc/ghi thực tế
        double speedMultiplier = Math.Clamp((_readGbps + _writeGbps) / 20.0, 0.4, 3.5);

        foreach (var p in _particles)
        {
            // For example, speed 0.5 × 1.5 × 0.016 s moves 0.012 of the width per frame.
            p.X += p.Speed * speedMultiplier * dt;
            // A particle that leaves the right edge restarts on the left with a new row and a new
            // read/write color.
            if (p.X > 1.0)
            {
                p.X = 0.0;
                p.Y = _rand.NextDouble();
                p.IsWrite = _rand.Next(2) == 0;
            }
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        if (w < 20 || h < 20) return;

        var rectAll = new Rect(0, 0, w, h);
        dc.DrawRoundedRectangle(BgBrush, BorderPenTheme, rectAll, 8, 8);

        // Chừa khoảng trống phía dưới cho thanh dung lượng RAM
        double headerHeight = 36;
        // The grid area is the height minus the 36-unit footer and the 12-unit top inset, at least
        // 20.
        double drawAreaH = Math.Max(20, h - headerHeight - 12);
        double drawAreaW = Math.Max(20, w - 24);

        // Vẽ đường BUS ngang kết nối RAM
        for (int i = 1; i <= 6; i++)
        {
            // Six lines split the grid area into seven equal bands behind the blocks.
            double ly = 12 + (drawAreaH / 7.0) * i;
            dc.DrawLine(BusLinePen, new Point(12, ly), new Point(w - 12, ly));
        }

        // Tính toán kích thước Block lưới (Smart Layout Density)
        int totalBlocks = _states.Length;
        if (totalBlocks == 0) totalBlocks = 48;

        // Column count by block count: 4 gives 8 (one half-full row), 10 gives 10, 48 gives 16,
        // 100 gives 24, and 200 gives 32.
        int cols = totalBlocks <= 16 ? Math.Max(8, totalBlocks) : (totalBlocks <= 64 ? 16 : (totalBlocks <= 128 ? 24 : 32));
        // Ceiling division, so 100 blocks in 24 columns makes 5 rows.
        int rows = (totalBlocks + cols - 1) / cols;

        double spacingX = 3.5;
        double spacingY = 3.5;
        // For example, a width of 376 with 16 columns gives (376 − 15 × 3.5) / 16 ≈ 20.2 per
        // block. The 4 and 6 minimums mean a very small control can draw past its area.
        double blockW = Math.Max(4, (drawAreaW - (cols - 1) * spacingX) / cols);
        double blockH = Math.Max(6, (drawAreaH - (rows - 1) * spacingY) / Math.Max(1, rows));

        double startX = 12;
        double startY = 12;

        // Vẽ từng Block RAM
        for (int i = 0; i < totalBlocks; i++)
        {
            int r = i / cols;
            int c = i % cols;
            var rectBlock = new Rect(startX + c * (blockW + spacingX), startY + r * (blockH + spacingY), blockW, blockH);

            // Indexes past the snapshot, as in the 48-block default, draw as unallocated.
            var state = i < _states.Length ? _states[i] : RamBlockState.Unallocated;
            Brush fill = state switch
            {
                RamBlockState.Allocated => CellAllocBrush,
                RamBlockState.Writing => CellWriteBrush,
                RamBlockState.Verifying => CellVerifyBrush,
                RamBlockState.Passed => CellPassBrush,
                RamBlockState.Fault => CellFaultBrush,
                _ => CellUnallocBrush
            };

            var pen = (i == _activeBlock) ? CellActivePen : null;
            dc.DrawRoundedRectangle(fill, pen, rectBlock, 2, 2);
        }

        // Vẽ các hạt phân tử dữ liệu di chuyển (Data particles)
        if (_isRunning)
        {
            foreach (var p in _particles)
            {
                // Particles are drawn after the blocks, so they pass over them.
                double px = 12 + p.X * drawAreaW;
                double py = 12 + p.Y * drawAreaH;

                Color pColor = p.IsWrite
                    ? Color.FromArgb(p.Alpha, (byte)245, (byte)158, (byte)11) // Amber cho Ghi
                    : Color.FromArgb(p.Alpha, (byte)56, (byte)189, (byte)248); // Cyan cho Đọc

                // Each particle's alpha differs, so a new frozen brush is made for every particle
                // on every frame.
                var brush = Freeze(pColor);
                dc.DrawEllipse(brush, null, new Point(px, py), p.Size, p.Size * 0.7);
            }
        }

        // Footer RAM Usage Bar
        double usageY = h - headerHeight - 4;
        double usageW = w - 24;
        double barH = 14;

        var barRect = new Rect(12, usageY + 16, usageW, barH);
        dc.DrawRoundedRectangle(Freeze(Color.FromArgb(0x40, 0x33, 0x41, 0x55)), null, barRect, 4, 4);

        // The floor of 1 keeps the ratios finite and treats totals under 1 GB as 1.
        double totalCap = Math.Max(1, _totalRamGb);
        double baseUsageRatio = Math.Clamp(_usedRamGb / totalCap, 0.0, 1.0);
        double baseUsageW = usageW * baseUsageRatio;

        // Fills of 2 px or less are skipped.
        if (baseUsageW > 2)
        {
            var baseRect = new Rect(12, usageY + 16, baseUsageW, barH);
            dc.DrawRoundedRectangle(Freeze(Color.FromArgb(0xAA, 0x02, 0x84, 0xC7)), null, baseRect, 4, 4);
        }

        double allocRatio = Math.Clamp(_testAllocatedGb / totalCap, 0.0, 1.0);
        double allocW = usageW * allocRatio;

        if (allocW > 2)
        {
            // The test-allocation fill starts at the same left edge and is drawn over the usage
            // fill. For example, total 16, used 8 and test 4 show a 50% blue fill with a 25%
            // gradient over its left part.
            var allocRect = new Rect(12, usageY + 16, Math.Min(usageW, allocW), barH);
            var gradient = new LinearGradientBrush(Color.FromArgb(0xEE, 0x10, 0xB9, 0x81), Color.FromArgb(0xEE, 0x06, 0xB6, 0xD4), 0);
            gradient.Freeze();
            dc.DrawRoundedRectangle(gradient, null, allocRect, 4, 4);
        }

        // The percentage comes from the clamped ratio, so it never shows more than 100%.
        string usageLabel = $"Dung lượng RAM: Đang dùng {_usedRamGb:0.0} GB / {totalCap:0.0} GB (Bài test ép tải: {_testAllocatedGb:0.0} GB · {allocRatio * 100:0.0}%)";
        var formatted = new FormattedText(usageLabel,
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Freeze(Color.FromRgb(0x94, 0xA3, 0xB8)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, new Point(14, usageY + 1));
    }

    /// <summary>
    /// Frozen brushes and pens can't change, which lets the static ones be shared by every
    /// instance.
    /// </summary>
    private static SolidColorBrush Freeze(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }
}
