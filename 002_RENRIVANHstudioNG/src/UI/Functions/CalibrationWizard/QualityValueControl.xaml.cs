/*
 * Shows a titled quality value on a slider whose background is coloured from the view model's
 * limits. When the DataContext becomes a VMQualityValue, its low and high bad and warning
 * thresholds are mapped to fractions of the Minimum–Maximum range. Those fractions become red,
 * yellow and lime-green bands, painted as a horizontal gradient on mValueBarSlider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// Interaction logic for QualityValueControl.xaml
    /// </summary>
    public partial class QualityValueControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(QualityValueControl));

        public string Title
        {
            get 
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        /// <summary>
        /// The default renders a number with one decimal place, e.g. 3.14159 as 3.1.
        /// </summary>
        public static readonly DependencyProperty ValueStringFormatProperty = DependencyProperty.Register(
            "ValueStringFormat", typeof(string), typeof(QualityValueControl), new PropertyMetadata("{0:0.0}"));

        public string ValueStringFormat
        {
            get
            {
                return (string)GetValue(ValueStringFormatProperty);
            }
            set
            {
                SetValue(ValueStringFormatProperty, value);
            }
        }

        public QualityValueControl()
        {
            InitializeComponent();

            // Runs on every DataContext change, so the bar is rebuilt for each new view model; any
            // other DataContext type leaves the slider untouched.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is VMQualityValue)
                {
                    var vm = e.NewValue as VMQualityValue;
                    var gradList = new List<Tuple<double, Color>>();
                    var min = vm.Minimum;
                    var max = vm.Maximum;
                    var range = vm.Maximum - vm.Minimum;
                    var lastVal = 0.0;

                    // A low threshold only opens a band when it lies above Minimum; Red starts at
                    // 0 and the next band starts at BadLow's fraction.
                    if (vm.BadLow > min)
                    {
                        gradList.Add(Tuple.Create(lastVal, Colors.Red));
                        lastVal = (vm.BadLow - min) / range;
                    }
                    if (vm.WarnLow > min)
                    {
                        gradList.Add(Tuple.Create(lastVal, Colors.Yellow));
                        lastVal = (vm.WarnLow - min) / range;
                    }

                    // Green starts after the last low threshold, or at 0 if neither applied, and
                    // is only added when it ends later than it starts.
                    var rangeDefined = lastVal;

                    var maxVal = 1.0;
                    if (vm.WarnHigh < max)
                        maxVal = (vm.WarnHigh - min) / range;
                    else if (vm.BadHigh < max)
                        maxVal = (vm.BadHigh - min) / range;

                    if (rangeDefined < maxVal)
                        gradList.Add(Tuple.Create(rangeDefined, Colors.LimeGreen));

                    if (vm.WarnHigh < max)
                        gradList.Add(Tuple.Create((vm.WarnHigh - min)/range, Colors.Yellow));
                    if (vm.BadHigh < max)
                        gradList.Add(Tuple.Create((vm.BadHigh - min) / range, Colors.Red));

                    if (gradList.Count > 0)
                    {
                        var gsList = new List<GradientStop>();
                        gsList.Add(new GradientStop { Color = gradList[0].Item2, Offset = 0 });
                        // Each boundary becomes two stops 0.02 apart, so colours switch almost
                        // sharply. Example: min 0, max 100, BadLow 10, WarnLow 20, WarnHigh 80,
                        // BadHigh 90 gives Red to 0.09, Yellow 0.11–0.19, LimeGreen 0.21–0.79,
                        // Yellow 0.81–0.89, Red from 0.91.
                        for (int gsI = 1; gsI < gradList.Count; gsI++)
                        {
                            gsList.Add(new GradientStop { Color = gradList[gsI - 1].Item2, Offset = gradList[gsI].Item1 - 0.01});
                            gsList.Add(new GradientStop { Color = gradList[gsI].Item2, Offset = gradList[gsI].Item1 + 0.01});
                        }
                        gsList.Add(new GradientStop { Color = gsList.Last().Color, Offset = 1 });

                        // The slider range and background are only set when at least one band
                        // exists; otherwise they keep their earlier values.
                        mValueBarSlider.Minimum = vm.Minimum;
                        mValueBarSlider.Maximum = vm.Maximum;
                        mValueBarSlider.Background = new LinearGradientBrush
                        {
                            StartPoint = new Point(0, .5),
                            EndPoint = new Point(1, 0.5),
                            Opacity = 0.7,
                            GradientStops = new GradientStopCollection(gsList)
                        };
                    }
                }
            };
        }

    }
}
