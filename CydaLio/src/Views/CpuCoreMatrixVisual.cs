/*
 * Draws one rounded cell per CPU core and colours each cell by error count, active-core state or
 * load. Callers push new arrays through UpdateData, which redraws once. While a session is running
 * and the control is loaded, the control subscribes to CompositionTarget.Rendering, advances a
 * pulse phase at most about every 16 ms, and redraws so that error and active cells pulse. Loaded,
 * Unloaded and changes in running state all pass through UpdateRenderingSubscription, which keeps
 * one subscription at most.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CydaLio.Views;

public sealed class CpuCoreMatrixVisual : FrameworkElement
{
    private readonly Typeface _fontBold;
    private readonly Typeface _fontNormal;
    
    private bool _isSessionActive;
    private double _pulsePhase;

    /// <summary>
    /// The arrays are replaced whole by UpdateData and are never copied. An index of -1 matches no
    /// cell.
    /// </summary>
    private double[] _coreUsage = Array.Empty<double>();
    private int[] _coreErrors = Array.Empty<int>();
    private int _activeCoreIndex = -1;

    /// <summary>
    /// MinValue makes the first rendering tick always pass the 16 ms throttle.
    /// </summary>
    private DateTime _lastRenderTime = DateTime.MinValue;

    public CpuCoreMatrixVisual()
    {
        _fontBold = new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI, sans-serif"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        _fontNormal = new Typeface(new FontFamily("Segoe UI, Consolas, sans-serif"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        // Sizing the arrays to ProcessorCount lets the idle matrix show every core before the
        // first UpdateData call.
        int cores = Environment.ProcessorCount;
        _coreUsage = new double[cores];
        _coreErrors = new int[cores];

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateRenderingSubscription();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing stops per-frame work while the control is off screen. Loading it again
        // resubscribes only if a session is still active.
        CompositionTarget.Rendering -= OnRendering;
    }

    public void UpdateData(double[] coreUsage, int[] coreErrors, int activeCoreIndex, bool isRunning)
    {
        // A null array becomes empty, and OnRender then still draws one idle cell.
        _coreUsage = coreUsage ?? Array.Empty<double>();
        _coreErrors = coreErrors ?? Array.Empty<int>();
        _activeCoreIndex = activeCoreIndex;

        // The subscription is only rebuilt when the running state actually changes.
        if (_isSessionActive != isRunning)
        {
            _isSessionActive = isRunning;
            UpdateRenderingSubscription();
        }

        InvalidateVisual();
    }

    private void UpdateRenderingSubscription()
    {
        // Removing first prevents a double subscription. Removing a handler that was never added
        // does nothing.
        CompositionTarget.Rendering -= OnRendering;
        if (IsLoaded && _isSessionActive)
        {
            CompositionTarget.Rendering += OnRendering;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!_isSessionActive) return;

        DateTime now = DateTime.UtcNow;
        double elapsedMs = (now - _lastRenderTime).TotalMilliseconds;
        // Ticks less than 16 ms apart are skipped, which caps pulse updates at about 60 per
        // second.
        if (elapsedMs < 16.0) return;

        _lastRenderTime = now;
        // The phase wraps so it stays within 0 to 2π.
        _pulsePhase += 0.08;
        if (_pulsePhase > Math.PI * 2)
        {
            _pulsePhase -= Math.PI * 2;
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 10 || height <= 10) return;

        // The Math.Max keeps the division below valid and keeps one cell visible when there is no
        // data.
        int coreCount = Math.Max(1, _coreUsage.Length);
        
        // Tính toán lưới các ô lõi linh hoạt
        int columns = (int)Math.Ceiling(Math.Sqrt(coreCount));
        // For example, with 8 cores, a width of 600 and a height of 200, Ceiling(√8) gives 3
        // columns. Because the area is wide, this becomes Min(8, Max(3, 4)) = 4 columns, giving 2
        // rows.
        if (width > height * 1.5)
        {
            columns = Math.Min(coreCount, Math.Max(columns, 4)); // Ưu tiên nhiều cột hơn cho màn hình rộng
        }
        int rows = (int)Math.Ceiling((double)coreCount / columns);

        double padding = 6;
        double gap = 6;

        // Continuing the example, the cell width is (600 − 5·6)/4 = 142.5 and the cell height is
        // (200 − 3·6)/2 = 91.
        double cellWidth = (width - ((columns + 1) * padding)) / columns;
        double cellHeight = (height - ((rows + 1) * gap)) / rows;

        // Giới hạn kích thước ô tối thiểu
        cellWidth = Math.Max(20, cellWidth);
        // The 20-unit minimum applies even when the control is too small to fit all cells.
        cellHeight = Math.Max(20, cellHeight);

        for (int i = 0; i < coreCount; i++)
        {
            int col = i % columns;
            int row = i / columns;

            double x = padding + col * (cellWidth + padding);
            double y = gap + row * (cellHeight + gap);

            var rect = new Rect(x, y, cellWidth, cellHeight);

            // The error array can be shorter than the usage array, and missing entries count as
            // zero.
            double usage = i < _coreUsage.Length ? _coreUsage[i] : 0;
            int error = i < _coreErrors.Length ? _coreErrors[i] : 0;
            bool isActiveSingle = _activeCoreIndex == i;

            DrawCoreCell(dc, rect, i, usage, error, isActiveSingle);
        }
    }

    private void DrawCoreCell(DrawingContext dc, Rect rect, int coreIndex, double load, int errors, bool isActiveSingle)
    {
        bool hasError = errors > 0;

        Brush cellBrush;
        Pen borderPen;

        // Priority order is error, then active single core, then load above 5%, then idle.
        if (hasError)
        {
            // Nhấp nháy đỏ cho lõi có lỗi
            double redPulse = 0.85 + (0.15 * Math.Sin(_pulsePhase * 2.0));
            // redPulse ranges from 0.7 to 1.0, so alpha ranges from 154 to 220 at twice the phase
            // rate.
            cellBrush = new SolidColorBrush(Color.FromArgb((byte)(220 * redPulse), 153, 27, 27)); // red-800
            borderPen = new Pen(new SolidColorBrush(Color.FromRgb(239, 68, 68)), 2.0); // red-500
        }
        else if (isActiveSingle)
        {
            // Nhấp nháy xanh da trời rực rỡ cho lõi đang test đơn lẻ
            double bluePulse = 0.8 + (0.2 * Math.Sin(_pulsePhase * 3.0));
            // bluePulse ranges from 0.6 to 1.0, so alpha ranges from 120 to 200 at three times the
            // phase rate.
            cellBrush = new SolidColorBrush(Color.FromArgb((byte)(200 * bluePulse), 2, 132, 199)); // sky-600
            borderPen = new Pen(new SolidColorBrush(Color.FromRgb(56, 189, 248)), 2.0); // sky-400
        }
        else if (load > 5.0)
        {
            // Làm sáng màu ô theo tải sử dụng thực tế
            double intensity = Math.Clamp(load / 100.0, 0.05, 1.0);
            // For example, a load of 50 gives an intensity of 0.5 and a fill of (20, 90, 155).
            // Load is clamped to at most 1.0, so values above 100 look the same as 100.
            byte r = (byte)(15 + (int)(10 * intensity));
            byte g = (byte)(35 + (int)(110 * intensity));
            byte b = (byte)(60 + (int)(190 * intensity));
            cellBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
            byte borderR = (byte)(30 + (int)(26 * intensity));
            byte borderG = (byte)(80 + (int)(160 * intensity));
            byte borderB = (byte)(130 + (int)(125 * intensity));
            borderPen = new Pen(new SolidColorBrush(Color.FromRgb(borderR, borderG, borderB)), 1.2);
        }
        else
        {
            // Trạng thái chờ/nghỉ
            cellBrush = new SolidColorBrush(Color.FromRgb(11, 19, 34));
            borderPen = new Pen(new SolidColorBrush(Color.FromRgb(30, 41, 59)), 1.0); // slate-800
        }

        // Every cell is drawn with a corner radius of 6 before any text is drawn over it.
        dc.DrawRoundedRectangle(cellBrush, borderPen, rect, 6, 6);

        // Nếu ô đủ to, hiển thị chỉ số lõi và phần trăm tải
        if (rect.Width >= 40 && rect.Height >= 30)
        {
            string coreLabel = $"C{coreIndex}";
            // Error cells show the error count instead of the load, which is rounded to a whole
            // percent.
            string loadText = hasError ? $"LỖI ({errors})" : $"{load:0}%";

            // Text is white on error cells and for loads above 20%, and grey otherwise.
            Brush textBrush = hasError 
                ? Brushes.White 
                : (load > 20.0 ? Brushes.White : new SolidColorBrush(Color.FromRgb(148, 163, 184)));

            // The label is 35% of the cell height clamped to 10–13, and the usage text is 28%
            // clamped to 9–11.5. Text above 50% load is sky blue.
            var coreText = new FormattedText(coreLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _fontBold, Math.Max(10, Math.Min(13, rect.Height * 0.35)), textBrush, 1.0);
            var usageText = new FormattedText(loadText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _fontNormal, Math.Max(9, Math.Min(11.5, rect.Height * 0.28)), hasError ? new SolidColorBrush(Color.FromRgb(254, 202, 202)) : (load > 50.0 ? new SolidColorBrush(Color.FromRgb(56, 189, 248)) : new SolidColorBrush(Color.FromRgb(100, 116, 139))), 1.0);

            // The two lines and their 2-unit gap are centred vertically as one block, and each
            // line is centred horizontally.
            double textYStart = rect.Y + (rect.Height - (coreText.Height + usageText.Height + 2.0)) / 2.0;
            
            dc.DrawText(coreText, new Point(rect.X + (rect.Width - coreText.Width) / 2.0, textYStart));
            dc.DrawText(usageText, new Point(rect.X + (rect.Width - usageText.Width) / 2.0, textYStart + coreText.Height + 2.0));
        }
    }
}
