/*
 * Tracks the application's windows and their owner tree so that modal windows can disable other
 * windows and re-enable them when they close. ShowWindow and ShowWindowAsDialog build a record for
 * the window, disable the windows picked by the modal mode and remember them in the record. The
 * closing handler re-enables those windows through per-window counters and moves activation back
 * into the owner's tree; the closed handler then drops the record and detaches its children. A
 * window's owner must already be tracked before it is shown.
 */
using RENRIVAN.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace RENRIVAN.UIBase
{
    public class WindowManager : IWindowManager
    {
        private class WindowData
        {
            public Window Window;

            /// <summary>
            /// Number of tracked windows currently keeping this window disabled; it is only
            /// natively enabled again when the count drops to zero.
            /// </summary>
            public int DisabledCtr;
            public bool IsClosing;

            public WindowData Owner;
            public List<WindowData> Children;
            /// <summary>
            /// Windows this window disabled when it was shown, each counted once, so they can be
            /// released when it closes.
            /// </summary>
            public List<WindowData> Disabled;
        }

        public event Action<Window> OnWindowDisable;
        public event Action<Window> OnWindowEnable;
        public event Action<Window> OnWindowShown;
        public event Action<Window> OnWindowClosed;

        private List<WindowData> mWindowsData = new List<WindowData>();

        public IEnumerable<Window> Windows => mWindowsData.Select(w => w.Window);

        #region Interface implementation

        public void ShowWindow(Window window, WindowModalMode modalMode)
        {
            var wd = SetupWindowData(window);

            // The new window is not yet in mWindowsData, so it is never disabled by itself.
            if (modalMode == WindowModalMode.All)
            {
                foreach (var w in mWindowsData)
                {
                    Disable(w);
                    wd.Disabled.Add(w);
                }
            }
            else if (modalMode == WindowModalMode.Stack)
            {
                if (wd.Owner != null)
                {
                    var o = wd.Owner;
                    // Climbs to the root owner so the whole tree containing the new window's owner
                    // is disabled, not just the owner.
                    while (o.Owner != null)
                    {
                        o = o.Owner;
                    }
                    DisableTree(o, wd.Disabled);
                }
            }
            else if (modalMode == WindowModalMode.Owner)
            {
                if (wd.Owner != null)
                {
                    DisableTree(wd.Owner, wd.Disabled);
                }
            }

            mWindowsData.Add(wd);
            if (wd.Owner != null)
            {
                wd.Owner.Children.Add(wd);
            }

            try
            {
                window.Show();

                OnWindowShown?.Invoke(window);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // When showing fails, both handlers run by hand to undo the disabling and remove
                // the record, since the window will raise no close events.
                HandleWindowClosing(window, new CancelEventArgs());
                HandleWindowClosed(window, EventArgs.Empty);
            }
        }

        public bool? ShowWindowAsDialog(Window window)
        {
            var wd = SetupWindowData(window);

            // A dialog always disables every tracked window, the same as the All mode.
            foreach (var w in mWindowsData)
            {
                Disable(w);
                wd.Disabled.Add(w);
            }

            mWindowsData.Add(wd);
            if (wd.Owner != null)
            {
                wd.Owner.Children.Add(wd);
            }

            try
            {
                return window.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                HandleWindowClosing(window, new CancelEventArgs());
                HandleWindowClosed(window, EventArgs.Empty);
                return null;
            }
        }

        public void ActivateWindow(Window window)
        {
            var wd = mWindowsData.FirstOrDefault(d => d.Window == window);
            if (wd == null) { return; }

            if (wd.Window.WindowState == WindowState.Minimized)
            {
                wd.Window.WindowState = WindowState.Normal;
            }

            // Activation moves to the most recently added enabled window at the deepest level of
            // the tree, which may be a child rather than this window.
            SetActiveLastEnabledChild(wd);
        }

        public void CloseWindow(Window window)
        {
            var wd = mWindowsData.FirstOrDefault(d => d.Window == window);

            // IsClosing keeps a second request from calling Close again while a close is already
            // running.
            if (wd != null && !wd.IsClosing)
            {
                wd.IsClosing = true;
                window.Close();
            }
        }
        
        public Window GetActiveWindow()
        {
            var activeAppWindow = WindowUtils.GetActiveApplicationWindow();
            // Returns null when the foreground window is not one of the windows tracked here.
            if (mWindowsData.Any(d => d.Window == activeAppWindow))
            {
                return activeAppWindow;
            }
            return null;
        }

        #endregion

        #region Private methods

        private WindowData SetupWindowData(Window window)
        {
            if (window == null) { throw new ArgumentNullException(); }

            WindowData owner = null;
            if (window.Owner != null)
            {
                owner = mWindowsData.FirstOrDefault(d => d.Window == window.Owner);
                // Throws when the owner was not shown through this manager, because the disabling
                // and activation logic needs its record.
                if (owner == null) { throw new InvalidOperationException("Can not find owner among handled windows."); }
            }

            var wd = new WindowData();
            wd.Window = window;
            wd.Owner = owner;
            wd.Children = new List<WindowData>();
            wd.Disabled = new List<WindowData>();

            window.Closing += HandleWindowClosing;
            window.Closed += HandleWindowClosed;

            return wd;
        }

        private void HandleWindowClosing(object sender, CancelEventArgs e)
        {
            var wd = mWindowsData.FirstOrDefault(d => d.Window == sender);
            if (wd != null)
            {
                // If the close was cancelled, the window stays tracked and the flag is reset so
                // CloseWindow can try again.
                if (e.Cancel)
                {
                    wd.IsClosing = false;
                    return;
                }

                wd.IsClosing = true;
                // Unsubscribing from Closing makes this cleanup run at most once per window.
                wd.Window.Closing -= HandleWindowClosing;

                // fix possible problem with deactivated owner window
                var activeAppWindow = WindowUtils.GetActiveApplicationWindow();
                // Checks the active window before anything is enabled, so focus is moved back only
                // when it was inside this window or one of its direct children.
                var windowTreeContainsActive = WindowTree(wd).Any(d => d.Window == activeAppWindow);
                foreach (var ww in wd.Disabled)
                {
                    if (ww.DisabledCtr > 0)
                    {
                        // Example: window A; dialog B disables A (count 1); dialog C disables A
                        // (count 2) and B (count 1). Closing C leaves A at 1 and still disabled,
                        // while B drops to 0 and is enabled.
                        ww.DisabledCtr--;
                        if (ww.DisabledCtr == 0)
                        {
                            OnWindowEnable?.Invoke(ww.Window);
                            WindowUtils.EnableWindow(ww.Window);
                        }
                    }
                }
                wd.Disabled.Clear();

                if (wd.Owner != null)
                {
                    wd.Owner.Children.Remove(wd);
                    if (windowTreeContainsActive)
                    {
                        SetActiveLastEnabledChild(wd.Owner);
                    }
                }
            }
        }

        private void HandleWindowClosed(object sender, EventArgs e)
        {
            var wd = mWindowsData.FirstOrDefault(d => d.Window == sender);
            if (wd != null)
            {
                mWindowsData.Remove(wd);

                foreach (var wc in wd.Children)
                {
                    // Children stay tracked, but lose their owner record.
                    wc.Owner = null;
                }

                foreach (var wt in mWindowsData)
                {
                    // Removing the closed window from every other Disabled list keeps later closes
                    // from decrementing its counter.
                    wt.Disabled.Remove(wd);
                }

                wd.Window.Closed -= HandleWindowClosed;

                OnWindowClosed?.Invoke(wd.Window);
            }
        }
        
        private void DisableTree(WindowData wd, List<WindowData> disabled)
        {
            Disable(wd);
            disabled.Add(wd);
            foreach (var c in wd.Children)
            {
                DisableTree(c, disabled);
            }
        }

        private void Disable(WindowData wd)
        {
            // The native disable and the event happen only on the change from zero to one; further
            // calls only raise the count.
            if (wd.DisabledCtr == 0)
            {
                OnWindowDisable?.Invoke(wd.Window);
                WindowUtils.DisableWindow(wd.Window);
            }
            wd.DisabledCtr++;
        }

        private bool SetActiveLastEnabledChild(WindowData wd)
        {
            if (wd.Children.Count == 0)
            {
                if (wd.DisabledCtr == 0)
                {
                    WindowUtils.SetActiveWindow(wd.Window);
                    return true;
                }

                return false;
            }

            // Children are visited newest first, so the last enabled leaf added wins; it returns
            // false when every leaf in the tree is disabled.
            foreach (var c in wd.Children.AsEnumerable().Reverse())
            {
                if (SetActiveLastEnabledChild(c))
                {
                    return true;
                }
            }

            return false;
        }

        private IEnumerable<WindowData> WindowTree(WindowData wd)
        {
            // Yields the window and its direct children only.
            yield return wd;

            foreach (var c in wd.Children)
            {
                yield return c;
            }
        }

        #endregion
    }
}
