namespace RENRIVAN.ImageDatabase {
	using System;
	using System.Collections.Generic;
	using RENRIVAN.Common;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Interop;
	using System.Runtime.InteropServices;
	using System.Linq;
	
	
	/// <summary>
	/// Struct used to create new image objects to store in the database.
	/// </summary>
	public class ImageDBNewImageObject {
		/// <summary>
		/// 
		/// </summary>
		public ImageDBImageObjectFormats Format;
		/// <summary>
		/// 
		/// </summary>
		public int Width;
		/// <summary>
		/// 
		/// </summary>
		public int Height;
		/// <summary>
		/// 
		/// </summary>
		public float MinValue;
		/// <summary>
		/// 
		/// </summary>
		public float MaxValue;
		/// <summary>
		/// 
		/// </summary>
		public uint[] Histogram;
		/// <summary>
		/// 
		/// </summary>
		public ImageData Image;
		/// <summary>
		/// 
		/// </summary>
		public ImageData OverviewImage;
		/// <summary>
		/// 
		/// </summary>
		public ImageDBFloatMatrixStorageMethod FloatStorageMethod = ImageDBFloatMatrixStorageMethod.Raw;
		/// <summary>
		/// 
		/// </summary>
		public float DynamicRangeMin = Single.MinValue;
		/// <summary>
		/// 
		/// </summary>
		public float DynamicRangeMax = Single.MaxValue;
		/// <summary>
		/// 
		/// </summary>
		/// <remarks>
		/// Callback with parameters: (Int32Rect sourcePartRect, IntPtr destBuffer).
		/// This callback will be called as many times as necessary to generate and store
		/// TileWidth * TileHeight rectangles. The callback shall copy the requested image data
		/// to the destination IntPtr (stride 4 * Rect.Width).
		/// </remarks>
		public Action<Int32Rect, IntPtr> LargeFloatMatrixGetData;
		
		/// <summary>
		/// 
		/// </summary>
		private ImageDBNewImageObject() {
		}

		/// <summary>
		/// Called by implementing clients. Retrieves the maximum resolution of the float
		/// matrix data used when stored in the database in the current FloatStorageMethod.
		/// </summary>
		public float FloatMatrixStorageResolution {
			get {
				return this.GetFloatMatrixStorageResolution(this.FloatStorageMethod);
			}
		}
		
		/// <summary>
		/// Creates a object for storing a float matrix in the database.
		/// </summary>
		/// <param name="matrix"></param>
		/// <param name="width"></param>
		/// <param name="height"></param>
		/// <param name="min">The value of the smallest pixel in the matrix.</param>
		/// <param name="max">The value of the biggest pixel in the matrix.</param>
		/// <param name="histogram"></param>
		/// <returns></returns>
		public static ImageDBNewImageObject CreateFloatMatrix(float[] matrix, int width, int height, float min, float max, uint[] histogram) {
			// Pin it to client memory and create FloatMatrix image using its address
			GCHandle pinnedMatrixHandle = GCHandle.Alloc(matrix, GCHandleType.Pinned);
			// The caller's array is pinned, not copied, so its address stays fixed while ImageData
			// uses it. The handle is freed only through the release callback, and changes to the
			// array stay visible until then.
			var image = new ImageData(width, height, pinnedMatrixHandle.AddrOfPinnedObject(), width, PixelFormats.Gray32Float, () => pinnedMatrixHandle.Free());

			return new ImageDBNewImageObject() {
				Format = ImageDBImageObjectFormats.FloatMatrix,
				Width = width,
				Height = height,
				Image = image,
				MinValue = min,
				MaxValue = max,
				Histogram = histogram
			};
		}
		
		/// <summary>
		/// Creates a object for storing a float matrix in the database.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="min">The value of the smallest pixel in the matrix.</param>
		/// <param name="max">The value of the biggest pixel in the matrix.</param>
		/// <param name="histogram"></param>
		/// <returns></returns>
		public static ImageDBNewImageObject CreateFloatMatrix(ImageData data, float min, float max, uint[] histogram) {
			return new ImageDBNewImageObject() {
				Format = ImageDBImageObjectFormats.FloatMatrix,
				Width = data.Width,
				Height = data.Height,
				Image = new ImageData(data),
				MinValue = min,
				MaxValue = max,
				Histogram = histogram
			};
		}

		/// <summary>
		/// Creates a object for storing a single bitmap in the database.
		/// </summary>
		/// <param name="bitmap"></param>
		/// <returns></returns>
		public static ImageDBNewImageObject CreateBitmap(BitmapSource bitmap) {
			return new ImageDBNewImageObject() {
				Format = ImageDBImageObjectFormats.BitmapSource,
				Width = bitmap.PixelWidth,
				Height = bitmap.PixelHeight,
				Image = new ImageData(bitmap)
			};
		}

		/// <summary>
		/// Creates a object for storing a float matrix in the database.
		/// </summary>
		/// <param name="width">Total image width.</param>
		/// <param name="height">Total image height.</param>
		/// <param name="min">The value of the smallest pixel in the matrix.</param>
		/// <param name="max">The value of the biggest pixel in the matrix.</param>
		/// <param name="histogram"></param>
		/// <param name="overview">Optional overview image (for quick loading overview without accessing individual parts/tiles)</param>
		/// <returns></returns>
		/// <remarks>
		/// getData callback with parameters:
		/// (Int32Rect rect, IntPtr destBuffer) -> requested image part will be written into given destination memory area (one call per part)
		/// </remarks>
		public static ImageDBNewImageObject CreateLargeFloatMatrix(int width, int height, Action<Int32Rect, IntPtr> getData, float min, float max, uint[] histogram, ImageData overview) {
			return new ImageDBNewImageObject() {
				Format = ImageDBImageObjectFormats.LargeFloatMatrix,
				Width = width,
				Height = height,
				MinValue = min,
				MaxValue = max,
				Histogram = histogram,
				LargeFloatMatrixGetData = getData,
				OverviewImage = overview,
			};
		}

		/// <summary>
		/// Called by implementing clients to retrieve a storage space optimized storage method for this ImageObject.
		/// This storage method might not be the most space optimal that is available, but it is at least disk space optimal within a specified
		/// resolution step width. The stepping interval is the maximum rounding error that this storage method must not exceed for every pixel 
		/// value. The default shall not exceed 0.001. The greater selected range of the values, the greater the stepping interval must be to
		/// allow a storage optimization method to be used.
		/// </summary>
		/// <param name="maxResolutionStep">Maximum resolution step which is accepted, default to 1/1000.</param>
		/// <returns></returns>
		public ImageDBFloatMatrixStorageMethod GetSpaceOptimizedStorageMethod(float maxResolutionStep) {
			// Png8 is tried first, then Png16, then Raw. Example: min 0 and max 2.55 give a Png8
			// step of 0.01. That exceeds 0.001, so Png16 is chosen, with a step of 2.55 / 65535,
			// about 0.000039.
			ImageDBFloatMatrixStorageMethod layout = ImageDBFloatMatrixStorageMethod.Png8;

			if (this.GetFloatMatrixStorageResolution(layout) > maxResolutionStep) {
				// Higher resolution needed to achieve this "resolution step", switch to PNG 16 bit
				layout = ImageDBFloatMatrixStorageMethod.Png16;

				if (this.GetFloatMatrixStorageResolution(layout) > maxResolutionStep) {
					// Again higher resolution needed, switch to raw format
					layout = ImageDBFloatMatrixStorageMethod.Raw;
				}
			}

			return layout;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="method"></param>
		/// <returns></returns>
		private float GetFloatMatrixStorageResolution(ImageDBFloatMatrixStorageMethod method) {
			if (this.Format == ImageDBImageObjectFormats.FloatMatrix) {
				// The value range is narrowed to the dynamic range. With the default
				// Single.MinValue and Single.MaxValue bounds, no narrowing happens.
				float min = Math.Max(this.MinValue, this.DynamicRangeMin);
				float max = Math.Min(this.MaxValue, this.DynamicRangeMax);

				switch (method) {
					case ImageDBFloatMatrixStorageMethod.Png8:
						// 255 stored values
						return (max - min) / 255.0f;
					
					case ImageDBFloatMatrixStorageMethod.Png16:
						// 65535 stored values
						return (max - min) / 65535.0f;
					
					default:
						// Full resolution
						return Single.Epsilon;
				}
			}

			// Non-FloatMatrix formats report 0, so GetSpaceOptimizedStorageMethod keeps Png8 for
			// them when the step is not negative.
			return 0;
		}
	}


	/// <summary>
	/// 
	/// </summary>
	public class ImageDBStoredImageObject : IDisposable {
		/// <summary>
		/// 
		/// </summary>
		public ImageDBImageObjectFormats Format;
		/// <summary>
		/// 
		/// </summary>
		public int Width;
		/// <summary>
		/// 
		/// </summary>
		public int Height;
		/// <summary>
		/// 
		/// </summary>
		public float MinValue;
		/// <summary>
		/// 
		/// </summary>
		public float MaxValue;
		/// <summary>
		/// 
		/// </summary>
		public uint[] Histogram;
		/// <summary>
		/// Image array or single image.
		/// </summary>
		public ImageData Image;
		/// <summary>
		/// 
		/// </summary>
		public ImageData OverviewImage;
		/// <summary>
		/// 
		/// </summary>
		public List<LargeFloatMatrixPart> LargeFloatMatrixParts;

		/// <summary>
		/// 
		/// </summary>
		private ImageDB mImageDB;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="db"></param>
		internal ImageDBStoredImageObject(ImageDB db) {
			this.mImageDB = db;
		}
		
		/// <summary>
		/// 
		/// </summary>
		~ImageDBStoredImageObject() {
			// The finalizer releases the memory-mapped parts if Dispose was never called.
			this.PerformDispose();
		}
		
		/// <summary>
		/// 
		/// </summary>
		public void Dispose() {
			// PerformDispose clears mImageDB, so a second Dispose does nothing.
			if (this.mImageDB != null) {
				this.PerformDispose();
			}
		}
		
		/// <summary>
		/// 
		/// </summary>
		internal void PerformDispose() {
			// Finalization is suppressed here, so a part is never released both by Dispose and by
			// the finalizer.
			GC.SuppressFinalize(this);
			
			if (this.LargeFloatMatrixParts != null) {
				foreach (var part in this.LargeFloatMatrixParts) {
					part.Dispose();
				}

				// The list is dropped so its file handles cannot be released twice.
				this.LargeFloatMatrixParts = null;
			}
			
			this.mImageDB = null;
		}


		/// <summary>
		/// 
		/// </summary>
		public class LargeFloatMatrixPart {
			/// <summary>
			/// 
			/// </summary>
			public System.Windows.Int32Rect PartRect;
			/// <summary>
			/// 
			/// </summary>
			private object mFileHandle;
			/// <summary>
			/// 
			/// </summary>
			private ImageDB mImageDB;
			
			/// <summary>
			/// 
			/// </summary>
			/// <returns></returns>
			public unsafe ImageData GetData() {
				// Every GetData call maps a fresh view and returns null if mapping fails.
				var accessor = this.mImageDB.MapMemoryMappedFileForRead(this.mFileHandle);

				if (accessor != null) {
					IntPtr ptr;
				
					byte* p = (byte*)0;
					// The acquired pointer has to be released. This happens in the ImageData
					// release callback, so the returned ImageData must be released for the view to
					// be freed.
					accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
					ptr = new IntPtr(p);

					// The part is read as tightly packed Gray32Float with a stride of
					// PartRect.Width, matching the layout in which the getData callback writes
					// each tile.
					return new ImageData(this.PartRect.Width, this.PartRect.Height, ptr, this.PartRect.Width, PixelFormats.Gray32Float, () => accessor.SafeMemoryMappedViewHandle.ReleasePointer());
				}

				return null;
			}


			/// <summary>
			/// 
			/// </summary>
			/// <param name="rect"></param>
			/// <param name="filePath"></param>
			/// <param name="db"></param>
			internal LargeFloatMatrixPart(Int32Rect rect, String filePath, ImageDB db) {
				this.PartRect = rect;
				this.mImageDB = db;
				// Each part requests its file when constructed. Dispose must release it, and
				// exactly once.
				this.mFileHandle = this.mImageDB.RequestMemoryMappedFile(filePath);
			}


			/// <summary>
			/// 
			/// </summary>
			internal void Dispose() {
				this.mImageDB.ReleaseMemoryMappedFile(this.mFileHandle);
			}
		}
	}
}
