using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Utils
{
    // Pixel buffer operations on unmanaged images (rows of stridePixels pixels).
    public partial class GraphicsTools
    {
        /// <summary>
        /// An Indexed8 bitmap of the rect of a float image: min maps to palette entry 0, max to
        /// 255, values beyond them to the end entries; not-a-number pixels take entry 0. A null
        /// palette is grey.
        /// </summary>
        public static unsafe BitmapSource FloatMatrixToBitmapIndexed(IntPtr data, int stridePixels, IntRect rect, float min, float max, BitmapPalette palette)
        {
            byte[] pixels = new byte[rect.width * rect.height];
            float scale = max > min ? 255.0f / (max - min) : 0;
            for (int y = 0; y < rect.height; y++)
            {
                float* row = (float*)data.ToPointer() + (long)(rect.y + y) * stridePixels + rect.x;
                for (int x = 0; x < rect.width; x++)
                {
                    float v = (row[x] - min) * scale;
                    pixels[y * rect.width + x] = (byte)(float.IsNaN(v) || v <= 0 ? 0 : v >= 255 ? 255 : (int)v);
                }
            }
            BitmapSource bitmap = BitmapSource.Create(rect.width, rect.height, 96, 96, PixelFormats.Indexed8, palette ?? BitmapPalettes.Gray256, pixels, rect.width);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Writes every sampling-th pixel of the rect of a float image (as clamped by
        /// SampleImageSize) into dst, at most dstWidth x dstHeight of them.
        /// </summary>
        public static unsafe void SampleImage(IntPtr src, int srcWidth, int srcHeight, int srcStridePixels, IntRect srcRect,
            IntPtr dst, int dstWidth, int dstHeight, int dstStridePixels, int sampling)
        {
            IntSize size = SampleImageSize(srcWidth, srcHeight, srcRect, sampling);
            sampling = sampling >= 1 ? sampling : 1;
            int x0 = Math.Max(srcRect.x, 0), y0 = Math.Max(srcRect.y, 0);
            for (int y = 0; y < Math.Min(size.height, dstHeight); y++)
            {
                float* s = (float*)src.ToPointer() + (long)(y0 + y * sampling) * srcStridePixels + x0;
                float* d = (float*)dst.ToPointer() + (long)y * dstStridePixels;
                for (int x = 0; x < Math.Min(size.width, dstWidth); x++)
                    d[x] = s[x * sampling];
            }
        }

        /// <summary>
        /// A 256 x 100 greyscale picture of the histogram of an 8-bit image: one white bar per
        /// level, the highest count reaching the top (on a log(1 + count) scale if asked).
        /// </summary>
        public static unsafe BitmapSource GetHistogramImageGray8U(IntPtr data, int stridePixels, int width, int height, bool logScale)
        {
            const int plotHeight = 100;
            double[] hist = new double[256];
            for (int y = 0; y < height; y++)
            {
                byte* row = (byte*)data.ToPointer() + (long)y * stridePixels;
                for (int x = 0; x < width; x++)
                    hist[row[x]]++;
            }
            double top = 0;
            for (int i = 0; i < 256; i++)
            {
                if (logScale)
                    hist[i] = Math.Log(1 + hist[i]);
                top = Math.Max(top, hist[i]);
            }
            byte[] pixels = new byte[256 * plotHeight];
            for (int i = 0; i < 256; i++)
            {
                int bar = top > 0 ? (int)Math.Round(hist[i] / top * plotHeight) : 0;
                for (int y = plotHeight - bar; y < plotHeight; y++)
                    pixels[y * 256 + i] = 255;
            }
            BitmapSource bitmap = BitmapSource.Create(256, plotHeight, 96, 96, PixelFormats.Gray8, null, pixels, 256);
            bitmap.Freeze();
            return bitmap;
        }

        public static unsafe void Memset(IntPtr ptr, byte value, int count)
        {
            byte* p = (byte*)ptr.ToPointer();
            for (int i = 0; i < count; i++)
                p[i] = value;
        }

        /// <summary>
        /// Mirrors an image of 32-bit pixels in place: upside down (vertical) or left to right.
        /// </summary>
        public static unsafe void Flip32BitMatrix(IntPtr data, int stridePixels, int width, int height, bool vertical)
        {
            uint* p = (uint*)data.ToPointer();
            if (vertical)
            {
                for (int y = 0; y < height / 2; y++)
                    for (int x = 0; x < width; x++)
                    {
                        uint* a = p + (long)y * stridePixels + x, b = p + (long)(height - 1 - y) * stridePixels + x;
                        uint t = *a;
                        *a = *b;
                        *b = t;
                    }
            }
            else
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width / 2; x++)
                    {
                        uint* a = p + (long)y * stridePixels + x, b = p + (long)y * stridePixels + width - 1 - x;
                        uint t = *a;
                        *a = *b;
                        *b = t;
                    }
            }
        }

        /// <summary>
        /// The pixel-wise mean (rounded) of packed 8-bit images of the same size into dst.
        /// </summary>
        public static unsafe void AvgGrayImage(IntPtr[] sources, IntPtr dst, int width, int height)
        {
            byte* d = (byte*)dst.ToPointer();
            int n = sources.Length;
            for (long i = 0; i < (long)width * height; i++)
            {
                int sum = 0;
                foreach (IntPtr s in sources)
                    sum += ((byte*)s.ToPointer())[i];
                d[i] = (byte)((sum + n / 2) / n);
            }
        }

        /// <summary>
        /// Moves an 8-bit image in place by the affine map [a c e; b d f] (source x, y to
        /// x' = a x + c y + e, y' = b x + d y + f), sampling bilinearly; pixels that come from
        /// outside the image are 0. A map that cannot be inverted leaves the image as it is.
        /// </summary>
        public static unsafe void Transform8BitMatrix(IntPtr data, int stridePixels, int width, int height, float a, float c, float e, float b, float d, float f)
        {
            double det = (double)a * d - (double)c * b;
            if (Math.Abs(det) < 1e-12)
                return;
            // The inverse map, from each destination pixel back into the source.
            double ia = d / det, ic = -c / det, ib = -b / det, id = a / det;
            double ie = -(ia * e + ic * f), iff = -(ib * e + id * f);
            byte* p = (byte*)data.ToPointer();
            byte[] src = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    src[y * width + x] = p[(long)y * stridePixels + x];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double sx = ia * x + ic * y + ie, sy = ib * x + id * y + iff;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    double fx = sx - x0, fy = sy - y0, v = 0;
                    for (int j = 0; j <= 1; j++)
                        for (int i = 0; i <= 1; i++)
                        {
                            int px = x0 + i, py = y0 + j;
                            if (px >= 0 && py >= 0 && px < width && py < height)
                                v += src[py * width + px] * (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy);
                        }
                    p[(long)y * stridePixels + x] = (byte)Math.Min(255, Math.Round(v));
                }
        }
    }
}
