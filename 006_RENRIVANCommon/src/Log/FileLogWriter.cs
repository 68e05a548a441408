using System;
using System.IO;
using System.Text;

namespace RENRIVAN.Common.Log
{
    /// <summary>
    /// Appends text to a log file, flushing every write so a FileLogReader sees it at once. It can
    /// stand in for the console output and error; Dispose gives them back.
    /// </summary>
    public class FileLogWriter : TextWriter, ILogWriter
    {
        private readonly object mLock = new object();
        private StreamWriter mWriter;
        private bool mAtLineStart = true;
        private TextWriter mReplacedOut;
        private TextWriter mReplacedErr;

        public FileLogWriter(string filePath)
        {
            FilePath = filePath;
            FileUtils.CreateDirFor(filePath);
            var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            mWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public string FilePath { get; private set; }

        /// <summary>
        /// Starts every line with the time, written with PrependDateTimeStringFormat.
        /// </summary>
        public bool PrependDateTime { get; set; }

        public string PrependDateTimeStringFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fff";

        public override Encoding Encoding
        {
            get { return mWriter.Encoding; }
        }

        public override void Write(char value)
        {
            lock (mLock)
            {
                WriteText(value.ToString());
            }
        }

        public override void Write(string value)
        {
            if (value == null)
                return;
            lock (mLock)
            {
                WriteText(value);
            }
        }

        public override void WriteLine(string value)
        {
            lock (mLock)
            {
                WriteText(value + CoreNewLineStr);
            }
        }

        public override void Flush()
        {
            lock (mLock)
            {
                mWriter?.Flush();
            }
        }

        /// <summary>
        /// Console.Out writes to this log until it is disposed.
        /// </summary>
        public void RedirectConsoleAndStdOut()
        {
            mReplacedOut = mReplacedOut ?? Console.Out;
            Console.SetOut(this);
        }

        /// <summary>
        /// Console.Error writes to this log until it is disposed.
        /// </summary>
        public void RedirectConsoleAndStdErr()
        {
            mReplacedErr = mReplacedErr ?? Console.Error;
            Console.SetError(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (mReplacedOut != null)
                    Console.SetOut(mReplacedOut);
                if (mReplacedErr != null)
                    Console.SetError(mReplacedErr);
                mReplacedOut = mReplacedErr = null;
                lock (mLock)
                {
                    mWriter?.Dispose();
                    mWriter = null;
                }
            }
            base.Dispose(disposing);
        }

        private string CoreNewLineStr
        {
            get { return new string(CoreNewLine); }
        }

        private void WriteText(string text)
        {
            if (mWriter == null)
                return;
            if (!PrependDateTime)
            {
                mWriter.Write(text);
                return;
            }
            // The time goes in front of each line as its first character is written.
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (mAtLineStart && c != '\r' && c != '\n')
                {
                    sb.Append(DateTime.Now.ToString(PrependDateTimeStringFormat));
                    mAtLineStart = false;
                }
                sb.Append(c);
                if (c == '\n')
                    mAtLineStart = true;
            }
            mWriter.Write(sb.ToString());
        }
    }
}
