/*
 * Times a delegate with a Stopwatch started just before it runs and stopped just after it
 * finishes. It returns the stopped Stopwatch so callers can read Elapsed or ElapsedMilliseconds.
 * For async delegates the time spans the whole awaited task, not only its synchronous start.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace RENRIVAN.DbMigration.Application
{
    public interface ITimingService
    {
        Task<Stopwatch> MeasureMethodAsync(Func<Task> func);
        Stopwatch MeasureMethod(Action action);
        Task<Stopwatch> MeasureMethodAsync<T>(Func<Task<T>> action);

    }
    /// <summary>
    /// If the delegate throws, the exception propagates and no Stopwatch is returned. A null
    /// delegate throws ArgumentNullException before timing starts.
    /// </summary>
    internal  class TimingService : ITimingService
    {
        public async Task<Stopwatch> MeasureMethodAsync(Func<Task> func)
        {
            if (func == null) throw new ArgumentNullException(nameof(func));

            var stopwatch = Stopwatch.StartNew();
            await func(); // Execute the passed async function/method
            stopwatch.Stop();

            return stopwatch;
        }
        public Stopwatch MeasureMethod(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            var stopwatch = Stopwatch.StartNew();
            action(); // Execute the passed function/method
            stopwatch.Stop();

            return stopwatch;
        }
        /// <summary>
        /// The delegate's result is awaited and discarded; only the duration is returned.
        /// </summary>
        public async Task<Stopwatch> MeasureMethodAsync<T>(Func<Task<T>> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            var stopwatch = Stopwatch.StartNew();
            await action(); // Execute the passed function/method
            stopwatch.Stop();

            return stopwatch;
        }
    }
}
