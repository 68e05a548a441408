using System;

using RENRIVAN.Common;
using RENRIVAN.HAL.M4;

namespace RENRIVAN.HstudioNG.Models.Instrument.Imaging {

	/// <summary>
	/// Base class for M4 fuorescence imaging channel objects.
	/// </summary>
	public abstract class FluorescenceImagingChannel : NotifyPropertyBase {

		/// <summary>
		/// M4 FLS module object that this object manages.
		/// </summary>
		private IM4FlsModule mFLSModule;

		/// <summary>
		/// Object representing the fluorescence camera.
		/// </summary>
		public M4FlsCamera Camera => mFLSModule.Camera as M4FlsCamera;

		/// <summary>
		/// Checks/sets if the LED1 is on or not.
		/// </summary>
		public bool Led1On {
			get => mLed1On;
			set {
				// The module is written only when SetProperty reports a change, so setting the
				// value it already has sends nothing to the hardware.
				if (SetProperty(ref mLed1On, value, nameof(Led1On))) { mFLSModule.Led1On = value; }
			}
		}
		private bool mLed1On;

		/// <summary>
		/// Controls whether Background LED are auto turn on/off
		/// </summary>
		public bool AutoLedOn { get; set; }

		/// <summary>
		/// Checks/sets if the LED2 is on or not.
		/// </summary>
		public bool Led2On {
			get => mLed2On;
			set {
				if (SetProperty(ref mLed2On, value, nameof(Led2On))) { mFLSModule.Led2On = value; }
			}
		}
		private bool mLed2On;

		/// <summary>
		/// Gets latest image from M4 fluorescence camera.
		/// </summary>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		public ImageData GetCameraImage() {
			// FLS photo is huge! (2PiM, bin1x1 1456x1088x2bytes=3MB) For performance, don't copy memory.
			return GetCameraImageInternal(IntPtr.Zero, 0);
		}

		/// <summary>
		/// Gets latest image from M4 fluorescence camera.
		/// </summary>
		/// <param name="buffer">Pointer for unmanaged-memory buffer.</param>
		/// <param name="bufferSize">Size of the unmanaged-memory buffer in bytes.</param>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		public ImageData GetCameraImage(IntPtr buffer, int bufferSize) {
			return GetCameraImageInternal(buffer, bufferSize);
		}

		/// <summary>
		/// Gets the size of image buffer that needed to take a picture.
		/// </summary>
		/// <returns>buffer size in bytes.</returns>
		public int GetCameraBufferSize() {
			return Camera.RequiredBufferSizeBytes;
		}

		/// <summary>
		/// Calculates offset using software focus
		/// The unit of the result offset depends on that of swFocus
		/// </summary>
		/// <returns>offset</returns>
		public static double GetOffsetFromSoftwareFocus(double swFocus, double calibratedSwFocus) {
			// A zero in either input yields no offset instead of a large difference. Example: 110
			// and 100 give 0.4752 * 10 = 4.752.
			if (swFocus == 0.0 || calibratedSwFocus == 0.0) { return 0.0; }
			else { return 0.4752 * (swFocus - calibratedSwFocus); }
		}

		/// <summary>
		/// This is linear with a floor of 0.1 at zero. Example: swFocus 250 gives 0.0004 * 250 +
		/// 0.1 = 0.2.
		/// </summary>
		public static double GetScaleAdjustedOffsetFromSWFocus(double swFocus){
			const double factor = 0.0004;
			const double offsetFactor = 0.1;
			return factor * swFocus + offsetFactor;
		}

		/// <summary>
		/// Constructorfor base class.
		/// </summary>
		/// <param name="flsModule">M4 FLS module.</param>
		protected FluorescenceImagingChannel(IM4FlsModule flsModule)
			: base(null) //This is running on UI thread so pass in null for synchronization context for more speedup. 
		{
			// Both LEDs are switched off here so the hardware matches the false starting values of
			// mLed1On and mLed2On.
			mFLSModule = flsModule;
			mFLSModule.Led1On = false;
			mFLSModule.Led2On = false;
		}

		/// <summary>
		/// Disposes of data.
		/// </summary>
		protected void PerformDispose() {
		}

		/// <summary>
		/// Gets image from camera.
		/// </summary>
		/// <param name="buffer">Pointer for unmanaged-memory buffer.</param>
		/// <param name="bufferSize">Size of the unmanaged-memory buffer in bytes.</param>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		private ImageData GetCameraImageInternal(IntPtr buffer, int bufferSize) {

			Action bufferDisposeAction = null;
			int width = Camera.ImageWidth;
			int height = Camera.ImageHeight;
			int requiredBufferSize = Camera.RequiredBufferSizeBytes;
			// With no caller buffer, one is allocated here and its free action goes to ImageData,
			// which then owns it. A caller buffer gets no action and stays with the caller.
			if (buffer == IntPtr.Zero) {
				bufferSize = requiredBufferSize;
				buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
				bufferDisposeAction = () => System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
			}

			// Take snapshot.
			try {
				// A caller buffer smaller than the camera needs gives null without taking a
				// snapshot.
				if (bufferSize >= requiredBufferSize && Camera.TakeSnapshot(buffer, false)) {
					//Success!
					return new ImageData(width, height, buffer, width, Camera.PixelFormat, bufferDisposeAction);
				}
			} catch (Exception ex) {
				Console.WriteLine("HolographicImagingChannel: Caught exception from camera: " + ex);
			}

			// On every failure path, a buffer allocated here is freed. The action is null for a
			// caller buffer, so that buffer is left untouched.
			bufferDisposeAction?.Invoke();
			return null;
		}

	}

}
