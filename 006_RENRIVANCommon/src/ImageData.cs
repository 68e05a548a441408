using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.Common
{
    /// <summary>
    /// An image held either in unmanaged memory (Data, rows DataRowStridePixels pixels apart) or
    /// as a managed bitmap. Unmanaged memory stays with whoever handed it in; the action handed in
    /// with it runs once, on Dispose, to release it.
    /// </summary>
    public class ImageData : IDisposable
    {
        private Action mDisposeAction;

        public ImageData(int width, int height, IntPtr data, int dataRowStridePixels, PixelFormat format, Action disposeAction = null)
        {
            Width = width;
            Height = height;
            Data = data;
            DataRowStridePixels = dataRowStridePixels;
            Format = format;
            mDisposeAction = disposeAction;
        }

        public ImageData(BitmapSource bitmap)
        {
            Width = bitmap.PixelWidth;
            Height = bitmap.PixelHeight;
            Format = bitmap.Format;
            Bitmap = bitmap;
        }

        /// <summary>
        /// A copy that owns its own unmanaged memory; a managed bitmap is shared.
        /// </summary>
        public ImageData(ImageData image)
        {
            Width = image.Width;
            Height = image.Height;
            Format = image.Format;
            Bitmap = image.Bitmap;
            if (image.ValidUnmanaged)
            {
                DataRowStridePixels = image.DataRowStridePixels;
                Data = Marshal.AllocHGlobal(image.DataSizeBytes);
                CopyMemory(image.Data, Data, image.DataSizeBytes);
                IntPtr data = Data;
                mDisposeAction = () => Marshal.FreeHGlobal(data);
            }
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public IntPtr Data { get; set; }

        public int DataRowStridePixels { get; private set; }

        public PixelFormat Format { get; private set; }

        public BitmapSource Bitmap { get; private set; }

        public bool ValidUnmanaged
        {
            get { return Data != IntPtr.Zero; }
        }

        public bool ValidManagedBitmap
        {
            get { return Bitmap != null; }
        }

        public int BytesPerPixel
        {
            get { return (Format.BitsPerPixel + 7) / 8; }
        }

        public int Area
        {
            get { return Width * Height; }
        }

        public Int32Rect Rect
        {
            get { return new Int32Rect(0, 0, Width, Height); }
        }

        private int StrideBytes
        {
            get { return DataRowStridePixels * BytesPerPixel; }
        }

        private int DataSizeBytes
        {
            get { return StrideBytes * Height; }
        }

        /// <summary>
        /// Copies the bitmap's pixels into new unmanaged memory, which Dispose frees.
        /// </summary>
        public static ImageData FromBitmapToUnmanaged(BitmapSource bitmap)
        {
            int bytesPerPixel = (bitmap.Format.BitsPerPixel + 7) / 8;
            int stride = bitmap.PixelWidth * bytesPerPixel;
            int size = stride * bitmap.PixelHeight;
            IntPtr data = Marshal.AllocHGlobal(size);
            try
            {
                bitmap.CopyPixels(Int32Rect.Empty, data, size, stride);
            }
            catch
            {
                Marshal.FreeHGlobal(data);
                throw;
            }
            return new ImageData(bitmap.PixelWidth, bitmap.PixelHeight, data, bitmap.PixelWidth, bitmap.Format, () => Marshal.FreeHGlobal(data));
        }

        /// <summary>
        /// Copies the unmanaged pixels into buffer, or into new memory that Dispose frees when
        /// buffer is zero. The buffer must hold DataRowStridePixels * Height pixels.
        /// </summary>
        public ImageData CloneUnmanaged(IntPtr buffer)
        {
            Action disposeAction = null;
            if (buffer == IntPtr.Zero)
            {
                IntPtr data = buffer = Marshal.AllocHGlobal(DataSizeBytes);
                disposeAction = () => Marshal.FreeHGlobal(data);
            }
            CopyMemory(Data, buffer, DataSizeBytes);
            return new ImageData(Width, Height, buffer, DataRowStridePixels, Format, disposeAction);
        }

        public BitmapSource ToBitmap()
        {
            return ToBitmap(null);
        }

        /// <summary>
        /// A frozen WriteableBitmap of the image. With a palette, 8-bit images become Indexed8
        /// images in that palette.
        /// </summary>
        public BitmapSource ToBitmap(BitmapPalette palette)
        {
            PixelFormat format = Format;
            if (palette != null && BytesPerPixel == 1)
                format = PixelFormats.Indexed8;
            else
                palette = null;

            var bitmap = new WriteableBitmap(Width, Height, 96, 96, format, palette);
            if (ValidUnmanaged)
            {
                bitmap.WritePixels(Rect, Data, DataSizeBytes, StrideBytes);
            }
            else if (ValidManagedBitmap)
            {
                int stride = Width * BytesPerPixel;
                var pixels = new byte[stride * Height];
                Bitmap.CopyPixels(pixels, stride, 0);
                bitmap.WritePixels(Rect, pixels, stride, 0);
            }
            bitmap.Freeze();
            return bitmap;
        }

        public void Dispose()
        {
            Action disposeAction = mDisposeAction;
            mDisposeAction = null;
            Data = IntPtr.Zero;
            disposeAction?.Invoke();
        }

        private static unsafe void CopyMemory(IntPtr source, IntPtr destination, int size)
        {
            Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), size, size);
        }
    }
}
