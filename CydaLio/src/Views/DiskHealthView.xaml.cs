/*
 * Builds a disk health page entirely in code: it lists the physical disks from DiskCatalog, shows
 * one selected disk in detail, and adds SMART data once an elevated read has returned it. Load
 * fills _disks and resets the selection, then BuildDiskButtons and ShowDisk rebuild the visuals
 * from scratch. ReadSmartAsync sends every disk number to Elevation.RunAsync, parses the JSON
 * reply into _smart and redraws. ShowDisk then assembles the health ring, info tiles, partition
 * bar and SMART table for the selected disk. Every card looks up _smart by disk number, so a disk
 * with no entry shows dashes and hints.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CydaLio.Core;
using CydaLio.Navigation;
using CydaLio.Views.Dashboard;

namespace CydaLio.Views;

/// <summary>Trang Sức khỏe ổ cứng: thông tin từng ổ cùng dung lượng từng phân vùng có ký tự ổ.</summary>
public partial class DiskHealthView : UserControl
{
    /// <summary>
    /// The ReadSmart button is hidden when already elevated. In that case SMART is read at once,
    /// after Load, because the read takes its targets from _disks.
    /// </summary>
    public DiskHealthView()
    {
        InitializeComponent();
        bool admin = Elevation.IsAdmin;
        ReadSmartButton.Content = "Đọc SMART (cần Admin)";
        ReadSmartButton.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        SmartHintText.Text = admin
            ? "Đang chạy quyền Admin: SMART tự đọc khi mở trang, bấm Làm mới để đọc lại."
            : "Sức khỏe, nhiệt độ và SMART đọc từ ổ thật khi bấm Đọc SMART (Windows sẽ hỏi quyền Admin).";
        Load();
        if (admin) ReadSmartAsync();
    }

    // SMART thật đọc được từ ổ, khóa theo số ổ. Chỉ có sau khi đọc SMART với quyền Admin.
    private readonly Dictionary<int, DiskSmart> _smart = new();
    /// <summary>
    /// Returns null when no SMART entry exists for this disk number. The cards treat that as "not
    /// read yet".
    /// </summary>
    private DiskSmart? Smart(PhysicalDiskInfo d) => _smart.GetValueOrDefault(d.Number);

    /// <summary>
    /// Ordered with the disk holding the system volume first, then by number. _selected indexes
    /// this list and is reset to 0 on every Load.
    /// </summary>
    private List<PhysicalDiskInfo> _disks = new();
    private int _selected;

    /// <summary>
    /// The status of a row in the SMART table. SmartCard turns each value into a label and a
    /// colour.
    /// </summary>
    private enum AttrState { Good, Warn, Bad }

    /// <summary>
    /// Volume i takes colour i modulo 6 in both the capacity bar and the legend rows, so each
    /// volume's segment and its row match. A seventh volume reuses the first colour.
    /// </summary>
    private static readonly Color[] VolumeColors =
    [
        Color.FromRgb(37, 99, 235), Color.FromRgb(245, 158, 11), Color.FromRgb(22, 163, 74),
        Color.FromRgb(168, 85, 247), Color.FromRgb(219, 39, 119), Color.FromRgb(6, 182, 212),
    ];
    /// <summary>
    /// Grey used for the bar segment that covers disk space not taken by any lettered volume.
    /// </summary>
    private static readonly Color OtherColor = Color.FromRgb(148, 163, 184);

    /// <summary>Đọc lại danh sách ổ và thông tin phân vùng.</summary>
    private void Load()
    {
        // On a typical system directory the root is "C:\", and trimming the backslash gives "C:".
        // That value is compared case-insensitively with each volume's Letter to move the system
        // disk to the front.
        string systemDrive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
        _disks = DiskCatalog.Enumerate()
            .OrderByDescending(d => d.Volumes.Any(v => v.Letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(d => d.Number).ToList();
        _selected = 0;
        BuildDiskButtons();
        ShowDisk();
    }

    /// <summary>Đọc lại danh sách ổ; nếu đang chạy quyền Admin thì đọc lại SMART.</summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Load does not clear _smart. Earlier SMART results therefore still show for disks whose
        // number is unchanged, even when not elevated.
        Load();
        if (Elevation.IsAdmin) _ = ReadSmartAsync();
    }

    /// <summary>Đọc SMART thật của ổ bằng bộ đọc chạy quyền Admin.</summary>
    private async void ReadSmart_Click(object sender, RoutedEventArgs e) => await ReadSmartAsync();

    private async Task ReadSmartAsync()
    {
        // Each target is "number|bus", for example "0|NVMe". Disks with a negative number are
        // skipped, and if none remain no elevated request is made.
        string[] targets = _disks.Where(d => d.Number >= 0).Select(d => $"{d.Number}|{d.Bus}").ToArray();
        if (targets.Length == 0) return;
        var res = await Elevation.RunAsync("disk-smart", targets);
        // On failure res.Message is shown as the error text and the existing _smart is left
        // untouched.
        if (!res.Success)
        {
            MessageBox.Show(Window.GetWindow(this), res.Message, "Đọc SMART", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // A JSON "null" reply becomes an empty list, which clears all SMART data. Duplicate
            // numbers keep the last entry.
            var parsed = JsonSerializer.Deserialize<List<DiskSmart>>(res.Message) ?? new();
            // Cleared only after parsing succeeds, so bad JSON never wipes earlier results.
            _smart.Clear();
            foreach (var s in parsed) _smart[s.Number] = s;
        }
        catch (JsonException ex)
        {
            CrashLog.Write(ex, "Đọc kết quả SMART");
            MessageBox.Show(Window.GetWindow(this), "Không đọc được kết quả SMART.", "Đọc SMART", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only the detail area is redrawn. The disk buttons do not depend on SMART data.
        ShowDisk();
    }

    private void BuildDiskButtons()
    {
        DisksHost.Children.Clear();
        // With no disks only a hint is shown. ShowDisk also returns early on an empty list, so
        // _selected is never used.
        if (_disks.Count == 0)
        {
            DisksHost.Children.Add(Hint("Không tìm thấy ổ cứng nào."));
            return;
        }
        for (int i = 0; i < _disks.Count; i++)
        {
            var d = _disks[i];
            // A per-iteration copy, so each click handler captures its own index and not the final
            // loop value.
            int index = i;
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new Wpf.Ui.Controls.SymbolIcon
            {
                Symbol = IconHelper.Parse(d.Removable || d.Bus == "USB" ? "UsbStick24" : "Storage24"),
                FontSize = 18,
                Margin = new Thickness(0, 0, 8, 0),
            });
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = d.Model, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = $"{d.KindText} · {SizeText(d.SizeGb)}", FontSize = 11, Opacity = 0.75 });
            content.Children.Add(text);
            var button = new Wpf.Ui.Controls.Button
            {
                Content = content,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 8, 14, 8),
                Appearance = i == _selected ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary,
            };
            // Rebuilds all buttons so that only the newly selected one carries the Primary
            // appearance, then redraws the details.
            button.Click += (_, _) => { _selected = index; BuildDiskButtons(); ShowDisk(); };
            DisksHost.Children.Add(button);
        }
    }

    private void ShowDisk()
    {
        // Every call rebuilds the details from nothing. Switching disks or receiving SMART data
        // never leaves stale cards behind.
        DetailHost.Children.Clear();
        if (_disks.Count == 0) return;
        var d = _disks[_selected];

        // Hàng trên: vòng sức khỏe + thông số chính.
        var top = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The health card gets a fixed 300 px column and the info card takes the rest.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.Children.Add(HealthCard(d));
        var info = InfoCard(d);
        Grid.SetColumn(info, 1);
        top.Children.Add(info);

        DetailHost.Children.Add(top);
        DetailHost.Children.Add(PartitionCard(d));
        DetailHost.Children.Add(SmartCard(d));
    }

    // ----- Vòng cung sức khỏe + nhiệt độ -----
    private FrameworkElement HealthCard(PhysicalDiskInfo d)
    {
        var s = Smart(d);
        // Stays null when no SMART data exists or when the reader gave no percentage. The ring
        // then targets 0 and the number shows a dash.
        int? health = s?.HealthPercent;
        bool warning = s is { Warning: true };

        var card = Card(new Thickness(0, 0, 12, 0));
        // The ring is 220 px inside a 270 px tall host, which leaves room for the temperature row
        // at the bottom of the card.
        const double numberSize = 220, ringRoom = 270;
        var ringHost = new Grid { Height = ringRoom };
        var ring = new RingGauge
        {
            Width = numberSize, Height = numberSize,
            ArcBrush = HealthBrush(), VerticalAlignment = VerticalAlignment.Top,
        };
        ringHost.Children.Add(ring);
        // The value is only passed to the ring after it has loaded, so the gauge receives it once
        // it is in the visual tree.
        ring.Loaded += (_, _) => ring.SetTarget(health ?? 0);

        var center = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, (ringRoom - numberSize) / 2 + 43, 0, 0),
        };
        center.Children.Add(Text("SỨC KHỎE", 12, FontWeights.SemiBold, "TextFillColorSecondaryBrush",
            System.Windows.HorizontalAlignment.Center));
        var num = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        num.Children.Add(Text(health.HasValue ? $"{health}" : "—", 44, FontWeights.Bold, "TextFillColorPrimaryBrush"));
        if (health.HasValue)
            num.Children.Add(Text("%", 20, FontWeights.SemiBold, "TextFillColorPrimaryBrush"));
        center.Children.Add(num);

        // Unknown covers: nothing read, a reader error, or neither a percentage nor a warning. For
        // example, data with no HealthPercent and Warning false shows "not enough data" in grey.
        bool unknown = s is null || s.Error.Length > 0 || (!health.HasValue && !warning);
        string status = s is null ? "Chưa đọc SMART"
            : s.Error.Length > 0 ? "Không đọc được"
            : warning ? "Có cảnh báo"
            : !health.HasValue ? "Chưa đủ dữ liệu"
            : "Tốt";
        // Grey is used only when the state is unknown and there is no warning. Any warning turns
        // the text amber, even alongside an error. Otherwise it is green.
        Color statusColor = unknown && !warning ? Color.FromRgb(100, 116, 139)   // xám
            : warning ? Color.FromRgb(217, 119, 6)    // vàng
            : Color.FromRgb(22, 163, 74);   // xanh
        center.Children.Add(new TextBlock
        {
            Text = status, FontSize = 15, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(statusColor),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = numberSize - 20,
        });
        ringHost.Children.Add(center);

        // Nhiệt độ ở chân thẻ
        var bottom = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // 70 °C or more turns the icon and text red. Below that, or with no reading, they stay
        // green while the text shows a dash.
        var tempBrush = new SolidColorBrush(s?.TempC is >= 70 ? Color.FromRgb(220, 38, 38) : Color.FromRgb(22, 163, 74));
        bottom.Children.Add(new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = Wpf.Ui.Controls.SymbolRegular.TemperatureHigh24,
            FontSize = 20,
            Foreground = tempBrush,
        });
        bottom.Children.Add(new TextBlock
        {
            Text = s?.TempC is { } t ? $"{t:0} °C" : "— °C",
            FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = tempBrush,
            Margin = new Thickness(4, 0, 0, 0),
        });
        ringHost.Children.Add(bottom);

        card.Child = ringHost;
        return card;
    }

    // ----- Tên ổ, số serial, firmware, kết nối, dung lượng -----
    private FrameworkElement InfoCard(PhysicalDiskInfo d)
    {
        var card = Card(new Thickness(0));
        var stack = new StackPanel();
        stack.Children.Add(Text(d.Model, 20, FontWeights.SemiBold, "TextFillColorPrimaryBrush"));
        stack.Children.Add(Hint($"Ổ số {d.Number} · {d.KindText} · {SizeText(d.SizeGb)}" + (d.Removable ? " · Ổ tháo rời" : "")));

        // Four columns with eight tiles give two rows of equal-sized cells.
        var grid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 16, 0, 0) };
        var s = Smart(d);
        // Each SMART value shows a dash when missing. Hours and cycles use the current culture's
        // thousands grouping, and terabytes keep at most one decimal.
        grid.Children.Add(Tile("Clock24", "Giờ đã chạy", s?.PowerOnHours is { } hh ? $"{hh:N0} giờ" : "—"));
        grid.Children.Add(Tile("Power24", "Số lần bật", s?.PowerCycles is { } pc ? $"{pc:N0}" : "—"));
        grid.Children.Add(Tile("ArrowUpload24", "Dữ liệu đã ghi", s?.WrittenTb is { } w ? $"{w:0.#} TB" : "—"));
        grid.Children.Add(Tile("ArrowDownload24", "Dữ liệu đã đọc", s?.ReadTb is { } r ? $"{r:0.#} TB" : "—"));
        grid.Children.Add(Tile("Storage24", "Dung lượng", SizeText(d.SizeGb)));
        // Empty strings from the disk catalog show as a dash so that no tile is left blank.
        grid.Children.Add(Tile("PlugConnected20", "Chuẩn kết nối", d.Bus.Length > 0 ? d.Bus : "—"));
        grid.Children.Add(Tile("Code24", "Firmware", d.Firmware.Length > 0 ? d.Firmware : "—"));
        grid.Children.Add(Tile("NumberSymbol24", "Số serial", d.Serial.Length > 0 ? d.Serial : "—"));
        stack.Children.Add(grid);

        card.Child = stack;
        return card;
    }

    // ----- Thanh phân vùng + chú thích từng phân vùng -----
    private FrameworkElement PartitionCard(PhysicalDiskInfo d)
    {
        var card = Card(new Thickness(0, 12, 0, 0));
        var stack = new StackPanel();
        stack.Children.Add(Text("Phân vùng", 16, FontWeights.SemiBold, "TextFillColorPrimaryBrush"));
        stack.Children.Add(Hint("Bố cục ổ theo dung lượng. Phần xám là phân vùng hệ thống ẩn (EFI, Recovery...) hoặc vùng trống."));

        // Thanh dung lượng chia theo phân vùng
        var bar = new Grid { Height = 28, Margin = new Thickness(0, 12, 0, 12) };
        bar.ClipToBounds = true;
        // Any space not covered by lettered volumes counts as hidden. For example, a 512 GB disk
        // with volumes of 200 and 300 GB leaves 12 GB. The value is clamped at 0 when the volumes
        // add up to more than the disk.
        double hidden = Math.Max(0, d.SizeGb - d.Volumes.Sum(v => v.TotalGb));
        var segments = d.Volumes.Select((v, i) => (size: v.TotalGb, color: VolumeColors[i % VolumeColors.Length],
            tip: $"{v.Letter} {v.Label} · {SizeText(v.TotalGb)}")).ToList();
        // Hidden space of 0.5 GB or less is dropped, so rounding differences do not draw a sliver.
        if (hidden > 0.5)
            segments.Add((hidden, OtherColor, "Khác · " + SizeText(hidden)));
        for (int i = 0; i < segments.Count; i++)
        {
            // Star widths make each segment proportional to its size. The 0.01 floor still gives a
            // zero-size volume a tiny positive weight.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(segments[i].size, 0.01), GridUnitType.Star) });
            var seg = new Border
            {
                Background = new SolidColorBrush(segments[i].color),
                ToolTip = segments[i].tip,
                Margin = new Thickness(0, 0, i < segments.Count - 1 ? 2 : 0, 0),
                CornerRadius = new CornerRadius(i == 0 ? 6 : 0, i == segments.Count - 1 ? 6 : 0,
                    i == segments.Count - 1 ? 6 : 0, i == 0 ? 6 : 0),
            };
            Grid.SetColumn(seg, i);
            bar.Children.Add(seg);
        }
        stack.Children.Add(bar);

        if (d.Volumes.Count == 0)
            stack.Children.Add(Hint("Ổ này không có phân vùng nào có ký tự ổ."));
        // Legend rows cover lettered volumes only, so the grey hidden segment has no row.
        for (int i = 0; i < d.Volumes.Count; i++)
            stack.Children.Add(VolumeRow(d.Volumes[i], VolumeColors[i % VolumeColors.Length]));

        card.Child = stack;
        return card;
    }

    private FrameworkElement VolumeRow(VolumeInfo v, Color color)
    {
        var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });

        row.Children.Add(new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var labelStack = new StackPanel { Margin = new Thickness(6, 0, 12, 0) };
        labelStack.Children.Add(Text($"{v.Letter}  {(v.Label.Length > 0 ? v.Label : "Ổ cục bộ")}", 14, FontWeights.SemiBold, "TextFillColorPrimaryBrush"));
        labelStack.Children.Add(Text(v.FileSystem, 11, FontWeights.Normal, "TextFillColorSecondaryBrush"));
        Grid.SetColumn(labelStack, 1);
        row.Children.Add(labelStack);

        // Thanh đã dùng / còn trống của phân vùng
        Color barColor = v.UsedPercent >= 90 ? Color.FromRgb(220, 38, 38)
            : v.UsedPercent >= 75 ? Color.FromRgb(217, 119, 6)
            : color;
        var track = new Border { Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(26, 100, 116, 139)) };
        var barFill = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(barColor) };
        var trackGrid = new Grid();
        trackGrid.Children.Add(track);
        trackGrid.Children.Add(barFill);
        // The fill width is set from the measured track width every time it changes. For example,
        // a 400 px track at 62.5% used gets a 250 px fill, and values outside 0–100 are clamped.
        trackGrid.SizeChanged += (_, e) => barFill.Width = e.NewSize.Width * Math.Clamp(v.UsedPercent, 0, 100) / 100.0;
        Grid.SetColumn(trackGrid, 2);
        row.Children.Add(trackGrid);

        // Sizes are rounded to whole GB here, unlike SizeText, and are not switched to TB.
        var info = Text($"{v.UsedGb:0} / {v.TotalGb:0} GB  ({v.UsedPercent:0}%)", 13, FontWeights.Normal, "TextFillColorSecondaryBrush", System.Windows.HorizontalAlignment.Right);
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(info, 3);
        row.Children.Add(info);
        return row;
    }

    // ----- SMART thật đọc từ ổ, hoặc hướng dẫn khi chưa bấm đọc -----
    private FrameworkElement SmartCard(PhysicalDiskInfo d)
    {
        var card = Card(new Thickness(0, 12, 0, 0));
        var stack = new StackPanel();
        var s = Smart(d);
        stack.Children.Add(Text("Thuộc tính SMART", 16, FontWeights.SemiBold, "TextFillColorPrimaryBrush"));
        if (s is null)
        {
            stack.Children.Add(Hint("Chưa đọc. Bấm \"Đọc SMART\" ở trên để đọc thuộc tính thật của ổ."));
        }
        else if (s.Error.Length > 0)
        {
            stack.Children.Add(Hint("Không đọc được SMART: " + s.Error));
        }
        else
        {
            // The explanatory sentence depends on Source. "ATA SMART" means an attribute table. A
            // Source starting with "Windows Storage" means only a few values were available. Any
            // other source is described as an NVMe health log.
            stack.Children.Add(Hint("Nguồn: " + s.Source + ". " + (s.Source == "ATA SMART"
                ? "Các giá trị lấy từ bảng thuộc tính của ổ (ID · tên · giá trị thô)."
                : s.Source.StartsWith("Windows Storage")
                    ? "Driver chặn đọc Health Log, chỉ lấy được vài số từ Windows. Muốn đủ thông tin cần đổi chế độ SATA trong BIOS (RST → AHCI) hoặc dùng driver NVMe chuẩn."
                    : "Lấy từ Health Log của ổ NVMe.")));
        }

        // Without SMART data the list is empty and the table has no rows. A non-zero Id is shown
        // as two hex digits, for example 5 becomes "05 · name". Only Warn and Good states are
        // produced here.
        var attrs = (s?.Attrs ?? new()).Select(a => (
            name: a.Id == 0 ? a.Name : $"{a.Id:X2} · {a.Name}",
            val: a.Value,
            state: a.Warn ? AttrState.Warn : AttrState.Good)).ToArray();

        var table = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        for (int i = 0; i < attrs.Length; i++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Even rows get a shaded band spanning all three columns, added before the cells so it
            // sits behind them.
            if (i % 2 == 0)
            {
                var band = new Border { CornerRadius = new CornerRadius(4) };
                band.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
                Grid.SetRow(band, i);
                Grid.SetColumnSpan(band, 3);
                table.Children.Add(band);
            }
            var name = Text(attrs[i].name, 13, FontWeights.Normal, "TextFillColorPrimaryBrush");
            name.Margin = new Thickness(10, 6, 0, 6);
            var val = Text(attrs[i].val, 13, FontWeights.SemiBold, "TextFillColorPrimaryBrush");
            val.Margin = new Thickness(0, 6, 0, 6);
            var (label, lcolor) = attrs[i].state switch
            {
                AttrState.Good => ("● Tốt", Color.FromRgb(22, 163, 74)),
                AttrState.Warn => ("● Lưu ý", Color.FromRgb(217, 119, 6)),
                _ => ("● Xấu", Color.FromRgb(220, 38, 38)),
            };
            var status = new TextBlock
            {
                Text = label, FontSize = 13,
                Foreground = new SolidColorBrush(lcolor),
                Margin = new Thickness(0, 6, 0, 6),
            };
            Grid.SetRow(name, i);
            Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            Grid.SetRow(status, i); Grid.SetColumn(status, 2);
            table.Children.Add(name);
            table.Children.Add(val);
            table.Children.Add(status);
        }
        stack.Children.Add(table);

        card.Child = stack;
        return card;
    }

    private FrameworkElement Tile(string icon, string label, string value)
    {
        var tile = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 8, 8),
        };
        // Bound as a dynamic resource reference, so the tile background follows theme changes.
        tile.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");

        var body = new StackPanel();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var symbol = new Wpf.Ui.Controls.SymbolIcon { Symbol = IconHelper.Parse(icon), FontSize = 14, Margin = new Thickness(0, 0, 6, 0) };
        // The accent brush is looked up once, unlike the other brushes here. If the key is missing
        // the icon keeps its default foreground.
        if (TryFindResource("AccentTextFillColorPrimaryBrush") is System.Windows.Media.Brush accent)
            symbol.Foreground = accent;
        header.Children.Add(symbol);
        header.Children.Add(Text(label, 12, FontWeights.Normal, "TextFillColorSecondaryBrush"));
        body.Children.Add(header);
        var v = Text(value, 15, FontWeights.SemiBold, "TextFillColorPrimaryBrush");
        // Long values such as serial numbers are cut with an ellipsis. The tooltip still shows the
        // full value.
        v.TextTrimming = TextTrimming.CharacterEllipsis;
        v.ToolTip = value;
        v.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(v);

        tile.Child = body;
        return tile;
    }

    private Border Card(Thickness margin)
    {
        return new Border
        {
            Style = (Style)FindResource("WelveLia"),
            Margin = margin,
            Padding = new Thickness(20, 16, 20, 16),
        };
    }

    private static TextBlock Text(string text, double size, FontWeight weight, string brushKey,
        System.Windows.HorizontalAlignment align = System.Windows.HorizontalAlignment.Left)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight,
            HorizontalAlignment = align,
            TextWrapping = TextWrapping.Wrap,
        };
        // A resource reference rather than a fixed brush, so the text colour updates when the
        // theme's brush changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    private static TextBlock Hint(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return t;
    }

    private static Brush HealthBrush()
    {
        var brush = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromRgb(34, 197, 94), 0), new(Color.FromRgb(16, 185, 129), 0.5), new(Color.FromRgb(6, 182, 212), 1),
        }, new System.Windows.Point(0, 1), new System.Windows.Point(1, 0));
        // Frozen brushes cannot be changed and can be shared. A new one is created for each health
        // card.
        brush.Freeze();
        return brush;
    }

    private static string SizeText(double gb)
    {
        // Sizes of 1000 GB or more are divided by 1024 and shown as TB. For example, 2000 becomes
        // "1.95 TB", while 512.4 gives "512 GB". Zero or negative sizes show a dash.
        if (gb >= 1000) return $"{gb / 1024:0.##} TB";
        return gb > 0 ? $"{gb:0} GB" : "—";
    }
}
