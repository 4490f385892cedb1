// Stand-in for Telerik UI for WPF (radial gauge), which no package registry here serves. The gauge
// parts are plain controls that hold the values the program sets; they draw nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>Holds its scale as content.</summary>
    public class RadRadialGauge : ContentControl
    {
    }

    public class RadialScale : Control
    {
        public double Min { get; set; }

        public double Max { get; set; }

        public Collection<GaugeRange> Ranges { get; } = new Collection<GaugeRange>();

        public Collection<FrameworkElement> Indicators { get; } = new Collection<FrameworkElement>();
    }

    public class GaugeRange : Control
    {
        public double Min { get; set; }

        public double Max { get; set; }

        public double StartWidth { get; set; }

        public double EndWidth { get; set; }
    }

    public class Needle : Control
    {
        public double Value { get; set; }
    }

    public class Marker : Control
    {
        public double Value { get; set; }
    }
}
