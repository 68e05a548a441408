// Stand-in for LiveCharts.Wpf.Series, LineSeries and ScatterSeries (LiveCharts.Wpf): the series
// hold their values and the look they are given; drawing them is left to the real library.
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public abstract class Series : FrameworkElement, ISeriesView
    {
        public IChartValues Values { get; set; }
        public string Title { get; set; }
        public Brush Stroke { get; set; }
        public Brush Fill { get; set; }
        public double StrokeThickness { get; set; }
        public Geometry PointGeometry { get; set; }
    }

    public class LineSeries : Series
    {
        public double LineSmoothness { get; set; }
    }

    public class ScatterSeries : Series
    {
        public double MaxPointShapeDiameter { get; set; }
        public double MinPointShapeDiameter { get; set; }
    }
}
