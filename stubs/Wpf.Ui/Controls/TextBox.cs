// Stand-in for WPF-UI: Wpf.Ui.Controls.TextBox (PlaceholderText, Icon). Template in Themes/Generic.xaml.
using System.Windows;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new FrameworkPropertyMetadata(""));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(TextBox), new FrameworkPropertyMetadata(null));

    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    /// <summary>Shown while the box is empty.</summary>
    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
