/*
 * Lists the machine's displays off the UI thread, builds one clickable card per display, keeps one
 * display selected with a highlighted border, and opens a test window in the chosen mode on that
 * display. LoadAsync runs once the control is loaded, fills _displays and then calls
 * BuildMonitorCards, which picks a default selection and creates each card through MakeCard. Each
 * card's click updates _selected and calls PaintSelection, which walks the shared _cards list. The
 * three button handlers pass _selected to ScreenTestWindow, and it is still null if reading the
 * displays failed or returned none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CydaLio.Core;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace CydaLio.Views;

/// <summary>
/// Trang "Kiểm tra màn hình": phát hiện đúng các màn hiển thị, cho người dùng chọn
/// màn cần kiểm tra, rồi mở cửa sổ bài test chiếm trọn màn đó.
/// </summary>
public partial class ScreenTestView : UserControl
{
    /// <summary>Thông tin các màn vừa phát hiện.</summary>
    private IReadOnlyList<DisplayInfo> _displays = System.Array.Empty<DisplayInfo>();

    /// <summary>Màn đang được chọn để chạy test trên đó.</summary>
    private DisplayInfo? _selected;

    /// <summary>Các thẻ đại diện cho từng màn (để đổi khung khi chọn).</summary>
    private readonly List<(Border Card, DisplayInfo Display)> _cards = new();

    public ScreenTestView()
    {
        InitializeComponent();
        // LoadAsync catches its own exceptions, so nothing escapes this async void lambda. Loaded
        // can fire again when the control re-enters the tree, and that reloads and rebuilds the
        // cards.
        Loaded += async (_, _) => await LoadAsync();
    }

    // ---------- Phát hiện màn hình ----------

    private async Task LoadAsync()
    {
        try
        {
            // The three probes run together on a thread-pool thread so the UI stays responsive.
            // The code after the await runs back on the UI thread, where the controls may be
            // touched.
            var (displays, touch, hasTouch) = await Task.Run(() =>
                (MachineInfo.ListDisplays(), MachineInfo.TouchStatus(), MachineInfo.HasTouchScreen()));

            _displays = displays;
            BuildMonitorCards();

            TouchStatus.Text = touch;
            // Green when a touch screen is detected, otherwise the theme's secondary text brush.
            TouchStatus.Foreground = hasTouch
                ? new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D))   // xanh lá
                : (Brush)FindResource("TextFillColorSecondaryBrush");
            if (!hasTouch)
            {
                // Without a touch screen the touch test stays available, but its label says it
                // will be driven by the mouse.
                TouchButton.Content = "Vẫn thử (bằng chuột)";
            }
        }
        catch (System.Exception ex)
        {
            // Here _displays stays empty and _selected stays null, so the test window receives
            // null.
            CrashLog.Write(ex, "Đọc thông tin màn hình");
            PickHint.Text = "Không đọc được thông tin màn hình, bài kiểm tra sẽ mở trên màn chính.";
        }
    }

    private void BuildMonitorCards()
    {
        // Clearing both the panel and _cards first keeps them in step when the method runs again.
        MonitorHost.Children.Clear();
        _cards.Clear();

        // With no displays the method returns before _selected is assigned and before any card is
        // built.
        if (_displays.Count == 0)
        {
            PickHint.Text = "Không đọc được danh sách màn hình, bài kiểm tra sẽ mở trên màn chính.";
            return;
        }

        // Mặc định chọn màn trong laptop; nếu không thấy thì chọn màn chính.
        _selected = _displays.FirstOrDefault(d => d.Internal)
                    ?? _displays.FirstOrDefault(d => d.Primary)
                    ?? _displays[0];

        // The hint appears only when there is a choice to make, and a single display gets an empty
        // hint.
        PickHint.Text = _displays.Count > 1
            ? "Bấm vào màn hình để chọn màn cần kiểm tra"
            : "";

        // The index counts from 1, so an unnamed third display is titled "Màn hình 3".
        var idx = 0;
        foreach (var d in _displays)
        {
            idx++;
            var card = MakeCard(d, idx);
            _cards.Add((card, d));
            MonitorHost.Children.Add(card);
        }

        // This runs after every card exists, because PaintSelection depends on _cards.Count.
        PaintSelection();
    }

    /// <summary>Thẻ mô phỏng màn hình, có thể bấm để chọn.</summary>
    private Border MakeCard(DisplayInfo d, int index)
    {
        var icon = new SymbolIcon
        {
            Symbol = d.Internal ? SymbolRegular.Laptop24 : SymbolRegular.DesktopMac24,
            FontSize = 34,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0)
        };
        icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            "AccentTextFillColorPrimaryBrush");

        var title = new TextBlock
        {
            Text = d.Name.Length > 0 ? d.Name : $"Màn hình {index}",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var line = new List<string> { $"{d.Width} × {d.Height}" };
        // The refresh rate is shown only above 1. Inches keep at most one decimal, so 15.6 stays
        // "15.6" and 14.0 becomes "14".
        if (d.Hz > 1) line.Add($"{d.Hz} Hz");
        if (d.Inches > 0) line.Add($"{d.Inches:0.#} inch");
        var size = new TextBlock
        {
            Text = string.Join("  ·  ", line),
            FontSize = 13,
            Margin = new Thickness(0, 2, 0, 0)
        };
        size.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        // Nhãn: loại màn + có phải màn chính không + tấm nền (nếu đọc được)
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        chips.Children.Add(Chip(d.Internal ? "Màn laptop" : "Màn rời"));
        if (d.Primary) chips.Children.Add(Chip("Màn chính"));
        // The panel chip appears only for internal displays whose Short value is non-empty.
        if (d.Internal && d.Short.Length > 0) chips.Children.Add(Chip("Tấm nền " + d.Short));

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, size, chips }
        };

        var dock = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        dock.Children.Add(info);

        var card = new Border
        {
            Style = (Style)FindResource("TiCard"),
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(16, 14, 20, 14),
            MinWidth = 320,
            MaxWidth = 480,
            Child = dock,
            Cursor = _displays.Count > 1 ? Cursors.Hand : null
        };

        // Each handler captures its own d, so clicking a card selects exactly that card's display.
        card.MouseLeftButtonUp += (_, _) =>
        {
            _selected = d;
            PaintSelection();
        };

        return card;
    }

    private static Border Chip(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var chip = new Border
        {
            Child = t,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 0, 6, 0)
        };
        // SetResourceReference keeps the brushes tracking theme changes instead of freezing the
        // current colours.
        chip.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        return chip;
    }

    private void PaintSelection()
    {
        foreach (var (card, display) in _cards)
        {
            // Match is by == against the same objects stored from _displays, so exactly the
            // selected card qualifies.
            var chosen = display == _selected;
            // With two or more cards the chosen one gets a 2 px accent border. A lone card keeps
            // the plain 1 px stroke.
            card.BorderThickness = new Thickness(chosen && _cards.Count > 1 ? 2 : 1);
            if (chosen && _cards.Count > 1)
                card.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");
            else
                card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        }
    }

    // ---------- Mở cửa sổ test ----------

    private void Open(ScreenTestWindow.Mode mode)
    {
        // The hosting window becomes the owner, and Show returns at once, so the page stays usable
        // while the test runs.
        var t = new ScreenTestWindow(mode, _selected)
        {
            Owner = Window.GetWindow(this)
        };
        t.Show();
    }

    /// <summary>
    /// Each button maps to exactly one test mode, and all three use the current selection.
    /// </summary>
    private void StartPatterns_Click(object sender, RoutedEventArgs e) => Open(ScreenTestWindow.Mode.Patterns);
    private void StartGhosting_Click(object sender, RoutedEventArgs e) => Open(ScreenTestWindow.Mode.Ghosting);
    private void StartTouch_Click(object sender, RoutedEventArgs e) => Open(ScreenTestWindow.Mode.Touch);
}
