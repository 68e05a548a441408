using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common.InstanceAccess
{
    /// <summary>
    /// Lets one access object at a time hold the access; the others wait in turn. After Shutdown
    /// every waiting and later request fails with OperationCanceledException.
    /// </summary>
    public class SingleUserAccessHandler
    {
        private readonly SemaphoreSlim mAccess = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource mShutdown = new CancellationTokenSource();

        public IInstanceAccess GetAccessObject()
        {
            return new Access(this);
        }

        public void Shutdown()
        {
            mShutdown.Cancel();
        }

        private sealed class Access : IInstanceAccess
        {
            private readonly SingleUserAccessHandler mHandler;
            private int mHeld;

            public Access(SingleUserAccessHandler handler)
            {
                mHandler = handler;
            }

            public async Task RequestAccessAsync(CancellationToken cancel)
            {
                using (var request = CancellationTokenSource.CreateLinkedTokenSource(cancel, mHandler.mShutdown.Token))
                {
                    await mHandler.mAccess.WaitAsync(request.Token).ConfigureAwait(false);
                }
                Interlocked.Exchange(ref mHeld, 1);
                // A shutdown while the access was being granted still refuses it.
                if (mHandler.mShutdown.IsCancellationRequested)
                {
                    Dispose();
                    throw new OperationCanceledException(mHandler.mShutdown.Token);
                }
            }

            /// <summary>
            /// Gives the access back if it was granted; an access never granted has nothing to
            /// give.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref mHeld, 0) == 1)
                    mHandler.mAccess.Release();
            }
        }
    }
}
