using System;
using System.Diagnostics;

namespace RENRIVAN.HAL {
    /// <summary>
    /// Times a block: created at its start, disposed at its end, it then writes the message and the
    /// elapsed time to the console.
    /// </summary>
    public sealed class Timelog : IDisposable {
        private readonly string mMessage;
        private readonly Stopwatch mStopwatch = Stopwatch.StartNew();

        public Timelog(string message) {
            mMessage = message;
        }

        public void Dispose() {
            Console.WriteLine(mMessage + " (" + mStopwatch.ElapsedMilliseconds + " ms)");
        }
    }
}
