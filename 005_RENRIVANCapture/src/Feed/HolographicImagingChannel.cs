using System;
using System.IO;

using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.Capture.Reconstruction;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.Reconstruction;

using System.Windows.Media.Imaging;

namespace RENRIVAN.Capture.Feed {

	/// <summary>
	/// Controller that reconstructs images.
	/// </summary>
	public abstract class HolographicImagingChannel {

		private IReconstructionFactory mReconstructionFactory;
		private HolographicReconstructSettings mReconstructorDefaults;

		private string mBackgroundImagePath;

		/// <summary>
		/// Object representing the holography camera.
		/// </summary>
		public ICamera Camera { get; }

		/// <summary>
		/// The wavelength of the M2 laser. In um.
		/// </summary>
		public double LaserWavelengthUm { get; private set; }

		/// <summary>
		/// Magnification by the +/-1 order lens.
		/// </summary>
		public int LensMagnification { get; private set; }

		/// <summary>
		/// Tag to be used by an outside class to attach data to.
		/// </summary>
		public object DbgTag;

		/// <summary>
		/// Settings every new reconstructor starts from. Calibrate replaces them; a struct, so
		/// a changed copy only takes effect when it is set back.
		/// </summary>
		public HolographicReconstructSettings ReconstructSettings {
			get { return mReconstructorDefaults; }
			set { mReconstructorDefaults = value; }
		}

		/// <summary>
		/// Gets latest image from M4 camera.
		/// </summary>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		public ImageData GetCameraImage(bool waitForExposure) {
			var width = Camera.ImageWidth;
			var height = Camera.ImageHeight;
			int bufferSize = Camera.RequiredBufferSizeBytes;
			// The buffer is freed here only when no ImageData took it. Otherwise it is freed when
			// the image is disposed. A throw from TakeSnapshot still frees it.
			IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
			ImageData image = null;
			try {
				if (Camera.TakeSnapshot(buffer, waitForExposure)) {
					image = new ImageData(width, height, buffer, width, Camera.PixelFormat, () => System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer));
				}
			} finally {
				if (image == null) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
				}
			}
			return image;
		}

		/// <summary>
		/// Gets latest image from the M4 camera, pass the unmanaged buffer to avoid memory allocation.
		/// </summary>
		/// <param name="buffer">Pointer for unmanaged-memory buffer.</param>
		/// <param name="bufferSize">Size of the unmanaged-memory buffer in bytes.</param>
		/// <param name="waitForExposure">Dictates whether to wait until exposure or not</param>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		public ImageData GetCameraImage(IntPtr buffer, int bufferSize, bool waitForExposure = false) {
			ImageData image = null;
			// A null or too-small buffer gives null without a snapshot. The image has no free
			// action, so it is valid only until the caller reuses or frees the buffer.
			if (buffer != IntPtr.Zero && bufferSize >= Camera.RequiredBufferSizeBytes) {
				if (Camera.TakeSnapshot(buffer, waitForExposure)) {
					image = new ImageData(Camera.ImageWidth, Camera.ImageHeight, buffer, Camera.ImageWidth, Camera.PixelFormat, null);
				}
			}
			return image;
		}

		/// <summary>
		/// Gets latest average image from M4 camera
		/// </summary>
		/// <returns>Latest image obtained, or null if photography not successful.</returns>
		public ImageData GetCameraAvgImage(IntPtr buffer, int bufferSize, bool waitForExposure = false) {
			// Three temporary buffers are averaged into the caller's buffer, and the returned
			// image refers to the caller's buffer. Three exposures are taken in sequence.
			var bufferRef = new IntPtr[3];
			try {
				for (int i = 0; i < bufferRef.Length; i++) {
					bufferRef[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(Camera.RequiredBufferSizeBytes);
				}
				for (int i = 0; i < bufferRef.Length; i++) {
					// Any failed snapshot returns null. The temporaries are still freed, and
					// entries never allocated stay IntPtr.Zero, for which FreeHGlobal does
					// nothing.
					if (!Camera.TakeSnapshot(bufferRef[i], waitForExposure)) { return null; }
				}
				GraphicsTools.AvgGrayImage(bufferRef, buffer, Camera.ImageWidth, Camera.ImageHeight);
				return new ImageData(Camera.ImageWidth, Camera.ImageHeight, buffer, Camera.ImageWidth, Camera.PixelFormat, null);
			} finally {
				for (int i = 0; i < bufferRef.Length; i++) {
					System.Runtime.InteropServices.Marshal.FreeHGlobal(bufferRef[i]);
				}
			}
		}
		/// <summary>
		/// Gets the size of image buffer that needed to take a picture.
		/// </summary>
		/// <returns>buffer size in bytes.</returns>
		public int GetCameraBufferSize() {
			return Camera.RequiredBufferSizeBytes;
		}

		/// <summary>
		/// Create an object that can reconstruct images for the same product.
		/// </summary>
		public HolographicReconstructor GetReconstructor() {
			// Apply current configuration; The calibration result should stay forever unless we re-calibrate.
			HolographicReconstructSettings recSettings = mReconstructorDefaults;
			// These fields are set on every call, so they override any values calibration stored
			// in the defaults. Output is always 1024 x 1024.
			recSettings.CameraPixelSize = Camera.PixelSizeUm;
			recSettings.BackgroundHologramPath = mBackgroundImagePath;
			recSettings.ReconstructionType = ReconstructionType.FDIFFRACT;
			recSettings.ReconstructionWidth = 1024;
			recSettings.ReconstructionHeight = 1024;
			recSettings.ReconstructionRelativeCutSize = 0.9;

			HolographicReconstructor reconstructor = mReconstructionFactory.NewReconstructor();
			reconstructor.Settings = recSettings;
			return reconstructor;
		}

		/// <summary>
		/// Do a calibration using fixed input images.
		/// </summary>
		public void Calibrate() {
			var reconstructor = GetReconstructor();
			// This waits for exposure so calibration uses a freshly exposed image.
			using (var image = GetCameraImage(true)) {
				reconstructor.Calibrate(image);
				// The calibrated settings become the base for every later reconstructor, including
				// those the feed creates per frame.
				mReconstructorDefaults = reconstructor.Settings;
			}
		}

		/// <summary>
		/// Takes the current camera image and stores it to a file that is then used for background image substaction.
		/// </summary>
		public void GrabBackgroundImage() {
			// The previous file is removed first and the path reset, so at most one background
			// file is referenced.
			DeleteBackgroundImageFile();
			try {
				do {
					// A random name is retried until it is unused in the temp folder.
					mBackgroundImagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
					mBackgroundImagePath = Path.ChangeExtension(mBackgroundImagePath, "png");
				} while (File.Exists(mBackgroundImagePath));

				using (var image = GetCameraImage(true)) {
					PngBitmapEncoder encoder = new PngBitmapEncoder();
					encoder.Frames.Add(BitmapFrame.Create(image.ToBitmap()));
					using (var file = File.Open(mBackgroundImagePath, FileMode.OpenOrCreate, FileAccess.Write)) {
						encoder.Save(file);
					}
				}
			} catch(Exception ex) {
				Console.WriteLine("Failed to create background image file. " + ex);
				// On any failure, a partly written file is removed and the path becomes null, so
				// reconstructors run without a background.
				DeleteBackgroundImageFile();
			}
		}

		/// <summary>
		/// Returns file path to the current background image, or null if none.
		/// </summary>
		public string GetBackgroundImagePath() {
			// This is null after a failed grab, after dispose, or before the first grab.
			return mBackgroundImagePath;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="camera">HM camera being controller.</param>
		/// <param name="product">The product that is using this channel.</param>
		/// <param name="reconstruction">Factory object that creates reconstructor objects.</param>
		protected HolographicImagingChannel(ICamera camera, ProductCodes product, IReconstructionFactory reconstruction) {
			mReconstructionFactory = reconstruction;
			mReconstructorDefaults = HolographicReconstructor.GetDefaultSettings(product);
			// Wavelength and magnification come once from the product defaults. Calibration does
			// not update them.
			LaserWavelengthUm = mReconstructorDefaults.LaserWavelengthUm;
			LensMagnification = mReconstructorDefaults.LensMagnification;
			Camera = camera;
		}

		/// <summary>
		/// Releases resources taken by this object.
		/// </summary>
		protected void PerformDispose() {
			DeleteBackgroundImageFile();
		}

		/// <summary>
		/// Remove the background image file.
		/// </summary>
		private void DeleteBackgroundImageFile() {
			try {
				// File.Exists returns false for a null path, so having no background file is a
				// no-op.
				if (File.Exists(mBackgroundImagePath)) {
					File.Delete(mBackgroundImagePath);
				}
			} catch(Exception ex) {
				Console.WriteLine("Failed to delete background image file. " + ex);
			} finally {
				// The path is cleared whether or not the delete succeeded.
				mBackgroundImagePath = null;
			}
		}
	}

}
