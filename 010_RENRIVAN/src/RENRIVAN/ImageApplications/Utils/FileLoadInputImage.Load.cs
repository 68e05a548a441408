using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Utils
{
    public partial class FileLoadInputImage
    {
        /// <summary>
        /// Decodes the image file into an unmanaged buffer (freed by Unload): a float greyscale
        /// file (Gray32Float) stays float, any other is converted to 8-bit grey. The value range
        /// is that of the format (0..255) or of the float pixels.
        /// </summary>
        private unsafe void Load()
        {
            BitmapSource source;
            using (var stream = File.OpenRead(mPath))
                source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            bool isFloat = source.Format == PixelFormats.Gray32Float;
            if (!isFloat && source.Format != PixelFormats.Gray8)
                source = new FormatConvertedBitmap(source, PixelFormats.Gray8, null, 0);
            int bpp = isFloat ? 4 : 1;
            int stride = source.PixelWidth * bpp;
            int size = stride * source.PixelHeight;
            IntPtr data = Marshal.AllocHGlobal(size);
            source.CopyPixels(System.Windows.Int32Rect.Empty, data, size, stride);
            mImage = new IPImage(source.PixelWidth, source.PixelHeight, isFloat ? IPImage.DataFormat.Float32 : IPImage.DataFormat.Uint8, data, source.PixelWidth);
            if (isFloat)
            {
                float min = float.MaxValue, max = float.MinValue;
                float* p = (float*)data;
                for (int i = 0; i < source.PixelWidth * source.PixelHeight; i++)
                {
                    min = Math.Min(min, p[i]);
                    max = Math.Max(max, p[i]);
                }
                mImage.Min = min;
                mImage.Max = max;
            }
            else
            {
                mImage.Min = 0;
                mImage.Max = 255;
            }
        }
    }
}
