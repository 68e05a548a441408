/*
 * A WPF control that draws a vertical 0–100 opacity slider as three DrawingVisuals (a transparent
 * background, a gradient bar and a pin with its value as text) on the drawingCanvasObjects canvas.
 * Redraw first works out the bar rectangle from the grid size, and the bar and the pin are then
 * drawn from that rectangle. The first call comes from a grid size change. Pressing the left
 * button on the pin starts a drag. Each move while dragging maps the pointer Y to a value, stores
 * it in FlsOpacityValue and redraws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Framework.Controls

{
    public partial class FlsOpacityControl : UserControl
    {
        #region Member Variables

        private DrawingVisual mBackgroundVisual;
        private DrawingVisual mFlsOpacitySliderVisual;
        private DrawingVisual mSliderPinVisual;

        private Rect mSliderRect;
        private StreamGeometry mPinGeometry;
        private Pen mBlackPen = new Pen(Brushes.Black, 1.0);

        /// <summary>
        /// Empty space kept above and below the bar so the pin's round head and its label are not
        /// clipped at 0 or 100.
        /// </summary>
        private double mSliderMarginUpDown = 12;
        private double mSliderWidth = 10;
        private byte mGreenValue = 191;

        private bool mIsDraggingPin;
        private Pen mThinPen = new Pen(Brushes.Black, 0.8);
        private Pen mBoldPen = new Pen(Brushes.Black, 1.2);
        private bool mHighlightedPin;

        #endregion

        #region Properties

        /// <summary>
        /// No metadata is given, so the default is 0 until the constructor sets 100.
        /// </summary>
        public static readonly DependencyProperty FlsOpacityValueProperty =
        DependencyProperty.Register("FlsOpacityValue", typeof(int), typeof(FlsOpacityControl));

        public int FlsOpacityValue
        {
            get { return (int)GetValue(FlsOpacityValueProperty); }
            set { SetValue(FlsOpacityValueProperty, value); }
        }

        public bool HighlightedPin
        {
            get { return mHighlightedPin; }
            set { mHighlightedPin = value; }
        }

        #endregion

        #region Construction / Initialization

        public FlsOpacityControl()
        {
            InitializeComponent();

            mBackgroundVisual = new DrawingVisual();
            mFlsOpacitySliderVisual = new DrawingVisual();
            mSliderPinVisual = new DrawingVisual();

            mPinGeometry = new StreamGeometry();
            using (StreamGeometryContext ctx = mPinGeometry.Open())
            {
                ctx.BeginFigure(new Point(0, 0), true, true);
                ctx.LineTo(new Point(10, 7.5), true, true);
                // The radius is 7.5·√2, so the 15-unit chord spans a quarter circle. The large-arc
                // flag takes the other three quarters, which forms the round head.
                ctx.ArcTo(new Point(10, -7.5), new Size(10.6066, 10.6066), 0, true, SweepDirection.Counterclockwise, true, false);
                ctx.LineTo(new Point(0, 0), true, false);
            }
            // Freezing makes the geometry read-only, so every pin redraw can reuse it.
            mPinGeometry.Freeze();

            FlsOpacityValue = 100;

            drawingCanvasObjects.AddVisual(mBackgroundVisual);
            drawingCanvasObjects.AddVisual(mFlsOpacitySliderVisual);
            drawingCanvasObjects.AddVisual(mSliderPinVisual);
        }

        #endregion

        #region Other Methods

        private Rect GetSliderRect()
        {
            // A grid smaller than the bar width, or shorter than both margins, gives a zero-size
            // rect at the origin rather than a negative height.
            if (gridMain.ActualWidth < mSliderWidth || gridMain.ActualHeight < 2 * mSliderMarginUpDown)
            {
                return new Rect();
            }

            // Centres the bar horizontally. For example, a 40×124 grid gives (15, 12, 10, 100).
            return new Rect((gridMain.ActualWidth - mSliderWidth) * 0.5, mSliderMarginUpDown, mSliderWidth, gridMain.ActualHeight - 2 * mSliderMarginUpDown);
        }

        private void DrawBackground()
        {
            Rect rect = new Rect(0, 0, gridMain.ActualWidth, gridMain.ActualHeight);

            using (DrawingContext dc = mBackgroundVisual.RenderOpen())
            {
                // A Transparent brush, unlike a null one, still takes part in hit testing, so the
                // whole area can receive mouse events.
                Brush backgroundBrush = Brushes.Transparent;
                dc.DrawRectangle(backgroundBrush, null, rect);
            }
        }

        private void DrawOpacitySlider()
        {
            // The gradient runs from bottom (offset 0, transparent) to top (offset 1, opaque
            // green), matching value 0 at the bottom and 100 at the top.
            LinearGradientBrush gradBrush = new LinearGradientBrush
            {
                StartPoint = new Point((double)0.5, (double)1.0),
                EndPoint = new Point((double)0.5, (double)0.0)
            };
            gradBrush.GradientStops.Add(
                new GradientStop
                {
                    Color = new Color { B = 0, G = mGreenValue, R = 0, A = 255 },
                    Offset = 1.0
                }
            );
            gradBrush.GradientStops.Add(
                new GradientStop
                {
                    Color = System.Windows.Media.Colors.Transparent,
                    Offset = 0
                }
            );

            using (DrawingContext dc = mFlsOpacitySliderVisual.RenderOpen())
            {
                dc.DrawRectangle(gradBrush, mBlackPen, mSliderRect);
            }
        }

        private void DrawSliderPin()
        {
            // The pin's tip sits one unit right of the bar. For value 75 with bar top 12 and
            // height 100, offsetY = 112 − 75 = 37.
            double offsetX = mSliderRect.Right + 1;
            double offsetY = mSliderRect.Bottom - mSliderRect.Height * (FlsOpacityValue / 100.0);

            Pen pen = HighlightedPin ? mBoldPen : mThinPen;

            using (DrawingContext dc = mSliderPinVisual.RenderOpen())
            {
                Brush brush = new SolidColorBrush(Color.FromArgb(
                    (byte)(FlsOpacityValue * 255 / 100), 0, mGreenValue, 0));
                dc.DrawGeometry(brush, pen, mPinGeometry);

                var formattedTextPresentation = new FormattedText(
                    FlsOpacityValue.ToString(),
                    CultureInfo.GetCultureInfo("en-us"),
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    11,
                    Brushes.Black);

                // Shifts the label left by three quarters of its width from x = 20, so longer
                // numbers stay inside the head. The −6 lifts the 11-unit text to about the pin's
                // centre line.
                Geometry geom = formattedTextPresentation.BuildGeometry(new Point(20 - 3 * formattedTextPresentation.Width / 4, -6));
                dc.DrawGeometry(Brushes.Black, new Pen(Brushes.Black, 0), geom);
            }
            // set offset
            mSliderPinVisual.Offset = new Vector(offsetX, offsetY);
        }

        public void MoveSliderPinTo(Point point)
        {
            // This inverts the mapping in DrawSliderPin. With Y = 37, top 12 and height 100 it
            // gives 100·(1 − 0.25) = 75. Points above or below the bar fall outside 0–100.
            double fls = 100 * (1.0 - ((point.Y - mSliderRect.Top) / mSliderRect.Height));

            // Clamps to 0–100, and the cast truncates, so 75.9 becomes 75. This method does not
            // redraw; the caller must.
            FlsOpacityValue = (int)Math.Max(Math.Min(fls, 100), 0);
        }

        #endregion

        #region Event Handling Methods

        private void drawingCanvasObjects_LeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling to parent elements.
            e.Handled = true;

            Point point = e.GetPosition(drawingCanvasObjects);
            // Dragging can only start on the pin itself; a click elsewhere on the bar does not
            // move it.
            if (drawingCanvasObjects.GetVisual(point) == mSliderPinVisual)
            {
                HighlightedPin = true;
                mIsDraggingPin = true;
            }

            UpdateTooltip();
        }

        private void drawingCanvasObjects_LeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (mIsDraggingPin)
            {
                // The highlight is left on; the next MouseMove away from the pin clears it.
                mIsDraggingPin = false;
            }

            UpdateTooltip();
        }

        private void drawingCanvasObjects_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;

            bool needsRedraw = false;

            Point point = e.GetPosition(drawingCanvasObjects);
            // An active drag takes priority over hovering, so the pin keeps following the pointer
            // even after it leaves the pin's shape.
            if (e.LeftButton == MouseButtonState.Pressed && mIsDraggingPin)
            {
                // user wants to adjust the pin for the FLS overlay opacity

                MoveSliderPinTo(point);
                needsRedraw = true;
            }
            else if (drawingCanvasObjects.GetVisual(point) == mSliderPinVisual)
            {
                // mouse is over slider pin
                HighlightedPin = true;
                needsRedraw = true;
            }
            else if (HighlightedPin)
            {
                HighlightedPin = false;
                needsRedraw = true;
            }

            UpdateTooltip();

            if (needsRedraw)
            {
                Redraw();
            }
        }

        private void drawingCanvasObjects_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateTooltip();
        }

        private void gridMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            e.Handled = true;

            Redraw();
        }

        private void Redraw()
        {
            // The rect must be recalculated first, because both the bar and the pin are drawn from
            // it.
            mSliderRect = GetSliderRect();
            DrawOpacitySlider();
            DrawSliderPin();
            DrawBackground();
        }

        private void UpdateTooltip()
        {
        }

        #endregion
    }
}
