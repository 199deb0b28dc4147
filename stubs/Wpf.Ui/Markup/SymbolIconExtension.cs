// Stand-in for WPF-UI: the {ui:SymbolIcon Name} markup extension (Wpf.Ui.Markup).
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    // A new element every time: an element can have only one parent.
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
}
