using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CydaLio.Core;

namespace CydaLio.Views;

/// <summary>
/// Nhật ký sự cố: tắt máy đột ngột (Kernel-Power 41, EventLog 6008), màn hình xanh (BugCheck
/// 1001), lỗi phần cứng (WHEA-Logger), ứng dụng crash / treo (Application Error 1000,
/// Application Hang 1002), đọc từ nhật ký Windows bằng EventLogReader.
/// </summary>
public sealed class EventLogView : UserControl
{
    private sealed record Item(DateTime Time, string Kind, string Source, string Message);

    /// <summary>Số sự kiện mới nhất đọc từ mỗi nhật ký.</summary>
    private const int PerLog = 150;

    /// <summary>
    /// WHEA-Logger events are matched for every ID. The other sources are matched only on the
    /// listed ID and provider pair.
    /// </summary>
    private const string SystemQuery =
        "*[System[(EventID=41 and Provider[@Name='Microsoft-Windows-Kernel-Power'])" +
        " or (EventID=6008 and Provider[@Name='EventLog'])" +
        " or (EventID=1001 and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'])" +
        " or Provider[@Name='Microsoft-Windows-WHEA-Logger']]]";

    private const string ApplicationQuery =
        "*[System[(EventID=1000 and Provider[@Name='Application Error'])" +
        " or (EventID=1002 and Provider[@Name='Application Hang'])]]";

    private readonly TextBlock _status = ToolUi.Hint("");
    private readonly StackPanel _list = new();
    private readonly Wpf.Ui.Controls.Button _refresh;

    public EventLogView()
    {
        _refresh = ToolUi.Button("Làm mới", async (_, _) => await LoadAsync(), primary: true);
        Content = ToolUi.Page(
            ToolUi.Card(ToolUi.Title("Nhật ký sự cố"), ToolUi.Row(_refresh), _status),
            _list);
        // Loaded fires again each time the view is shown. Results are kept once loaded, but an
        // empty result is re-read on every visit.
        Loaded += async (_, _) => { if (_list.Children.Count == 0) await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        _refresh.IsEnabled = false;
        _status.Text = "Đang đọc nhật ký Windows...";
        var errors = new List<string>();
        // Both logs are read inside Task.Run, so no event reading happens on the UI thread.
        var items = await Task.Run(() =>
            Read("System", SystemQuery, errors).Concat(Read("Application", ApplicationQuery, errors))
                .OrderByDescending(i => i.Time).ToList());

        _list.Children.Clear();
        foreach (var i in items) _list.Children.Add(Row(i));
        _status.Text = (items.Count == 0 ? "Không có sự cố nào trong nhật ký." : $"{items.Count} sự kiện, mới nhất ở trên.") +
                       (errors.Count > 0 ? "  " + string.Join("  ", errors) : "");
        _refresh.IsEnabled = true;
    }

    /// <summary>Đọc ngược từ mới nhất, tối đa <see cref="PerLog"/> sự kiện; lỗi ghi vào errors.</summary>
    private static List<Item> Read(string log, string query, List<string> errors)
    {
        var list = new List<Item>();
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true });
            // ReverseDirection makes the first PerLog records read the newest ones.
            for (EventRecord? r = reader.ReadEvent(); r != null && list.Count < PerLog; r = reader.ReadEvent())
                using (r)
                    list.Add(new Item(r.TimeCreated ?? DateTime.MinValue, Kind(r.ProviderName, r.Id), Source(r.ProviderName), Message(r)));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex, "Đọc nhật ký " + log);
            // The lock guards the list shared by the calls made from LoadAsync. A failed log still
            // returns the items read before the error.
            lock (errors) errors.Add($"Không đọc được nhật ký {log}: {ex.Message}");
        }
        return list;
    }

    private static string Kind(string provider, int id) => (provider, id) switch
    {
        ("Microsoft-Windows-Kernel-Power", 41) or ("EventLog", 6008) => "Tắt máy đột ngột",
        (_, 1001) when provider.Contains("SystemErrorReporting") => "Màn hình xanh",
        ("Microsoft-Windows-WHEA-Logger", _) => "Lỗi phần cứng",
        ("Application Error", _) => "Ứng dụng crash",
        ("Application Hang", _) => "Ứng dụng bị treo",
        _ => "Sự kiện",
    };

    private static string Source(string provider) => provider switch
    {
        "Microsoft-Windows-Kernel-Power" => "Kernel-Power",
        "Microsoft-Windows-WER-SystemErrorReporting" => "BugCheck",
        "Microsoft-Windows-WHEA-Logger" => "WHEA-Logger",
        _ => provider,
    };

    /// <summary>
    /// FormatDescription cần thông tin của nhà cung cấp sự kiện; thiếu thì ghép các tham số thô.
    /// </summary>
    private static string Message(EventRecord r)
    {
        string? text = null;
        // A missing provider description throws EventLogException. That case, like a null or blank
        // result, falls back to the raw properties.
        try { text = r.FormatDescription(); } catch (EventLogException) { }
        if (string.IsNullOrWhiteSpace(text))
            text = string.Join(", ", r.Properties.Select(p => p.Value?.ToString()).Where(v => !string.IsNullOrWhiteSpace(v)));
        text = text.Trim();
        // Longer text is cut to 600 characters plus an ellipsis, so a 1000-character message shows
        // as 601 characters.
        return text.Length > 600 ? text[..600] + "…" : text;
    }

    private static UIElement Row(Item i)
    {
        var head = new Grid();
        // The time column is fixed at 150 so rows line up. Kind sizes to its text, and source
        // takes the remaining width.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var time = ToolUi.Text(i.Time == DateTime.MinValue ? "—" : i.Time.ToString("HH:mm:ss dd/MM/yyyy"));
        time.Margin = new Thickness(0);
        var kind = new TextBlock { Text = i.Kind, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0) };
        // A resource reference, unlike a fixed brush, follows later theme changes.
        kind.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        var source = ToolUi.Hint(i.Source);
        source.Margin = new Thickness(0);
        Grid.SetColumn(kind, 1);
        Grid.SetColumn(source, 2);
        head.Children.Add(time);
        head.Children.Add(kind);
        head.Children.Add(source);

        var message = ToolUi.Hint(i.Message);
        var card = ToolUi.Card(head, message);
        card.Padding = new Thickness(12, 8, 12, 8);
        card.Margin = new Thickness(0, 0, 0, 6);
        return card;
    }
}
