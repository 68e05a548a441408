using System.ComponentModel;
using System.Threading.Tasks;

namespace RENRIVAN.Common.Misc
{
    /// <summary>
    /// Watches a task and raises property changes for its state and result when it completes, so
    /// views can bind to a value computed in the background.
    /// </summary>
    public sealed class NotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyTaskCompletion(Task<TResult> task)
        {
            Task = task;
            if (!task.IsCompleted)
            {
                var _ = WatchTaskAsync(task);
            }
        }

        public Task<TResult> Task { get; }

        /// <summary>
        /// The task's result, or the default value until it ran to completion.
        /// </summary>
        public TResult Result => IsSuccessfullyCompleted ? Task.Result : default(TResult);

        public bool IsSuccessfullyCompleted => Task.Status == TaskStatus.RanToCompletion;

        private async Task WatchTaskAsync(Task task)
        {
            try
            {
                await task;
            }
            catch
            {
                // A failed or cancelled task is not successfully completed; nothing more to report.
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result)));
        }
    }
}
