using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.Common.Log
{
    /// <summary>
    /// Follows a log file from its start while another writer, such as a FileLogWriter, appends to
    /// it.
    /// </summary>
    public class FileLogReader : ILogReader
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

        private readonly StreamReader mReader;
        private readonly StringBuilder mLine = new StringBuilder();
        private readonly char[] mBuffer = new char[1];

        public FileLogReader(string filePath)
        {
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            mReader = new StreamReader(stream, Encoding.UTF8);
        }

        public async Task<string> WaitAndReadLineAsync(CancellationToken cancel)
        {
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                // A line still being written stays in mLine until its end arrives.
                while (await mReader.ReadAsync(mBuffer, 0, 1) == 1)
                {
                    char c = mBuffer[0];
                    if (c == '\n')
                    {
                        string line = mLine.ToString().TrimEnd('\r');
                        mLine.Clear();
                        return line;
                    }
                    mLine.Append(c);
                }
                await Task.Delay(PollInterval, cancel);
            }
        }

        public void Dispose()
        {
            mReader.Dispose();
        }
    }
}
