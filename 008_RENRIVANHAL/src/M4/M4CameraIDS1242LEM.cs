using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.AccessControl;
using RENRIVAN.Hardware.Utils;
using uEye.Types;
using uEye.Defines;
using uEye.Defines.IO;
using System.Windows.Media;
using RENRIVAN.ImageProcessing;
using System.Drawing;
using uEye;

namespace RENRIVAN.HAL.M4
{
	public class M4CameraIDS1242LEM
	{

		#region Delegates and Events

		public event Action<float> ExposureTimeChanged;
		public event Action<float> GainFactorChanged;
		public event Action CommunicationFailed;

		#endregion

		#region Private Fields

		// Camera object
		private string mUSBDevicePath;
		private uEye.Camera mUEyeCamera;

		// Snapshot memory region
		private UEyeMemory mSnapMemory;

		// State
		private volatile bool mAEThreadStarted = true;
		private bool mIsOpen;
		private bool mIsDisconnected;

		// Configuration
		private bool mUseEventBasedSnapshot;

		// AE thread
		private ManualResetEvent mAEShouldRunEvent = new ManualResetEvent(false);
		private ManualResetEvent mAEIdleEvent = new ManualResetEvent(true);
		private ManualResetEvent mAEWakeupEvent = new ManualResetEvent(false);
		private Thread mAEThread = null;
		private volatile bool mAERunning = false;
		private int mAEPausedCnt = 0;
		private object mAEDeviceLock = new object();
		public bool mAutoGain = false;
		public float mGainFactor;

		#endregion

		#region Constructor

		public M4CameraIDS1242LEM(string usbDevicePath, float minimumExposureTimeMs = 0.2f, float maximumExposureTimeMs = 30, bool useEventBasedSnapshot = false)
		{
			// Store parameters
			mUSBDevicePath = usbDevicePath;
			mUEyeCamera = new uEye.Camera();

			MirrorRightLeft = false;

			// Default config
			PixelClock = 10;
			mExposureTimeMs = 3;
			mAutoExposure = false;
			mUseEventBasedSnapshot = useEventBasedSnapshot;

			MinimumExposureTimeMs = minimumExposureTimeMs;
			MaximumExposureTimeMs = maximumExposureTimeMs;
		}

		#endregion

		#region Properties

		public string SerialNumber { get; private set; }

		public string ModelName { get; private set; }

		public int ImageWidth { get; private set; }

		public int ImageHeight { get; private set; }

		public float PixelSizeUm { get; private set; }

		public PixelFormat PixelFormat { get; private set; }

		public int RequiredBufferSizeBytes { get; private set; }

		public bool AutoGain
		{
			get { return mAutoGain; }
			set
			{
				if (mAutoGain != value)
				{
					mAutoGain = value;
				}
			}
		}

		public float MinimumGainFactor { get => 1.0f; }

		public float MaximumGainFactor { get => 4.0f; }

		public float GainFactor
		{
			get
			{
				return mGainFactor;
			}
			set
			{
				if (mGainFactor != value)
				{
					mGainFactor = value;
					// The value is clamped to the 1.0 to 4.0 range before storing. It reaches the
					// camera as a percentage from 100 to 400, and only when AutoGain is off and
					// the camera is usable.
					if (mGainFactor < MinimumGainFactor) mGainFactor = MinimumGainFactor;
					if (mGainFactor > MaximumGainFactor) mGainFactor = MaximumGainFactor;

					if (!AutoGain && mIsOpen && !mIsDisconnected)
					{
						lock (mAEDeviceLock)
						{
							// convert to gain in % (100 to 400)
							int gain = (int)Math.Round(100.0f * mGainFactor);
							if (gain < 100)
								gain = 100;
							else if (gain > 400)
								gain = 400;

							// Set the gain master range
							mUEyeCamera.Gain.Hardware.Factor.SetMaster(gain);
						}
					}
					if (GainFactorChanged != null) GainFactorChanged(mGainFactor);
				}
			}
		}

		private float mExposureTimeMs;
		public float ExposureTimeMs
		{
			get
			{
				return mExposureTimeMs;
			}
			set
			{
				if (mExposureTimeMs != value)
				{
					mExposureTimeMs = value;
					// The value is clamped to the range fixed at construction. The camera is
					// written only outside auto mode, because there the AE thread writes it.
					if (mExposureTimeMs < MinimumExposureTimeMs) mExposureTimeMs = MinimumExposureTimeMs;
					if (mExposureTimeMs > MaximumExposureTimeMs) mExposureTimeMs = MaximumExposureTimeMs;

					// Update camera if not in auto exposure mode.
					if (!AutoExposure && mIsOpen && !mIsDisconnected)
					{
						lock (mAEDeviceLock)
						{
							mUEyeCamera.Timing.Exposure.Set(mExposureTimeMs);
						}
					}

					if (ExposureTimeChanged != null) ExposureTimeChanged(mExposureTimeMs);
				}
			}
		}

		public double FrameRate
		{
			set
			{
				if (!mIsOpen || mIsDisconnected)
					return;

				mUEyeCamera.Timing.Framerate.Set(value);
			}
		}

		private bool mAutoExposure;
		public bool AutoExposure
		{
			get { return mAutoExposure; }
			set
			{
				if (mAutoExposure != value)
				{
					mAutoExposure = value;
					if (mIsOpen && !mIsDisconnected)
					{
						if (mAutoExposure)
							ResumeAE();
						else
							PauseAE();
					}
				}
			}
		}

		public int PixelClock
		{
			get;
			set;
		}

		public float MinimumExposureTimeMs
		{
			get;
			private set;
		}

		public float MaximumExposureTimeMs
		{
			get;
			private set;
		}

		private bool mMirrorRightLeft;
		public bool MirrorRightLeft
		{
			get => mMirrorRightLeft;
			set
			{
				mMirrorRightLeft = value;
				// RopEffectMode.LeftRight is probably a bug, but works
				mUEyeCamera.RopEffect.Set(RopEffectMode.LeftRight, mMirrorRightLeft);
			}
		}

		#endregion

		#region Public Methods

		// Open the camera. 
		public bool Open()
		{
			if (mIsOpen)
			{
				// Already open.
				return true;
			}

			try
			{
				if (!OpenCamera()) { Console.WriteLine("IDSuEye: Open camera failed."); return false; }
				if (!InitializeCamera()) { Console.WriteLine("IDSuEye: Camera initialization failed."); CloseCamera(); return false; }
				if (!TestCapture()) { Console.WriteLine("IDSuEye: Initial capture test failed."); CloseCamera(); return false; }

				// The flags are set before the AE thread starts so that ResumeAE and the property
				// setters see an open camera.
				mIsDisconnected = false;
				mIsOpen = true;
				StartAEThread();
				if (mAutoExposure)
					ResumeAE();
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine("IDSuEye: Error on open: " + e.Message);
				// On an exception after the AE thread has started, it must be joined before
				// CloseCamera frees the memory it copies from.
				StopAEThread();
				CloseCamera();
			}

			return false;
		}

		// Close the camera.
		public void Close()
		{
			if (!mIsOpen)
				return;

			try
			{
				// The AE thread is stopped before the camera exits, so it never touches freed
				// snapshot memory.
				StopAEThread();
				CloseCamera();
			}
			catch (Exception e)
			{
				Console.WriteLine("IDSuEye: Error on close: " + e.Message);
			}

			mIsDisconnected = false;
			mIsOpen = false;
		}

		// Capture a single snapshot synchronously. This should only be called after Open().
		public bool TakeSnapshot(IntPtr buffer, bool waitForAutoExposure)
		{
			if (buffer == IntPtr.Zero)
				throw new ArgumentNullException("buffer");

			if (mIsDisconnected || !mIsOpen)
				return false;

			// Stop AE acquisition thread while we take a picture
			PauseAE();

			try
			{
				// Picture taking loop. May loop multiple times while waiting for auto exposure.
				float exp = ExposureTimeMs;
				float expChange = 0;
				int aeIterations = 0;
				int retry = 5;
				// The timeout grows with exposure so long exposures still fit. Example: 1000 ms
				// gives max(4000, 5 * 1000) = 5000 ms; 30 ms gives 4000 ms.
				int timeoutMs = Math.Max(4000, (int)(retry * exp)); // Timeout should accomodate exposure time such that 5 trials should contain at least 1 id exp is 1000ms.
				do
				{
					bool snapOK = false;
					if (!mUseEventBasedSnapshot)
						snapOK = FreezeImage(buffer, retry, timeoutMs);
					else
						snapOK = FreezeImageEvent(buffer, timeoutMs);

					// A failed snapshot marks the camera disconnected and stops AE. Every later
					// call returns false until Close and Open run again.
					if (!snapOK)
					{
						// Camera was likely disconnected. Stop everything.
						mIsDisconnected = true;
						StopAEThread();
						if (CommunicationFailed != null)
							CommunicationFailed();
						return false;
					}

					// AE calculation, sync
					if (AutoExposure & waitForAutoExposure)
					{
						float newExp = CalculateAutoExposure(exp, buffer);
						expChange = Math.Abs(newExp - exp);
						exp = newExp;
						// If the exposure changed, update it on the camera
						if (expChange > 0)
						{
							mUEyeCamera.Timing.Exposure.Set(exp);
						}
						aeIterations++;
					}
				} while (waitForAutoExposure && (expChange > 0.05 && aeIterations <= 50)); // Loop while exposure changes too much and while number of iterations not exceeded

				// If we reached the limit we are likely too close to a saturation point where exposure jumps between 2 values.
				if (aeIterations > 50)
				{
					Console.WriteLine("IDSuEye: Timed out waiting for stable exposure. Light fluctuating?");
				}

				// Make sure mExposureTimeMs/MinExp/MaxExp stays in sync
				ExposureTimeMs = exp;
				return true;
			}
			finally
			{
				// Restart AE acquisition thread
				ResumeAE();
			}
		}

		// Notify the camera that it has been disconnected (physically). Proper cleanup will follow.
		public void NotifyDeviceDisconnected()
		{
			if (mIsOpen && !mIsDisconnected)
			{
				StopAEThread();
				CloseCamera();
				mIsDisconnected = true;
			}
		}

		// Read contents of the EEPROM
		public byte[] ReadEEPROM()
		{
			lock (mAEDeviceLock)
			{
				byte[] ret;
				if (mUEyeCamera.PersistentMemory.Read(out ret) == 0)
					return ret;
				return null;
			}
		}

		// Write to the EEPROM
		public bool WriteEEPROM(byte[] data, uint offset = 0)
		{
			// At most 64 bytes can be written: offset plus length must not exceed 64. The sum is
			// computed as long so a large offset cannot overflow.
			if (data == null || ((long)offset) + data.Length > 64)
				throw new ArgumentException();
			lock (mAEDeviceLock)
			{
				return mUEyeCamera.PersistentMemory.Write(data, offset) == 0;
			}
		}

		// Set the direction of a GPIO pin, either generic input or generic output
		public bool SetGPIOConfig(int pin, bool output)
		{
			if (pin != 1 && pin != 2)
				throw new ArgumentException();
			GPIO gpio = pin == 1 ? GPIO.Gpio_1 : GPIO.Gpio_2;
			GPIOConfiguration conf = output ? GPIOConfiguration.GenericOutput : GPIOConfiguration.GenericInput;
			lock (mAEDeviceLock)
			{
				return mUEyeCamera.IO.Gpio.SetConfiguration(gpio, conf) == 0;
			}
		}

		// Set the flash output (GPIO2). Requires SetGPIOConfig(2, true);
		public bool SetGPIOPin(int pin, bool high)
		{
			if (pin != 1 && pin != 2)
				throw new ArgumentException();
			GPIO gpio = pin == 1 ? GPIO.Gpio_1 : GPIO.Gpio_2;
			lock (mAEDeviceLock)
			{
				// Driving a pin also switches it to generic output, with the level given.
				return mUEyeCamera.IO.Gpio.SetConfiguration(gpio, GPIOConfiguration.GenericOutput, high ? State.High : State.Low) == 0;
			}
		}

		// Read the state of a GPIO pin for high
		public bool ReadGPIOPinHigh(int pin)
		{
			if (pin != 1 && pin != 2)
				throw new ArgumentException();
			GPIO gpio = pin == 1 ? GPIO.Gpio_1 : GPIO.Gpio_2;
			GPIOConfiguration _dummyConfig;
			State dummyState;
			State retState;
			lock (mAEDeviceLock)
			{
				if (mUEyeCamera.IO.Gpio.GetConfiguration(gpio, out _dummyConfig, out dummyState, out retState) == 0)
					return retState == State.High;
			}
			return false;
		}

		// Read the state of a GPIO pin for low
		public bool ReadGPIOPinLow(int pin)
		{
			if (pin != 1 && pin != 2)
				throw new ArgumentException();
			GPIO gpio = pin == 1 ? GPIO.Gpio_1 : GPIO.Gpio_2;
			GPIOConfiguration _dummyConfig;
			State dummyState;
			State retState;
			lock (mAEDeviceLock)
			{
				if (mUEyeCamera.IO.Gpio.GetConfiguration(gpio, out _dummyConfig, out dummyState, out retState) == 0)
					return retState == State.Low;
			}
			return false;
		}

		public bool SetFlashOutput(bool high)
		{
			lock (mAEDeviceLock)
			{
				return mUEyeCamera.IO.Flash.SetMode(high ? FlashMode.ConstantHigh : FlashMode.ConstantLow) == 0;
			}
		}

		// Check if IDS driver version is OK.
		static public bool CheckIDSDriverVersionOK(out string version)
		{
			version = string.Empty;
			try
			{
				var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "drivers", "ueye_boot_64.sys"));
				if (versionInfo != null)
				{
					// Driver 4.94 or newer is required. A missing or unreadable file returns
					// false, but missing version info passes.
					if (versionInfo.FileMajorPart < 4 || (versionInfo.FileMajorPart == 4 && versionInfo.FileMinorPart < 94))
						return false;
				}
			}
			catch { return false; }
			return true;
		}

		#endregion

		#region Private Methods

		// Open UEye device
		private bool OpenCamera()
		{
			CameraInformation? optionalCamInfo = USBDevicePathToIDSCameraInfo(mUSBDevicePath);
			if (!optionalCamInfo.HasValue)
				return false;

			// Initialize the camera handle from the found camera ID
			if (mUEyeCamera.Init((int)(optionalCamInfo.Value.DeviceID | (uint)DeviceEnumeration.UseDeviceId)) != Status.Success)
				return false;

			// Get camera info
			SerialNumber = optionalCamInfo.Value.SerialNumber;
			ModelName = optionalCamInfo.Value.Model;

			return true;
		}

		// Set up the camera
		private bool InitializeCamera()
		{
			// Make sure the uEye DLL does not kill our process on errors
			mUEyeCamera.Device.SetEnableAutoExit(true);

			// Don't show anything on the camera
			mUEyeCamera.Display.Mode.Set(uEye.Defines.DisplayMode.DiB);

			// Get pixel size
			SensorInfo sensorInfo;
			mUEyeCamera.Information.GetSensorInfo(out sensorInfo);
			// Dividing the sensor-reported size by 100 gives the value in µm.
			PixelSizeUm = sensorInfo.PixelSize / 100f;

			// Set pixel format
			mUEyeCamera.PixelFormat.Set(ColorMode.Mono8);
			PixelFormat = PixelFormats.Gray8;
			ImageWidth = 1024;
			ImageHeight = 1024;

			// Set range of camera AOI
			uEye.Types.Range<Int32> imageWidthRange;
			uEye.Types.Range<Int32> imageHeightRange;
			mUEyeCamera.Size.AOI.GetSizeRange(out imageWidthRange, out imageHeightRange);

			// Set camera AOI to center the 1024x1024 image we need
			mUEyeCamera.Size.AOI.Set((imageWidthRange.Maximum - ImageWidth)/2, (imageHeightRange.Maximum - ImageHeight)/2, ImageWidth, ImageHeight);

			// Software trigger
			mUEyeCamera.Trigger.Set(uEye.Defines.TriggerMode.Software);
			
			// Accelerates camera (increases max. frame rate, reduces max. exposure by 25%)
			mUEyeCamera.Timing.PixelClock.Set(PixelClock);
			mUEyeCamera.Device.Feature.ShutterMode.Set(Shuttermode.Global);

			// Use camera hardware gain AutoFeature
			mUEyeCamera.AutoFeatures.Sensor.Gain.SetEnable(true);
			// Disable Hardware boost - software only exeeds 254
			mUEyeCamera.Gain.Hardware.Boost.SetEnable(false);

			// Disable hardware gamma - we do gamma in the shader, but reduce blacklevel
			mUEyeCamera.Gamma.Hardware.SetEnable(false);
			mUEyeCamera.BlackLevel.Set(BlackLevelMode.Auto);

			// Disable software AE (will be run on separate thread later)
			mUEyeCamera.AutoFeatures.Software.Shutter.Enabled = false;

			// Default exposure setting
			mUEyeCamera.Timing.Exposure.Set(mExposureTimeMs);

			// Configure GPIOs
			mUEyeCamera.IO.Gpio.SetConfiguration(GPIO.Gpio_1, GPIOConfiguration.GenericInput);
			mUEyeCamera.IO.Gpio.SetConfiguration(GPIO.Gpio_2, GPIOConfiguration.GenericInput);
			mUEyeCamera.IO.Flash.SetMode(FlashMode.ConstantLow);

			// Allocate memory buffers, configure.
			if (!AllocateUEyeMemory(ref mSnapMemory, ImageWidth, ImageHeight, PixelFormat.BitsPerPixel))
				return false;
			mUEyeCamera.Memory.SetActive(mSnapMemory.ID);

			// Rounds bits per pixel up to whole bytes. For Mono8, 1024 * 1024 * 1 = 1048576 bytes,
			// the minimum size for buffers passed to TakeSnapshot.
			RequiredBufferSizeBytes = ImageWidth * ImageHeight * ((PixelFormat.BitsPerPixel + 7) / 8);

			return true;
		}

		//Check if camera works 
		private bool TestCapture()
		{
			IntPtr testBuf = IntPtr.Zero;

			try
			{
				testBuf = Marshal.AllocHGlobal(RequiredBufferSizeBytes);

				if (!FreezeImage(testBuf, 5, 4000))               
					return false;
	
				return true;
			}
			finally
			{
				Marshal.FreeHGlobal(testBuf);
			}
		}

		// Cleanup after camera
		private void CloseCamera()
		{
			FreeUEyeMemory(ref mSnapMemory);
			mUEyeCamera.Exit();
		}

		// Given the path information from WMI device, returns the uEye camer information
		private CameraInformation? USBDevicePathToIDSCameraInfo(string usbDevicePath)
		{
			// Get camera list
			CameraInformation[] cameraList;

			if (uEye.Info.Camera.GetCameraList(out cameraList) != Status.Success || cameraList.Length <= 0)
				return null;

			// Expects a '#'-separated device path with at least three parts, where the first part
			// starts with a 4-character prefix. Other input throws. The result uses backslashes in
			// the form stored under the registry key below.
			string[] usbPathParts = usbDevicePath.Split('#');
			string usbPathStr = usbPathParts[0].Substring(4) + "\\" + usbPathParts[1] + "\\" + usbPathParts[2];
			
			// Find the matching camera in our camera list
			using (RegistryKey cameraIDKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ueye\Enum", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
			{
				if (cameraIDKey == null)
					return null;

				// The registry value names are matched to the camera-list order by index, so list
				// position i is taken as the device ID under value name "i".
				for (int i = 0; i < cameraList.Length; i++)
				{
					// Get the path for that device ID
					string devIDtoPath = cameraIDKey.GetValue(i.ToString()) as string;
					if (devIDtoPath != null)
					{
						// Search for match
						if (usbPathStr.Equals(devIDtoPath, StringComparison.InvariantCultureIgnoreCase))
						{
							return cameraList[i];
						}
					}
				}
			}

			// No match
			return null;
		}

		// Allocate UEye memory
		private bool AllocateUEyeMemory(ref UEyeMemory memory, int width, int height, int bpp)
		{
			if (memory.Allocated)
				throw new ArgumentException("Already allocated");

			try
			{
				if (mUEyeCamera.Memory.Allocate(width, height, bpp, out memory.ID) == 0)
				{
					memory.Allocated = true;
					memory.Length = width * height * ((bpp + 7) / 8);

					if (mUEyeCamera.Memory.ToIntPtr(memory.ID, out memory.Ptr) != 0)
					{
						FreeUEyeMemory(ref memory);
						return false;
					}

					return true;
				}
			}
			catch
			{
				FreeUEyeMemory(ref memory);
			}

			return false;
		}

		// Free UEye memory
		private void FreeUEyeMemory(ref UEyeMemory memory)
		{
			if (memory.Allocated)
			{
				mUEyeCamera.Memory.Free(memory.ID);
				memory.Ptr = IntPtr.Zero;
				memory.Length = 0;
				memory.Allocated = false;
			}
		}

		// Wait for image to be captured by camera  
		private bool FreezeImage(IntPtr buffer, int retries, int timeoutMs)
		{
			// retries is the total number of attempts: the loop runs at least once even when
			// retries is 0 or 1.
			if (retries < 0)
				retries = 0;

			// Used to check for stale image return
			uint crcBefore;
			mUEyeCamera.Memory.Lock(mSnapMemory.ID);
			crcBefore = HWUtils.CRC32(mSnapMemory.Ptr, mSnapMemory.Length);
			mUEyeCamera.Memory.Unlock(mSnapMemory.ID);

			int retry = 0;
			Status status;
			bool finished;
			do
			{
				finished = false;
				bool timedOut = false;
				retry++;

				// Trigger camera.
				status = mUEyeCamera.Acquisition.Freeze(DeviceParameter.DontWait);
				if (status != Status.Success)
					Console.WriteLine("IDSuEye: Freeze returned error: " + status);

				// To timeout
				DateTime timeStarted = DateTime.Now;

				// Wait for camera to finish acquisition
				while (status == Status.Success && !finished && !timedOut)
				{
					status = mUEyeCamera.Acquisition.IsFinished(out finished);
					if (status != Status.Success)
						Console.WriteLine("IDSuEye: IsFinished returned error: " + status + "(" + status + ")");

					// Timeout
					timedOut = (DateTime.Now - timeStarted) > TimeSpan.FromMilliseconds(timeoutMs);
				}

				if (!finished && timedOut)
				{
					Console.WriteLine("IDSuEye: Timed out.");
					// In a do-while, continue jumps to the loop condition, so a timeout uses up
					// one attempt.
					continue;
				}

				// Extra check - detect stale image
				if (finished)
				{
					mUEyeCamera.Memory.Lock(mSnapMemory.ID);
					if (HWUtils.CRC32(mSnapMemory.Ptr, mSnapMemory.Length) == crcBefore)
					{
						// Stale image returned - retry now
						Console.WriteLine("IDSuEye: Stale image returned (sum " + HWUtils.SumImage(mSnapMemory.Ptr, mSnapMemory.Length) + ")?");
						Console.WriteLine("IDSuEye: FreezeImage failed.");
						LogCaptureStatusErrors();
						// Cleared so the loop tries again. The buffer is unlocked below before the
						// next trigger.
						finished = false;
					}
					mUEyeCamera.Memory.Unlock(mSnapMemory.ID);
				}
			} while (!finished && retry < retries);

			if (!finished)
			{
				Console.WriteLine("IDSuEye: FreezeImage failed.");
				LogCaptureStatusErrors();
				return false;
			}
			if (retry > 1)
				Console.WriteLine("IDSuEye: FreezeImage needed " + retry + " attempts to return a valid image");

			// Copy into destination buffer.
			mUEyeCamera.Memory.Lock(mSnapMemory.ID);
			mUEyeCamera.Memory.CopyImageMem(mSnapMemory.Ptr, mSnapMemory.ID, buffer);
			mUEyeCamera.Memory.Unlock(mSnapMemory.ID);

			return true;
		}

		// New blocking snapshot which is based on events. Not operational yet.
		private bool FreezeImageEvent(IntPtr buffer, int timeoutMs)
		{
			Status status = Status.NoSuccess;
			var tcs = new TaskCompletionSource<bool>();

			EventHandler handler = (sender, e) =>
			{
				status = mUEyeCamera.Memory.Lock(mSnapMemory.ID);
				if (status != Status.Success)
					Console.WriteLine("M4CameraDS1242LEM: Memory Lock failed with status: " + status);

				Console.WriteLine("Got frame event: ");
				ImageInfo info;
				status = mUEyeCamera.Information.GetImageInfo(mSnapMemory.ID, out info);

				if (status != Status.Success)
					Console.WriteLine("M4CameraDS1242LEM: GetImageInfo call failed with status: " + status);
				Console.WriteLine("   Image info: " + info.FrameNumber + ", " + info.TimestampTick);


				status = mUEyeCamera.Memory.CopyImageMem(mSnapMemory.Ptr, mSnapMemory.ID, buffer);
				if (status != Status.Success)
					Console.WriteLine("M4CameraDS1242LEM: CopyImageMem failed with status: " + status);

				status = mUEyeCamera.Memory.Unlock(mSnapMemory.ID);
				if (status != Status.Success)
					Console.WriteLine("M4CameraDS1242LEM: Memory unlock failed with status: " + status);

				tcs.TrySetResult(true);
			};
			
			// Can't change event with a lock 

			mUEyeCamera.EventFrame += handler;
			bool ok = false;

			try
			{
				// Retry trigger
				int retry = 0;
				int retries = 3;
				do
				{ 
					// Trigger camera.
					status = mUEyeCamera.Acquisition.Freeze(timeoutMs);
					retry++;
					if (status == Status.TransferError) // "TRANSFER_ERROR"
						Console.WriteLine("IDSuEye: Warning TRANSFER_ERROR #" + retry);
				} while (retry <= retries && status == Status.TransferError);

				// Transfer error - happens very rarely.
				if (status != Status.Success)
					Console.WriteLine("IDSuEye: Freeze returned error: " + status);

				ok = tcs.Task.Wait(timeoutMs);
				if (!ok)
					Console.WriteLine("M4CameraDS1242LEM: Freeze image task not completed within allowed time (" + timeoutMs + "ms)");
			}
			finally
			{
				// Can't change event with a lock
				mUEyeCamera.EventFrame -= handler;
			}

			return ok;
		}

		// Returns a new auto exposure based on the over- and underexposure pixel counts
		private unsafe float CalculateAutoExposure(float exp, IntPtr image)
		{
			int pixelCount = ImageWidth * ImageHeight;
			int overExp = 0, nearOverExp = 0;
			int underExp = 0, maxUnderExp = 0;

			byte* buffer = (byte*)image.ToPointer();
			for (int i = 0; i < pixelCount; i++, buffer++)
			{
				if (*buffer > 225)
				{
					nearOverExp++;
					if (*buffer > 245)
						overExp++;
				}
				else if (*buffer < 30)
				{
					underExp++;
					if (*buffer < 10)
						maxUnderExp++;
				}
			}

			// Increase exposure if hardly any pixels are saturated, reduce it if too many are
			if (overExp < ((pixelCount * 0.00001) + 1))
			{
				// Takes the fast step up only when no pixel is above 225.
				exp = AdjustExposure(exp, true, (nearOverExp == 0));
				if (exp > MaximumExposureTimeMs)
					exp = MaximumExposureTimeMs;
			}
			else if (overExp > ((pixelCount * 0.00002) + 1))
			{
				// Takes the fast step down when more than 0.1% of pixels (1048 here) are over 245.
				exp = AdjustExposure(exp, false, (overExp > (pixelCount * 0.001)));
				if (exp < MinimumExposureTimeMs)
					exp = MinimumExposureTimeMs;
			}

			return exp;
		}

		// Calculate a new exposure time for the next snapshot
		private float AdjustExposure(float exp, bool up, bool fast)
		{
			// Step sizes: below 10 ms, 0.5 ms fast or 0.03 ms slow. From 10 ms up, a tenth or a
			// fiftieth of the current value. Example: 20 ms gives 2 ms fast or 0.4 ms slow.
			float ms;
			if (fast)
			{
				if (exp < 10)
					ms = 0.5f;
				else
					ms = exp / 10;
			}
			else
			{
				if (exp < 10)
					ms = 0.03f;
				else
					ms = exp / 50;
			}
			exp += up ? ms : -ms;
			return exp;
		}

		// Start AE thread
		private void StartAEThread()
		{
			if (mAEThread == null)
			{
				mAEThreadStarted = true;
				// Starts with one pause held, so the thread stays idle until a ResumeAE; Open
				// issues that ResumeAE only when AutoExposure is on.
				mAEPausedCnt = 1;
				mAERunning = false;
				mAEShouldRunEvent.Reset();
				mAEIdleEvent.Set();
				mAEThread = new Thread(AEThread);
				mAEThread.Start();
			}
		}

		// Stop AE thread
		private void StopAEThread()
		{
			if (mAEThread != null)
			{
				// Clearing both flags and setting both events releases the thread from either
				// wait, so Join cannot hang while AE is paused or sleeping.
				mAEThreadStarted = false;
				mAERunning = false;
				mAEShouldRunEvent.Set();
				mAEWakeupEvent.Set();
				mAEThread.Join();
				mAEThread = null;
			}
		}

		// Pause the AE thread. PauseAE() can be called multiple times. Wait for the thread to finish what it's doing
		// currently.
		private void PauseAE()
		{
			if (mAEThread != null)
			{
				// Pauses nest: each PauseAE needs a matching ResumeAE, and AE runs again only when
				// the count returns to zero.
				mAEPausedCnt++;
				mAERunning = false;
				mAEShouldRunEvent.Reset();
				mAEWakeupEvent.Set();
				// Blocks until the AE thread has left its inner loop, so the caller has sole use
				// of the camera and the shared snapshot memory afterwards.
				mAEIdleEvent.WaitOne();
			}
		}

		// Resume the AE thread.
		private void ResumeAE()
		{
			if (mAEThread != null)
			{
				// The count never drops below zero, so an extra ResumeAE cannot make a later
				// PauseAE ineffective.
				if (mAEPausedCnt > 0)
					mAEPausedCnt--;
				if (mAEPausedCnt == 0)
				{
					mAERunning = true;
					mAEShouldRunEvent.Set();
				}
			}
		}

		// Main AE thread function.
		private void AEThread()
		{
			// Sized for 1024x1024 Mono8: 1024 * 1024 * 8 / 8 = 1048576 bytes. This matches
			// RequiredBufferSizeBytes only while the bits per pixel are a multiple of 8.
			IntPtr buf = Marshal.AllocHGlobal((ImageWidth * ImageHeight * PixelFormat.BitsPerPixel) / 8);

			if (buf == IntPtr.Zero)
			{
				Console.WriteLine("IDSuEye: Failed to allocate AE buffer.");
				return;
			}


			Console.WriteLine("IDSuEye: AE thread starting.");

			try
			{
				while (mAEThreadStarted)
				{
					// Wait until we are allowed to run
					mAEShouldRunEvent.WaitOne();
					// Cleared before any device work so PauseAE blocks on mAEIdleEvent until this
					// pass ends and the event is set again below.
					mAEIdleEvent.Reset();

					DbgAE("AE is awake");

					// Loop while we should run
					while (mAERunning)
					{
						// Reset timer that makes us "sleep" (should block until we are woken up by a PauseAE() call)
						mAEWakeupEvent.Reset();
						mAEWakeupEvent.WaitOne(250);

						// Break out if someone just paused AE
						if (!mAERunning)
							break;

						Status status;

						// Take the picture
						bool finished = false;
						lock (mAEDeviceLock)
						{
							status = mUEyeCamera.Acquisition.Freeze(DeviceParameter.DontWait);
							// This wait ends when the capture finishes, a call fails, AE is paused
							// or the same 4000 ms timeout as the initial capture test passes.
							DateTime timeStarted = DateTime.Now;
							while (status == Status.Success && !finished && mAERunning && (DateTime.Now - timeStarted) < TimeSpan.FromMilliseconds(4000))
							{
								status = mUEyeCamera.Acquisition.IsFinished(out finished);
							}

							// Copy into the local buffer
							if (finished && mAERunning && status == Status.Success)
							{
								mUEyeCamera.Memory.Lock(mSnapMemory.ID);
								mUEyeCamera.Memory.CopyImageMem(mSnapMemory.Ptr, mSnapMemory.ID, buf);
								mUEyeCamera.Memory.Unlock(mSnapMemory.ID);
							}
						}

						if (finished && mAERunning && status == Status.Success)
						{
							// Calculate the new exposure
							float newExp = CalculateAutoExposure(ExposureTimeMs, buf);
							if (newExp != ExposureTimeMs)
							{
								DbgAE("AE: " + newExp + " ms");

								// Set the new exposure
								ExposureTimeMs = newExp;
								lock (mAEDeviceLock)
								{
									mUEyeCamera.Timing.Exposure.Set(ExposureTimeMs);
								}
							}
						}
					}

					DbgAE("AE going idle");

					// Flag AE thread as NOT running
					mAEIdleEvent.Set();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("IDSuEye: AE thread caught exception: " + e);
			}
			finally
			{
				Marshal.FreeHGlobal(buf);
				// Flag AE thread as NOT running, so PauseAE cannot block after the thread ends
				mAEIdleEvent.Set();
			}

			Console.WriteLine("IDSuEye: AE thread exiting.");
		}

		/// <summary>
		/// Debug hook for AE tracing; the body is empty, so the calls have no effect.
		/// </summary>
		private void DbgAE(string s)
		{
		}

		private void LogCaptureStatusErrors()
		{
			CaptureStatus status;
			mUEyeCamera.Information.GetCaptureStatus(out status);

			// Each group may be null. The ?. checks below then compare null with 0, which is true,
			// so the line prints an empty value.
			if ((object)status.Api == null)
				Console.WriteLine("IDSuEye: Cannot get api status");
            
			if ((object)status.Device == null)
				Console.WriteLine("IDSuEye: Cannot get device status");

			if ((object)status.Driver == null)
				Console.WriteLine("IDSuEye: Cannot get driver status");

			if ((object)status.Usb == null)
				Console.WriteLine("IDSuEye: Cannot get USB status");

			if (status.Api?.ConversionFailed > 0) Console.WriteLine("IDSuEye:   Api.ConversionFailed: " + status.Api?.ConversionFailed);
			if (status.Api?.ImageLocked != 0) Console.WriteLine("IDSuEye:   Api.ImageLocked: " + status.Api?.ImageLocked);
			if (status.Api?.NoDestMem != 0) Console.WriteLine("IDSuEye:   Api.NoDestMem: " + status.Api?.NoDestMem);

			if (status.Device?.FrameCaptureFailed != 0) Console.WriteLine("IDSuEye:   Device.FrameCaptureFailed: " + status.Device?.FrameCaptureFailed);
			if (status.Device?.MissedImages != 0) Console.WriteLine("IDSuEye:   Device.MissedImages: " + status.Device?.MissedImages);
			if (status.Device?.Timeout != 0) Console.WriteLine("IDSuEye:   Device.Timeout: " + status.Device?.Timeout);

			if (status.Driver?.DeviceNotReady != 0) Console.WriteLine("IDSuEye:   Driver.DeviceNotReady: " + status.Driver?.DeviceNotReady);
			if (status.Driver?.OutOfBuffer != 0) Console.WriteLine("IDSuEye:   Driver.OutOfBuffer: " + status.Driver?.OutOfBuffer);

			if (status.Usb?.TransferFailed != 0) Console.WriteLine("IDSuEye:   USB.TransferFailed: " + status.Usb?.TransferFailed);

			if (status.DevTimeout > 0) Console.WriteLine("IDSuEye:   DevTimeout: " + status.DevTimeout);
		}

		#endregion

		#region Internal Structures

		// Structure for managing acquisition memory
		private struct UEyeMemory
		{
			/// <summary>
			/// This is a value type: it must be passed by ref, as the helpers do, or changes to it
			/// are lost.
			/// </summary>
			public int ID;
			public IntPtr Ptr;
			public int Length;
			public bool Allocated;
		}
		#endregion
	}
}
