/*
 * Drives a microscope-style main unit made of a camera, a motorized stage and an optional
 * fluorescence module, either on real hardware or in emulation. OpenHardware opens the parts in a
 * fixed order: camera, then main-unit checks and storage, then stage, then FLS module. Main-unit
 * serial, humidity flags and the LED all go through the camera, so the camera must be open first.
 * Disconnect notifications, event posting and LED state share the base-class mutex and event queue
 * with the child components. InitializeHardwareAsync homes the stage while a background task
 * blinks the LED, then restores the LED state.
 */
using RENRIVAN.Common;
using RENRIVAN.ImageProcessing;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows;

namespace RENRIVAN.HAL.M4
{
	/// <summary>
	/// Aggregates the child hardware objects; they are created in OpenHardware and set back to null
	/// in CloseHardware, so any of them may be null when the device is closed or partly opened.
	/// </summary>
	public class M4 : HardwareBase, IHardwareM4
	{
		/// <summary>
		/// Configuration handed to the M4 and each child component; an empty device path lets a
		/// component report that it has no device info.
		/// </summary>
		public class M4DeviceInfo
		{
			public string CameraDevicePath;
			public string StageDevicePath;
			public string StorageDriveRoot;
			public string StorageDirectory;
			public string FlsCameraDevicePath;
			public M4Settings Settings;
			public bool IsEmulation;
			public bool EmulationFlsEnabled;
		}

		public class M4StageToBodyPosition : IM4StageToBodyPosition
		{
			public StagePosition Position { get; set; }
			public int CalibrationHolderRevision { get; set; }
		}


		
		/// <summary>
		/// The same instance is shared with the camera, stage and FLS module, so ChangeSettings
		/// replacing Settings is seen by all of them.
		/// </summary>
		protected readonly M4DeviceInfo mDeviceInfo;

		protected M4Camera mCamera;
		protected M4Stage mStage;
		protected M4FlsModule mFlsModule;
		
		/// <summary>
		/// Last LED state requested; the blink task restores it when it stops.
		/// </summary>
		protected bool mLedOn;

		public ICamera Camera => mCamera;
		public IStage Stage => mStage;
		
		/// <summary>
		/// Built fresh on each read, so it follows the current settings and stage state.
		/// </summary>
		public IM4StageToBodyPosition StageToBodyPosition => GetStageToBodyPosition();
		
		public IM4FlsModule FlsModule => mFlsModule;
		public double FlsZOffsetMm => 1.4;

		public double LaserWaveLengthUm => 0.635;
		public double ObjectiveWorkingDistanceMm => 2.6;
		public Size FieldOfViewMm => new Size(0.567, 0.567);

		public bool HasHumidityStatus { get; protected set; }

		public bool LedOn
		{
			set => SetLedOn(value);
		}

		public bool EmulationObjectPresent
		{
			get => GetEmulationObjectPresent();
			set => SetEmulationObjectPresent(value);
		}

		public M4DeviceInfo DeviceInfo => mDeviceInfo;

		public bool IsEmulation { get; }

		public M4(M4DeviceInfo info)
		{
			mDeviceInfo = info;
			IsEmulation = info.IsEmulation;
			ModelName = "M4" + (info.IsEmulation ? " (emul)" : "");            
		}

		/// <summary>
		/// Posts the disconnect event first, detaches this object, then tells each open child under
		/// the mutex so none of them keeps using a lost device.
		/// </summary>
		public void NotifyDisconnected(bool isForced = false)
		{
			if (isForced)
				PostEvent(M4EventCodes.ForceDisconnected);
			else
				PostEvent(M4EventCodes.Disconnected);

			Detach(isForced);
			using (mMutex.Lock())
			{
				mCamera?.NotifyDeviceDisconnected(isForced);
				mStage?.NotifyDeviceDisconnected(isForced);
				mFlsModule?.NotifyCameraDeviceDisconnected(isForced);
			}
		}

		public void NotifyCameraDeviceDisconnected()
		{
			PostEvent(M4EventCodes.CameraLostDevice);
			using (mMutex.Lock())
			{
				mCamera?.NotifyDeviceDisconnected();
			}
		}

		public void NotifyStageDeviceDisconnected()
		{
			PostEvent(M4EventCodes.StageLostDevice);
			using (mMutex.Lock())
			{
				mStage?.NotifyDeviceDisconnected();
			}
		}

		public void NotifyStorageDeviceDisconnected()
		{
			PostEvent(M4EventCodes.StorageLostDevice);
		}

		public void NotifyFlsCameraDeviceDisconnected()
		{
			PostEvent(M4EventCodes.FlsCameraLostDevice);
			using (mMutex.Lock())
			{
				mFlsModule?.NotifyCameraDeviceDisconnected();
			}
		}

		public void PostEvent(M4EventCodes code, string message = null)
		{
			mHardwareEvents.Post(new HardwareEvent(this, (int)code, message));
		}

		/// <summary>
		/// Only allowed while closed; stores a copy built from the argument, so later changes to
		/// the caller's object do not reach the device.
		/// </summary>
		public void ChangeSettings(M4Settings settings)
		{
			if (IsOpen)
				throw new InvalidOperationException("Cannot be open");

			mDeviceInfo.Settings = new M4Settings(settings);
		}

		/// <summary>
		/// Writes to the hardware only when the state changes; EnableLed ignores the call in
		/// emulation or when no camera is open.
		/// </summary>
		public void SetLedOn(bool on)
		{
			using (mMutex.Lock())
			{
				if (mLedOn != on)
					EnableLed(mLedOn = on);
			}
		}

		/// <summary>
		/// Returns false outside emulation or before the camera is open.
		/// </summary>
		public bool GetEmulationObjectPresent()
		{
			using (mMutex.Lock())
			{
				if (IsEmulation && mCamera != null)
					return mCamera.EmulationObjectPresent;
			}
			return false;
		}

		public void SetEmulationObjectPresent(bool present)
		{
			using (mMutex.Lock())
			{
				if (IsEmulation && mCamera != null)
				{
					mCamera.EmulationObjectPresent = present;
					mFlsModule?.SetEmulationObjectPresent(present);
				}
			}
		}

		/// <summary>
		/// Returns false on any failed step, closing what was already opened; any exception is
		/// caught and leads to CloseHardware and false.
		/// </summary>
		protected override bool OpenHardware(CancellationToken cancel)
		{
			try
			{
				if (!IsEmulation)
				{
					// Check the required driver
					if (!M4CameraIDS1242LEM.CheckIDSDriverVersionOK(out string driverDetails))
					{
						PostEvent(M4EventCodes.IncorrectOrMissingIDSCameraDriver, "The camera driver is incorrect/missing (" + driverDetails + ")");
						return false;
					}
				}

				// Open camera
				var cam = new M4Camera(this, mDeviceInfo);
				if (cam.Open(cancel, mEventsContext))
				{
					mCamera = cam;
					Console.WriteLine($"M4: Camera: {mCamera.ModelName} (serial {mCamera.SerialNumber})");
				}
				else
					return false;
				// Cancellation between steps throws, which lands in the catch and closes
				// everything opened so far.
				cancel.ThrowIfCancellationRequested();

				if (!IsEmulation)
				{
					// Read main unit info
					SerialNumber = ReadProductSerial().ToString();
					Console.WriteLine($"M4: Main unit (serial {SerialNumber})");
					HasHumidityStatus = ReadHasHumidityStatus();
					if (HasHumidityStatus)
					{
						if (ReadHumidityStatusIsHigh())
							Console.WriteLine($"M4: High humidity status");
						if (ReadHumidityStatusIsLow())
							Console.WriteLine($"M4: Low humidity status");
					}

					// Turn LED on
					EnableLed(mLedOn = true);
				}

				// Check storage
				if (!Directory.Exists(mDeviceInfo.StorageDirectory))
				{
					PostEvent(M4EventCodes.StorageNotFound);
					mCamera?.Close();
					return false;
				}
				// The serial comes from the first three characters of the storage volume serial,
				// e.g. "ABCD1234" gives "EMULABC"; a missing or too-short serial falls back to
				// "1000".
				if (IsEmulation)
				{
					// Get serial number from emulation drive
					if (!string.IsNullOrEmpty(mDeviceInfo.StorageDriveRoot))
					{
						var volumeInfo = FileUtils.GetVolumeNameAndSerial(mDeviceInfo.StorageDriveRoot);
						var id = volumeInfo?.Item2; // serial
						if (id != null && id.Length > 3)
							SerialNumber = "EMUL" + id.Substring(0, 3); // first 3 digits
					}
					if (SerialNumber == null)
						SerialNumber = "1000";
					Console.WriteLine($"M4: Emulated main unit (serial {SerialNumber})");
				}
				cancel.ThrowIfCancellationRequested();

				// Open stage
				var stage = new M4Stage(this, mDeviceInfo);
				// A failed stage open aborts only when a stage device was configured; without
				// device info the unit opens with mStage left null.
				if (stage.Open(cancel, mEventsContext))
				{
					mStage = stage;
					Console.WriteLine($"M4: Stage: {mStage.ModelName} (serial {mStage.SerialNumber})");
				}
				else if (stage.HasDeviceInfo)
				{
					mCamera?.Close();
					return false;
				}
				cancel.ThrowIfCancellationRequested();

				// Open FLS module
				if (!IsEmulation || mDeviceInfo.EmulationFlsEnabled)
				{
					var fls = new M4FlsModule(this, mDeviceInfo, 1);
					if (fls.Open(cancel, mEventsContext))
					{
						mFlsModule = fls;
						Console.WriteLine($"M4: Fluorescence module: {mFlsModule.ModelName} (serial {mFlsModule.SerialNumber})");
					}
					else if (fls.HasDeviceInfo)
					{
						mCamera?.Close();
						mStage?.Close();
						return false;
					}
				}

				// Use emulation images
				if (IsEmulation)
				{
					mCamera.EmulationObjectPresent = true;
					mFlsModule?.SetEmulationObjectPresent(true);
				}

				return true;
			}
			catch
			{
				CloseHardware();
			}
			return false;
		}

		/// <summary>
		/// Turns the LED off before closing the camera, because the LED is driven through the
		/// camera's flash output.
		/// </summary>
		protected override void CloseHardware()
		{
			// Turn LED off
			EnableLed(mLedOn = false);

			if (mCamera != null)
			{
				using (new Timelog("M4: Close cam."))
				{
					mCamera.Close();
					mCamera = null;
				}
			}
			if (mStage != null)
			{
				using (new Timelog("M4: Close stage."))
				{
					mStage.Close();
					mStage = null;
				}
			}
			if (mFlsModule != null)
			{
				using (new Timelog("M4: Close FLS."))
				{
					mFlsModule.Close();
					mFlsModule = null;
				}
			}
		}

		/// <summary>
		/// The blink token is linked to the caller's token, so either a cancelled caller or the
		/// finally block stops the blinking.
		/// </summary>
		protected override async Task InitializeHardwareAsync(CancellationToken cancel)
		{
			// Turn LED off
			EnableLed(mLedOn = false);

			var blinkCTS = new CancellationTokenSource();
			var ctsLink = CancellationTokenSource.CreateLinkedTokenSource(blinkCTS.Token, cancel);
			Task blinkTask = ContinouslyBlinkLedAsync(ctsLink.Token);
			try
			{
				// Init stage
				if (mStage != null)
				{
					await mStage.InitializeAsync(cancel).ConfigureAwait(false);
					
					// Go to center of table height
					var pos = StageToBodyPosition.Position;
					pos.Z = mStage.Range.Z;
					await mStage.GotoAsync(pos, cancel).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException)
			{
				Console.WriteLine("M4: Initialize cancelled.");
				throw;
			}
			catch (Exception ex)
			{
				Console.WriteLine("M4: Initialize error: " + ex.Message);
				PostEvent(M4EventCodes.InitializeError, ex.Message);
				throw;
			}
			finally
			{
				// Stops the blinker and waits for it so its final EnableLed runs before this
				// method returns; any error from the blink task is ignored.
				blinkCTS.Cancel();
				try
				{
					await blinkTask;
				}
				catch { }
			}
		}

		protected override void OnOpened()
		{
			PostEvent(M4EventCodes.Opened);
		}

		protected override void OnClosed()
		{
			PostEvent(M4EventCodes.Closed);
		}

		protected override void OnInitialized()
		{
			PostEvent(M4EventCodes.Initialized);
		}

		/// <summary>
		/// Toggles the LED once per second starting from the opposite of mLedOn; on exit it sets
		/// the LED back to mLedOn, which is false during initialization unless SetLedOn ran
		/// meanwhile.
		/// </summary>
		private async Task ContinouslyBlinkLedAsync(CancellationToken cancel)
		{
			try
			{
				bool on = mLedOn;
				while (!cancel.IsCancellationRequested)
				{
					EnableLed(on = !on);
					await Task.Delay(1000, cancel);
				}
			}
			catch (OperationCanceledException) { }
			finally
			{
				EnableLed(mLedOn);
			}
		}

		/// <summary>
		/// Uses calibrated step values from settings when present; otherwise the middle of the
		/// stage range with revision 0, e.g. a range X of 100 gives X 50. A closed stage yields an
		/// empty object.
		/// </summary>
		private M4StageToBodyPosition GetStageToBodyPosition()
		{
			if (mStage != null && mStage.IsOpen)
			{
				var s2b = mDeviceInfo.Settings?.StageToBody;
				if (s2b != null)
					return new M4StageToBodyPosition()
					{
						Position = mStage.ToStagePosition(s2b.PlateCenterXStep, s2b.PlateCenterYStep, s2b.TableObjectiveLevelZStep),
						CalibrationHolderRevision = s2b.CalibrationHolderRevision
					};

				return new M4StageToBodyPosition()
				{
					Position = new StagePosition(mStage.Range.X / 2, mStage.Range.Y / 2, mStage.Range.Z / 2),
					CalibrationHolderRevision = 0
				};
			}
			return new M4StageToBodyPosition();
		}


		/// <summary>
		/// Reads four bytes at offset 3 of the camera EEPROM; without EEPROM data the serial is 0.
		/// </summary>
		private int ReadProductSerial()
		{
			var data = mCamera.ReadEEPROM();
			if (data != null)
				return BitConverter.ToInt32(data, 3); // unique product serial
			return 0;
		}

		private bool ReadHasHumidityStatus()
		{
			var data = mCamera.ReadEEPROM();
			if (data != null) // feature flags at offset 7
			{
				uint flags = BitConverter.ToUInt32(data, 7);
				// Only bit 0 of the flags word is tested; all other bits are ignored.
				return (flags & 1) == 1; // flag 0 indicates humidity status
			}
			return false;
		}

		private bool ReadHumidityStatusIsHigh()
		{
			// Pin 1 is the same GPIO that M4Camera configures when it opens.
			return mCamera.ReadGPIOPinHigh(1);
		}

		private bool ReadHumidityStatusIsLow()
		{
			return mCamera.ReadGPIOPinLow(1);
		}

		private void EnableLed(bool on)
		{
			if (!IsEmulation)
			{
				mCamera?.SetFlashOutput(on);
			}
		}
	}
}
