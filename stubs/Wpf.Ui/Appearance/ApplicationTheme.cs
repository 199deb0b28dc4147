// Stand-in for WPF-UI: Wpf.Ui.Appearance.ApplicationTheme.
namespace Wpf.Ui.Appearance;

/// <summary>The two themes the app switches between (Themes/Light.xaml, Themes/Dark.xaml).</summary>
public enum ApplicationTheme
{
    Light,
    Dark,
}
