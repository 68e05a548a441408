/*
 * Draws a white crosshair through a given point and then fades it out. The element paints one
 * horizontal and one vertical line through that point. Start waits 1.6 seconds, then animates
 * Opacity from 1 to 0 over half a second, and raises Completed when the fade ends.
 */
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    internal class FadingCrossAnimation : FrameworkElement
    {
        private Point mThroughPoint;
        public event System.Action Completed;
        public FadingCrossAnimation(Point throughPoint)
        {
            mThroughPoint = throughPoint;
        }

        public void Start()
        {
            System.Windows.Media.Animation.DoubleAnimation animation =
                new System.Windows.Media.Animation.DoubleAnimation(1, 0, System.TimeSpan.FromMilliseconds(500));
            animation.BeginTime = System.TimeSpan.FromMilliseconds(1600);
            animation.Completed += (s, e) =>
            {
                if (Completed != null)
                    Completed();
            };
            BeginAnimation(OpacityProperty, animation);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var pen = new Pen(Brushes.White, 1);
            // The ±10000 endpoints make both lines run across the whole element, whatever its
            // size.
            dc.DrawLine(pen, new Point(mThroughPoint.X, -10000), new Point(mThroughPoint.X, 10000));
            dc.DrawLine(pen, new Point(-10000, mThroughPoint.Y), new Point(10000, mThroughPoint.Y));
        }
    }
}
