using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace CydaLio.Views;

/// <summary>Mục lịch sử pin: hoặc là sự kiện (dòng <see cref="Type"/>) hoặc là báo cáo.</summary>
internal class BatEntry
{
    public DateTime Time;
    public string Type = "";
    public TimeSpan Dur;
    public bool Ac;
    public double Charge, Full;

    /// <summary>% sạc hiệu lực tại điểm này; -1 nếu không có số liệu.</summary>
    public double Pct => Full > 0 ? Math.Min(100, Math.Max(0, Charge * 100 / Full)) : -1;
    /// <summary>
    /// "inactive" also contains "active", so it must be excluded explicitly.
    /// </summary>
    public bool IsActive { get { string t = Type.ToLowerInvariant(); return t.Contains("active") && !t.Contains("inactive"); } }
    public bool IsReport => Type.IndexOf("Report", StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>Một ngày trong báo cáo pin.</summary>
internal class BatDay
{
    public DateTime Start, End;
    public TimeSpan? ActiveAc, ActiveDc, CsAc, CsDc;
    public double Full, Design;
}

/// <summary>
/// Một phiên dùng pin: thời gian hoạt động / nghỉ và mức tụt % tương ứng.
/// </summary>
internal class BatSession
{
    public DateTime Start, End;
    public TimeSpan Total => End - Start;
    public TimeSpan Active, Idle;
    /// <summary>
    /// -1 marks an unknown percentage, the same sentinel Pct uses.
    /// </summary>
    public double StartPct = -1, EndPct = -1, ActiveDrop, IdleDrop;
    /// <summary>Phiên vẫn còn đang chạy pin ngay lúc quét.</summary>
    public bool Ongoing;
}

/// <summary>
/// Lịch sử dùng pin từ powercfg /batteryreport /xml: biểu đồ % pin, các phiên dùng pin /
/// cắm sạc và thống kê theo ngày. Nhúng vào trang Pin, không có tiêu đề và thanh cuộn riêng.
/// </summary>
public class BatteryV1View : UserControl
{
    readonly StackPanel _root = new();
    readonly TextBlock _status;
    readonly TextBlock _summary;
    readonly BatteryChart _chart = new() { Height = 280, Margin = new Thickness(0, 8, 0, 0) };
    readonly StackPanel _sessions = new();
    readonly StackPanel _days = new();
    bool _started;

    /// <summary>Chỉ dùng nhúng trong trang Pin (<paramref name="embedded"/> luôn là true).</summary>
    public BatteryV1View(bool embedded)
    {
        _status = new TextBlock { Text = "Đang đọc báo cáo pin, có thể mất vài giây...", Style = S("TiCardHint") };
        _summary = new TextBlock { Style = S("TiCardHint") };

        var chartCard = new StackPanel();
        chartCard.Children.Add(new TextBlock { Text = "Lịch sử % pin", Style = S("TiCardTitle") });
        chartCard.Children.Add(_status);
        chartCard.Children.Add(_summary);
        chartCard.Children.Add(_chart);
        _root.Children.Add(Card(chartCard));
        _root.Children.Add(_sessions);
        _root.Children.Add(_days);

        Content = _root;
        // The report is read once per page; powercfg takes several seconds, so it runs off the
        // UI thread.
        Loaded += async (_, _) =>
        {
            if (_started) return;
            _started = true;
            Show(await Task.Run(BatReport.Load));
        };
    }

    void Show(BatReport r)
    {
        if (r.Error != null) { _status.Text = r.Error; _chart.Visibility = Visibility.Collapsed; return; }
        _status.Text = $"Báo cáo lúc {DateTime.Now:HH:mm dd/MM}";
        var parts = new[] { r.Name, r.Manufacturer, r.Chemistry }.Where(x => x != "").ToList();
        parts.Add("Thiết kế " + BatFmt.Wh(r.Design));
        parts.Add("Sạc đầy " + BatFmt.Wh(r.FullCap));
        if (r.Cycles > 0) parts.Add($"{r.Cycles} lần sạc");
        _summary.Text = string.Join(" · ", parts);
        _chart.SetData(r.Recent);

        _sessions.Children.Clear();
        _sessions.Children.Add(SessionCard("Các phiên dùng pin", r.Sessions(false), false));
        _sessions.Children.Add(SessionCard("Các phiên cắm sạc", r.Sessions(true), true));

        _days.Children.Clear();
        var days = new StackPanel();
        days.Children.Add(new TextBlock { Text = "Thời gian dùng theo ngày", Style = S("TiCardTitle") });
        if (r.Days.Count == 0) days.Children.Add(new TextBlock { Text = "Báo cáo không có lịch sử theo ngày.", Style = S("TiCardHint") });
        else days.Children.Add(Table(new[] { "Ngày", "Dùng pin", "Chờ bằng pin", "Dùng khi cắm sạc", "Chờ khi cắm sạc", "Sạc đầy / thiết kế" },
            r.Days.Select(d => new[]
            {
                d.Start.ToString("dd/MM/yyyy") + (d.End.Date > d.Start.Date ? " - " + d.End.ToString("dd/MM/yyyy") : ""),
                BatFmt.Dur(d.ActiveDc), BatFmt.Dur(d.CsDc), BatFmt.Dur(d.ActiveAc), BatFmt.Dur(d.CsAc),
                BatFmt.Wh(d.Full) + " / " + BatFmt.Wh(d.Design),
            })));
        _days.Children.Add(Card(days));
    }

    static Border SessionCard(string title, List<BatSession> sessions, bool ac)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Style = S("TiCardTitle") });
        if (sessions.Count == 0) { stack.Children.Add(new TextBlock { Text = "Chưa có phiên nào trong báo cáo.", Style = S("TiCardHint") }); return Card(stack); }
        // On battery the percentage falls, on AC it rises; Sessions already counts both as positive.
        string sign = ac ? "+" : "-";
        string Part(TimeSpan t, double drop) => BatFmt.Dur(t) + (drop > 0 ? $" ({sign}{drop:0}%)" : "");
        stack.Children.Add(Table(new[] { "Bắt đầu", "Kết thúc", "Thời lượng", "Pin", ac ? "Đang dùng" : "Đang dùng (tụt)", ac ? "Ngủ / chờ" : "Ngủ / chờ (tụt)" },
            sessions.Select(s => new[]
            {
                BatFmt.Time(s.Start),
                s.Ongoing ? (ac ? "Còn đang cắm sạc" : "Còn đang dùng") : BatFmt.Time(s.End),
                BatFmt.Dur(s.Total),
                BatFmt.Pct(s.StartPct) + " → " + BatFmt.Pct(s.EndPct),
                Part(s.Active, s.ActiveDrop),
                Part(s.Idle, s.IdleDrop),
            })));
        return Card(stack);
    }

    static Grid Table(string[] head, IEnumerable<string[]> rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var _ in head) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var row in rows.Prepend(head))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < row.Length; c++)
            {
                var t = new TextBlock { Text = row[c], FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 8, 3) };
                if (r == 0) t.FontWeight = FontWeights.SemiBold;
                t.SetResourceReference(TextBlock.ForegroundProperty, r == 0 ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush");
                Grid.SetRow(t, r);
                Grid.SetColumn(t, c);
                grid.Children.Add(t);
            }
            r++;
        }
        return grid;
    }

    static Border Card(UIElement child) => new() { Style = S("TiCard"), Child = child };
    static Style S(string key) => (Style)Application.Current.FindResource(key);
}
