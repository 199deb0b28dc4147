// Stand-in for WPF-UI: Wpf.Ui.Controls.IconElement and SymbolIcon.
// A symbol is drawn as one glyph of the system icon font (Segoe Fluent Icons on Windows 11,
// Segoe MDL2 Assets on Windows 10; both use the code points of SymbolRegular). The raw Fluent
// System Icons code points the app casts to SymbolRegular are mapped to glyphs of the same meaning.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Base of the icons a <see cref="Button"/> or <see cref="TextBox"/> can show.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconElement),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }
}

public class SymbolIcon : IconElement
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Fluent System Icons code points cast to SymbolRegular (MainWindow's theme button and
    /// screenshot menu, IconHelper's fallback) → the icon font's glyph; comments name both glyphs.
    /// </summary>
    private static readonly Dictionary<int, int> RawCodePoints = new()
    {
        [0xF8A2] = 0xE706,  // WeatherSunny24 → Brightness
        [0xF87E] = 0xE708,  // WeatherMoon24 → QuietHours
        [0xF5D3] = 0xE724,  // PersonFeedback24 ("Gửi báo lỗi") → Send
        [0xF32C] = 0xE8C8,  // Copy24 → Copy
        [0xF680] = 0xE74E,  // Save24 → Save
        [0xF42F] = 0xE838,  // FolderOpen24 → FolderOpen
        [0xF2BC] = 0xEA3A,  // Circle24 → CircleRing
    };

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(default(SymbolRegular), (d, _) => ((SymbolIcon)d).UpdateGlyph()));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(false, (d, _) => ((SymbolIcon)d).UpdateGlyph()));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(SymbolIcon),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    private readonly TextBlock _glyph;

    public SymbolIcon()
    {
        _glyph = new TextBlock
        {
            FontFamily = IconFont,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AddVisualChild(_glyph);
        UpdateGlyph();
    }

    public SymbolIcon(SymbolRegular symbol, double fontSize) : this()
    {
        Symbol = symbol;
        FontSize = fontSize;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    /// <summary>The icon fonts have no filled face; a filled symbol is drawn bold.</summary>
    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    private void UpdateGlyph()
    {
        int code = RawCodePoints.TryGetValue((int)Symbol, out int glyph) ? glyph : (int)Symbol;
        _glyph.Text = code > 0 && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF) ? char.ConvertFromUtf32(code) : "";
        _glyph.FontWeight = Filled ? FontWeights.Bold : FontWeights.Normal;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? _glyph : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        _glyph.Measure(availableSize);
        return _glyph.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _glyph.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
