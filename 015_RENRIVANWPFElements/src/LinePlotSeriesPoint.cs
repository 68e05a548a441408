/*
 * Holds one point of a line-plot series as bindable dependency properties (Key, Label, Distance).
 * When Distance changes on a point attached to a LinePlot, the point tells that plot its series
 * changed. Changes to Key or Label send no such notice.
 */
using System.Windows;

namespace RENRIVAN.WPFElements
{
    public class LinePlotSeriesPoint : DependencyObject
    {
        public static readonly DependencyProperty KeyProperty
            = DependencyProperty.Register("Key", typeof(object), typeof(LinePlotSeriesPoint),
                new FrameworkPropertyMetadata(null));
        public object Key
        {
            get { return (object)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public static readonly DependencyProperty LabelProperty
            = DependencyProperty.Register("Label", typeof(string), typeof(LinePlotSeriesPoint),
                new FrameworkPropertyMetadata(null));
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public static readonly DependencyProperty DistanceProperty
            = DependencyProperty.Register("Distance", typeof(double), typeof(LinePlotSeriesPoint),
                new FrameworkPropertyMetadata(null));
        public double Distance
        {
            get { return (double)GetValue(DistanceProperty); }
            set { SetValue(DistanceProperty, (double)value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only Distance triggers the notice. The null check lets a point be created and edited
            // before it is attached to a plot, in which case nothing is notified.
            if (e.Property == DistanceProperty && Plot != null)
            {
                Plot.InvokeSeriesChanged();
            }
        }

        /// <summary>
        /// This is a plain CLR property, not a dependency property, so assigning it raises no
        /// change notification and does not itself notify the plot.
        /// </summary>
        public LinePlot Plot { get; set; }
    }
}
