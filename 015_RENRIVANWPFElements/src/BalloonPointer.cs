using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A rounded balloon around its child with a pointer to PointLocation. Horizontal balloons sit
    /// PointerDistance to the right of the point (to the left when there is no room) and are
    /// centred on it vertically unless Top is set; vertical ones sit PointerDistance above it
    /// (below when there is no room). The balloon is placed within the area it is arranged in.
    /// </summary>
    public class BalloonPointer : Decorator
    {
        public static readonly DependencyProperty BackgroundProperty
            = Panel.BackgroundProperty.AddOwner(typeof(BalloonPointer),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public static readonly DependencyProperty PointLocationProperty
            = DependencyProperty.Register(nameof(PointLocation), typeof(Point), typeof(BalloonPointer),
                new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange));
        public Point PointLocation
        {
            get { return (Point)GetValue(PointLocationProperty); }
            set { SetValue(PointLocationProperty, value); }
        }

        public static readonly DependencyProperty OrientationProperty
            = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(BalloonPointer),
                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsArrange));
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static readonly DependencyProperty PointerDistanceProperty
            = DependencyProperty.Register(nameof(PointerDistance), typeof(double), typeof(BalloonPointer),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsArrange));
        public double PointerDistance
        {
            get { return (double)GetValue(PointerDistanceProperty); }
            set { SetValue(PointerDistanceProperty, value); }
        }

        /// <summary>
        /// The top edge of a horizontal balloon, as a StackedBalloonsPanel sets it to keep balloons
        /// apart. NaN centres the balloon on the point.
        /// </summary>
        public static readonly DependencyProperty TopProperty
            = DependencyProperty.Register(nameof(Top), typeof(double), typeof(BalloonPointer),
                new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsArrange));
        public double Top
        {
            get { return (double)GetValue(TopProperty); }
            set { SetValue(TopProperty, value); }
        }

        private Rect mBody;

        /// <summary>
        /// The desired size is the balloon body only, the child's size plus the padding.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (Child == null)
            {
                return new Size();
            }
            Child.Measure(constraint);
            return new Size(Child.DesiredSize.Width + 4, Child.DesiredSize.Height + 2);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            var size = (Child != null) ? new Size(Child.DesiredSize.Width + 4, Child.DesiredSize.Height + 2) : new Size();
            var point = PointLocation;
            double left, top;
            if (Orientation == Orientation.Horizontal)
            {
                left = point.X + PointerDistance;
                if (left + size.Width > arrangeSize.Width)
                {
                    left = point.X - PointerDistance - size.Width;
                }
                top = double.IsNaN(Top) ? point.Y - size.Height / 2 : Top;
            }
            else
            {
                left = point.X - size.Width / 2;
                top = point.Y - PointerDistance - size.Height;
                if (top < 0)
                {
                    top = point.Y + PointerDistance;
                }
            }
            var body = new Rect(new Point(left, top), size);
            if (body != mBody)
            {
                // The body is drawn in OnRender, which an arrange alone does not repeat.
                mBody = body;
                InvalidateVisual();
            }
            Child?.Arrange(new Rect(left + 2, top + 1, Math.Max(0, size.Width - 4), Math.Max(0, size.Height - 2)));
            return arrangeSize;
        }

        /// <summary>
        /// Draws the body, then a line from the nearest point of its edge to PointLocation.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (Child == null)
            {
                return;
            }
            var point = PointLocation;
            var edge = new Point(Math.Min(Math.Max(point.X, mBody.Left), mBody.Right), Math.Min(Math.Max(point.Y, mBody.Top), mBody.Bottom));
            dc.DrawLine(new Pen(Background, 1.5), edge, point);
            dc.DrawRoundedRectangle(Background, null, mBody, 3, 3);
        }
    }
}
