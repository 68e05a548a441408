using System;
using System.Collections.Generic;
using System.Threading;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Runs an action once after a delay, at most one pending action per key: scheduling again
    /// replaces the pending one. The action runs on the synchronization context of the caller of
    /// Schedule, or on the thread pool when there is none.
    /// </summary>
    public static class SimpleTimer
    {
        private static readonly Dictionary<object, Timer> mTimers = new Dictionary<object, Timer>();

        public static void Schedule(object key, TimeSpan delay, Action action)
        {
            var context = SynchronizationContext.Current;
            lock (mTimers)
            {
                Cancel(key);
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    lock (mTimers)
                    {
                        // A timer replaced or cancelled meanwhile does not run.
                        if (!mTimers.TryGetValue(key, out Timer current) || current != timer)
                        {
                            return;
                        }
                        mTimers.Remove(key);
                        timer.Dispose();
                    }
                    if (context != null)
                    {
                        context.Post(s => action(), null);
                    }
                    else
                    {
                        action();
                    }
                });
                mTimers[key] = timer;
                timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        public static void Cancel(object key)
        {
            lock (mTimers)
            {
                if (mTimers.TryGetValue(key, out Timer timer))
                {
                    mTimers.Remove(key);
                    timer.Dispose();
                }
            }
        }
    }
}
