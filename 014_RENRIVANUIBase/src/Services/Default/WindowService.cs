/*
 * Shows a window for each view model: a Window subclass is registered per view model type, and
 * Show or ShowDialog creates it, sets the view model as DataContext, picks an owner and hooks the
 * view model's lifecycle interfaces to window events. Showing before registering the exact runtime
 * type throws ArgumentException. Shown windows sit in one list that owner lookup, Close, HasWindow
 * and the Closing handler search by DataContext, while showing, closing and activating go through
 * the injected window manager.
 */
using RENRIVAN.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RENRIVAN.UIBase.Services.Default
{
    public class WindowService : IWindowService
    {
        private IWindowManager mWindowManager;

        public WindowService(IWindowManager windowManager)
        {
            mWindowManager = windowManager;
        }

        /// <summary>
        /// Keyed by exact type: lookup uses vm.GetType(), so registering BaseVM does not cover an
        /// instance of a class derived from it.
        /// </summary>
        private Dictionary<Type, WindowEntry> mVMtoWindowLookup = new Dictionary<Type, WindowEntry>();

        /// <summary>
        /// Leaves DefaultSettings null, so a Show without settings falls back to new
        /// WindowSettings(). IsSubclassOf is false for Window itself, so the plain Window type is
        /// rejected, and a view model type registered twice throws rather than replacing the first
        /// entry.
        /// </summary>
        public void RegisterWindow(Type vmType, Type windowType)
        {
            if (mVMtoWindowLookup.ContainsKey(vmType))
                throw new ArgumentException("Window already registered for VM type");

            if (!windowType.IsSubclassOf(typeof(Window)))
                throw new ArgumentException("windowType is not a Window");

            mVMtoWindowLookup[vmType] = new WindowEntry
            {
                WindowType = windowType
            };
        }

        public void RegisterWindow(Type vmType, Type windowType, WindowSettings defaultSettings)
        {
            if (mVMtoWindowLookup.ContainsKey(vmType))
                throw new ArgumentException("Window already registered for VM type");

            if (!windowType.IsSubclassOf(typeof(Window)))
                throw new ArgumentException("windowType is not a Window");

            mVMtoWindowLookup[vmType] = new WindowEntry
            {
                WindowType = windowType,
                DefaultSettings = defaultSettings
            };
        }

        /// <summary>
        /// If the calling thread's dispatcher has begun shutting down, no window is made and a
        /// completed task is returned; on a thread without a dispatcher, FromThread gives null and
        /// showing goes on.
        /// </summary>
        public Task Show(object vm, object ownerVM, WindowSettings settings, Action onLoaded = null)
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher is object && dispatcher.HasShutdownStarted)
                return Task.CompletedTask;

            return ShowInternal(vm, ownerVM, settings, onLoaded);
        }

        /// <summary>
        /// Same guard as Show, so a null result can also mean nothing was shown.
        /// </summary>
        public bool? ShowDialog(object vm, object ownerVM, WindowSettings settings, Action onLoaded)
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher is object && dispatcher.HasShutdownStarted)
                return null;

            return ShowDialogInternal(vm, ownerVM, settings, onLoaded);
        }

        /// <summary>
        /// Reference match; all three Close overloads close only the first matching tracked window,
        /// and the Type overload needs the exact type.
        /// </summary>
        public void Close(object vm) => CloseInternal(new Predicate<object>(dc => dc == vm));

        public void Close(Type vmType) => CloseInternal(new Predicate<object>(dc => dc.GetType() == vmType));

        public void Close(Predicate<object> vm) => CloseInternal(vm);

        public bool HasWindow(object vm, bool activate) => HasWindowInternal(new Predicate<object>(dc => dc == vm), activate);

        public bool HasWindow(Type vmType, bool activate) => HasWindowInternal(new Predicate<object>(dc => dc.GetType() == vmType), activate);

        public bool HasWindow(Predicate<object> vm, bool activate) => HasWindowInternal(vm, activate);

        /// <summary>
        /// Closes the manager's windows directly owned by this one, then hides rather than closes
        /// it, so it stays tracked and HasWindow with activate can show it again. Does nothing if
        /// the window is already closing.
        /// </summary>
        public void HideAndCloseChildren(object vm)
        {
            ShownWindow sw = mShownWindows.FirstOrDefault(w => w.Window.DataContext == vm);
            if (sw is object && !sw.IsClosing)
            {
                mWindowManager.Windows.Where(w => w.Owner == sw.Window).ToList().ForEach(c => mWindowManager.CloseWindow(c));
                sw.Window.Hide();
            }
        }

        public Window GetWindow(Predicate<object> vm) => mShownWindows.Select(s => s.Window).FirstOrDefault(w => vm(w.DataContext));

        public Window GetActiveWindow() => mWindowManager.GetActiveWindow();

        private class WindowEntry
        {
            public Type WindowType;
            public WindowSettings DefaultSettings;
        }

        /// <summary>
        /// IsClosing is set once the Closing handler lets a close proceed; IsWaitingForClose is
        /// true while an async closing handler runs, and every Closing raised meanwhile is
        /// cancelled.
        /// </summary>
        private class ShownWindow
        {
            public Window Window;
            public WindowSettings Settings;
            public bool IsClosing;
            public bool IsWaitingForClose;
        }

        private List<ShownWindow> mShownWindows = new List<ShownWindow>();

        private Task ShowInternal(object vm, object ownerVM, WindowSettings settings, Action onLoaded)
        {
            WindowEntry entry = GetWindowEntry(vm);

            // Explicit settings win, then the registered defaults, then a new WindowSettings.
            settings = settings ?? entry.DefaultSettings ?? new WindowSettings();

            Window window = AddWindow(entry, settings, vm, onLoaded);
            // The owner is resolved before this window enters mShownWindows, so the owner search
            // cannot return the new window itself.
            window.Owner = GetOwner(ownerVM, settings.DefaultOwner);

            ShownWindow sw = new ShownWindow { Window = window, Settings = settings, IsClosing = false, IsWaitingForClose = false };

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // The returned task completes when Closed fires, after the entry is removed; it stays
            // pending while the window is open, even when hidden.
            window.Closed += (s, e) =>
            {
                mShownWindows.Remove(sw);
                tcs.SetResult(true);
            };

            mShownWindows.Add(sw);

            mWindowManager.ShowWindow(window, settings.ModalMode);

            return tcs.Task;
        }

        /// <summary>
        /// No Closed handler: the entry is tracked only during the ShowWindowAsDialog call and
        /// removed once it returns.
        /// </summary>
        private bool? ShowDialogInternal(object vm, object ownerVM, WindowSettings settings, Action onLoaded)
        {
            WindowEntry entry = GetWindowEntry(vm);

            settings = settings ?? entry.DefaultSettings ?? new WindowSettings();

            Window window = AddWindow(entry, settings, vm, onLoaded);
            window.Owner = GetOwner(ownerVM, settings.DefaultOwner);

            ShownWindow sw = new ShownWindow { Window = window, Settings = settings, IsClosing = false, IsWaitingForClose = false };
            mShownWindows.Add(sw);

            bool? result = mWindowManager.ShowWindowAsDialog(window);

            mShownWindows.Remove(sw);

            return result;
        }

        /// <summary>
        /// Stops at the first match, so the loop does not carry on over a list that the window's
        /// Closed handler may have just changed.
        /// </summary>
        private void CloseInternal(Predicate<object> vm)
        {
            foreach (Window window in mShownWindows.Select(s => s.Window))
            {
                if (vm(window.DataContext))
                {
                    mWindowManager.CloseWindow(window);
                    break;
                }
            }
        }

        /// <summary>
        /// A hidden window still counts; with activate it is shown again before the manager
        /// activates it.
        /// </summary>
        private bool HasWindowInternal(Predicate<object> vm, bool activate)
        {
            foreach (Window window in mShownWindows.Select(s => s.Window))
            {
                if (vm(window.DataContext))
                {
                    if (activate)
                    {
                        if (!window.IsVisible)
                            window.Show();
                        mWindowManager.ActivateWindow(window);
                    }

                    return true;
                }
            }

            return false;
        }

        private WindowEntry GetWindowEntry(object vm)
        {
            Type vmType = vm.GetType();
            if (!mVMtoWindowLookup.TryGetValue(vmType, out WindowEntry result))
                throw new ArgumentException("No window registered for VM type " + vmType?.ToString());

            return result;
        }

        /// <summary>
        /// Order: the visible tracked window whose DataContext is ownerVM, otherwise the fallback
        /// chosen by defaultOwner, then null if the pick is not visible. With None, both a hidden
        /// ownerVM window and an unknown ownerVM give null.
        /// </summary>
        private Window GetOwner(object ownerVM, WindowDefaultOwner defaultOwner)
        {
            Window owner = null;

            if (ownerVM is object)
                owner = mShownWindows.Select(s => s.Window).FirstOrDefault(w => w.DataContext == ownerVM);

            if (owner is null || !owner.IsVisible)
            {
                switch (defaultOwner)
                {
                    case WindowDefaultOwner.ActiveWindow:
                    case WindowDefaultOwner.ActiveOrMainWindow:
                        Window active = mWindowManager.GetActiveWindow();
                        // Climbs the Owner chain past tracked windows whose settings forbid being
                        // a default owner; untracked windows are taken as they are. Example: an
                        // active tool window with CanBeDefaultOwner false, owned by the main
                        // window, yields the main window.
                        while (active is object)
                        {
                            ShownWindow shown = mShownWindows.FirstOrDefault(s => s.Window == active);
                            if (shown is null || shown.Settings.CanBeDefaultOwner)
                                break;

                            active = active.Owner;
                        }

                        owner = active;

                        if (owner is null && defaultOwner == WindowDefaultOwner.ActiveOrMainWindow)
                            owner = Application.Current.MainWindow;

                        break;

                    case WindowDefaultOwner.MainWindow:
                        owner = Application.Current.MainWindow;
                        break;
                }
            }

            // WPF refuses a never-shown window as Owner; this returns null for any window not
            // visible now.
            if (owner is object && !owner.IsVisible)
                return null;

            return owner;
        }

        /// <summary>
        /// Creates the window with its parameterless constructor, applies settings and hooks up
        /// view model interfaces; it neither shows the window nor adds it to mShownWindows.
        /// </summary>
        private Window AddWindow(WindowEntry entry, WindowSettings settings, object vm, Action onLoaded)
        {
            Window window;
            try
            {
                window = (Window)Activator.CreateInstance(entry.WindowType);
            }
            catch
            {
                System.Console.WriteLine("Failed to create instance of " + entry.WindowType?.ToString());
                throw;
            }

            window.DataContext = vm;
            window.WindowStartupLocation = settings.Location;
            window.ShowInTaskbar = settings.ShowInTaskbar;
            window.Topmost = settings.Topmost;

            // With no window tracked yet, CenterOwner becomes CenterScreen; the new window is not
            // in the list at this point.
            if (!mShownWindows.Any() && window.WindowStartupLocation == WindowStartupLocation.CenterOwner)
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // OnViewLoaded runs before onLoaded, both from ContentRendered, after the content has
            // first been drawn.
            if (vm is IOnViewLoaded || onLoaded is object)
                window.ContentRendered += (s, e) =>
                                          {
                                              (vm as IOnViewLoaded)?.OnViewLoaded();
                                              onLoaded?.Invoke();
                                          };

            if (vm is IOnViewClosing || vm is IAsyncViewClosing)
                window.Closing += (s, e) =>
                                  {
                                      ShownWindow sw = mShownWindows.FirstOrDefault(i => i.Window == window);
                                      if (sw is null)
                                          return;

                                      // A close already accepted is cancelled while the async
                                      // handler runs and let through otherwise; the view model is
                                      // not asked again.
                                      if (sw.IsClosing)
                                      {
                                          if (sw.IsWaitingForClose)
                                              e.Cancel = true;
                                          return;
                                      }

                                      // OnViewClosing returning true cancels and leaves IsClosing
                                      // false, so the next close asks again; an exception from it
                                      // is swallowed and the close goes on.
                                      try
                                      {
                                          if (vm is IOnViewClosing closing && closing.OnViewClosing())
                                          {
                                              e.Cancel = true;
                                              return;
                                          }
                                      }
                                      catch
                                      {
                                      }

                                      sw.IsClosing = true;
                                      // Async path: this close is cancelled,
                                      // HandleViewClosingAsync is posted to run after the event
                                      // returns, then the wait flag is cleared and the window is
                                      // closed again, passing the IsClosing check. Exceptions in
                                      // the handler are swallowed, so the window still closes.
                                      if (vm is IAsyncViewClosing)
                                      {
                                          sw.IsWaitingForClose = true;
                                          SynchronizationContext.Current.Post(async () =>
                                                                                    {
                                                                                        try
                                                                                        {
                                                                                            await (vm as IAsyncViewClosing).HandleViewClosingAsync();
                                                                                        }
                                                                                        catch
                                                                                        {
                                                                                        }
                                                                                        // Cleared first, otherwise the repeated Closing
                                                                                        // would be cancelled too.
                                                                                        sw.IsWaitingForClose = false;
                                                                                        mWindowManager.CloseWindow(window);
                                                                                    });
                                          e.Cancel = true;
                                      }
                                  };

            if (vm is IOnViewClosed viewClosed)
                window.Closed += (s, e) => viewClosed.OnViewClosed();

            // Raising RequestCloseView closes through the manager, so the Closing handler above
            // still runs; RequestActivateView below likewise activates this window.
            if (vm is IRequestCloseView closeView)
                closeView.RequestCloseView += () => mWindowManager.CloseWindow(window);

            if (vm is IRequestActivateView activateView)
                activateView.RequestActivateView += () => mWindowManager.ActivateWindow(window);

            return window;
        }
    }
}
