/*
 * Static helpers that build WPF console-style elements: an uppercased header, a titled two-column
 * key/value section, a progress bar and a three-level status brush. Every style is looked up
 * through S, which checks the Local dictionary first and then falls back to application resources,
 * so Local must be set before building for its styles to apply.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaLio.Views;

/// <summary>
/// Khối dựng UI console thống nhất: tiêu đề kẻ ══, cặp Key/Value hai cột, thanh usage.
/// </summary>
public static class ConsoleUi
{
    /// <summary>
    /// Frozen brushes are read-only, so one instance can be shared by every element that uses it.
    /// </summary>
    public static readonly Brush Good = Freeze(Color.FromRgb(21, 128, 61));
    public static readonly Brush Warn = Freeze(Color.FromRgb(180, 83, 9));
    public static readonly Brush Bad = Freeze(Color.FromRgb(220, 38, 38));

    /// <summary>
    /// When null, or when it lacks a key, S uses Application.Current resources instead.
    /// </summary>
    public static ResourceDictionary? Local { get; set; }

    /// <summary>
    /// FindResource throws if the key is absent from both dictionaries, and the cast assumes the
    /// resource is a Style.
    /// </summary>
    private static Style S(string key) =>
        Local is not null && Local.Contains(key)
            ? (Style)Local[key]
            : (Style)Application.Current.FindResource(key);

    public static TextBlock Header(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        Style = S("TiConsoleHeader")
    };

    /// <summary>
    /// Maps each two-field row to a three-field row with a null colour, so these values keep the
    /// style's foreground.
    /// </summary>
    public static FrameworkElement Section(string title, params (string Key, string Value)[] rows) =>
        Section(title, rows.Select(r => (r.Key, r.Value, (Brush?)null)).ToArray());

    public static FrameworkElement Section(string title, params (string Key, string Value, Brush? Color)[] rows)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 24, 24) };
        panel.Children.Add(Header(title));

        var grid = new Grid();
        // The key column is fixed at 150 units and the value column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var key = new TextBlock { Text = rows[i].Key, Style = S("TiConsoleKey") };
            var val = new TextBlock { Text = rows[i].Value, Style = S("TiConsoleValue") };
            // A null colour leaves the TiConsoleValue foreground in place.
            if (rows[i].Color is { } c)
            {
                val.Foreground = c;
            }

            Grid.SetRow(key, i); Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);

            grid.Children.Add(key);
            grid.Children.Add(val);
        }

        panel.Children.Add(grid);
        return panel;
    }

    public static ProgressBar Bar(double percent, Brush? color = null)
    {
        var bar = new ProgressBar
        {
            Style = S("TiConsoleBar"),
            Value = percent
        };
        // With no colour given, the bar keeps the foreground from TiConsoleBar.
        if (color is not null)
        {
            bar.Foreground = color;
        }
        return bar;
    }

    /// <summary>Chọn màu theo ngưỡng: ≥ bad → đỏ, ≥ warn → cam, còn lại → xanh.</summary>
    public static Brush Level(double value, double warn, double bad) =>
        value >= bad ? Bad : value >= warn ? Warn : Good;

    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
