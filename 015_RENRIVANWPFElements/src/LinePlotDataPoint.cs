/*
 * Holds one plotted point: an arbitrary Key and a double Value, both dependency properties, so a
 * style or binding can fill them. When Value changes, the point asks its owning graph, if one is
 * assigned, to schedule a change notification. Min and Max both read the same Value, so one point
 * counts as a zero-width range in min and max searches.
 */
namespace RENRIVAN.WPFElements
{
    using System.Windows;
    using System.Windows.Controls;


    public class LinePlotDataPoint : FrameworkElement
    {
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(object), typeof(LinePlotDataPoint));
        public object Key
        {
            get { return this.GetValue(KeyProperty); }
            set { this.SetValue(KeyProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(LinePlotDataPoint));
        public double Value
        {
            get { return (double)this.GetValue(ValueProperty); }
            set { this.SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Min and Max both return Value, so LinePlotGraph.GetMin and GetMax get the same number
        /// from a single point.
        /// </summary>
        public double Min => (double)this.GetValue(ValueProperty);

        public double Max => (double)this.GetValue(ValueProperty);

        /// <summary>
        /// Assigned by LinePlotGraph when it adopts the point; while null, Value changes notify
        /// nothing.
        /// </summary>
        public LinePlotGraph Graph { get; set; }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Only Value is forwarded; a Key change does not notify the graph.
            if (e.Property == ValueProperty)
            {
                if (Graph != null)
                    Graph.InvokeGraphChanged();
            }
        }
    }
}
