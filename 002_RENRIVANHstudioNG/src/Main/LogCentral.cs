namespace RENRIVAN.HstudioNG.Main {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using RENRIVAN.Common.Log;
	using RENRIVAN.HstudioNG.Models;
	using RENRIVAN.HstudioNG.Models.Instrument;
	using RENRIVAN.Capture.Instrument;
	using RENRIVAN.HstudioNG.Utilities;

	//
	// Handle all main log-file output
	//
	internal sealed class LogCentral {
		/// <summary>
		/// Every writer opened here is kept in this list so that CloseAllLogs can flush and dispose
		/// it.
		/// </summary>
		private List<FileLogWriter> mLogs = new List<FileLogWriter>();


		#region Application Log

		private const int MaxNoOfAppLogFiles = 40;

		/// <summary>
		/// Opens a new application log and optionally redirects console output and error to it.
		/// When there are more log files than allowed, the oldest one is deleted.
		/// </summary>
		public FileLogWriter OpenApplicationLog (bool captureOut, bool captureErr) {
			//
			// create new app log
			//
			string fileName = "AppSuiteLog " + DateTime.Now.ToString ("yyyy-MM-dd-HH-mm-ss") + ".txt";
			// The name carries the time to the second, so two logs opened in the same second get
			// the same path.
			FileLogWriter log = new FileLogWriter (Path.Combine (App.Paths.AppLogs, fileName)) { PrependDateTime = true };
			log.PrependDateTimeStringFormat += " "; // insert space
			mLogs.Add (log);

			//
			// capture and redirect output and error
			//
			if (captureOut) {
				log.RedirectConsoleAndStdOut ();
			}
			if (captureErr) {
				log.RedirectConsoleAndStdErr ();
			}

			//
			// clear up old logs
			//
			try {
				// A rotation failure is only reported, and the new log is returned anyway.
				DirectoryInfo appLogsDir = new DirectoryInfo (App.Paths.AppLogs);
				// This counts every .txt file in the folder, not only the AppSuiteLog ones.
				FileInfo [] files = appLogsDir.GetFiles ("*.txt");
				// Each call deletes at most one file, the one with the oldest last write time.
				if (files.Length > MaxNoOfAppLogFiles) {
					var fileToDelete = (from f in files orderby f.LastWriteTime select f).First ();
					fileToDelete.Delete ();
				}
			} catch (Exception e) {
				Console.WriteLine ("LogCentral: Warning: Log rotation error: " + e);
			}

			return log;
		}

		#endregion

		#region Diagnostic Logs

		public FileLogWriter OpenHardwareDiagnosticLog (string identifier) {
			if (!string.IsNullOrWhiteSpace (identifier)) {
				// Invalid file name characters are removed. If nothing is left, no log is opened
				// and null is returned.
				identifier = Utilities.Utils.ReplaceInvalidFileChars (identifier, "");
				if (!string.IsNullOrEmpty (identifier)) {
					string fileName = identifier + ".txt";
					string filePath = Path.Combine (App.Paths.Diagnostics, fileName);

					// check if already open
					FileLogWriter log = mLogs.FirstOrDefault (l => l.FilePath == filePath);
					// There is one writer per path, so repeated calls share it and a CloseLog from
					// any holder disposes it for all of them.
					if (log == null) {
						mLogs.Add (log = new FileLogWriter (filePath));
					}
					return log;
				}
			}

			return null;
		}

		public void CloseLog (FileLogWriter log) {
			if (mLogs.Remove (log)) {
				log.Flush ();
				log.Dispose ();
			}
		}

		/// <summary>
		/// Called when the application is closing.
		/// </summary>
		public void CloseAllLogs () {
			foreach (var l in mLogs) {
				l.Flush ();
				l.Dispose ();
			}
			// The list is cleared after the loop because removing items inside foreach would
			// throw.
			mLogs.Clear ();
		}

		#endregion
	}

	//
	// instrument logging and diagnostics helper
	//
	internal sealed class InstrumentLogs : IInstrumentLogs {
		public InstrumentLogs (LogCentral logging) {
			mLogging = logging;
		}
		private LogCentral mLogging;


		#region Logging

		void IInstrumentLogs.CloseLog (ILogWriter log) {
			// Anything that is not a FileLogWriter becomes null, which CloseLog ignores.
			mLogging.CloseLog (log as FileLogWriter);
		}

		ILogWriter IInstrumentLogs.OpenDiagnosticLog (IHoloMonitor instrument) {
			// Both parts are required, and the file is named Model_Serial.txt.
			if (!String.IsNullOrEmpty (instrument.Hardware?.ModelName) && !String.IsNullOrEmpty (instrument.Hardware?.SerialNumber)) {
				return mLogging.OpenHardwareDiagnosticLog (instrument.Hardware.ModelName + "_" + instrument.Hardware.SerialNumber);
			}
			return null;
		}
		#endregion
	}
}
