// Stand-in for WPF-UI: the {ui:SymbolIcon Name} markup extension (Wpf.Ui.Markup).
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[ContentProperty(nameof(Symbol))]
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension() { }

    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public bool Filled { get; set; }

    /// <summary>0 leaves the size to the element the icon sits in.</summary>
    public double FontSize { get; set; }

    // A new element every time: an element can have only one parent.
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var icon = new SymbolIcon { Symbol = Symbol, Filled = Filled };
        if (FontSize > 0) icon.FontSize = FontSize;
        return icon;
    }
}
