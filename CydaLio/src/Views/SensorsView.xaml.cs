/*
 * Shows live hardware sensor readings as a grouped list, with one row per sensor holding its
 * current value, the session minimum and maximum, and a coloured level bar. A one-second timer
 * calls Tick, which samples LiveStats and GpuMonitor, merges them with the elevated SensorHost
 * snapshot into Reading records, and then updates the min/max ranges, the kind filter, the rows,
 * the host status line and the optional CSV log, in that order. The rows are rebuilt only when the
 * filtered set of row keys changes; otherwise the existing TextBlocks and bar columns are changed
 * in place through RowView. The samplers are created on Loaded and disposed on Unloaded, so Tick
 * does nothing while they are null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CydaLio.Core;
using CydaLio.Services;

namespace CydaLio.Views;

/// <summary>
/// Cảm biến: một dòng cho một cảm biến, nhóm theo phần cứng, kèm min/max và thanh mức.
/// </summary>
public partial class SensorsView
{
    /// <summary>
    /// The first entry of TypeBox. Selecting it (index 0) turns the kind filter off in Render.
    /// </summary>
    private const string AllKinds = "Tất cả loại";

    private LiveStats? _stats;
    private GpuMonitor? _gpu;
    private StreamWriter? _csv;
    private bool _paused;
    /// <summary>
    /// Set while UpdateTypeList refills TypeBox, so the SelectionChanged events raised by that
    /// refill do not call Tick again.
    /// </summary>
    private bool _suppressFilter;
    /// <summary>
    /// When set, this text replaces the default non-admin message in UpdateHostStatus.
    /// Elevate_Click sets it.
    /// </summary>
    private string? _hostNote;

    // Brush luôn đi theo theme hiện tại (đổi giao diện là đổi màu).
    private static Brush TextBrush => Theme("TextFillColorPrimaryBrush", 0xFF1F2328);
    private static Brush MutedBrush => Theme("TextFillColorSecondaryBrush", 0xFF6E7681);
    private static Brush AccentBrush => Theme("AccentTextFillColorPrimaryBrush", 0xFF0F6CBD);
    private static Brush TrackBrush => Theme("ControlStrokeColorDefaultBrush", 0xFFE9ECEF);
    private static Brush GoodBrush => Theme("SystemFillColorSuccessBrush", 0xFF2E7D32);
    private static Brush WarnBrush => Theme("SystemFillColorCautionBrush", 0xFFB26A00);
    private static Brush BadBrush => Theme("SystemFillColorCriticalBrush", 0xFFC62828);

    /// <summary>
    /// Looks the key up on every access rather than caching it, so a theme switch is picked up on
    /// the next render. A missing resource gives a new frozen brush from the ARGB fallback.
    /// </summary>
    private static Brush Theme(string key, uint fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Freeze(fallback);

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Tick can touch the controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Session minimum and maximum per Key(r). It outlives filter changes and row rebuilds and is
    /// emptied only by Reset.
    /// </summary>
    private readonly Dictionary<string, (double min, double max)> _range = new();
    /// <summary>
    /// Maps Key(r) to the controls of the row currently shown. Rebuild refills it and UpdateRow
    /// writes through it.
    /// </summary>
    private readonly Dictionary<string, RowView> _rows = new();
    /// <summary>
    /// Newline-joined keys of the rows now on screen. Setting it to "" forces the next Render to
    /// rebuild.
    /// </summary>
    private string _structure = "";
    /// <summary>
    /// Newline-joined sorted kinds last put into TypeBox, so UpdateTypeList can skip the refill
    /// when nothing changed.
    /// </summary>
    private string _kinds = "";

    public SensorsView()
    {
        InitializeComponent();
        BuildHeader();
        _timer.Tick += (_, _) => Tick();
        // ??= creates the samplers only when they are missing, so a view that is loaded again
        // after Unloaded gets fresh ones. The immediate Tick fills the list without waiting a
        // second.
        Loaded += (_, _) =>
        {
            _stats ??= new LiveStats();
            _gpu ??= new GpuMonitor();
            Tick();
            _timer.Start();
        };
        // Stops the timer before disposing, and nulls both samplers so a late Tick hits the null
        // guard.
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            CloseLog();
            _gpu?.Dispose();
            _gpu = null;
            _stats?.Dispose();
            _stats = null;
        };
    }

    // Mỗi giây lấy mẫu một lần; khi tạm dừng danh sách đứng yên.
    private void Tick()
    {
        // While paused nothing runs, including the CSV log, and Reset or a filter change does not
        // redraw until resumed.
        if (_paused || _stats is null || _gpu is null) return;
        _stats.Sample();
        _gpu.Sample();

        List<Reading> readings = BuildReadings();
        foreach (Reading r in readings)
        {
            if (double.IsNaN(r.Value)) continue;
            string key = Key(r);
            // Min/max are kept per group, kind, unit and name, and only from real readings. NaN
            // values are skipped above, so they never pull the range. Reset empties this
            // dictionary.
            _range[key] = _range.TryGetValue(key, out var b)
                ? (Math.Min(b.min, r.Value), Math.Max(b.max, r.Value))
                : (r.Value, r.Value);
        }

        // Runs before Render so a new set of kinds, and the _structure reset that comes with it,
        // take effect in this same tick.
        UpdateTypeList(readings);
        Render(readings);
        UpdateHostStatus();
        // Logs every reading, not just the filtered ones, after the ranges and rows are updated.
        WriteLog(readings);
    }

    // Báo nguồn đọc cảm biến hiện tại; nút Admin chỉ hiện khi bấm vào có ích.
    private void UpdateHostStatus()
    {
        // There are three cases: the process is already elevated, no elevated host is wanted yet,
        // or a host is wanted and is either running, restarting or stopped.
        if (Elevation.IsAdmin)
        {
            HostText.Text = PawnIoSetup.IsInstalledCached
                ? "Đang chạy quyền Admin: đọc đủ cảm biến (cũng dùng cho Tổng quan)."
                : "Đang chạy quyền Admin nhưng chưa có driver đọc cảm biến PawnIO: chưa đọc được nhiệt độ CPU, quạt, điện áp.";
            ElevateButton.Visibility = Visibility.Collapsed;
            return;
        }
        if (!SensorHost.Wanted)
        {
            HostText.Text = _hostNote ?? "Chưa chạy bằng quyền Admin: nhiều cảm biến (CPU, bo mạch, quạt...) chưa hiện."
                                        + " Bấm để mở lại CydaLio bằng quyền Admin.";
            ElevateButton.Visibility = Visibility.Visible;
            return;
        }
        bool running = SensorHost.IsRunning;
        bool alive = SensorHost.HostAlive;
        HostText.Text = running
            ? "Đang đọc đủ cảm biến bằng quyền Admin (cũng dùng cho Tổng quan)."
            : alive
                ? "Đang đọc lại cảm biến Admin..."
                : "Tiến trình đọc cảm biến Admin đã dừng. Bấm để bật lại.";
        // The button is offered only when the host is wanted but neither running nor alive, so
        // clicking can restart it.
        ElevateButton.Visibility = running || alive ? Visibility.Collapsed : Visibility.Visible;
    }

    // Hỏi mở lại bằng quyền Admin; nếu không mở lại thì ghi chú lên dòng trạng thái.
    private void Elevate_Click(object? sender, RoutedEventArgs e)
    {
        // When Ask returns true nothing more is done here. Otherwise the note is set and Tick
        // redraws the status line at once.
        if (AdminRestart.Ask("Đọc đủ cảm biến (CPU, bo mạch, quạt...)", null)) return;
        _hostNote = "Chưa chạy bằng quyền Admin: nhiều cảm biến (CPU, bo mạch, quạt...) chưa hiện."
                    + " Bấm để mở lại CydaLio bằng quyền Admin.";
        Tick();
    }

    // Every reading carries its unit, scale, thresholds and kind — what the bar means and where it turns colour.
    private List<Reading> BuildReadings()
    {
        LiveStats stats = _stats!;
        GpuMonitor gpu = _gpu!;
        SensorSnapshot? snapshot = SensorHost.ReadSnapshot();
        string cpu = "CPU · " + LiveStats.CpuName;
        // Prefers the CPU temperature from the snapshot and falls back to stats.CpuTempC when
        // there is no snapshot or it gives none.
        double? packageTemp = snapshot is null ? null : SensorHost.CpuTemperature(snapshot);
        double temp = packageTemp ?? stats.CpuTempC;
        List<Reading> visible = [];
        visible.Add(new Reading(cpu, "Tải", stats.CpuPercent, "%", 100, 85, 95, "Tải"));
        // The scale is the base clock in MHz with a floor of 1000. For example, a 3.2 GHz base
        // gives 3200, so 4500 MHz fills the bar. Warn and Bad at 9999 keep it green at any normal
        // clock.
        visible.Add(new Reading(cpu, "Xung nhịp", stats.CpuGhzNow * 1000, "MHz",
            Math.Max(LiveStats.CpuBaseGhz * 1000, 1000), 9999, 9999, "Xung nhịp"));
        visible.Add(new Reading(cpu, "Nhiệt độ", temp, "°C", 100, 80, 95, "Nhiệt độ"));
        visible.Add(new Reading("RAM", "Đã dùng", stats.RamPercent, "%", 100, 85, 95, "Tải"));
        if (gpu.Available)
        {
            string g = "GPU · " + gpu.Name;
            visible.Add(new Reading(g, "Tải", gpu.UsagePercent, "%", 100, 85, 95, "Tải"));
            visible.Add(new Reading(g, "Nhiệt độ", gpu.TempC, "°C", 100, 80, 90, "Nhiệt độ"));
            visible.Add(new Reading(g, "VRAM đã dùng", gpu.VramUsedGb, "GB",
                gpu.VramTotalGb > 0 ? gpu.VramTotalGb : 1, 9999, 9999, "Dung lượng"));
        }
        visible.Add(new Reading("Ổ đĩa", "Thời gian bận", stats.DiskPercent, "%", 100, 85, 95, "Tải"));
        if (snapshot is not null)
        {
            // Sorting by hardware keeps each device's sensors together, so Rebuild writes one
            // header per device. The built-in rows above come first in a fixed order.
            foreach (SensorItem item in snapshot.Items.OrderBy(i => i.Hardware).ThenBy(i => i.Type).ThenBy(i => i.Name))
            {
                var gauge = Describe(item.Type, item.Value);
                visible.Add(new Reading(item.Hardware, item.Name, item.Value, gauge.Unit, gauge.Scale,
                    gauge.Warn, gauge.Bad, gauge.Name));
            }
        }
        return visible;
    }

    // What a sensor type is called, its unit, the scale its bar is drawn against and its thresholds.
    private static (string Name, string Unit, double Scale, double Warn, double Bad) Describe(string type, double value)
    {
        // No fixed ceiling for things like data or throughput: draw the value against itself so the bar
        // reads as "this is the whole of what it has shown".
        double self = Math.Max(1, Math.Abs(value) * 1.2);
        // Types with a fixed range use set scales. Thresholds of 9999 leave the bar green at
        // ordinary values. Unknown types keep their raw type name as the kind, with no unit.
        return type switch
        {
            "Temperature" => ("Nhiệt độ", "°C", 100, 80, 95),
            "Fan" => ("Quạt", "RPM", 6000, 9999, 9999),
            "Control" => ("Điều khiển quạt", "%", 100, 9999, 9999),
            "Voltage" => ("Điện áp", "V", 20, 9999, 9999),
            "Current" => ("Dòng điện", "A", 20, 9999, 9999),
            "Power" => ("Công suất", "W", 150, 9999, 9999),
            "Clock" => ("Xung nhịp", "MHz", 5000, 9999, 9999),
            "Frequency" => ("Tần số", "Hz", self, 9999, 9999),
            "Load" => ("Tải", "%", 100, 85, 95),
            "Level" => ("Mức", "%", 100, 9999, 9999),
            "Humidity" => ("Độ ẩm", "%", 100, 9999, 9999),
            "Factor" => ("Hệ số", "", self, 9999, 9999),
            "Data" => ("Dữ liệu", "GB", self, 9999, 9999),
            "SmallData" => ("Dữ liệu", "MB", self, 9999, 9999),
            "Throughput" => ("Thông lượng", "B/s", self, 9999, 9999),
            "Energy" => ("Năng lượng", "mWh", self, 9999, 9999),
            "Noise" => ("Độ ồn", "dBA", 100, 9999, 9999),
            "Flow" => ("Lưu lượng", "L/h", self, 9999, 9999),
            "Conductivity" => ("Độ dẫn", "µS/cm", self, 9999, 9999),
            "TimeSpan" => ("Thời gian", "s", self, 9999, 9999),
            _ => (type, "", self, 9999, 9999),
        };
    }

    // Loại cảm biến trong bộ lọc; chỉ dựng lại khi danh sách loại thay đổi.
    private void UpdateTypeList(List<Reading> readings)
    {
        // Each distinct kind appears once, sorted by the current culture without case. The joined
        // string is only compared and then split again.
        string list = string.Join("\n", readings.Select(r => r.Kind).Distinct().OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase));
        if (list == _kinds) return;
        _kinds = list;
        // Remembers a real kind selection (index above 0) so it can be restored after the refill.
        // When that kind is gone, the selection falls back to index 0, meaning all kinds.
        string? kept = TypeBox.SelectedIndex > 0 ? TypeBox.SelectedItem as string : null;
        _suppressFilter = true;
        TypeBox.Items.Clear();
        TypeBox.Items.Add(AllKinds);
        foreach (string k in list.Split('\n', StringSplitOptions.RemoveEmptyEntries)) TypeBox.Items.Add(k);
        int back = kept is null ? 0 : TypeBox.Items.IndexOf(kept);
        TypeBox.SelectedIndex = back < 0 ? 0 : back;
        _suppressFilter = false;
        // The kinds changed, so the visible rows may have too, and the next Render must rebuild.
        _structure = ""; // the set of visible rows has changed
    }

    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clears _structure so the newly filtered set is rebuilt even if its keys match what was
        // shown before.
        if (_suppressFilter) return;
        _structure = "";
        Tick();
    }

    // ---------------------------------------------------------------------------- building the list

    private void BuildHeader()
    {
        // MakeCells creates cells only for the first four columns, so the fifth header cell, over
        // the bar column, is added by hand below.
        foreach (TextBlock c in MakeCells(ColumnHeader, true, "CẢM BIẾN", "HIỆN TẠI", "MIN", "MAX", "MỨC"))
            c.FontSize = 11;
        var level = new TextBlock { Text = "MỨC", Style = (Style)FindResource("TiConsoleKey"), FontSize = 11, Foreground = MutedBrush };
        Grid.SetColumn(level, 4);
        ColumnHeader.Children.Add(level);
    }

    // Three numbers, a bar, grouped. Rebuilt only when the shape changes.
    private void Render(List<Reading> readings)
    {
        // Index 0 is the all-kinds entry and -1 means no selection; in both cases every reading is
        // kept. Otherwise the kind must match exactly.
        var visible = readings.Where(r =>
            TypeBox.SelectedIndex <= 0 || r.Kind == (string)TypeBox.SelectedItem).ToList();

        // The shape is the ordered list of keys, so a sensor appearing or vanishing, or a new
        // order, triggers a rebuild, while a change in value does not.
        string shape = string.Join("\n", visible.Select(Key));
        if (shape != _structure)
        {
            _structure = shape;
            Rebuild(visible);
        }

        foreach (Reading r in visible)
        {
            if (!_rows.TryGetValue(Key(r), out RowView? rv)) continue;
            UpdateRow(rv, r);
        }
    }

    private void Rebuild(List<Reading> visible)
    {
        // Old rows and their dictionary entries are thrown away together so _rows never points at
        // controls that are no longer shown.
        RowsHost.Children.Clear();
        _rows.Clear();
        string? group = null;
        foreach (Reading r in visible)
        {
            // A header is added each time the group changes from the previous reading, so a group
            // that is not contiguous would get a second header.
            if (r.Group != group)
            {
                group = r.Group;
                RowsHost.Children.Add(new TextBlock
                {
                    Text = r.Group.ToUpperInvariant(),
                    Style = (Style)FindResource("TiConsoleHeader"),
                    Foreground = AccentBrush,
                    Margin = new Thickness(0, 14, 0, 6),
                });
            }

            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            // Only the name is filled now; the value, min and max cells start empty and are set by
            // the UpdateRow call that follows in Render.
            List<TextBlock> cells = MakeCells(grid, false, r.Name, "", "", "", "");
            var rv = new RowView { Current = cells[1], Min = cells[2], Max = cells[3] };
            rv.FillCol = new ColumnDefinition();
            rv.RestCol = new ColumnDefinition();
            // The fill and the rest are two star columns, so their widths work as proportions of
            // the bar, not as pixels.
            var track = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center };
            track.ColumnDefinitions.Add(rv.FillCol);
            track.ColumnDefinitions.Add(rv.RestCol);
            rv.Fill = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(3, 0, 0, 3) };
            Grid.SetColumn(rv.Fill, 0);
            track.Children.Add(rv.Fill);
            var bar = new System.Windows.Controls.Border
            {
                Background = TrackBrush,
                CornerRadius = new CornerRadius(3),
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Child = track,
            };
            Grid.SetColumn(bar, 4);
            grid.Children.Add(bar);

            _rows[Key(r)] = rv;
            RowsHost.Children.Add(grid);
        }
    }

    // Only the cells that changed are written — the list does not flicker every second.
    private void UpdateRow(RowView rv, Reading r)
    {
        // The range is taken from _range; a key never seen with a real value shows "—" for both
        // min and max.
        bool has = !double.IsNaN(r.Value);
        (double min, double max) range = _range.TryGetValue(Key(r), out var found)
            ? found
            : (double.NaN, double.NaN);

        string current = has ? Fmt(r.Value) + " " + r.Unit : "—";
        if (rv.Current.Text != current) rv.Current.Text = current;
        if (rv.Min.Text != Fmt(range.min)) rv.Min.Text = Fmt(range.min);
        if (rv.Max.Text != Fmt(range.max)) rv.Max.Text = Fmt(range.max);

        Brush level = has ? LevelBrush(r.Value, r.Warn, r.Bad) : MutedBrush;
        if (!ReferenceEquals(rv.Current.Foreground, level)) rv.Current.Foreground = level;
        // The bar fill always takes the same brush as the current value text.
        rv.Fill.Background = level;

        // The value is turned into a percentage of Scale and clamped to 0–100. For example, 72 °C
        // on a scale of 100 gives a fill of 72* and a rest of 28*. Negative values give 0.
        double fraction = has ? Math.Clamp(r.Value / r.Scale * 100, 0, 100) : 0;
        // Each share has a floor of 0.001 so neither column ever gets a zero star width, even at
        // 0% or 100%.
        rv.FillCol.Width = new GridLength(Math.Max(fraction, 0.001), GridUnitType.Star);
        rv.RestCol.Width = new GridLength(Math.Max(100 - fraction, 0.001), GridUnitType.Star);
    }

    /// <summary>
    /// Both checks are inclusive. For a load with Warn 85 and Bad 95, 85 is shown amber and 95 is
    /// shown red.
    /// </summary>
    private static Brush LevelBrush(double value, double warn, double bad) =>
        value >= bad ? BadBrush : value >= warn ? WarnBrush : GoodBrush;

    // Group, kind, unit and name together, so same-named sensors of different types stay apart.
    private static string Key(Reading r) => r.Group + "|" + r.Kind + "|" + r.Unit + "|" + r.Name;

    /// <summary>
    /// Values of 100 or more drop their decimals, so 1234.6 gives "1235". Smaller ones keep one
    /// optional decimal, so 3.14 gives "3.1" and 5.0 gives "5".
    /// </summary>
    private static string Fmt(double v) =>
        double.IsNaN(v) ? "—" : v.ToString(Math.Abs(v) >= 100 ? "0" : "0.#", CultureInfo.CurrentCulture);

    // ---------------------------------------------------------------------------- actions

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        PauseButton.Content = _paused ? "Tiếp tục" : "Tạm dừng";
        StatusText.Text = _paused ? "Đã tạm dừng" : "";
    }

    /// <summary>
    /// Clearing the ranges makes the next real reading the new min and max. The row text changes
    /// here only if Tick is not paused.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) { _range.Clear(); Tick(); }

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        // The same button both starts and stops logging. If _csv is set, the click closes the log.
        if (_csv is not null) { CloseLog(); return; }
        try
        {
            string path = Path.Combine(TiDirs.Report("BaoCao"), $"CamBien_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // The file is overwritten rather than appended to, and is written as UTF-8 with a
            // byte-order mark. If opening fails, the error goes to CrashLog and _csv stays null.
            _csv = new StreamWriter(path, false, new System.Text.UTF8Encoding(true));
            _csv.WriteLine("Thời gian,Nhóm,Cảm biến,Giá trị,Đơn vị");
            LogButton.Content = "Dừng ghi log";
            StatusText.Text = "Đang ghi: " + path;
        }
        catch (Exception ex) { CrashLog.Write(ex, "Ghi log cảm biến"); StatusText.Text = "Không ghi được file log."; }
    }

    private void WriteLog(List<Reading> readings)
    {
        if (_csv is null) return;
        // The time and the values use the invariant culture, so the decimal separator is always
        // '.' and never collides with the comma field separator. NaN is written as an empty field.
        string when = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (Reading r in readings)
        {
            string value = double.IsNaN(r.Value) ? "" : r.Value.ToString("0.###", CultureInfo.InvariantCulture);
            _csv.WriteLine($"{when},{Csv(r.Group)},{Csv(r.Name)},{value},{r.Unit}");
        }
        // Flushing every tick puts each sample on disk right away instead of leaving it in the
        // writer's buffer.
        _csv.Flush();
    }

    private void CloseLog()
    {
        if (_csv is null) return;
        _csv.Dispose();
        _csv = null;
        LogButton.Content = "Ghi log CSV";
        StatusText.Text = "";
    }

    /// <summary>
    /// Wraps in double quotes any field that contains a comma. Only group and name go through it.
    /// </summary>
    private static string Csv(string s) => s.Contains(',') ? "\"" + s + "\"" : s;

    // ---------------------------------------------------------------------------- grid building

    private static List<TextBlock> MakeCells(Grid grid, bool isHeader, string name, string current, string min, string max, string level)
    {
        // The five column widths are shared by the header and every row, so the columns line up.
        // Column 4 holds the level bar or its header.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 180 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

        Style style = (Style)System.Windows.Application.Current.FindResource(isHeader ? "TiConsoleKey" : "TiConsoleValue");
        string[] texts = [name, current, min, max, level];
        List<TextBlock> cells = [];
        // Only four TextBlocks are made, and the fifth text, level, is not used. The returned list
        // is indexed 0 to 3 by callers.
        for (int i = 0; i < 4; i++)
        {
            var tb = new TextBlock { Text = texts[i], Style = style, TextWrapping = TextWrapping.NoWrap };
            // Name and current value in the main colour; the header and min/max are muted.
            tb.Foreground = isHeader ? MutedBrush : i < 2 ? TextBrush : MutedBrush;
            if (i >= 1) tb.HorizontalAlignment = HorizontalAlignment.Right;
            if (i >= 1) tb.Margin = new Thickness(0, 2, 16, 2);
            Grid.SetColumn(tb, i);
            grid.Children.Add(tb);
            cells.Add(tb);
        }
        return cells;
    }

    private static Brush Freeze(uint argb)
    {
        // Splits the packed 0xAARRGGBB value into alpha, red, green and blue by shifting, then
        // freezes the brush so it cannot be changed afterwards.
        SolidColorBrush brush = new(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Scale is the value that fills the bar, and Warn and Bad are the inclusive colour thresholds.
    /// Kind drives the filter and is part of Key.
    /// </summary>
    private sealed record Reading(string Group, string Name, double Value, string Unit,
        double Scale, double Warn, double Bad, string Kind);

    /// <summary>
    /// Holds the parts of one row that UpdateRow changes each second, so those updates never have
    /// to search the visual tree.
    /// </summary>
    private sealed class RowView
    {
        public TextBlock Current = null!;
        public TextBlock Min = null!;
        public TextBlock Max = null!;
        public System.Windows.Controls.Border Fill = null!;
        public ColumnDefinition FillCol = null!;
        public ColumnDefinition RestCol = null!;
    }
}
