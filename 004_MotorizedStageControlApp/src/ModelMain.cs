/*
 * Holds the application's shared state in one static instance: the logger that captures console
 * output, the board config last used to open a table, and the watchdog that stops a motor.
 * Settings travel as one ConfigSettings object, read from and written to the attributes of a
 * single StageSetting XML element, with the path found by scanning ready drives for a labelled
 * volume. Device work lists FT2232 devices, opens an M4MotorizedTable from a device and a board
 * config, and writes serials and user EEPROM data. StartLogger should run before Log is read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;
using RENRIVAN.Hardware.FTDI;
using RENRIVAN.Common;

using System.Xml;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;

namespace MotorizedStageControlApp
{
	/// <summary>
	/// Class contains all specific logic functions that can be performed on the Motorized Stage C
	/// </summary>
	public class ModelMain
	{
		/***************************************************************************/
		#region Static Members
		public static ModelMain Instance = new ModelMain();
		#endregion

		/***************************************************************************/
		#region Public Members
		/***************************************************************************/
		#region Properties

		/// <summary>
		/// Console log as a string array for easy data binding
		/// </summary>
		public ObservableCollection<String>? Log
		{
			// Reads the logger's Lines directly, so StartLogger must have created the logger
			// before this is read.
			get { return mLogger.Lines; }
		}

		
		#endregion

		/***************************************************************************/
		#region Events
		#endregion

		/***************************************************************************/
		#region Event Handling
		#endregion

		/***************************************************************************/
		#region Methods


		#region Config File Support

		public Task<string?> CheckForConfigFileAsync()
		{
			// Returns the first settings file found on a drive labelled RENRIVAN_DEV01, or null
			// when there is none; any exception during the scan also yields null.
			return Task.Factory.StartNew(() =>
			{
				try
				{
					// Readiness is checked first, so VolumeLabel is read only on ready drives; a
					// labelled drive without the file is passed over.
					foreach (DriveInfo drive in DriveInfo.GetDrives())
					{
						if (drive.IsReady && drive.VolumeLabel == "RENRIVAN_DEV01")
						{
							string configFile = System.IO.Path.Combine(drive.RootDirectory.FullName, "Settings", "StageCSettings.xml");
							if (System.IO.File.Exists(configFile))
								return configFile;
						}
					}
				}
				catch { }

				return null;
			});
		}

		/// <summary>
		/// Runs on a worker task and yields null when the file is absent or anything in the parse
		/// throws, printing the message to Console. Every attribute is required: a missing one
		/// makes GetNamedItem return null, the Value access then throws, and the whole load returns
		/// null rather than a partial result.
		/// </summary>
		public Task<ConfigSettings?> LoadConfigSettingAsync(string path)
		{
			return Task.Factory.StartNew(() =>
			{
				if (File.Exists(path))
				{
					var settings = new ConfigSettings();
					try
					{
						XmlTextReader reader = new XmlTextReader(path);
						// With DTDs prohibited, a document that declares one makes Load throw,
						// which the catch turns into a null result.
						reader.DtdProcessing = DtdProcessing.Prohibit;
						XmlDocument doc = new XmlDocument();
						doc.Load(reader);
						// Only the first StageSetting element is read; if there is none, the
						// indexer gives null and the Attributes access below throws into the
						// catch.
						XmlNode node = doc.GetElementsByTagName("StageSetting")[0]!;

						bool tmpBool;
						float tmpFloat;
						int tmpInt;

						ValueParser.parse(node.Attributes!.GetNamedItem("MotorizedXY")!.Value!, out tmpBool);
						settings.MotorizedXY = tmpBool;
						ValueParser.parse(node.Attributes.GetNamedItem("MotorizedZ")!.Value!, out tmpBool);
						settings.MotorizedZ = tmpBool;

						ValueParser.parse(node.Attributes.GetNamedItem("SpeedX")!.Value!, out tmpInt);
						settings.SpeedX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("SpeedXFast")!.Value!, out tmpInt);
						settings.SpeedXFast = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("ReferenceSearchSpeedX")!.Value!, out tmpInt);
						settings.ReferenceSearchSpeedX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("CurrentX")!.Value!, out tmpInt);
						settings.CurrentX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StandbyCurrentX")!.Value!, out tmpInt);
						settings.StandbyCurrentX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MaxPosX")!.Value!, out tmpInt);
						settings.MaxPosX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MinPosX")!.Value!, out tmpInt);
						settings.MinPosX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StepsPerMmX")!.Value!, out tmpFloat);
						// The value is parsed as float and truncated toward zero by the cast, so
						// 200.7 becomes 200; the Y and Focus step values follow the same rule.
						settings.StepsPerMmX = (int)tmpFloat;

						ValueParser.parse(node.Attributes.GetNamedItem("SpeedY")!.Value!, out tmpInt);
						settings.SpeedY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("SpeedYFast")!.Value!, out tmpInt);
						settings.SpeedYFast = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("ReferenceSearchSpeedY")!.Value!, out tmpInt);
						settings.ReferenceSearchSpeedY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("CurrentY")!.Value!, out tmpInt);
						settings.CurrentY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StandbyCurrentY")!.Value!, out tmpInt);
						settings.StandbyCurrentY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MaxPosY")!.Value!, out tmpInt);
						settings.MaxPosY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MinPosY")!.Value!, out tmpInt);
						settings.MinPosY = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StepsPerMmY")!.Value!, out tmpFloat);
						settings.StepsPerMmY = (int)tmpFloat;
						
						ValueParser.parse(node.Attributes.GetNamedItem("SpeedFocus")!.Value!, out tmpInt);
						settings.SpeedFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("SpeedFocusFast")!.Value!, out tmpInt);
						settings.SpeedFocusFast = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("ReferenceSearchSpeedFocus")!.Value!, out tmpInt);
						settings.ReferenceSearchSpeedFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("CurrentFocus")!.Value!, out tmpInt);
						settings.CurrentFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StandbyCurrentFocus")!.Value!, out tmpInt);
						settings.StandbyCurrentFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MaxPosFocus")!.Value!, out tmpInt);
						settings.MaxPosFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("MinPosFocus")!.Value!, out tmpInt);
						settings.MinPosFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("StepsPerMmFocus")!.Value!, out tmpFloat);
						settings.StepsPerMmFocus = (int)tmpFloat;
						ValueParser.parse(node.Attributes.GetNamedItem("SafePosFocus")!.Value!, out tmpInt);
						settings.SafePosFocus = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("LengthMmFocus")!.Value!, out tmpInt);
						settings.LengthMmFocus = tmpInt;

						ValueParser.parse(node.Attributes.GetNamedItem("LengthMmX")!.Value!, out tmpInt);
						settings.LengthMmX = tmpInt;
						ValueParser.parse(node.Attributes.GetNamedItem("LengthMmY")!.Value!, out tmpInt);
						settings.LengthMmY = tmpInt;

						reader.Close();

						return settings;
					}
					catch(Exception e)
					{
						Console.WriteLine("Failed to parse config file: " + e.Message);
					}
				}

				return null;
			});
		}

		/// <summary>
		/// Runs synchronously and writes one indented StageSetting element with every
		/// ConfigSettings field as an attribute, replacing any existing file at path. Attribute
		/// order differs from loading, which is harmless because loading looks attributes up by
		/// name. Any exception is printed to Console and reported as false.
		/// </summary>
		public bool SaveConfigSettings(ConfigSettings settings, string path)
		{
			try
			{
				XmlTextWriter writer = new XmlTextWriter(path, null);
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();

				writer.WriteStartElement("StageSetting");
				writer.WriteAttributeString("MotorizedXY", settings.MotorizedXY.ToString());
				writer.WriteAttributeString("MotorizedZ", settings.MotorizedZ.ToString());

				writer.WriteAttributeString("SpeedX", settings.SpeedX.ToString());
				writer.WriteAttributeString("SpeedXFast", settings.SpeedXFast.ToString());
				writer.WriteAttributeString("ReferenceSearchSpeedX", settings.ReferenceSearchSpeedX.ToString());
				writer.WriteAttributeString("CurrentX", settings.CurrentX.ToString());
				writer.WriteAttributeString("StandbyCurrentX", settings.StandbyCurrentX.ToString());
				writer.WriteAttributeString("MaxPosX", settings.MaxPosX.ToString());
				writer.WriteAttributeString("MinPosX", settings.MinPosX.ToString());
				writer.WriteAttributeString("StepsPerMmX", settings.StepsPerMmX.ToString());
				writer.WriteAttributeString("LengthMmX", settings.LengthMmX.ToString());

				writer.WriteAttributeString("SpeedY", settings.SpeedY.ToString());
				writer.WriteAttributeString("SpeedYFast", settings.SpeedYFast.ToString());
				writer.WriteAttributeString("ReferenceSearchSpeedY", settings.ReferenceSearchSpeedY.ToString());
				writer.WriteAttributeString("CurrentY", settings.CurrentY.ToString());
				writer.WriteAttributeString("StandbyCurrentY", settings.StandbyCurrentY.ToString());
				writer.WriteAttributeString("MaxPosY", settings.MaxPosY.ToString());
				writer.WriteAttributeString("MinPosY", settings.MinPosY.ToString());
				writer.WriteAttributeString("StepsPerMmY", settings.StepsPerMmY.ToString());
				writer.WriteAttributeString("LengthMmY", settings.LengthMmY.ToString());

				writer.WriteAttributeString("SpeedFocus", settings.SpeedFocus.ToString());
				writer.WriteAttributeString("SpeedFocusFast", settings.SpeedFocusFast.ToString());
				writer.WriteAttributeString("ReferenceSearchSpeedFocus", settings.ReferenceSearchSpeedFocus.ToString());
				writer.WriteAttributeString("CurrentFocus", settings.CurrentFocus.ToString());
				writer.WriteAttributeString("StandbyCurrentFocus", settings.StandbyCurrentFocus.ToString());
				writer.WriteAttributeString("MaxPosFocus", settings.MaxPosFocus.ToString());
				writer.WriteAttributeString("MinPosFocus", settings.MinPosFocus.ToString());
				writer.WriteAttributeString("StepsPerMmFocus", settings.StepsPerMmFocus.ToString());
				writer.WriteAttributeString("LengthMmFocus", settings.LengthMmFocus.ToString());
				writer.WriteAttributeString("SafePosFocus", settings.SafePosFocus.ToString());

				writer.WriteEndElement();
				writer.WriteEndDocument();

				writer.Close();

				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("Failed to write config file: " + e.Message);
			}

			return false;
		}

		/// <summary>
		/// All settings are public instance fields, which SameAs finds by reflection; a new field
		/// is compared automatically but must also be added to the load and save methods to
		/// persist.
		/// </summary>
		public class ConfigSettings : ICloneable
		{
			public bool MotorizedXY;
			public bool MotorizedZ;

			public int SpeedX;
			public int SpeedXFast;
			public int ReferenceSearchSpeedX;
			public int CurrentX;
			public int StandbyCurrentX;
			public int MaxPosX;
			public int MinPosX;
			public int StepsPerMmX;
			public int LengthMmX;

			public int SpeedY;
			public int SpeedYFast;
			public int ReferenceSearchSpeedY;
			public int CurrentY;
			public int StandbyCurrentY;
			public int MaxPosY;
			public int MinPosY;
			public int StepsPerMmY;
			public int LengthMmY;

			public int SpeedFocus;
			public int SpeedFocusFast;
			public int ReferenceSearchSpeedFocus;
			public int CurrentFocus;
			public int StandbyCurrentFocus;
			public int MaxPosFocus;
			public int MinPosFocus;
			public int StepsPerMmFocus;
			public int LengthMmFocus;
			public int SafePosFocus;

			public object Clone()
			{
				// MemberwiseClone copies every field, and since all are int or bool the copy
				// shares nothing with the original.
				return MemberwiseClone();
			}

			/// <summary>
			/// Returns true at once when both references are the same object, otherwise compares
			/// each public field through boxed Equals; two settings differing only in SpeedX make
			/// it stop at that field and return false.
			/// </summary>
			public bool SameAs(ConfigSettings settings)
			{
				if (this == settings)
					return true;

				var fields = this.GetType().GetFields();
				foreach(var field in fields)
				{
					var val1 = field.GetValue(this);
					var val2 = field.GetValue(settings);
					if (!val1!.Equals(val2))
						return false;
				}

				return true;
			}

			/// <summary>
			/// Compares one field named by a case-sensitive string such as "SpeedX"; a name
			/// matching no public field returns false, except when both arguments are the same
			/// object, which returns true before the name is looked up.
			/// </summary>
			public bool SameAs(ConfigSettings settings, string field)
			{
				if (this == settings)
					return true;

				var fi = this.GetType().GetField(field);
				if(fi != null)	
				{
					var val1 = fi.GetValue(this);
					var val2 = fi.GetValue(settings);
					if (!val1!.Equals(val2))
						return false;
					return true;
				}

				return false;
			}

		}

		#endregion

		public M4MotorizedTable.BoardConfig GetDefaultBoardConfig()
		{
			return M4MotorizedTableConfigs.BoardConfigR0;
		}

		
		/// <summary>
		/// Returns the config given to the latest OpenTableAsync call, or the default set by the
		/// constructor until one is made.
		/// </summary>
		public M4MotorizedTable.BoardConfig GetLastUsedBoardConfig()
		{
			return mLastUsedBoardConfig;
		}

		/// <summary>
		/// Scan devices and list to console
		/// </summary>
		public void DebugScanDevices()
		{
			FTDIUtils.DebugScanFTDIDevices();
		}

		/// <summary>
		/// Get a list of connected devices asynchronously
		/// </summary>
		public Task<List<FTDIUtils.FT2232DeviceInfo>> GetConnectedDevicesAsync()
		{
			return Task.Factory.StartNew(() =>
			{
				return FTDIUtils.GetAllFT2232Devices();
			});
		}

		/// <summary>
		/// Attempt to open and configure a device asynchronously
		/// On success returns a new M4MotorizedTable instance that is ready to use
		/// </summary>
		public Task<M4MotorizedTable?> OpenTableAsync(FTDIUtils.FT2232DeviceInfo device, M4MotorizedTable.BoardConfig config)
		{
			// Stored before the task starts, so it counts as last used even if opening fails; the
			// serials written below go into this same object.
			mLastUsedBoardConfig = config;

			return Task.Factory.StartNew<M4MotorizedTable?>(() =>
			{
				// Channel A's serial goes into FTDIChannel1Serial and channel B's into
				// FTDIChannel2Serial before the table is built from the config.
				config.ConfigName = device.Serial;
				config.FTDIChannel1Serial = device.SerialA!;
				config.FTDIChannel2Serial = device.SerialB!;

				var table = new M4MotorizedTable(config);

				// A failed Open is followed by Close before null is returned; only a successfully
				// opened table reaches the caller.
				if (table.Open())
					return table;

				table.Close();
				return null;
			});
		}

		/// <summary>
		/// Reads the three characters at index 5 to 7, where ProgramDeviceEEPROMAsync puts the
		/// digits after PH and three letters; PHQRS042 gives 42. A null serial, one shorter than 8
		/// characters, or non-digits there give 0, and only 0 to 999 round-trip, since 1234 is
		/// written as PHQRS1234 and read back as 123.
		/// </summary>
		public int GetSerialNumber(FTDIUtils.FT2232DeviceInfo device)
		{
			var serial = device.Serial;
			if (serial != null && serial.Length >= 8)
			{
				UInt32 value = 0;
				if (UInt32.TryParse(serial.Substring(5, 3), out value))
					return (int)value;
			}

			return 0;
		}

		/// <summary>
		/// Program EEPROM in device asynchronously
		/// </summary>
		public unsafe Task ProgramDeviceEEPROMAsync(FTDIUtils.FT2232DeviceInfo device, string description, int serialNumber)
		{
			return Task.Factory.StartNew(() =>
			{
				var rand = new Random();
				// The serial is PH, three random capital letters and the number padded to three
				// digits, so 7 becomes for example PHKTM007.
				string serial = "PH" + (char)('A' + rand.Next(26)) + (char)('A' + rand.Next(26)) + (char)('A' + rand.Next(26));
				serial += serialNumber.ToString("000");
				RENRIVAN.Hardware.FTDI.FTDIUtils.EEPROMProgramFT2232(device.ChannelADevice, "RENRIVAN", "PH", description, serial);

				// A 28-byte pattern 0 to 27 is written to the user area through unmanaged buffers,
				// since the FTDI calls take raw byte pointers, then read back into readValues;
				// both buffers are freed at the end.
				byte[] readValues = new byte[28];
				byte[] writeValues = new byte[28];

				for (int i = 0; i < writeValues.Length; i++)
					writeValues[i] = (byte)i;

				var writeBuffer = Marshal.AllocHGlobal(writeValues.Length);
				var readBuffer = Marshal.AllocHGlobal(writeValues.Length);

				Marshal.Copy(writeValues, 0, writeBuffer, writeValues.Length);

				FTDIUtils.EEPROMWriteUserAreaFT2232(device.ChannelADevice, (byte*)writeBuffer);
				FTDIUtils.EEPROMReadUserAreaFT2232(device.ChannelADevice, (byte*)readBuffer);

				Marshal.Copy(readBuffer, readValues, 0, readValues.Length);

				Marshal.FreeHGlobal(writeBuffer);
				Marshal.FreeHGlobal(readBuffer);
			});
		}

		public void testReadWrite(FTDIUtils.FT2232DeviceInfo device)
		{
			FTDIUtils.EEPROMReadValues(device.ChannelADevice, 0);
			FTDIUtils.EEPROMReadValues(device.ChannelADevice, 1);
			FTDIUtils.EEPROMReadValues(device.ChannelADevice, 2);
			FTDIUtils.EEPROMReadValues(device.ChannelADevice, 3);
		}

		public void ShowConsole()
		{
			// Attaching to the parent's console is tried first; a new console is allocated only
			// when there is none to attach to.
			if (!AttachConsole(-1))
				AllocConsole();
		}

		/// <summary>
		/// Start the logger
		/// Logger redirects standard console output
		/// </summary>
		public void StartLogger()
		{
			// Only the first call creates the logger and redirects Console.Out to it, so later
			// Console.WriteLine calls here, such as parse errors and the safe-stop notice, go to
			// the logger behind Log.
			if (mLogger == null)
			{
				mLogger = new Logger();
				Console.SetOut(mLogger);
			}
		}

		/// <summary>
		/// Move motor with safety timer that is reset on each call
		/// </summary>
		public void SafeMove(Trinamic5031MotorDriver motor, int timeoutMs)
		{
			// Initialize a timer
			if(mSafeMoveTimer == null)
				mSafeMoveTimer = new System.Threading.Timer((state) =>
				{
					// On timer elapse, stop the current safe motion
					lock (mSafeMoveTimer)
					{
						// The callback holds the same lock as SafeMove, so a stop cannot
						// interleave with re-arming; mSafeMoveMotor stays set after the stop.
						if (mSafeMoveMotor != null)
						{
							Console.WriteLine("**SAFE STOP**");
							mSafeMoveMotor.Stop();
						}
					}
				}, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

			// SafeMove issues no move command itself; it only chooses the guarded motor and arms
			// or disarms a one-shot timer. Calling it with timeoutMs 200 every 100 ms keeps
			// pushing the deadline back; once calls stop, the motor is stopped 200 ms after the
			// last one.
			lock(mSafeMoveTimer)
			{
				// A timeout of zero or less for the motor already guarded releases it and disarms
				// the timer without stopping it.
				if (mSafeMoveMotor == motor && timeoutMs <= 0)
					mSafeMoveMotor = null;
				else
				{
					// Switching to a different motor stops the previously guarded one first, so
					// only one motor is guarded at a time.
					if (mSafeMoveMotor != null && mSafeMoveMotor != motor)
						mSafeMoveMotor.Stop();
					mSafeMoveMotor = motor;
				}


				// A positive timeout arms a single shot with an Infinite period; otherwise the
				// timer is disarmed, as when a new motor is taken with a timeout of zero or less.
				if (mSafeMoveMotor != null && timeoutMs > 0)
					mSafeMoveTimer.Change(timeoutMs, System.Threading.Timeout.Infinite);
				else
					mSafeMoveTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			}
		}




		#endregion

		#endregion

		/***************************************************************************/
		#region Non-public Members


		#region DLL Imports

		// Console pipes

		[DllImport("kernel32.dll")]
		static extern bool AllocConsole();

		/// <summary>
		/// Passing -1 attaches to the parent process's console; a false result makes ShowConsole
		/// fall back to AllocConsole.
		/// </summary>
		[DllImport("kernel32.dll")]
		static extern bool AttachConsole(int pid);

		#endregion

		#endregion

		/***************************************************************************/
		#region Private Members

		// Hidden constructor for singleton
		private ModelMain()
		{
			mLastUsedBoardConfig = GetDefaultBoardConfig();
		}

		private Logger? mLogger;

		private M4MotorizedTable.BoardConfig? mLastUsedBoardConfig;

		/// <summary>
		/// Motor currently guarded by the safe-move timer, or null when none is; read and written
		/// only under the lock on mSafeMoveTimer.
		/// </summary>
		private Trinamic5031MotorDriver? mSafeMoveMotor;
		/// <summary>
		/// Created on the first SafeMove call and kept for the life of the instance; it also serves
		/// as the lock object.
		/// </summary>
		private Timer? mSafeMoveTimer;

		#endregion

	}
}
