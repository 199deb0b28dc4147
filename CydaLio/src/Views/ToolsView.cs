using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CydaLio.Navigation;

namespace CydaLio.Views;

/// <summary>
/// Trang "Công cụ": mỗi nhóm của ToolCatalog.Groups là một khối thẻ. Bấm thẻ thì MainWindow mở
/// công cụ (hỏi quyền Admin nếu cần); tìm kiếm và bộ nhớ trang là của MainWindow.
/// </summary>
public sealed class ToolsView : UserControl
{
    public ToolsView()
    {
        // Lề ngoài và dòng mô tả trang đã có ở PageRoot / tiêu đề trang của MainWindow.
        var root = new StackPanel();
        // Groups appear in the order of ToolCatalog.Groups. A tool whose Group is not in that list
        // gets no card.
        foreach (var group in ToolCatalog.Groups)
        {
            var title = new TextBlock { Text = group.Title, Margin = new Thickness(0, 16, 0, 8) };
            title.SetResourceReference(StyleProperty, "TiCardTitle");
            root.Children.Add(title);
            var cards = new WrapPanel();
            foreach (var tool in ToolCatalog.Tools.Where(t => t.Group == group)) cards.Children.Add(Card(tool));
            root.Children.Add(cards);
        }
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
    }

    private static Border Card(ToolInfo tool)
    {
        // One group colour serves both the icon and the Admin badge.
        var color = new SolidColorBrush(tool.Group.Color);
        var icon = IconHelper.Create(tool.Icon, 28);
        System.Windows.Documents.TextElement.SetForeground(icon, color);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;

        var head = new DockPanel();
        var badges = new StackPanel { Orientation = Orientation.Horizontal };
        // The badges are docked right and added before the name, so the name fills the remaining
        // width and trims with an ellipsis.
        DockPanel.SetDock(badges, Dock.Right);
        if (tool.ChangesSystem) badges.Children.Add(Badge("!", "Thay đổi cài đặt hệ thống", new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06))));
        if (tool.NeedsAdmin) badges.Children.Add(Badge("Admin", "Cần quyền Administrator", color));
        head.Children.Add(badges);
        var name = new TextBlock { Text = tool.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        head.Children.Add(name);

        var desc = new TextBlock { Text = tool.Description, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        desc.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var text = new StackPanel { Children = { head, desc } };

        var body = new DockPanel();
        body.Children.Add(icon);
        body.Children.Add(text);
        var card = new Border { Width = 300, MinHeight = 96, Margin = new Thickness(0, 0, 12, 12), Cursor = Cursors.Hand, Child = body };
        card.SetResourceReference(StyleProperty, "TiCard");
        // Nothing happens unless the card is hosted in a MainWindow.
        card.MouseLeftButtonUp += (_, _) => (Window.GetWindow(card) as MainWindow)?.OpenTool(tool);
        return card;
    }

    private static Border Badge(string text, string tip, Brush brush) => new()
    {
        Background = brush,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1, 6, 1),
        Margin = new Thickness(6, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Top,
        ToolTip = tip,
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Brushes.White },
    };
}
