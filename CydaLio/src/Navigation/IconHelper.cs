#nullable enable
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Controls;

namespace CydaLio.Navigation;

/// <summary>
/// Turns a NavItem icon name into an element: a Fluent symbol, or a path outline for names
/// prefixed with <c>vector:</c>. Unknown symbol names fall back to a default symbol.
/// </summary>
public static class IconHelper
{
    // Entries that carry their outline as a path instead of a font glyph, prefixed with `vector:`
    // so NavItem keeps its plain icon-name field.
    private const string VectorPrefix = "vector:";

    /// <summary>
    /// This symbol is shown whenever Enum.TryParse doesn't recognise a name.
    /// </summary>
    private const SymbolRegular FallbackSymbol = (SymbolRegular)0xF2BC;

    /// <summary>
    /// Each path is drawn in a 24×24 coordinate space, the same size as the Canvas in Create.
    /// </summary>
    private static readonly Dictionary<string, string> Vectors = new()
    {
        // A card with a fan on each side.
        ["gpu-card"] =
            "M4,6 H20 A2,2 0 0 1 22,8 V14 A2,2 0 0 1 20,16 H4 A2,2 0 0 1 2,14 V8 A2,2 0 0 1 4,6 Z " +
            "M6,16 V18.5 H10.5 V16 M13.5,16 V18.5 H18 V16 " +
            "M10.6,11 A3.1,3.1 0 1 1 4.4,11 A3.1,3.1 0 1 1 10.6,11 Z M8.4,11 A0.9,0.9 0 1 1 6.6,11 A0.9,0.9 0 1 1 8.4,11 Z " +
            "M7.50,9.90 Q8.76,9.20 10.32,9.97 " +
            "M8.45,11.55 Q8.43,12.99 6.98,13.95 " +
            "M6.55,11.55 Q5.31,10.81 5.20,9.07 " +
            "M19.6,11 A3.1,3.1 0 1 1 13.4,11 A3.1,3.1 0 1 1 19.6,11 Z M17.4,11 A0.9,0.9 0 1 1 15.6,11 A0.9,0.9 0 1 1 17.4,11 Z " +
            "M16.50,9.90 Q17.76,9.20 19.32,9.97 " +
            "M17.45,11.55 Q17.43,12.99 15.98,13.95 " +
            "M15.55,11.55 Q14.31,10.81 14.20,9.07",
    };

    public static SymbolRegular Parse(string name)
    {
        return System.Enum.TryParse<SymbolRegular>(name, out var s) ? s : FallbackSymbol;
    }

    public static FrameworkElement Create(string name, double size)
    {
        // A vector: name with no entry in Vectors falls through to Parse, and because the prefix
        // makes it invalid as a symbol name, it gets FallbackSymbol.
        if (name.StartsWith(VectorPrefix, StringComparison.Ordinal) &&
            Vectors.TryGetValue(name[VectorPrefix.Length..], out var data))
        {
            var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(data), StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // A resource reference rather than a fixed brush, so the stroke follows the theme's
            // text colour when the theme changes.
            path.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, "TextFillColorPrimaryBrush");
            // The Viewbox scales the fixed 24×24 canvas to the requested size, e.g. size 16 gives
            // a scale of 2/3.
            return new Viewbox
            {
                Width = size, Height = size, Stretch = Stretch.Uniform,
                Child = new Canvas { Width = 24, Height = 24, Children = { path } },
            };
        }
        return new SymbolIcon { Symbol = Parse(name), FontSize = size };
    }
}
