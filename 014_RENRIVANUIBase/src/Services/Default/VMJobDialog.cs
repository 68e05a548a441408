/*
 * Holds the observable state of a job progress dialog for WPF binding: title, current operation
 * text, a progress value and flags that control whether progress and cancel UI show or are
 * enabled. Every property setter goes through SetProperty, which stores the value and raises
 * PropertyChanged only when the value actually differs. CancelJobCommand runs the callback given
 * to the constructor, and CloseViewCommand raises RequestCloseView so the owning view can close
 * itself.
 */
using RENRIVAN.WPFElements;

using System;
using System.Windows.Input;

namespace RENRIVAN.UIBase.Services.Default
{
    public class VMJobDialog
        : System.ComponentModel.INotifyPropertyChanged, IRequestCloseView
    {
        /// <summary>
        /// Callback run by CancelJobCommand; if it is null, executing the command does nothing.
        /// </summary>
        private Action mOnCancelJob;

        public VMJobDialog(Action onCancelJob)
        {
            mOnCancelJob = onCancelJob;
        }

        private string mTitle;
        public string Title
        {
            get => mTitle;
            set => SetProperty(ref mTitle, value);
        }

        private string mOperation;
        public string Operation
        {
            get => mOperation;
            set => SetProperty(ref mOperation, value);
        }

        private int mProgress;
        public int Progress
        {
            get => mProgress;
            set => SetProperty(ref mProgress, value);
        }

        private bool mShowProgress;
        public bool ShowProgress
        {
            get => mShowProgress;
            set => SetProperty(ref mShowProgress, value);
        }

        private bool mShowCancelJob;
        public bool ShowCancelJob
        {
            get => mShowCancelJob;
            set => SetProperty(ref mShowCancelJob, value);
        }

        /// <summary>
        /// Starts true, unlike the other flags, so cancelling is allowed until a caller sets this
        /// false or sets IsCancelling true.
        /// </summary>
        private bool mCanCancelJob = true;
        public bool CanCancelJob
        {
            get => mCanCancelJob;
            set => SetProperty(ref mCanCancelJob, value);
        }

        private bool mCanCloseView;
        public bool CanCloseView
        {
            get => mCanCloseView;
            set => SetProperty(ref mCanCloseView, value);
        }

        private bool mIsCancelling;
        public bool IsCancelling
        {
            get => mIsCancelling;
            set => SetProperty(ref mIsCancelling, value);
        }

        private bool mIsForcedCancelling;
        public bool IsForcedCancelling
        {
            get => mIsForcedCancelling;
            set => SetProperty(ref mIsForcedCancelling, value);
        }

        /// <summary>
        /// Each read builds a new RelayCommand; its can-execute check requires both that no cancel
        /// is in progress and that CanCancelJob is true.
        /// </summary>
        public ICommand CancelJobCommand =>
            new RelayCommand((_) =>
            {
                mOnCancelJob?.Invoke();

            }, (_) => (!mIsCancelling && CanCancelJob));

        public ICommand CloseViewCommand =>
            new RelayCommand((_) =>
            {
                RequestCloseView?.Invoke();
            });

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event Action RequestCloseView;

        void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// A null property name tells WPF bindings that every property on this object changed.
        /// </summary>
        void NotifyAllPropertiesChanged()
            => NotifyPropertyChanged(null);

        bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Compared with object.Equals, so setting Progress to 40 when it is already 40 returns
            // false and raises no event.
            if (object.Equals(storage, value)) return false;

            storage = value;
            NotifyPropertyChanged(name);

            return true;
        }
    }
}
