using System;
using System.Windows;
using System.Windows.Controls;

namespace CydaLio.Views;

/// <summary>Khung chung của các trang công cụ dựng bằng code: thẻ, tiêu đề, gợi ý, hàng nút, ô nhật ký.</summary>
internal static class ToolUi
{
    /// <summary>
    /// Card, Title and Hint use the app's styles by key; FindResource throws if a key is missing.
    /// </summary>
    public static Border Card(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var c in children) panel.Children.Add(c);
        return new Border { Style = (Style)Application.Current.FindResource("TiCard"), Child = panel };
    }

    public static TextBlock Title(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("TiCardTitle") };
    public static TextBlock Hint(string t) => new() { Text = t, Style = (Style)Application.Current.FindResource("TiCardHint") };

    /// <summary>Dòng chữ thường, theo màu chữ của theme.</summary>
    public static TextBlock Text(string t = "")
    {
        var tb = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        return tb;
    }

    public static Wpf.Ui.Controls.Button Button(string text, RoutedEventHandler click, bool primary = false)
    {
        var b = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        if (primary) b.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;
        b.Click += click;
        return b;
    }

    /// <summary>Hàng nút nằm ngang dưới phần mô tả của thẻ.</summary>
    public static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        foreach (var i in items) row.Children.Add(i);
        return row;
    }

    /// <summary>Ô nhật ký chỉ đọc, font Consolas, tự cuộn.</summary>
    public static TextBox LogBox() => new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, MaxHeight = 360,
        Margin = new Thickness(0, 8, 0, 0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
    };

    /// <summary>
    /// Appends one line from any thread. SysTools.Run calls back on pool threads, so the text is
    /// handed to the box's dispatcher.
    /// </summary>
    public static void Log(TextBox box, string line) =>
        box.Dispatcher.BeginInvoke(new Action(() => { box.AppendText(line + Environment.NewLine); box.ScrollToEnd(); }));

    /// <summary>Hộp thoại chọn thư mục, mở trên cửa sổ chứa trang; null khi bấm Hủy.</summary>
    public static string? PickFolder(FrameworkElement owner, string title)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return dlg.ShowDialog(Window.GetWindow(owner)) == true ? dlg.FolderName : null;
    }

    /// <summary>Hộp thoại chọn một file .iso; null khi bấm Hủy.</summary>
    public static string? PickIso(FrameworkElement owner, string title)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "File ISO (*.iso)|*.iso" };
        return dlg.ShowDialog(Window.GetWindow(owner)) == true ? dlg.FileName : null;
    }

    /// <summary>Xếp các thẻ thành trang cuộn dọc, cùng bề rộng tối đa như trang Giới thiệu.</summary>
    public static UIElement Page(params UIElement[] cards)
    {
        var root = new StackPanel { MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 16, 24) };
        foreach (var c in cards) root.Children.Add(c);
        return new Wpf.Ui.Controls.DynamicScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

/// <summary>
/// HKLM (or the given hive) in the 64-bit view, so a 32-bit process reads and writes the same keys
/// Windows does. The base key is closed at once; the returned subkey keeps its own handle.
/// </summary>
internal static class ToolReg
{
    public static Microsoft.Win32.RegistryKey? Open(string path, bool writable = false, Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine)
    {
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
        return baseKey.OpenSubKey(path, writable);
    }

    public static Microsoft.Win32.RegistryKey Create(string path, Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine)
    {
        using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
        return baseKey.CreateSubKey(path);
    }
}
