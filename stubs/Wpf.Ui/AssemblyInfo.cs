// Stand-in for the WPF-UI control library (Wpf.Ui), which the package registry doesn't serve.
// Only the surface this repository uses, written from its callers.
using System.Windows;
using System.Windows.Markup;

// The XAML compiler only honours a namespace mapping declared in a referenced assembly,
// so the "ui:" prefix of the app's XAML is mapped here.
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]

// Default control templates live in Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
