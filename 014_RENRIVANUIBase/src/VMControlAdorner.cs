/*
 * Hosts a single Control in an adorner layer and shifts it so it lines up with a
 * VMAdornedPlaceholder inside that control. The placeholder registers itself during its own
 * measure; on each arrange pass the adorner arranges the child over the full size, computes the
 * transform from itself to the placeholder and uses it as its RenderTransform, keeping the child
 * at least 5 units inside the layer's bounds where it clamps.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RENRIVAN.UIBase
{
    public class VMControlAdorner : Adorner
    {
        private Control mChildControl;
        private readonly AdornerLayer mLayer;

        public VMAdornedPlaceholder Placeholder
        {
            get;
            set;
        }

        public Control Child
        {
            get
            {
                return mChildControl;
            }
            set
            {
                // The old control leaves the visual tree before the new one joins, so at most one
                // child is attached at a time.
                if (mChildControl != null)
                {
                    this.RemoveVisualChild(mChildControl);
                }
                mChildControl = value;
                if (mChildControl != null)
                {
                    this.AddVisualChild(mChildControl);
                }
            }
        }

        public VMControlAdorner(UIElement adornedElement, AdornerLayer layer) : base(adornedElement)
        {
            mLayer = layer;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return 1;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
            {
                // Only index 0 is valid, matching the single child reported above.
                throw new ArgumentOutOfRangeException();
            }
            return mChildControl;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            mChildControl.Measure(constraint);
            return mChildControl.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var child = mChildControl;

            // The child gets the full final size at the origin; the placement is then done by
            // RenderTransform rather than by the arrange rectangle.
            child.Arrange(new Rect(new Point(0, 0), finalSize));

            UpdateLocation(mChildControl);

            return new Size(child.ActualWidth, child.ActualHeight);
        }
        
        private void UpdateLocation(Control child)
        {
            if (Placeholder == null)
            {
                return;
            }

            var translation = (Transform)TransformToDescendant(Placeholder);

            // An identity result means the placeholder already sits at the adorner's origin, so
            // the transform is left as it is.
            if (translation == Transform.Identity)
            {
                return;
            }

            var placeholderTransform = RenderTransform;
            // With no earlier transform, the translation is applied and the method returns here;
            // the clamping below only runs when a non-identity transform was already set.
            if (placeholderTransform == null || placeholderTransform == Transform.Identity)
            {
                RenderTransform = translation;
                return;
            }
            else
            {
                // The translation does not depend on the current RenderTransform, so it replaces
                // it instead of adding to it on every arrange pass.
                RenderTransform = translation;
            }

            var transform = RenderTransform.Value;

            var margin = 5.0;

            // Example: layer width 400, child width 100, offset 350 gives 350 + 100 + 5 > 400, so
            // the offset becomes 295; an offset of 2 gives 2 - 5 < 0, so it becomes 5.
            if (transform.OffsetX - margin < 0)
            {
                transform.OffsetX = margin;
                RenderTransform = new MatrixTransform(transform);
            }
            else if (transform.OffsetX + child.ActualWidth + margin > mLayer.ActualWidth)
            {
                transform.OffsetX = mLayer.ActualWidth - child.ActualWidth - margin;
                RenderTransform = new MatrixTransform(transform);
            }

            if (transform.OffsetY - margin < 0)
            {
                transform.OffsetY = margin;
                RenderTransform = new MatrixTransform(transform);
            }
            else if (transform.OffsetY + child.ActualHeight + margin > mLayer.ActualHeight)
            {
                transform.OffsetY = mLayer.ActualHeight - child.ActualHeight - margin;
                RenderTransform = new MatrixTransform(transform);
            }
        }
    }
}
