// Stands in for the Stylet MVVM framework (not served by any registry here): the XAML namespace
// that views import with xmlns:s="https://github.com/canton7/Stylet".
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://github.com/canton7/Stylet", "Stylet")]
[assembly: XmlnsDefinition("https://github.com/canton7/Stylet", "Stylet.Xaml")]
