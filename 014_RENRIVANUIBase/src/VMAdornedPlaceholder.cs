/*
 * Marks a spot inside adorner content. It walks up the visual tree to the Adorner that contains
 * it, takes the size of the element that adorner decorates, and, when the adorner is a
 * VMControlAdorner, registers itself there during measure so the adorner can line its content up
 * with it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RENRIVAN.UIBase
{
    public class VMAdornedPlaceholder : FrameworkElement
    {
        public Adorner Adorner
        {
            get
            {
                Visual visualElement = this;
                // Walks parent by parent and stops at the first Adorner, starting with this
                // element itself; reaching the root returns null.
                while (visualElement != null)
                {
                    var adorner = visualElement as Adorner;
                    if (adorner != null)
                    {
                        return adorner;
                    }
                    visualElement = (Visual)VisualTreeHelper.GetParent(visualElement);
                }
                return null;
            }
        }

        public FrameworkElement AdornedElement
        {
            get
            {
                return Adorner?.AdornedElement as FrameworkElement;
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var controlAdorner = Adorner as VMControlAdorner;
            if (controlAdorner != null)
            {
                // Registering here means the adorner's next arrange pass can compute its offset to
                // this element.
                controlAdorner.Placeholder = this;
            }
            var adornedElement = AdornedElement;
            return new Size(adornedElement.ActualWidth, adornedElement.ActualHeight);
        }
    }
}
