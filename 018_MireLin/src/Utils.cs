using System;
using System.Windows.Media.Imaging;

namespace MireLin
{
    public static class Utils
    {
        /// <summary>
        /// Counts the pixels of each grey level of an 8-bit bitmap into histogram (256 bins).
        /// </summary>
        public static unsafe void CalculateHistogram(WriteableBitmap bitmap, int[] histogram)
        {
            Array.Clear(histogram, 0, histogram.Length);
            bitmap.Lock();
            byte* row = (byte*)bitmap.BackBuffer;
            for (int y = 0; y < bitmap.PixelHeight; y++, row += bitmap.BackBufferStride)
            {
                for (int x = 0; x < bitmap.PixelWidth; x++)
                {
                    histogram[row[x]]++;
                }
            }
            bitmap.Unlock();
        }
    }
}
