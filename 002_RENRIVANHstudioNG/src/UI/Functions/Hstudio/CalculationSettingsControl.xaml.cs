/*
 * Provides a settings panel whose code-behind exposes command and focus-limit dependency
 * properties and recolours a focus slider from those limits. When either limit changes,
 * ConfigureSlider recomputes the slider's range and its red, yellow and lime background gradient.
 * Dragging the slider's thumb sets AdjustInProgress on the CalculationSettings of a
 * VMViewImagesMain data context, so that view model can hold back change notifications until the
 * drag ends.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for CalculationSettingsControl.xaml
    /// </summary>
    public partial class CalculationSettingsControl : UserControl
    {
        /// <summary>
        /// The five command properties have no default metadata, so each stays null until bound or
        /// set.
        /// </summary>
        public static readonly DependencyProperty UpdateCommandProperty =
            DependencyProperty.Register("UpdateCommand", typeof(ICommand), typeof(CalculationSettingsControl));

        public static readonly DependencyProperty ApplyCommandProperty =
            DependencyProperty.Register("ApplyCommand", typeof(ICommand), typeof(CalculationSettingsControl));

        public static readonly DependencyProperty ApplyCheckedCommandProperty =
            DependencyProperty.Register("ApplyCheckedCommand", typeof(ICommand), typeof(CalculationSettingsControl));

        public static readonly DependencyProperty ApplyAllCommandProperty =
            DependencyProperty.Register("ApplyAllCommand", typeof(ICommand), typeof(CalculationSettingsControl));

        public static readonly DependencyProperty RecalibrateCommandProperty =
            DependencyProperty.Register("RecalibrateCommand", typeof(ICommand), typeof(CalculationSettingsControl));

        /// <summary>
        /// The focus limits default to 0 and 1; ConfigureSlider divides every limit-based value by
        /// 1000 to get slider values.
        /// </summary>
        public static readonly DependencyProperty SoftwareFocusLowLimitProperty =
            DependencyProperty.Register("SoftwareFocusLowLimit", typeof(double), typeof(CalculationSettingsControl),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty SoftwareFocusHighLimitProperty =
            DependencyProperty.Register("SoftwareFocusHighLimit", typeof(double), typeof(CalculationSettingsControl),
                new PropertyMetadata(1.0));

        public ICommand UpdateCommand
        {
            get => (ICommand)GetValue(UpdateCommandProperty);
            set => SetValue(UpdateCommandProperty, value);
        }

        public ICommand ApplyCommand
        {
            get => (ICommand)GetValue(ApplyCommandProperty);
            set => SetValue(ApplyCommandProperty, value);
        }

        public ICommand ApplyCheckedCommand
        {
            get => (ICommand)GetValue(ApplyCheckedCommandProperty);
            set => SetValue(ApplyCheckedCommandProperty, value);
        }

        public ICommand ApplyAllCommand
        {
            get => (ICommand)GetValue(ApplyAllCommandProperty);
            set => SetValue(ApplyAllCommandProperty, value);
        }

        public ICommand RecalibrateCommand
        {
            get => (ICommand)GetValue(RecalibrateCommandProperty);
            set => SetValue(RecalibrateCommandProperty, value);
        }

        public double SoftwareFocusLowLimit
        {
            get => (double)GetValue(SoftwareFocusLowLimitProperty);
            set => SetValue(SoftwareFocusLowLimitProperty, value);
        }

        public double SoftwareFocusHighLimit
        {
            get => (double)GetValue(SoftwareFocusHighLimitProperty);
            set => SetValue(SoftwareFocusHighLimitProperty, value);
        }

        public CalculationSettingsControl()
        {
            InitializeComponent();
            // A context menu lives outside the control's visual tree, so without sharing the name
            // scope, ElementName references inside the menu would not find elements named in the
            // control.
            NameScope.SetNameScope(mnuContext, NameScope.GetNameScope(this));

            // Both handlers do nothing when the data context is not a VMViewImagesMain or has no
            // CalculationSettings, so the slider still works without that view model.
            DragStartedEventHandler dragStartedHandler = (o, e) =>
            {
                var vmImages = DataContext as VMViewImagesMain;
                if (vmImages != null && vmImages.CalculationSettings != null)
                {
                    vmImages.CalculationSettings.AdjustInProgress = true;
                }
            };

            DragCompletedEventHandler dragCompletedHandler = (o, e) =>
            {
                var vmImages = DataContext as VMViewImagesMain;
                if (vmImages != null && vmImages.CalculationSettings != null)
                {
                    vmImages.CalculationSettings.AdjustInProgress = false;
                }
            };

            // The thumb drag events bubble up from the slider's inner thumb, so handlers added on
            // the slider receive them; value changes made without dragging the thumb, such as from
            // the keyboard, leave AdjustInProgress untouched.
            sliFixFocus.AddHandler(Thumb.DragStartedEvent, dragStartedHandler);
            sliFixFocus.AddHandler(Thumb.DragCompletedEvent, dragCompletedHandler);
        }

        /// <summary>
        /// This runs only when a property's effective value changes, so while both limits stay at
        /// their defaults the slider keeps the range and background set in XAML.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == SoftwareFocusLowLimitProperty ||
                e.Property == SoftwareFocusHighLimitProperty)
            {
                ConfigureSlider(sliFixFocus, SoftwareFocusLowLimit, SoftwareFocusHighLimit);
            }
        }

        /// <summary>
        /// Places colour boundaries at focusLow, at focusLow plus a tenth of the span, at focusHigh
        /// minus a tenth, and at focusHigh, going red, yellow, lime, yellow, red from left to
        /// right.
        /// </summary>
        private static void ConfigureSlider(Slider slider, double focusLow, double focusHigh)
        {
            // A tenth of the span between the limits; with the defaults 0 and 1 it is 0.1.
            var focusEpsilon = (focusHigh - focusLow) * 0.1;
            slider.SmallChange = 0.001;
            slider.LargeChange = 0.05;

            // The range extends one and a half tenths of the span past each limit and is then
            // divided by 1000: with limits 0 and 1 the slider runs from -0.00015 to 0.00115.
            slider.Minimum = (focusLow - 1.5 * focusEpsilon) / 1000;
            slider.Maximum = (focusHigh + 1.5 * focusEpsilon) / 1000;

            var sliLow = focusLow;
            var sliNormalLow = focusLow + focusEpsilon;
            var sliNormalHigh = focusHigh - focusEpsilon;
            var sliHigh = focusHigh;
            // Each colour change is blended over plus or minus three quarters of focusEpsilon
            // around its boundary, 0.075 with the defaults.
            var eps = focusEpsilon * 0.75;

            // Every offset converts a limit-based value to slider units by dividing by 1000, then
            // to a 0 to 1 fraction of the slider range; with the defaults the first red stop, at
            // focusLow minus eps, sits at (-0.000075 + 0.00015) / 0.0013, about 0.058.
            var gradientStops = new List<GradientStop>();
            gradientStops.Add(new GradientStop { Color = Colors.Red, Offset = 0.0 });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Red,
                Offset = ((sliLow - eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Yellow,
                Offset = ((sliLow + eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Yellow,
                Offset = ((sliNormalLow - eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Lime,
                Offset = ((sliNormalLow + eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Lime,
                Offset = ((sliNormalHigh - eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Yellow,
                Offset = ((sliNormalHigh + eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Yellow,
                Offset = ((sliHigh - eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop
            {
                Color = Colors.Red,
                Offset = ((sliHigh + eps) / 1000 - slider.Minimum) / (slider.Maximum - slider.Minimum)
            });
            gradientStops.Add(new GradientStop { Color = Colors.Red, Offset = 1.0 });

            // Start and end points at mid-height across the full width make the gradient run
            // horizontally, matching offsets measured along the track.
            slider.Background = new LinearGradientBrush
            {
                EndPoint = new Point(1, 0.5),
                StartPoint = new Point(0, 0.5),
                Opacity = 0.5,
                GradientStops = new GradientStopCollection(gradientStops)
            };
        }
    }
}
