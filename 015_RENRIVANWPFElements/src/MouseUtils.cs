using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Pointer position from the system cursor. Unlike Mouse.GetPosition this stays current during
    /// drag and drop, when WPF stops tracking the mouse.
    /// </summary>
    public static class MouseUtils
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT point, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr dc, int index);

        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int MDT_EFFECTIVE_DPI = 0;
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        /// <summary>
        /// The pointer position on the screen, in pixels.
        /// </summary>
        public static Point GetMousePosition()
        {
            GetCursorPos(out var point);
            return new Point(point.X, point.Y);
        }

        /// <summary>
        /// The pointer position relative to the visual, in its own units.
        /// </summary>
        public static Point GetMousePosition(Visual relativeTo)
        {
            return relativeTo.PointFromScreen(GetMousePosition());
        }

        /// <summary>
        /// True while the pointer is within the element's bounds.
        /// </summary>
        public static bool IsMouseOver(UIElement element)
        {
            return new Rect(element.RenderSize).Contains(GetMousePosition(element));
        }

        /// <summary>
        /// The horizontal and vertical DPI of the monitor under the pointer; 96 by 96 where Windows
        /// does not report a per-monitor DPI.
        /// </summary>
        public static Point GetDpiAtMouse()
        {
            GetCursorPos(out var point);
            try
            {
                var monitor = MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);
                if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY) == 0)
                {
                    return new Point(dpiX, dpiY);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            return new Point(96, 96);
        }

        /// <summary>
        /// The pointer position on the screen in device independent units, as window Left and Top
        /// use them: the pixels divided by the visual's DPI scale, or by the system DPI scale when
        /// no visual is given. At 144 DPI a pointer at x = 1500 gives 1000.
        /// </summary>
        public static Point GetMousePositionDPIScaled(Visual visual = null)
        {
            var position = GetMousePosition();
            double scaleX, scaleY;
            if (visual != null)
            {
                var dpi = VisualTreeHelper.GetDpi(visual);
                scaleX = dpi.DpiScaleX;
                scaleY = dpi.DpiScaleY;
            }
            else
            {
                var dc = GetDC(IntPtr.Zero);
                scaleX = GetDeviceCaps(dc, LOGPIXELSX) / 96.0;
                scaleY = GetDeviceCaps(dc, LOGPIXELSY) / 96.0;
                ReleaseDC(IntPtr.Zero, dc);
            }
            return new Point(position.X / scaleX, position.Y / scaleY);
        }
    }
}
