using System;
using System.Collections.Generic;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    /// <summary>
    /// One large float image made of source images placed at pixel offsets (e.g. the stored parts
    /// of a panorama). Parts of it are read out at a sampling step; a source's pixels are asked
    /// for (Use) only while a part that overlaps it is read, and handed back (Release) at once.
    /// Where sources overlap, the one added later lies on top; pixels no source covers read 0.
    /// </summary>
    public class CompositeImage
    {
      private class Source
      {
        public IPInputImage Image;
        public int X, Y;
      }

      private readonly List<Source> mSources = new List<Source>();
      private int mWidth;
      private int mHeight;

      public void AddSourceImage(IPInputImage image, int x, int y)
      {
        mSources.Add(new Source { Image = image, X = x, Y = y });
        mWidth = Math.Max(mWidth, x + image.Width);
        mHeight = Math.Max(mHeight, y + image.Height);
      }

      /// <summary>
      /// Size of the given part after clamping it to the composite and keeping every sampling-th
      /// pixel, rounding up.
      /// </summary>
      public IntSize GetPartSize(IntRect rect, int sampling)
      {
        rect = Clamp(rect);
        sampling = Math.Max(sampling, 1);
        return new IntSize((rect.width + sampling - 1) / sampling, (rect.height + sampling - 1) / sampling);
      }

      /// <summary>
      /// Writes the part, sampled, as packed float rows of GetPartSize's width into buffer.
      /// </summary>
      public unsafe void GetPartToBuffer(IntRect rect, IntPtr buffer, int sampling)
      {
        rect = Clamp(rect);
        sampling = Math.Max(sampling, 1);
        IntSize size = GetPartSize(rect, sampling);
        float* dst = (float*)buffer.ToPointer();
        for (int i = 0; i < size.Area; i++)
          dst[i] = 0;

        foreach (Source source in mSources)
        {
          if (source.X >= rect.x + rect.width || source.Y >= rect.y + rect.height
              || source.X + source.Image.Width <= rect.x || source.Y + source.Image.Height <= rect.y)
            continue;
          IPImage image = source.Image.Use();
          if (image == null)
            continue;
          try
          {
            for (int j = 0; j < size.height; j++)
            {
              int sy = rect.y + j * sampling - source.Y;
              if (sy < 0 || sy >= image.Height)
                continue;
              for (int i = 0; i < size.width; i++)
              {
                int sx = rect.x + i * sampling - source.X;
                if (sx >= 0 && sx < image.Width)
                  dst[j * size.width + i] = image.GetPixel(sx, sy);
              }
            }
          }
          finally
          {
            source.Image.Release();
          }
        }
      }

      private IntRect Clamp(IntRect rect)
      {
        int x0 = Math.Max(rect.x, 0), y0 = Math.Max(rect.y, 0);
        int x1 = Math.Min(rect.x + rect.width, mWidth), y1 = Math.Min(rect.y + rect.height, mHeight);
        return new IntRect(x0, y0, Math.Max(x1 - x0, 0), Math.Max(y1 - y0, 0));
      }
    }
  }
}
