/*
 * Window handling that WindowService delegates to: showing with a modal mode or as a dialog,
 * activating, closing, finding the active window, plus enable and disable events.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace RENRIVAN.UIBase
{
    public interface IWindowManager
    {
        IEnumerable<Window> Windows { get; }
        event Action<Window> OnWindowDisable;
        event Action<Window> OnWindowEnable;

        void ShowWindow(Window window, WindowModalMode modalMode);
        bool? ShowWindowAsDialog(Window window);
        void ActivateWindow(Window window);
        void CloseWindow(Window window);
        Window GetActiveWindow();
    }
}
