/*
 * Builds a code-only placeholder page: an icon, a heading and a wrapping sub-line stacked in the
 * center. Whether `error` is null picks the mode. With no error, it shows the given icon and a
 * line that names `title`. With an error, the icon, heading and sub-line switch to an error icon,
 * an error heading and the error text itself. Colors come from theme resource keys.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using CydaLio.Navigation;

namespace CydaLio.Views;

/// <summary>Trang tạm của các màn hình sẽ làm ở những bước sau.</summary>
public sealed class PlaceholderView : UserControl
{
    public PlaceholderView(string title, string icon = "Toolbox24", string? error = null)
    {
        // The 80-unit bottom margin lifts the stack above true center, and `MaxWidth` limits how
        // wide the sub-line grows before it wraps.
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 460,
            Margin = new Thickness(0, 0, 0, 80)
        };

        var icn = new SymbolIcon
        {
            Symbol = IconHelper.Parse(error == null ? icon : "ErrorCircle24"),
            FontSize = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // `SetResourceReference` looks the brush up by key, so the icon recolors when the theme
        // resources change instead of keeping one fixed brush.
        icn.SetResourceReference(Control.ForegroundProperty, error == null ? "TextFillColorTertiaryBrush" : "SystemFillColorCriticalBrush");
        stack.Children.Add(icn);

        var h = new TextBlock
        {
            Text = error == null ? "Đang xây dựng" : "Không mở được trang",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        h.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        stack.Children.Add(h);

        var sub = new TextBlock
        {
            Text = error ?? $"Trang \"{title}\" sẽ được làm ở các bước tiếp theo của CydaLio v2.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        stack.Children.Add(sub);

        Content = stack;
    }
}
