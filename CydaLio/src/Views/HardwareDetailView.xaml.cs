/*
 * Shows a one-page hardware detail view. On load it gets a machine reading, either the last one
 * kept by MachineInfo or a new one collected on a worker thread. HardwareDetails turns that
 * reading into sections, which are kept in a static cache. From these the view builds a summary
 * strip of tiles plus one card per section, and every row remembers folded "key value" text.
 * ApplyFilter hides the rows that do not match the folded search text and then calls Layout, which
 * spreads the non-empty cards over one or two columns using an estimated height. Clicking a row
 * copies its value, and Copy/Export write the whole dump produced by HardwareDetails.ToText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaLio.Core;
using CydaLio.Navigation;

namespace CydaLio.Views;

/// <summary>
/// "Chi tiết phần cứng kiểu HWiNFO" — một trang duy nhất hiển thị toàn bộ thông tin máy,
/// nhóm theo mục, không pop-up. Dữ liệu các mục lấy từ <see cref="HardwareDetails"/>.
/// </summary>
public partial class HardwareDetailView : UserControl
{
    // Máy không thể đổi giữa chừng một phiên, nên giữ nguyên kết quả (máy + MachineSection)
    // trong bộ nhớ: mở lại trang là hiện ngay, nút "Đọc lại máy" để đọc lại từ đầu.
    private MachineInfo? _info;
    /// <summary>
    /// Static, so every instance of this view in the process shares it. A new instance reuses these
    /// sections unless a fresh read is asked for, while _info stays per instance.
    /// </summary>
    private static List<MachineSection>? _cache;
    /// <summary>
    /// The sections the cards were built from, which Copy and Export also read. LoadAsync points it
    /// at _cache only after a read succeeds.
    /// </summary>
    private List<MachineSection> _sections = [];

    /// <summary>
    /// One entry per section, in section order. BuildCards rebuilds it, and ApplyFilter and Layout
    /// walk it in this order.
    /// </summary>
    private readonly List<CardView> _cards = [];
    /// <summary>
    /// Starts true. The SizeChanged handler calls Layout only when the width crosses the threshold,
    /// not on every resize.
    /// </summary>
    private bool _twoColumns = true;

    /// <summary>
    /// Maps a section title as produced by HardwareDetails to a display title and an icon name. A
    /// title not listed here falls back to the section's own Title and Icon in BuildCards.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Icon)> SectionLook = new()
    {
        ["Hệ thống"]        = ("Hệ thống", "Laptop24"),
        ["Bo mạch & BIOS"]  = ("Bo mạch & BIOS", "DeveloperBoard24"),
        ["CPU"]             = ("CPU", "Gauge24"),
        ["RAM"]             = ("RAM", "Ram20"),
        ["GPU"]             = ("Card đồ họa", "VideoClip24"),
        ["Màn hình"]        = ("Màn hình", "Desktop24"),
        ["Ổ cứng"]          = ("Ổ cứng", "Storage24"),
        ["Mạng"]            = ("Mạng", "Wifi124"),
        ["Âm thanh"]        = ("Âm thanh", "Speaker224"),
        ["Camera"]          = ("Camera", "Camera24"),
        ["Thiết bị nhập"]   = ("Thiết bị nhập", "Keyboard24"),
        ["Cổng kết nối"]    = ("Cổng kết nối", "UsbPlug24"),
        ["Bảo mật"]         = ("Bảo mật", "Shield24"),
        ["Pin"]             = ("Pin", "Battery624"),
    };

    /// <summary>
    /// Accent colour per section title, used for the icon tile, accent bar, badge, group heads and
    /// sub-row rule. Unlisted titles get the fallback colour in BuildCards.
    /// </summary>
    private static readonly Dictionary<string, Color> SectionColor = new()
    {
        ["Hệ thống"]        = Color.FromRgb(14, 165, 233),
        ["Bo mạch & BIOS"]  = Color.FromRgb(139, 92, 246),
        ["CPU"]             = Color.FromRgb(59, 130, 246),
        ["RAM"]             = Color.FromRgb(16, 185, 129),
        ["GPU"]             = Color.FromRgb(249, 115, 22),
        ["Màn hình"]        = Color.FromRgb(6, 182, 212),
        ["Ổ cứng"]          = Color.FromRgb(99, 102, 241),
        ["Mạng"]            = Color.FromRgb(20, 184, 166),
        ["Âm thanh"]        = Color.FromRgb(236, 72, 153),
        ["Camera"]          = Color.FromRgb(244, 63, 94),
        ["Thiết bị nhập"]   = Color.FromRgb(168, 85, 247),
        ["Cổng kết nối"]    = Color.FromRgb(234, 179, 8),
        ["Bảo mật"]         = Color.FromRgb(239, 68, 68),
        ["Pin"]             = Color.FromRgb(34, 197, 94),
    };

    /// <summary>
    /// Good, Warn and Bad are the only colours StatusOf returns, and MakeRow uses them to tint a
    /// value badge.
    /// </summary>
    private static readonly Color Good = Color.FromRgb(22, 163, 74);
    private static readonly Color Warn = Color.FromRgb(217, 119, 6);
    private static readonly Color Bad = Color.FromRgb(220, 38, 38);

    /// <summary>
    /// One displayed row. Sub marks a raw key that started with two spaces. Parent is the index,
    /// within the same card's Rows, of the nearest non-indented row before it, or -1.
    /// </summary>
    private sealed class RowView
    {
        public required Border El;
        public required string Fold;
        public bool Sub;
        public int Parent = -1;
    }

    /// <summary>
    /// VisibleRows is written by ApplyFilter and read by Layout, so Layout must run after a filter
    /// pass.
    /// </summary>
    private sealed class CardView
    {
        public required Border El;
        public required string TitleFold;
        public required List<RowView> Rows;
        public int VisibleRows;
    }

    public HardwareDetailView()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-attached. LoadAsync returns at once when
        // _info is already set and no fresh read is requested.
        Loaded += async (_, _) => await LoadAsync(fresh: false);
        SizeChanged += (_, _) =>
        {
            // For example, a width of 1200 gives 3 chip columns, 800 gives 2 and 600 gives 1.
            HeroChips.Columns = ActualWidth >= 1100 ? 3 : ActualWidth >= 700 ? 2 : 1;
            bool two = ActualWidth >= 980;
            if (two != _twoColumns) { _twoColumns = two; Layout(); }
        };
    }

    private async Task LoadAsync(bool fresh)
    {
        // Guard that makes a repeated Loaded cheap. Only the refresh button passes fresh: true.
        if (_info != null && !fresh) return;

        Loading.Visibility = Visibility.Visible;
        Columns.Visibility = Visibility.Collapsed;
        // The buttons stay disabled while reading, so Refresh cannot start a second overlapping
        // load and Copy/Export cannot act on half-built data.
        RefreshButton.IsEnabled = CopyButton.IsEnabled = ExportButton.IsEnabled = false;
        try
        {
            // Tái dùng bản đọc gần nhất nếu có — khỏi bắt anh chờ đọc lại từ đầu
            var info = fresh || MachineInfo.Last == null
                ? await Task.Run(MachineInfo.Collect)
                : MachineInfo.Last;
            // Sections are rebuilt only on a fresh read or when no cache exists yet. Otherwise the
            // cached list is reused as is.
            if (fresh || _cache == null)
                _cache = await Task.Run(() => HardwareDetails.Build(info));
            _sections = _cache;
            _info = info;

            // Cards must exist before ApplyFilter, which reads _cards. Filtering right away also
            // applies any text already typed in the search box to the new cards.
            BuildCards();
            ApplyFilter();
            Status.Text = _info.Title + "  ·  bấm vào một dòng để sao chép giá trị.";
        }
        catch (Exception ex)
        {
            // CrashLog.Write gives back a path or null, and the path is appended to the status
            // only when it is non-null.
            string? log = CrashLog.Write(ex, "Đọc chi tiết phần cứng");
            Status.Text = "Không đọc được thông tin máy" + (log == null ? "" : $" (chi tiết: {log})");
        }
        finally
        {
            Loading.Visibility = Visibility.Collapsed;
            Columns.Visibility = Visibility.Visible;
            RefreshButton.IsEnabled = true;
            // If a fresh reload fails, _info still holds the earlier reading, so Copy and Export
            // stay enabled and act on that older data.
            CopyButton.IsEnabled = ExportButton.IsEnabled = _info != null;
        }
    }

    /// <summary>
    /// Same RGB with a new alpha, frozen before return. For example, alpha 0x26 is 38 of 255,
    /// roughly 15% opacity.
    /// </summary>
    private static SolidColorBrush Tint(Color c, byte alpha)
    {
        var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>Dựng các thẻ (card) hiển thị từ danh sách MachineSection, kèm văn bản đã chuẩn hóa của từng dòng để lọc</summary>
    private void BuildCards()
    {
        // Clearing first means a missing _info leaves no cards, so ApplyFilter finds nothing and
        // hides NoMatch.
        _cards.Clear();
        if (_info == null) return;

        BuildHero();

        foreach (var section in _sections)
        {
            // Display title and icon come from SectionLook, else from the section itself.
            var (title, icon) = SectionLook.TryGetValue(section.Title, out var look) ? look : (section.Title, section.Icon);
            var accent = SectionColor.TryGetValue(section.Title, out var ac) ? ac : Color.FromRgb(0, 120, 212);

            var iconBg = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 12, 0), Background = Tint(accent, 0x26),
                Child = new Wpf.Ui.Controls.SymbolIcon
                {
                    Symbol = IconHelper.Parse(icon), FontSize = 20, Filled = true,
                    Foreground = new SolidColorBrush(accent),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var titleBlock = new TextBlock
            {
                Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            };
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            // Card có nhiều thiết bị (USB, HDD, SSD, M.2, mạng, pin...) thì ghi chú rõ số lượng - nhìn
            // qua là biết máy có mấy cái, khỏi phải đếm dòng
            int groups = Enumerable.Range(0, section.Rows.Count).Count(i =>
                !section.Rows[i].Item1.StartsWith("  ") &&
                i + 1 < section.Rows.Count && section.Rows[i + 1].Item1.StartsWith("  "));
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(iconBg);
            // A single group or a flat list of rows shows no badge.
            if (groups > 1)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1, 8, 2),
                    Background = Tint(accent, 0x22), VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock
                    {
                        Text = $"{groups} thiết bị", FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(accent),
                    },
                };
                // The docked-right badge is added before the title because a DockPanel lets its
                // last child fill the remaining width.
                DockPanel.SetDock(badge, Dock.Right);
                head.Children.Add(badge);
            }
            head.Children.Add(titleBlock);

            var list = new StackPanel();
            var rows = new List<RowView>();
            // Index in rows of the latest non-indented row. Indented rows that appear before any
            // such row keep Parent -1.
            int lastGroup = -1;
            for (int i = 0; i < section.Rows.Count; i++)
            {
                var (rawKey, value) = section.Rows[i];
                bool sub = rawKey.StartsWith("  ");
                // Same group-head rule as the badge count, so a header row with no indented rows
                // under it is styled as a plain row.
                bool groupHead = !sub && i + 1 < section.Rows.Count && section.Rows[i + 1].Item1.StartsWith("  ");
                // firstGroup is true for a group head that is not the card's first row, and
                // MakeRow gives it extra top margin to separate groups.
                var row = MakeRow(rawKey.Trim(), value, sub, groupHead, firstGroup: !sub && rows.Count > 0 && groupHead, accent);
                list.Children.Add(row);
                // Giá trị của dòng (e.g. nhãn bộ nhớ "SK hynix - DDR4... 3200 MHz") gắn luôn vào fold của nó,
                // để gõ "3200MHz" hay "DDR4" vẫn lọc ra đúng dòng; dòng con tham chiếu dòng cha qua Parent
                rows.Add(new RowView { El = row, Fold = TextFold.Fold(rawKey + " " + value), Sub = sub, Parent = sub ? lastGroup : -1 });
                if (!sub) lastGroup = rows.Count - 1;
            }

            var accentBar = new Border
            {
                Height = 4, CornerRadius = new CornerRadius(8, 8, 0, 0),
                Background = new LinearGradientBrush(accent, Color.FromArgb(0, accent.R, accent.G, accent.B), 0),
            };
            var content = new StackPanel { Margin = new Thickness(16, 12, 16, 10), Children = { head, list } };
            var el = new Border { Style = (Style)FindResource("TiCard"), Padding = new Thickness(0), Child = new StackPanel { Children = { accentBar, content } } };

            // TitleFold holds both the display title and the raw title, so typing either "GPU" or
            // "Card đồ họa" matches the whole card.
            _cards.Add(new CardView { El = el, TitleFold = TextFold.Fold(title + " " + section.Title), Rows = rows });
        }
    }

    /// <summary>Dải đầu trang - tổng hợp kiểu CPU-Z (CPU/RAM/card màn/ổ/màn hình/pin), lấy từ ConfigSummary</summary>
    private void BuildHero()
    {
        var info = _info;
        if (info == null) return;

        HeroTitle.Text = info.Title.Length > 0 ? info.Title : "Máy tính";
        var summary = info.ConfigSummary();
        // Looks up an exact summary key. A missing key yields a null Value, which fails the
        // pattern, and "—" is treated the same, so both return "".
        string Get(string k) => summary.FirstOrDefault(r => r.Key == k).Value is { } v && v != "—" ? v : "";
        // Either key counts. A "—" value is dropped in the next statement.
        string service = summary.FirstOrDefault(r => r.Key is "Service Tag" or "Serial").Value ?? "";
        // Empty parts are filtered before joining. For example, a missing BIOS version gives
        // "Serial: X · Windows…" with no trailing separator.
        HeroSub.Text = string.Join("   ·   ", new[]
        {
            service.Length > 0 && service != "—" ? info.SerialLabel + ": " + service : "",
            info.WindowsText,
            info.BiosVersion.Length > 0 ? "BIOS " + info.BiosVersion : "",
        }.Where(x => x.Length > 0));

        HeroChips.Children.Clear();
        // Disks are picked by key prefix. When there is more than one, each line is labelled with
        // its summary key and the tile title shows the count.
        var disks = summary.Where(r => r.Key.StartsWith("SSD") || r.Key.StartsWith("HDD") || r.Key.StartsWith("Ổ cứng")).ToList();
        var screens = summary.Where(r => r.Key.StartsWith("Màn hình")).ToList();
        AddTile("CPU", "Gauge24", [("", Get("CPU"))]);
        AddTile("RAM", "Ram20", [("", Get("RAM"))]);
        AddTile("Card đồ họa", "VideoClip24", [("", Get("VGA"))]);
        AddTile(disks.Count > 1 ? $"Ổ cứng ({disks.Count})" : "Ổ cứng", "Storage24", disks.Select(d => (disks.Count > 1 ? d.Key : "", d.Value)).ToList());
        // With several screens, the lines are numbered "1.", "2." rather than keyed.
        AddTile(screens.Count > 1 ? $"Màn hình ({screens.Count})" : "Màn hình", "Desktop24", screens.Select((d, i) => (screens.Count > 1 ? $"{i + 1}." : "", d.Value)).ToList());
        AddTile("Pin", "Battery624", [("", Get("Pin"))]);
        Hero.Visibility = Visibility.Visible;
    }

    private void AddTile(string title, string icon, List<(string Key, string Value)> lines)
    {
        // Empty values are dropped, and a tile left with no lines shows one "—". For example, an
        // empty Get("Pin") gives a battery tile reading "—".
        lines = lines.Where(l => l.Value.Length > 0).ToList();
        if (lines.Count == 0) lines.Add(("", "—"));

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        head.Children.Add(new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = IconHelper.Parse(icon), FontSize = 15, Filled = true,
            Foreground = Tint(Colors.White, 0xE6), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = Tint(Colors.White, 0xCC), VerticalAlignment = VerticalAlignment.Center,
        });
        var stack = new StackPanel { Children = { head } };
        foreach (var (key, value) in lines)
        {
            var tb = new TextBlock
            {
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1),
            };
            // A dimmer, smaller key run goes before the value on the same line.
            if (key.Length > 0) tb.Inlines.Add(new System.Windows.Documents.Run(key + "  ") { Foreground = Tint(Colors.White, 0xB0), FontWeight = FontWeights.Normal, FontSize = 12 });
            tb.Inlines.Add(new System.Windows.Documents.Run(value));
            stack.Children.Add(tb);
        }

        HeroChips.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 9, 14, 10),
            Margin = new Thickness(0, 0, 8, 8), Background = Tint(Colors.White, 0x22),
            BorderBrush = Tint(Colors.White, 0x3A), BorderThickness = new Thickness(1), Child = stack,
        });
    }

    /// <summary>Dòng có giá trị là tín hiệu đỏ/vàng/xanh thì tự tô màu badge (vd màn 6-bit, kênh đơn...), giá trị khác để nguyên</summary>
    private static Color? StatusOf(string v)
    {
        // Checks run on the lower-cased value in the order Bad, Warn, Good, and the first match
        // wins. For example, a value containing both "lỗi" and "bật" is Bad. "tốt" and "uefi" must
        // match exactly, and null means the value is shown as plain text.
        string l = v.ToLowerInvariant();
        if (l.Contains("đang tắt") || l.Contains("lỗi") || l.Contains("hỏng") ||
            l.Contains("không có hoặc đang tắt") || l.StartsWith("tắt") || l.Contains("không thấy"))
            return Bad;
        if (l.Contains("cảnh báo") || l.Contains("kênh đơn") || l.Contains("không dùng độ phân giải gốc") ||
            l.Contains("có thể chỉnh lên") || l.Contains("6-bit") || l.Contains("ước tính") ||
            l.StartsWith("chưa kết nối") || l.Contains("chưa kích hoạt"))
            return Warn;
        if (l == "tốt" || l.StartsWith("bật") || l.StartsWith("có, tpm") || l.StartsWith("kênh đôi") ||
            l.StartsWith("đang kết nối") || l.StartsWith("đang bật") || l == "uefi" || l.StartsWith("đang chạy") ||
            l.StartsWith("đã kích hoạt") || l.StartsWith("có phần cứng"))
            return Good;
        return null;
    }

    private Border MakeRow(string key, string value, bool sub, bool groupHead, bool firstGroup, Color section)
    {
        var grid = new Grid();
        // The narrower key column for sub rows offsets their extra indent: 6 margin + 2 rule + 18
        // padding + 150 = 176, against 10 padding + 164 = 174 for other rows, so value columns
        // nearly line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sub ? 150 : 164) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var keyBlock = new TextBlock
        {
            Text = key, FontSize = sub ? 12.5 : 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        if (groupHead)
        {
            keyBlock.Foreground = new SolidColorBrush(section);
            keyBlock.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            keyBlock.SetResourceReference(TextBlock.ForegroundProperty, sub ? "TextFillColorTertiaryBrush" : "TextFillColorSecondaryBrush");
        }

        FrameworkElement valueEl;
        // A recognised status value becomes a tinted badge in its colour instead of plain text.
        if (StatusOf(value) is { } statusColor)
        {
            valueEl = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 1, 8, 2), Background = Tint(statusColor, 0x22),
                Child = new TextBlock { Text = value, FontSize = sub ? 12.5 : 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(statusColor) },
            };
        }
        else
        {
            var valueBlock = new TextBlock
            {
                Text = value,
                FontSize = groupHead ? 13.5 : (sub ? 12.5 : 13),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = groupHead ? FontWeights.SemiBold : FontWeights.Normal,
            };
            valueBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            valueEl = valueBlock;
        }
        Grid.SetColumn(valueEl, 1);

        grid.Children.Add(keyBlock);
        grid.Children.Add(valueEl);

        var row = new Border
        {
            Child = grid, Padding = new Thickness(sub ? 18 : 10, 6, 8, 6), Margin = new Thickness(sub ? 6 : 0, firstGroup ? 10 : 0, 0, 0),
            CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Bấm để sao chép",
        };
        // Kept so MouseLeave can restore it. Group heads carry a faint accent tint, and other rows
        // are transparent.
        Brush normalBg = groupHead ? Tint(section, 0x14) : Brushes.Transparent;
        row.Background = normalBg;
        if (sub)
        {
            // Dòng con thụt vào và kẻ vạch màu của mục bên trái, nhìn vào là biết thuộc nhóm nào
            row.BorderBrush = Tint(section, 0x55);
            row.BorderThickness = new Thickness(2, 0, 0, 0);
            row.CornerRadius = new CornerRadius(0, 6, 6, 0);
        }
        // The hover tint is stronger on group heads so the change still shows over their base
        // tint.
        var hoverBg = Tint(section, (byte)(groupHead ? 0x26 : 0x14));
        row.MouseEnter += (_, _) => row.Background = hoverBg;
        row.MouseLeave += (_, _) => row.Background = normalBg;
        // Only the value goes to the clipboard. The key appears just in the status message.
        row.MouseLeftButtonUp += (_, _) => CopyText(value, $"Đã sao chép {key}: {value}");
        return row;
    }

    // ── Lọc & sắp xếp ──────────────────────────────────────────────────────────
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // The search text is folded the same way as each row's Fold and TitleFold, so both compare
        // in one normalised form.
        string needle = TextFold.Fold(SearchBox.Text);
        int total = 0;
        foreach (var card in _cards)
        {
            // An empty search, or a hit on the card title, keeps every row in that card.
            bool titleHit = needle.Length == 0 || card.TitleFold.Contains(needle);
            var keep = new bool[card.Rows.Count];
            if (titleHit)
            {
                Array.Fill(keep, true);
            }
            else
            {
                for (int i = 0; i < card.Rows.Count; i++)
                {
                    if (!card.Rows[i].Fold.Contains(needle)) continue;
                    keep[i] = true;
                    // Only the parent is added, not sibling sub rows, so a match shows under its
                    // group label without the whole group.
                    if (card.Rows[i].Parent >= 0) keep[card.Rows[i].Parent] = true;    // hiện luôn nhãn nhóm cha của dòng tìm thấy
                }
            }

            int visible = 0;
            for (int i = 0; i < card.Rows.Count; i++)
            {
                card.Rows[i].El.Visibility = keep[i] ? Visibility.Visible : Visibility.Collapsed;
                if (keep[i]) visible++;
            }
            card.VisibleRows = visible;
            total += visible;
        }

        // Shown only when cards exist but none has a visible row. After a failed load with no
        // cards, no message appears.
        NoMatch.Visibility = total == 0 && _cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoMatch.Text = $"Không tìm thấy thông tin nào khớp với \"{SearchBox.Text.Trim()}\"";

        // Card nào bị lọc hết dòng thì layout bỏ hẳn, không để chừa chỗ trống
        Layout();
    }

    /// <summary>Chia card vào hai cột: cột nào đang thấp hơn sẽ nhận card kế tiếp; màn rộng hiện hai cột, hẹp rơi về một cột</summary>
    private void Layout()
    {
        // Both columns are emptied before re-adding because a WPF element can have only one
        // parent.
        ColLeft.Children.Clear();
        ColRight.Children.Clear();
        // In one-column mode the left column spans three grid columns, taking the room the hidden
        // right column used.
        Grid.SetColumnSpan(ColLeft, _twoColumns ? 1 : 3);
        ColRight.Visibility = _twoColumns ? Visibility.Visible : Visibility.Collapsed;

        double h1 = 0, h2 = 0;
        foreach (var card in _cards)
        {
            if (card.VisibleRows == 0) continue;          // card bị lọc hết dòng thì bỏ
            // Height in row units. For example, visible rows of 5, 2 and 4 give estimates of 8, 5
            // and 7, placed left (8), right (5), then right again (12), because 8 > 5.
            double h = card.VisibleRows + 3;              // ước lượng chiều cao: số dòng + phần đầu card
            // Ties go left, and in one-column mode every card goes left.
            if (!_twoColumns || h1 <= h2) { ColLeft.Children.Add(card.El); h1 += h; }
            else { ColRight.Children.Add(card.El); h2 += h; }
        }
    }

    // ── Sao chép & xuất ────────────────────────────────────────────────────────
    private void CopyText(string text, string done)
    {
        try
        {
            // Clipboard.SetText throws COMException when another process is holding the clipboard
            // open. That case is logged and reported instead of crashing.
            Clipboard.SetText(text);
            Status.Text = done;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            CrashLog.Write(ex, "Sao chép chi tiết phần cứng");
            Status.Text = "Clipboard đang bận, anh thử bấm lại sau giây lát.";
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The same text as Export, built from the reading and sections currently shown.
        if (_info != null) CopyText(HardwareDetails.ToText(_info, _sections), "Đã sao chép toàn bộ thông tin máy.");
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_info == null) return;
        try
        {
            // Invalid file-name characters and spaces become '_', and outer underscores are
            // trimmed. For example, "My PC" with serial "A1" gives "My_PC_A1", and an empty title
            // and serial give "", which falls back to "May".
            string name = string.Concat((_info.Title + "_" + _info.Serial)
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c)).Trim('_');
            string dir = TiDirs.Report("BaoCao");
            // The timestamp stops at minutes, so two exports in the same minute reuse the name and
            // the later write replaces the file.
            string file = Path.Combine(dir, $"{(name.Length > 0 ? name : "May")}_ChiTiet_{DateTime.Now:yyyyMMdd_HHmm}.txt");
            // UTF8Encoding(true) writes a byte-order mark, so editors read the Vietnamese text as
            // UTF-8.
            File.WriteAllText(file, HardwareDetails.ToText(_info, _sections), new System.Text.UTF8Encoding(true));
            Status.Text = "Đã xuất: " + file;
            // Opens the file with its shell-associated program. A Win32Exception from this step is
            // caught after the file has already been written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            string? log = CrashLog.Write(ex, "Xuất chi tiết phần cứng");
            Status.Text = "Không xuất được file: " + ex.Message + (log == null ? "" : $" (chi tiết: {log})");
        }
    }

    /// <summary>
    /// async void as a WPF event handler. LoadAsync catches read failures itself and reports them
    /// in Status.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(fresh: true);
}
