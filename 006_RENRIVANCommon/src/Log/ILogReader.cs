using System;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common.Log
{
    /// <summary>
    /// Follows a log line by line.
    /// </summary>
    public interface ILogReader : IDisposable
    {
        /// <summary>
        /// The next whole line, waiting until one has been written.
        /// </summary>
        Task<string> WaitAndReadLineAsync(CancellationToken cancel);
    }
}
