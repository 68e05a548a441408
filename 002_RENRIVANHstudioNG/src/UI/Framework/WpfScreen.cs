using System.Windows;
using System.Windows.Forms;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// The screen that holds a point, with its working area in screen pixels.
    /// </summary>
    public class WpfScreen
    {
        private readonly Screen mScreen;

        private WpfScreen(Screen screen)
        {
            mScreen = screen;
        }

        public static WpfScreen GetScreenFrom(Point point)
        {
            return new WpfScreen(Screen.FromPoint(new System.Drawing.Point((int)point.X, (int)point.Y)));
        }

        public Rect WorkingArea => new Rect(mScreen.WorkingArea.X, mScreen.WorkingArea.Y, mScreen.WorkingArea.Width, mScreen.WorkingArea.Height);
    }
}
