using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for TrackingAnalysisView.xaml
    /// </summary>
    public partial class TrackingAnalysisView : UserControl
    {
        public TrackingAnalysisView()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// StyleSelector to select the correct Style and Template for the plot elements.
    /// </summary>
    public class PlotGraphStyleSelector : StyleSelector
    {
        /// <summary>
        /// Constructs a new default PlotGraphStyleSelector.
        /// </summary>
        public PlotGraphStyleSelector()
        {

        }

    }

    /// <summary>
    /// Converts a boolean property to the guider visibility used in the polot graphs.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(LinePlotGuiderVisibility))]
    public class BoolToGuiderVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Converts a bool to the corresponding guider visibility (-> LinePlotGuiderVisibility.AsLine)
        /// </summary>
        /// <param name="value">Expects a boolean value (true or false).</param>
        public object Convert(
            object value, 
            Type targetType, 
            object parameter, 
            System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a bool: true gives AsLine and false gives None.
            return (bool)value ? LinePlotGuiderVisibility.AsLine : LinePlotGuiderVisibility.None;
        }

        /// <inheritdoc />
        public object ConvertBack(
            object value, 
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // One-way converter: no bool is recovered from a guider visibility.
            return null;
        }
    }

    /// <summary>
    /// A Slider that supports better content format for the ToolTip.
    /// </summary>
    public class FormattedSlider : Slider
    {
        public static readonly DependencyProperty AutoToolTipContentProperty =
            DependencyProperty.Register(
                "AutoToolTipContent",
                typeof(object),
                typeof(FormattedSlider));

        public static readonly DependencyProperty AutoToolTipStyleProperty =
            DependencyProperty.Register(
                "AutoToolTipStyle",
                typeof(Style),
                typeof(FormattedSlider));

        public object AutoToolTipContent
        {
            get { return GetValue(AutoToolTipContentProperty); }
            set { SetValue(AutoToolTipContentProperty, value); }
        }

        public Style AutoToolTipStyle
        {
            get { return (Style)GetValue(AutoToolTipStyleProperty); }
            set { SetValue(AutoToolTipStyleProperty, value); }
        }

        public DataTemplate AutoToolTipContentTemplate { get; set; }

        private ToolTip mAutoToolTip;

        /// <summary>
        /// The base drag handler writes its own value text into the tooltip. The template is
        /// cleared first so that text is not shown through the template meant for
        /// AutoToolTipContent. Content and template are set again just after the base call.
        /// </summary>
        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            if (mAutoToolTip != null)
            {
                mAutoToolTip.ContentTemplate = null;
            }
            base.OnThumbDragStarted(e);
            FormatAutoToolTipContent();
        }

        /// <summary>
        /// Same order as on drag start, repeated for every drag step so the custom content replaces
        /// the base text each time.
        /// </summary>
        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            if (mAutoToolTip != null)
            {
                mAutoToolTip.ContentTemplate = null;
            }
            base.OnThumbDragDelta(e);
            FormatAutoToolTipContent();
        }

        private void FormatAutoToolTipContent()
        {
            if (mAutoToolTip == null)
            {
                // Slider keeps its auto tooltip in a private field, so it is read once by
                // reflection and cached. The lookup has to follow the base drag handler, which
                // creates that tooltip.
                var field = typeof(Slider).GetField("_autoToolTip",
                          System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // The result is null while the base has no tooltip, and the lookup is then retried
                // on the next drag.
                mAutoToolTip = field.GetValue(this) as ToolTip;

                // The Style is bound rather than copied, so later changes to AutoToolTipStyle
                // reach the tooltip.
                var binding = new Binding("AutoToolTipStyle") { Source = this };
                mAutoToolTip?.SetBinding(StyleProperty, binding);
            }

            if (mAutoToolTip != null)
            {
                mAutoToolTip.Content = AutoToolTipContent;
                mAutoToolTip.ContentTemplate = AutoToolTipContentTemplate;
            }
        }
    }

    /// <summary>
    /// Maps a sensitivity to display text around the threshold 2: for example 1.9 gives "Low", 2.0
    /// gives "Medium" and 2.5 gives "High".
    /// </summary>
    [ValueConversion(typeof(double), typeof(string))]
    public class IssueSensitivityToStringConverter : IValueConverter
    {
        /// <summary>
        /// Converts a sensitivity value into its display text ("Low", "Medium" or "High").
        /// </summary>
        /// <param name="value">Expects a double value.</param>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a double. Only exactly 2 yields "Medium".
            var currentValue = (double)value;

            if (currentValue < 2)
                return "Low";
            else if (currentValue > 2)
                return "High";
            else
                return "Medium";
        }

        /// <summary>
        /// Converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Converter that allows a combo box to contain an option for "None" to select as selected cell.
    /// </summary>
    /// <remarks>
    /// The returned value will be the instance of VMTrackedCell, since it is only a way to circumvent
    /// that you cannot directly select no value in a combo box.
    /// 
    /// To get notification when NONE is selected do not watch for the return value of this to be
    /// a string like "(None)", but listen to the data source of the selection listbox (-> SelectedTrackingCell)
    /// and look for a null value set there.
    /// 
    /// Example Binding:
    /// 
    /// SelectedValue="{Binding DataContext.SelectedTrackedCell, RelativeSource={RelativeSource AncestorType=UserControl}, 
    ///         Mode=OneWay, Converter={x:Static local:TrackedCellSelectionConverter.Instance}}"
    /// </remarks>
    public class TrackedCellSelectionConverter : IValueConverter
    {
        /// <summary>
        /// String representation for the "None" selection.
        /// </summary>
        public const string NoneString = "(None)";

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static TrackedCellSelectionConverter Instance { get { return _instance; } }

        /// <summary>
        /// Convert from VMTrackedCell (or null) to the combo box type VMTrackedCell or the 
        /// "None" sting object instance.
        /// </summary>
        /// <returns>The instance of VMTrackedCell or a string object that says NoneString.</returns>
        public object Convert(object value, Type targetType, object parameter, 
                              System.Globalization.CultureInfo culture)
        {
            // Anything that is not a VMTrackedCell, null included, becomes NoneString, so the
            // combo box can select its "None" entry.
            var trackedCell = value as VMTrackedCell;

            var result = (object)trackedCell;

            if (trackedCell == null)
                result = NoneString;

            return result;
        }

        /// <summary>
        /// Convert back to the data source's type: VMTrackedCell or null to be assigned to
        /// a SelectedTrackingCell type property.
        /// </summary>
        /// <returns>The corresponding value for SelectedTrackingCell (VMTrackedCell or null)</returns>
        public object ConvertBack(object value, Type targetType, object parameter, 
                                  System.Globalization.CultureInfo culture)
        {
            object result = null;

            // A tracked cell is checked first. "as string" yields null for other types, and
            // Equals(null) is false, so those values fall through to UnsetValue.
            if (value is VMTrackedCell)
            {
                result = value;
            }
            else if (NoneString.Equals(value as string, StringComparison.OrdinalIgnoreCase))
            {
                result = null;
            }
            else
            {
                // UnsetValue makes the binding skip the update, so the source keeps its current
                // value. NoneString is matched case-insensitively, so "(none)" still clears the
                // selection.
                result = DependencyProperty.UnsetValue;
            }

            return result;
        }

        /// <summary>
        /// Static initialisation runs before Instance is first read.
        /// </summary>
        private static TrackedCellSelectionConverter _instance = new TrackedCellSelectionConverter();
    }
}
