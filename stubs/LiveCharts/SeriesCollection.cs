// Stand-in for LiveCharts.SeriesCollection, ChartValues<T>, IChartValues and ISeriesView
// (LiveCharts): collections that hold the series and their values as they are given; nothing is
// plotted from them here.
using System.Collections;
using System.Collections.ObjectModel;

namespace LiveCharts
{
    /// <summary>
    /// The values of one series.
    /// </summary>
    public interface IChartValues : IList
    {
    }

    /// <summary>
    /// One series of a chart.
    /// </summary>
    public interface ISeriesView
    {
        IChartValues Values { get; set; }
        string Title { get; set; }
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    public class SeriesCollection : ObservableCollection<ISeriesView>
    {
    }
}
