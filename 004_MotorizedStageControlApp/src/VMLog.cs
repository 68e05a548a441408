using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System;

namespace MotorizedStageControlApp
{
	/// <summary>
	/// View model class for the ViewLog view
	/// </summary>
	public class VMLog : VMBase
	{
		#region Member Vars

		/// <summary>
		/// Member to store log message entries
		/// </summary>
		private ObservableCollection<VMLogEntry> mLogEntries = null;

		#endregion

		#region Properties

		/// <summary>
		/// Collection of log message entries to show to the user
		/// </summary>
		public ObservableCollection<VMLogEntry> LogEntries
		{
			// The setter replaces the whole collection and notifies, so bindings and commands pick
			// up the new instance.
			get { return mLogEntries; }
			set
			{
				mLogEntries = value;
				NotifyPropertyChanged("LogEntries");
			}
		}
		#endregion

		#region Commands

		/// <summary>
		/// Command to copy the log contents to the clipboard
		/// </summary>
		public ICommand CopyToClipboardCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					StringBuilder s = new StringBuilder();
					foreach (var item in LogEntries)
					{
						// Each message is followed by a newline, including the last one.
						s.Append(item.Message);
						s.Append(System.Environment.NewLine);
					}

					Clipboard.SetText(s.ToString());
				},
				null, "Copy", new BitmapImage(new Uri("pack://application:,,,/Resources/Images/copy.png")), "Copy log contents to clipboard");
			}
		}

		/// <summary>
		/// Command to clear the log contents
		/// </summary>
		public ICommand ClearCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					// Only this view model's copy is cleared. The model log keeps its entries, and
					// they come back on the next non-Add change in the model.
					LogEntries.Clear();
				},
				null, "Clear", new BitmapImage(new Uri("pack://application:,,,/Resources/Images/delete_red.png")), "Clear log contents");
			}
		}

		#endregion

		#region Constructors / Destructors

		/// <summary>
		/// Constructor
		/// Copies the current model log entries, making them available to the user
		/// </summary>
		public VMLog()
		{
			// The current model entries are copied before subscribing. From then on, only changes
			// arrive through Log_CollectionChanged.
			LogEntries = new ObservableCollection<VMLogEntry>(ModelMain.Instance.Log.Select(st => new VMLogEntry() { Message = st }));

			ModelMain.Instance.Log.CollectionChanged += Log_CollectionChanged;
		}

		/// <summary>
		/// Disposes of this view model, stops listening to changes to the model log entries
		/// </summary>
		public void Dispose()
		{
			// The model is a singleton that holds this handler. Until Dispose runs, this view
			// model stays referenced and keeps updating.
			ModelMain.Instance.Log.CollectionChanged -= Log_CollectionChanged;
		}

		#endregion

		#region Member Functions

		/// <summary>
		/// When the contents of the model log changes, add additional entries to our list, or resync the list of messages when the collection is cleared
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Log_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// If items were added to the model collection, we can add them to our collection of view model entries
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				// New items are appended in the order they arrive. Anything that is not a string
				// becomes a null Message.
				foreach (var str in e.NewItems)
					LogEntries.Add(new VMLogEntry() { Message = str as string });
			}
			// Otherwise the model collection could have been cleared or items removed, so just recopy the list
			else
				LogEntries = new ObservableCollection<VMLogEntry>(ModelMain.Instance.Log.Select(st => new VMLogEntry() { Message = st }));
		}

		#endregion
	}

	/// <summary>
	/// View model class for a single log message entry
	/// </summary>
	public class VMLogEntry : VMBase
	{
		/// <summary>
		/// Simple string property for the message
		/// </summary>
		public string Message { get; set; }
	}

}
