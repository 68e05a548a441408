using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// A graph of data series. The view draws each series as a polyline in PlotWidth by
    /// PlotHeight units, scaled into the axis ranges; unset ranges follow the data.
    /// </summary>
    public class VMDataseriesGraph : VMBase
    {
        public const double PlotWidth = 400;
        public const double PlotHeight = 250;

        bool mIsVisible;
        public bool IsVisible { get => mIsVisible; set => SetProperty(ref mIsVisible, value); }

        string mTitle;
        public string Title { get => mTitle; set => SetProperty(ref mTitle, value); }

        string mUnit;
        public string Unit { get => mUnit; set => SetProperty(ref mUnit, value); }

        string mXAxisTitle;
        public string XAxisTitle { get => mXAxisTitle; set => SetProperty(ref mXAxisTitle, value); }

        string mYAxisTitle;
        public string YAxisTitle { get => mYAxisTitle; set => SetProperty(ref mYAxisTitle, value); }

        public ObservableCollection<VMDataseries> Dataseries { get; } = new ObservableCollection<VMDataseries>();

        double? mXAxisMin, mXAxisMax, mYAxisMin, mYAxisMax;
        public double XAxisMin { get => mXAxisMin ?? DataMin(p => p.X); set { mXAxisMin = value; Redraw(); } }
        public double XAxisMax { get => mXAxisMax ?? DataMax(p => p.X); set { mXAxisMax = value; Redraw(); } }
        public double YAxisMin { get => mYAxisMin ?? Math.Min(0, DataMin(p => p.Y)); set { mYAxisMin = value; Redraw(); } }
        public double YAxisMax { get => mYAxisMax ?? DataMax(p => p.Y); set { mYAxisMax = value; Redraw(); } }

        public virtual string XAxisMinLabel => XAxisMin.ToString("G4");
        public virtual string XAxisMaxLabel => XAxisMax.ToString("G4");
        public string YAxisMinLabel => YAxisMin.ToString("G4");
        public string YAxisMaxLabel => YAxisMax.ToString("G4");

        public void AddDataseries(VMDataseries dataseries)
        {
            Dataseries.Add(dataseries);
            Redraw();
        }

        public void Clear()
        {
            Dataseries.Clear();
            Redraw();
        }

        /// <summary>
        /// The drawn form of one series, in plot units with y growing downwards.
        /// </summary>
        public class VMPlottedSeries
        {
            public string Title { get; set; }
            public Brush Brush { get; set; }
            public PointCollection Points { get; set; }
        }

        public ObservableCollection<VMPlottedSeries> PlottedSeries { get; } = new ObservableCollection<VMPlottedSeries>();

        /// <summary>
        /// The point that is drawn for a data point; subclasses transform the values.
        /// </summary>
        protected virtual Point ToGraph(VMDataseriesDataPoint dataPoint)
        {
            return new Point(dataPoint.XValue, dataPoint.YValue);
        }

        private double DataMin(Func<Point, double> value)
        {
            var points = AllPoints().ToList();
            return points.Any() ? points.Min(value) : 0;
        }

        private double DataMax(Func<Point, double> value)
        {
            var points = AllPoints().ToList();
            return points.Any() ? points.Max(value) : 1;
        }

        private System.Collections.Generic.IEnumerable<Point> AllPoints()
        {
            return Dataseries.SelectMany(d => d.Values).Select(ToGraph).Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y));
        }

        /// <summary>
        /// Scales every series into the plot area. A zero axis range draws the points at its start.
        /// </summary>
        protected void Redraw()
        {
            PlottedSeries.Clear();
            double xMin = XAxisMin, xRange = XAxisMax - xMin;
            double yMin = YAxisMin, yRange = YAxisMax - yMin;
            foreach (var series in Dataseries)
            {
                var points = new PointCollection(series.Values.Select(ToGraph)
                    .Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y))
                    .OrderBy(p => p.X)
                    .Select(p => new Point(
                        xRange > 0 ? (p.X - xMin) / xRange * PlotWidth : 0,
                        PlotHeight - (yRange > 0 ? (p.Y - yMin) / yRange * PlotHeight : 0))));
                PlottedSeries.Add(new VMPlottedSeries { Title = series.Title, Brush = new SolidColorBrush(series.Color), Points = points });
            }
            NotifyPropertyChanged(nameof(XAxisMinLabel));
            NotifyPropertyChanged(nameof(XAxisMaxLabel));
            NotifyPropertyChanged(nameof(YAxisMinLabel));
            NotifyPropertyChanged(nameof(YAxisMaxLabel));
        }
    }

    /// <summary>
    /// A graph over time. The x values are the ticks of the time passed since the first
    /// timepoint; the axis is labelled in hours.
    /// </summary>
    public class VMTimeseriesGraph : VMDataseriesGraph
    {
        public VMTimeseriesGraph()
        {
            XAxisTitle = "Time [h]";
        }

        public override string XAxisMinLabel => TimeSpan.FromTicks((long)XAxisMin).TotalHours.ToString("0.#");
        public override string XAxisMaxLabel => TimeSpan.FromTicks((long)XAxisMax).TotalHours.ToString("0.#");
    }

    /// <summary>
    /// Cell count over dose at one timepoint. The x axis is log10 of the dose; the control, dose
    /// 0, is drawn at ZeroControlApproximation. With ShowPercentageControl the values are shown as
    /// percent of the control.
    /// </summary>
    public class VMDoseResponseGraph : VMDataseriesGraph
    {
        bool mShowPercentageControl;
        public bool ShowPercentageControl { get => mShowPercentageControl; set => SetProperty(ref mShowPercentageControl, value); }

        double mZeroControlApproximation;
        public double ZeroControlApproximation { get => mZeroControlApproximation; set { mZeroControlApproximation = value; Redraw(); } }

        public override string XAxisMinLabel => Math.Pow(10, XAxisMin).ToString("G3");
        public override string XAxisMaxLabel => Math.Pow(10, XAxisMax).ToString("G3");

        /// <summary>
        /// Shows the series, or nothing for null.
        /// </summary>
        public void UpdateDataseries(VMDataseries dataseries)
        {
            Dataseries.Clear();
            if (dataseries != null)
            {
                Dataseries.Add(dataseries);
            }
            Redraw();
        }

        /// <summary>
        /// As percent of control, a value of 150 with a control of 200 is drawn at 75.
        /// </summary>
        protected override Point ToGraph(VMDataseriesDataPoint dataPoint)
        {
            double y = dataPoint.YValue;
            if (ShowPercentageControl)
            {
                var control = Dataseries.SelectMany(d => d.Values).FirstOrDefault(v => v.XValue == 0);
                y = control != null && control.YValue != 0 ? 100 * y / control.YValue : double.NaN;
            }
            double x = dataPoint.XValue == 0 ? ZeroControlApproximation : Math.Log10(dataPoint.XValue);
            return new Point(x, y);
        }
    }
}
