/*
 * Draws a rounded balloon with a triangular pointer in an adorner layer and places the single
 * child inside it. ArrangeOverride works out the body rectangle and the anchor, and keeps them in
 * mBody and mAnchor. OnRender then draws from those two fields, so the drawing follows the last
 * arrange. An arrange repaints only when the body rectangle moved or resized.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A balloon around its child, shown in the adorner layer of an element, with a pointer of
    /// PointerWidth at its base to the anchor point. Vertical balloons sit PointerDistance above
    /// PointLocation, or below PointLocationBelow when there is no room above; horizontal ones sit
    /// right of PointLocation, or left of it when there is no room. Points are in the adorned
    /// element's coordinates.
    /// </summary>
    public class BalloonAdorner : Adorner
    {
        /// <summary>
        /// Shares Panel's Background property instead of registering a new one; DimGray is the
        /// default, and a change only repaints.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty
            = Panel.BackgroundProperty.AddOwner(typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Orientation picks both the placement rule in ArrangeOverride and the side the triangle
        /// leaves from in OnRender, so it affects both arrange and render.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty
            = DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static readonly DependencyProperty PointerDistanceProperty
            = DependencyProperty.Register(nameof(PointerDistance), typeof(double), typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public double PointerDistance
        {
            get { return (double)GetValue(PointerDistanceProperty); }
            set { SetValue(PointerDistanceProperty, value); }
        }

        public static readonly DependencyProperty PointerWidthProperty
            = DependencyProperty.Register(nameof(PointerWidth), typeof(double), typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double PointerWidth
        {
            get { return (double)GetValue(PointerWidthProperty); }
            set { SetValue(PointerWidthProperty, value); }
        }

        public static readonly DependencyProperty PointLocationProperty
            = DependencyProperty.Register(nameof(PointLocation), typeof(Point), typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public Point PointLocation
        {
            get { return (Point)GetValue(PointLocationProperty); }
            set { SetValue(PointLocationProperty, value); }
        }

        public static readonly DependencyProperty PointLocationBelowProperty
            = DependencyProperty.Register(nameof(PointLocationBelow), typeof(Point), typeof(BalloonAdorner),
                new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public Point PointLocationBelow
        {
            get { return (Point)GetValue(PointLocationBelowProperty); }
            set { SetValue(PointLocationBelowProperty, value); }
        }

        private UIElement mChild;
        /// <summary>
        /// mBody and mAnchor are written by ArrangeOverride and read by OnRender; before the first
        /// arrange both hold their zero defaults.
        /// </summary>
        private Rect mBody;
        private Point mAnchor;

        public BalloonAdorner(UIElement adornedElement) : base(adornedElement)
        {
        }

        /// <summary>
        /// The balloon's content; a new child replaces the previous one.
        /// </summary>
        public UIElement Child
        {
            get { return mChild; }
            set
            {
                // The old child must leave the visual tree before the new one joins, so the
                // adorner never parents more than one child.
                if (mChild != null)
                {
                    RemoveVisualChild(mChild);
                }
                mChild = value;
                if (mChild != null)
                {
                    AddVisualChild(mChild);
                }
                // The balloon size comes from the child's desired size, so a new child needs a new
                // measure and arrange.
                InvalidateMeasure();
            }
        }

        protected override int VisualChildrenCount => (mChild != null) ? 1 : 0;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0 || mChild == null)
            {
                throw new ArgumentOutOfRangeException();
            }
            return mChild;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Measured without limits so the child reports its natural size, which ArrangeOverride
            // reads to size the body; the adorner's own size is left to the base class.
            mChild?.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The body is the child's size plus 4 units of padding on each side, hence + 8 here
            // and the child placed at left + 4, top + 4.
            var size = (mChild != null) ? new Size(mChild.DesiredSize.Width + 8, mChild.DesiredSize.Height + 8) : new Size();
            Point anchor;
            double left, top;
            if (Orientation == Orientation.Vertical)
            {
                anchor = PointLocation;
                // Example: PointLocation.Y 30, PointerDistance 10 and a 28 high body give top -8,
                // which is off the top, so the balloon moves to 10 below PointLocationBelow and
                // the anchor moves with it.
                top = anchor.Y - PointerDistance - size.Height;
                if (top < 0)
                {
                    anchor = PointLocationBelow;
                    top = anchor.Y + PointerDistance;
                }
                left = anchor.X - size.Width / 2;
            }
            else
            {
                anchor = PointLocation;
                left = anchor.X + PointerDistance;
                // Example: X 150, distance 10 and a 58 wide body in a 200 wide area give left 160,
                // whose right edge 218 overflows, so left becomes 150 - 10 - 58 = 82.
                if (left + size.Width > finalSize.Width)
                {
                    left = anchor.X - PointerDistance - size.Width;
                }
                top = anchor.Y - size.Height / 2;
            }
            // Stored so OnRender aims the triangle at whichever point was chosen above.
            mAnchor = anchor;
            var body = new Rect(new Point(left, top), size);
            if (body != mBody)
            {
                // The body is drawn in OnRender, which an arrange alone does not repeat.
                mBody = body;
                InvalidateVisual();
            }
            mChild?.Arrange(new Rect(left + 4, top + 4, mChild.DesiredSize.Width, mChild.DesiredSize.Height));
            return finalSize;
        }

        /// <summary>
        /// Draws the body and a triangle from the middle of its nearest side to the anchor.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            // Without a child nothing is drawn, matching the empty body size in ArrangeOverride.
            if (mChild == null)
            {
                return;
            }
            var half = PointerWidth / 2;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                if (Orientation == Orientation.Vertical)
                {
                    // The triangle base goes on the bottom edge when the anchor lies below the
                    // body, otherwise on the top edge.
                    var baseY = (mAnchor.Y > mBody.Bottom) ? mBody.Bottom : mBody.Top;
                    // Clamps the base centre so the whole base stays on the edge. Example: a body
                    // from 100 to 160, half 5 and anchor X 40 give x 105 and a base from 100 to
                    // 110.
                    var x = Math.Min(Math.Max(mAnchor.X, mBody.Left + half), mBody.Right - half);
                    context.BeginFigure(new Point(x - half, baseY), true, true);
                    context.LineTo(mAnchor, false, false);
                    context.LineTo(new Point(x + half, baseY), false, false);
                }
                else
                {
                    var baseX = (mAnchor.X > mBody.Right) ? mBody.Right : mBody.Left;
                    var y = Math.Min(Math.Max(mAnchor.Y, mBody.Top + half), mBody.Bottom - half);
                    context.BeginFigure(new Point(baseX, y - half), true, true);
                    context.LineTo(mAnchor, false, false);
                    context.LineTo(new Point(baseX, y + half), false, false);
                }
            }
            dc.DrawGeometry(Background, null, geometry);
            // The body is drawn after the triangle, so it covers the triangle's base edge with the
            // same brush.
            dc.DrawRoundedRectangle(Background, null, mBody, 4, 4);
        }
    }
}
