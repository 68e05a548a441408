using RENRIVAN.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.UIBase
{
    /// <summary>
    /// A background operation with a title, the operation under way, a progress from 0 to 100 and
    /// cancellation. The work is given its Cancellation token and ProgressReport, and its Task is
    /// assigned to the job; a job dialog follows the property changes. Property changes are
    /// raised on the thread that created the job, so reports from a worker thread reach a dialog
    /// on the UI thread.
    /// </summary>
    public class Job : NotifyPropertyBase, IJob
    {
        private Task mTask;
        private string mTitle;
        private string mOperation;
        /// <summary>
        /// The operation the job was given by its owner; reported operations follow it after
        /// OperationDelimeter when one is set.
        /// </summary>
        private string mBaseOperation;
        private int mProgress;
        private bool mCancellable;
        private bool mIsCancelling;
        private bool mIsForcedCancelling;
        private CancellationTokenSource mCancellationSource = new CancellationTokenSource();

        public Job(string title = null, bool cancellable = false) : base(SynchronizationContext.Current)
        {
            mTitle = title;
            mCancellable = cancellable;
            ProgressReport = new JobProgress(this);
        }

        public Task Task
        {
            get => mTask;
            set => SetProperty(ref mTask, value);
        }

        public string Title
        {
            get => mTitle;
            set => SetProperty(ref mTitle, value);
        }

        public string Operation
        {
            get => mOperation;
            set
            {
                mBaseOperation = value;
                SetProperty(ref mOperation, value);
            }
        }

        /// <summary>
        /// When set, a reported operation is shown after the job's own Operation with this text
        /// between them, e.g. "Saving - frame 3" for " - ". Otherwise it replaces the Operation.
        /// </summary>
        public string OperationDelimeter { get; set; }

        public int Progress
        {
            get => mProgress;
            set => SetProperty(ref mProgress, value);
        }

        /// <summary>
        /// Cancel does nothing while this is false, so the work can turn it off once it is past
        /// its last cancellation point.
        /// </summary>
        public bool Cancellable
        {
            get => mCancellable;
            set => SetProperty(ref mCancellable, value);
        }

        public bool IsCancelling
        {
            get => mIsCancelling;
            private set => SetProperty(ref mIsCancelling, value);
        }

        public bool IsForcedCancelling
        {
            get => mIsForcedCancelling;
            private set => SetProperty(ref mIsForcedCancelling, value);
        }

        /// <summary>
        /// The token the work checks; Cancel cancels it.
        /// </summary>
        public CancellationToken Cancellation => mCancellationSource.Token;

        /// <summary>
        /// Reports set Progress, and Operation when the report carries one.
        /// </summary>
        public IProgress<ProgressToken> ProgressReport { get; }

        public void Cancel()
        {
            if (Cancellable && !IsCancelling)
            {
                IsCancelling = true;
                mCancellationSource.Cancel();
            }
        }

        /// <summary>
        /// Cancels as Cancel does and marks the cancel as forced, for a dialog to show.
        /// </summary>
        public void ForceCancel()
        {
            if (Cancellable)
            {
                IsForcedCancelling = true;
                Cancel();
            }
        }

        private void HandleProgressReport(ProgressToken token)
        {
            Progress = token.Progress;
            if (token.Operation != null)
            {
                var operation = (string.IsNullOrEmpty(OperationDelimeter) || string.IsNullOrEmpty(mBaseOperation))
                    ? token.Operation
                    : mBaseOperation + OperationDelimeter + token.Operation;
                SetProperty(ref mOperation, operation, nameof(Operation));
            }
        }

        /// <summary>
        /// Passes each report straight to the job, on the reporting thread.
        /// </summary>
        private class JobProgress : IProgress<ProgressToken>
        {
            private Job mJob;

            public JobProgress(Job job)
            {
                mJob = job;
            }

            public void Report(ProgressToken value)
            {
                mJob.HandleProgressReport(value);
            }
        }
    }
}
