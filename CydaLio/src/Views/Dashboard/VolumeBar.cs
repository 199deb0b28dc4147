/*
 * Builds one three-column Grid row per volume: a label with the drive letter and rounded percent,
 * a bordered track holding a gradient fill, and right-aligned used/total text. Colours come from a
 * pair in Palette chosen by index and cycling every four, replaced by the Full pair at 90% or
 * more. The fill width is set in a SizeChanged handler because the star column's width is known
 * only after layout. Text foregrounds are resource references, so they follow theme changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;

namespace CydaLio.Views.Dashboard;

/// <summary>Disk usage row: drive letter + percent, gradient bar, used / total size.</summary>
public static class VolumeBar
{
    private static readonly (Color, Color)[] Palette =
    [
        (Color.FromRgb(0x22, 0xD3, 0xEE), Color.FromRgb(0x25, 0x63, 0xEB)),
        (Color.FromRgb(0xA3, 0xE6, 0x35), Color.FromRgb(0x16, 0xA3, 0x4A)),
        (Color.FromRgb(0xFB, 0xBF, 0x24), Color.FromRgb(0xF9, 0x73, 0x16)),
        (Color.FromRgb(0xF4, 0x72, 0xB6), Color.FromRgb(0xA8, 0x55, 0xF7))
    ];

    private static readonly (Color, Color) Full = (Color.FromRgb(0xF8, 0x71, 0x71), Color.FromRgb(0xDC, 0x26, 0x26));

    /// <summary>
    /// This returns the second colour of the pair Create would pick for the same index, so index 5
    /// uses pair 1. It ignores the 90% switch to Full.
    /// </summary>
    public static Color ColorOf(int index) => Palette[index % Palette.Length].Item2;

    public static FrameworkElement Create(
        string letter,
        double usedGb,
        double totalGb,
        int index,
        double barHeight = 12,
        double letterWidth = 78,
        double sizeWidth = 132,
        double fontSize = 14)
    {
        // A total of zero or less gives 0%. 450 of 500 gives 90, which selects the Full pair.
        var pct = totalGb > 0 ? Math.Clamp(usedGb * 100 / totalGb, 0, 100) : 0;
        var (c1, c2) = pct >= 90 ? Full : Palette[index % Palette.Length];

        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(letterWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sizeWidth) });

        var lt = new TextBlock { FontSize = fontSize, VerticalAlignment = VerticalAlignment.Center };
        lt.Inlines.Add(new Run(letter + " ") { FontWeight = FontWeights.Bold });
        // The label rounds while the colour test does not, so 89.6 shows "90%" but keeps the
        // palette colours.
        lt.Inlines.Add(new Run($"{pct:0}%") { FontWeight = FontWeights.SemiBold });
        lt.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        row.Children.Add(lt);

        var track = new Border
        {
            Height = barHeight,
            CornerRadius = new CornerRadius(barHeight / 2),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0),
            Background = new SolidColorBrush(Color.FromArgb(0x14, 0x64, 0x74, 0x8B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, c2.R, c2.G, c2.B))
        };

        // ClipToBounds clips the glow and fill to the track's inner rectangle.
        var inner = new Grid { ClipToBounds = true };
        var glow = new Border { CornerRadius = new CornerRadius(barHeight / 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = new SolidColorBrush(Color.FromArgb(0x40, c2.R, c2.G, c2.B)) };
        // The fill's corner radius uses barHeight-2, the height left inside the 1-DIP border.
        var fill = new Border { CornerRadius = new CornerRadius((barHeight - 2) / 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = new LinearGradientBrush(c1, c2, 0) };
        inner.Children.Add(glow);
        inner.Children.Add(fill);
        track.Child = inner;

        // With an inner width of 300 and pct 50, the fill is 150 and the glow is 154, never wider
        // than the inner width.
        inner.SizeChanged += (_, e) =>
        {
            var w = e.NewSize.Width * pct / 100;
            fill.Width = w;
            glow.Width = Math.Min(e.NewSize.Width, w + 4);
        };

        // The tooltip lists used, total, and free space, where free is total minus used.
        track.ToolTip = $"{letter} đã dùng {FormatSize(usedGb)} / {FormatSize(totalGb)} · còn trống {FormatSize(totalGb - usedGb)}";
        Grid.SetColumn(track, 1);
        row.Children.Add(track);

        var sz = new TextBlock { FontSize = fontSize, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var used = new Run(FormatSize(usedGb)) { FontWeight = FontWeights.SemiBold };
        used.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        var total = new Run(" / " + FormatSize(totalGb));
        total.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        sz.Inlines.Add(used);
        sz.Inlines.Add(total);
        Grid.SetColumn(sz, 2);
        row.Children.Add(sz);
        return row;
    }
    /// <summary>
    /// Sizes of 1000 GB and up are divided by 1024 and shown in TB with one optional decimal, so
    /// 1500 becomes "1.5 TB". Smaller sizes are rounded to whole GB.
    /// </summary>
    public static string FormatSize(double gb) => gb >= 1000 ? $"{gb / 1024:0.#} TB" : $"{gb:0} GB";
}
