using System;
using System.Collections.Generic;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    namespace Utils
    {
      // Utilities class for image processing.
      //
      // Most of the operations are static methods, so callers use the class name
      // (e.g. `ImageProcessingUtils.IsOnLine(...)`) instead of an instance.
      public partial class ImageProcessingUtils
      {
        public ImageProcessingUtils()
        {
        }

        public static float GetObjectSizeSetting(
          IPImage image)
        {
          float objectSize = 0.0f;
          objectSize = GetObjectSize(image);
          // The result is truncated toward zero before the float return, e.g. size 48 gives
          // (48-33)*0.6667 = 10, and size 20 gives -8.67, which becomes -8.
          return (int)((objectSize - 33) * 0.6666667f);
        }

        // Checks whether point c is collinear with a and b and lies on
        // the segment from a to b.
        public static bool IsOnLineBetween(
          IntPoint a, 
          IntPoint b, 
          IntPoint c)
        {
          int dot = 0;
          int ax = a.x;
          int acx = c.x - ax;
          int ay = a.y;
          int aby = b.y - ay;
          int abx = b.x - ax;
          int acy = c.y - ay;
          // Twice the triangle area of a, b, c; zero means the three points are collinear.
          // Products can overflow int for large coordinates.
          int areaABC = Math.Abs(acy * abx - aby * acx);
          if (areaABC != 0)
          {
            return false;
          }
          else
          {
            // Dot product of (c-a) and (b-a); a negative value puts c before a, and a value above
            // |b-a|² puts c past b.
            dot = acy * aby + abx * acx;
            if (dot < 0)
            {
              return false;
            }
            else if (dot <= abx * abx + aby * aby)
            {
              return true;
            }
          }

          return false;
        }

        // Checks if the line segment constructed from the points a and b
        // contains the point c.
        public static bool IsOnLine(
          IntPoint a, 
          IntPoint b, 
          IntPoint c)
        {
          double distanceToSubPoints = c.DistanceTo(ref a) + c.DistanceTo(ref b);
          double distanceFromPtoP = distanceToSubPoints - a.DistanceTo(ref b);
          // Tolerance is a few double epsilons scaled by the summed distances, so rounding in the
          // square roots does not reject points that lie exactly on the segment.
          double tolerance = 4 * 2.220446049250313e-16 * Math.Max(1.0, distanceToSubPoints);
          if (distanceFromPtoP > -tolerance &&
              distanceFromPtoP < tolerance)
          {
            return true;
          }

          return false;
        }

        /// <summary>
        /// Typical object diameter in pixels: the median equivalent diameter (2 * sqrt(area / pi))
        /// of the bright regions above the image's Otsu level, counting regions of at least 10
        /// pixels. Returns 0 when there is none.
        /// </summary>
        public static float GetObjectSize(
          IPImage image)
        {
          int w = image.Width, h = image.Height;
          byte[] levels = new byte[w * h];
          int[] hist = new int[256];
          for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
              byte l = (byte)image.GetLevel(x, y);
              levels[y * w + x] = l;
              hist[l]++;
            }
          int threshold = OtsuLevel(hist);

          // Region areas by flood fill over 4-neighbours.
          var diameters = new List<double>();
          bool[] seen = new bool[w * h];
          var stack = new Stack<int>();
          for (int i = 0; i < w * h; i++)
          {
            if (seen[i] || levels[i] <= threshold)
              continue;
            int area = 0;
            seen[i] = true;
            stack.Push(i);
            while (stack.Count > 0)
            {
              int p = stack.Pop();
              area++;
              int px = p % w, py = p / w;
              if (px > 0) Visit(p - 1);
              if (px < w - 1) Visit(p + 1);
              if (py > 0) Visit(p - w);
              if (py < h - 1) Visit(p + w);
            }
            if (area >= 10)
              diameters.Add(2 * Math.Sqrt(area / Math.PI));
          }
          if (diameters.Count == 0)
            return 0;
          diameters.Sort();
          return (float)diameters[diameters.Count / 2];

          void Visit(int q)
          {
            if (!seen[q] && levels[q] > threshold)
            {
              seen[q] = true;
              stack.Push(q);
            }
          }
        }

        /// <summary>
        /// The level that best splits a 256-bin histogram into two classes (Otsu): levels above it
        /// are the bright class.
        /// </summary>
        public static int OtsuLevel(int[] hist)
        {
          double total = 0, sum = 0;
          for (int i = 0; i < hist.Length; i++)
          {
            total += hist[i];
            sum += i * (double)hist[i];
          }
          double w0 = 0, sum0 = 0, best = -1;
          int level = 0;
          for (int t = 0; t < hist.Length - 1; t++)
          {
            w0 += hist[t];
            sum0 += t * (double)hist[t];
            double w1 = total - w0;
            if (w0 == 0 || w1 == 0)
              continue;
            double m0 = sum0 / w0, m1 = (sum - sum0) / w1;
            double between = w0 * w1 * (m0 - m1) * (m0 - m1);
            if (between > best)
            {
              best = between;
              level = t;
            }
          }
          return level;
        }

        /// <summary>
        /// Multiplies every pixel of an 8-bit image by factor, clamped to 0..255.
        /// </summary>
        public static unsafe void AmplifyImage(
          IntPtr data,
          int stridePixels,
          int width,
          int height,
          double factor)
        {
          for (int y = 0; y < height; y++)
          {
            byte* row = (byte*)data.ToPointer() + (long)y * stridePixels;
            for (int x = 0; x < width; x++)
            {
              double v = row[x] * factor;
              row[x] = (byte)(v <= 0 ? 0 : v >= 255 ? 255 : (int)(v + 0.5));
            }
          }
        }

        /// <summary>
        /// Blurs an 8-bit image in place with a Gaussian of the given sigma in pixels, made of
        /// three box blurs in each direction. A sigma below 0.5 leaves the image as it is.
        /// </summary>
        public static unsafe void SmoothImage(
          IntPtr data,
          int stridePixels,
          int width,
          int height,
          double sigma)
        {
          if (sigma < 0.5 || width <= 0 || height <= 0)
            return;
          // Three boxes of width 2r+1 have the variance of the Gaussian: 3 * ((2r+1)^2 - 1) / 12.
          int r = Math.Max(1, (int)Math.Round((Math.Sqrt(4 * sigma * sigma + 1) - 1) / 2));
          float[] img = new float[width * height];
          for (int y = 0; y < height; y++)
          {
            byte* row = (byte*)data.ToPointer() + (long)y * stridePixels;
            for (int x = 0; x < width; x++)
              img[y * width + x] = row[x];
          }
          float[] line = new float[Math.Max(width, height)];
          for (int pass = 0; pass < 3; pass++)
          {
            for (int y = 0; y < height; y++)
              BoxBlurLine(img, y * width, 1, width, r, line);
            for (int x = 0; x < width; x++)
              BoxBlurLine(img, x, width, height, r, line);
          }
          for (int y = 0; y < height; y++)
          {
            byte* row = (byte*)data.ToPointer() + (long)y * stridePixels;
            for (int x = 0; x < width; x++)
            {
              float v = img[y * width + x];
              row[x] = (byte)(v <= 0 ? 0 : v >= 255 ? 255 : (int)(v + 0.5f));
            }
          }
        }

        // Running mean over 2r+1 samples of one row or column; the border sample repeats past the
        // ends.
        private static void BoxBlurLine(float[] img, int start, int step, int n, int r, float[] line)
        {
          for (int i = 0; i < n; i++)
            line[i] = img[start + i * step];
          double acc = 0;
          for (int k = -r; k <= r; k++)
            acc += line[Math.Min(Math.Max(k, 0), n - 1)];
          for (int i = 0; i < n; i++)
          {
            img[start + i * step] = (float)(acc / (2 * r + 1));
            acc += line[Math.Min(i + r + 1, n - 1)] - line[Math.Max(i - r, 0)];
          }
        }

        /// <summary>
        /// Sum of all raw pixel values; not-a-number pixels count as 0.
        /// </summary>
        public static double SumImage(
          IPImage image)
        {
          double sum = 0;
          for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
            {
              float v = image.GetPixel(x, y);
              if (!float.IsNaN(v))
                sum += v;
            }
          return sum;
        }

        /// <summary>
        /// Brenner focus measure: the sum over the image of the squared difference between each
        /// pixel and the pixel two to its right, on levels 0..255 from the image's Min..Max. A
        /// sharper image gives a larger value.
        /// </summary>
        public static double Sharpness_BrennerGradientSum(
          IPImage image)
        {
          double sum = 0;
          for (int y = 0; y < image.Height; y++)
            for (int x = 0; x + 2 < image.Width; x++)
            {
              double d = image.GetLevel(x + 2, y) - image.GetLevel(x, y);
              sum += d * d;
            }
          return sum;
        }
      }
    }
  }
}
