using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common
{
    /// <summary>
    /// A semaphore that can be waited on synchronously or asynchronously; the lock is held until
    /// the returned object is disposed. It is not re-entrant: a holder that locks again waits for
    /// itself.
    /// </summary>
    public class AsyncSemaphore
    {
        private readonly SemaphoreSlim mSemaphore;
        private readonly string mName;

        /// <param name="name">Shown by ToString, for debugging; may be null.</param>
        public AsyncSemaphore(int initialCount, int maxCount, string name)
        {
            mSemaphore = new SemaphoreSlim(initialCount, maxCount);
            mName = name;
        }

        public IDisposable Lock()
        {
            mSemaphore.Wait();
            return new Releaser(mSemaphore);
        }

        public async Task<IDisposable> LockAsync(CancellationToken cancel)
        {
            await mSemaphore.WaitAsync(cancel).ConfigureAwait(false);
            return new Releaser(mSemaphore);
        }

        public override string ToString()
        {
            return mName ?? base.ToString();
        }

        private sealed class Releaser : IDisposable
        {
            private SemaphoreSlim mSemaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                mSemaphore = semaphore;
            }

            /// <summary>
            /// Releases once, however often it is called.
            /// </summary>
            public void Dispose()
            {
                Interlocked.Exchange(ref mSemaphore, null)?.Release();
            }
        }
    }
}
