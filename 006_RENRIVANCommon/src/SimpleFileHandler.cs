using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RENRIVAN.Common
{
    /// <summary>
    /// Reads a file straight into unmanaged memory.
    /// </summary>
    public class SimpleFileHandler
    {
        private FileStream mStream;

        /// <summary>
        /// False when the file cannot be opened for reading.
        /// </summary>
        public bool OpenRead(string path)
        {
            Close();
            try
            {
                mStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public long FileSize()
        {
            return mStream.Length;
        }

        /// <summary>
        /// Reads the next length bytes of the file to destination plus offset, as Stream.Read does.
        /// False when the file ends first.
        /// </summary>
        public bool Read(IntPtr destination, int offset, int length)
        {
            var buffer = new byte[Math.Min(length, 1 << 20)];
            int done = 0;
            while (done < length)
            {
                int n = mStream.Read(buffer, 0, Math.Min(buffer.Length, length - done));
                if (n <= 0)
                    return false;
                Marshal.Copy(buffer, 0, destination + offset + done, n);
                done += n;
            }
            return true;
        }

        public void Close()
        {
            mStream?.Dispose();
            mStream = null;
        }
    }
}
