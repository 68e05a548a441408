using System.Windows;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Window placement helpers for the elements here. The application's window tracking is in
    /// RENRIVAN.UIBase.WindowUtils.
    /// </summary>
    public static class WindowUtils
    {
        /// <summary>
        /// Puts the window's top-left corner at the position, in device independent screen units.
        /// </summary>
        public static void PositionWindow(Window window, Point position)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = position.X;
            window.Top = position.Y;
        }
    }
}
