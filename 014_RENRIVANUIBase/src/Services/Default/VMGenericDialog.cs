/*
 * Holds the state for a dialog with up to three buttons (accept, reject, cancel), each backed by a
 * command that stores the outcome in Accepted and then raises RequestCloseView so the view can
 * close. Whether each command can run depends on its Has flag, and accept also depends on the
 * overridable CanAccept. The Is...Default flags compare DefaultCommand by reference against the
 * three commands. The auto-properties here raise no PropertyChanged themselves, so derived classes
 * use SetProperty or the notify helpers.
 */
using RENRIVAN.WPFElements;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.UIBase.Services.Default
{
    public class VMGenericDialog : INotifyPropertyChanged, IRequestCloseView
    {
        protected ICommand mAcceptCommand;
        protected ICommand mRejectCommand;
        protected ICommand mCancelCommand;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action RequestCloseView;

        public string Title { get; set; } = null;
        public string Message { get; set; } = null;
        public ImageSource IconSource { get; set; } = null;
        public FrameworkElement Icon { get; set; } = null;
        public bool HasIcon => Icon != null || IconSource != null;
        /// <summary>
        /// The outcome has three states: true after accept, false after reject, and null after
        /// cancel or while no command has run.
        /// </summary>
        public bool? Accepted { get; set; } = null;

        public bool HasAccept { get; set; } = false;
        public string AcceptText { get; set; } = null;
        /// <summary>
        /// This is a reference comparison, so if DefaultCommand is null, all three Is...Default
        /// flags are false, because the constructor always creates the three commands.
        /// </summary>
        public bool IsAcceptDefault => DefaultCommand == AcceptCommand;

        public bool HasReject { get; set; } = false;
        public string RejectText { get; set; } = null;
        public bool IsRejectDefault => DefaultCommand == RejectCommand;

        public bool HasCancel { get; set; } = false;
        public string CancelText { get; set; } = null;
        public bool IsCancelDefault => DefaultCommand == CancelCommand;

        public ICommand DefaultCommand { get; set; } = null;

        public ICommand AcceptCommand => mAcceptCommand;
        public ICommand RejectCommand => mRejectCommand;
        public ICommand CancelCommand => mCancelCommand;

        public VMGenericDialog()
        {
            mAcceptCommand = new RelayCommand((_) =>
            {
                // Accepted is set before RequestCloseView fires, so any handler that reacts to the
                // close request already sees the result.
                Accepted = true;
                RequestCloseView?.Invoke();
            }, (_) =>
            {
                // Because of the && short-circuit, CanAccept is only consulted when HasAccept is
                // true.
                return HasAccept && CanAccept();
            });
            mRejectCommand = new RelayCommand((_) =>
            {
                Accepted = false;
                RequestCloseView?.Invoke();
            }, (_) =>
            {
                return HasReject;
            });
            mCancelCommand = new RelayCommand((_) =>
            {
                Accepted = null;
                RequestCloseView?.Invoke();
            }, (_) =>
            {
                return HasCancel;
            });
        }

        protected virtual bool CanAccept()
        {
            return true;
        }

        protected void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void NotifyAllPropertiesChanged()
        {
            // A null property name tells WPF bindings that every property on this object changed.
            NotifyPropertyChanged(null);
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string name = null)
        {
            // Equal values leave storage untouched, raise nothing and return false; for example,
            // setting 5 over a stored 5 returns false with no notification.
            if (Object.Equals(storage, value)) { return false; }
            storage = value;
            NotifyPropertyChanged(name);
            return true;
        }
    }
}
