// Stand-in for Telerik UI for WPF, which no package registry here serves: the XAML namespace
// mapping and the routed event arguments.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs()
        {
        }

        public RadRoutedEventArgs(object source)
            : base(null, source)
        {
        }
    }
}
