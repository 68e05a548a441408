/*
 * Holds the instrument state for the UI and connects it to the camera, a live image feed and a
 * serial device that speaks short "$x" and "!x" text commands. Setting a device property formats a
 * command, with fractional values sent as integers times 100. Replies arrive through
 * HandleSerialReceivedCommandEvent, which matches the command letter, rescales the value and
 * updates the matching property. A one-second timer, started when the port connects, keeps sending
 * queries. Each camera frame updates the bitmap, histogram, frame time and Contrast, and the
 * Contrast change drives ModelLog. Every PropertyChanged event is posted to the
 * SynchronizationContext captured in the constructor.
 */
using System.IO.Ports;
using MireLin.Properties;

namespace MireLin {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows.Media.Imaging;
	using System.Windows.Threading;


	public class ModelMain : INotifyPropertyChanged {
		public int[] HistogramBuffer { get => mHistogramBuffer; }
		public WriteableBitmap BufferBMP { get => mBufferBMP; }
		public float ExposureTime { get => exposureTime; private set { exposureTime = value; NotifyPropertyChanged("ExposureTime"); } }
		public int FrameTime { get => frameTime; private set { frameTime = value; NotifyPropertyChanged("FrameTime"); } }
		public string ImageStorageFolder { get => mImageStorageFolder; set { mImageStorageFolder = value; NotifyPropertyChanged("ImageStorageFolder"); } }
		/// <summary>
		/// Reads and writes the persisted Settings each time and does not use the maxMaxContrast
		/// field.
		/// </summary>
		public float MaxMaxContrast {
			get {
				var settings = new Settings();
				return settings.Max;
			}
			set {
				var settings = new Settings();
				settings.Max = value;
				settings.Save();
				NotifyPropertyChanged("MaxMaxContrast");
			}
		}

		/// <summary>
		/// The getter reloads the field from Settings, so the persisted value takes precedence over
		/// a value assigned earlier.
		/// </summary>
		public float AcceptanceLevel {
			get {
				var settings = new Settings();
				acceptanceLevel = settings.AcceptanceLevel;
				return acceptanceLevel;
			}
			set {
				var settings = new Settings();
				acceptanceLevel = value;
				settings.AcceptanceLevel = value;
				settings.Save();
				NotifyPropertyChanged("AcceptanceLevel");
			}
		}

		public float LaserTemperature { get => laserTemperature; set { laserTemperature = value; NotifyPropertyChanged("LaserTemperature"); } }
		public float LaserTemperatureMax { get => laserTemperatureMax; private set { laserTemperatureMax = value; NotifyPropertyChanged("LaserTemperatureMax"); } }
		public float LaserTemperatureMin { get => laserTemperatureMin; private set { laserTemperatureMin = value; NotifyPropertyChanged("LaserTemperatureMin"); } }
		public float BoardTemperature { get => boardTemperature; set { boardTemperature = value; NotifyPropertyChanged("BoardTemperature"); } }
		public float LaserTargetTemperature {
			get => laserTargetTemperature;
			set {
				if(laserTargetTemperature != value) {
					// Compares the unclamped value and then caps it at 40 before sending. For
					// example, 27.5 sends "$t2750", and 45 is stored as 40 and sends "$t4000".
					laserTargetTemperature = Math.Min(40, value);
					CR.serial.WriteLine("$t" + ((int)(laserTargetTemperature * 100)).ToString() + "\r");
					NotifyPropertyChanged("LaserTargetTemperature");
				}
			}
		}
		public float LaserTargetTempComp { get => laserTargetTempComp; set { laserTargetTempComp = value; NotifyPropertyChanged("LaserTargetTempComp"); } }
		public float LaserTempCompK { get => laserTempCompK; set { laserTempCompK = value; NotifyPropertyChanged("LaserTempCompK"); } }
		public float LaserCurrent { get => laserCurrent; private set { if(laserCurrent != value) { laserCurrent = value; NotifyPropertyChanged("LaserCurrent"); } } }
		/// <summary>
		/// Sends "$l" with the value times 100 but raises no PropertyChanged. The field can also be
		/// seeded from a device reply (case 'l') without any write.
		/// </summary>
		public float RequestedLaserCurrent {
			get => requestedLaserCurrent;
			set {
				if(requestedLaserCurrent != value) {
					requestedLaserCurrent = value;
					CR.serial.WriteLine("$l" + ((int)(requestedLaserCurrent * 100)).ToString() + "\r");
				}
			}
		}
		public float MaxLaserCurrent { get => maxLaserCurrent; set { if(maxLaserCurrent != value) { maxLaserCurrent = value; NotifyPropertyChanged("MaxLaserCurrent"); } } }
		public int SerialNumber { get => serialNumber; set { if(serialNumber != value) { serialNumber = value; NotifyPropertyChanged("SerialNumber"); } } }
		public int FirmwareRevision { get => firmwareRevision; set { if(firmwareRevision != value) { firmwareRevision = value; NotifyPropertyChanged("FirmwareRevision"); } } }

		public string DebugMessage { get => debugMessage; set { debugMessage = value; NotifyPropertyChanged("DebugMessage"); } }

		public float Kp { get => kp; set { kp = value; NotifyPropertyChanged("Kp"); } }
		public float Ki { get => ki; set { ki = value; NotifyPropertyChanged("Ki"); } }
		public float Kd { get => kd; set { kd = value; NotifyPropertyChanged("Kd"); } }
		public float Im { get => im; set { im = value; NotifyPropertyChanged("Im"); } }
		public float Ik { get => ik; set { ik = value; NotifyPropertyChanged("Ik"); } }

		/// <summary>
		/// Only a real change notifies and sends "$j1" or "$j0". A reply for 'j' writes the field
		/// directly, so it does not echo a command back.
		/// </summary>
		public bool IsLaserOn {
			get => isLaserOn;
			set {
				if(isLaserOn != value) {
					isLaserOn = value;
					NotifyPropertyChanged("IsLaserOn");
					if(isLaserOn) {
						CR.serial.WriteLine("$j1\r");
					} else {
						CR.serial.WriteLine("$j0\r");
					}
				}
			}
		}
		public bool IsHWReady { get => isHWReady; set { if(isHWReady != value) { isHWReady = value; NotifyPropertyChanged("IsHWReady"); } } }
		public float Contrast { get => contrast; set { contrast = value; NotifyPropertyChanged("Contrast"); } }
		public float TECOutput { get => tecOutput; private set { tecOutput = value; NotifyPropertyChanged("TECOutput"); } }
		public bool IsDeveloperMode { get => isDeveloperMode; set { if(isDeveloperMode != value) { isDeveloperMode = value; NotifyPropertyChanged("IsDeveloperMode"); } } }
		public List<float> SavedParameterlist {
			get => savedParameterlist;
			// Copies the given values into a new list, so this model does not keep the caller's
			// list (for example the serial event's list).
			private set {
				savedParameterlist = new List<float>();
				foreach(var val in value) {
					var tempval = val;
					savedParameterlist.Add(val);
				}
				NotifyPropertyChanged("SavedParameterlist");
			}
		}
		public int HoursOfLaserON { get => hoursOfLaserON; set { hoursOfLaserON = value; NotifyPropertyChanged("HoursOfLaserON"); } }
		public int HoursOfChipON { get => hoursOfChipON; set { hoursOfChipON = value; NotifyPropertyChanged("HoursOfChipON"); } }
		public int MinimumLifeTemp { get => minimumLifeTemp; set { minimumLifeTemp = value; NotifyPropertyChanged("MinimumLifeTemp"); } }
		public int MaximumLifeTemp { get => maximumLifeTemp; set { maximumLifeTemp = value; NotifyPropertyChanged("MaximumLifeTemp"); } }
		public double PIDreal { get => pidreal; set { pidreal = value; NotifyPropertyChanged("PIDreal"); } }
		public int TimePerLap { get => timePerLap; set { timePerLap = value; NotifyPropertyChanged("TimePerLap"); } }
		public int SampleTime { get => sampleTime; set { sampleTime = value; NotifyPropertyChanged("SampleTime"); } }
		/// <summary>
		/// Send priority makes the dispatcher run ticks ahead of most other queued work on the UI
		/// thread.
		/// </summary>
		private DispatcherTimer mPollTimer = new DispatcherTimer(DispatcherPriority.Send);
		private int[] mHistogramBuffer = new int[256];
		private DateTime mTimeStamp = DateTime.Now;
		private float exposureTime = 0;
		private int frameTime = 0;
		private string mImageStorageFolder;
		private float maxMaxContrast = 0;
		private float acceptanceLevel = 0;
		private float laserTemperature = 0;
		private float laserTemperatureMax = 0;
		private float laserTemperatureMin = 0;
		private float boardTemperature = 0;
		private float laserTargetTemperature = 27;
		private float laserTargetTempComp = 27;
		private float laserTempCompK = 0.0f;
		private float laserCurrent = 35;
		private float requestedLaserCurrent = 0;
		private float maxLaserCurrent = 0;
		private int serialNumber = 0;
		private int firmwareRevision = 0;
		private string debugMessage = "None";
		private float kp = 0;
		private float ki = 0;
		private float kd = 0;
		private float im = 0;
		private float ik = 0;
		private bool isLaserOn = false;
		private bool isHWReady = false;
		private float contrast = 0;
		private float tecOutput = 0;
		private bool isDeveloperMode = false;
		private List<float> savedParameterlist = new List<float>(20);
		/// <summary>
		/// Negative starting values are replaced once the device reports hours through 'A' and 'B'.
		/// </summary>
		private int hoursOfLaserON = -1;
		private int hoursOfChipON = -3;
		/// <summary>
		/// Min starts above max and max starts below min, so the first reported values replace
		/// both.
		/// </summary>
		private int minimumLifeTemp = 200;
		private int maximumLifeTemp = -200;
		private double pidreal = 0;
		private int timePerLap = 0;
		private int sampleTime = 0;


		private LiveFeed mImageFeed = null;
		private WriteableBitmap mBufferBMP = null;

		private SynchronizationContext mEventsContext = null;
		public ModelScan Scan;
		public ModelLog Log;
		public ModelDB DB;

		/// <summary>
		/// Must be constructed on the UI thread so that posted events reach bindings there.
		/// </summary>
		public ModelMain() {
			mEventsContext = SynchronizationContext.Current;
		}
		/// <summary>
		/// Order matters here: ModelLog.Initialize captures the current context, the bitmap must
		/// exist before the feed starts writing frames into it, and the serial reply handler is
		/// attached before FetchLaserValues so that the replies are handled.
		/// </summary>
		public void Initialize() {
			mPollTimer.Tick += HandlePollTimerTick;
			DB = new ModelDB();
			Scan = new ModelScan();
			Scan.Initialize(this);
			Log = new ModelLog();
			Log.Initialize(this);
			mBufferBMP = new WriteableBitmap(CR.Camera.width, CR.Camera.height, 96, 96, System.Windows.Media.PixelFormats.Indexed8, BitmapPalettes.Gray256);

			CR.Camera.SetExposureTime(2);
			CR.Camera.SetGain(3);

			CR.Camera.exposureTimeChanged += HandleCameraExposureTimeChanged;

			mImageFeed = new LiveFeed();
			mImageFeed.NewFrame += HandleNewImageFeedFrame;
			mImageFeed.Start();

			CR.serial.ReceivedCommandEvent += HandleSerialReceivedCommandEvent;
			// Covers a port that is already open when this runs. The poll timer itself starts only
			// in HandleSerialConnected.
			if(CR.serial.isOpen) {
				FetchLaserValues();
			}
			CR.serial.DisconnectedEvent += HandleSerialDisconnected;
			CR.serial.ConnectedEvent += HandleSerialConnected;
			// Items added through the getter raise no notification. The list ends up holding ten
			// zeros.
			SavedParameterlist = new List<float>();
			for(var i = 0; i < 10; i++) {
				SavedParameterlist.Add(0);
			}
		}

		/// <summary>
		/// Stops the scan first, then detaches the frame handler before stopping the feed, so no
		/// frame handler runs on a stopped feed.
		/// </summary>
		public async Task CloseAsync() {
			await Scan.StopScanAsync();
			if(mImageFeed != null) {
				mImageFeed.NewFrame -= HandleNewImageFeedFrame;
				mImageFeed.Stop();
			}
		}

		public void PauseLiveFeed() => mImageFeed.Pause();
		public void ResumeLiveFeed() => mImageFeed.Resume();

		/// <summary>
		/// Assigns requestedLaserCurrent directly, so no notification is raised, and sends the
		/// value as it is rather than times 100 as the property setter does.
		/// </summary>
		public void SetDefaultParameters() {
			CR.serial.WriteLine("$r2130\r");
			CR.serial.WriteLine("$s2995\r");
			CR.serial.WriteLine("$t2500\r");
			CR.serial.WriteLine("$p250\r");
			CR.serial.WriteLine("$i25\r");
			CR.serial.WriteLine("$d0\r");
			CR.serial.WriteLine("$h5700\r");
			requestedLaserCurrent = 5000;
			CR.serial.WriteLine("$l" + requestedLaserCurrent.ToString() + "\r");
			CR.serial.WriteLine("$g0\r");
			CR.serial.WriteLine("$S\r");
		}

		public void StoreParameters() {
			CR.serial.WriteLine("$S\r");
			CR.serial.WriteLine("$L\r");
		}

		/// <summary>
		/// Only queues the queries. The values come back asynchronously through
		/// HandleSerialReceivedCommandEvent.
		/// </summary>
		private void FetchLaserValues() {
			if(CR.serial != null) {
				CR.serial.WriteLine("$L?\r");
				CR.serial.WriteLine("$l?\r");
				CR.serial.WriteLine("$t?\r");
				CR.serial.WriteLine("$p?\r");
				CR.serial.WriteLine("$i?\r");
				CR.serial.WriteLine("$d?\r");
				CR.serial.WriteLine("$c?\r");
				CR.serial.WriteLine("$e?\r");
				CR.serial.WriteLine("$g?\r");
				CR.serial.WriteLine("$h?\r");
				CR.serial.WriteLine("$r?\r");
				CR.serial.WriteLine("$s?\r");
				CR.serial.WriteLine("$m0\r");
				CR.serial.WriteLine("!c?\r");
				CR.serial.WriteLine("!f?\r");
				CR.serial.WriteLine("!g?\r");
				CR.serial.WriteLine("!h?\r");
				CR.serial.WriteLine("!i?\r");
				CR.serial.WriteLine("!k?\r");
				CR.serial.WriteLine("!l?\r");
			}
		}

		/// <summary>
		/// Repeats a subset of the queries every second while connected. Replies to letters with
		/// cases in the reply handler update the live readings.
		/// </summary>
		private void HandlePollTimerTick(object sender, EventArgs e) {
			CR.serial.WriteLine("$b?\r");
			CR.serial.WriteLine("$a?\r");
			CR.serial.WriteLine("$f?\r");
			CR.serial.WriteLine("$n?\r");
			CR.serial.WriteLine("$j?\r");
			CR.serial.WriteLine("$y?\r");
			CR.serial.WriteLine("$z?\r");
			CR.serial.WriteLine("!f?\r");
			CR.serial.WriteLine("!g?\r");
			CR.serial.WriteLine("!h?\r");
			CR.serial.WriteLine("!i?\r");
			CR.serial.WriteLine("!k?\r");
			CR.serial.WriteLine("!l?\r");
		}


		private void HandleSerialConnected() {
			IsHWReady = true;
			FetchLaserValues();
			mPollTimer.Interval = new TimeSpan(0, 0, 1);
			mPollTimer.Start();
		}

		/// <summary>
		/// Only stops polling. IsHWReady keeps its last value.
		/// </summary>
		private void HandleSerialDisconnected() {
			mPollTimer.Stop();
		}

		private void HandleCameraExposureTimeChanged(float value) {
			ExposureTime = value;
		}

		/// <summary>
		/// Assumes values holds at least one entry for every case that reads values[0]. Most values
		/// arrive as integers scaled by 100, so 2534 becomes 25.34, while 's' is divided by 1000
		/// and 'g' and 'r' are used as they are. Letters whose cases are empty are ignored.
		/// </summary>
		private void HandleSerialReceivedCommandEvent(byte Command, List<float> values) {
			switch((char)Command) {
				case 'a':
					BoardTemperature = values[0] / 100;
					break;
				case 'b':
					LaserTemperature = values[0] / 100;
					break;
				case 'c':
					// Writes the field and then notifies unconditionally, so a repeated serial
					// number still raises an event, unlike the property setter.
					serialNumber = (int)values[0];
					NotifyPropertyChanged("SerialNumber");
					break;
				case 'd':
					Kd = values[0] / 100;
					break;
				case 'e':
					FirmwareRevision = (int)values[0];
					break;
				case 'f':
					LaserTargetTempComp = values[0] / 100;
					break;
				case 'g':
					LaserTempCompK = values[0];
					break;
				case 'h':
					MaxLaserCurrent = values[0] / 100;
					break;
				case 'i':
					Ki = values[0] / 100;
					break;
				case 'j':
					isLaserOn = (values[0] == 0) ? false : true;
					NotifyPropertyChanged("IsLaserOn");
					break;
				case 'l':
					LaserCurrent = values[0] / 100;
					// A zero request is replaced by the reported current without sending a
					// command, so the requested value starts from the device's value.
					if(requestedLaserCurrent == 0) {
						requestedLaserCurrent = laserCurrent;
					}
					break;
				case 'n':
					TECOutput = (int)values[0];
					break;
				case 'L':
					// The setter copies the whole reply list, for example the saved parameters.
					SavedParameterlist = values;
					break;
				case 'p':
					Kp = values[0] / 100;
					break;
				case 'r':
					Im = values[0];
					break;
				case 's':
					Ik = values[0] / 1000;
					break;
				case 't':
					// Bypasses the setter so the reply is neither clamped nor sent back as a "$t"
					// command.
					laserTargetTemperature = values[0] / 100;
					NotifyPropertyChanged("LaserTargetTemperature");
					break;
				case 'y':
					LaserTemperatureMax = values[0] / 100;
					break;
				case 'z':
					LaserTemperatureMin = values[0] / 100;
					break;
				case 'A':
					HoursOfChipON = (int)values[0];
					break;
				case 'B':
					HoursOfLaserON = (int)values[0];
					break;
				case 'C':
					PIDreal = values[0];
					break;
				case 'D':
					TimePerLap = (int)values[0];
					break;
				case 'E':
					SampleTime = (int)values[0];
					break;
				case 'F':
					DebugMessage = values[0].ToString();
					break;
				case 'G':
					MinimumLifeTemp = (int)values[0];
					break;
				case 'H':
					MaximumLifeTemp = (int)values[0];
					break;
				case 'I':
					break;
				case 'J':
					break;
				case 'K':
					break;
				case 'k':
					break;
				case 'm':
					break;
				case 'o':
					break;
				case 'q':
					break;
				case 'u':
					break;
				case 'v':
					break;
				case 'w':
					break;
				case 'x':
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// GetFrame fills the bitmap and advances mTimeStamp and contrast through ref. Before minus
		/// after is negative, so it is negated. Only the Milliseconds component (0–999) is kept, so
		/// a 40 ms gap gives 40.
		/// </summary>
		private void HandleNewImageFeedFrame() {
			float contrast = 0;
			DateTime timeStampBefore = mTimeStamp;
			mImageFeed.GetFrame(mBufferBMP, ref mTimeStamp, ref contrast);
			TimeSpan timeDiff = timeStampBefore.Subtract(mTimeStamp);
			Utils.CalculateHistogram(mBufferBMP, mHistogramBuffer);
			FrameTime = -timeDiff.Milliseconds;

			// Set last, after the histogram and frame time, because this change triggers
			// ModelLog.LogTick when logging.
			this.Contrast = contrast;
		}
		protected void NotifyPropertyChanged(string strPropertyName) {
			mEventsContext.Post(p => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p as string)), strPropertyName);
		}
		public event PropertyChangedEventHandler PropertyChanged = null;
	}
}
