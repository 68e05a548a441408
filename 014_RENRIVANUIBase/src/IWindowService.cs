using System;
using System.Threading.Tasks;
using System.Windows;

namespace RENRIVAN.UIBase
{
    /// <summary>
    /// Chooses the fallback owner when no visible owner window is found from ownerVM.
    /// </summary>
    public enum WindowDefaultOwner
    {
        /// <summary>
        /// Default to no parent window (dialog still appears at center of screen).
        /// </summary>
        None,
        /// <summary>
        /// Default to the currently active window when dialog is shown.
        /// </summary>
        ActiveWindow,
        /// <summary>
        /// Default to the currently active window when dialog is shown, unless that is null in which case the application main window is used.
        /// </summary>
        ActiveOrMainWindow,
        /// <summary>
        /// Default to the application main window.
        /// </summary>
        MainWindow,
    }

    /// <summary>
    /// Modality a window applies to other windows when shown through ShowWindow.
    /// </summary>
    public enum WindowModalMode
    {
        /// <summary>
        /// Window is not modal.
        /// </summary>
        None,
        /// <summary>
        /// Window is modal to its owner. If the owner is not modal then this window is also not modal.
        /// </summary>
        Owner,
        /// <summary>
        /// All windows with the same owner will open as if stacked; one must be closed before the previous window is accessible.
        /// </summary>
        Stack,
        /// <summary>
        /// All windows are locked until this window is closed. The exception is windows of a higher modal level that still have Owner modality at the same level.
        /// </summary>
        All,
        /// <summary>
        /// Modal to every window of the main (UI) thread, that is the same as All.
        /// </summary>
        ModalWindowOnMainThread = All,
    }

    /// <summary>
    /// Shows windows for view models, based on registered view model types.
    /// </summary>
    public interface IWindowService
    {
        void RegisterWindow(Type vmType, Type windowType, WindowSettings defaultSettings = null);

        Task Show(object vm, object ownerVM = null, WindowSettings settings = null, Action onLoaded = null);
        bool? ShowDialog(object vm, object ownerVM = null, WindowSettings settings = null, Action onLoaded = null);

        void Close(object vm);
        void Close(Type vmType);
        void Close(Predicate<object> vm);

        bool HasWindow(object vm, bool activate);
        bool HasWindow(Type vmType, bool activate);
        bool HasWindow(Predicate<object> vm, bool activate);

        void HideAndCloseChildren(object vm);
    }
}
