/*
 * Win32 imports from user32 that read and set the foreground window and enable or disable a
 * window's mouse and keyboard input.
 */
using System;
using System.Runtime.InteropServices;

namespace RENRIVAN.UIBase
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool EnableWindow(IntPtr hWnd, bool bEnable);
    }
}
