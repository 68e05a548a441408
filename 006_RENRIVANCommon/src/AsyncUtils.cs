using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common
{
    public static class AsyncUtils
    {
        /// <summary>
        /// Blocks the thread for the time, or throws OperationCanceledException as soon as cancel
        /// is set.
        /// </summary>
        public static void Sleep(TimeSpan time, CancellationToken cancel)
        {
            cancel.WaitHandle.WaitOne(time);
            cancel.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Runs call and waits at most timeout for it, then throws TimeoutException and cancels the
        /// token call was given. A set cancel throws OperationCanceledException instead. A call
        /// that ignores its token is left running when this gives up on it.
        /// </summary>
        public static async Task TimedCall(Func<CancellationToken, Task> call, CancellationToken cancel, TimeSpan timeout)
        {
            using (var timed = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                Task task = call(timed.Token);
                Task finished = await Task.WhenAny(task, Task.Delay(timeout, timed.Token)).ConfigureAwait(false);
                if (finished != task)
                {
                    cancel.ThrowIfCancellationRequested();
                    timed.Cancel();
                    throw new TimeoutException();
                }
                // Stops the delay, and passes on the call's result or exception.
                timed.Cancel();
                await task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Completes at the next PropertyChanged of source, whichever property it names.
        /// </summary>
        public static async Task WaitForPropertyChangedAsync(INotifyPropertyChanged source, CancellationToken cancel)
        {
            var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            PropertyChangedEventHandler handler = (s, e) => changed.TrySetResult(true);
            source.PropertyChanged += handler;
            try
            {
                using (cancel.Register(() => changed.TrySetCanceled()))
                {
                    await changed.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                source.PropertyChanged -= handler;
            }
        }
    }
}
