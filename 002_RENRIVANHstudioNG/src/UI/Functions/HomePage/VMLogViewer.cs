/*
 * Follows the application log into an observable list from construction until Dispose, and copies
 * the collected lines to the clipboard on command.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RENRIVAN.Common.Log;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// Shows the application log, following it from its start until Dispose.
	/// </summary>
	public class VMLogViewer : VMView, IDisposable
	{
		private ILogReader mLogReader;
		private CancellationTokenSource mCancellation = new CancellationTokenSource();

		public ObservableCollection<string> LogEntries { get; } = new ObservableCollection<string>();

		public ICommand CopyToClipboardCommand
		{
			get { return new RelayCommand((p) => Clipboard.SetText(string.Join(Environment.NewLine, LogEntries))); }
		}

		public VMLogViewer(ILogReader reader)
		{
			mLogReader = reader;
			ViewTitle = "Application log";
			// The follow loop starts here and is not awaited, so the constructor returns while
			// lines keep arriving.
			FollowLogAsync(mCancellation.Token);
		}

		public void Dispose()
		{
			mCancellation.Cancel();
			mLogReader.Dispose();
		}

		private async Task FollowLogAsync(CancellationToken cancel)
		{
			try
			{
				while (!cancel.IsCancellationRequested)
				{
					// The token is handed to the reader, so Dispose's cancel can end a wait for
					// the next line; the catch below then ends the loop.
					LogEntries.Add(await mLogReader.WaitAndReadLineAsync(cancel));
				}
			}
			catch (Exception e)
			{
				// Cancellation included, any exception ends following the log.
				Console.WriteLine("VMLogViewer: Follow log exiting: " + e.Message);
			}
		}
	}
}
