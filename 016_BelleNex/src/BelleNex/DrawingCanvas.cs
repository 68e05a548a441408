using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace BelleNex
{
    /// <summary>
    /// A Canvas that also hosts visuals drawn in code. They lie above the child elements, in the
    /// order they were added, and are found again by a point.
    /// </summary>
    public class DrawingCanvas : Canvas
    {
        private readonly List<Visual> mVisuals = new List<Visual>();

        protected override int VisualChildrenCount
        {
            get { return base.VisualChildrenCount + mVisuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            int childCount = base.VisualChildrenCount;
            return index < childCount ? base.GetVisualChild(index) : mVisuals[index - childCount];
        }

        public void AddVisual(Visual visual)
        {
            mVisuals.Add(visual);
            AddVisualChild(visual);
        }

        public void DeleteVisual(Visual visual)
        {
            if (mVisuals.Remove(visual))
                RemoveVisualChild(visual);
        }

        /// <summary>
        /// Draws the visual above all the others.
        /// </summary>
        public void MoveVisualToFront(Visual visual)
        {
            DeleteVisual(visual);
            AddVisual(visual);
        }

        /// <summary>
        /// The topmost drawing visual at the point, or null when there is none.
        /// </summary>
        public DrawingVisual GetVisual(Point point)
        {
            HitTestResult hit = VisualTreeHelper.HitTest(this, point);
            return hit?.VisualHit as DrawingVisual;
        }
    }
}
