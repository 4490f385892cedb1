// Stand-in for Telerik UI for WPF (chart view), which no package registry here serves. The chart
// is a WPF Control that draws its scatter series itself.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls
{
    /// <summary>Draws the points of its series, scaled to fill the control.</summary>
    public class RadCartesianChart : Control
    {
        public RadCartesianChart()
        {
            Series.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                {
                    foreach (ScatterPointSeries series in e.NewItems)
                    {
                        series.DataPoints.CollectionChanged += (s2, e2) => InvalidateVisual();
                    }
                }
                InvalidateVisual();
            };
        }

        public ObservableCollection<ScatterPointSeries> Series { get; } = new ObservableCollection<ScatterPointSeries>();

        /// <summary>
        /// In this stub each point is scaled to the data's own range with a 3-pixel margin, and no
        /// axes are drawn; Telerik's chart instead places points along its horizontal and vertical
        /// axes.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            ScatterDataPoint[] points = Series.SelectMany(s => s.DataPoints).ToArray();
            if (points.Length == 0 || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }
            double minX = points.Min(p => p.XValue), maxX = points.Max(p => p.XValue);
            double minY = points.Min(p => p.YValue), maxY = points.Max(p => p.YValue);
            double spanX = maxX > minX ? maxX - minX : 1, spanY = maxY > minY ? maxY - minY : 1;
            Brush brush = Foreground ?? Brushes.SteelBlue;
            foreach (ScatterDataPoint point in points)
            {
                double x = (point.XValue - minX) / spanX * (ActualWidth - 6) + 3;
                double y = ActualHeight - 3 - (point.YValue - minY) / spanY * (ActualHeight - 6);
                drawingContext.DrawEllipse(brush, null, new Point(x, y), 2.5, 2.5);
            }
        }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    public class ScatterPointSeries
    {
        public ObservableCollection<ScatterDataPoint> DataPoints { get; } = new ObservableCollection<ScatterDataPoint>();
    }
}

namespace Telerik.Charting
{
    public class ScatterDataPoint
    {
        public double XValue { get; set; }

        public double YValue { get; set; }
    }
}
