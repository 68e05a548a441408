/*
 * Static helpers that look up windows in Application.Current.Windows and act on their native
 * handles through NativeMethods, for foreground checks, activation and enabling or disabling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace RENRIVAN.UIBase
{
    public static class WindowUtils
    {
        public static T GetApplicationWindow<T>() where T : Window
        {
            // Returns the first match in the order of the application's window collection, or null
            // when none matches.
            foreach (var window in Application.Current.Windows)
            {
                if (window is T)
                {
                    return window as T;
                }
            }
            return null;
        }

        public static IEnumerable<T> GetApplicationWindows<T>() where T : Window
        {
            // Lazy: the collection is scanned only while the caller iterates.
            foreach (var window in Application.Current.Windows)
            {
                if (window is T)
                {
                    yield return window as T;
                }
            }
        }

        public static Window GetActiveApplicationWindow()
        {
            var activatedHandle = NativeMethods.GetForegroundWindow();
            // Matches the foreground handle against visible application windows; a foreground
            // window from another process gives null.
            if (activatedHandle != IntPtr.Zero)
            {
                return Application.Current.Windows.OfType<Window>().
                    FirstOrDefault(w => w.IsVisible && new WindowInteropHelper(w).Handle == activatedHandle);
            }
            return null;
        }

        public static bool IsAnApplicationWindowActive()
        {
            return GetActiveApplicationWindow() != null;
        }

        public static bool IsWindowActive(Window window)
        {
            return NativeMethods.GetForegroundWindow() == new WindowInteropHelper(window).Handle;
        }

        public static void SetActiveWindow(Window window)
        {
            NativeMethods.SetForegroundWindow(new WindowInteropHelper(window).Handle);
        }

        public static void EnableWindow(Window window)
        {
            NativeMethods.EnableWindow(new WindowInteropHelper(window).Handle, true);
        }

        public static void DisableWindow(Window window)
        {
            // Passes the window's native handle with false; EnableWindow above passes true.
            NativeMethods.EnableWindow(new WindowInteropHelper(window).Handle, false);
        }
    }
}
