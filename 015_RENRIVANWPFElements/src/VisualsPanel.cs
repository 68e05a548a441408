using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Hosts a list of visuals, drawing visuals as well as elements, stacked in list order: the
    /// last child is drawn on top. Elements are arranged over the whole panel.
    /// </summary>
    public class VisualsPanel : FrameworkElement
    {
        private ObservableCollection<Visual> mChildren = new ObservableCollection<Visual>();
        private Visual[] mChildrenCopy = new Visual[0];

        public ObservableCollection<Visual> Children => mChildren;

        public VisualsPanel()
        {
            mChildren.CollectionChanged += HandleChildrenCollectionChanged;
        }

        public void AddVisual(Visual visual)
        {
            mChildren.Add(visual);
        }

        public void DeleteVisual(Visual visual)
        {
            mChildren.Remove(visual);
        }

        /// <summary>
        /// Moves the visual to the end of the list, so it is drawn above all others.
        /// </summary>
        public void MoveVisualToFront(Visual visual)
        {
            var index = mChildren.IndexOf(visual);
            if (index >= 0 && index < mChildren.Count - 1)
            {
                mChildren.Move(index, mChildren.Count - 1);
            }
        }

        /// <summary>
        /// The topmost child hit at the point, in this panel's coordinates, or null when no child
        /// is hit.
        /// </summary>
        public Visual GetVisual(Point point)
        {
            var hit = VisualTreeHelper.HitTest(this, point);
            DependencyObject visual = hit?.VisualHit;
            while (visual != null && !(visual is Visual && mChildren.Contains((Visual)visual)))
            {
                visual = VisualTreeHelper.GetParent(visual);
            }
            return visual as Visual;
        }

        protected override int VisualChildrenCount => mChildrenCopy.Length;

        protected override Visual GetVisualChild(int index)
        {
            return mChildrenCopy[index];
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var element in mChildrenCopy.OfType<UIElement>())
            {
                element.Measure(availableSize);
            }
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var element in mChildrenCopy.OfType<UIElement>())
            {
                element.Arrange(new Rect(finalSize));
            }
            return finalSize;
        }

        /// <summary>
        /// Appended visuals are attached and removed ones detached. Any other change, a move
        /// included, detaches all visuals and attaches the list anew, so the drawing order always
        /// follows the list order.
        /// </summary>
        private void HandleChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == mChildrenCopy.Length)
            {
                foreach (Visual visual in e.NewItems)
                {
                    Attach(visual);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Visual visual in e.OldItems)
                {
                    Detach(visual);
                }
            }
            else
            {
                foreach (var visual in mChildrenCopy)
                {
                    Detach(visual);
                }
                foreach (var visual in mChildren)
                {
                    Attach(visual);
                }
            }
            mChildrenCopy = mChildren.ToArray();
            InvalidateMeasure();
        }

        private void Attach(Visual visual)
        {
            AddVisualChild(visual);
            if (visual is FrameworkElement)
            {
                AddLogicalChild(visual);
            }
        }

        private void Detach(Visual visual)
        {
            RemoveVisualChild(visual);
            if (visual is FrameworkElement)
            {
                RemoveLogicalChild(visual);
            }
        }
    }
}
