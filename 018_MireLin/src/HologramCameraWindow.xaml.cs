/*
 * Drives a laser calibration run. Initialize binds the window to the shared model, sets up the
 * heat chart and log curve, and subscribes to scan, log and model change notifications. Starting a
 * scan clears old data, runs the scan as a task, and starts a one-second timer that redraws the
 * heat map from the current dataset. When the scan reports END, a screenshot is saved, a log
 * session starts and a ten-minute timer is armed. When that timer fires, the log stops, a second
 * screenshot is saved, and parameters are stored unless developer mode is on.
 */
using MireLin.Properties;
using BelleNex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace MireLin
{
	public partial class HologramCameraWindow : Window
	{
		#region Variables
		/// <summary>
		/// Stays null until Initialize assigns App.modelMain, so every handler and button depends
		/// on Initialize having run first.
		/// </summary>
		ModelMain model = null;

		/// <summary>
		/// Redraws the heat map; Initialize sets a one-second interval, scan start starts it, and
		/// scan end or cancel stops it.
		/// </summary>
		DispatcherTimer PlotTimer = new DispatcherTimer(DispatcherPriority.Send);
		/// <summary>
		/// Times the log session that follows a finished scan; Initialize sets a ten-minute
		/// interval.
		/// </summary>
		DispatcherTimer LogSessionTimer = new DispatcherTimer(DispatcherPriority.Send);

		/// <summary>
		/// Each access creates a new Settings instance instead of using Settings.Default, and the
		/// setter saves at once; the field below mirrors the last value read or written.
		/// </summary>
		private float AcceptanceLevel
		{
			get
			{
				Settings s = new Settings();
				acceptanceLevel = s.AcceptanceLevel;
				return s.AcceptanceLevel;
			}
			set 
			{
				Settings s = new Settings();
				acceptanceLevel = value;
				s.AcceptanceLevel = value;
				s.Save();
			}
		}
		private float acceptanceLevel = 0;

		int scanSampleTime = 0;
		#endregion Variables


		#region Constructor
		public HologramCameraWindow()
		{
			InitializeComponent();
		}
		#endregion Constructor

		#region Initialization
		/// <summary>
		/// Initialize GUI
		/// </summary>
		public void Initialize()
		{
			model = App.modelMain;

			controlHistogram.Initialize();
			controlLogCurve.Initialize();
			controlScanHeat.Initialize();

			textBoxDir.Text = model.ImageStorageFolder;

			controlLogCurve.Legend1 = "Contrast";
			controlLogCurve.SDEnable1 = true;
			controlLogCurve.Legend2 = "Laser temperature ";
			controlLogCurve.Legend3 = "Board temperature ";
			controlLogCurve.SetHorizontalLine(45, Brushes.Red, "Contrast acceptance level");

			controlScanHeat.VerticalIntervall = 1;
			controlScanHeat.VerticalOffset = 24;
			controlScanHeat.VerticalUnit = .5f;
			controlScanHeat.VerticalResolution = .5f;
			// The horizontal axis is set per scan in buttonStartScanCurve_Click. Max starts at the
			// model's value until the first plot tick replaces it with the scan's own peak.
			controlScanHeat.Max = model.MaxMaxContrast;

			// The scan start buttons stay disabled until Model_PropertyChanged sees IsHWReady
			// become true; logging can start at once.
			panelParameters.IsEnabled = true;
			buttonStartScanCurve.IsEnabled = false;
			buttonCancelScanCurve.IsEnabled = false;
			buttonStartScanCurveBig.IsEnabled = false;
			buttonCancelScanCurveBig.IsEnabled = false;
			buttonStartLogCurve.IsEnabled = true;
			buttonCancelLogCurve.IsEnabled = false;

			PlotTimer.Tick += PlotTimer_Tick;
			PlotTimer.Interval = new TimeSpan(0, 0, 1);

			LogSessionTimer.Tick += LogSessionTimer_Tick;
			LogSessionTimer.Interval = new TimeSpan(0, 10, 0);

			// These subscriptions drive the scan-end chain, live log plotting and hardware-ready
			// button enabling.
			model.Scan.PropertyChanged += Sampler_PropertyChanged;
			model.Log.PropertyChanged += Logger_PropertyChanged;
			model.PropertyChanged += Model_PropertyChanged;
		}
		#endregion Initialization

		#region Event handling
		/// <summary>
		/// Log values available
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Logger_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Copies the logger's newest sample into the curve control's own sample type,
				// mapping min and max to min1 and max1, then redraws.
				case "LastSample":
					UserControlCurve.Sample s = new UserControlCurve.Sample();
					s.contrast = model.Log.LastSample.contrast;
					s.min1 = model.Log.LastSample.min;
					s.max1 = model.Log.LastSample.max;
					s.laserTemp = model.Log.LastSample.laserTemp;
					s.boardTemp = model.Log.LastSample.boardTemp;
					s.TEC = model.Log.LastSample.TEC;
					controlLogCurve.AddSample(s);
					controlLogCurve.Update();
					break;
			}
		}

		/// <summary>
		/// AutoScan finished, start log session, save scan picture
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Sampler_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "AutoScanState":
					// Saves the scan screenshot before buttonStartLogCurve_Click clears the log
					// curve, then arms the session timer.
					if (model.Scan.AutoScanState == ModelScan.AutoScanStates.END)
					{
						PlotTimer.Stop();
						buttonStartScanCurve.IsEnabled = true;
						buttonCancelScanCurve.IsEnabled = false;
						SaveImage("");
						buttonStartLogCurve_Click(null, null);
						LogSessionTimer.Start();
					}
					break;
			}
		}


		private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "IsHWReady":
					// Only enables the buttons; a later change back to false leaves them enabled.
					if (model.IsHWReady)
					{
						buttonStartScanCurve.IsEnabled = true;
						buttonStartScanCurveBig.IsEnabled = true;
					}
					break;
			}
		}

		/// <summary>
		/// Cancel log session and save settings
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void LogSessionTimer_Tick(object sender, EventArgs e)
		{
			// Stops first so the session ends on the first tick only.
			LogSessionTimer.Stop();
			buttonCancelLogCurve_Click(null, null);  // Cancel log session
			// In developer mode nothing is stored and the large scan buttons keep their state.
			if (!model.IsDeveloperMode)
			{
				model.StoreParameters(); // Save parameters in DLL
				buttonStartScanCurveBig.IsEnabled = true;
				buttonCancelScanCurveBig.IsEnabled = false;
				MessageBox.Show("The calibration process has finished. The program can now be closed.", "Finished", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			else
			{
				MessageBox.Show("The calibration has finished. No changes have been saved.", "Finished", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Update live plot when new samples arrives
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void PlotTimer_Tick(object sender, EventArgs e)
		{
			// Rebuilds the whole heat map from the full dataset on every tick instead of appending
			// new points.
			if (model.Scan.CurrentDataset != null)
			{
				float maxContrast = -100;
				float maxContrastExt = -100;
				UserControlHeatChart.Sample maxSample = null;
				ModelDB.Sample prev2 = null;
				ModelDB.Sample prev1 = null;
				ModelDB.Sample current = null;
				ModelDB.Sample next1 = null;
				ModelDB.Sample next2 = null;

				List<UserControlHeatChart.Sample> samples = new List<UserControlHeatChart.Sample>();

				// Five-slot sliding window: each sample enters as prev2 and older ones shift
				// toward next2, so from the fifth sample on all slots are filled and current is
				// the middle one.
				foreach (ModelDB.Sample s in model.Scan.CurrentDataset.Data)
				{
					next2 = next1;
					next1 = current;
					current = prev1;
					prev1 = prev2;
					prev2 = s;
					float divider = 1;
					// The divider is 4 when exposure time is below 3 or above 8, and 1 otherwise.
					if (s.exposureTime < 3 || s.exposureTime > 8)
					{
						divider = 4;
					}
					if (next1 != null && next2 != null)
					{
						// Each sample scores min minus three times its spread, averaged over the
						// window. For example, five samples with min 100 and max 110 give 70, or
						// 17.5 with divider 4. Negative results are clamped to 0.
						float windowContrast = (prev2.min - (prev2.max - prev2.min) * 3 +
							prev1.min - (prev1.max - prev1.min) * 3 +
							current.min - (current.max - current.min) * 3 +
							next1.min - (next1.max - next1.min) * 3 +
							next2.min - (next2.max - next2.min) * 3) / 5;
						windowContrast = windowContrast / divider;


						if (windowContrast < 0)
							windowContrast = 0;

						// Only windows whose oldest and newest samples share a temperature are
						// plotted, so windows that span a temperature step are dropped.
						if (next2.temperature == s.temperature)
						{
							// The point sits at the middle sample's current and temperature.
							UserControlHeatChart.Sample chartSample = new UserControlHeatChart.Sample();
							chartSample.value = windowContrast;
							chartSample.valueExt = windowContrast;
							chartSample.x = current.current;
							chartSample.y = current.temperature;
							chartSample.valid = true;
							chartSample.mark = false;
							samples.Add(chartSample);
							// The strict comparison keeps the first of equal maxima.
							if (windowContrast > maxContrastExt)
							{
								maxContrastExt = windowContrast;
								maxSample = chartSample;
								maxContrast = windowContrast;
							}
						}
					}
				}
				// Marks the peak point and shows its current and temperature in the labels.
				if (maxSample != null)
				{
					maxSample.mark = true;
					maxSample.markExt = true;
					labelI.Content = maxSample.x;
					labelT.Content = maxSample.y;
				}
				controlScanHeat.Samples = samples;
				// If no window qualified, Max and MaxExt become -100.
				controlScanHeat.Max = maxContrast;
				controlScanHeat.MaxExt = maxContrast;
				controlScanHeat.Update();
			}
		}
		#endregion Event handling

		#region GUI events
		/// <summary>
		/// Close GUI
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonSendCommand_Click(object sender, RoutedEventArgs e)
		{
			string toSend = textBoxSendCommand.Text + "\r";
			CR.serial.WriteLine(toSend);
		}

		private void buttonSave_Click(object sender, RoutedEventArgs e)
		{
			CR.serial.WriteLine("$S\r");
			CR.serial.WriteLine("$L\r");
		}

		private void buttonDefault_Click(object sender, RoutedEventArgs e)
		{
			model.SetDefaultParameters();
		}

		private void buttonCommandWindow_Click(object sender, RoutedEventArgs e)
		{
			WindowCommand wc = new WindowCommand();
			wc.HCW = this;
			wc.Show();
		}
		#endregion GUI events

		#region Saving
		/// <summary>
		/// Store current GUI picture of this process as jpg
		/// </summary>
		/// <param name="nameEnd">Added to the file name, so the log-end picture does not overwrite the scan-end picture.</param>
		void SaveImage(string nameEnd)
		{
			try
			{
				// Captures the window at its current size and 96 dpi.
				RenderTargetBitmap rtb = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Default);
				rtb.Render(this);

				if (!System.IO.Directory.Exists(model.ImageStorageFolder))
				{
					System.IO.Directory.CreateDirectory(model.ImageStorageFolder);
				}
				System.IO.FileStream handle;
				// With no scan ID, the name is built from the serial number and the date and time,
				// written without zero padding. The leading backslash joins it to the folder.
				if (textBoxScanID.Text == "")
				{
					DateTime dt = DateTime.Now;
					string filename = "\\LaserCal " + model.SerialNumber.ToString() + " " + dt.Year.ToString() + dt.Month.ToString() + dt.Day.ToString() + " " + dt.Hour.ToString() + dt.Minute.ToString() + nameEnd + ".jpg";  // year, month, day, hours, minutes.
					handle = new System.IO.FileStream(model.ImageStorageFolder + filename, System.IO.FileMode.Create);
				}
				else
				{
					handle = new System.IO.FileStream(model.ImageStorageFolder + "\\" + textBoxScanID.Text + nameEnd + ".jpg", System.IO.FileMode.Create);
				}

				JpegBitmapEncoder enc = new JpegBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(rtb));
				enc.Save(handle);
				handle.Close();
			}
			catch (Exception e)
			{
				// Any render, directory or file error is only printed to the console; no image is
				// written and no message is shown.
				Console.WriteLine(e);
			}
		}
		#endregion Saving

		#region Control info
		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged(string strPropertyName)
		{
			// Raises the event only when a handler is attached.
			if (null != PropertyChanged)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
			}
		}
		#endregion Control info

		#region Buttons
		private void buttonStartScanCurve_Click(object sender, RoutedEventArgs e)
		{
			buttonStartScanCurve.IsEnabled = false;
			buttonCancelScanCurve.IsEnabled = true;
			buttonStartScanCurveBig.IsEnabled = false;
			buttonCancelScanCurveBig.IsEnabled = true;

			// Clears the stored datasets, the chart and the scan state so the map shows only the
			// new run.
			model.DB.DataSets.Clear();
			controlScanHeat.Clear();
			model.Scan.Clear();

			controlLogCurve.Clear();
			controlLogCurve.Update();

			// Counts the scans started since the last press of the clear button.
			controlScanHeat.ScanCounter++;
			controlScanHeat.HorizontalIntervall = 2;
			// The horizontal axis starts at the scan's start current, in 0.2 steps.
			controlScanHeat.HorizontalOffset = model.Scan.StartCurrent;
			controlScanHeat.HorizontalResolution = 0.2f;
			controlScanHeat.MaxEnable = true;
			controlScanHeat.Update();

			PlotTimer.Start();
			// The task is not awaited; completion arrives through AutoScanState becoming END in
			// Sampler_PropertyChanged.
			Task t = model.Scan.RunScanAsync();
		}

		private async void buttonCancelScanCurve_Click(object sender, RoutedEventArgs e)
		{
			// Buttons are re-enabled only after the scan has actually stopped.
			await model.Scan.StopScanAsync();
			buttonStartScanCurve.IsEnabled = true;
			buttonCancelScanCurve.IsEnabled = false;
			buttonStartScanCurveBig.IsEnabled = true;
			buttonCancelScanCurveBig.IsEnabled = false;
			PlotTimer.Stop();
			controlScanHeat.Update(); // Show all samples
			(DataContext as VMMain).StateInfo = "Scan cancelled";
		}

		private void buttonCancelScanCurveBig_Click(object sender, RoutedEventArgs e)
		{
			// Stopping the timer first keeps a later tick from storing parameters. The scan cancel
			// returns at its first await, so the log is stopped and its screenshot saved while the
			// scan may still be stopping.
			LogSessionTimer.Stop();
			buttonCancelScanCurve_Click(null, null);
			buttonCancelLogCurve_Click(null, null);
		}

		private void buttonClearScanCurve_Click(object sender, RoutedEventArgs e)
		{
			controlScanHeat.ScanCounter = 0;
			controlScanHeat.Clear();
		}

		private void buttonStartLogCurve_Click(object sender, RoutedEventArgs e)
		{
			buttonStartLogCurve.IsEnabled = false;
			buttonCancelLogCurve.IsEnabled = true;
			controlLogCurve.Clear();
			controlLogCurve.Update();
			// Samples then arrive through Logger_PropertyChanged.
			model.Log.StartLog();
		}

		private void buttonCancelLogCurve_Click(object sender, RoutedEventArgs e)
		{
			buttonStartLogCurve.IsEnabled = true;
			buttonCancelLogCurve.IsEnabled = false;
			model.Log.StopLog();
			SaveImage(" log");
		}

		public int ScanSampleTime
		{ 
			set 
			{ 
				if(scanSampleTime != value)
				{
					scanSampleTime = value;
				} 
			} 
		}

		private void buttonScanMore_Click(object sender, RoutedEventArgs e)
		{
			WindowScanMore window = new WindowScanMore();
			// The value is copied back after the dialog closes, however it was closed.
			window.AcceptanceLevel = model.Scan.AcceptanceLevel;
			window.ShowDialog();
			model.Scan.AcceptanceLevel = window.AcceptanceLevel;
		}
		#endregion Buttons

		#region Image directory
		private void buttonBrowseDir_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
			fbd.SelectedPath = textBoxDir.Text;
			// The dialog result is not checked; whatever SelectedPath holds afterwards is written
			// back.
			fbd.ShowDialog();
			textBoxDir.Text = fbd.SelectedPath;
		}
		private void textBoxDir_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Every edit, including the assignment in Initialize and the browse result, changes
			// the folder SaveImage writes to.
			model.ImageStorageFolder = textBoxDir.Text;
		}
		#endregion Image directory
	}
}
