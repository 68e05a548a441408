using System;

namespace RENRIVAN
{
  namespace ImageProcessing
  {
    /// <summary>
    /// An image the processing functions read or write in place: a pointer to pixel rows the
    /// caller owns, with its size, row stride in pixels, pixel format and the value range (Min,
    /// Max) that maps the values onto 0..255.
    /// </summary>
    public class IPImage
    {
      /// <summary>
      /// Pixel formats. The callers name each format in several ways, so the names of one format
      /// share its value. 0 is the 32-bit float phase format, which a default value means.
      /// </summary>
      public enum DataFormat
      {
        Float32 = 0,
        Float = Float32,
        FLOAT32 = Float32,
        Single = Float32,
        Gray32Float = Float32,
        Uint8 = 1,
        Gray1 = Uint8,
        L8 = Uint8,
        BPP8 = Uint8,
        GRAY8 = Uint8,
        Gray8 = Uint8
      }

      private DataFormat mFormat;
      private int mStridePixels;

      public IPImage()
      {
      }

      public IPImage(int width, int height, DataFormat format, IntPtr data, int stridePixels)
      {
        Width = width;
        Height = height;
        Format = format;
        Data = data;
        mStridePixels = stridePixels;
      }

      public IPImage(int width, int height, DataFormat format, IntPtr data, uint stridePixels)
        : this(width, height, format, data, (int)stridePixels)
      {
      }

      public int Width { get; set; }

      public int Height { get; set; }

      public IntPtr Data { get; set; }

      public float Min { get; set; }

      public float Max { get; set; }

      /// <summary>
      /// Bytes per pixel; setting the format sets it to that format's size.
      /// </summary>
      public byte Bpp { get; set; }

      public DataFormat Format
      {
        get { return mFormat; }
        set
        {
          mFormat = value;
          Bpp = (byte)(value == DataFormat.Float32 ? 4 : 1);
        }
      }

      /// <summary>
      /// Row length in pixels; an image made without one has packed rows of Width pixels.
      /// </summary>
      public int StridePixels
      {
        get { return mStridePixels > 0 ? mStridePixels : Width; }
        set { mStridePixels = value; }
      }

      /// <summary>
      /// The raw value at (x, y): the float itself, or the byte as a number from 0 to 255.
      /// </summary>
      public unsafe float GetPixel(int x, int y)
      {
        byte* p = (byte*)Data.ToPointer() + ((long)y * StridePixels + x) * Bpp;
        return mFormat == DataFormat.Float32 ? *(float*)p : *p;
      }

      /// <summary>
      /// Writes a raw value at (x, y); a byte pixel takes the value rounded and clamped to 0..255.
      /// </summary>
      public unsafe void SetPixel(int x, int y, float value)
      {
        byte* p = (byte*)Data.ToPointer() + ((long)y * StridePixels + x) * Bpp;
        if (mFormat == DataFormat.Float32)
          *(float*)p = value;
        else
          *p = (byte)(value < 0 ? 0 : value > 255 ? 255 : (int)(value + 0.5f));
      }

      /// <summary>
      /// The value at (x, y) mapped from Min..Max onto 0..255 and clamped; with no range (Min
      /// equal to Max) the raw value is clamped.
      /// </summary>
      public float GetLevel(int x, int y)
      {
        float v = GetPixel(x, y);
        if (Max != Min)
          v = (v - Min) * 255.0f / (Max - Min);
        return v < 0 ? 0 : v > 255 ? 255 : v;
      }
    }

    /// <summary>
    /// An image handed to a consumer that asks for the pixels with Use and hands them back with
    /// Release, so a source can load its data only while it is needed. This base holds its data
    /// all the time: Use returns the image itself and Release keeps it.
    /// </summary>
    public class IPInputImage : IPImage, IDisposable
    {
      public IPInputImage()
      {
      }

      public IPInputImage(int width, int height, DataFormat format, IntPtr data, int stridePixels)
        : base(width, height, format, data, stridePixels)
      {
      }

      public IPInputImage(int width, int height, DataFormat format, IntPtr data, uint stridePixels)
        : base(width, height, format, data, stridePixels)
      {
      }

      public virtual IPImage Use()
      {
        return this;
      }

      public virtual void Release()
      {
      }

      public virtual void Dispose()
      {
      }
    }
  }
}
