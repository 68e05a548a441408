namespace RENRIVAN.WPFElements
{
    using System.Windows;

    /// <summary>
    /// One point of a scatter graph. Its values are usually bound through the graph's
    /// DataPointsStyle, with the source item as DataContext.
    /// </summary>
    public class ScatterPlotDataPoint : FrameworkElement
    {
        public static readonly DependencyProperty XValueProperty = DependencyProperty.Register("XValue", typeof(double), typeof(ScatterPlotDataPoint));
        public double XValue
        {
            get { return (double)this.GetValue(XValueProperty); }
            set { this.SetValue(XValueProperty, value); }
        }

        public static readonly DependencyProperty YValueProperty = DependencyProperty.Register("YValue", typeof(double), typeof(ScatterPlotDataPoint));
        public double YValue
        {
            get { return (double)this.GetValue(YValueProperty); }
            set { this.SetValue(YValueProperty, value); }
        }

        public ScatterPlotGraph Graph { get; set; }

        /// <summary>
        /// A value change tells the owning graph to redraw; a point with no Graph set raises
        /// nothing.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == XValueProperty || e.Property == YValueProperty)
            {
                if (Graph != null)
                    Graph.InvokeGraphChanged();
            }
        }
    }
}
