using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Analysis
{
    /// <summary>
    /// Processes queued items one at a time, in queue order, on a background loop. Start begins
    /// the loop; FinishAsync completes once every item queued before it has been processed.
    /// </summary>
    public class AsyncProcessingQueue<T>
    {
        private readonly Func<T, Task> mProcess;
        private readonly ConcurrentQueue<T> mItems = new ConcurrentQueue<T>();
        private readonly SemaphoreSlim mSignal = new SemaphoreSlim(0);
        private volatile bool mFinishing;
        private Task mLoop;

        public AsyncProcessingQueue(Func<T, Task> process)
        {
            mProcess = process;
        }

        public void Start()
        {
            mLoop = Task.Run(RunAsync);
        }

        public void Enqueue(T item)
        {
            mItems.Enqueue(item);
            mSignal.Release();
        }

        /// <summary>
        /// An error of the processing function ends the loop and is raised here.
        /// </summary>
        public Task FinishAsync()
        {
            mFinishing = true;
            mSignal.Release();
            return mLoop ?? Task.CompletedTask;
        }

        private async Task RunAsync()
        {
            while (true)
            {
                await mSignal.WaitAsync();
                while (mItems.TryDequeue(out T item))
                {
                    await mProcess(item);
                }
                if (mFinishing)
                {
                    return;
                }
            }
        }
    }
}
