/*
 * Shows a preview element in an adorner layer and moves it by a translation instead of
 * re-arranging it. SetOffsets stores the offsets and asks the adorner layer to update, which
 * queries GetDesiredTransform for the new position. Measure and arrange only give the child its
 * desired size at the origin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// A drag preview shown in the adorner layer of the drop target. SetOffsets moves it to the
    /// pointer position, in the adorned element's coordinates.
    /// </summary>
    public class DragAdorner : Adorner
    {
        private UIElement mChild;
        private double mLeft;
        private double mTop;

        public DragAdorner(UIElement adornedElement, UIElement child) : base(adornedElement)
        {
            mChild = child;
            // Keeps the preview out of hit testing, so the elements under the pointer still get
            // the mouse and drag events.
            IsHitTestVisible = false;
            // Registers the child as this adorner's only visual child, as VisualChildrenCount
            // reports.
            AddVisualChild(mChild);
        }

        /// <summary>
        /// A half transparent preview of the dragged image, at most 100 units wide. With several
        /// images a second frame is drawn offset behind it, as a stack.
        /// </summary>
        public static DragAdorner CreateImagesDragAdorner(UIElement adornedElement, ImageSource image, bool multipleImages)
        {
            var grid = new Grid { Opacity = 0.7 };
            if (multipleImages)
            {
                // Added first so it is drawn behind. Its top left margin and the front frame's
                // bottom right margin of 6 shift it 6 right and down from the front frame in the
                // same grid cell.
                grid.Children.Add(new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.White,
                    Margin = new Thickness(6, 6, 0, 0)
                });
            }
            grid.Children.Add(new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Margin = new Thickness(0, 0, multipleImages ? 6 : 0, multipleImages ? 6 : 0),
                Child = new Image { Source = image, MaxWidth = 100, MaxHeight = 100, Stretch = Stretch.Uniform }
            });
            return new DragAdorner(adornedElement, grid);
        }

        public void SetOffsets(double left, double top)
        {
            mLeft = left;
            mTop = top;
            (Parent as AdornerLayer)?.Update(AdornedElement);
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The offset translation is applied after the transform from the base class.
            result.Children.Add(new TranslateTransform(mLeft, mTop));
            return result;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            return mChild;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            mChild.Measure(constraint);
            return mChild.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child always gets its desired size at the adorner's origin; only the offsets
            // move it.
            mChild.Arrange(new Rect(mChild.DesiredSize));
            return finalSize;
        }
    }
}
