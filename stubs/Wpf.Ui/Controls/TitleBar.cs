// Stand-in for WPF-UI: Wpf.Ui.Controls.TitleBar.
// Header on the left, minimise / maximise / close on the right; the area is the window's drag
// region (WindowChrome caption of the hosting FluentWindow). Template in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

[TemplatePart(Name = "PART_Minimize", Type = typeof(System.Windows.Controls.Button))]
[TemplatePart(Name = "PART_Maximize", Type = typeof(System.Windows.Controls.Button))]
[TemplatePart(Name = "PART_Close", Type = typeof(System.Windows.Controls.Button))]
public class TitleBar : Control
{
    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(TitleBar), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar), new FrameworkPropertyMetadata(true));

    private System.Windows.Controls.Button? _maximize;
    private Window? _window;

    static TitleBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));
    }

    public TitleBar()
    {
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        SizeChanged += (_, _) => UpdateCaption();
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Minimize") is System.Windows.Controls.Button min)
            min.Click += (_, _) => { if (_window != null) SystemCommands.MinimizeWindow(_window); };
        _maximize = GetTemplateChild("PART_Maximize") as System.Windows.Controls.Button;
        if (_maximize != null)
            _maximize.Click += (_, _) => ToggleMaximize();
        if (GetTemplateChild("PART_Close") is System.Windows.Controls.Button close)
            close.Click += (_, _) => { if (_window != null) SystemCommands.CloseWindow(_window); };
        UpdateMaximizeGlyph();
    }

    private void Attach()
    {
        Detach();
        _window = Window.GetWindow(this);
        if (_window == null) return;
        _window.StateChanged += OnWindowStateChanged;
        UpdateMaximizeGlyph();
        UpdateCaption();
    }

    private void Detach()
    {
        if (_window != null) _window.StateChanged -= OnWindowStateChanged;
        _window = null;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateMaximizeGlyph();

    private void ToggleMaximize()
    {
        if (_window == null) return;
        if (_window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(_window);
        else SystemCommands.MaximizeWindow(_window);
    }

    // ChromeMaximize / ChromeRestore glyphs of the icon font.
    private void UpdateMaximizeGlyph()
    {
        if (_maximize == null) return;
        _maximize.Content = _window?.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    private void UpdateCaption()
    {
        if (_window is FluentWindow fluent && ActualHeight > 0)
            fluent.SetCaptionHeight(ActualHeight);
    }
}
