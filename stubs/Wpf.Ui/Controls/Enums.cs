// Stand-in for WPF-UI: the small enums of Wpf.Ui.Controls that the app uses.
namespace Wpf.Ui.Controls;

/// <summary>Colour scheme of a <see cref="Button"/>.</summary>
public enum ControlAppearance
{
    Primary,
    Secondary,
    Transparent,
    Danger,
}

/// <summary>System backdrop of a <see cref="FluentWindow"/> (DWMWA_SYSTEMBACKDROP_TYPE, Windows 11 22H2+).</summary>
public enum WindowBackdropType
{
    None,
    Mica,
    Acrylic,
    Tabbed,
}

/// <summary>Corner rounding of a <see cref="FluentWindow"/> (DWMWA_WINDOW_CORNER_PREFERENCE values).</summary>
public enum WindowCornerPreference
{
    Round = 2,
}
