/*
 * Wraps one IDS camera, or an emulation that serves grayscale images from files, behind ICamera.
 * OpenHardware chooses the path: the real path opens the driver object, copies its properties into
 * this class and attaches its events, while the emulation path loads two PNG images and sets fixed
 * attributes. Property setters store the value, push it to the hardware under the mutex only when
 * open and not detached, then raise change notification. EEPROM, GPIO and flash calls are
 * forwarded to the hardware and return fixed values in emulation. TakeSnapshot copies either the
 * object or the background image into the caller's buffer, optionally with random noise.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Common;
using System.IO;
using System.Linq;

namespace RENRIVAN.HAL.M4
{
	public class M4Camera : HardwareBase, ICamera
	{
		private readonly M4 mM4;
		private readonly M4.M4DeviceInfo mDeviceInfo;

		/// <summary>
		/// Null in emulation and whenever closed; the gain range properties fall back to
		/// mGainFactor when it is null.
		/// </summary>
		private M4CameraIDS1242LEM mHW;
		private byte[] mEmulationObjectImage;
		private byte[] mEmulationBackgroundImage;

		public int ImageWidth { get; private set; }
		public int ImageHeight { get; private set; }
		public float PixelSizeUm { get; private set; }
		public PixelFormat PixelFormat { get; private set; }
		public float MinimumExposureTimeMs { get; private set; }
		public float MaximumExposureTimeMs { get; private set; }
		public int RequiredBufferSizeBytes { get; private set; }

		private float mGainFactor;
		public float GainFactor
		{
			get => mGainFactor;
			set
			{
				if (mGainFactor != value)
				{
					mGainFactor = value;
					ApplyGainFactor(value);
					NotifyPropertyChanged(nameof(GainFactor));
				}
			}
		}

		/// <summary>
		/// Always reports true; setting it throws.
		/// </summary>
		public bool AutoGain
		{
			get => true;
			set => throw new NotSupportedException();
		}

		private float mExposureTimeMs;
		public float ExposureTimeMs
		{
			get => mExposureTimeMs;
			set
			{
				if (mExposureTimeMs != value)
				{
					mExposureTimeMs = value;
					ApplyExposureTimeMs(value);
					NotifyPropertyChanged(nameof(ExposureTimeMs));
				}
			}
		}

		private bool mAutoExposure;
		public bool AutoExposure
		{
			get => mAutoExposure;
			set
			{
				if (mAutoExposure != value)
				{
					mAutoExposure = value;
					ApplyAutoExposure(value);
					NotifyPropertyChanged(nameof(AutoExposure));
				}
			}
		}

		public bool EmulationObjectPresent { get; set; }

		/// <summary>
		/// An empty camera path makes OpenHardware post CameraDeviceNotFound instead of trying to
		/// open.
		/// </summary>
		public bool HasDeviceInfo => !string.IsNullOrEmpty(mDeviceInfo.CameraDevicePath);

		public float MinimumGainFactor
		{
			get => mHW?.MinimumGainFactor ?? mGainFactor;
			set => throw new NotSupportedException();
		}

		public float MaximumGainFactor
		{
			get => mHW?.MaximumGainFactor ?? mGainFactor;
			set => throw new NotSupportedException();
		}

		public bool MirrorRightLeft
		{
			get
			{
				if (mHW == null)
					return false;

				return mHW.MirrorRightLeft;
			}
			set
			{
				if(mHW != null && mHW.MirrorRightLeft != value)
				{
					mHW.MirrorRightLeft = value;
					NotifyPropertyChanged(nameof(MirrorRightLeft));
				}
			}
		}

		private bool mAddTemporalNoise;
		public bool IncludeEmulatorTemporalNoise
		{
			get
			{
				return mAddTemporalNoise;
			}
			set
			{
				SetProperty(ref mAddTemporalNoise, value);
			}

		}

		public M4Camera(M4 m4, M4.M4DeviceInfo info)
		{
			mM4 = m4;
			mDeviceInfo = info;

			// set defaults
			this.IncludeEmulatorTemporalNoise = false;

		}

		/// <summary>
		/// In emulation returns false when the selected image failed to load; the caller's buffer
		/// must hold at least as many bytes as the image.
		/// </summary>
		public bool TakeSnapshot(IntPtr buffer, bool waitForExposure)
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed(isForcedDetach);
				if (mDeviceInfo.IsEmulation)
				{
					var bytes = EmulationObjectPresent ? mEmulationObjectImage : mEmulationBackgroundImage;
					if (bytes != null)
						CopyToBuffer(bytes, buffer, IncludeEmulatorTemporalNoise);
					return bytes != null;
				}
				return mHW.TakeSnapshot(buffer, waitForExposure);
			}
		}

		/// <summary>
		/// Returns null in emulation, which M4 turns into serial 0 and no humidity status.
		/// </summary>
		public byte[] ReadEEPROM()
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed();
				if (!mDeviceInfo.IsEmulation)
					return mHW.ReadEEPROM();
				return null;
			}
		}

		public bool WriteEEPROM(byte[] data, uint offset = 0)
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed();
				if (!mDeviceInfo.IsEmulation)
					return mHW.WriteEEPROM(data, offset);
				// Emulation reports a successful write without storing anything.
				return true;
			}
		}

		public bool ReadGPIOPinHigh(int pin)
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed();
				if (!mDeviceInfo.IsEmulation)
					return mHW.ReadGPIOPinHigh(pin);
				return false;
			}
		}

		public bool ReadGPIOPinLow(int pin)
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed();
				if (!mDeviceInfo.IsEmulation)
					return mHW.ReadGPIOPinLow(pin);
				return false;
			}
		}

		public void SetFlashOutput(bool high)
		{
			using (mMutex.Lock())
			{
				ThrowOnDetachedOrClosed();
				if (!mDeviceInfo.IsEmulation)
					mHW.SetFlashOutput(high);
			}
		}

		/// <summary>
		/// The hardware object is told first under the mutex, then this component detaches outside
		/// it.
		/// </summary>
		public void NotifyDeviceDisconnected(bool isForced = false)
		{
			using (mMutex.Lock())
			{
				mHW?.NotifyDeviceDisconnected(); // detach the HW object but do it inside the mutex to be safe
			}

			Detach(isForced);
		}

		/// <summary>
		/// A failed hardware open closes the partial hardware object before posting
		/// CameraConnectFailed.
		/// </summary>
		protected override bool OpenHardware(CancellationToken cancel)
		{
			if (mDeviceInfo.IsEmulation)
				return OpenEmulation();

			if (!HasDeviceInfo)
			{
				Console.WriteLine($"M4Camera: Missing device, cannot open.");
				mM4.PostEvent(M4EventCodes.CameraDeviceNotFound);
				return false;
			}

			var hw = mHW = new M4CameraIDS1242LEM(mDeviceInfo.CameraDevicePath, 0.2f, 30, false);
			if (!hw.Open())
			{
				CloseHardware();
				mM4.PostEvent(M4EventCodes.CameraConnectFailed);
				return false;
			}

			// Turn off auto exposure
			hw.AutoExposure = false;

			// Current properties
			ModelName = hw.ModelName;
			SerialNumber = hw.SerialNumber;
			ImageWidth = hw.ImageWidth;
			ImageHeight = hw.ImageHeight;
			PixelSizeUm = hw.PixelSizeUm;
			PixelFormat = hw.PixelFormat;
			RequiredBufferSizeBytes = hw.RequiredBufferSizeBytes;
			MinimumExposureTimeMs = hw.MinimumExposureTimeMs;
			MaximumExposureTimeMs = hw.MaximumExposureTimeMs;
			// Backing fields are written directly so the read values are not sent back to the
			// hardware and raise no change event.
			mExposureTimeMs = hw.ExposureTimeMs;
			mAutoExposure = hw.AutoExposure;

			// Related to IDS camera flash output
			hw.SetGPIOConfig(1, false);
			hw.SetGPIOConfig(2, false);

			// Finally attach HW events
			hw.ExposureTimeChanged += HandleHWExposureTimeChanged;
			// Events are attached only after the properties are read; CloseHardware removes them
			// before closing the hardware.
			hw.CommunicationFailed += HandleHWCommunicationFailed;

			NotifyPropertyChanged(nameof(MirrorRightLeft));


			return true;
		}

		protected override void CloseHardware()
		{
			if (mHW != null)
			{
				mHW.CommunicationFailed -= HandleHWCommunicationFailed;
				mHW.ExposureTimeChanged -= HandleHWExposureTimeChanged;
				mHW.Close();
				mHW = null;
			}
		}

		/// <summary>
		/// Success depends only on the object image; a missing background image just makes
		/// snapshots fail when no object is present.
		/// </summary>
		private bool OpenEmulation()
		{
			LoadEmulationImages(Path.Combine(mDeviceInfo.StorageDirectory, "NG"));

			// Create fake attributes
			ModelName = "IDSuEye (emul)";
			SerialNumber = "1000";
			ImageWidth = 1024;
			ImageHeight = 1024;
			PixelSizeUm = 5.2968755f;
			PixelFormat = PixelFormats.Gray8;
			RequiredBufferSizeBytes = 1024 * 1024;
			MinimumExposureTimeMs = 0.2f;
			MaximumExposureTimeMs = 30;
			mExposureTimeMs = 3f;
			mAutoExposure = false;
			EmulationObjectPresent = true;

			// Check that a valid image was found
			return mEmulationObjectImage != null;
		}

		/// <summary>
		/// The value is kept in the property even when it cannot be applied, e.g. while closed or
		/// detached.
		/// </summary>
		private void ApplyExposureTimeMs(float timeMs)
		{
			using (mMutex.Lock())
			{
				if (IsOpenAndNotDetached())
				{
					if (mDeviceInfo.IsEmulation)
						return;
					mHW.ExposureTimeMs = timeMs;
				}
			}
		}

		/// <summary>
		/// In emulation, switching auto exposure on resets the exposure to 3 ms and notifies
		/// listeners; switching it off changes nothing.
		/// </summary>
		private void ApplyAutoExposure(bool auto)
		{
			using (mMutex.Lock())
			{
				if (IsOpenAndNotDetached())
				{
					if (mDeviceInfo.IsEmulation)
					{
						if (auto)
						{
							mExposureTimeMs = 3f;
							NotifyPropertyChanged(nameof(ExposureTimeMs));
						}
						return;
					}
					mHW.AutoExposure = auto;
				}
			}
		}

		private void ApplyGainFactor(float gainFactor)
		{
			using (mMutex.Lock())
			{
				if (IsOpenAndNotDetached())
				{
					if (mDeviceInfo.IsEmulation)
						return;
					mHW.GainFactor = gainFactor;
				}
			}
		}

		/// <summary>
		/// Raised by the hardware, so it updates the field without calling ApplyExposureTimeMs
		/// again.
		/// </summary>
		private void HandleHWExposureTimeChanged(float timeMs)
		{
			mExposureTimeMs = timeMs;
			NotifyPropertyChanged(nameof(ExposureTimeMs));
		}

		private void HandleHWCommunicationFailed()
		{
			mM4.PostEvent(M4EventCodes.CameraCommunicationFailed);
		}

		private void LoadEmulationImages(string path)
		{
			mEmulationObjectImage = LoadImageFromFile(Path.Combine(path, "m4.png"));
			mEmulationBackgroundImage = LoadImageFromFile(Path.Combine(path, "m4_bg.png"));
		}

		/// <summary>
		/// Converts any image to Gray8, one byte per pixel; the stride is (width * 8 + 7) / 8, e.g.
		/// width 1024 gives 1024 bytes per row. Any load error returns null.
		/// </summary>
		private byte[] LoadImageFromFile(string path)
		{
			byte[] bytes = null;
			try
			{
				var iniFormat = System.Windows.Media.PixelFormats.Gray8;
				BitmapSource bitmapSource = new BitmapImage(new Uri(path));
				BitmapSource converted = new FormatConvertedBitmap(bitmapSource, iniFormat, null, 0);
				bytes = new byte[converted.PixelWidth * converted.PixelHeight * iniFormat.BitsPerPixel / 8];
				converted.CopyPixels(bytes, (converted.PixelWidth * iniFormat.BitsPerPixel + 7) / 8, 0);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"M4Camera: Failed to load image from file: {ex.Message}");
				bytes = null;
			}
			return bytes;
		}

		/// <summary>
		/// Copies exactly source.Length bytes into the unmanaged buffer.
		/// </summary>
		private void CopyToBuffer(byte[] source, IntPtr buffer, bool addNoise = false)
		{
			if (addNoise)
			{
				// Use new locally created array filled with noise so that the source stays unmodified
				byte[] sourceWithNoise = AddNoise(source);
				Marshal.Copy(sourceWithNoise, 0, buffer, source.Length);
			}
			else
			{
				Marshal.Copy(source, 0, buffer, source.Length);
			}
		}

		/// <summary>
		/// Replaces Length / 100 randomly chosen bytes with random values, e.g. 10485 bytes for a
		/// 1024 x 1024 image; the same index can be hit more than once.
		/// </summary>
		private byte[] AddNoise(byte[] original)
		{
			// clones the data and adds noise
			var noisyData = original.ToArray();
			var random = new Random();


			for (int i = 0; i < noisyData.Length / 100; i++)
			{
				noisyData[random.Next(0, noisyData.Length - 1)] = (byte)random.Next(0, 255);
			}
			return noisyData;
		}



	}
}
