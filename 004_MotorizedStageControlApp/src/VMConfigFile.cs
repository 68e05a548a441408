using RENRIVAN.WPFElements;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;

namespace MotorizedStageControlApp
{
	/// <summary>
	/// View Model class for the ViewConfigFile
	/// </summary>
	public class VMConfigFile : VMBase
	{
		#region Member Vars

		/// <summary>
		/// The working copy that the setting properties read and write. Load and revert replace it
		/// with a new instance.
		/// </summary>
		private ModelMain.ConfigSettings mSettings = new ModelMain.ConfigSettings();
		/// <summary>
		/// The snapshot from the last load or save. Each ChangedSettings flag compares mSettings
		/// against this with SameAs.
		/// </summary>
		private ModelMain.ConfigSettings mOriginalSettings = new ModelMain.ConfigSettings();

		private DispatcherTimer mFileCheckTimer = null;
		/// <summary>
		/// Once true, it stays true. Auto-discovery results are then ignored, and load failures
		/// show an error message.
		/// </summary>
		private bool mUserSetFile = false;
		private string mFilePath = null;
		private bool mFileValid = false;
		private bool mHasChanges = false;

		#endregion

		#region Events
		/// <summary>
		/// Event to request that this view model requests it's view be closed
		/// </summary>
		public event Action RequestCloseView = null;
		#endregion

		#region Properties

		/// <summary>
		/// The singleton main view model
		/// </summary>
		public VMMain Main
		{
			get { return VMMain.Instance; }
		}

		/// <summary>
		/// The path to the file this view model represents
		/// </summary>
		public string FilePath
		{
			get { return mFilePath; }
			set
			{
				// Choosing the same path again does not reload the file. LoadSettings is async
				// void, so FilePath is announced before loading finishes.
				if (mFilePath != value)
				{
					mFilePath = value;
					LoadSettings(mFilePath);

					NotifyPropertyChanged("FilePath");
				}
			}
		}

		/// <summary>
		/// Whether the file contents are valid or invalid
		/// </summary>
		public bool FileValid
		{
			get { return mFileValid; }
			set
			{
				mFileValid = value;
				NotifyPropertyChanged("FileValid");
			}
		}

		/// <summary>
		/// Whether the file has changes since the last load or save
		/// </summary>
		public bool HasChanges
		{
			get { return mHasChanges; }
			set
			{
				if (mHasChanges != value)
				{
					mHasChanges = value;
					NotifyPropertyChanged("HasChanges");
				}
			}
		}

		/// <summary>
		/// Dictionary of field names and whether they have changed since the last load or save
		/// </summary>
		public ObservableDictionary<string, bool> ChangedSettings { get; private set; }

		/// <summary>
		/// Settings value for the X Speed
		/// </summary>
		public int SpeedX
		{
			get { return mSettings.SpeedX; }
			set
			{
				mSettings.SpeedX = value;
				NotifyPropertyChanged("SpeedX");
			}
		}

		/// <summary>
		/// Settings value for the Y Speed
		/// </summary>
		public int SpeedY
		{
			get { return mSettings.SpeedY; }
			set
			{
				mSettings.SpeedY = value;
				NotifyPropertyChanged("SpeedY");
			}
		}

		/// <summary>
		/// Settings value for the Z Speed
		/// </summary>
		public int SpeedFocus
		{
			get { return mSettings.SpeedFocus; }
			set
			{
				mSettings.SpeedFocus = value;
				NotifyPropertyChanged("SpeedFocus");
			}
		}

		/// <summary>
		/// Settings value for the X Speed Fast
		/// </summary>
		public int SpeedXFast
		{
			get { return mSettings.SpeedXFast; }
			set
			{
				mSettings.SpeedXFast = value;
				NotifyPropertyChanged("SpeedXFast");
			}
		}

		/// <summary>
		/// Settings value for the Y Speed Fast
		/// </summary>
		public int SpeedYFast
		{
			get { return mSettings.SpeedYFast; }
			set
			{
				mSettings.SpeedYFast = value;
				NotifyPropertyChanged("SpeedYFast");
			}
		}

		/// <summary>
		/// Settings value for the Z Speed Fast
		/// </summary>
		public int SpeedFocusFast
		{
			get { return mSettings.SpeedFocusFast; }
			set
			{
				mSettings.SpeedFocusFast = value;
				NotifyPropertyChanged("SpeedFocusFast");
			}
		}

		/// <summary>
		/// Settings value for the X Current
		/// </summary>
		public int CurrentX
		{
			get { return mSettings.CurrentX; }
			set
			{
				mSettings.CurrentX = value;
				NotifyPropertyChanged("CurrentX");
			}
		}

		/// <summary>
		/// Settings value for the Y Current
		/// </summary>
		public int CurrentY
		{
			get { return mSettings.CurrentY; }
			set
			{
				mSettings.CurrentY = value;
				NotifyPropertyChanged("CurrentY");
			}
		}

		/// <summary>
		/// Settings value for the Z Current
		/// </summary>
		public int CurrentFocus
		{
			get { return mSettings.CurrentFocus; }
			set
			{
				mSettings.CurrentFocus = value;
				NotifyPropertyChanged("CurrentFocus");
			}
		}

		/// <summary>
		/// Settings value for the X Standby Current
		/// </summary>
		public int StandbyCurrentX
		{
			get { return mSettings.StandbyCurrentX; }
			set
			{
				mSettings.StandbyCurrentX = value;
				NotifyPropertyChanged("StandbyCurrentX");
			}
		}

		/// <summary>
		/// Settings value for the Y Standby Current
		/// </summary>
		public int StandbyCurrentY
		{
			get { return mSettings.StandbyCurrentY; }
			set
			{
				mSettings.StandbyCurrentY = value;
				NotifyPropertyChanged("StandbyCurrentY");
			}
		}

		/// <summary>
		/// Settings value for the Z Standby Current
		/// </summary>
		public int StandbyCurrentFocus
		{
			get { return mSettings.StandbyCurrentFocus; }
			set
			{
				mSettings.StandbyCurrentFocus = value;
				NotifyPropertyChanged("StandbyCurrentFocus");
			}
		}

		/// <summary>
		/// Settings value for the X Reference Search speed
		/// </summary>
		public int ReferenceSearchSpeedX
		{
			get { return mSettings.ReferenceSearchSpeedX; }
			set
			{
				mSettings.ReferenceSearchSpeedX = value;
				NotifyPropertyChanged("ReferenceSearchSpeedX");
			}
		}

		/// <summary>
		/// Settings value for the Y Reference Search speed
		/// </summary>
		public int ReferenceSearchSpeedY
		{
			get { return mSettings.ReferenceSearchSpeedY; }
			set
			{
				mSettings.ReferenceSearchSpeedY = value;
				NotifyPropertyChanged("ReferenceSearchSpeedY");
			}
		}

		/// <summary>
		/// Settings value for the Z Reference Search speed
		/// </summary>
		public int ReferenceSearchSpeedFocus
		{
			get { return mSettings.ReferenceSearchSpeedFocus; }
			set
			{
				mSettings.ReferenceSearchSpeedFocus = value;
				NotifyPropertyChanged("ReferenceSearchSpeedFocus");
			}
		}
		
		/// <summary>
		/// Settings value for the X Max Position
		/// </summary>
		public int MaxPosX
		{
			get { return mSettings.MaxPosX; }
			set
			{
				mSettings.MaxPosX = value;
				// Every axis is recalculated, not just this one. The StepsPerMm notifications fire
				// before this property's own notification.
				SetStepsPerMm();
				NotifyPropertyChanged("MaxPosX");
			}
		}

		/// <summary>
		/// Settings value for the Y Max Position
		/// </summary>
		public int MaxPosY
		{
			get { return mSettings.MaxPosY; }
			set
			{
				mSettings.MaxPosY = value;
				SetStepsPerMm();
				NotifyPropertyChanged("MaxPosY");
			}
		}

		/// <summary>
		/// Settings value for the Z Max Position
		/// </summary>
		public int MaxPosFocus
		{
			get { return mSettings.MaxPosFocus; }
			set
			{
				mSettings.MaxPosFocus = value;
				SetStepsPerMm();
				NotifyPropertyChanged("MaxPosFocus");
			}
		}

		/// <summary>
		/// Settings value for the X Min Position
		/// </summary>
		public int MinPosX
		{
			get { return mSettings.MinPosX; }
			set
			{
				mSettings.MinPosX = value;
				SetStepsPerMm();
				NotifyPropertyChanged("MinPosX");
			}
		}

		/// <summary>
		/// Settings value for the Y Min Position
		/// </summary>
		public int MinPosY
		{
			get { return mSettings.MinPosY; }
			set
			{
				mSettings.MinPosY = value;
				SetStepsPerMm();
				NotifyPropertyChanged("MinPosY");
			}
		}

		/// <summary>
		/// Settings value for the Z Min position
		/// </summary>
		public int MinPosFocus
		{
			get { return mSettings.MinPosFocus; }
			set
			{
				mSettings.MinPosFocus = value;
				SetStepsPerMm();
				NotifyPropertyChanged("MinPosFocus");
			}
		}

		/// <summary>
		/// Settings option for the X Length in millimeters
		/// Note that this field is not directly used by the application
		/// It is pre-calculated into the StepsPerMm fields for speed
		/// </summary>
		public int LengthMmX
		{
			get { return mSettings.LengthMmX; }
			set
			{
				mSettings.LengthMmX = value;
				SetStepsPerMm();
				NotifyPropertyChanged("LengthMmX");
			}
		}

		/// <summary>
		/// Settings option for the Y Length in millimeters
		/// Note that this field is not directly used by the application
		/// It is pre-calculated into the StepsPerMm fields for speed
		/// </summary>
		public int LengthMmY
		{
			get { return mSettings.LengthMmY; }
			set
			{
				mSettings.LengthMmY = value;
				SetStepsPerMm();
				NotifyPropertyChanged("LengthMmY");
			}
		}

		/// <summary>
		/// Settings option for the Z Length in millimeters
		/// Note that this field is not directly used by the application
		/// It is pre-calculated into the StepsPerMm fields for speed
		/// </summary>
		public int LengthMmFocus
		{
			get { return mSettings.LengthMmFocus; }
			set
			{
				mSettings.LengthMmFocus = value;
				SetStepsPerMm();
				NotifyPropertyChanged("LengthMmFocus");
			}
		}

		/// <summary>
		/// Pre-calculated value for the X steps per mm
		/// </summary>
		public int StepsPerMmX
		{
			get { return mSettings.StepsPerMmX; }
			set
			{
				mSettings.StepsPerMmX = value;
				NotifyPropertyChanged("StepsPerMmX");
			}
		}

		/// <summary>
		/// Pre-Calculated value for the Y steps per mm
		/// </summary>
		public int StepsPerMmY
		{
			get { return mSettings.StepsPerMmY; }
			set
			{
				mSettings.StepsPerMmY = value;
				NotifyPropertyChanged("StepsPerMmY");
			}
		}

		/// <summary>
		/// Pre-calculated value for the Z steps per mm
		/// </summary>
		public int StepsPerMmFocus
		{
			get { return mSettings.StepsPerMmFocus; }
			set
			{
				mSettings.StepsPerMmFocus = value;
				NotifyPropertyChanged("StepsPerMmFocus");
			}
		}

		/// <summary>
		/// Settings value for the Z safe position
		/// </summary>
		public int SafePosFocus
		{
			get { return mSettings.SafePosFocus; }
			set
			{
				mSettings.SafePosFocus = value;
				NotifyPropertyChanged("SafePosFocus");
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Command to close the view
		/// </summary>
		public ICommand CloseCommand
		{
			get { return new RelayCommand(p => { RequestCloseView?.Invoke(); });  }
		}

		/// <summary>
		/// Command to open a dialog to browse for the file
		/// </summary>
		public ICommand BrowseCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					System.Windows.Forms.OpenFileDialog d = new System.Windows.Forms.OpenFileDialog();
					d.AddExtension = true;
					// With no current file, the dialog uses its default folder.
					d.InitialDirectory = mFilePath != null ? System.IO.Path.GetDirectoryName(mFilePath) : null;
					d.FileName = "StageCSettings.xml";
					// Only a file with exactly this name can be picked.
					d.Filter = "Stage Settings XML|StageCSettings.xml";
					d.FilterIndex = 1;
					if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						// This is set before FilePath so that a failed load reports an error. It
						// also makes any check still in flight from StartCheckingForFile discard
						// its result.
						mUserSetFile = true;

						// Stops auto-discovery so it cannot overwrite the path the user chose.
						if (mFileCheckTimer != null)
						{
							mFileCheckTimer.Stop();
							mFileCheckTimer = null;
						}

						FilePath = d.FileName;
					}
				});
			}
		}

		/// <summary>
		/// Command to revert changes to the file back to the last save or load
		/// </summary>
		public ICommand RevertCommand
		{
			get
			{
				return new RelayCommand(p => RevertSettings(),
					p => FileValid && HasChanges);
			}
		}

		/// <summary>
		/// Command to save the settings back to the file
		/// </summary>
		public ICommand SaveCommand
		{
			get
			{
				return new RelayCommand(p => SaveSettings(),
					p => FileValid && HasChanges);
			}
		}

		/// <summary>
		/// Command to load the settings into the application's motorized stages
		/// </summary>
		public ICommand LoadToStageCommand
		{
			get
			{
				// FileValid guards against applying half-loaded or failed settings. SelectedStage
				// is checked for null in CanExecute.
				return new RelayCommand(p => Main.SelectedStage.LoadSettingsFromConfigFile(mSettings),
					p => FileValid && Main.SelectedStage != null);
			}
		}

		/// <summary>
		/// Command to load the settings into the application of all of the motorized stages
		/// </summary>
		public ICommand LoadToAllStagesCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					foreach (VMMotorizedStage stage in Main.Stages)
						stage.LoadSettingsFromConfigFile(mSettings);
				},
				p => FileValid && Main.HasStages);
			}
		}

		/// <summary>
		/// Command to set the max positions based on the application current selected stage's current positions
		/// </summary>
		public ICommand SetFrontLeftCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					// Each assignment goes through the property setters, so steps per mm and the
					// changed flags update as usual.
					MaxPosX = Main.SelectedStage.XMotor.Position;
					MaxPosY = Main.SelectedStage.YMotor.Position;
				},
				p => FileValid && Main.SelectedStage != null && Main.SelectedStage.XMotor != null && Main.SelectedStage.YMotor != null);
			}
		}

		/// <summary>
		/// Command to set the min positions based on the application current selected stage's current positions
		/// </summary>
		public ICommand SetBackRightCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					MinPosX = Main.SelectedStage.XMotor.Position;
					MinPosY = Main.SelectedStage.YMotor.Position;
				},
				p => FileValid && Main.SelectedStage != null && Main.SelectedStage.XMotor != null && Main.SelectedStage.YMotor != null);
			}
		}

		/// <summary>
		/// Command to set the lower position based on the application current selected stage's current position
		/// </summary>
		public ICommand SetUpperCommand
		{
			get
			{
				// SetUpper writes MinPosFocus and SetLower writes MaxPosFocus, the opposite of
				// what the summaries say.
				return new RelayCommand(p => MinPosFocus = Main.SelectedStage.ZMotor.Position,
					p => FileValid && Main.SelectedStage != null && Main.SelectedStage.ZMotor != null);
			}
		}

		/// <summary>
		/// Command to set the upper position based on the application current selected stage's current position
		/// </summary>
		public ICommand SetLowerCommand
		{
			get
			{
				return new RelayCommand(p => MaxPosFocus = Main.SelectedStage.ZMotor.Position, 
					p => FileValid && Main.SelectedStage != null && Main.SelectedStage.ZMotor != null);
			}
		}

		/// <summary>
		/// Command to set the current / standby current based on the application current selected stage's current / standby current settings
		/// </summary>
		public ICommand SetCurrentsCommand
		{
			get
			{
				return new RelayCommand(p =>
				{
					// An axis whose motor is null keeps its current and standby current values
					// from the file.
					if(Main.SelectedStage.XMotor != null)
					{
						CurrentX = Main.SelectedStage.XMotor.CurrentRun;
						StandbyCurrentX = Main.SelectedStage.XMotor.CurrentHold;
					}

					if (Main.SelectedStage.YMotor != null)
					{
						CurrentY = Main.SelectedStage.YMotor.CurrentRun;
						StandbyCurrentY = Main.SelectedStage.YMotor.CurrentHold;
					}

					if (Main.SelectedStage.ZMotor != null)
					{
						CurrentFocus = Main.SelectedStage.ZMotor.CurrentRun;
						StandbyCurrentFocus = Main.SelectedStage.ZMotor.CurrentHold;
					}
				},
				p => FileValid && Main.SelectedStage != null);
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// Starts looking for the configuration file and tracks which settings change
		/// </summary>
		public VMConfigFile()
		{
			// This starts before ChangedSettings and the change handler below exist. Its work
			// after the first await runs later on the dispatcher.
			StartCheckingForFile();

			ChangedSettings = new ObservableDictionary<string, bool>();
			// Keys are ConfigSettings field names. A setting only gets a changed flag if its
			// property name matches a field name exactly.
			foreach (FieldInfo field in typeof(ModelMain.ConfigSettings).GetFields())
				ChangedSettings.Add(field.Name, false);

			// This also fires for FileValid, FilePath and HasChanges. Those are not keys, so the
			// handler only recomputes HasChanges for them.
			PropertyChanged += (s, e) =>
			{
				// A single property changed, update only its changed state
				if (e.PropertyName != null)
				{
					if (ChangedSettings.ContainsKey(e.PropertyName))
						ChangedSettings[e.PropertyName] = !mSettings.SameAs(mOriginalSettings, e.PropertyName);
				}
				// Otherwise all properties changed, so update every changed state
				else
				{
					foreach (string key in ChangedSettings.Keys)
						ChangedSettings[key] = !mSettings.SameAs(mOriginalSettings, key);
				}

				// When no flag is true, FirstOrDefault returns a default pair whose Value is
				// false. The HasChanges setter only notifies on an actual change, so this re-entry
				// stops there.
				HasChanges = ChangedSettings.FirstOrDefault(k => k.Value).Value;
			};
		}

		#endregion

		#region Member Functions

		/// <summary>
		/// Returns whether this view / view model has changes and should not be closed
		/// </summary>
		/// <returns></returns>
		public bool OnClose()
		{
			// Returns true to cancel the close. Choosing No discards the edits and closes.
			if (HasChanges)
			{
				DialogResult result = MessageBox.Show("Would you like to save changes to the configuration file before closing?",
														"File changed",
														System.Windows.Forms.MessageBoxButtons.YesNoCancel,
														System.Windows.Forms.MessageBoxIcon.Question,
														System.Windows.Forms.MessageBoxDefaultButton.Button1);

				if (result == DialogResult.Cancel)
					return true;
				
				else if (result == DialogResult.Yes)
				{
					SaveSettings();
					return HasChanges;
				}
			}

			return false;
		}

		/// <summary>
		/// Asynchronously checks for the existance of a configuration file
		///		Retries every second until a file is found or the user sets one
		/// </summary>
		private async void StartCheckingForFile()
		{
			// Each timer tick starts another check. If a check takes longer than the one-second
			// interval, checks can overlap.
			string result = await ModelMain.Instance.CheckForConfigFileAsync();

			// Checked after the await because the user may have browsed to a file while the check
			// was running.
			if (!mUserSetFile)
			{
				// If no file is found and the timer is not on, start the timer
				if (result == null && mFileCheckTimer == null)
				{
					mFileCheckTimer = new DispatcherTimer();
					mFileCheckTimer.Interval = TimeSpan.FromSeconds(1);
					mFileCheckTimer.Tick += (s, e) =>
					{
						StartCheckingForFile();
					};
					mFileCheckTimer.Start();
				}
				// Otherwise load the found file and stop the timer
				else if (result != null)
				{
					FilePath = result;

					if (mFileCheckTimer != null)
					{
						mFileCheckTimer.Stop();
						mFileCheckTimer = null;
					}
				}
			}
		}

		/// <summary>
		/// Asynchronously loads the settings from the file on file change
		/// </summary>
		/// <param name="path"></param>
		private async void LoadSettings(string path)
		{
			// Disables every command gated on FileValid until the load finishes. On failure it
			// stays false, and mSettings keeps its previous values.
			FileValid = false;

			ModelMain.ConfigSettings data = await ModelMain.Instance.LoadConfigSettingAsync(path);
			if (data != null)
			{
				mSettings = data;
				// Cloned so that edits through the setters change mSettings but not the snapshot.
				mOriginalSettings = data.Clone() as ModelMain.ConfigSettings;
				// Raises the all-properties notification, so every changed flag is recomputed
				// against the new snapshot.
				NotifyAllPropertiesChanged();
				FileValid = true;
			}

			// If the user set the file, show an error message
			else if (mUserSetFile)
			{
				System.Windows.MessageBox.Show("Failed to load file. See debug log.",
								App.GetProgramTitleString(),
								MessageBoxButton.OK,
								MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Reverts all settings to the last save / file load
		/// </summary>
		private void RevertSettings()
		{
			if (FileValid && mOriginalSettings != null)
			{
				// Gates FileValid commands while the values are swapped, the same way LoadSettings
				// does. The FileValid setter always notifies.
				FileValid = false;
				// Cloned again so that later edits leave the snapshot intact.
				mSettings = mOriginalSettings.Clone() as ModelMain.ConfigSettings;
				NotifyAllPropertiesChanged();
				FileValid = true;
			}
		}

		/// <summary>
		/// Saves the settings back to the file
		/// </summary>
		private void SaveSettings()
		{
			// If the save succeeds, set the original settings as the file settings and clear changes
			if (ModelMain.Instance.SaveConfigSettings(mSettings, mFilePath))
			{
				// Cloned so that edits after saving are compared with the saved values.
				mOriginalSettings = mSettings.Clone() as ModelMain.ConfigSettings;
				// Keys are copied first because entries are written during the loop.
				var keys = ChangedSettings.Keys.ToList();
				foreach (var key in keys)
					ChangedSettings[key] = false;
				HasChanges = false;
			}
			// Otherwise show an error message
			else
			{
				System.Windows.MessageBox.Show("Failed to write file. See debug log.",
								App.GetProgramTitleString(),
								MessageBoxButton.OK,
								MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Whenever the max / min positions or stage lengths are changed, sets the pre-calculated steps per mm settings
		/// </summary>
		private void SetStepsPerMm()
		{
			// A length of zero or less leaves the previous StepsPerMm value unchanged instead of
			// dividing by zero.
			if (LengthMmX > 0)
				StepsPerMmX = (MaxPosX - MinPosX) / LengthMmX;

			if (LengthMmY > 0)
				StepsPerMmY = (MaxPosY - MinPosY) / LengthMmY;

			if (LengthMmFocus > 0)
				StepsPerMmFocus = (MaxPosFocus - MinPosFocus) / LengthMmFocus;
		}

		#endregion
	}
}
