using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// Text writer that collects what is written to it as lines, for the log window. ModelMain
    /// installs it as Console.Out. A line is added when its newline is written; lines are added on
    /// the context the logger was created on, so writers on other threads do not touch a bound
    /// collection.
    /// </summary>
    public class Logger : TextWriter
    {
        private readonly StringBuilder mLine = new StringBuilder();
        private readonly SynchronizationContext mContext = SynchronizationContext.Current;

        /// <summary>
        /// The complete lines written so far
        /// </summary>
        public ObservableCollection<string> Lines { get; } = new ObservableCollection<string>();

        public override Encoding Encoding
        {
            get { return Encoding.Unicode; }
        }

        public override void Write(char value)
        {
            string line = null;
            lock (mLine)
            {
                // '\r' is dropped, so "\r\n" and "\n" both end a line.
                if (value == '\n')
                {
                    line = mLine.ToString();
                    mLine.Clear();
                }
                else if (value != '\r')
                    mLine.Append(value);
            }

            if (line != null)
            {
                if (mContext == null)
                    Lines.Add(line);
                else
                    mContext.Post(s => Lines.Add((string)s), line);
            }
        }
    }
}
