// Stand-in for MaterialDesignThemes.Wpf (MaterialDesignInXAML, not served by any registry here):
// the XAML namespace the program's views import, and where the default styles live.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
