/*
 * Range control with a second value, TargetValue, next to RangeBase's Value, drawn as two handles
 * on a templated canvas. TargetValue is clamped into Minimum..Maximum and is set by clicking or
 * left-dragging on the canvas. The read-only AtTarget reports whether Value equals TargetValue.
 * Handle positions are recalculated when the control loads, when it is resized, and when Value,
 * TargetValue, Minimum or Maximum changes. Every update and mouse handler does nothing unless all
 * three template parts were found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Displays values based on actions that intend to change to a target value. Takes and returns the same continuous types as RangeBase.
    /// </summary>
    [TemplatePart(Name = "PART_Canvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_ValueHandle", Type = typeof(UIElement))]
    [TemplatePart(Name = "PART_TargetHandle", Type = typeof(UIElement))]
    public class PositionalBar : RangeBase
    {
        #region Fields

        /// <summary>
        /// Binds two-way by default, so dragging writes back to a bound source. The coerce callback
        /// clamps the value into range, and the change callback refreshes AtTarget and the target
        /// handle.
        /// </summary>
        public static readonly DependencyProperty TargetValueProperty =
            DependencyProperty.Register(nameof(TargetValue), typeof(double), typeof(PositionalBar),
                new FrameworkPropertyMetadata(
                    default(double),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(OnTargetValueChanged),
                    new CoerceValueCallback(CoerceTargetValue)));

        /// <summary>
        /// Registered read-only, so only this class can set AtTarget, through the private setter.
        /// </summary>
        private static readonly DependencyPropertyKey AtTargetKey =
            DependencyProperty.RegisterReadOnly(nameof(AtTarget), typeof(bool), typeof(PositionalBar),
                new PropertyMetadata(false));

        public static readonly DependencyProperty AtTargetProperty = AtTargetKey.DependencyProperty;

        /// <summary>
        /// True only when the canvas and both handles exist in the applied template. With a
        /// template missing any part, the control ignores input and positions nothing.
        /// </summary>
        private bool mIsValid;

        private Canvas mCanvas;
        private UIElement mValueHandle;
        private UIElement mTargetHandle;

        #endregion Fields

        #region Properties

        public double TargetValue
        {
            get => (double)GetValue(TargetValueProperty);
            set => SetValue(TargetValueProperty, value);
        }

        public static void OnTargetValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PositionalBar source = (PositionalBar)d;
            // Exact double equality: AtTarget is true only when both values are identical, not
            // merely close.
            source.AtTarget = source.Value == source.TargetValue;
            source.UpdateTargetHandle();
        }

        /// <summary>
        /// Clamps without rejecting the value. For example, with Minimum 0 and Maximum 10, an input
        /// of 12 becomes 10 and an input of -3 becomes 0.
        /// </summary>
        public static object CoerceTargetValue(DependencyObject d, object value)
        {
            PositionalBar targetBar = (PositionalBar)d;

            double newTargetValue = (double)value;

            if (newTargetValue < targetBar.Minimum) {
                newTargetValue = targetBar.Minimum;
            } else if (newTargetValue > targetBar.Maximum) {
                newTargetValue = targetBar.Maximum;
            }

            return newTargetValue;
        }

        public bool AtTarget
        {
            get => (bool)GetValue(AtTargetProperty);
            private set => SetValue(AtTargetKey, value);
        }

        #endregion Properties

        public PositionalBar()
        {
            DefaultStyleKey = typeof(PositionalBar);

            // Handle positions depend on laid-out render sizes, so they are computed again once
            // the control is loaded.
            Loaded += (s, e) => {
                AtTarget = Value == TargetValue;
                UpdateValueHandle();
                UpdateTargetHandle();
            };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            mCanvas = GetTemplateChild("PART_Canvas") as Canvas;
            mValueHandle = GetTemplateChild("PART_ValueHandle") as UIElement;
            mTargetHandle = GetTemplateChild("PART_TargetHandle") as UIElement;

            mIsValid = mCanvas != null && mValueHandle != null && mTargetHandle != null;

            if (mIsValid) {
                // A transparent background, unlike a null one, makes the whole canvas
                // hit-testable, so clicks between the handles reach the mouse handlers.
                mCanvas.Background = Brushes.Transparent;
            }
        }

        #region Overrides

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ValueProperty) {
                AtTarget = Value == TargetValue;
                UpdateValueHandle();
            } else if (e.Property == MaximumProperty) {
                // Re-clamp TargetValue into the new range; without this it could sit outside the
                // bounds after Minimum or Maximum changes.
                CoerceValue(TargetValueProperty);
                UpdateValueHandle();
                UpdateTargetHandle();
            } else if (e.Property == MinimumProperty) {
                CoerceValue(TargetValueProperty);
                UpdateValueHandle();
                UpdateTargetHandle();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            UpdateValueHandle();
            UpdateTargetHandle();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (mIsValid) {
                Point p = e.GetPosition(mCanvas);

                // Capturing the mouse keeps move events arriving while a drag leaves the control.
                // Any mouse button starts this, but only a left-button drag keeps updating the
                // target.
                Mouse.Capture(this, CaptureMode.Element);
                SetTargetFromInput(p);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mIsValid) {
                Point p = e.GetPosition(mCanvas);

                if (e.LeftButton == MouseButtonState.Pressed) {
                    SetTargetFromInput(p);
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (mIsValid) {
                base.OnMouseUp(e);
                // Passing CaptureMode.None releases the capture taken in OnMouseDown.
                Mouse.Capture(this, CaptureMode.None);
            }
        }

        #endregion Overrides

        #region Helper Methods

        private void SetTargetFromInput(Point mousePos)
        {
            if (mIsValid) {
                double totalWidth = mCanvas.RenderSize.Width;

                // A zero width means the canvas is not laid out yet; skipping avoids dividing by
                // zero.
                if (totalWidth > 0) {
                    // Linear map from x to the range. With Minimum 0, Maximum 100 and width 200, x
                    // = 50 gives 25, and x = -10 gives -5, which the next step clamps to 0.
                    double newValue = Minimum + (mousePos.X / totalWidth) * (Maximum - Minimum);

                    if (newValue > Maximum) {
                        newValue = Maximum;
                    } else if (newValue < Minimum) {
                        newValue = Minimum;
                    }

                    TargetValue = newValue;
                }
            }
        }

        private void UpdateTargetHandle()
        {
            if (mIsValid) {
                // An empty or inverted range would divide by zero or flip the position, so the
                // handle is left where it is.
                if (Maximum > Minimum) {
                    double handleX = (TargetValue - Minimum) / (Maximum - Minimum) * mCanvas.RenderSize.Width;
                    // Subtracting half the handle width centres the handle. With width 200, range
                    // 0..10 and TargetValue 5, handleX is 100; a 10-wide handle gets Left 95.
                    mTargetHandle.SetValue(Canvas.LeftProperty, handleX - mTargetHandle.RenderSize.Width / 2);
                }
            }
        }

        private void UpdateValueHandle()
        {
            if (mIsValid) {
                if (Maximum > Minimum) {
                    // Same mapping as the target handle, applied to Value.
                    double handleX = (Value - Minimum) / (Maximum - Minimum) * mCanvas.RenderSize.Width;
                    mValueHandle.SetValue(Canvas.LeftProperty, handleX - mValueHandle.RenderSize.Width / 2);
                }
            }
        }

        #endregion Helper Methods
    }
}
