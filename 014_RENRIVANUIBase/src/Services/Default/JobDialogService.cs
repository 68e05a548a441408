/*
 * Shows a progress window for a running job and keeps it in step with the job's state.
 * JobDialogControl first waits until the job exposes a Task, then awaits that task with failures
 * swallowed; the result is mJobTask, which completes when the job ends. Show starts
 * ShowDialogAsync, which builds the dialog view model and mirrors job PropertyChanged events into
 * it. After an optional delay it opens the window unless the job has already finished, and when
 * the job ends it closes or keeps the window depending on AutoClose. WhenShown and WhenClosed
 * expose these stages as tasks, and JobDialogService only checks the type and creates the control.
 */
namespace RENRIVAN.UIBase.Services.Default
{
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    internal class JobDialogControl : IJobDialogControl
    {
        IJob mJob;
        Task mJobTask;
        /// <summary>
        /// Completed once the job's Task property is non-null; AwaitJobAsync waits on it first
        /// because the job may start without a task.
        /// </summary>
        TaskCompletionSource<bool> mGotJobTaskTCS;
        VMJobDialog mDialog;
        Task mDialogShowTask;
        TaskCompletionSource<bool> mDialogShownTCS;
        object mOwnerVM;
        IWindowService mWindowService;

        /// <summary>
        /// When true, the window closes as soon as the job ends; when false, it stays open with job
        /// cancelling disabled until the user or Close dismisses it.
        /// </summary>
        public bool AutoClose { get; set; }

        bool mCanDismiss;
        public bool CanDismiss
        {
            get => mCanDismiss;
            set
            {
                mCanDismiss = value;
                // Pushes the value into a dialog that is currently shown; a dialog built later
                // reads CanDismiss when it is created.
                if (mDialog != null)
                    mDialog.CanCloseView = mCanDismiss;
            }
        }

        string mEmptyTitle;
        public string EmptyTitle
        {
            get => mEmptyTitle;
            set
            {
                mEmptyTitle = value;
                // Replaces the live dialog's title only while the job's own title is empty.
                if (mDialog != null && string.IsNullOrEmpty(mJob.Title))
                    mDialog.Title = mEmptyTitle;
            }
        }

        string mEmptyOperation;
        public string EmptyOperation
        {
            get => mEmptyOperation;
            set
            {
                mEmptyOperation = value;
                if (mDialog != null && string.IsNullOrEmpty(mJob.Operation))
                    mDialog.Operation = mEmptyOperation;
            }
        }


        public JobDialogControl(IJob job, object ownerVM, IWindowService windowService)
        {
            mJob = job;
            mOwnerVM = ownerVM;
            mWindowService = windowService;

            AutoClose = true;

            mGotJobTaskTCS = new TaskCompletionSource<bool>();
            mJob.PropertyChanged += HandleJobTaskChanged;
            // A task set before construction raises no PropertyChanged, so the handler is called
            // directly.
            if (mJob.Task != null)
                HandleJobTaskChanged(mJob, new PropertyChangedEventArgs(nameof(mJob.Task)));

            mJobTask = AwaitJobAsync();
        }

        public IJobDialogControl Show(TimeSpan delay)
        {
            // A second call while a show is pending or running returns the same control without
            // starting another window.
            if (mDialogShowTask == null)
                mDialogShowTask = ShowDialogAsync(delay);
            return this;
        }

        public void Close()
        {
            if (mDialog != null)
                mWindowService.Close(mDialog);
        }

        public Task WhenShown()
        {
            // ShowDialogAsync creates the completion source before its first await. Right after
            // Show, this therefore returns a task that completes once the window has been shown
            // and rendered, or when the show ends without a window; with no show running, the task
            // is already complete.
            return mDialogShownTCS?.Task ?? Task.CompletedTask;
        }

        public Task WhenClosed()
        {
            // Completes when ShowDialogAsync finishes, either after the window has closed or when
            // the job ended before the window appeared.
            return mDialogShowTask ?? Task.CompletedTask;
        }

        public Task RefreshAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // Invoke blocks until the dispatcher runs the action at Background priority, after
            // queued work of higher priority such as rendering, so the returned task is already
            // complete.
            Application.Current.Dispatcher.Invoke(() => { tcs.TrySetResult(true); }, DispatcherPriority.Background);
            return tcs.Task;
        }

        async Task AwaitJobAsync()
        {
            // Exceptions and cancellation from the job are swallowed, so mJobTask only signals
            // completion.
            try {
                await mGotJobTaskTCS.Task;
                await mJob.Task;
            } catch {
            }
        }

        async Task ShowDialogAsync(TimeSpan delay)
        {
            mDialog = new VMJobDialog(mJob.Cancel) {
                Title = !string.IsNullOrEmpty(mJob.Title) ? mJob.Title : EmptyTitle,
                Operation = !string.IsNullOrEmpty(mJob.Operation) ? mJob.Operation : EmptyOperation,
                ShowProgress = mJob.Progress > 0,
                Progress = mJob.Progress,
                ShowCancelJob = mJob.Cancellable,
                CanCloseView = CanDismiss,
                IsCancelling = mJob.IsCancelling,
                IsForcedCancelling = mJob.IsForcedCancelling
            };
            mDialogShownTCS = new TaskCompletionSource<bool>();

            mJob.PropertyChanged += HandleJobPropertyChanged;
            try {
                // The delay keeps short jobs from flashing a window: if the job finishes within
                // it, no window is shown.
                if (delay > TimeSpan.Zero)
                    await Task.WhenAny(Task.Delay(delay), mJobTask);
                if (!mJobTask.IsCompleted) {
                    // The shown callback posts at Background priority, so WhenShown completes only
                    // after pending layout and rendering.
                    var dialogTask = mWindowService.Show(mDialog, mOwnerVM, null, () => Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, 
                        (Action)(() => { mDialogShownTCS?.TrySetResult(true); })
                    ));
                    // Wakes on job completion or on the window being closed, e.g. by Close or by
                    // the user.
                    await Task.WhenAny(mJobTask, dialogTask);
                    if (!AutoClose) {
                        mDialog.CanCancelJob = false;
                        await dialogTask;
                    }
                }
            } catch {
            } finally {
                // The finally block runs whether or not a window was shown. It completes the shown
                // task so WhenShown waiters never hang, unsubscribes from the job and clears the
                // dialog fields.
                if (AutoClose)
                    mWindowService.Close(mDialog);
                mJob.PropertyChanged -= HandleJobPropertyChanged;
                mDialogShownTCS.TrySetResult(true);
                mDialogShownTCS = null;
                mDialog = null;
                mDialogShowTask = null;
            }
        }

        void HandleJobPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(mJob.Title))
                mDialog.Title = !string.IsNullOrEmpty(mJob.Title) ? mJob.Title : EmptyTitle;
            else if (e.PropertyName == nameof(mJob.Operation))
                mDialog.Operation = !string.IsNullOrEmpty(mJob.Operation) ? mJob.Operation : EmptyOperation;
            else if (e.PropertyName == nameof(mJob.Progress)) {
                mDialog.Progress = mJob.Progress;
                // Progress from 1 to 99 shows the bar, while 0 or 100 and above hide it; the
                // initial state only checks for greater than zero.
                mDialog.ShowProgress = mJob.Progress > 0 && mJob.Progress < 100;
            } else if (e.PropertyName == nameof(mJob.IsForcedCancelling)) 
                mDialog.IsForcedCancelling = mJob.IsForcedCancelling;
            else if (e.PropertyName == nameof(mJob.Cancellable)) 
                mDialog.ShowCancelJob = mJob.Cancellable;
            else if (e.PropertyName == nameof(mJob.IsCancelling)) 
                mDialog.IsCancelling = mJob.IsCancelling;
            else if (e.PropertyName == nameof(mJob.Task) && mJob.Task != null && mGotJobTaskTCS != null)
                mGotJobTaskTCS.TrySetResult(true);
        }

        void HandleJobTaskChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(mJob.Task) && mJob.Task != null) {
                // Unsubscribes after the first non-null Task, so the source is completed once per
                // control.
                mJob.PropertyChanged -= HandleJobTaskChanged;
                mGotJobTaskTCS.TrySetResult(true);
            }
        }
    }

    public class JobDialogService : IJobDialogService
    {
        IWindowService mWindowService;

        public JobDialogService(IWindowService windowService)
        {
            mWindowService = windowService;
        }

        public IJobDialogControl DialogFor(object job, object ownerVM = null)
        {
            // Null also fails the type test and throws.
            if (!(job is IJob))
                throw new ArgumentException("Not a job");
            return new JobDialogControl(job as IJob, ownerVM, mWindowService);
        }
    }
}
