using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace CydaLio.Views;

/// <summary>
/// Kiểm tra bàn phím: mỗi phím một ô, nhận theo scan code (kèm bit extended) nên Shift/Ctrl/Alt
/// trái phải, 2 phím Enter và phím mũi tên với phím số được tách riêng. Bấm rồi nhả là xanh;
/// chập (1 lần bấm ra 2 lần) đỏ, dính (tự lặp / không nhả) cam, chưa bấm được thì vẫn xám (liệt).
/// </summary>
public class KeyboardTestView : UserControl
{
    private const double U = 46;       // một đơn vị phím, DIP

    private static readonly Color Good = Color.FromRgb(22, 163, 74);
    private static readonly Color Bad = Color.FromRgb(220, 38, 38);
    private static readonly Color Stuck = Color.FromRgb(234, 88, 12);
    private static readonly Color Held = Color.FromRgb(37, 99, 235);

    private readonly KeyPressRules rules = new();
    private readonly Dictionary<int, (Border Tile, TextBlock Text, string Label)> keys = [];
    private readonly Canvas board = new();
    private readonly TextBlock info;
    private readonly DispatcherTimer tick;
    private HwndSource? src;
    private Window? win;

    public KeyboardTestView()
    {
        SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;

        var root = new DockPanel { Margin = new Thickness(20) };
        var hintBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(225, 236, 250)), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock
            {
                Text = "Bấm lần lượt từng phím: phím sáng xanh là tốt. Đỏ = phím chập (1 lần bấm ra 2 lần), " +
                       "cam = phím dính (tự lặp hoặc không nhả), còn xám sau khi đã bấm = phím liệt. " +
                       "Trong lúc mở trang này các phím tắt (Tab, Alt, F10, Ctrl+K...) tạm không có tác dụng.",
                TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(30, 60, 110))
            }
        };
        DockPanel.SetDock(hintBorder, Dock.Top);
        root.Children.Add(hintBorder);

        var reset = new Button { Content = "Làm lại", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(12, 12, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        reset.Click += (_, _) => Reset();
        info = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        info.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var bottom = new DockPanel();
        DockPanel.SetDock(reset, Dock.Right);
        bottom.Children.Add(reset);
        bottom.Children.Add(info);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        BuildBoard();
        root.Children.Add(new Viewbox { Child = board, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top });
        Content = root;

        // Phím giữ lâu không nhả (không có tin lặp nào tới) vẫn phải chuyển sang "dính".
        tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        tick.Tick += (_, _) => { if (rules.Tick(Environment.TickCount64)) Repaint(); };

        Loaded += (_, _) =>
        {
            src = PresentationSource.FromVisual(this) as HwndSource;
            // WPF xử lý phím ngay ở vòng lặp tin nhắn (trước khi tới WndProc, nên hook AddHook
            // không thấy Tab hay Ctrl+K đã bị nuốt): lọc ở ThreadFilterMessage, chạy trước cả WPF.
            // Loaded có thể tới hai lần liền: gỡ trước cho khỏi đăng ký đôi.
            ComponentDispatcher.ThreadFilterMessage -= Filter;
            ComponentDispatcher.ThreadFilterMessage += Filter;
            win = Window.GetWindow(this);
            if (win is not null) { win.Deactivated -= OnDeactivated; win.Deactivated += OnDeactivated; }
            tick.Start();
        };
        Unloaded += (_, _) =>
        {
            ComponentDispatcher.ThreadFilterMessage -= Filter;
            if (win is not null) win.Deactivated -= OnDeactivated;
            tick.Stop();
        };
        Reset();
    }

    // Rời cửa sổ (Alt+Tab, phím Windows) thì phím đang giữ nhả ở cửa sổ khác: bỏ, không tính dính.
    private void OnDeactivated(object? sender, EventArgs e) { rules.Forget(); Repaint(); }

    /// <summary>
    /// WM_KEYDOWN / WM_KEYUP / WM_SYSKEYDOWN / WM_SYSKEYUP của cửa sổ chứa trang: bits 16-23 là
    /// scan code, bit 24 là extended. Đánh dấu handled để WPF và DefWindowProc không xử lý tiếp.
    /// </summary>
    private void Filter(ref MSG msg, ref bool handled)
    {
        if (src is null || msg.hwnd != src.Handle) return;
        var m = msg.message;
        if (m != 0x0100 && m != 0x0101 && m != 0x0104 && m != 0x0105) return;
        var lp = msg.lParam.ToInt64();
        var code = (int)((lp >> 16) & 0xFF) | (((lp >> 24) & 1) != 0 ? 0x100 : 0);
        // Giờ của chính tin phím (msg.time), không phải lúc xử lý: luồng UI bận một lúc thì các tin
        // dồn lại, tính theo lúc xử lý sẽ ra khoảng nhả-nhấn gần 0 và chấm nhầm là chập.
        var at = Environment.TickCount64 - (uint)(Environment.TickCount - msg.time);
        if (m == 0x0100 || m == 0x0104) rules.Down(code, at);
        else rules.Up(code, at);
        Repaint();
        handled = true;
    }

    private void Reset()
    {
        rules.Clear();
        Repaint();
    }

    private void Repaint()
    {
        var done = 0;
        var bounced = new List<string>();
        var stuck = new List<string>();
        foreach (var (code, k) in keys)
        {
            var v = rules[code];
            if (v != KeyPressRules.Verdict.None) done++;
            if (v == KeyPressRules.Verdict.Bounce) bounced.Add(k.Label);
            if (v == KeyPressRules.Verdict.Stuck) stuck.Add(k.Label);
            Color? c = v switch
            {
                KeyPressRules.Verdict.Ok => Good,
                KeyPressRules.Verdict.Bounce => Bad,
                KeyPressRules.Verdict.Stuck => Stuck,
                _ => rules.IsDown(code) ? Held : null
            };
            if (c is Color col)
            {
                k.Tile.Background = new SolidColorBrush(col);
                k.Text.Foreground = Brushes.White;
            }
            else
            {
                k.Tile.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
                k.Text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            }
        }
        var text = $"Đã bấm {done}/{keys.Count} phím";
        if (bounced.Count > 0) text += "   •   Phím chập: " + string.Join(", ", bounced);
        if (stuck.Count > 0) text += "   •   Phím dính: " + string.Join(", ", stuck);
        if (bounced.Count == 0 && stuck.Count == 0 && done == keys.Count) text += "   •   Bàn phím tốt.";
        info.Text = text;
    }

    // ---------------- Sơ đồ phím (scan code set 1; 0x100 = extended) ----------------

    private void BuildBoard()
    {
        // Khối chính rộng 15 đơn vị, khối điều hướng từ 15.5, khối số từ 19.
        Row(0, 0, (0x01, "Esc", 1), (0x3B, "F1", 1), (0x3C, "F2", 1), (0x3D, "F3", 1), (0x3E, "F4", 1),
            (0x3F, "F5", 1), (0x40, "F6", 1), (0x41, "F7", 1), (0x42, "F8", 1), (0x43, "F9", 1),
            (0x44, "F10", 1), (0x57, "F11", 1), (0x58, "F12", 1));
        Row(1.2, 0, (0x29, "`", 1), (0x02, "1", 1), (0x03, "2", 1), (0x04, "3", 1), (0x05, "4", 1), (0x06, "5", 1),
            (0x07, "6", 1), (0x08, "7", 1), (0x09, "8", 1), (0x0A, "9", 1), (0x0B, "0", 1), (0x0C, "-", 1),
            (0x0D, "=", 1), (0x0E, "Backspace", 2));
        Row(2.2, 0, (0x0F, "Tab", 1.5), (0x10, "Q", 1), (0x11, "W", 1), (0x12, "E", 1), (0x13, "R", 1), (0x14, "T", 1),
            (0x15, "Y", 1), (0x16, "U", 1), (0x17, "I", 1), (0x18, "O", 1), (0x19, "P", 1), (0x1A, "[", 1),
            (0x1B, "]", 1), (0x2B, "\\", 1.5));
        Row(3.2, 0, (0x3A, "Caps Lock", 1.75), (0x1E, "A", 1), (0x1F, "S", 1), (0x20, "D", 1), (0x21, "F", 1),
            (0x22, "G", 1), (0x23, "H", 1), (0x24, "J", 1), (0x25, "K", 1), (0x26, "L", 1), (0x27, ";", 1),
            (0x28, "'", 1), (0x1C, "Enter", 2.25));
        Row(4.2, 0, (0x2A, "Shift trái", 2.25), (0x2C, "Z", 1), (0x2D, "X", 1), (0x2E, "C", 1), (0x2F, "V", 1),
            (0x30, "B", 1), (0x31, "N", 1), (0x32, "M", 1), (0x33, ",", 1), (0x34, ".", 1), (0x35, "/", 1),
            (0x36, "Shift phải", 2.75));
        Row(5.2, 0, (0x1D, "Ctrl trái", 1.25), (0x15B, "Win trái", 1.25), (0x38, "Alt trái", 1.25), (0x39, "Space", 6.25),
            (0x138, "Alt phải", 1.25), (0x15C, "Win phải", 1.25), (0x15D, "Menu", 1.25), (0x11D, "Ctrl phải", 1.25));

        Row(0, 15.5, (0x137, "PrtSc", 1), (0x46, "ScrLk", 1), (0x45, "Pause", 1));
        Row(1.2, 15.5, (0x152, "Insert", 1), (0x147, "Home", 1), (0x149, "PgUp", 1));
        Row(2.2, 15.5, (0x153, "Delete", 1), (0x14F, "End", 1), (0x151, "PgDn", 1));
        Row(4.2, 16.5, (0x148, "↑", 1));
        Row(5.2, 15.5, (0x14B, "←", 1), (0x150, "↓", 1), (0x14D, "→", 1));

        Row(1.2, 19, (0x145, "Num Lock", 1), (0x135, "Num /", 1), (0x37, "Num *", 1), (0x4A, "Num -", 1));
        Row(2.2, 19, (0x47, "Num 7", 1), (0x48, "Num 8", 1), (0x49, "Num 9", 1));
        Row(3.2, 19, (0x4B, "Num 4", 1), (0x4C, "Num 5", 1), (0x4D, "Num 6", 1));
        Row(4.2, 19, (0x4F, "Num 1", 1), (0x50, "Num 2", 1), (0x51, "Num 3", 1));
        Row(5.2, 19, (0x52, "Num 0", 2), (0x53, "Num .", 1));
        Put(0x4E, "Num +", 22, 2.2, 1, 2);
        Put(0x11C, "Num Enter", 22, 4.2, 1, 2);

        board.Width = 23 * U;
        board.Height = 6.2 * U;
    }

    private void Row(double y, double x, params (int Code, string Label, double W)[] row)
    {
        foreach (var (code, label, w) in row)
        {
            Put(code, label, x, y, w, 1);
            x += w;
        }
    }

    private void Put(int code, string label, double x, double y, double w, double h)
    {
        var text = new TextBlock
        {
            Text = label, FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        var tile = new Border
        {
            Width = w * U - 4, Height = h * U - 4, CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = text
        };
        tile.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        Canvas.SetLeft(tile, x * U + 2);
        Canvas.SetTop(tile, y * U + 2);
        board.Children.Add(tile);
        keys[code] = (tile, text, label);
    }
}

/// <summary>
/// Luật chấm phím theo thời điểm nhấn / nhả (mili giây), tách khỏi giao diện:
/// nhấn rồi nhả là tốt; nhả rồi nhấn lại ngay (dưới <see cref="BounceMs"/>) là chập;
/// giữ (tự lặp) quá <see cref="StuckMs"/> là dính. Đã lỗi thì giữ lỗi đến khi làm lại.
/// </summary>
internal sealed class KeyPressRules
{
    public enum Verdict { None, Ok, Bounce, Stuck }

    /// <summary>Ngón tay không nhả rồi bấm lại nhanh thế được: dưới mức này là tiếp điểm chập.</summary>
    public const long BounceMs = 50;
    /// <summary>Bấm thường chỉ vài trăm ms; giữ quá mức này coi như phím dính.</summary>
    public const long StuckMs = 1000;

    private sealed class State { public Verdict V; public bool Down; public long DownAt; public long? UpAt; }
    private readonly Dictionary<int, State> keys = [];

    public Verdict this[int code] => keys.TryGetValue(code, out var s) ? s.V : Verdict.None;
    public bool IsDown(int code) => keys.TryGetValue(code, out var s) && s.Down;

    public void Down(int code, long now)
    {
        if (!keys.TryGetValue(code, out var s)) keys[code] = s = new State();
        if (s.Down)
        {
            // Tin lặp (phím đang giữ tự gửi lại): giữ quá lâu là dính.
            if (now - s.DownAt >= StuckMs) s.V = Verdict.Stuck;
            return;
        }
        if (s.UpAt is long up && now - up < BounceMs) s.V = Verdict.Bounce;
        s.Down = true;
        s.DownAt = now;
    }

    public void Up(int code, long now)
    {
        if (!keys.TryGetValue(code, out var s)) keys[code] = s = new State();
        // PrtSc chỉ báo lúc nhả: nhả mà chưa thấy nhấn thì coi như vừa nhấn.
        if (!s.Down) s.DownAt = now;
        s.Down = false;
        s.UpAt = now;
        if (now - s.DownAt >= StuckMs) s.V = Verdict.Stuck;
        else if (s.V == Verdict.None) s.V = Verdict.Ok;
    }

    /// <summary>Phím đang giữ quá lâu mà không có tin nào thì cũng là dính. Trả true nếu có đổi.</summary>
    public bool Tick(long now)
    {
        var changed = false;
        foreach (var s in keys.Values)
        {
            if (s.Down && s.V != Verdict.Stuck && now - s.DownAt >= StuckMs)
            {
                s.V = Verdict.Stuck;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Bỏ các phím đang giữ (nhả ở cửa sổ khác), không chấm.</summary>
    public void Forget()
    {
        foreach (var s in keys.Values) s.Down = false;
    }

    public void Clear() => keys.Clear();
}
