/*
 * Tracks the log writers a program opens. It creates one timestamped application log per call and
 * trims old .txt files in the log folder. It gives one diagnostic log per cleaned identifier and
 * reuses it on repeated requests. Writers are flushed and disposed when closed singly or all
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENRIVAN.Common;
using RENRIVAN.Common.Log;

namespace RENRIVAN.Capture.Instrument
{
    public sealed class LogCentral
    {
        private const int MaxNoOfAppLogFiles = 40;

        public LogCentral(string appLogPath, string diagnosticsPath, string programName)
        {
            mAppLogPath = appLogPath;
            mDiagnostricsPath = diagnosticsPath;
            mProgramName = programName;
        }

        private List<FileLogWriter> mLogs = new List<FileLogWriter>();
        private string mAppLogPath;
        private string mDiagnostricsPath;
        private string mProgramName;


        public FileLogWriter OpenApplicationLog(bool captureOut, bool captureErr)
        {
            string logfile = mProgramName + "Log " + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt";

            var log = new FileLogWriter(Path.Combine(mAppLogPath, logfile)) { PrependDateTime = true };
            // Appends a space to the date format so the timestamp is separated from each message.
            log.PrependDateTimeStringFormat += " ";
            mLogs.Add(log);
            if (captureOut) log.RedirectConsoleAndStdOut();
            if (captureErr) log.RedirectConsoleAndStdErr();

            // rotate old log files
            try
            {
                var di = new DirectoryInfo(mAppLogPath);
                var files = di.GetFiles("*.txt");
                // At most one file is removed per call, the one with the oldest last-write time,
                // and only once the folder holds more than 40 .txt files. Rotation errors are
                // printed and never stop the log from being returned.
                if (files.Length > MaxNoOfAppLogFiles)
                {
                    files.OrderBy(f => f.LastWriteTime).First().Delete();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"LogCentral: Warning: Log rotation error: " + ex);
            }

            return log;
        }


        /// <summary>
        /// Invalid file-name characters are stripped. Null, whitespace or an identifier that
        /// becomes empty returns null. The same identifier returns the already open writer instead
        /// of a second one.
        /// </summary>
        public FileLogWriter OpenHardwareDiagnosticLog(string identifier)
        {
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                identifier = FileUtils.ReplaceInvalidFileChars(identifier, "");
                if (!string.IsNullOrEmpty(identifier))
                {
                    string logfile = identifier + ".txt";
                    var fullPath = Path.Combine(mDiagnostricsPath, logfile);
                    var log = mLogs.FirstOrDefault(l => l.FilePath == fullPath);
                    if (log == null)
                        mLogs.Add(log = new FileLogWriter(fullPath));
                    return log;
                }
            }

            return null;
        }


        public void CloseLog(FileLogWriter log)
        {
            // Only writers tracked here are flushed and disposed, so an unknown or already closed
            // writer is ignored.
            if (mLogs.Remove(log))
            {
                log.Flush();
                log.Dispose();
            }
        }


        /// <summary>
        /// Flushes and disposes every tracked writer, then forgets them all.
        /// </summary>
        public void CloseAllLogs()
        {
            foreach (var log in mLogs)
            {
                log.Flush();
                log.Dispose();
            }
            mLogs.Clear();
        }
    }
}
