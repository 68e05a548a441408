using System.Collections.ObjectModel;
using System.Windows.Media;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// One point of a data series. Error is the standard deviation, NaN when unknown.
    /// </summary>
    public class VMDataseriesDataPoint
    {
        public double XValue { get; set; }
        public double YValue { get; set; }
        public double Error { get; set; } = double.NaN;
    }

    /// <summary>
    /// A named series of points drawn in one colour.
    /// </summary>
    public class VMDataseries : VMBase
    {
        string mTitle;
        public string Title { get => mTitle; set => SetProperty(ref mTitle, value); }

        Color mColor = Colors.SteelBlue;
        public Color Color { get => mColor; set => SetProperty(ref mColor, value); }

        public ObservableCollection<VMDataseriesDataPoint> Values { get; } = new ObservableCollection<VMDataseriesDataPoint>();

        public void AddDataPoint(VMDataseriesDataPoint dataPoint)
        {
            Values.Add(dataPoint);
        }
    }
}
